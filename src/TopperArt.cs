/*
 * Renders two vector tree-topper pictures into frozen bitmaps and builds glow layers from topper
 * art. TopperArt.Picture draws either the spire (260×520) or the snowflake (360×400) into a
 * DrawingVisual and rasterizes it at 96 DPI. TopperGlow builds one cached glow per shape name. It
 * scales that shape's art so the longer side is 168 pixels, then computes a per-pixel radiance
 * tint and a blurred halo bitmap, and it can re-tint both for a style's emission colour. Draw
 * layers the halo and a radiance-lit copy of the caller's bitmap, and fades them in by power.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopFir {
	internal static class TopperArt {
		private static Color C(byte r, byte g, byte b) { return Color.FromRgb(r, g, b); }
		private static Brush Solid(byte r, byte g, byte b) { return new SolidColorBrush(C(r, g, b)); }
		/// <summary>
		/// Horizontal gradient that alternates dark and middle with a bright band near 30%, so a
		/// flat shape reads as a lit cylinder; both edges end on the dark colour.
		/// </summary>
		private static Brush Glass(Color dark, Color middle, Color bright) {
			var bg = new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(1,0)};
			bg.GradientStops.Add(new GradientStop(dark,0.00)); bg.GradientStops.Add(new GradientStop(middle,0.16));
			bg.GradientStops.Add(new GradientStop(bright,0.30)); bg.GradientStops.Add(new GradientStop(middle,0.39));
			bg.GradientStops.Add(new GradientStop(dark,0.71)); bg.GradientStops.Add(new GradientStop(middle,0.91)); bg.GradientStops.Add(new GradientStop(dark,1));
			return bg;
		}
		private static Brush Sphere(Color dark, Color middle, Color bright) {
			// Radial gradient whose origin sits up and left of the centre, putting the highlight
			// at the upper left; the outermost stop is a fixed dark crimson whatever colours are
			// passed.
			var bg = new RadialGradientBrush{Center=new Point(0.40,0.37),GradientOrigin=new Point(0.27,0.24),RadiusX=0.73,RadiusY=0.73};
			bg.GradientStops.Add(new GradientStop(bright,0.00)); bg.GradientStops.Add(new GradientStop(middle,0.23));
			bg.GradientStops.Add(new GradientStop(dark,0.76)); bg.GradientStops.Add(new GradientStop(C(28,8,18),1));
			return bg;
		}
		/// <summary>
		/// Closed, filled figure through the points in order; points[0] is read, so at least one
		/// point is required. Freezing makes the geometry immutable and shareable.
		/// </summary>
		private static StreamGeometry Polygon(params Point[] points) {
			var g = new StreamGeometry();
			using (var c = g.Open()) { c.BeginFigure(points[0],true,true); for (int i=1;i<points.Length;i++) c.LineTo(points[i],true,false); }
			g.Freeze(); return g;
		}
		/// <summary>
		/// Round caps and joins keep outline corners and the ends of highlight strokes soft.
		/// </summary>
		private static Pen Pen(Brush brush, double width) { var p=new Pen(brush,width); p.StartLineCap=PenLineCap.Round; p.EndLineCap=PenLineCap.Round; p.LineJoin=PenLineJoin.Round; return p; }
		/// <summary>
		/// Only the exact id "top-spire" gets the tall spire canvas; every other id, unknown ones
		/// included, falls through to the snowflake at 360×400.
		/// </summary>
		internal static BitmapSource Picture(string id) { int w=id=="top-spire"?260:360, h=id=="top-spire"?520:400; var v=new DrawingVisual(); using (var d=v.RenderOpen()) { if (id=="top-spire") Spire(d); else Snowflake(d); } var b=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32); b.Render(v); b.Freeze(); return b; }
		/// <summary>
		/// Painter's order, bottom up: base collar, lower neck, small bulb, gold rims, large bulb,
		/// then the spike, whose base overlaps the bulb top, and last the translucent highlights
		/// over everything.
		/// </summary>
		private static void Spire(DrawingContext d) {
			var outline=Pen(Solid(82,19,35),1.8);
			var ruby=Glass(C(55,5,19),C(155,19,47),C(255,156,154));
			var droplet=Sphere(C(84,6,28),C(194,28,62),C(255,191,185));
			var gold=Glass(C(90,46,15),C(213,148,54),C(255,238,171));
			d.DrawGeometry(ruby,outline,Polygon(new Point(108,504),new Point(112,443),new Point(148,443),new Point(152,504)));
			d.DrawEllipse(gold,null,new Point(130,503),22,5);
			d.DrawGeometry(ruby,outline,Polygon(new Point(113,433),new Point(117,397),new Point(143,397),new Point(147,433)));
			d.DrawEllipse(droplet,outline,new Point(130,425),25,27);
			d.DrawEllipse(gold,null,new Point(130,398),15,4);
			d.DrawEllipse(droplet,outline,new Point(130,347),62,60);
			// Spike symmetric about x=130: a short flare from y=294 to 270, then a long taper to
			// the tip at y=8.
			d.DrawGeometry(ruby,outline,Polygon(new Point(112,294),new Point(119,270),new Point(126,57),new Point(130,8),new Point(134,57),new Point(141,270),new Point(148,294)));
			d.DrawEllipse(gold,null,new Point(130,294),18,5); d.DrawEllipse(gold,null,new Point(130,399),17,4);
			var highlight=Pen(new SolidColorBrush(Color.FromArgb(175,255,233,216)),2.2);
			d.DrawLine(highlight,new Point(124,88),new Point(119,257));
			// Two arcs across the large bulb act as reflection bands; the second is fainter and
			// thinner.
			d.DrawGeometry(null,Pen(new SolidColorBrush(Color.FromArgb(165,255,224,167)),2.0),Arc(new Point(78,351),new Point(182,351),58,18));
			d.DrawGeometry(null,Pen(new SolidColorBrush(Color.FromArgb(100,255,214,163)),1.4),Arc(new Point(84,366),new Point(176,366),52,16));
			d.DrawEllipse(new SolidColorBrush(Color.FromArgb(170,255,245,226)),null,new Point(105,323),5,11); d.DrawEllipse(new SolidColorBrush(Color.FromArgb(145,255,245,226)),null,new Point(119,416),3,5);
		}
		/// <summary>
		/// Open, unfilled arc from a to b: the shorter of the two possible elliptical arcs, swept
		/// clockwise and drawn by the pen only.
		/// </summary>
		private static StreamGeometry Arc(Point a, Point b, double rx, double ry) { var g=new StreamGeometry(); using (var c=g.Open()) { c.BeginFigure(a,false,false); c.ArcTo(b,new Size(rx,ry),0,false,SweepDirection.Clockwise,true,false); } g.Freeze(); return g; }
		/// <summary>
		/// Stem and foot are drawn in canvas coordinates, then the origin moves to the flake centre
		/// (180,171). Each arm is drawn once pointing up and rotated in 60° steps. Each push is
		/// popped: one per arm and the translation at the end.
		/// </summary>
		private static void Snowflake(DrawingContext d) {
			var glass=Glass(C(53,107,143),C(136,197,225),C(245,253,255)); var outline=Pen(Solid(79,144,177),2.5); var crystal=Pen(new SolidColorBrush(Color.FromArgb(210,247,255,255)),3);
			d.DrawGeometry(glass,outline,Polygon(new Point(164,374),new Point(169,320),new Point(191,320),new Point(196,374)));
			d.DrawEllipse(glass,outline,new Point(180,374),16,5);
			d.PushTransform(new TranslateTransform(180,171));
			for (int i=0;i<6;i++) { d.PushTransform(new RotateTransform(60*i)); d.DrawGeometry(glass,outline,Polygon(new Point(-8,0),new Point(-10,-111),new Point(0,-153),new Point(10,-111),new Point(8,0)));
				// s = -1 then 1 mirrors each pair of side branches left and right of the arm:
				// outer branches start at y=-76, inner ones at y=-47.
				for (int s=-1;s<=1;s+=2) { d.DrawGeometry(glass,outline,Polygon(new Point(s*3,-76),new Point(s*58,-122),new Point(s*51,-91),new Point(s*8,-52))); d.DrawGeometry(glass,outline,Polygon(new Point(s*3,-47),new Point(s*39,-76),new Point(s*34,-53),new Point(s*7,-28))); }
				d.DrawLine(crystal,new Point(-2,-23),new Point(-2,-132)); d.Pop(); }
			// The hub is drawn after the arms so it covers their inner ends at the origin.
			d.DrawEllipse(Sphere(C(27,90,139),C(78,161,203),C(226,251,255)),outline,new Point(0,0),24,24);
			d.DrawEllipse(new SolidColorBrush(Color.FromArgb(190,255,255,255)),null,new Point(-7,-9),5,7);
			d.Pop();
		}
	}

	/// <summary>
	/// radiance holds three bytes per scaled-art pixel, which Illuminate reads as blue, green, red.
	/// bloom is a premultiplied halo that is margin pixels larger on every side.
	/// </summary>
	internal sealed class TopperGlow {
		private readonly int width, height, margin;
		private readonly byte[] radiance;
		private readonly BitmapSource bloom;
		internal readonly Point Center;
		internal readonly Color Color;
		private static readonly Dictionary<string, TopperGlow> glows = new Dictionary<string, TopperGlow>();
		/// <summary>
		/// Lazily builds one glow per shape name and keeps it in the static dictionary from then
		/// on.
		/// </summary>
		internal static TopperGlow Get(string shape) { TopperGlow glow; if (!glows.TryGetValue(shape, out glow)) glows.Add(shape, glow = new TopperGlow(shape)); return glow; }
		/// <summary>
		/// Returns the base glow when the style's emission colour equals the shape's colour;
		/// otherwise it returns a tinted copy cached on the base glow. The tint cache is emptied
		/// whole when it reaches six entries.
		/// </summary>
		internal static TopperGlow Get(string shape, OrnamentStyle style) { TopperGlow baseGlow = Get(shape); Color selected = style.EmissionColor(baseGlow.Color); if (selected == baseGlow.Color) return baseGlow; TopperGlow tinted; if (!baseGlow.tints.TryGetValue(selected, out tinted)) {
			if (baseGlow.tints.Count >= 6) baseGlow.tints.Clear(); baseGlow.tints.Add(selected, tinted = new TopperGlow(baseGlow, selected)); } return tinted; }
		private readonly Dictionary<Color,TopperGlow> tints=new Dictionary<Color,TopperGlow>();
		/// <summary>
		/// Five bead centres in normalized art coordinates (fractions of width and height), used
		/// for the "top-wire" shape.
		/// </summary>
		private static readonly Point[] beads = {new Point(.506,.196),new Point(.193,.423),new Point(.812,.424),new Point(.307,.826),new Point(.708,.842)};
		/// <summary>
		/// Weak-keyed cache: each illuminated copy stays alive only as long as the caller's source
		/// bitmap it was made from.
		/// </summary>
		private readonly System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource,BitmapSource> lit=new System.Runtime.CompilerServices.ConditionalWeakTable<BitmapSource,BitmapSource>();
		/// <summary>
		/// The tinted copy reuses size and centre and takes the base's third radiance byte (haze)
		/// as alpha. Each channel is the selected colour pushed toward white by 0.18·alpha², times
		/// alpha. For example, alpha 1 and channel 100 give 100+155·0.18 ≈ 127.
		/// </summary>
		private TopperGlow(TopperGlow source, Color selected) { width=source.width; height=source.height; margin=source.margin; Center=source.Center; Color=selected; radiance=new byte[source.radiance.Length];
			for (int i=0;i<radiance.Length;i+=3) { double alpha=source.radiance[i+2]/255.0, blend=0.18*alpha*alpha;
				radiance[i]=(byte)(alpha*(selected.B+(255-selected.B)*blend)); radiance[i+1]=(byte)(alpha*(selected.G+(255-selected.G)*blend)); radiance[i+2]=(byte)(alpha*(selected.R+(255-selected.R)*blend)); }
			// The halo keeps the base bloom's alpha as coverage and replaces its colour with
			// selected×coverage/255, rounded, so no channel exceeds alpha and the data stays
			// premultiplied.
			int ew=width+2*margin, eh=height+2*margin; byte[] bloom=new byte[ew*eh*4]; source.bloom.CopyPixels(bloom,ew*4,0);
			for (int i=0;i<bloom.Length;i+=4) { int coverage=bloom[i+3];
				bloom[i]=(byte)((selected.B*coverage+127)/255); bloom[i+1]=(byte)((selected.G*coverage+127)/255); bloom[i+2]=(byte)((selected.R*coverage+127)/255); }
			this.bloom=BitmapSource.Create(ew,eh,96,96,PixelFormats.Pbgra32,null,bloom,ew*4); this.bloom.Freeze(); }
		/// <summary>
		/// Picks the glow colour and a normalized hot-spot centre from the shape name, loads the
		/// art through Catalog.Picture and scales it so the longer side is 168 pixels. A 360×400
		/// picture becomes about 151×168. The margin of 84 is half of 168.
		/// </summary>
		private TopperGlow(string shape) {
			bool spire=shape=="top-ruby"||shape=="top-spire", web=shape=="top-wire", flake=shape=="top-snowflake"; Color=flake?Color.FromRgb(151,218,255):spire?Color.FromRgb(255,76,46):web?Color.FromRgb(255,176,84):Color.FromRgb(255,189,89);
			Center=new Point(0.5,shape=="top-spire"?0.667:flake?0.427:spire?0.552:0.498);
			BitmapSource art=Catalog.Picture(shape); double scale=168.0/Math.Max(art.PixelHeight,art.PixelWidth);
			var scaled=new TransformedBitmap(art,new ScaleTransform(scale,scale)); var f=new FormatConvertedBitmap(scaled,PixelFormats.Bgra32,null,0);
			width=f.PixelWidth; height=f.PixelHeight; byte[] p=new byte[4*width*height]; f.CopyPixels(p,width*4,0); margin=84;
			int ew=width+2*margin, eh=height+2*margin; double[] mask=new double[ew*eh]; radiance=new byte[width*height*3];
			// Fully transparent pixels are skipped and keep zero radiance and zero mask.
			for (int y=0;y<height;y++) for (int x=0;x<width;x++) { int i=y*width+x, o=4*i; if (p[o+3]==0) continue;
				// p is Bgra32, so o+2 is red; luma weights red most. d2 is the squared normalized
				// distance from Center.
				Point n=new Point((x+0.5)/width,(y+0.5)/height); double d2=(n-Center).LengthSquared; double luma=(0.6*p[o+2]+0.35*p[o+1]+0.05*p[o])/255.0;
				double thermal, solid;
				// For the wire shape, brightness centres on the nearest bead instead of Center.
				// The widths .00034, .0011 and .031 give a tight solid core, a small hot ring and
				// a wide luma-weighted falloff, over a floor of .055.
				if (web) { double bead=1.0; foreach (Point b in beads) bead=Math.Min(bead,(n-b).LengthSquared); thermal=.055+.8*Math.Exp(-bead/.0011)+.49*luma*Math.Exp(-bead/.031); solid=.99*Math.Exp(-bead/.00034); }
				else { double centerFeather=Math.Exp(-d2/(spire?.094:.070)); thermal=(.32+.63*luma)*(.62+.66*centerFeather); solid=(spire?.8:.94)*Math.Exp(-d2/(spire?.012:.0048))+.19*luma*luma; }
				// haze is total brightness. Each shape family takes its own red and green shares
				// of thermal, solid always adds .91 and .66, and each value clamps to 1. Base
				// order: the blue byte gets green, the green byte gets red, and the red byte gets
				// haze.
				double haze=Math.Min(1,thermal+solid), red=Math.Min(1,thermal*(flake?.82:spire?.16:.63)+solid*.91), green=Math.Min(1,thermal*(flake?1:spire?.068:.19)+solid*.66);
				radiance[3*i]=(byte)(255*green); radiance[3*i+1]=(byte)(255*red); radiance[3*i+2]=(byte)(255*haze);
				// The mask is written offset by margin so the blur can spread into the border, and
				// it is weighted by source alpha.
				mask[(y+margin)*ew+x+margin]=(thermal+.55*solid)*p[o+3]/255.0;
			}
			// Large separable diffusion plates couple across wide gaps while keeping premultiplied ARGB composition.
			var s1=Blur(mask,ew,eh,3); var s2=Blur(mask,ew,eh,10); var s3=Blur(mask,ew,eh,27); byte[] q=new byte[4*ew*eh];
			// Three blur radii are summed with weights into alpha, capped at .93; the wire shape's
			// small beads get a 2.8 boost. core whitens colour from the tightest blur only, up to
			// 57%. Red is the glow colour for the snowflake and otherwise full, which equals alpha
			// after scaling.
			for (int i=0;i<mask.Length;i++) { double flux=web?2.8:1; double alpha=Math.Min(.93,flux*(.64*s1[i]+.69*s2[i]+.95*s3[i])); double core=Math.Min(.57,s1[i]*flux*.46); int o=4*i;
				q[o]=(byte)(alpha*(Color.B+core*(255-Color.B))+.5); q[o+1]=(byte)(alpha*(Color.G+core*(255-Color.G))+.5); q[o+2]=(byte)(alpha*(flake?Color.R:255)+.5); q[o+3]=(byte)(alpha*255+.5); }
			this.bloom=BitmapSource.Create(ew,eh,96,96,PixelFormats.Pbgra32,null,q,ew*4); this.bloom.Freeze();
		}
		/// <summary>
		/// Approximates a Gaussian with three passes of a separable box blur of width 2·radius+1,
		/// using running sums. Outside samples count as zero against a fixed divisor, so edges
		/// darken. The initial sums read indices 0..radius, so radius must be below w and h.
		/// </summary>
		private static double[] Blur(double[] image,int w,int h,int radius) { double[] temp=new double[image.Length], output=new double[image.Length]; double scale=1.0/(2*radius+1);
			// Pass 0 reads the input and later passes read output. Rows are first copied into
			// temp, so the column pass can overwrite output without reading half-written data.
			for (int pass=0;pass<3;pass++) { double[] src=pass==0?image:output; for (int y=0;y<h;y++) { int row=y*w; double sum=0; for (int x=0;x<=radius;x++) sum+=src[row+x];
					for (int x=0;x<w;x++) { temp[row+x]=sum*scale; if (x>=radius) sum-=src[row+x-radius]; if (x+radius+1<w) sum+=src[row+x+radius+1]; } }
				for (int x=0;x<w;x++) { double sum=0; for (int y=0;y<=radius;y++) sum+=temp[y*w+x];
					for (int y=0;y<h;y++) { output[y*w+x]=sum*scale; if (y>=radius) sum-=temp[(y-radius)*w+x]; if (y+radius+1<h) sum+=temp[(y+radius+1)*w+x]; } }
			}
			return output;
		}
		/// <summary>
		/// Brightens each visible pixel toward its own alpha: p+(alpha−p)·rad/255, which keeps it
		/// premultiplied. The input may be any size and each pixel centre maps to the nearest
		/// radiance pixel. For example, x=10 of a 302-wide source against width 151 gives column 5.
		/// </summary>
		private BitmapSource Illuminate(BitmapSource input) {
			int w=input.PixelWidth, h=input.PixelHeight; byte[] p=new byte[4*w*h]; var f=input.Format==PixelFormats.Pbgra32?input:new FormatConvertedBitmap(input,PixelFormats.Pbgra32,null,0); f.CopyPixels(p,w*4,0);
			for (int y=0;y<h;y++) for (int x=0;x<w;x++) { int o=4*(y*w+x), alpha=p[o+3]; if (alpha==0) continue; int r=3*((int)((y+.5)*height/h)*width+(int)((x+.5)*width/w));
				for (int c=0;c<3;c++) p[o+c]=(byte)(p[o+c]+((alpha-p[o+c])*radiance[r+c]+127)/255); }
			var result=BitmapSource.Create(w,h,96,96,PixelFormats.Pbgra32,null,p,w*4); result.Freeze(); return result;
		}
		// The halo extends beyond the topper's rectangle by the glow margin.
		internal void Draw(DrawingContext context,BitmapSource source,Size size,double power) {
			// Converts the pixel margin to drawn units so the halo grows in proportion; drawing at
			// the art's own width gives ox = 84.
			double ox=size.Width*margin/width, oy=size.Height*margin/height;
			// Below full power the plain bitmap is drawn first and both glow layers fade in over
			// it at opacity power. Push and Pop share the same condition, so they stay paired.
			if (power<1) { context.DrawImage(source,new Rect(size)); context.PushOpacity(power); }
			context.DrawImage(bloom,new Rect(-ox,-oy,size.Width+2*ox,size.Height+2*oy));
			context.DrawImage(lit.GetValue(source,Illuminate),new Rect(size));
			if (power<1) context.Pop();
		}
	}
}
