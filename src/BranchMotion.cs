using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace DesktopFir {
 public sealed class BranchMotion : Grid {
  const int Columns=40,Rows=56;
  const int MaskWidth=144,MaskHeight=190;
  static readonly Point[] Tips=new[]{
   new Point(.50,.012),new Point(.417,.073),new Point(.623,.087),new Point(.343,.145),new Point(.673,.145),new Point(.288,.206),new Point(.654,.213),
   new Point(.282,.264),new Point(.728,.263),new Point(.226,.306),new Point(.767,.293),new Point(.178,.356),new Point(.824,.369),
   new Point(.125,.439),new Point(.801,.450),new Point(.072,.528),new Point(.900,.496),new Point(.114,.589),new Point(.916,.578),
   new Point(.026,.650),new Point(.956,.636),new Point(.080,.708),new Point(.911,.703),new Point(.036,.767),new Point(.955,.747),
   new Point(.008,.816),new Point(.990,.811),new Point(.008,.869),new Point(.949,.886),new Point(.110,.927),new Point(.861,.924)};
  readonly BranchRaster[] rasters=new BranchRaster[3];
  int textureCount;
  class Bough {
   public readonly List<Link> Skin=new List<Link>();
   // Plane numbering is fixed for branch links: 0 back, 1 middle, 2 front.
   public int Plane;
   public Point Root,Joint;
   public Vector Axis,Normal;
   public double Length,Width,Curve,Spring,Damping;
   public double Angle,Speed,Bend,BendSpeed,Twist,TwistSpeed;
   public bool FacesViewer;
   public Vector Deflection,DeflectionSpeed;
   // A free hover displaces only branches under the cursor.
   internal Vector Repulsion;
   internal double CursorSide;
   public bool Active;
   public double[] Weights;
   public int Left,Top,Right,Bottom;
   public double Weight(Point p,out double t){
    var d=p-Root;t=d*Axis/Length;
    // t is the projection on the axis in bough lengths. The weight is zero outside 0.025..1.34, so
    // foliage up to 34 % past the tip still follows. bell peaks at 1 when t = 0.5 and turns
    // negative past the tip, which bends the centre line and narrows the band there.
    if(t<=.025||t>=1.34)return 0;double bell=4*t*(1-t),distance=Math.Abs(d*Normal-Curve*bell),width=Width*(.68+.32*Math.Max(0,bell));
    return Smooth(1-distance/width)*Smooth((t-.025)/.25)*Smooth((1.34-t)/.27);
   }
  }
  struct Link {public int Index;public double Weight,TipWeight,RadiusX,RadiusY,OuterX,OuterY,Along;}
  struct MotionState {
   internal double Angle,Speed,Bend,BendSpeed,Twist,TwistSpeed;
   internal Vector Deflection,DeflectionSpeed;
   public static MotionState operator +(MotionState a,MotionState b)=>new MotionState{Angle=a.Angle+b.Angle,Speed=a.Speed+b.Speed,Bend=a.Bend+b.Bend,BendSpeed=a.BendSpeed+b.BendSpeed,Twist=a.Twist+b.Twist,TwistSpeed=a.TwistSpeed+b.TwistSpeed,Deflection=a.Deflection+b.Deflection,DeflectionSpeed=a.DeflectionSpeed+b.DeflectionSpeed};
   public static MotionState operator *(MotionState a,double n)=>new MotionState{Angle=a.Angle*n,Speed=a.Speed*n,Bend=a.Bend*n,BendSpeed=a.BendSpeed*n,Twist=a.Twist*n,TwistSpeed=a.TwistSpeed*n,Deflection=a.Deflection*n,DeflectionSpeed=a.DeflectionSpeed*n};
  }
  readonly List<Bough> boughs=new List<Bough>();
  readonly byte[][] planes=new byte[3][];
  readonly double photoAspect;
  readonly int sourcePixelHeight;
  readonly Point[] restPoints;
  readonly Vector[][] offsets=new Vector[3][],displayedOffsets=new Vector[3][];
  bool bound;
  bool moving,motionEnabled=true;
  bool freeHover;
  Vector windTarget,windCurrent;
  double windPhase;
  bool hardwareRequested;
  bool economy;
  long completeFrames,partialFrames;
  Action wakeAnimation;
  readonly bool[] deformed=new bool[3];
  readonly bool[] activePlane=new bool[3];
  readonly int[] planeLeft=new int[3],planeRight=new int[3],planeTop=new int[3],planeBottom=new int[3];
  double targetFrameRate=60;
  readonly TreeCursorMotion cursorMotion=new TreeCursorMotion();
  internal bool PresentationSuspended{get;private set;}
  // Minimisation only hides the Window. Releasing the hardware layers removes
  // their allocations from the presentation tree without changing the desktop
  // picture: the CPU planes remain and can be uploaded when shown again.
  internal void SuspendPresentation(){
   if(PresentationSuspended)return;
   PresentationSuspended=true;
   timer.Stop();
   foreach(var r in rasters)r.SuspendPresentation();
  }
  internal void ResumePresentation(){
   if(!PresentationSuspended)return;
   PresentationSuspended=false;
   for(int r=0;r<rasters.Length;r++){
    rasters[r].ResumePresentation();
    // The last displayed warp is uploaded again, so resuming shows the same frame as before
    // suspension.
    if(deformed[r])rasters[r].Present(displayedOffsets[r],0,0,Columns,Rows);else rasters[r].Rest();
   }
   RaiseFrameChanged();
   StartClock();
  }
  // Free hover bends the boughs directly from the pointer position instead of
  // through pointer strokes.
  internal void SetFreeHover(bool value){
   if(freeHover==value)return;
   freeHover=value;
   if(!value)foreach(var b in boughs){b.Repulsion=default;b.CursorSide=0;}
   if(moving)StartClock();
  }
  /// <summary>
  /// &amp;&amp; binds tighter than ||. Wind that is still decaying counts even after motion is
  /// disabled, so a gust fades out instead of stopping at once.
  /// </summary>
  internal bool HasWind=>motionEnabled&&windTarget.LengthSquared>1e-6||windCurrent.LengthSquared>1e-6;
  internal void SetWind(double strength,int direction){
   windTarget=BranchWind.Direction(strength,direction);
   if(HasWind){moving=true;StartClock();}
  }
  internal void RebaseClock(double elapsed)=>cursorMotion.RebaseTime(elapsed);
  internal bool IsMoving=>moving;
  internal bool MotionEnabled=>motionEnabled;
  internal void SetMotionEnabled(bool value){
   if(motionEnabled==value)return;motionEnabled=value;
   // A disabled page contributes no pointer motion.
   if(!value){cursorMotion.Reset();foreach(var b in boughs)b.Repulsion=default;if(moving||HasWind){moving=true;StartClock();}}
  }
  internal bool Hardware=>rasters[0].Hardware;
  internal long CompleteFrames=>completeFrames;
  internal long PartialFrames=>partialFrames;
  // SetHardware re-uploads the current frame so the toggle also works while the
  // tree is at rest (a no-op when nothing changes).
  internal void SetHardware(bool enabled)=>SetHardware(enabled,0);
  internal void SetHardware(bool enabled,int movementResolution){
   bool hardwareChanged=hardwareRequested!=enabled,resized=false;
   if(!enabled&&movementResolution>0){
    int height=Math.Max(2,Math.Min(movementResolution,sourcePixelHeight)),width=Math.Max(2,(int)Math.Round(photoAspect*height));
    foreach(var r in rasters)resized|=r.SetRasterSize(width,height);
   }
   if(hardwareChanged){
    hardwareRequested=enabled;
    foreach(var r in rasters)r.SetHardware(enabled);
   }
   if(movementResolution>0){
    int cadence=Environment.ProcessorCount<=2?240:360;
    int raster=(enabled&&!Hardware)?Math.Min(cadence,movementResolution):movementResolution;
    int rasterHeight=Math.Max(2,Math.Min(raster,sourcePixelHeight));
    int framePixels=Math.Max(2,(int)Math.Round(photoAspect*rasterHeight));
    foreach(var r in rasters)resized|=r.SetRasterSize(framePixels,rasterHeight);
   }
   if(!hardwareChanged&&!resized)return;
   for(int r=0;r<rasters.Length;r++)if(deformed[r])rasters[r].Present(displayedOffsets[r],0,0,Columns,Rows);else rasters[r].Rest();
   RaiseFrameChanged();
  }
  internal double TargetFrameRate=>targetFrameRate;
  readonly DispatcherTimer timer;
  readonly Stopwatch clock=new Stopwatch();
  internal void SetFrameRate(double value){
   // Reject invalid rates so the WPF timer and the physics quantum always share one Hz.
   value=FrameRatePolicy.ValidHz(value)?value:60;
   if(Math.Abs(targetFrameRate-value)<1e-3)return;
   targetFrameRate=value;
   timer.Interval=TimeSpan.FromSeconds(1/targetFrameRate);
  }
  internal void SetEconomy(bool value){
   if(economy==value)return;
   economy=value;
   timer.Interval=TimeSpan.FromSeconds(1/TargetFrameRate);
  }
  // An external clock replaces the own timer once it is supplied.
  internal void UseClock(Action wake){
   wakeAnimation=wake;
   timer.Stop();
  }
  void StartClock(){
   if(PresentationSuspended)return;
   if(!moving)return;
   if(wakeAnimation!=null){wakeAnimation();return;}
   if(!timer.IsEnabled){clock.Restart();timer.Start();}
  }
  public event Action FrameChanged;
  void RaiseFrameChanged()=>FrameChanged?.Invoke();
  public BranchMotion(ImageSource tree):this(tree,848){}
  public BranchMotion(ImageSource tree,int movementResolution):this(tree,movementResolution,true){}
  internal BranchMotion(ImageSource tree,int movementResolution,bool initialHardware){
   IsHitTestVisible=false;ClipToBounds=true;
   // Without a bitmap the aspect defaults to 0.756 and the raster height is not limited by the
   // source.
   var s=tree as BitmapSource;photoAspect=s==null?.756:s.PixelWidth/(double)s.PixelHeight;
   sourcePixelHeight=s==null?int.MaxValue:s.PixelHeight;
   mask=MakeAlphaMask(s);
   restPoints=new Point[(Columns+1)*(Rows+1)];
   // The vertex grid is (Columns+1) × (Rows+1) = 41 × 57, indexed y·(Columns+1)+x.
   for(int y=0;y<=Rows;y++)for(int x=0;x<=Columns;x++)restPoints[y*(Columns+1)+x]=new Point(x/(double)Columns,y/(double)Rows);
   for(int p=0;p<3;p++){offsets[p]=new Vector[restPoints.Length];displayedOffsets[p]=new Vector[restPoints.Length];}
   int rasterHeight=s==null?movementResolution:Math.Min(movementResolution,s.PixelHeight);
   for(int r=0;r<3;r++)rasters[r]=new BranchRaster(Math.Max(2,(int)Math.Round(photoAspect*rasterHeight)),Math.Max(2,rasterHeight),Columns,Rows);
   // The high word of Tier is the WPF rendering tier. Tier 2 means full hardware acceleration.
   hardwareRequested=initialHardware&&(RenderCapability.Tier>>16)>=2;
   foreach(var r in rasters)r.SetHardware(hardwareRequested);
   RegisterBoughs();
   Children.Add(CreatePlane(tree));
   timer=new DispatcherTimer(DispatcherPriority.Background,Dispatcher);
   timer.Interval=TimeSpan.FromSeconds(1/TargetFrameRate);timer.Tick+=Tick;
   // Stop on unload; a late Background timer tick must never address freed geometry.
   Unloaded+=(_,__)=>Stop();
  }
  static byte[] MakeAlphaMask(BitmapSource source){
   if(source==null||source.PixelWidth==0||source.PixelHeight==0)return null;
   // A small alpha silhouette of the picture, used to classify planes under the pointer.
   var scale=new TransformedBitmap(source,new ScaleTransform(MaskWidth/(double)source.PixelWidth,MaskHeight/(double)source.PixelHeight));
   var bgra=new FormatConvertedBitmap(scale,PixelFormats.Pbgra32,null,0);
   var pixels=new byte[bgra.PixelWidth*bgra.PixelHeight*4];bgra.CopyPixels(pixels,bgra.PixelWidth*4,0);
   var m=new byte[MaskWidth*MaskHeight];
   for(int y=0;y<MaskHeight;y++)for(int x=0;x<MaskWidth;x++){
    // The converted bitmap can differ from 144 × 190 by rounding, so it is read by nearest sample.
    int sx=x*bgra.PixelWidth/MaskWidth,sy=y*bgra.PixelHeight/MaskHeight;
    m[y*MaskWidth+x]=pixels[(sy*bgra.PixelWidth+sx)*4+3];
   }
   return m;
  }
  public FrameworkElement CreatePlane(ImageSource texture){
   int plane=textureCount++;
   // Only the first three textures define plane silhouettes, and the third binds the mesh. Later
   // textures go round-robin to the rasters as layer plane/3.
   if(plane<3){planes[plane]=MakeAlphaMask(texture as BitmapSource);bound=false;if(plane==2)BindMesh();}
   return rasters[plane%3].Add(texture);
  }
  /// <summary>
  /// Once the mesh is bound, replaced textures no longer change the plane silhouettes.
  /// </summary>
  public void SetTexture(int plane,BitmapSource image){if(plane<3&&!bound)planes[plane]=MakeAlphaMask(image);rasters[plane%3].SetTexture(plane/3,image);}
  public Brush CreateAlphaMask(int plane)=>rasters[plane%3].AlphaMask(plane/3);
  internal void SetAlphaMaskSize(int plane,Size devicePixels){
   if(plane>=0&&plane<textureCount)rasters[plane%3].SetAlphaMaskSize(plane/3,devicePixels);
  }
  internal void ConfigureAlphaMask(FrameworkElement target,int maskPlane){
   if(maskPlane<0||maskPlane>=textureCount||!rasters[maskPlane%3].ConfigureAlphaMask(target,maskPlane/3))throw new ArgumentException("The mask and target must belong to the same branch plane.",nameof(target));
  }
  internal void LinkFoliageLight(FrameworkElement target,int index)=>
   rasters[index%3].LinkFoliageLight(target,index/3);
  internal void SetFoliageLightVisible(FrameworkElement target,int index,bool visible)=>
   rasters[index%3].SetFoliageLightVisible(target,visible);
  static double Smooth(double x){x=Math.Max(0,Math.Min(1,x));return x*x*(3-2*x);}
  // X is centred on the photograph; the hinge sits just beside the trunk on the tip's side.
  void AddBough(int plane,Point tip,double rootY){
   double tipSide=Math.Sign(tip.X-.5);
   // A tip exactly at X = 0.5 has sign 0 and hinges at 0.497. A tip at X = 0.2 wants an offset of
   // 0.036, which is capped to 0.024, giving 0.473.
   AddBough(plane,tip,new Point(.497+tipSide*Math.Min(.024,Math.Abs(tip.X-.5)*.12),rootY),false);
  }
  void AddBough(int plane,Point tip,Point hinge,bool facesViewer){
   // X is scaled by the aspect so lengths and normals are isotropic. Deform divides X offsets by
   // photoAspect again to return to normalized units.
   Point root=new Point(hinge.X*photoAspect,hinge.Y),endpoint=new Point(tip.X*photoAspect,tip.Y);
   var d=endpoint-root;double length=d.Length;Vector axis=d/length,normal=new Vector(-axis.Y,axis.X);
   // A deterministic pseudo-noise varies the curvature per bough.
   double n=.5+.5*Math.Sin(57*tip.X+95*tip.Y),curve=normal.Y*(.004+.015*tip.Y)*(n-.37);
   // Shorter boughs are stiffer. With length 0.3 and n = 0.5, Spring ≈ 117.5 and Damping ≈ 7.9.
   // Damping/(2√Spring) stays between about 0.32 and 0.41, so every bough is underdamped and sways
   // before it settles.
   double spring=57/(.19+length)*(.85+.32*n);
   boughs.Add(new Bough{Root=root,Joint=root+.53*d+curve*normal,Plane=plane,
    FacesViewer=facesViewer,
    Axis=axis,Normal=normal,Length=length,Curve=curve,
    Width=(.031+.026*tip.Y)*(plane==2?.97:1.07),
    Spring=spring,Damping=(.63+.19*n)*Math.Sqrt(spring)});
  }
  void RegisterBoughs(){
   // A separate vessel for each photographed tip keeps perimeter leaves coherent.
   for(int t=1;t<Tips.Length;t++){Point tip=Tips[t];double joint=tip.Y<.45?.036+.055*tip.Y:.05-.065*tip.Y;AddBough(0,tip,tip.Y+joint);}
   Register(1,new[,]{
    {.293,.196,.258},{.593,.166,.254},{.291,.268,.308},{.707,.329,.395},
    {.245,.449,.462},{.776,.419,.480},{.2,.502,.541},{.8,.542,.564},
    {.126,.701,.730},{.86,.643,.684},{.038,.770,.756},{.910,.699,.781},
    {.095,.861,.804},{.879,.909,.840},{.259,.964,.853}});
   Register(2,new[,]{
    {.500,.006,.141},{.437,.056,.103},{.571,.075,.123},{.341,.136,.204},
    {.578,.126,.195},{.363,.238,.287},{.542,.216,.279},{.367,.314,.365},
    {.650,.265,.369},{.181,.337,.413},{.703,.436,.425},{.143,.526,.490},
    {.640,.469,.522},{.153,.640,.663},{.755,.638,.693},{.590,.586,.660},
    {.103,.890,.851},{.824,.867,.851},{.361,.967,.856},{.633,.962,.858}});
   // Shoots facing the viewer: pivots stay on the photographed twigs, tips
   // lie on the foliage that moves.
   RegisterFacing(2,new[,]{
    {.520,.143,.493,.033},{.544,.207,.456,.125},{.535,.298,.445,.232},
    {.448,.391,.533,.310},{.539,.423,.446,.354},{.424,.385,.583,.445},
    {.442,.448,.558,.545},{.556,.562,.424,.485},{.563,.584,.473,.706},
    {.458,.648,.586,.728},{.555,.574,.492,.645},{.541,.816,.444,.922},
    {.429,.864,.578,.938},{.542,.827,.481,.890}});
   RegisterFacing(1,new[,]{
    {.551,.291,.435,.248},{.424,.535,.540,.606},{.407,.700,.537,.774},
    {.572,.704,.446,.757},{.558,.777,.422,.823}});
   RegisterFacing(0,new[,]{
    {.449,.219,.546,.297},{.539,.318,.449,.398},{.422,.423,.552,.494},
    {.551,.509,.445,.591},{.427,.609,.556,.685},{.548,.707,.443,.789},
    {.434,.813,.554,.901}});
  }
  void RegisterFacing(int plane,double[,] shoots){
   for(int i=0;i<shoots.GetLength(0);i++)
    AddBough(plane,new Point(shoots[i,2],shoots[i,3]),
     new Point(shoots[i,0],shoots[i,1]),true);
  }
  void Register(int plane,double[,] branches){
   for(int b=0;b<branches.GetLength(0);b++)AddBough(plane,new Point(branches[b,0],branches[b,1]),branches[b,2]);
  }
  readonly byte[] mask;
  static double MaskAt(byte[] alpha,Point uv){
   if(alpha==null)return 0;
   int x=(int)Math.Max(0,Math.Min(MaskWidth-1,uv.X*(MaskWidth-1))),y=(int)Math.Max(0,Math.Min(MaskHeight-1,uv.Y*(MaskHeight-1)));
   return alpha[y*MaskWidth+x]/255.0;
  }
  // The three alpha-masked pictures tell which plane is visible at a point.
  public int VisiblePlane(Point uv){
   // Planes are tested front to back, and the first with alpha ≥ 0.20 wins. Where none reaches it,
   // the back plane is assumed.
   if(MaskAt(planes[2],uv)>=.20)return 2;
   return MaskAt(planes[1],uv)>=.20?1:0;
  }
  void Nearest(Point uv,int plane,out Bough first,out double score,out Bough second,out double next){
   var p=new Point(uv.X*photoAspect,uv.Y);first=second=null;score=next=0;
   foreach(var b in boughs){
    if(b.Plane!=plane)continue;
    double d=b.Weight(p,out _);
    if(d<=next)continue;
    // A score equal to the current best becomes the second entry, and a score not above the second
    // is ignored.
    if(d>score){next=score;second=first;score=d;first=b;}else{next=d;second=b;}
   }
  }
  // Rest vertices far from every branch stay still. Within overlapping vessels
  // the two nearest boughs share the vertex by their relative scores.
  void BindMesh(){
   foreach(var b in boughs){
    b.Skin.Clear();b.Weights=new double[restPoints.Length];
    b.Left=Columns;b.Top=Rows;b.Right=b.Bottom=0;
   }
   for(int plane=0;plane<3;plane++)
    for(int i=0;i<restPoints.Length;i++){var p=restPoints[i];Nearest(p,plane,out var best,out var bestScore,out var runnerUp,out var runnerUpScore);
     // best and runnerUp are the two boughs, bestScore and runnerUpScore their scores.
     // With scores 0.4 and 0.2, near = Smooth(0.84) ≈ 0.931, the squared shares are 0.8 and 0.2,
     // and the weights are ≈ 0.745 and 0.186. A lone bough takes all of near.
     if(best!=null){double near=Smooth(Math.Min(1,bestScore*2.1));bestScore*=bestScore;runnerUpScore*=runnerUpScore;best.Weights[i]=near*bestScore/(bestScore+runnerUpScore);if(runnerUp!=null)runnerUp.Weights[i]=near*runnerUpScore/(bestScore+runnerUpScore);}
    }
   var smoothed=new double[restPoints.Length];
   int across=Columns+1;
   foreach(var b in boughs){
    var raw=b.Weights;
    // This is the horizontal pass. At the left and right columns the centre value stands in for
    // the missing neighbour. The kernel sums to 1, so a uniform weight is unchanged.
    for(int i=0;i<raw.Length;i++){int x=i%across;smoothed[i]=.27*raw[x==0?i:i-1]+.46*raw[i]+.27*raw[x==Columns?i:i+1];}
    for(int i=0;i<raw.Length;i++){
     // This is the vertical pass of the same .27/.46/.27 kernel. On the top and bottom rows the
     // Max and Min put the index back on the vertex itself, so edges repeat their own value
     // instead of reading out of range.
     var p=restPoints[i];double y=p.Y,weight=.27*smoothed[Math.Max(i%across,i-across)]+.46*smoothed[i]+.27*smoothed[Math.Min(raw.Length-across+i%across,i+across)];
     // Below the crown keep side boughs off the plain trunk.
     if(y>=.14&&!b.FacesViewer)weight*=Smooth((Math.Abs(p.X-.497)-.005)/.035);
     Bind(b,new Point(p.X*photoAspect,y),i,weight);
    }
    b.Weights=null;
   }
   bound=true;
  }
  static void Bind(Bough b,Point p,int index,double weight){
   // Weights under 0.002 are dropped. The bounding box grows only for kept vertices, and it is the
   // dirty region passed to Present.
   if(weight<.002)return;
   int x=index%(Columns+1),y=index/(Columns+1);
   b.Left=Math.Min(b.Left,x);b.Right=Math.Max(b.Right,x);b.Top=Math.Min(b.Top,y);b.Bottom=Math.Max(b.Bottom,y);
   Vector r=p-b.Root,outer=p-b.Joint;double along=r*b.Axis;
   // TipWeight is 0 up to half the length and reaches 1 at 73 %, so the extra bend acts only on
   // the outer part beyond Joint.
   b.Skin.Add(new Link{Index=index,Weight=weight,TipWeight=Smooth((along/b.Length-.5)/.23),RadiusX=r.X,RadiusY=r.Y,OuterX=outer.X,OuterY=outer.Y,Along=along});
  }
  public void PointerAt(Point normalized)=>
   SamplePointer(normalized,cursorMotion.Time);
  internal void SamplePointer(Point? normalized,double now){
   if(!motionEnabled)return;
   if(normalized is Point q&&(q.X<0||q.X>1||q.Y<0||q.Y>1))normalized=null;
   bool strokeMoving=cursorMotion.SampleAt(normalized,now);
   bool repulsionMoving=false;
   if(freeHover&&normalized is Point p){
    var image=new Point(p.X*photoAspect,p.Y);
    foreach(var b in boughs)if(b.Skin.Count>0&&BranchCursorRepulsion.Touches(image,b.Root,b.Axis,b.Normal,b.Length,b.Curve)){repulsionMoving=true;break;}
   }
   if(strokeMoving||repulsionMoving){moving=true;StartClock();}
  }
  void ApplyPointerStroke(Point? from,Point? to,double seconds){
   if(!motionEnabled||freeHover)return;
   var raw=TreeCursorMotion.Stroke(from,to,seconds)*.5;
   if(raw.LengthSquared<1e-18)return;
   if(!bound)BindMesh();
   // A long stroke is sampled at fine steps along its path.
   int count=Math.Max(1,(int)Math.Ceiling(raw.Length/.024));
   double fraction=1.0/count;
   var step=new Vector(raw.X*photoAspect*fraction,raw.Y*fraction);
   for(int i=0;i<count;i++){
    Point p=to.Value-raw*((i+.5)/count);
    if(mask!=null&&MaskAt(mask,p)<.12)continue;
    // Move along the plane the user can see at this point.
    Nearest(p,VisiblePlane(p),out var best,out var bestScore,out var runnerUp,out var runnerUpScore);if(best==null||bestScore<.09)continue;
    var image=new Point(p.X*photoAspect,p.Y);
    Push(best,image,step,.46*Math.Min(1,bestScore*1.7));
    // Gentle propagation to an overlapping twig keeps its leaves together.
    if(runnerUp!=null&&runnerUpScore>.19*bestScore)Push(runnerUp,image,step,.20*Math.Min(1,runnerUpScore*1.5));
   }
  }
  void Push(Bough b,Point at,Vector stroke,double grip){
   if(b.Skin.Count==0)return;double w;b.Weight(at,out w);
   // The grip is divided by length, so long boughs respond less to the same stroke. w is clamped
   // to 0.25..1.1 so foliage far from the centre line still moves.
   double mass=grip*Math.Min(1.1,Math.Max(.25,w))/(.065+b.Length);
   b.Speed=Limit(b.Speed+12.5*mass*(stroke*b.Normal),2.55);
   b.BendSpeed=Limit(b.BendSpeed+9.7*mass*(stroke*b.Normal)*Smooth((w-.25)/.58),3.05);
   b.TwistSpeed=Limit(b.TwistSpeed+12.2*mass*(stroke*b.Axis),2.7);
   // A shoot facing the viewer also deflects directly along the stroke.
   if(b.FacesViewer){
    b.DeflectionSpeed+=stroke*(9.3*grip*Math.Min(1.12,w+.22));
    if(b.DeflectionSpeed.Length>.85)b.DeflectionSpeed*=.85/b.DeflectionSpeed.Length;
   }
   b.Active=moving=true;
  }
  static double Limit(double v,double c)=>Math.Max(-c,Math.Min(c,v));
  // A window movement shakes every bound bough against its direction.
  public void Nudge(Vector velocityChange){
   if(!motionEnabled)return;
   // Only changes of at least 2 units in length pass. Dividing by the height, at least 160, makes
   // the shake independent of window size. The result is capped at 2.1.
   if(velocityChange.LengthSquared<4||ActualHeight<=0)return;   // small deltas are ignored
   if(!bound)BindMesh();
   var relative=-velocityChange/Math.Max(160,ActualHeight);
   if(relative.Length>2.1)relative*=2.1/relative.Length;
   foreach(var b in boughs){
    if(b.Skin.Count==0)continue;
    double instability=(.48+.71*b.Length)*(.84+.08*b.Plane);
    double n=Vector.Multiply(relative,b.Normal)*instability,axial=Vector.Multiply(relative,b.Axis)*instability;
    b.Speed=Limit(b.Speed+1.35*n,1.65);
    b.BendSpeed=Limit(b.BendSpeed+1.73*n,2.10);
    b.TwistSpeed=Limit(b.TwistSpeed+.91*axial,1.72);
    if(b.FacesViewer)b.DeflectionSpeed+=relative*(.19*instability);
    b.Active=moving=true;
   }
   StartClock();
  }
  public void PointerLeft()=>cursorMotion.SampleAt(null,cursorMotion.Time);
  void Tick(object sender,EventArgs args){
   // The clamp keeps a delayed background window from jumping.
   double elapsed=Math.Min(.1,clock.Elapsed.TotalSeconds);
   clock.Restart();
   Advance(elapsed);
  }
  // Pure motion entry point: advances once for a frame interval of seconds.
  internal void Advance(double seconds){
   if(PresentationSuspended)return;
   if(!Scene.IsFinite(seconds)||seconds<=0)return;
   cursorMotion.Start(0);
   AdvanceTo(cursorMotion.Time+seconds,seconds);
  }
  // Used when a physics quantum is shared by several displays. The owner
  // advances the logical clocks together; each surface only supplies the
  // current cursor path and raster presentation.
  internal void AdvanceTo(double now,double elapsed){
   if(!moving||!Scene.IsFinite(now)||!Scene.IsFinite(elapsed)||elapsed<=0)return;
   if(!bound)BindMesh();
   // Cap rather than accumulate a missed resume: a background surface must
   // return at the current wind and pointer position instead of replaying the
   // preceding burst.
   cursorMotion.Start(now-Math.Min(.1,elapsed));
   if(now<=cursorMotion.Time)return;
   cursorMotion.AdvanceTo(now,AdvanceStep);
   // Deform accumulates with +=, and several boughs can share a vertex, so every step must start
   // from zero offsets.
   for(int p=0;p<3;p++)Array.Clear(offsets[p],0,offsets[p].Length);
   for(int p=0;p<3;p++){activePlane[p]=false;planeLeft[p]=Columns;planeRight[p]=0;planeTop[p]=Rows;planeBottom[p]=0;}
   moving=false;
   foreach(var b in boughs){
    if(!b.Active&&!HasWind)continue;
    // Dividing squared speeds by Spring turns velocity into an amplitude-like term, so one
    // threshold serves stiff and soft boughs. Deflection is weighted 35 times because it is capped
    // near 0.038.
    double energy=b.Angle*b.Angle+b.Bend*b.Bend+b.Twist*b.Twist+(b.Speed*b.Speed+b.BendSpeed*b.BendSpeed+b.TwistSpeed*b.TwistSpeed)/b.Spring;
    energy+=35*(b.Deflection.LengthSquared+b.DeflectionSpeed.LengthSquared/b.Spring);
    b.Active=energy>1e-8||b.Repulsion.LengthSquared>1e-12;
    if(b.Active||HasWind){
     moving=true;Deform(b);
     int p=b.Plane;activePlane[p]=true;
     planeLeft[p]=Math.Min(planeLeft[p],b.Left);planeRight[p]=Math.Max(planeRight[p],b.Right);
     planeTop[p]=Math.Min(planeTop[p],b.Top);planeBottom[p]=Math.Max(planeBottom[p],b.Bottom);
    }else{b.Angle=b.Bend=b.Twist=b.Speed=b.BendSpeed=b.TwistSpeed=0;b.Deflection=b.DeflectionSpeed=default;}
   }
   // A tracked stroke keeps the clock running even when no bough is active yet, so the stroke can
   // still reach the boughs.
   moving|=motionEnabled&&cursorMotion.HasMotion;
   // Once an idle step leaves no moving branch or tracked stroke, retire
   // the displaced layers exactly once instead of reprojecting static vertices.
   if(!moving){ResetMotion();return;}
   bool changedFrame=false,completeFrame=true;
   for(int p=0;p<3;p++){
    if(!activePlane[p]){
     if(deformed[p]){rasters[p].Rest();Array.Clear(displayedOffsets[p],0,displayedOffsets[p].Length);deformed[p]=false;changedFrame=true;}
     continue;
    }
    // A false return keeps the prior displayed warp and marks the frame partial. displayedOffsets
    // then still matches what is on screen for OffsetAt.
    if(rasters[p].Present(offsets[p],planeLeft[p],planeTop[p],planeRight[p],planeBottom[p])){
     // Only a presented frame replaces the displayed offsets; an unchanged
     // report keeps the prior warp.
     Array.Copy(offsets[p],displayedOffsets[p],offsets[p].Length);deformed[p]=true;changedFrame=true;
    }else completeFrame=false;
   }
   if(changedFrame){if(completeFrame)completeFrames++;else partialFrames++;}
   RaiseFrameChanged();
  }
  void AdvanceStep(Point? from,Point? to,double dt){
   double frequency=BranchWind.Frequency(windCurrent.Length);
   var target=motionEnabled?windTarget:default(Vector);
   // This is an exponential approach with a time constant of 1/3 s, or 1/6 s while disabled. At 60
   // Hz that is ≈ 4.9 % or 9.5 % of the gap per step.
   windCurrent+=(target-windCurrent)*(1-Math.Exp(-dt*(motionEnabled?3.0:6.0)));
   if(target.LengthSquared==0&&windCurrent.LengthSquared<1e-6)windCurrent=default;
   // Integrate phase instead of multiplying frequency by absolute elapsed time.
   // A gust/slack transition therefore changes only its own oscillation
   // rate and cannot teleport every animated branch to a different phase.
   windPhase+=dt*Math.PI*(frequency+BranchWind.Frequency(windCurrent.Length));
   // A 45 ms blend gives a physical cursor force while rejecting the temporal
   // shimmer an instant nearest-branch reclassification would inject every frame.
   double forceBlend=1-Math.Exp(-dt/.045);
   bool hoverRepulsion=motionEnabled&&freeHover&&to is Point;
   var cursorImage=hoverRepulsion?new Point(to.Value.X*photoAspect,to.Value.Y):default(Point);
   foreach(var bough in boughs){
    var push=hoverRepulsion&&bough.Skin.Count>0?
     BranchCursorRepulsion.Sample(cursorImage,bough.Root,bough.Axis,bough.Normal,
      bough.Length,bough.Curve,ref bough.CursorSide)*
      BranchCursorRepulsion.DepthGain(bough.Plane):default(Vector);
    if(!hoverRepulsion)bough.CursorSide=0;
    bough.Repulsion+=(push-bough.Repulsion)*forceBlend;
    if(bough.Repulsion.LengthSquared<1e-12)bough.Repulsion=default;
    if(bough.Repulsion.LengthSquared>1e-12)bough.Active=true;
   }
   ApplyPointerStroke(from,to,dt);
   foreach(var b in boughs){
    if(!b.Active)continue;
    // Fourth-order Runge-Kutta step of the branch state.
    var s=ReadState(b);var k1=Derivative(s,b);var k2=Derivative(s+k1*(dt*.5),b);var k3=Derivative(s+k2*(dt*.5),b);var k4=Derivative(s+k3*dt,b);
    s+=(k1+k2*2+k3*2+k4)*(dt/6);WriteState(b,s);
   }
   ApplyPointerStroke(from,to,dt);
  }
  static MotionState ReadState(Bough b)=>new MotionState{Angle=b.Angle,Speed=b.Speed,Bend=b.Bend,BendSpeed=b.BendSpeed,Twist=b.Twist,TwistSpeed=b.TwistSpeed,Deflection=b.Deflection,DeflectionSpeed=b.DeflectionSpeed};
  static MotionState Derivative(MotionState s,Bough b){
   double pivot=-b.Spring*s.Angle-b.Damping*s.Speed+.10*b.Spring*s.Bend,push=b.Repulsion*b.Normal;
   // Short shoots facing the viewer get a stronger hover push.
   if(b.FacesViewer)push*=Math.Min(2.2,.22/Math.Max(.08,b.Length));
   return new MotionState{Angle=s.Speed,Speed=pivot+.11*b.Spring*push,
    Bend=s.BendSpeed,BendSpeed=-1.68*b.Spring*(s.Bend-.29*s.Angle)-1.29*b.Damping*s.BendSpeed-.18*pivot+.055*b.Spring*push,
    Twist=s.TwistSpeed,TwistSpeed=-.79*b.Spring*s.Twist-1.14*b.Damping*s.TwistSpeed,
    Deflection=b.FacesViewer?s.DeflectionSpeed:default(Vector),
    DeflectionSpeed=b.FacesViewer?-.72*b.Spring*s.Deflection-.94*b.Damping*s.DeflectionSpeed:default(Vector)};
  }
  static void WriteState(Bough b,MotionState s){
   // Only positions are clamped. Speeds keep their values, so a bough pinned at a limit is pulled
   // back by its spring on the next step.
   b.Angle=Limit(s.Angle,.23);b.Speed=s.Speed;b.Bend=Limit(s.Bend,.24);b.BendSpeed=s.BendSpeed;
   b.Twist=Limit(s.Twist,.31);b.TwistSpeed=s.TwistSpeed;
   b.Deflection=s.Deflection;b.DeflectionSpeed=s.DeflectionSpeed;
   if(b.Deflection.Length>.038)b.Deflection*=.038/b.Deflection.Length;
  }
  void Deform(Bough b){
   // Photograph wind: one ambient field, per-branch phase/gain. It only enters
   // within the branch envelope, so it cannot free-float the whole tree.
   var wind=HasWind?BranchWind.SampleAtPhase(windCurrent,windPhase,
    b.Root.Y*7.1+b.Plane*0.73,b.Length):default(Vector);
   double s=Math.Sin(b.Angle),c=Math.Cos(b.Angle);
   // bend and bendCos rotate the outer part by Angle+Bend minus the rotation the whole bough
   // already received, so Bend adds curvature beyond the Joint.
   double bend=Math.Sin(b.Angle+b.Bend)-s,bendCos=Math.Cos(b.Angle+b.Bend)-c;
   // twisted is 0 at rest and scales displacement along the axis by the distance from the root.
   double twisted=.43*Math.Sin(b.Twist)+Math.Cos(b.Twist)-1;
   foreach(var l in b.Skin){
    double x=(c-1)*l.RadiusX-s*l.RadiusY+l.TipWeight*(bendCos*l.OuterX-bend*l.OuterY);
    double y=s*l.RadiusX+(c-1)*l.RadiusY+l.TipWeight*(bend*l.OuterX+bendCos*l.OuterY);
    double faceArc=b.FacesViewer?Smooth(l.Along/b.Length):0;
    double torsion=Smooth(l.Along/Math.Max(.001,b.Length));
    offsets[b.Plane][l.Index].X+=l.Weight*(x+twisted*l.Along*b.Axis.X+
     faceArc*b.Deflection.X+torsion*wind.X)/photoAspect;
    offsets[b.Plane][l.Index].Y+=l.Weight*(y+twisted*l.Along*b.Axis.Y+
     faceArc*b.Deflection.Y+torsion*wind.Y);
   }
  }
  // Interpolates the displayed offset inside the mesh triangle holding the point.
  public Vector OffsetAt(Point normalized)=>OffsetAt(normalized,VisiblePlane(normalized));
  public Vector OffsetAt(Point normalized,int plane){
   var displacement=displayedOffsets[Math.Max(0,Math.Min(2,plane))];
   // Offsets are zero whenever nothing moves, matching the cleared buffers after ResetMotion.
   if(!moving||normalized.X<0||normalized.X>1||normalized.Y<0||normalized.Y>1)return default;
   double gx=normalized.X*Columns,gy=normalized.Y*Rows;
   int column=Math.Min(Columns-1,(int)gx),row=Math.Min(Rows-1,(int)gy);
   // Each cell is split along its b–c diagonal. u+v ≤ 1 selects the upper-left triangle.
   double u=gx-column,v=gy-row;int a=row*(Columns+1)+column,b=a+1,c=a+Columns+1,d=c+1;
   return u+v<=1?(1-u-v)*displacement[a]+u*displacement[b]+v*displacement[c]:
    (1-v)*displacement[b]+(1-u)*displacement[c]+(u+v-1)*displacement[d];
  }
  public void Stop(){PointerLeft();if(moving||timer.IsEnabled)ResetMotion();}
  void ResetMotion(){
   windCurrent=default;
   bool changedFrame=false;
   foreach(bool d in deformed)changedFrame|=d;
   timer.Stop();clock.Reset();moving=false;
   for(int p=0;p<3;p++){Array.Clear(offsets[p],0,offsets[p].Length);Array.Clear(displayedOffsets[p],0,displayedOffsets[p].Length);}
   foreach(var b in boughs){b.Active=false;b.Deflection=b.DeflectionSpeed=default;b.Repulsion=default;b.CursorSide=0;b.Angle=b.Bend=b.Twist=b.Speed=b.BendSpeed=b.TwistSpeed=0;}
   foreach(var r in rasters)r.Rest();
   // A quiet disabled page releases its CPU-side workspace.
   if(!motionEnabled)foreach(var r in rasters)r.ReleaseCpuWorkspace();
   Array.Clear(deformed,0,deformed.Length);
   // A reset that withdraws a warp counts as one complete frame.
   if(changedFrame)completeFrames++;
   RaiseFrameChanged();   // withdraw any separate deformed layers
  }
 }
}
