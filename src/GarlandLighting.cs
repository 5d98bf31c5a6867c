using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace DesktopFir {
 // The light of the tree's garland lamps and lit toppers. On the foliage it is a light plane per
 // branch plane, which BranchMotion warps with that plane and composites over it; ornaments,
 // toppers and the base draw their share themselves through DrawOn. It also makes the strands on
 // the tree twinkle: they stop their own timer and wait for SetTwinkleTime.
 internal sealed class GarlandLighting : FrameworkElement {
  // A lamp lights foliage up to 1.3 of its glow radius.
  const double LampReach=1.3,Gain=.55;
  const int FirstLight=6;
  // Reach[receiver plane,lamp plane]: needles behind a lamp take more of its light than those in
  // front of it, which it lights only through the branch.
  static readonly double[,] Reach={{1,.6,.35},{.3,1,.6},{.12,.3,1}};
  static readonly Relighting.Normal Facing=new Relighting.Normal(0,0,1);
  static readonly ConditionalWeakTable<PhotoOrnament,ItemLight> itemLights=new ConditionalWeakTable<PhotoOrnament,ItemLight>();
  struct Lamp {public Point At;public Color Color;public double Reach,Power;public int Plane;public object Source;}
  // One ornament's light, in the pixels of its painted picture (DrawOn draws inside the mirror).
  sealed class ItemLight {
   public WriteableBitmap Light;public int[] Pixels;public byte[] Albedo;public ImageSource AlbedoOf;
   public Relighting.Normal[] Normals;public Relighting.MirrorRay[] Rays;public string Shape;public bool Shown;
   public long Bytes=>Pixels==null?0:Pixels.Length*8L+Albedo.Length+(Normals==null?0:Normals.Length*12L)+(Rays==null?0:Rays.Length*16L);
  }
  readonly BitmapSource tree;
  readonly BranchMotion branches;
  // Ornament canvases of planes 0..2, then the toppers, which count as front plane.
  readonly Canvas[] layers;
  readonly FrameworkElement[] receivers=new FrameworkElement[3];
  readonly WriteableBitmap[] light=new WriteableBitmap[3];
  readonly DispatcherTimer timer;
  readonly List<StrandArt.Bulb> bulbs=new List<StrandArt.Bulb>();
  readonly List<Lamp> lamps=new List<Lamp>(),near=new List<Lamp>();
  HashSet<PhotoOrnament> litItems=new HashSet<PhotoOrnament>(),seen=new HashSet<PhotoOrnament>();
  BitmapSource[] depthLayers,treeTextures;
  FirSnow snow;
  PhotoOrnament baseReceiver;
  int width,height;
  byte[][] albedo;
  float[][] exposure,energy;
  bool[][] snowy;
  int[] pixels;
  bool foliageDirty=true,itemsDirty=true,planesDirty=true,exposureDirty=true,snowDirty=true;
  bool economy,hardware,paused,closed,foliageShown,sharePreview;
  bool branchLighting=true,advancedLighting=true;
  double shareTime,lastTwinkle=double.NaN;

  internal GarlandLighting(BitmapSource tree,BranchMotion branches,Canvas[] ornamentsAndToppers){
   this.tree=tree;this.branches=branches;layers=ornamentsAndToppers;
   for(int i=0;i<3;i++){
    // Made after the three foliage planes and BranchTips' three openings, light plane i is
    // texture 6+i: it shares foliage plane i's raster and warp, takes its alpha and feeds its
    // light-compositing shader.
    var host=receivers[i]=branches.CreatePlane(null);
    host.Visibility=Visibility.Collapsed;
    branches.ConfigureAlphaMask(host,i);
    branches.LinkFoliageLight(host,i);
   }
   timer=new DispatcherTimer(DispatcherPriority.Background,Dispatcher){Interval=TimeSpan.FromSeconds(1/60.0)};
   timer.Tick+=delegate{if(!Step(SnowFlight.Now,false))timer.Stop();};
   branches.FrameChanged+=ItemsMoved;
   // Hidden strands don't twinkle, so showing the tree again restarts the loop.
   layers[0].IsVisibleChanged+=delegate{RequestUpdate();};
   Unloaded+=delegate{
    closed=true;timer.Stop();
    branches.FrameChanged-=ItemsMoved;
    if(snow!=null)snow.ReceiverChanged-=SnowChanged;
   };
  }
  internal FrameworkElement FoliageReceiver(int plane)=>receivers[plane];
  internal void SetDepthLayers(BitmapSource[] value){depthLayers=value;planesDirty=true;RequestUpdate();}
  internal void SetTreeTextures(BitmapSource[] value){treeTextures=value;exposureDirty=true;RequestUpdate();}
  internal void SetSnowReceiver(FirSnow value){
   if(snow!=null)snow.ReceiverChanged-=SnowChanged;
   snow=value;
   if(snow!=null)snow.ReceiverChanged+=SnowChanged;
   SnowChanged();
  }
  internal void SetBaseReceiver(PhotoOrnament value){
   if(baseReceiver==value)return;
   if(baseReceiver!=null){Hide(baseReceiver);litItems.Remove(baseReceiver);}
   baseReceiver=value;itemsDirty=true;Wake();
  }
  internal void RequestUpdate(){foliageDirty=itemsDirty=true;Wake();}
  // Constrained trees ask for 15 Hz, below what FrameRatePolicy accepts for a display.
  internal void SetFrameRate(double value){
   if(!Scene.IsFinite(value)||value<=0)value=60;
   var interval=TimeSpan.FromSeconds(1/value);
   if(timer.Interval!=interval)timer.Interval=interval;
  }
  // The light planes are smaller without a hardware budget and smaller still in economy.
  internal void SetHardwareBudget(bool value){if(hardware==value)return;hardware=value;RequestUpdate();}
  internal void SetEconomy(bool value){if(economy==value)return;economy=value;RequestUpdate();}
  internal void SetComputationsPaused(bool value){
   if(paused==value)return;
   paused=value;
   if(paused)timer.Stop();else RequestUpdate();
  }
  // Branch lighting is the light on the foliage and its snow; advanced lighting the light on
  // ornaments, toppers and base. What is switched off gives its buffers back.
  internal void SetEffects(bool branchLighting,bool advancedLighting){
   if(this.branchLighting!=branchLighting){this.branchLighting=branchLighting;if(!branchLighting)ReleaseFoliage();}
   if(this.advancedLighting!=advancedLighting){this.advancedLighting=advancedLighting;if(!advancedLighting)ReleaseItems();}
   RequestUpdate();
  }
  // The share preview holds the lamps still at the moment it began and is lit synchronously here,
  // never by the timer.
  internal void AdvanceSharePreview(){
   if(closed)return;
   if(!sharePreview){sharePreview=true;shareTime=SnowFlight.Now;timer.Stop();}
   Step(shareTime,true);
  }
  internal bool SharePreviewReady=>sharePreview&&!foliageDirty&&!itemsDirty;
  // What the lighting holds that SetEffects(false,false) would give back.
  internal long DiagnosticReleasableBytes{get{
   long bytes=0;
   if(pixels!=null)bytes+=pixels.Length*(4L*3+4+4L*9);
   if(albedo!=null)bytes+=albedo.Length*(long)albedo[0].Length;
   if(exposure!=null)bytes+=exposure.Length*4L*exposure[0].Length;
   if(snowy!=null)bytes+=snowy.Length*(long)snowy[0].Length;
   foreach(var o in litItems){ItemLight l;if(itemLights.TryGetValue(o,out l))bytes+=l.Bytes;}
   return bytes;
  }}
  // Drawn by the ornament over its body and glow, inside its mirror transform.
  internal static void DrawOn(PhotoOrnament ornament,DrawingContext context){
   ItemLight l;
   if(itemLights.TryGetValue(ornament,out l)&&l.Shown)context.DrawImage(l.Light,new Rect(ornament.RenderSize));
  }

  void ItemsMoved(){itemsDirty=true;Wake();}
  void SnowChanged(){snowDirty=foliageDirty=true;Wake();}
  void Wake(){if(!closed&&!paused&&!sharePreview&&!timer.IsEnabled)timer.Start();}
  // One frame: twinkles the strands on the tree and relights what changed. True while a strand
  // twinkles, which keeps the timer running.
  bool Step(double now,bool preview){
   if(closed||paused&&!preview)return false;
   bool twinkling=false;
   foreach(var canvas in layers)foreach(UIElement child in canvas.Children){
    var strand=child as StrandArt;
    if(strand==null||!(strand.Tag is Decoration)||!strand.Twinkles||!preview&&!strand.IsVisible)continue;
    strand.SetTwinkleTime(now);twinkling=true;
   }
   if(twinkling&&now!=lastTwinkle){lastTwinkle=now;foliageDirty=itemsDirty=true;}
   if(foliageDirty){foliageDirty=false;if(branchLighting)UpdateFoliage(preview?now:(double?)null);}
   if(itemsDirty){itemsDirty=false;if(advancedLighting)UpdateItems();}
   return twinkling;
  }
  // The lamps in crown pixels. rest gives the unwarped places the foliage light needs, as the
  // warp moves it with the branches; at gives the share preview's fixed moment.
  void Gather(bool rest,double? at){
   lamps.Clear();
   double w=layers[0].ActualWidth,h=layers[0].ActualHeight;
   for(int c=0;c<layers.Length;c++){
    int plane=Math.Min(2,c);
    foreach(UIElement child in layers[c].Children){
     if(child.Visibility!=Visibility.Visible)continue;
     var strand=child as StrandArt;
     if(strand!=null){
      bulbs.Clear();
      if(!rest)strand.AppendBulbs(bulbs);else if(at.HasValue)strand.AppendRestBulbsAt(bulbs,at.Value);else strand.AppendRestBulbs(bulbs);
      var shift=new Vector(FiniteOrZero(Canvas.GetLeft(strand)),FiniteOrZero(Canvas.GetTop(strand)));
      foreach(var b in bulbs)if(b.Intensity>.004)
       lamps.Add(new Lamp{At=b.Position+shift,Color=b.Color,Reach=b.Radius*LampReach,Power=b.Intensity,Plane=plane,Source=strand});
      continue;
     }
     var photo=child as PhotoOrnament;Point centre;double radius;Color color;
     if(photo==null||!(photo.EmissionPower>0)||!photo.TryGetTopperEmission(out centre,out radius,out color))continue;
     if(rest&&w>0&&h>0){var o=branches.OffsetAt(new Point(centre.X/w,centre.Y/h));centre-=new Vector(o.X*w,o.Y*h);}
     lamps.Add(new Lamp{At=centre,Color=color,Reach=radius,Power=photo.EmissionPower,Plane=plane,Source=photo});
    }
   }
  }
  static double FiniteOrZero(double v)=>Scene.IsFinite(v)?v:0;

  void UpdateFoliage(double? at){
   double w=layers[0].ActualWidth,h=layers[0].ActualHeight;
   if(!(w>0)||!(h>0)||depthLayers==null){ShowFoliage(false);return;}
   Gather(true,at);
   if(lamps.Count==0){ShowFoliage(false);return;}
   EnsurePlanes();
   foreach(var e in energy)Array.Clear(e,0,e.Length);
   double sx=width/w,sy=height/h;
   foreach(var l in lamps)Splat(energy[l.Plane],l.At.X*sx,l.At.Y*sy,l.Reach*sy,l.Color,l.Power*Gain);
   bool any=false;
   for(int p=0;p<3;p++){
    byte[] a=albedo[p];
    for(int k=0;k<pixels.Length;k++){
     int alpha=a[4*k+3];
     double r=0,g=0,b=0;
     if(alpha>0)for(int q=0;q<3;q++){float[] e=energy[q];double f=Reach[p,q];r+=f*e[3*k+2];g+=f*e[3*k+1];b+=f*e[3*k];}
     if(r+g+b<1e-3){pixels[k]=0;continue;}
     // The light takes the colour of what it falls on: the needles, or snow lying there.
     bool white=snowy!=null&&snowy[p][k];
     double x=exposure==null?1:exposure[p][k];
     r=(1-Math.Exp(-r))*(.4+1.2*(white?.94:a[4*k+2]/(double)alpha))*x;
     g=(1-Math.Exp(-g))*(.4+1.2*(white?.96:a[4*k+1]/(double)alpha))*x;
     b=(1-Math.Exp(-b))*(.4+1.2*(white?.98:a[4*k]/(double)alpha))*x;
     pixels[k]=Glow(r,g,b,1);any|=pixels[k]!=0;
    }
    light[p].WritePixels(new Int32Rect(0,0,width,height),pixels,width*4,0);
   }
   ShowFoliage(any);
  }
  // Premultiplied light drawn "over" its receiver: weak light adds to it, strong light tints it
  // toward the lamps' colour.
  static int Glow(double r,double g,double b,double coverage){
   r=Math.Min(1,r);g=Math.Min(1,g);b=Math.Min(1,b);
   double m=Math.Max(r,Math.Max(g,b));
   if(m*coverage<1/255.0)return 0;
   double a=Math.Min(.9,m),s=255*coverage*a/m;
   return (int)(255*coverage*a+.5)<<24|(int)(r*s+.5)<<16|(int)(g*s+.5)<<8|(int)(b*s+.5);
  }
  void Splat(float[] e,double cx,double cy,double radius,Color c,double power){
   if(!(radius>0)||!(power>0))return;
   int x0=Math.Max(0,(int)(cx-radius)),x1=Math.Min(width-1,(int)(cx+radius)),y0=Math.Max(0,(int)(cy-radius)),y1=Math.Min(height-1,(int)(cy+radius));
   double r2=radius*radius,cr=c.R/255.0*power,cg=c.G/255.0*power,cb=c.B/255.0*power;
   for(int y=y0;y<=y1;y++){
    double dy=y+.5-cy;
    for(int x=x0;x<=x1;x++){
     double dx=x+.5-cx,d=(dx*dx+dy*dy)/r2;
     if(d>=1)continue;
     float f=(float)((1-d)*(1-d));int o=3*(y*width+x);
     e[o]+=f*(float)cb;e[o+1]+=f*(float)cg;e[o+2]+=f*(float)cr;
    }
   }
  }
  void EnsurePlanes(){
   int h=Math.Min(tree.PixelHeight,economy?128:hardware?256:192),w=Math.Max(2,(int)Math.Round(h*(double)tree.PixelWidth/tree.PixelHeight));
   if(w!=width||h!=height||light[0]==null){
    width=w;height=h;
    for(int i=0;i<3;i++){light[i]=new WriteableBitmap(w,h,96,96,PixelFormats.Pbgra32,null);branches.SetTexture(FirstLight+i,light[i]);}
    energy=new[]{new float[3*w*h],new float[3*w*h],new float[3*w*h]};
    pixels=new int[w*h];
    planesDirty=exposureDirty=snowDirty=true;
   }
   if(planesDirty){planesDirty=false;albedo=new byte[3][];for(int p=0;p<3;p++)albedo[p]=Read(depthLayers[p],w,h);}
   if(exposureDirty){
    exposureDirty=false;exposure=null;
    // Lamp light reads stronger where the lit tree is dark: in shade and at night.
    if(treeTextures!=null){
     exposure=new float[3][];
     for(int p=0;p<3;p++){
      byte[] lit=Read(treeTextures[p],w,h);float[] x=exposure[p]=new float[w*h];
      for(int k=0;k<x.Length;k++){int a=lit[4*k+3];x[k]=a==0?1:(float)(1.2-.7*(.072*lit[4*k]+.715*lit[4*k+1]+.213*lit[4*k+2])/a);}
     }
    }
   }
   if(snowDirty){
    snowDirty=false;snowy=null;
    if(snow!=null){
     snowy=new bool[3][];
     // Sampled in 2×2 blocks at the rest pose, where the snow's cover is kept.
     for(int p=0;p<3;p++){
      bool[] s=snowy[p]=new bool[w*h];
      for(int y=0;y<h;y+=2)for(int x=0;x<w;x+=2){
       if(albedo[p][4*(y*w+x)+3]==0||!snow.Covers(new Point((x+1.0)/w,(y+1.0)/h),p))continue;
       for(int v=y;v<Math.Min(h,y+2);v++)for(int u=x;u<Math.Min(w,x+2);u++)s[v*w+u]=true;
      }
     }
    }
   }
  }
  static byte[] Read(BitmapSource source,int w,int h){
   if(source.PixelWidth!=w||source.PixelHeight!=h)source=new TransformedBitmap(source,new ScaleTransform((double)w/source.PixelWidth,(double)h/source.PixelHeight));
   if(source.Format!=PixelFormats.Pbgra32)source=new FormatConvertedBitmap(source,PixelFormats.Pbgra32,null,0);
   // Rounding in the scale can leave a pixel more or less, so the copy takes the common part.
   var bytes=new byte[w*h*4];
   source.CopyPixels(new Int32Rect(0,0,Math.Min(w,source.PixelWidth),Math.Min(h,source.PixelHeight)),bytes,w*4,0);
   return bytes;
  }
  void ShowFoliage(bool show){
   if(foliageShown==show)return;
   foliageShown=show;
   for(int i=0;i<3;i++){
    receivers[i].Visibility=show?Visibility.Visible:Visibility.Collapsed;
    branches.SetFoliageLightVisible(receivers[i],i,show);
   }
  }
  void ReleaseFoliage(){
   ShowFoliage(false);
   for(int i=0;i<3;i++)if(light[i]!=null){branches.SetTexture(FirstLight+i,null);light[i]=null;}
   albedo=null;exposure=energy=null;snowy=null;pixels=null;width=height=0;
  }

  void UpdateItems(){
   seen.Clear();
   if(layers[0].ActualWidth>0&&layers[0].ActualHeight>0){
    Gather(false,null);
    if(lamps.Count>0){
     for(int c=0;c<layers.Length;c++)foreach(UIElement child in layers[c].Children){
      var photo=child as PhotoOrnament;
      if(photo!=null&&photo.Visibility==Visibility.Visible&&Light(photo,Math.Min(2,c)))seen.Add(photo);
     }
     // The base stands below the back plane.
     if(baseReceiver!=null&&Light(baseReceiver,0))seen.Add(baseReceiver);
    }
   }
   foreach(var o in litItems)if(!seen.Contains(o))Hide(o);
   var swap=litItems;litItems=seen;seen=swap;
  }
  static void Hide(PhotoOrnament o){
   ItemLight l;
   if(!itemLights.TryGetValue(o,out l))return;
   itemLights.Remove(o);
   if(l.Shown)o.InvalidateVisual();
  }
  void ReleaseItems(){foreach(var o in litItems)Hide(o);litItems.Clear();}
  // Lights one ornament from the lamps near it: diffuse on its normals, and with its mirror rays
  // the lamps' glints. False when no lamp reaches it.
  bool Light(PhotoOrnament o,int plane){
   double w=Scene.IsFinite(o.Width)?o.Width:o.ActualWidth,h=Scene.IsFinite(o.Height)?o.Height:o.ActualHeight;
   if(!(w>0)||!(h>0))return false;
   Matrix pose=Pose(o,w,h);
   Rect bounds=new Rect(0,0,w,h);bounds.Transform(pose);
   near.Clear();
   foreach(var l in lamps){
    if(l.Source==o)continue;
    var reach=bounds;reach.Inflate(l.Reach,l.Reach);
    if(reach.Contains(l.At))near.Add(l);
   }
   if(near.Count==0)return false;
   ItemLight item=itemLights.GetValue(o,_=>new ItemLight());
   double scale=Math.Min(1,(economy?32:48)/Math.Max(w,h));
   int pw=Math.Max(2,(int)Math.Ceiling(w*scale)),ph=Math.Max(2,(int)Math.Ceiling(h*scale));
   if(item.Light==null||item.Light.PixelWidth!=pw||item.Light.PixelHeight!=ph){
    item.Light=new WriteableBitmap(pw,ph,96,96,PixelFormats.Pbgra32,null);item.Pixels=new int[pw*ph];
    item.AlbedoOf=null;item.Shape=null;
    if(item.Shown){item.Shown=false;o.InvalidateVisual();}
   }
   var reflectance=o.Reflectance;
   if(reflectance==null)return false;
   if(item.AlbedoOf!=reflectance){item.Albedo=Read(reflectance,pw,ph);item.AlbedoOf=reflectance;}
   string shape=o.MaterialShape;
   if(item.Shape!=shape){
    item.Shape=shape;
    // A base ("base:" articles) and anything uncatalogued face the viewer flat.
    bool relit=shape!=null&&Catalog.Contains(shape)&&!Catalog.IsStrand(shape);
    item.Normals=relit?Relighting.ItemNormals(shape,pw,ph):null;
    item.Rays=relit?Relighting.MirrorRays(shape,pw,ph):null;
   }
   Matrix toItem=pose;toItem.OffsetX=toItem.OffsetY=0;
   if(toItem.HasInverse)toItem.Invert();
   bool mirrored=o.Mirrored;
   // Lamps hang a little in front of what they light; a plane in front brings them closer.
   double depth=Math.Max(w,h)*.8;
   bool any=false;
   for(int y=0;y<ph;y++)for(int x=0;x<pw;x++){
    int k=y*pw+x,alpha=item.Albedo[4*k+3];
    if(alpha==0){item.Pixels[k]=0;continue;}
    Point at=pose.Transform(o.PaintedPoint(new Point((x+.5)*w/pw,(y+.5)*h/ph)));
    var n=item.Normals==null?Facing:item.Normals[k];
    double r=0,g=0,b=0;
    foreach(var l in near){
     Vector d=l.At-at;double q=d.LengthSquared/(l.Reach*l.Reach);
     if(q>=1)continue;
     double f=(1-q)*(1-q)*l.Power*Reach[plane,l.Plane];
     // Into the painted picture's frame: unrotated and, for a mirrored body, flipped.
     Vector e=toItem.Transform(d);
     double lx=mirrored?-e.X:e.X,ly=e.Y,lz=depth*Math.Max(.15,.6+.5*(l.Plane-plane)),len=Math.Sqrt(lx*lx+ly*ly+lz*lz);
     double diffuse=Math.Max(0,(n.X*lx+n.Y*ly+n.Z*lz)/len)*f*1.3,mirror=0;
     if(item.Rays!=null){
      var m=item.Rays[k];double along=(m.X*lx+m.Y*ly+m.Z*lz)/len;
      if(along>0)mirror=Math.Pow(along,24)*(.3+.7*m.Edge)*f;
     }
     r+=l.Color.R/255.0*(diffuse*item.Albedo[4*k+2]/alpha+mirror);
     g+=l.Color.G/255.0*(diffuse*item.Albedo[4*k+1]/alpha+mirror);
     b+=l.Color.B/255.0*(diffuse*item.Albedo[4*k]/alpha+mirror);
    }
    item.Pixels[k]=Glow(1-Math.Exp(-r*Gain),1-Math.Exp(-g*Gain),1-Math.Exp(-b*Gain),alpha/255.0);
    any|=item.Pixels[k]!=0;
   }
   if(!any)return false;
   item.Light.WritePixels(new Int32Rect(0,0,pw,ph),item.Pixels,pw*4,0);
   if(!item.Shown){item.Shown=true;o.InvalidateVisual();}
   return true;
  }
  // Element to canvas, as PhotoOrnament.RefreshOpaqueBodyPose places its body.
  static Matrix Pose(FrameworkElement e,double w,double h){
   double ox=w*e.RenderTransformOrigin.X,oy=h*e.RenderTransformOrigin.Y;
   var pose=Matrix.Identity;
   pose.Translate(-ox,-oy);
   if(e.RenderTransform!=null)pose.Append(e.RenderTransform.Value);
   pose.Translate(ox+FiniteOrZero(Canvas.GetLeft(e)),oy+FiniteOrZero(Canvas.GetTop(e)));
   return pose;
  }
 }
}
