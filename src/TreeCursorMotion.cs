/*
 * Two helpers for the tree scene. TreeBaseLayout gives a bottom factor per style and fades out the
 * trunk at the base of a fir bitmap while keeping green twigs. TreeCursorMotion queues timestamped
 * cursor samples and replays them in order while advancing its clock in steps of at most 1/240 s.
 * It eases a followed position toward the latest sample and passes each step to a callback. There,
 * Stroke turns a step into a capped displacement and Swing integrates a damped pendulum.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DesktopFir {
	internal static class TreeBaseLayout {
		/// <summary>
		/// Any unlisted style gets 1.151.
		/// </summary>
		public static double Bottom(string style) {
			switch (style) {
			case "knit":
			case "knit-red":
				return 1.138;
			case "snow":
				return 1.146;
			case "gifts":
				return 1.184;
			default:
				return 1.151;
			}
		}
		/// <summary>
		/// Only a band from 93.6% of the height down, between 45.2% and 52.6% of the width, is
		/// touched, and only alpha changes there. Bgra32 is unpremultiplied, so colours stay valid.
		/// The result is a new frozen bitmap with the input's DPI.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapSource ConcealTrunk(System.Windows.Media.Imaging.BitmapSource fir) {
			var source=new System.Windows.Media.Imaging.FormatConvertedBitmap(fir,System.Windows.Media.PixelFormats.Bgra32,null,0);
			int w=source.PixelWidth,h=source.PixelHeight,stride=w*4; var pixels=new byte[stride*h];
			source.CopyPixels(pixels,stride,0);
			int left=(int)(w*0.452), right=(int)Math.Ceiling(w*0.526);
			for (int y=(int)(h*0.936);y<h;y++) {
				// vertical ramps in over the 1.2% of height below .936. pot ramps in from .961 and
				// cancels twig protection, so below about 97.1% even green pixels are removed.
				double fy=(y+.5)/h, vertical=Smooth((fy-.936)/.012), pot=Smooth((fy-.961)/.010);
				for (int x=left;x<right;x++) {
					int o=y*stride+x*4; double fx=(x+.5)/w;
					double mask=Smooth((fx-.452)/.006)*Smooth((.526-fx)/.007);
					double g=pixels[o+1],r=pixels[o+2];
					// Trunk wood is ruddy brown (red dominant); pixels greener than red survive.
					double greenness=(g-r)/Math.Max(18.0,r+g);
					// Pixels with greenness ≥ 0.12 are kept fully; at -0.012 or below they get no
					// protection.
					double twig=Smooth((greenness+.012)/.132)*(1.0-pot);
					// removal 1 clears alpha; for example, a brown pixel deep in the band has twig
					// 0, so its alpha becomes 0.
					double removal=vertical*mask*(1.0-twig);
					double alpha=pixels[o+3]*(1.0-removal);
					pixels[o+3]=(byte)Math.Round(alpha);
				}
			}
			var profile=System.Windows.Media.Imaging.BitmapSource.Create(w,h,fir.DpiX,fir.DpiY,System.Windows.Media.PixelFormats.Bgra32,null,pixels,stride);
			profile.Freeze(); return profile;
		}

		// C1 hermite smoothstep on a clamped coordinate; derivative zero at both ends keeps edges anti-aliased.
		private static double Smooth(double t) { t=Math.Max(0.0,Math.Min(1.0,t)); return t*t*(3-2*t); }
	}
	internal sealed class TreeCursorMotion {
		private struct Sample { internal double Time; internal Point? Position; }
		/// <summary>
		/// With FollowTime = 35 ms, the gap to the target shrinks to about 37% every 35 ms. Gaps
		/// under RestDistance snap to the target.
		/// </summary>
		private const double FollowTime=0.035, MaximumStep=1.0/240, RestDistance=0.002/1000;
		private readonly Queue<Sample> samples=new Queue<Sample>();
		private Point? target, position, lastRaw;
		/// <summary>
		/// NaN means no clock yet; the first Start, SampleAt or AdvanceTo call sets it.
		/// </summary>
		private double time=double.NaN;
		internal double Time { get { return Scene.IsFinite(time)?time:0; } }
		internal bool HasTime { get { return Scene.IsFinite(time); } }
		internal bool HasMotion { get { return samples.Count>0 || (position.HasValue && target.HasValue && (position.Value-target.Value).LengthSquared>RestDistance*RestDistance); } }
		internal void Start(double now) { if (!HasTime && Scene.IsFinite(now)) time=now; }
		/// <summary>
		/// The first sample only sets the clock and snaps target and position. Later samples are
		/// dropped when older than the clock or equal to the last raw value; others are queued no
		/// earlier than the clock. Returns true only for a real move from a non-null point.
		/// </summary>
		internal bool SampleAt(Point? value,double now) {
			if (!Scene.IsFinite(now)) return false;
			if (value.HasValue && (!Scene.IsFinite(value.Value.X) || !Scene.IsFinite(value.Value.Y))) value=null;
			bool move=value.HasValue && lastRaw.HasValue && (value.Value-lastRaw.Value).LengthSquared>1e-16;
			if (!HasTime) { time=now; target=position=lastRaw=value; return false; }
			if (now<time-1e-08) return false;
			if (Equals(value,lastRaw)) return false;
			lastRaw=value;
			samples.Enqueue(new Sample{Time=Math.Max(time,now),Position=value});
			return move;
		}
		internal void AdvanceTo(double now,Action<Point?,Point?,double> step) {
			if (!Scene.IsFinite(now)) return;
			if (!HasTime) { time=now; return; }
			if (now<=time) return;
			// A completely hidden tree cannot retain an unbounded spring backlog; the rest point is still live.
			if (now-time>0.1) { time=now-0.1; Consume(); position=target; }
			while (time<now-1e-10) {
				Consume();
				double end=Math.Min(now,time+MaximumStep);
				// Steps end at the next sample's time, so target changes happen on step
				// boundaries.
				if (samples.Count>0) end=Math.Min(end,samples.Peek().Time);
				// A zero-length step only applies due samples and retries, so step never receives
				// dt = 0.
				if (end<=time+1e-10) { Consume(); continue; }
				double dt=end-time; Point? from=position;
				if (!target.HasValue) position=null;
				else if (!position.HasValue) position=target;
				else {
					// Exponential approach; for example, dt = 1/240 keeps exp(-0.119) ≈ 0.888 of
					// the gap.
					position=target.Value+(position.Value-target.Value)*Math.Exp(-dt/FollowTime);
					if ((position.Value-target.Value).LengthSquared<RestDistance*RestDistance) position=target;
				}
				time=end;
				step(from,position,dt);
			}
			Consume();
		}
		private void Consume() {
			while (samples.Count>0 && samples.Peek().Time<=time+1e-10) {
				Point? value=samples.Dequeue().Position;
				target=value;
				if (!target.HasValue) position=null; else if (!position.HasValue) position=target;
			}
		}
		/// <summary>
		/// Shifts the clock and every queued sample by the same amount, so the skipped interval is
		/// never simulated.
		/// </summary>
		internal void RebaseTime(double elapsed) {
			if (!HasTime || !Scene.IsFinite(elapsed) || elapsed<=0) return;
			time+=elapsed;
			for (int n=samples.Count;n>0;n--) { Sample sample=samples.Dequeue(); sample.Time+=elapsed; samples.Enqueue(sample); }
		}
		internal void Reset() { samples.Clear(); target=position=lastRaw=null; time=double.NaN; }
		// Cursor speed is support velocity. Convert it to impulse on the string rather than constraining the bob to it.
		internal static Vector Stroke(Point? from,Point? to,double dt) {
			if (!from.HasValue || !to.HasValue || dt<=0) return new Vector();
			Vector v=to.Value-from.Value; double max=8.75*dt;
			if (v.Length>max) v*=max/v.Length;
			return v;
		}
		/// <summary>
		/// The angle is clamped to ±0.57 rad after each step while speed is kept as integrated;
		/// tiny residual motion snaps to rest.
		/// </summary>
		internal static void Swing(ref double angle,ref double speed,double stiffness,double damping,double dt) {
			// RK4 step of the damped pendulum.
			double a0=speed,d0=-stiffness*Math.Sin(angle)-damping*speed;
			double s1=speed+d0*dt*.5,d1=-stiffness*Math.Sin(angle+a0*dt*.5)-damping*s1;
			double s2=speed+d1*dt*.5,d2=-stiffness*Math.Sin(angle+s1*dt*.5)-damping*s2;
			double s3=speed+d2*dt,d3=-stiffness*Math.Sin(angle+s2*dt)-damping*s3;
			angle=Math.Max(-0.57,Math.Min(0.57,angle+dt*(a0+2*s1+2*s2+s3)/6));
			speed=speed+dt*(d0+2*d1+2*d2+d3)/6;
			if (Math.Abs(angle)<7e-5 && Math.Abs(speed)<.0006) angle=speed=0; // <7e-5 rad ≈ 0.004 deg
		}
	}
}
