/*
 * Builds a single sprite atlas of premultiplied BGRA bytes, 1024 pixels wide, holding snow balls,
 * faces, buttons, flakes, hats, scarves, twig arms, window bulbs and a round powder dot, and pairs
 * it with Rects, which maps each art id to its source rectangle. The constructor lays out every
 * rectangle first. It then takes the 1152-row base image from an embedded deflate resource or,
 * when that resource is missing or forceProcedural is set, renders it with WPF drawing calls into
 * a RenderTargetBitmap. EnsureFullAtlas grows the array to 3296 rows by appending a hash-checked
 * watercolor PNG and generated shadows, and TrimToBaseAtlas cuts it back; both redraw the powder
 * tile at a position suited to their layout. The decoded watercolor pixels sit in a static cache
 * behind a lock, shared by all instances, and also feed the lazily computed nose and arm rig
 * metrics.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
    /// <summary>
    /// Rects indexes and Pixels rows must agree: rectangles are in atlas pixel coordinates and
    /// every row is Width*4 = 4096 bytes.
    /// </summary>
    internal sealed class SnowArt {
        /// <summary>
        /// Indices below WindowBulb are 128-pixel cells in an 8-column grid, cell i at column i%8
        /// and row i/8; hats fill 10..33 as 4 styles by 6 colours and scarves 34..45 as 2 styles by
        /// 6 colours.
        /// </summary>
        internal const int Ball=0,Buttons=1,Cap=1,Face=2,Blink=3,Flake=4,HatStart=10,ScarfStart=34,Arms=46,RoundBall=47,WindowBulb=48;
        /// <summary>
        /// Bulb rectangles run from 48 to 335: 3 styles times 6 colours times 16 brightness levels
        /// = 288 tiles of 32 pixels, followed by the wire tile at 336.
        /// </summary>
        internal const int WindowColors=6,WindowLevels=16,WindowStyles=3,WindowWire=336;
        /// <summary>
        /// Watercolor parts take 4 kits times 12 parts = 48 ids from 337 to 384, then come the
        /// contact shadow, four scarf shadows at 386..389, the powder dot at 390, and Count for
        /// sizing Rects.
        /// </summary>
        internal const int WatercolorStart=337,WatercolorStride=12,ContactShadow=385,ScarfShadowStart=386,TreePowder=390,Count=391;
        internal const double TreePowderCoverage=0.10883118872549019;
        /// <summary>
        /// Row bands: the base atlas is rows 0..1151, the 1632-row watercolor image fills
        /// 1152..2783, and shadows and the full-atlas powder tile use 2784..3295.
        /// </summary>
        internal const int Width=1024,BaseHeight=1152,ShadowTop=2784,Height=3296,Cell=128,ScarfShadowWidth=128,ScarfShadowPadding=62;
        private const int ShadowBlurRadius=20,ContactSize=128;
        internal const int WatercolorHat=0,WatercolorScarf=1,WatercolorScarfBack=2,WatercolorScarfFront=3,WatercolorArmLeft=4,WatercolorArmRight=5,WatercolorCarrot=6,WatercolorEyeLeft=7,WatercolorEyeRight=8,WatercolorButton1=9;
        /// <summary>
        /// LoadWatercolor compares this lowercase hex digest of the raw PNG bytes, so any change to
        /// the resource makes the watercolor path unavailable.
        /// </summary>
        internal const string WatercolorPngSha256="2b4045c959c694634b48a5fefa59e44a6352caebd469e485095817f9ab83254a";

        /// <summary>
        /// Hat and scarf tiles pick their colour as Colours[(tile-start)%6], so the six entries
        /// must stay in this order for tile ids to keep their meaning.
        /// </summary>
        internal static readonly Color[] Colours={Color.FromRgb(190,49,65),Color.FromRgb(49,112,181),Color.FromRgb(49,143,115),Color.FromRgb(163,97,185),Color.FromRgb(230,159,58),Color.FromRgb(55,162,175)};
        /// <summary>
        /// Derived from the byte count, so it reads 1152 for the base atlas and 3296 once
        /// EnsureFullAtlas has run.
        /// </summary>
        internal int CurrentHeight{get{return Pixels.Length/4096;}}

        /// <summary>
        /// Replaced with a new array rather than resized; callers holding the old reference keep
        /// seeing the old height.
        /// </summary>
        internal byte[] Pixels;
        /// <summary>
        /// True only when the constructor copied the embedded deflate atlas instead of drawing.
        /// </summary>
        internal readonly bool UsedEmbeddedAtlas;
        /// <summary>
        /// The array reference is readonly but entries are rewritten, notably Rects[TreePowder],
        /// which moves between the base and full layouts.
        /// </summary>
        internal readonly Rect [] Rects;
        /// <summary>
        /// Maps a part id (0..11) to a row offset inside a kit's 10 geometry rows; parts 1, 2 and 3
        /// share offset 1, so the scarf and its back and front pieces are cut from the same source
        /// image.
        /// </summary>
        private static readonly int[] WatercolorParts={0,1,1,1,2,3,4,5,6,7,8,9};
        /// <summary>
        /// One lock guards the three static fields below; GetWatercolorPixels, WatercolorAvailable
        /// and the release methods all take it.
        /// </summary>
        private static readonly object watercolorGate=new object();
        private static byte[] watercolorPixels;
        /// <summary>
        /// Once a load has been attempted, a failure is remembered and never retried, while
        /// ReleaseDecodedWatercolor clears only the pixels, so a valid image is decoded again on
        /// next use.
        /// </summary>
        private static bool watercolorValidated;
        private static bool watercolorValid;
        /// <summary>
        /// Created with thread safety enabled, so LoadRigMetrics runs once; if the watercolor image
        /// is unavailable then, the zeroed metrics stay for the process lifetime.
        /// </summary>
        private static readonly Lazy<RigMetrics> WatercolorRig=new Lazy<RigMetrics>(LoadRigMetrics,true);
        private sealed class RigMetrics {
            internal readonly Point[] Nose=new Point[4];
            internal readonly double[,] Arms=new double[4,2];
        }
        /// <summary>
        /// Row index is kit*10 plus the WatercolorParts offset; columns 0..3 are x, y, width and
        /// height inside the watercolor image measured from its own top row, and WatercolorAspect
        /// divides column 5 by column 4.
        /// </summary>
        internal static readonly int[,] WatercolorGeometry=new int[,]{
            {2,2,200,195,504,491},{206,2,198,200,549,555},{410,2,200,194,605,588},{614,2,200,188,616,579},{818,2,200,78,306,119},{2,206,200,193,83,80},{206,206,200,195,81,79},{410,206,200,194,102,99},{614,206,200,194,102,99},{818,206,200,196,103,101},{2,410,200,157,1309,1027},{206,410,185,200,464,501},{410,410,200,77,462,179},{614,410,200,75,450,168},{818,410,200,121,453,275},
            {2,614,200,193,83,80},{206,614,200,195,81,79},{410,614,200,194,102,99},{614,614,200,194,102,99},{818,614,200,196,103,101},{2,818,200,148,486,359},{206,818,184,200,466,506},{410,818,200,168,425,358},{614,818,200,111,425,235},{818,818,200,44,664,146},{2,1022,200,193,83,80},{206,1022,200,195,81,79},{410,1022,200,194,102,99},{614,1022,200,194,102,99},{818,1022,200,196,103,101},
            {2,1226,173,200,416,481},{206,1226,195,200,494,506},{410,1226,200,155,420,326},{614,1226,200,145,428,310},{818,1226,200,106,557,295},{2,1430,200,193,83,80},{206,1430,200,195,81,79},{410,1430,200,194,102,99},{614,1430,200,194,102,99},{818,1430,200,196,103,101}};
        internal SnowArt():this(false) {}
        /// <summary>
        /// Rectangles are set before any pixels exist, so Rects describes the full layout even
        /// while only the base atlas is loaded.
        /// </summary>
        internal SnowArt(bool forceProcedural){
            Rects=new Rect[Count];
            // For i=9 the cell is at (128,128); the two ball tiles use an inset 112-pixel square
            // because their drawn disc sits 8 pixels in from the cell edge.
            for(int i=0;i<WindowBulb;i++){int x=i%8*Cell,y=i/8*Cell;Rects[i]=i==Ball||i==RoundBall?new Rect(x+8,y+8,112,112):new Rect(x,y,Cell,Cell);}
            for(int style=0;style<WindowStyles;style++)for(int color=0;color<WindowColors;color++){int index=WindowBulb+style*WindowColors+color,x=index%8*Cell,y=index/8*Cell;
                // Example: style 1, colour 2, level 5 gives cell index 56 at (0,896), a sub-tile
                // at (32,928) and rectangle id 48+8*16+5 = 181.
                for(int level=0;level<WindowLevels;level++){int dx=x+level%4*32,dy=y+level/4*32,rect=WindowBulb+(style*WindowColors+color)*WindowLevels+level;Rects[rect]=new Rect(dx,dy,32,32);}}
            // The wire follows the 18 bulb cells at cell index 66, which is (256,1024).
            int wire=WindowBulb+WindowStyles*WindowColors,wx=wire%8*Cell,wy=wire/8*Cell;Rects[WindowWire]=new Rect(wx,wy,Cell,Cell);
            PopulateWatercolorRects();
            PopulateShadowRects();
            if(!forceProcedural)using(Stream res=Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopFir.SnowAtlas.deflate"))if(res!=null){
                // The array is exactly Width*BaseHeight*4 bytes, so the resource must decompress
                // to the whole base atlas.
                byte[] assembled=new byte[4718592];int read=0,want=assembled.Length;
                // A short stream or any trailing byte throws InvalidDataException out of the
                // constructor; there is no fallback to drawing once the resource is found.
                using(DeflateStream z=new DeflateStream(res,CompressionMode.Decompress)){while(read<want){int chunk=z.Read(assembled,read,want-read);if(chunk==0)throw new InvalidDataException("Incomplete embedded snow atlas.");read+=chunk;}if(z.ReadByte()!=-1)throw new InvalidDataException("Invalid embedded snow atlas size.");}
                // Top is passed as Width only because both equal 1024, which places the dot in the
                // free cell at (384,1024) beside the wire tile.
                AppendTreePowder(assembled,384,Width);Pixels=assembled;UsedEmbeddedAtlas=true;return;
            }
            DrawingVisual v=new DrawingVisual();
            using(DrawingContext c=v.RenderOpen()){
                // Uses the same cell arithmetic as the Rects loop above, so drawing and rectangles
                // stay aligned.
                for(int i=0;i<WindowBulb;i++){int x=i%8*Cell,y=i/8*Cell;c.PushTransform(new TranslateTransform(x,y));Draw(c,i);c.Pop();}
                for(int style=0;style<WindowStyles;style++)for(int color=0;color<WindowColors;color++){int index=WindowBulb+style*WindowColors+color,x=index%8*Cell,y=index/8*Cell;
                    // Each bulb is drawn in 128-unit space and scaled by .25 into its 32-pixel
                    // sub-tile; power runs from 0 at level 0 to 1 at level 15.
                    for(int level=0;level<WindowLevels;level++){int dx=x+level%4*32,dy=y+level/4*32;c.PushTransform(new TranslateTransform(dx,dy));c.PushTransform(new ScaleTransform(.25,.25));DrawWindowBulb(c,style,color,level/15.0);c.Pop();c.Pop();}}
                {int x=wire%8*Cell,y=wire/8*Cell;c.PushTransform(new TranslateTransform(x,y));c.DrawRectangle(Brush(Color.FromArgb(165,60,72,58)),null,new Rect(0,0,Cell,Cell));c.Pop();}
            }
            // At 96 dpi one drawing unit is one pixel, matching the integer rectangles in Rects.
            RenderTargetBitmap bmp=new RenderTargetBitmap(Width,BaseHeight,96,96,PixelFormats.Pbgra32);bmp.Render(v);
            Pixels=new byte[4718592];bmp.CopyPixels(new Int32Rect(0,0,Width,BaseHeight),Pixels,Width*4,0);
            AppendTreePowder(Pixels,384,Width);
        }

        /// <summary>
        /// Returns whether watercolor pixels were available; when they are not, the atlas still
        /// grows but the watercolor rows stay transparent and only the contact shadow is drawn.
        /// </summary>
        internal bool EnsureFullAtlas(){
            if(CurrentHeight==Height)return WatercolorAvailable;
            // 13500416 = 1024*3296*4; the current base rows are copied to the top unchanged.
            byte[] full=new byte[13500416];Array.Copy(Pixels,full,Pixels.Length);
            // Clear the base-atlas powder tile; the full atlas places it below the shadows.
            for(int row=0;row<64;row++)Array.Clear(full,((Width+row)*Width+384)*4,256);
            // The powder goes to (256,3216), right of the contact shadow and below the scarf
            // shadows, inside the last 80 rows.
            AppendWatercolor(full);AppendSnowmanShadows(full);AppendTreePowder(full,256,3216);Pixels=full;return WatercolorAvailable;
        }

        /// <summary>
        /// Only sprites whose art id lies in the watercolor or shadow ranges force the full atlas;
        /// the powder id is excluded because the base atlas also carries it.
        /// </summary>
        internal void EnsureForSprites(DesktopSnowWorld.Sprite[] sprites,int count){
            if(CurrentHeight==Height)return;
            for(int i=0;i<count;i++)if(sprites[i].Art>=WatercolorStart && sprites[i].Art<TreePowder){EnsureFullAtlas();return;}
        }

        /// <summary>
        /// Returns false when nothing was trimmed.
        /// </summary>
        internal bool TrimToBaseAtlas(){
            if(CurrentHeight==BaseHeight)return false;
            // The copied top rows include the powder tile that EnsureFullAtlas cleared, so it is
            // redrawn at the base position next.
            byte[] trimmed=new byte[4718592];Array.Copy(Pixels,trimmed,trimmed.Length);
            AppendTreePowder(trimmed,384,Width);
            Pixels=trimmed;return true;
        }

        /// <summary>
        /// Also moves Rects[TreePowder], so the rectangle always follows the last place the dot was
        /// written.
        /// </summary>
        private void AppendTreePowder(byte[] pixels,int left,int top){
            Rects[TreePowder]=new Rect(left,top,64,64);
            for(int y=0;y<64;y++)for(int x=0;x<64;x++){
                // r is distance from the tile centre in tile units; t is 1 for r up to .168 (about
                // 10.8 pixels) and 0 from .204 (about 13.1 pixels), smoothstepped between.
                double dx=(x+.5)/64-.5,dy=(y+.5)/64-.5,t=Math.Max(0,Math.Min(1,(.204-Math.Sqrt(dx*dx+dy*dy))/.036));
                byte value=(byte)Math.Round(255*t*t*(3-2*t));
                // Writing one value to all four channels gives premultiplied white at that
                // coverage.
                int i=4*((top+y)*Width+left+x);pixels[i]=pixels[i+1]=pixels[i+2]=pixels[i+3]=value;
            }
        }

        /// <summary>
        /// Frozen so the brush can be shared and rendered cheaply.
        /// </summary>
        private static SolidColorBrush Brush(Color c){SolidColorBrush brush=new SolidColorBrush(c);brush.Freeze();return brush;}
        /// <summary>
        /// Scales RGB with clamping at 255 and always returns an opaque colour, dropping the input
        /// alpha.
        /// </summary>
        private static Color Tone(Color c,double gain){return Color.FromRgb((byte)Math.Min(255,c.R*gain),(byte)Math.Min(255,c.G*gain),(byte)Math.Min(255,c.B*gain));}
        private static LinearGradientBrush Fabric(Color c){
            // Diagonal gradient from 22% brighter to 35% darker, with the unmodified colour added
            // at .46.
            LinearGradientBrush brush=new LinearGradientBrush(Tone(c,1.22),Tone(c,.65),new Point(.15,0),new Point(.9,1));
            brush.GradientStops.Add(new GradientStop(c,.46));brush.Freeze();return brush;
        }

        /// <summary>
        /// Dispatches by tile id; for tile 23, style is (23-10)/6 = 2 and colour is Colours[13%6] =
        /// Colours[1]. Ids matching no branch draw nothing.
        /// </summary>
        private static void Draw(DrawingContext dc,int tile){
            if(tile==Ball||tile==RoundBall){DrawSnowBall(dc,tile==RoundBall);return;}
            if(tile==Buttons){DrawButtons(dc);return;}
            if(tile==Face||tile==Blink){DrawNaturalFace(dc,tile==Blink);return;}
            if(tile>=Flake&&tile<HatStart){DrawFlake(dc,tile-Flake);return;}
            if(tile>=HatStart&&tile<ScarfStart){DrawWoolHat(dc,(tile-HatStart)/6,Colours[(tile-HatStart)%6]);return;}
            if(tile>=ScarfStart&&tile<Arms){DrawWoolScarf(dc,(tile-ScarfStart)/6,Colours[(tile-ScarfStart)%6]);return;}
            if(tile==Arms)DrawTwigs(dc);
        }

        private static void DrawWindowBulb(DrawingContext dc,int style,int index,double power){
            Color[] palette={Color.FromRgb(255,226,153),Color.FromRgb(255,86,76),Color.FromRgb(103,225,151),Color.FromRgb(100,163,255),Color.FromRgb(255,208,82),Color.FromRgb(207,131,255)};
            // At level 0 mix is .7 and alpha 65, so the glass colour sits 30% toward white; at
            // level 15 it is the pure hue at alpha 255.
            Color hue=palette[index];double mix=.7+.3*power;byte alpha=(byte)(65+190*power);
            Color glass=Color.FromArgb(alpha,(byte)(hue.R*mix+255*(1-mix)),(byte)(hue.G*mix+255*(1-mix)),(byte)(hue.B*mix+255*(1-mix)));
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb((byte)(115*power),hue.R,hue.G,hue.B),Colors.Transparent),null,new Point(64,70),60,56);
            Color bright=Color.FromArgb(alpha,(byte)Math.Min(255,glass.R*1.2),(byte)Math.Min(255,glass.G*1.2),(byte)Math.Min(255,glass.B*1.2));
            RadialGradientBrush fill=new RadialGradientBrush(bright,glass){GradientOrigin=new Point(.34,.28)};
            // Style 0 is a 22-unit circle, style 1 a smaller 11 by 12 ellipse, and style 2 a tall
            // 15 by 26 ellipse, each with its own centre and cap position.
            double rx=style==2?15:style==1?11:22,ry=style==2?26:style==1?12:22,cy=style==2?75:style==1?69:72;
            dc.DrawEllipse(fill,new Pen(Brush(Color.FromArgb((byte)(105+130*power),(byte)(glass.R*.72),(byte)(glass.G*.72),(byte)(glass.B*.72))),2),new Point(64,cy),rx,ry);
            dc.DrawRoundedRectangle(Brush(Color.FromRgb(73,83,64)),null,new Rect(style==1?59:57,style==2?39:style==1?47:44,style==1?10:14,12),3,3);
            byte shine=(byte)(110+130*power);
            // The shine radii never drop below 2 units, which stays visible after the quarter
            // scale.
            dc.DrawEllipse(Brush(Color.FromArgb(shine,255,255,255)),null,new Point(64-rx*.28,cy-ry*.36),Math.Max(2,rx*.2),Math.Max(2,ry*.15));
        }

        /// <summary>
        /// Shapes 0 and 4 are soft ellipses, 3 a rotated streak, 2 a six-armed crystal, and every
        /// other shape a clump of translucent dots.
        /// </summary>
        private static void DrawFlake(DrawingContext dc,int shape){
            if(shape==0||shape==4){dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(245,255,255,255),Colors.Transparent),null,new Point(64,64),shape==0?35:22,shape==0?35:40);return;}
            if(shape==3){dc.PushTransform(new RotateTransform(25,64,64));dc.DrawRoundedRectangle(new LinearGradientBrush(Colors.Transparent,Colors.White,90),null,new Rect(57,12,14,104),7,7);dc.Pop();return;}
            if(shape==2){
                Pen pen=new Pen(Brush(Color.FromArgb(230,248,253,255)),3.8){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
                for(int arm=0;arm<6;arm++){
                    dc.PushTransform(new RotateTransform(arm*60,64,64));dc.DrawLine(pen,new Point(64,64),new Point(64,17));
                    for(int branch=0;branch<2;branch++){double y=31+branch*15;dc.DrawLine(pen,new Point(64,y+10),new Point(53,y));dc.DrawLine(pen,new Point(64,y+10),new Point(75,y));}
                    dc.Pop();
                }
                return;
            }
            // Seeding with 31+shape makes the dot clumps for shapes 1 and 5 differ from each other
            // but repeat identically on every render.
            Random random=new Random(31+shape);
            for(int i=0;i<14;i++){double x=42+random.NextDouble()*44,y=42+random.NextDouble()*44,r=8+random.NextDouble()*10;dc.DrawEllipse(Brush(Color.FromArgb(135,255,255,255)),null,new Point(x,y),r,r);}
            dc.DrawEllipse(Brushes.White,null,new Point(64,64),14,12);
        }

        /// <summary>
        /// Composes a standalone 190 by 260 snowman from the tile drawers, back to front, so later
        /// tiles cover earlier ones.
        /// </summary>
        internal static BitmapSource Preview(int hat,int colour,int scarfStyle){
            DrawingVisual v=new DrawingVisual();
            using(DrawingContext c=v.RenderOpen()){
                // The 20-unit shift brings the hat, placed at y -18, onto the bitmap at y 2.
                c.PushTransform(new TranslateTransform(0,20));
                PreviewTile(c,Arms,new Rect(13,90,164,108));
                PreviewTile(c,Ball,new Rect(40,127,108,108));
                PreviewTile(c,Ball,new Rect(53,81,83,83));
                PreviewTile(c,Buttons,new Rect(71,101,46,51));
                PreviewTile(c,Ball,new Rect(67,35,57,57));
                PreviewTile(c,Face,new Rect(67,35,57,57));
                // hat 0..3, scarfStyle 0..1 and colour 0..5 keep these ids inside the hat and
                // scarf ranges.
                PreviewTile(c,ScarfStart+scarfStyle*6+colour,new Rect(55,69,84,84));
                PreviewTile(c,HatStart+hat*6+colour,new Rect(55,-18,81,81));
                c.Pop();
            }
            RenderTargetBitmap bmp=new RenderTargetBitmap(190,260,96,96,PixelFormats.Pbgra32);bmp.Render(v);bmp.Freeze();return bmp;
        }

        private static void PreviewTile(DrawingContext dc,int art,Rect rect){
            // Ball tiles map their 112-unit disc, not the full cell, onto rect: for width 108 the
            // scale is about .964 and the origin moves back by the scaled 8-unit inset, about 7.7.
            // Other tiles scale the whole 128 cell, for example 164 by 108 gives 1.28 by .84.
            double size=art==Ball?112:128,inset=art==Ball?8:0,sx=rect.Width/size;
            dc.PushTransform(new TranslateTransform(rect.X-inset*sx,rect.Y-inset*sx));
            dc.PushTransform(new ScaleTransform(sx,rect.Height/size));Draw(dc,art);dc.Pop();dc.Pop();
        }

        /// <summary>
        /// round selects the smoother outline used by RoundBall; the other ball is lumpier.
        /// </summary>
        private static void DrawSnowBall(DrawingContext dc,bool round){
            RadialGradientBrush fill=new RadialGradientBrush{Center=new Point(.36,.31),GradientOrigin=new Point(.28,.23),RadiusX=.85,RadiusY=.82};
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(252,253,249),0));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(242,248,248),.48));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(208,225,231),.83));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(164,191,206),1));
            fill.Freeze();
            StreamGeometry outline=new StreamGeometry();
            using(StreamGeometryContext g=outline.Open())for(int i=0;i<96;i++){
                // Radius 54 is rippled by third and fifth harmonics: up to about 3% for the lumpy
                // ball (roughly 52.4 to 55.6) and about .5% for the round one.
                double angle=i*2*Math.PI/96,radius=54*(1+(round?.003:.018)*Math.Sin(3*angle+.4)+(round?.002:.012)*Math.Sin(5*angle+1.1));
                Point p=new Point(64+Math.Cos(angle)*radius,64+Math.Sin(angle)*radius);
                if(i==0)g.BeginFigure(p,true,true);else g.LineTo(p,true,false);
            }
            outline.Freeze();
            // Clipping to the outline keeps the grain and dents inside the ball.
            dc.DrawGeometry(fill,null,outline);dc.PushClip(outline);
            // A fixed seed makes the speckle pattern identical on every render.
            Random random=new Random(8763);
            SolidColorBrush[] grain={Brush(Color.FromArgb(25,255,255,250)),Brush(Color.FromArgb(42,255,255,255)),Brush(Color.FromArgb(22,104,139,152)),Brush(Color.FromArgb(17,130,160,170))};
            for(int i=0;i<2400;i++){double x=8+random.NextDouble()*112,y=8+random.NextDouble()*112,r=.2+random.NextDouble()*.62;dc.DrawEllipse(grain[i%grain.Length],null,new Point(x,y),r,r*.72);}
            SolidColorBrush dent=Brush(Color.FromArgb(16,112,145,158));
            for(int i=0;i<74;i++){double x=12+random.NextDouble()*104,y=12+random.NextDouble()*104;dc.DrawEllipse(dent,null,new Point(x,y),.9+random.NextDouble()*1.2,.45);}
            dc.Pop();
        }

        /// <summary>
        /// Closed 10-point lump: the first vertex lies at exactly radius r, the other nine at
        /// random radii from .82r to 1.05r chosen by seed.
        /// </summary>
        private static void Coal(DrawingContext dc,double x,double y,double r,int seed){
            Random random=new Random(seed);StreamGeometry lump=new StreamGeometry();
            using(StreamGeometryContext g=lump.Open()){
                g.BeginFigure(new Point(x+r,y),true,true);
                for(int i=1;i<10;i++){double angle=i*Math.PI/5,radius=r*(.82+.23*random.NextDouble());g.LineTo(new Point(x+Math.Cos(angle)*radius,y+Math.Sin(angle)*radius),true,false);}
            }
            dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(62,67,66),Color.FromRgb(18,28,31),65),null,lump);
            dc.DrawEllipse(Brush(Color.FromArgb(105,182,192,187)),null,new Point(x-r*.28,y-r*.32),r*.26,r*.16);
        }

        private static void DrawButtons(DrawingContext dc){Coal(dc,62,25,8.5,11);Coal(dc,66,63,8,12);Coal(dc,61,101,7.5,13);}

        /// <summary>
        /// The blink variant swaps the coal eyes for two short lid strokes and keeps the rest of
        /// the face, so both tiles line up.
        /// </summary>
        private static void DrawNaturalFace(DrawingContext dc,bool blink){
            if(blink){
                Pen lid=new Pen(Brush(Color.FromRgb(43,50,50)),2.8){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
                dc.DrawLine(lid,new Point(39,47),new Point(49,48));dc.DrawLine(lid,new Point(82,47),new Point(92,46));
            }else{Coal(dc,44,47,5.4,54);Coal(dc,87,46,5,56);}
            StreamGeometry carrot=new StreamGeometry();
            using(StreamGeometryContext g=carrot.Open()){
                g.BeginFigure(new Point(59,60),true,true);
                g.BezierTo(new Point(72,57),new Point(94,62),new Point(101,65),true,false);
                g.BezierTo(new Point(88,68),new Point(69,76),new Point(59,70),true,false);
            }
            dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(241,162,69),Color.FromRgb(186,80,27),80),null,carrot);
            Pen groove=new Pen(Brush(Color.FromArgb(85,124,64,25)),1);
            dc.DrawLine(groove,new Point(69,61),new Point(68,67));dc.DrawLine(groove,new Point(80,63),new Point(79,66));
            // Seven coals at x 40..88 follow y = 79+11 sin(i*pi/6): 79 at both ends and 90 at i=3,
            // a curve sagging downward in screen space.
            for(int i=0;i<7;i++)Coal(dc,40+i*8,79+11*Math.Sin(i*Math.PI/6),2.1+i%2*.3,70+i);
        }

        /// <summary>
        /// Joins the points into one closed, filled polygon and freezes it.
        /// </summary>
        private static Geometry Outline(params Point[] points){
            StreamGeometry shape=new StreamGeometry();
            using(StreamGeometryContext g=shape.Open()){g.BeginFigure(points[0],true,true);for(int i=1;i<points.Length;i++)g.LineTo(points[i],true,false);}
            shape.Freeze();return shape;
        }

        /// <summary>
        /// Fills the geometry with the fabric gradient, then draws a clipped grid of V stitches and
        /// seeded flecks over it.
        /// </summary>
        private static void Knit(DrawingContext dc,Geometry clip,Color colour,bool ribbed,int seed){
            dc.DrawGeometry(Fabric(colour),null,clip);dc.PushClip(clip);
            Pen stitch=new Pen(Brush(Color.FromArgb(72,(byte)(colour.R*.45),(byte)(colour.G*.45),(byte)(colour.B*.45))),.85);
            Pen light=new Pen(Brush(Color.FromArgb(65,255,244,218)),.7);
            // Ribbed knit packs columns at 5 units and rows at 7; plain knit uses 7 and 6.
            for(int y=-3;y<132;y+=ribbed?7:6)for(int x=-3;x<132;x+=ribbed?5:7){
                // Every other 6-unit band of y shifts stitches 2 units right to stagger rows.
                double sx=x+y/6%2*2;
                dc.DrawLine(stitch,new Point(sx,y),new Point(sx+2,y+4));dc.DrawLine(stitch,new Point(sx+4,y),new Point(sx+2,y+4));
                dc.DrawLine(light,new Point(sx+.5,y+.5),new Point(sx+2,y+3));
            }
            Random random=new Random(seed);SolidColorBrush fleck=Brush(Color.FromArgb(35,255,243,224));
            for(int i=0;i<110;i++)dc.DrawEllipse(fleck,null,new Point(random.NextDouble()*128,random.NextDouble()*128),.45,.25);
            dc.Pop();
        }

        /// <summary>
        /// Fills with a cream gradient and scatters 440 clipped dots, every fourth one a darker
        /// shade.
        /// </summary>
        private static void Fur(DrawingContext dc,Geometry shape,int seed){
            dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(255,252,240),Color.FromRgb(214,217,207),90),null,shape);dc.PushClip(shape);
            Random random=new Random(seed);SolidColorBrush tuft=Brush(Color.FromArgb(180,255,255,248)),shade=Brush(Color.FromArgb(40,153,161,153));
            for(int i=0;i<440;i++){double x=random.NextDouble()*128,y=random.NextDouble()*128;dc.DrawEllipse(i%4==0?shade:tuft,null,new Point(x,y),.8+random.NextDouble(),.5+random.NextDouble());}
            dc.Pop();
        }

        /// <summary>
        /// Style 0 is a dark rounded crown with a brim ellipse and knitted band, 1 a knitted dome
        /// with a ribbed brim and fur ball, 2 a curved cone with fur tip and brim, and any other
        /// style a knitted block with fur flaps.
        /// </summary>
        private static void DrawWoolHat(DrawingContext dc,int style,Color colour){
            if(style==0){
                dc.DrawGeometry(new LinearGradientBrush(Color.FromRgb(64,73,77),Color.FromRgb(15,24,28),0),null,new RectangleGeometry(new Rect(33,18,62,79),6,6));
                dc.DrawEllipse(Brush(Color.FromRgb(27,36,39)),null,new Point(64,103),54,9);
                Knit(dc,new RectangleGeometry(new Rect(33,77,62,17),1,1),colour,false,3);
                dc.DrawEllipse(Brush(Color.FromRgb(208,172,91)),null,new Point(83,86),3,3);return;
            }
            if(style==1){
                StreamGeometry crown=new StreamGeometry();
                using(StreamGeometryContext g=crown.Open()){g.BeginFigure(new Point(20,92),true,true);g.BezierTo(new Point(17,10),new Point(109,10),new Point(109,92),true,false);}
                Knit(dc,crown,colour,false,4);
                Knit(dc,new RectangleGeometry(new Rect(15,82,99,27),7,7),Tone(colour,1.06),true,6);
                Fur(dc,new EllipseGeometry(new Point(64,24),13,13),8);
                dc.DrawLine(new Pen(Brush(Color.FromArgb(60,25,27,29)),1.5),new Point(23,83),new Point(105,83));return;
            }
            if(style==2){
                StreamGeometry cone=new StreamGeometry();
                using(StreamGeometryContext g=cone.Open()){
                    g.BeginFigure(new Point(23,94),true,true);
                    g.BezierTo(new Point(34,29),new Point(68,6),new Point(109,32),true,false);
                    g.BezierTo(new Point(87,28),new Point(101,68),new Point(106,94),true,false);
                }
                Knit(dc,cone,colour,false,9);
                Fur(dc,new EllipseGeometry(new Point(110,32),12,12),10);
                Fur(dc,new RectangleGeometry(new Rect(17,84,96,24),9,9),12);return;
            }
            Knit(dc,new RectangleGeometry(new Rect(24,26,80,66),18,18),colour,false,15);
            Fur(dc,new RectangleGeometry(new Rect(17,69,23,48),8,8),16);
            Fur(dc,new RectangleGeometry(new Rect(88,69,23,48),8,8),17);
            Fur(dc,new RectangleGeometry(new Rect(28,60,72,29),8,8),18);
        }

        private static void DrawWoolScarf(DrawingContext dc,int style,Color colour){
            // The hanging end is drawn first, rotated 9 degrees about (91,61), so the wrap drawn
            // afterwards covers its top.
            dc.PushTransform(new RotateTransform(-9,91,61));
            Knit(dc,new RectangleGeometry(new Rect(77,34,26,78),3,3),Tone(colour,.94),true,22);
            // Style 1 adds cream stripes every 18 units, using y as the knit seed.
            if(style==1)for(int y=48;y<104;y+=18)Knit(dc,new RectangleGeometry(new Rect(77,y,26,6)),Color.FromRgb(233,219,188),false,y);
            Pen fringe=new Pen(Brush(Tone(colour,.65)),1.3);
            for(int x=79;x<102;x+=4)dc.DrawLine(fringe,new Point(x,108),new Point(x+1,120));
            dc.Pop();
            // Draw order back ellipse, front band, optional stripe, then knot builds depth without
            // explicit layering.
            Knit(dc,new EllipseGeometry(new Point(64,35),48,16),Tone(colour,.77),false,23);
            Knit(dc,new RectangleGeometry(new Rect(17,23,94,24),8,8),colour,false,24);
            if(style==1)Knit(dc,new RectangleGeometry(new Rect(20,31,86,6),2,2),Color.FromRgb(233,219,188),false,25);
            Knit(dc,new EllipseGeometry(new Point(91,42),13,12),Tone(colour,.91),true,26);
        }

        /// <summary>
        /// Six strokes, three per side.
        /// </summary>
        private static void DrawTwigs(DrawingContext dc){
            Pen bark=new Pen(Brush(Color.FromRgb(85,62,43)),3.1){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
            Pen highlight=new Pen(Brush(Color.FromRgb(148,114,77)),1){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
            Point[] from={new Point(36,88),new Point(23,66),new Point(17,55),new Point(93,88),new Point(110,55),new Point(108,60)};
            Point[] to={new Point(9,44),new Point(6,64),new Point(20,37),new Point(119,35),new Point(126,46),new Point(122,65)};
            for(int i=0;i<from.Length;i++){
                dc.DrawLine(bark,from[i],to[i]);
                // The thin light line is offset up and left by under one unit to fake a lit edge.
                dc.DrawLine(highlight,new Point(from[i].X-.7,from[i].Y-.8),new Point(to[i].X-.7,to[i].Y-.8));
            }
        }

        /// <summary>
        /// For kit 0 scarf front this is 555/549, about 1.011.
        /// </summary>
        internal static double WatercolorAspect(int kit,int part){int row=WatercolorRow(kit,part);return WatercolorGeometry[row,5]/(double)WatercolorGeometry[row,4];}
        /// <summary>
        /// Example: height 200 gives round(54) = 54, so .27; the clamp keeps at least one row for
        /// each piece.
        /// </summary>
        internal static double WatercolorSplit(int kit){int row=WatercolorRow(kit,WatercolorScarfFront),height=WatercolorGeometry[row,3];return Math.Max(1,Math.Min(height-1,(int)Math.Round(height*0.27)))/(double)height;}
        /// <summary>
        /// Throws for kit outside 0..3 or part outside 0..11; kit 2 carrot (part 6, offset 4) is
        /// row 24.
        /// </summary>
        private static int WatercolorRow(int kit,int part){if(kit<0||kit>=4||part<0||part>=WatercolorStride)throw new ArgumentOutOfRangeException();return kit*HatStart+WatercolorParts[part];}
        private void PopulateWatercolorRects(){
            for(int kit=0;kit<4;kit++)for(int part=0;part<WatercolorStride;part++){
                // sourceY adds BaseHeight because the watercolor image is pasted below the base
                // atlas.
                int row=WatercolorRow(kit,part),sourceX=WatercolorGeometry[row,0],sourceY=WatercolorGeometry[row,1]+BaseHeight,width=WatercolorGeometry[row,2],height=WatercolorGeometry[row,3];
                // The back piece keeps the top rows and the front piece the rest; with height 200
                // the back is 54 rows and the front starts 54 rows lower with 146.
                if(part==WatercolorScarfBack){height=(int)Math.Round(height*WatercolorSplit(kit));}
                else if(part==WatercolorScarfFront){int frontHeight=(int)Math.Round(height*WatercolorSplit(kit));sourceY+=frontHeight;height-=frontHeight;}
                Rects[WatercolorStart+kit*WatercolorStride+part]=new Rect(sourceX,sourceY,width,height);
            }
        }
        /// <summary>
        /// Reports 0 when no decoded image is cached.
        /// </summary>
        internal static long DecodedWatercolorBytes { get { lock(watercolorGate) { return watercolorPixels==null?0:watercolorPixels.LongLength; } } }
        /// <summary>
        /// Frees the cache but keeps the validation flags, so GetWatercolorPixels decodes again on
        /// next use.
        /// </summary>
        internal static bool ReleaseDecodedWatercolor() { lock(watercolorGate) { if(watercolorPixels==null) return false; watercolorPixels=null; return true; } }
        /// <summary>
        /// Returns null on any failure: missing or oversized resource, short read, hash mismatch,
        /// non-PNG, more than one frame or wrong size.
        /// </summary>
        private static byte[] LoadWatercolor(){
            try{using(Stream res=Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopFir.WatercolorSnowmen.png")){
                // 12582912 bytes is a 12 MiB cap before the whole stream is read into memory.
                if(res==null || res.Length<=0 || res.Length>12582912)return null;
                byte[] bytes=new byte[checked((int)res.Length)];int read=0;while(read<bytes.Length){int chunk=res.Read(bytes,read,bytes.Length-read);if(chunk<=0)return null;read+=chunk;}
                // The digest is checked before any decoding.
                using(SHA256 hash=SHA256.Create()){if(!string.Equals(BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(),WatercolorPngSha256,StringComparison.Ordinal))return null;}
                using(MemoryStream source=new MemoryStream(bytes,false)){
                    BitmapDecoder decoder=BitmapDecoder.Create(source,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
                    if(!(decoder is PngBitmapDecoder) || decoder.Frames.Count!=1)return null;
                    // The image must be exactly 1024 by 1632 so it fills the rows between
                    // BaseHeight and ShadowTop.
                    BitmapSource frame=decoder.Frames[0];if(frame.PixelWidth!=Width || frame.PixelHeight!=1632)return null;
                    if(frame.Format!=PixelFormats.Pbgra32)frame=new FormatConvertedBitmap(frame,PixelFormats.Pbgra32,null,0);
                    // 6684672 = 1024*1632*4 bytes of Pbgra32.
                    byte[] pixels=new byte[6684672];frame.CopyPixels(pixels,Width*4,0);return pixels;
                }
            }} catch(Exception ex){if(ex is OutOfMemoryException || ex is System.Threading.ThreadAbortException)throw;return null;}
        }
        /// <summary>
        /// Copies to byte offset Width*BaseHeight*4, row 1152; without watercolor the target rows
        /// stay zero.
        /// </summary>
        private static void AppendWatercolor(byte[] target){
            byte[] source=GetWatercolorPixels();
            if(source!=null)Buffer.BlockCopy(source,0,target,Width*BaseHeight*4,source.Length);
        }
        private void PopulateShadowRects(){
            Rects[ContactShadow]=new Rect(1,3064,ContactSize,ContactSize);
            // Kit 0 gives width 128+124 = 252 and height round(128*1.011)+124 = 253, placed at x
            // 1, 255, 509 and 763 on row 2785.
            for(int style=0;style<4;style++)Rects[ScarfShadowStart+style]=new Rect(1+style*254,ShadowTop+1,ScarfShadowWidth+ScarfShadowPadding*2,Math.Max(1,(int)Math.Round(ScarfShadowWidth*WatercolorAspect(style,WatercolorScarfFront)))+ScarfShadowPadding*2);
        }

        /// <summary>
        /// Writes the contact shadow always and the four scarf shadows only when the watercolor
        /// image exists.
        /// </summary>
        private void AppendSnowmanShadows(byte[] target){
            Rect contact=Rects[ContactShadow];
            for(int y=0;y<ContactSize;y++)for(int x=0;x<ContactSize;x++){
                double nx=(x+.5)*2.0/ContactSize-1,ny=(y+.5)*2.0/ContactSize-1,d=Math.Sqrt(nx*nx+ny*ny);
                // Alpha falls from 56 at the centre to 41 at d=.28, to 18 at d=.65 and to 0 at the
                // rim, with nothing outside the circle.
                double alpha=d<.28?56-15*d/.28:d<.65?41+(18-41)*(d-.28)/.37:d<1?18*(1-d)/.35:0;
                WriteShadow(target,(int)contact.X+x,(int)contact.Y+y,(int)Math.Round(alpha),65,85,100);
            }

            byte[] source=GetWatercolorPixels();if(source==null)return;
            for(int style=0;style<4;style++){
                // Source coordinates are relative to the watercolor buffer, so no BaseHeight
                // offset is added here; the full scarf image is sampled, not the split front
                // piece.
                int row=WatercolorRow(style,WatercolorScarfFront),sourceX=WatercolorGeometry[row,0],sourceY=WatercolorGeometry[row,1],sourceWidth=WatercolorGeometry[row,2],sourceHeight=WatercolorGeometry[row,3];
                Rect dst=Rects[ScarfShadowStart+style];int width=(int)dst.Width,height=(int)dst.Height,silhouetteHeight=height-ScarfShadowPadding*2;
                float[] alpha=new float[width*height];
                for(int py=0;py<silhouetteHeight;py++)for(int px=0;px<ScarfShadowWidth;px++){
                    // Bilinear sampling of the alpha channel: pixel centres are mapped into source
                    // space and neighbours are clamped to the part's edges.
                    double x=(px+.5)*sourceWidth/ScarfShadowWidth-.5,y=(py+.5)*sourceHeight/silhouetteHeight-.5;
                    int x0=(int)Math.Floor(x),y0=(int)Math.Floor(y);double fx=x-x0,fy=y-y0;
                    int sx0=sourceX+Math.Max(0,Math.Min(sourceWidth-1,x0)),sx1=sourceX+Math.Max(0,Math.Min(sourceWidth-1,x0+1)),sy0=sourceY+Math.Max(0,Math.Min(sourceHeight-1,y0)),sy1=sourceY+Math.Max(0,Math.Min(sourceHeight-1,y0+1));
                    double top=source[(sy0*Width+sx0)*4+3]*(1-fx)+source[(sy0*Width+sx1)*4+3]*fx;
                    double bottom=source[(sy1*Width+sx0)*4+3]*(1-fx)+source[(sy1*Width+sx1)*4+3]*fx;
                    alpha[(py+ScarfShadowPadding)*width+px+ScarfShadowPadding]=(float)(top*(1-fy)+bottom*fy);
                }
                float[] temporary=new float[alpha.Length],soft=new float[alpha.Length];
                // Three horizontal-then-vertical box passes approximate a Gaussian; each spreads
                // 20 pixels, so 60 in total, which fits inside the 62-pixel padding.
                for(int pass=0;pass<3;pass++){BlurShadow(alpha,temporary,width,height,true);BlurShadow(temporary,soft,width,height,false);float[] swap=alpha;alpha=soft;soft=swap;}
                // Scaling by .30 caps the shadow alpha at about 77.
                for(int y=0;y<height;y++)for(int x=0;x<width;x++)WriteShadow(target,(int)dst.X+x,(int)dst.Y+y,(int)Math.Round(alpha[y*width+x]*0.30),ScarfShadowPadding,87,105);
            }
        }

        /// <summary>
        /// Stores premultiplied BGRA with rounding, so 65 at alpha 56 becomes (3640+127)/255 = 14.
        /// </summary>
        private static void WriteShadow(byte[] pixels,int x,int y,int alpha,int red,int green,int blue){
            int i=(y*Width+x)*4;pixels[i]=(byte)((blue*alpha+127)/255);pixels[i+1]=(byte)((green*alpha+127)/255);pixels[i+2]=(byte)((red*alpha+127)/255);pixels[i+3]=(byte)alpha;
        }
        /// <summary>
        /// Running-sum box filter of width 41 along rows or columns, linear in line length.
        /// </summary>
        private static void BlurShadow(float[] input,float[] output,int width,int height,bool horizontal){
            int lines=horizontal?height:width,count=horizontal?width:height,step=horizontal?1:width;float window=(float)(ShadowBlurRadius*2+1);
            for(int line=0;line<lines;line++){
                int start=horizontal?line*width:line,offset;double sum=0;
                for(int pixel=0;pixel<=ShadowBlurRadius && pixel<count;pixel++)sum+=input[start+pixel*step];
                for(int pixel=0;pixel<count;pixel++){
                    // The sum always divides by the full window, so samples beyond the edges count
                    // as zero and the borders darken toward transparent.
                    output[start+pixel*step]=(float)(sum/window);offset=pixel-ShadowBlurRadius;if(offset>=0)sum-=input[start+offset*step];
                    offset=pixel+ShadowBlurRadius+1;if(offset<count)sum+=input[start+offset*step];
                }
            }
        }
        /// <summary>
        /// Loads only when nothing is cached and no earlier attempt failed, then records whether it
        /// succeeded.
        /// </summary>
        private static byte[] GetWatercolorPixels(){lock(watercolorGate){if(watercolorPixels==null&&(!watercolorValidated||watercolorValid)){watercolorPixels=LoadWatercolor();watercolorValidated=true;watercolorValid=watercolorPixels!=null;}return watercolorPixels;}}
        /// <summary>
        /// The call inside the lock re-enters the same monitor, which C# lock allows on one thread;
        /// the first query triggers a full load.
        /// </summary>
        internal static bool WatercolorAvailable { get { lock(watercolorGate) { if(!watercolorValidated) GetWatercolorPixels(); return watercolorValid; } } }
        /// <summary>
        /// Checks only presence and size, not the hash or decoding, so it can be true while
        /// WatercolorAvailable is false.
        /// </summary>
        internal static bool WatercolorResourceAvailable { get { using(Stream res=Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopFir.WatercolorSnowmen.png")) return res!=null && res.Length>0 && res.Length<=12582912; } }

        /// <summary>
        /// kit must be 0..3; the point is in fractions of the carrot part's width and height.
        /// </summary>
        internal static Point WatercolorNosePivot(int kit){return WatercolorRig.Value.Nose[kit];}
        /// <summary>
        /// side 0 is the left arm part and 1 the right; the angle is in degrees measured with y
        /// downward.
        /// </summary>
        internal static double WatercolorArmAngle(int kit,int side){return WatercolorRig.Value.Arms[kit,side];}

        // Derives the nose pivot and the arm angles from the alpha of the watercolor parts.
        private static RigMetrics LoadRigMetrics(){
            // Without watercolor pixels all points and angles stay zero.
            RigMetrics m=new RigMetrics();byte[] px=GetWatercolorPixels();if(px==null)return m;
            double[,] armUv={{.94,.94,.06,.94},{.9532116457598361,.816257387020154,.04770425995600239,.7975979831734088},{.9538362969050108,.9275868686974652,.0480329028729881,.8936903152626313},{.9519848483719636,.07672250595951928,.05014780448939799,.08718631497615974}};
            for(int kit=0;kit<4;kit++){
                int row=WatercolorRow(kit,WatercolorCarrot),x=WatercolorGeometry[row,0],y=WatercolorGeometry[row,1],w=WatercolorGeometry[row,2],h=WatercolorGeometry[row,3];
                // Finds the first column, scanning from the left, holding at least three pixels
                // with alpha above 160, ignoring stray speckles.
                int first=0;for(;first<w;first++){int count=0;for(int yy=0;yy<h;yy++) if(px[((y+yy)*Width+x+first)*4+3]>160)count++;if(count>=3)break;}
                // Samples a few columns further in: for width 200 that is 8, capped at the last
                // column.
                int depth=Math.Min(w-1,first+Math.Max(1,(int)(w*.04))),total=0;double sum=0;
                // The alpha-weighted mean row of that column gives the vertical pivot, falling
                // back to the middle when no pixel passes 128.
                for(int yy=0;yy<h;yy++){int a=px[((y+yy)*Width+x+depth)*4+3];if(a>128){sum+=yy*a;total+=a;}}
                m.Nose[kit]=new Point(depth/(double)w,total>0?sum/total/h:.5);
                for(int side=0;side<2;side++){
                    row=WatercolorRow(kit,side==0?WatercolorArmLeft:WatercolorArmRight);x=WatercolorGeometry[row,0];y=WatercolorGeometry[row,1];w=WatercolorGeometry[row,2];h=WatercolorGeometry[row,3];
                    double best=0,bestX=0,bestY=0;
                    // Takes the opaque pixel farthest from the per-kit, per-side anchor, given as
                    // fractions of the part size, as the arm tip.
                    for(int yy=0;yy<h;yy++) for(int xx=0;xx<w;xx++) if(px[((y+yy)*Width+x+xx)*4+3]>100){double dx=xx-armUv[kit,side*2]*w,dy=yy-armUv[kit,side*2+1]*h,d=dx*dx+dy*dy;if(d>best){best=d;bestX=dx;bestY=dy;}}
                    // Atan2 of the offset to that tip gives the arm's direction.
                    m.Arms[kit,side]=Math.Atan2(bestY,bestX)*180/Math.PI;
                }
            }
            return m;
        }
    }
}
