/*
 * Keeps per-user tutorial state as small marker files, draws vector ornament art, and builds
 * per-ornament pixel masks used when recoloring ornament bitmaps. OnboardingState writes each
 * marker through a temporary file that is then moved or swapped into place. OrnamentArt records a
 * ball, drop or star plus a brass hanger once into a frozen drawing and scales it to fit at render
 * time. OrnamentHardware gives each catalog id a normalized rectangle around its hanger, and
 * Protect uses it to restore those pixels after a recolor. OrnamentMaterial computes a cached
 * 0–255 dye mask per image that says how strongly each pixel takes a tint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace DesktopFir {
/// <summary>
/// The tutorial offer depends only on whether the campaign-suffixed marker file exists; the base
/// file is written but never read here.
/// </summary>
internal static class OnboardingState{
 internal const string Campaign = "release-1.33.15";
 /// <summary>
 /// Each campaign value gets its own marker beside the base file, so changing Campaign makes
 /// ShouldOffer return true again even when older markers exist.
 /// </summary>
 internal static string CampaignPath(string path){ return path + "." + Campaign; }
 internal static string StatePath{ get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano", "tutorial-state.txt"); } }
 /// <summary>
 /// Only the file's existence is tested, not its text, so a deferred marker suppresses the offer
 /// just as a completed one does.
 /// </summary>
 internal static bool ShouldOffer(string path,bool existingProfile){
  return !File.Exists(CampaignPath(path));
 }
 /// <summary>
 /// All five conditions must hold; any single false value blocks presentation.
 /// </summary>
 internal static bool CanPresent(bool loaded,bool quitting,bool licenseAccess,bool modalOpen,bool enabled){ return loaded && !quitting && licenseAccess && !modalOpen && enabled; }
 /// <summary>
 /// The base file is written only when absent, so it keeps the first outcome ever recorded, while
 /// the campaign file is overwritten on every call.
 /// </summary>
 internal static void Mark(string path,bool completed){
  if(!File.Exists(path)) Write(path,completed?"completed-v1":"deferred-v1");
  Write(CampaignPath(path),(completed?"completed-":"deferred-")+Campaign);
 }
 /// <summary>
 /// The value goes to a uniquely named temporary file, is flushed to disk, and is then moved or
 /// swapped into place, so the target never holds a half-written value.
 /// </summary>
 static void Write(string path,string value){
  string directory=Path.GetDirectoryName(path); Directory.CreateDirectory(directory);
  // The temporary file sits in the target's directory, keeping it on the same volume, which
  // File.Replace and File.Move need for an in-place swap.
  string temporary=Path.Combine(directory,"tutorial-"+Guid.NewGuid().ToString("N")+".tmp");
  try{ using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ byte[] data=Encoding.UTF8.GetBytes(value); file.Write(data,0,data.Length); file.Flush(true); } if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);}
  finally{ if(File.Exists(temporary)) File.Delete(temporary); }
 }
 /// <summary>
 /// Only I/O and access errors are swallowed, so a failed write leaves the tutorial offered again
 /// next time; other exceptions still propagate.
 /// </summary>
 internal static void TryMark(bool completed){ try{ Mark(StatePath,completed); }catch(IOException){}catch(UnauthorizedAccessException){} }
}
/// <summary>
/// Renders in a 96 by 120 design space; every coordinate in the drawing helpers below uses that
/// space.
/// </summary>
public sealed class OrnamentArt : FrameworkElement{
 const double ArtWidth=96;
 const double ArtHeight=120;
 readonly DrawingGroup drawing;
 /// <summary>
 /// "star" draws the star, "drop" the drop glass, and any other value the round ball; the star's
 /// hanger cap is squeezed to 62% width.
 /// </summary>
 public OrnamentArt(string shape,Color color){
  drawing=new DrawingGroup();
  using(DrawingContext dc=drawing.Open()){
   if(shape=="star") DrawStar(dc,color); else DrawGlass(dc,color,shape=="drop");
   DrawHanger(dc,shape=="star"?0.62:1);
  }
  // Freezing makes the recorded drawing immutable, so OnRender can replay it on every pass without
  // rebuilding it.
  drawing.Freeze();
 }
 /// <summary>
 /// The element asks for at most the design size but accepts less, and OnRender then shrinks the
 /// art to fit.
 /// </summary>
 protected override Size MeasureOverride(Size availableSize){
  return new Size(Math.Min(ArtWidth,availableSize.Width),Math.Min(ArtHeight,availableSize.Height));
 }
 protected override void OnRender(DrawingContext dc){
  base.OnRender(dc);
  // The uniform scale keeps proportions; for a 96 by 60 render size the scale is min(1, 0.5) =
  // 0.5, the art is 48 wide, and x = (96 − 48) / 2 = 24, so it is centered horizontally and pinned
  // to the top.
  double scale=Math.Min(RenderSize.Width/ArtWidth,RenderSize.Height/ArtHeight);
  // A collapsed element has a zero scale and draws nothing.
  if(scale<=0) return;
  double x=(RenderSize.Width-ArtWidth*scale)/2,y=0;
  dc.PushTransform(new MatrixTransform(scale,0,0,scale,x,y));
  dc.DrawDrawing(drawing);
  dc.Pop();
 }
 /// <summary>
 /// The ball spans y 35 to 105, so its top meets the hanger cap, which ends near y 38.
 /// </summary>
 static readonly Geometry Ball=new EllipseGeometry(new Point(48,70),35,35);
 static readonly Geometry DropOutline=Geometry.Parse("M 44,35 C 44,42 27,48 23,64 C 17,84 32,96 42,104 C 46,108 47,112 48,115 C 50,110 52,107 56,103 C 67,92 77,82 74,66 C 71,51 52,42 52,35 Z");
 static void DrawGlass(DrawingContext dc,Color color,bool drop){
  Geometry glass=drop?DropOutline:Ball;
  // Placing the gradient origin up and left of the center puts the brightest spot toward the upper
  // left.
  var body=new RadialGradientBrush{Center=new Point(.46,.43),GradientOrigin=new Point(.23,.2),RadiusX=.62,RadiusY=.66};
  AddStop(body,Mix(color,Colors.White,.67),0);
  AddStop(body,Mix(color,Colors.White,.22),.22);
  AddStop(body,color,.46);
  // Outer stops darken toward a deep violet, and the last stop adds a warm edge reflection.
  AddStop(body,Mix(color,Color.FromRgb(15,9,29),.56),.77);
  AddStop(body,Mix(color,Color.FromRgb(15,9,29),.7),.91);
  AddStop(body,Mix(color,Color.FromRgb(225,202,162),.28),1);
  dc.DrawGeometry(body,new Pen(new SolidColorBrush(Mix(color,Colors.Black,.42)),.9),glass);
  // The clip keeps the highlight, reflection and spark inside the body; the Pop below must pair
  // with this push.
  dc.PushClip(glass);
  Geometry rim=Geometry.Parse(drop?"M 29,64 C 30,56 38,49 44,48 C 42,52 38,56 34,67 C 31,72 27,70 29,64 Z":"M 21,61 C 23,50 33,42 42,42 C 39,44 34,48 31,56 C 26,65 20,67 21,61 Z");
  // The 75-degree linear gradient fades the highlight from nearly opaque to almost transparent.
  var lit=new LinearGradientBrush(Color.FromArgb(226,255,254,241),Color.FromArgb(18,255,255,255),75);
  dc.DrawGeometry(lit,null,rim);
  Geometry shadow=Geometry.Parse(drop?"M 67,61 C 77,80 64,91 54,99 C 64,86 69,77 67,61 Z":"M 75,65 C 82,85 66,98 53,99 C 66,94 74,81 75,65 Z");
  dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(105,255,225,181)),null,shadow);
  Point pearlCenter=drop?new Point(35,54):new Point(32,46);
  dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(189,255,255,247)),null,pearlCenter,2.2,1.25);
  dc.Pop();
 }
 /// <summary>
 /// Ten points alternate between outer tips and inner notches, starting at the top tip and running
 /// clockwise around the center (48,70).
 /// </summary>
 static readonly Point[] StarPoints=new[]{new Point(48,33),new Point(59,56),new Point(86,60),new Point(66,79),new Point(71,106),new Point(48,93),new Point(25,106),new Point(30,79),new Point(10,60),new Point(37,56)};
 static void DrawStar(DrawingContext dc,Color color){
  Point center=new Point(48,70);
  Geometry body=Polygon(StarPoints);
  dc.DrawGeometry(new SolidColorBrush(color),null,body);
  // Brighter facets lean toward the upper left.
  double[] lean=new[]{.44,.10,-.19,-.45,.06,-.39,.20,-.22,.46,.79};
  // Each facet is the triangle from the center to point i and point i+1; a positive lean mixes
  // toward white by that fraction, a negative one toward a dark violet by its magnitude, so −0.45
  // moves 45% toward (20,12,25).
  for(int i=0;i<StarPoints.Length;i++){
   Point outer=StarPoints[i],next=StarPoints[(i+1)%StarPoints.Length];
   Color tint=lean[i]>=0?Mix(color,Colors.White,lean[i]):Mix(color,Color.FromRgb(20,12,25),-lean[i]);
   // Absolute mapping runs each facet's gradient from the star center to the midpoint of its outer
   // edge, so every facet shades outward on its own axis.
   var face=new LinearGradientBrush{MappingMode=BrushMappingMode.Absolute,StartPoint=center,EndPoint=new Point((outer.X+next.X)/2,(outer.Y+next.Y)/2)};
   AddStop(face,Mix(tint,Colors.White,.23),0);AddStop(face,tint,.68);AddStop(face,Mix(tint,Color.FromRgb(210,182,143),.18),1);
   dc.DrawGeometry(face,null,Polygon(center,outer,next));
  }
  // The outline is stroked after the facets so it lies on top of their edges.
  dc.DrawGeometry(null,new Pen(new SolidColorBrush(Mix(color,Colors.Black,.32)),.85),body);
  Pen rayPen=new Pen(new SolidColorBrush(Color.FromArgb(145,255,250,227)),.8);
  // The rays join the top tip and point 8, the left tip at (10,60), to the center.
  dc.DrawLine(rayPen,StarPoints[0],center);
  dc.DrawLine(rayPen,center,StarPoints[8]);
 }
 /// <summary>
 /// The wire and its highlight are drawn before the scale is pushed, so only the loop and the cap
 /// narrow by capScale.
 /// </summary>
 static void DrawHanger(DrawingContext dc,double capScale){
  Color brass=Color.FromRgb(146,103,48);
  dc.DrawLine(new Pen(new SolidColorBrush(brass),1.4),new Point(48,0),new Point(48,22));
  dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(246,222,172)),.5),new Point(47.7,0),new Point(47.7,21.5));
  // Scaling about (48,0) narrows the cap while keeping it centered on the wire.
  dc.PushTransform(new ScaleTransform(capScale,1,48,0));
  dc.DrawEllipse(null,new Pen(new SolidColorBrush(brass),1.65),new Point(48,26),3.4,5.2);
  var cap=new LinearGradientBrush{StartPoint=new Point(0,.5),EndPoint=new Point(1,.5)};
  AddStop(cap,Color.FromRgb(110,75,36),0);AddStop(cap,Color.FromRgb(247,219,162),.23);
  AddStop(cap,Color.FromRgb(182,138,76),.48);AddStop(cap,Color.FromRgb(244,214,150),.66);
  AddStop(cap,Color.FromRgb(115,78,37),1);
  Geometry arch=Geometry.Parse("M 42,31 Q 48,29 54,31 L 55.5,38 Q 48,35 40.5,38 Z");
  dc.DrawGeometry(cap,new Pen(new SolidColorBrush(brass),.6),arch);
  dc.Pop();
 }
 /// <summary>
 /// Builds a closed, filled figure from the points in order; it needs at least one point and
 /// returns a frozen geometry.
 /// </summary>
 static Geometry Polygon(params Point[] points){
  var geometry=new StreamGeometry();
  using(StreamGeometryContext sc=geometry.Open()){
   sc.BeginFigure(points[0],true,true);
   for(int i=1;i<points.Length;i++) sc.LineTo(points[i],true,false);
  }
  geometry.Freeze();
  return geometry;
 }
 static void AddStop(GradientBrush brush,Color color,double offset){ brush.GradientStops.Add(new GradientStop(color,offset)); }
 /// <summary>
 /// Interpolates each channel linearly and returns an opaque color; Mix((200,0,0), white, .5) gives
 /// 200+55·.5 = 227.5 and 127.5, which Math.Round's default round-half-to-even turns into
 /// (228,128,128).
 /// </summary>
 static Color Mix(Color color,Color other,double amount){ return Color.FromRgb((byte)Math.Round(color.R+(other.R-color.R)*amount),(byte)Math.Round(color.G+(other.G-color.G)*amount),(byte)Math.Round(color.B+(other.B-color.B)*amount)); }
}
/// <summary>
/// Rectangles are fractions of the bitmap's width and height, built once per id and cached.
/// </summary>
internal sealed class OrnamentHardware{
 /// <summary>
 /// The key is incremented only inside Build, which runs while the dictionary lock is held, so each
 /// built instance gets a distinct key.
 /// </summary>
 static int nextCacheKey=1;
 internal readonly System.Windows.Rect HardwareBounds;
 internal readonly int CacheKey;
 OrnamentHardware(System.Windows.Rect bounds){ HardwareBounds=bounds; CacheKey=nextCacheKey++; }
 static readonly Dictionary<string,OrnamentHardware> hardwareById=new Dictionary<string,OrnamentHardware>();
 /// <summary>
 /// A band across the full width from the top edge down to the given fraction.
 /// </summary>
 static System.Windows.Rect Top(double bottom){ return new System.Windows.Rect(0,0,1,bottom); }
 /// <summary>
 /// A band centered on the id's hanger x; with x = .5 and halfWidth .085 it spans .415 to .585.
 /// </summary>
 static System.Windows.Rect Slot(string id,double halfWidth,double bottom,double top=0){ double x=CollectionArt.Hanger(id).X; return new System.Windows.Rect(x-halfWidth,top,2*halfWidth,bottom-top); }
 /// <summary>
 /// Ids that are empty, unknown, strands or toppers get null without touching the cache; a known id
 /// that Build rejects caches a null entry.
 /// </summary>
 internal static OrnamentHardware For(string id){
  if(string.IsNullOrEmpty(id)||!Catalog.Contains(id)||Catalog.IsStrand(id)||Catalog.IsTopper(id)) return null;
  lock(hardwareById){ OrnamentHardware hardware; if(!hardwareById.TryGetValue(id,out hardware)) hardwareById.Add(id,hardware=Build(id)); return hardware; }
 }
 static OrnamentHardware Build(string id){
  string family=Catalog.FamilyOf(id);
  System.Windows.Rect rect;
  if(family=="ball") rect=Top(0.272);
  else if(family=="drop") rect=Top(0.190);
  else if(family=="star") rect=Top(0.180);
  else if(id.StartsWith("bauble-",StringComparison.Ordinal)) rect=Top(id=="bauble-frost"||id=="bauble-stripe"||id=="bauble-fern"?0.208:0.200);
  else switch(id){
   case "cone": rect=Top(0.185); break; case "mushroom": rect=Top(0.125); break;
   case "bell": rect=new Rect(0.425,0,0.15,0.145); break;
   case "su-rocket": case "su-corn": case "su-clock": rect=Slot(id,.085,.145);break;case "su-samovar":rect=Slot(id,.065,.115);break;case "su-maiden":rect=Slot(id,.075,.075);break;case "su-airship":rect=Slot(id,.055,.205);break;
   case "eu-reflector":rect=Slot(id,.095,.190);break;case "eu-finial":rect=Slot(id,.110,.115);break;case "eu-beadstar":rect=Slot(id,.055,.145);break;case "eu-violin":rect=Slot(id,.075,.075);break;case "eu-cottage":rect=Slot(id,.045,.095);break;case "eu-heart":rect=Slot(id,.095,.205);break;
   // The swan's band starts at .180 instead of the top edge, covering .18 to .405.
   case "fa-squirrel":rect=Slot(id,.080,.140);break;case "fa-bullfinch":rect=Slot(id,.080,.240);break;case "fa-hare":rect=Slot(id,.095,.090);break;case "fa-owl":rect=Slot(id,.085,.110);break;case "fa-fish":rect=Slot(id,.070,.170);break;case "fa-swan":rect=Slot(id,.075,.405,.180);break;case "su-bunny":case "su-hedgehog":case "su-bear": rect=Slot(id,.105,.090);break;case "eu-stocking-red":case "eu-stocking-green":rect=Slot(id,.040,.105);break;case "eu-bow-velvet":rect=Slot(id,.050,.265);break;case "eu-bow-gold":rect=Slot(id,.060,.280);break;case "eu-snowflake-silver":case "eu-snowflake-ice":rect=Slot(id,.055,.115);break;case "eu-snowman-hat":rect=Slot(id,.070,.145);break;case "eu-snowman-knit":rect=Slot(id,.070,.130);break;
   default:return null;
  }
  return new OrnamentHardware(rect);
 }
 /// <summary>
 /// Returns 0 inside the rectangle and rises along a smoothstep to 1 at 1.5 pixels outside,
 /// measured from pixel centers by the larger of the horizontal and vertical overshoot; at 0.75 px
 /// outside, d = .5, which gives .5.
 /// </summary>
 internal double BodyAt(int x,int y,int width,int height){
  double fx=(x+.5)/width,fy=(y+.5)/height;
  double px=Math.Max(HardwareBounds.Left-fx,fx-HardwareBounds.Right)*width;
  double py=Math.Max(HardwareBounds.Top-fy,fy-HardwareBounds.Bottom)*height;
  double d=Math.Max(0,Math.Min(1,Math.Max(px,py)/1.5));
  return d*d*(3-2*d);
 }
 /// <summary>
 /// Expects changed to hold the full image as 4-byte pixels in the same order as Pbgra32 with
 /// stride width·4; pixels near the hardware are pulled back toward the source.
 /// </summary>
 internal void Protect(BitmapSource source,byte[] changed){
  int width=source.PixelWidth,height=source.PixelHeight;
  // The two-pixel margin covers the 1.5-pixel ramp of BodyAt; the bounds are clamped to the image.
  int left=Math.Max(0,(int)Math.Floor(HardwareBounds.Left*width)-2);
  int right=Math.Min(width,(int)Math.Ceiling(HardwareBounds.Right*width)+2);
  int top=Math.Max(0,(int)Math.Floor(HardwareBounds.Top*height)-2);
  int bottom=Math.Min(height,(int)Math.Ceiling(HardwareBounds.Bottom*height)+2);
  // A rectangle that clamps to nothing leaves changed untouched.
  if(right<=left||bottom<=top) return;
  int rectangleStride=(right-left)*4;
  byte[] original=new byte[rectangleStride*(bottom-top)];
  // Converting to Pbgra32 makes the copied bytes line up with the layout of changed.
  BitmapSource pbgra=source.Format==PixelFormats.Pbgra32?source:new FormatConvertedBitmap(source,PixelFormats.Pbgra32,null,0);
  pbgra.CopyPixels(new Int32Rect(left,top,right-left,bottom-top),original,rectangleStride,0);
  // Pixels at full distance keep the recolored value.
  for(int y=top;y<bottom;y++) for(int x=left;x<right;x++){ double b=BodyAt(x,y,width,height); if(b>=1) continue;
   int i=((y-top)*(right-left)+x-left)*4,o=(y*width+x)*4;
   // Inside the rectangle the source color is restored exactly; on the ramp the result moves from
   // source toward recolored by b; alpha always comes from the source.
   for(int c=0;c<3;c++) changed[o+c]=b<=0?original[i+c]:(byte)Math.Round(original[i+c]+b*(changed[o+c]-original[i+c]));
   changed[o+3]=original[i+3];
  }
 }
}
/// <summary>
/// Dye bytes run from 0 (keep the original) to 255 (fully tinted), one per source pixel.
/// </summary>
internal sealed class OrnamentMaterial{
 /// <summary>
 /// Masks are keyed by the image object, so a mask lives as long as its bitmap, and the id passed
 /// on the first request for that image decides its contents.
 /// </summary>
 static readonly ConditionalWeakTable<BitmapSource,OrnamentMaterial> masks=new ConditionalWeakTable<BitmapSource,OrnamentMaterial>();
 public readonly byte[] Dye;public readonly int Width,Height;
 OrnamentMaterial(BitmapSource source,string id){
  // For ids that cannot be tinted the mask stays all zero.
  Width=source.PixelWidth;Height=source.PixelHeight;Dye=new byte[Width*Height];
  if(!Catalog.CanTint(id))return;
  byte[] pixels=new byte[Dye.Length*4];new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0).CopyPixels(pixels,Width*4,0);
  // The gold bow takes the tint wherever it is opaque.
  if(id=="eu-bow-gold"){for(int i=0;i<Dye.Length;i++)if(pixels[i*4+3]>0)Dye[i]=255;return;}
  bool[] details=NeutralDetails(pixels);
  bool everywhere=id.StartsWith("bauble-",StringComparison.Ordinal)||id=="top-spire"||id=="top-snowflake";
  // Rows above upper never take dye: toppers start at row 0, stars at 16.4% and drops at 17% of
  // the height, and other shapes at the shoulder row found from their silhouette.
  double upper=Catalog.IsTopper(id)?0:Catalog.FamilyOf(id)=="star"?Height*.164:Catalog.FamilyOf(id)=="drop"?Height*.17:Shoulder(pixels);
  for(int y=0;y<Height;y++)for(int x=0;x<Width;x++){
   int n=y*Width+x,a=n*4;
   if(pixels[a+3]==0||y<upper)continue;
   if(!everywhere&&details[n])continue;
   // Bunny, hare and swan get no dye at all, and stockings keep the top 29% of their height, where
   // the cuff sits, undyed.
   if(id=="su-bunny"||id=="fa-hare"||id=="fa-swan"||((id.StartsWith("eu-stocking-",StringComparison.Ordinal)&&(y+0.5)/Height<0.29)))continue;
   double red=pixels[a+2],green=pixels[a+1],blue=pixels[a];
   if(id=="eu-snowman-hat"){
    double fy=(y+0.5)/Height;
    // On the snowman hat only strongly red pixels between 34% and 79% of the height take the tint,
    // and pixels matching the flag color test are excluded.
    bool brim=fy>0.34&&fy<0.790&&red>Math.Max(green,blue)*1.35;
    bool flag=red>green*1.30&&green>blue*1.50&&green>red*0.28;
    if(!brim||flag)continue;
   }
   // The knit snowman takes dye only for bluish pixels in the upper band or greenish pixels in the
   // lower band; the bands overlap between 32% and 33%.
   if(id=="eu-snowman-knit"){bool redUpper=(y+0.5)/Height>0.075&&(y+0.5)/Height<0.330&&blue>red*1.10;bool redLower=(y+0.5)/Height>0.320&&(y+0.5)/Height<0.810&&green>Math.Max(red,blue)*1.025;if(!(redUpper||redLower))continue;}
   // Reddish detail on the green stocking keeps its own color.
   if(id=="eu-stocking-green"&&red>green*1.12&&green>blue*1.20)continue;
   // Patterned baubles scale the dye by a per-design color test, so only the pattern or only the
   // background follows the tint.
   if(everywhere){
    double high=Math.Max(red,Math.Max(green,blue)),low=Math.Min(red,Math.Min(green,blue)),chroma=(high-low)/Math.Max(1,high);
    double scroll=id=="bauble-scroll"||id=="bauble-swirl"?Smooth((red-Math.Max(green,blue))/Math.Max(1,red),.15,.35):0;
    if(id=="bauble-scroll")scroll*=1-Smooth((green-blue)/Math.Max(1,red-blue),.20,.34);
    double value=id=="bauble-scroll"||id=="bauble-swirl"?scroll:
     id=="bauble-frost"?Smooth((blue-Math.Max(red,green))/Math.Max(1,blue),.06,.22):
     id=="bauble-fern"?Smooth((Math.Max(green,blue)-red)/Math.Max(1,high),.006,.035):
     id=="bauble-lattice"?Smooth((green-Math.Max(red,blue))/Math.Max(1,green),.025,.14):
     id=="bauble-stripe"?1-Smooth(chroma,.30,.48):1;
    // The paint factor ramps from 0 at the upper row to 1 one and a half rows below it, softening
    // the top edge of the dyed area.
    double paint=Smooth(y-upper,0,1.5);Dye[n]=(byte)Math.Round(255*value*paint);continue;
   }
   Dye[n]=(byte)Math.Round(255*Smooth(y-upper,0,1.5));
  }
 }
 /// <summary>
 /// Marks near-white or near-black low-chroma pixels and everything connected to them through
 /// neutral or warm body pixels; marked pixels keep their original color.
 /// </summary>
 bool[] NeutralDetails(byte[] pixels){
  // Each pixel is marked before it is pushed and is never pushed twice, so a stack as long as the
  // pixel count is enough.
  bool[] details=new bool[Width*Height];bool[] body=new bool[details.Length];var stack=new int[details.Length];int top=0;
  // Pixels with alpha under 24 are skipped; for (200,190,180), chroma = 20/200 = .1, so the pixel
  // counts as body and, with high ≥ 178, also as a seed.
  for(int n=0;n<details.Length;n++){int a=n*4;if(pixels[a+3]<24)continue;double r=pixels[a+2],g=pixels[a+1],b=pixels[a];double high=Math.Max(r,Math.Max(g,b)),low=Math.Min(r,Math.Min(g,b)),chroma=(high-low)/Math.Max(1,high);bool warm=r>=g&&g>=b&&r-b<=.44*high&&r-g<=.19*high;body[n]=high>=48&&(chroma<=.18||warm)||high<=130&&chroma<=.22;
    if(high>=178&&chroma<=.135||high<=52&&chroma<=.25){details[n]=true;stack[top++]=n;}
   }
  // Grow the marks through connected body pixels.
  while(top>0){int n=stack[--top],x=n%Width,y=n/Width;for(int oy=-1;oy<=1;oy++)for(int ox=-1;ox<=1;ox++){int nx=x+ox,ny=y+oy;if(nx<0||nx>=Width||ny<0||ny>=Height)continue;int m=ny*Width+nx;if(details[m]||!body[m])continue;details[m]=true;stack[top++]=m;}}
  return details;
 }
 /// <summary>
 /// Returns the row just above the first row whose opaque span (alpha over 100) exceeds 42% of the
 /// widest row; if the widest row is 50 px and row 30 is the first wider than 21 px, it returns 29.
 /// </summary>
 double Shoulder(byte[] pixels){int max=0;var widths=new int[Height];for(int y=0;y<Height;y++){int a=Width,b=-1;for(int x=0;x<Width;x++)if(pixels[(y*Width+x)*4+3]>100){a=Math.Min(a,x);b=x;}widths[y]=Math.Max(0,b-a+1);max=Math.Max(max,widths[y]);}for(int y=0;y<Height;y++)if(widths[y]>max*.42)return Math.Max(0,y-1);return 0;}
 /// <summary>
 /// A smoothstep from 0 at from to 1 at to; a value halfway between gives .5.
 /// </summary>
 static double Smooth(double v,double from,double to){double u=Math.Max(0,Math.Min(1,(v-from)/(to-from)));return u*u*(3-2*u);}
 public static OrnamentMaterial For(string id){
  if(string.IsNullOrEmpty(id)||Catalog.IsStrand(id))return null;
  if(!Catalog.Contains(id))return null;
  BitmapSource image=Catalog.Picture(id);
  // The constructor runs only for an image that has no mask yet; later calls reuse the stored
  // mask.
  return masks.GetValue(image,s=>new OrnamentMaterial(s,id));
 }
 /// <summary>
 /// Nearest-neighbor lookup that maps target coordinates into the mask; for a 64-wide mask and a
 /// 128-wide target, x = 101 reads column 50.
 /// </summary>
 public byte At(int x,int y,int width,int height){int mx=Math.Min(Width-1,x*Width/width),my=Math.Min(Height-1,y*Height/height);return Dye[my*Width+mx];}
}
/// <summary>
/// Equality and hashing go entirely to the wrapped style, so two bases built from equal styles
/// match as dictionary keys.
/// </summary>
internal sealed class OrnamentBasis:IEquatable<OrnamentBasis>{
 internal readonly OrnamentStyle Value;
 /// <summary>
 /// A style that already carries a basis is rejected, so a basis is never nested inside another.
 /// </summary>
 internal OrnamentBasis(OrnamentStyle value){ if(value.Basis!=null) throw new ArgumentException("A material foundation cannot contain another foundation."); Value=value; }
 public bool Equals(OrnamentBasis other){ return other!=null && Value.Equals(other.Value); }
 public override bool Equals(object other){ return Equals(other as OrnamentBasis); }
 public override int GetHashCode(){ return Value.GetHashCode(); }
}
}
