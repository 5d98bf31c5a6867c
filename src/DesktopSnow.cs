/*
 * Three cooperating pieces drive an on-screen snow scene. SnowballGesture turns one pointer grasp
 * of a ball into rolling along a supporting edge, catching the ball back to the pointer, or
 * carrying it. The constructor starts the drag, Move runs per pointer event, Advance runs per
 * frame, and Release ends the drag. SnowDibDamage records the screen rectangles painted into a
 * 32-bit pixel buffer and zeroes only those. SnowFlight holds falling particles under a lock:
 * producers call Reserve and then Emit through a concurrent queue and a single overflow slot,
 * Sample advances particles and deposits them on landing patches, and Clear bumps a generation so
 * stale batches are dropped.
 */
using System;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using BWD = System.Drawing.Drawing2D;
using GDI = System.Drawing;
using System.Windows.Input;
using System.Threading;
using System.Reflection;
using System.Windows.Interop;
using Microsoft.Win32;
using WF = System.Windows.Forms;
[assembly: System.Reflection.AssemblyVersion("1.33.18.0")]

namespace DesktopFir {
/// <summary>One grasp from capture to release. The ball either rolls along its
/// supporting surface, is caught back to the pointer, or is carried.</summary>
sealed class SnowballGesture {
 /// <summary>
 /// support is the edge id from RollingSupport; zero means no supporting edge, and the gesture
 /// carries from the start.
 /// </summary>
 readonly DesktopSnowWorld world; readonly DesktopSnowWorld.Ball ball; readonly long support;
 /// <summary>
 /// rollReferenceY is the vertical anchor that upward lift is measured from; it follows the pointer
 /// while the pointer traces the surface.
 /// </summary>
 readonly double scale, startX; double offsetX, offsetY, lastX, lastY, lastTime, targetX, rollReferenceY, catchElapsed;
 bool centered;
 enum State { Pending, Rolling, Catching, Carrying }
 State state=State.Pending;
 internal bool Rolling { get { return state==State.Rolling; } }
 internal bool Carrying { get { return state==State.Carrying || state==State.Catching; } }
 internal SnowballGesture(DesktopSnowWorld world, DesktopSnowWorld.Ball ball,System.Windows.Point pointer,double dpiScale,double now){
 // The DPI scale is clamped to 0.75..3, so a scale of 4 acts as 3, and every pixel threshold below
 // multiplies by it.
 this.world=world;this.ball=ball;scale=Math.Max(0.75,Math.Min(3,dpiScale));
 startX=lastX=pointer.X;lastY=rollReferenceY=pointer.Y;lastTime=now;offsetX=ball.X-pointer.X;offsetY=ball.Y-pointer.Y;targetX=ball.X;
 // The support tolerance is max(4*scale,3), so at scale 0.75 it is 3 rather than 3.
 support=world.Settings.BallPhysicsEnabled?world.RollingSupport(ball,Math.Max(4*scale,3)):0;
 state=support==0?State.Carrying:State.Pending;
 world.BeginDrag(ball);
 // A pending ball is held still until Move decides between rolling and lifting.
 if(state==State.Pending){ball.Vx=0;ball.Vy=0;}
 }
 internal void Move(System.Windows.Point pointer,double now){
 ApplySurfaceMode();
 // The 0.008 s floor keeps two events arriving close together from producing huge speeds; total is
 // the sideways travel since capture.
 double dt=Math.Max(0.008,now-lastTime),total=pointer.X-startX;
 // At scale 1, throw speeds are capped at 700 horizontally and 820 vertically.
 double vx=Math.Max(-700*scale,Math.Min(700*scale,(pointer.X-lastX)/dt));
 double vy=Math.Max(-820*scale,Math.Min(820*scale,(pointer.Y-lastY)/dt));
 double previousX,currentX;
 // Roll mode keeps isolating the sideways input when the pointer and ball dip in
 // unison, without making the lifted carry mode drag a vertical anchor downward.
 if(state!=State.Carrying && state!=State.Catching && Math.Abs(pointer.X-lastX)>0.01 &&
   world.RollingSurface(support,lastX+offsetX,out previousX) &&
   world.RollingSurface(support,pointer.X+offsetX,out currentX)){
  // If the surface values at the old and new pointer X move the same way as the pointer's Y, the
  // anchor moves by the smaller of the two. With curveDelta 4 and a pointer dy of 6, the anchor
  // moves 4; the 2-pixel gap exceeds 1.5 at scale 1, so there is no snap.
  double curveDelta=currentX-previousX,cursorThroughCurve=pointer.Y-lastY;
  if(curveDelta*cursorThroughCurve>0){
   rollReferenceY+=Math.Sign(curveDelta)*Math.Min(Math.Abs(curveDelta),Math.Abs(cursorThroughCurve));
   if(Math.Abs(cursorThroughCurve-curveDelta)<=1.5*scale && Math.Abs(pointer.Y-rollReferenceY)<=3*scale) rollReferenceY=pointer.Y; // capture the cursor at dip/peak
  }
 }
 // A positive effectiveDy means the pointer is below the anchor.
 double effectiveDy=pointer.Y-rollReferenceY;
 // Downward motion never counts while on a surface; only upward motion lifts.
 if(state!=State.Carrying && state!=State.Catching && effectiveDy>0){ rollReferenceY=pointer.Y;effectiveDy=0; }
 // A lift needs 20*scale pixels of upward travel from the anchor with the pointer above the ball's
 // centre.
 bool liftUp=effectiveDy<=-20*scale && pointer.Y<ball.Y;
 if(state==State.Pending || state==State.Rolling){
  // Only an active, unsuppressed, non-taskbar edge matching the support can trigger a catch.
  var releaseEdge=world.Edges.Find(e=>e.Id==support && !e.Taskbar && !e.Suppressed && e.Active(world.Settings));
  // Leaving the supporting edge sideways catches the ball back to the pointer.
  bool leftEdge=releaseEdge!=null && pointer.X<releaseEdge.X && pointer.X<lastX;
  // The right bound is exclusive (X+Width), and each side requires the pointer to be moving
  // outward on this event.
  bool rightEdge=releaseEdge!=null && pointer.X>=releaseEdge.X+releaseEdge.Width && pointer.X>lastX;
  if(leftEdge || rightEdge){
   // Catching zeroes the offsets, so the ball homes onto the pointer itself, and it is lifted to
   // the top layer.
   offsetX=offsetY=0;centered=true;catchElapsed=0;state=State.Catching;ball.Vx=ball.Vy=0;ball.Layer=long.MaxValue;
  }
 }
 if(state==State.Pending){
  // At scale 1 with total 10 and effectiveDy -30, the lift wins because 30 > 6. With total 30 and
  // effectiveDy -10 there is no lift; 30 ≥ 5 and 30 > 12, so the ball rolls.
  if(liftUp && -effectiveDy>Math.Abs(total)*0.6){offsetX=offsetY=0;centered=true;state=State.Carrying;} // lift dominates before anchor is lost
  else if(Math.Abs(total)>=5*scale && Math.Abs(total)>-effectiveDy*1.2) state=State.Rolling;
 } else if(state==State.Rolling){ if(liftUp){offsetX=offsetY=0;centered=true;state=State.Carrying;} }
 // Rolling only stores a target; Advance moves the ball there through GuideRoll.
 if(state==State.Rolling){ targetX=pointer.X+offsetX; }
 else if(state==State.Carrying){
   world.Drag(ball,pointer.X+offsetX,pointer.Y+offsetY,vx,vy);
   // Drag may stop short of the requested point, so a centred ball gets a second request straight
   // at the pointer.
   if(centered){ if(ball.X!=pointer.X || ball.Y!=pointer.Y) world.Drag(ball,pointer.X,pointer.Y,vx,vy);}
   // Re-reading the offset from where Drag actually put the ball keeps the grab point consistent
   // after a constrained move.
   if(!centered){ offsetX=ball.X-pointer.X; offsetY=ball.Y-pointer.Y; }
 }
 lastX=pointer.X;lastY=pointer.Y;lastTime=now;
 }
 /// <summary>When ball physics is turned off while the button is still down,
 /// switch to carrying from the current pointer and clear any stored velocity.</summary>
 void ApplySurfaceMode(){
  // This runs from both Move and Advance, so turning physics off takes effect even with no pointer
  // motion.
  if(world.Settings.BallPhysicsEnabled || state==State.Carrying)return;
  // The offset is taken from the last pointer position seen, preserving the current grab point.
  offsetX=ball.X-lastX;offsetY=ball.Y-lastY;centered=false;state=State.Carrying;ball.Vx=ball.Vy=0;
 }
 internal void Advance(double dt){
  ApplySurfaceMode();
  if(state==State.Rolling){ world.GuideRoll(ball,support,targetX,dt); return; }
  if(state!=State.Catching)return;
  // Each step closes a fraction 1-exp(-12*dt) of the gap; for a 16 ms frame that is about 0.175.
  // Steps are clamped to 0.05 s.
  dt=Math.Max(0,Math.Min(0.05,dt));catchElapsed+=dt;
  double a=1-Math.Exp(-12*dt),nx=ball.X+(lastX-ball.X)*a,ny=ball.Y+(lastY-ball.Y)*a;
  MoveInAir(nx,ny);
  // A catch ends only after at least 0.5 s and once the ball is within scale pixels of the
  // pointer; the ball then snaps exactly and becomes carried.
  double dx=lastX-ball.X,dy=lastY-ball.Y; if(catchElapsed>=0.5 && dx*dx+dy*dy<=scale*scale){ MoveInAir(lastX,lastY);state=State.Carrying; }
 }
 // Move every held ball by the same delta that brings this ball to (x,y).
 void MoveInAir(double x,double y){double dx=x-ball.X,dy=y-ball.Y;foreach(DesktopSnowWorld.Ball b in world.Balls)if(b.Held){b.X+=dx;b.Y+=dy;b.Vx=b.Vy=0;b.Layer=long.MaxValue;}}
 /// <summary>
 /// The first EndDrag argument is false only when the ball is carried and the pointer moved within
 /// the last 0.08 s.
 /// </summary>
 internal void Release(double now){ bool carrying=state==State.Carrying; world.EndDrag(!carrying||now-lastTime>0.08,true,carrying); }
}
/// <summary>Clears exactly the area painted, without assuming stale pixels were transparent.</summary>
sealed class SnowDibDamage {
 /// <summary>
 /// Clear indexes rows as width 32-bit ints, so the buffer must be width*height ints.
 /// </summary>
 readonly int width, height;
 long pixelCount;
 readonly List<GDI.Rectangle> rectangles=new List<GDI.Rectangle>();
 internal SnowDibDamage(int width,int height){this.width=width;this.height=height;}
 /// <summary>
 /// Overlapping rectangles count twice. In a 100x100 buffer, more than 5000 recorded pixels prefers
 /// a full clear.
 /// </summary>
 internal bool PreferFullClear{get{return pixelCount>(long)width*height/2;}}
 internal void Reset(){rectangles.Clear();pixelCount=0;}
 internal void Record(Rect bounds,double originX,double originY){
  if(bounds.IsEmpty || bounds.Width<=0 || bounds.Height<=0)return;
  // Each rectangle is widened by 2 pixels on every side and clipped. A Left of 10.4 at origin 0
  // gives 10-2 = 8.
  int left=Math.Max(0,(int)Math.Floor(bounds.Left-originX)-2),top=Math.Max(0,(int)Math.Floor(bounds.Top-originY)-2);
  int right=Math.Min(width,(int)Math.Ceiling(bounds.Right-originX)+2),bottom=Math.Min(height,(int)Math.Ceiling(bounds.Bottom-originY)+2);
  if(right>left && bottom>top){rectangles.Add(GDI.Rectangle.FromLTRB(left,top,right,bottom));pixelCount+=(long)(right-left)*(bottom-top);}
 }
 /// <summary>
 /// The address must point to the width*height buffer described above; the recorded list is emptied
 /// afterwards.
 /// </summary>
 internal unsafe void Clear(IntPtr address){
  int* basePointer=(int*)address.ToPointer();
  foreach(GDI.Rectangle r in rectangles)for(int y=r.Top;y<r.Bottom;y++){int* row=basePointer+y*width+r.Left;for(int x=0;x<r.Width;x++)row[x]=0;}
  Reset();
 }
}
/// <summary>Bounded owner of falling snow particles. Capacity cannot grow,
/// producers on other threads hand particles over through a queue, and
/// clearing invalidates stale producer batches.</summary>
sealed class SnowFlight {
 public const int Capacity=8192;
 /// <summary>
 /// Returns seconds.
 /// </summary>
 public static double Now { get { return Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency; } }
 public event Action Changed;
 private readonly object gate=new object();
 private readonly List<Particle> particles=new List<Particle>(Capacity);
 /// <summary>
 /// Deposits map a patch id to accumulated physical area until DrainDeposits converts and empties
 /// them.
 /// </summary>
 private readonly Dictionary<int,double> deposits=new Dictionary<int,double>();
 private readonly System.Collections.Concurrent.ConcurrentQueue<Particle> incoming=new System.Collections.Concurrent.ConcurrentQueue<Particle>();
 private double bottom=double.PositiveInfinity;
 /// <summary>
 /// The overflow holder is replaced rather than mutated, so a compare-and-swap can publish a merged
 /// value.
 /// </summary>
 private sealed class Overflow { internal Particle Value; }
 private Overflow overflow;
 // Material accounting in physical area.
 private double emittedArea,settledArea,exitedArea,coalescedArea;
 /// <summary>
 /// Interlocked has no Add for double, so a compare-and-swap loop retries until no other thread
 /// changed the value in between.
 /// </summary>
 private static void AddArea(ref double target,double area){double seen;do{seen=Interlocked.CompareExchange(ref target,0,0);}while(Interlocked.CompareExchange(ref target,seen+area,seen)!=seen);}
 internal double MaterialEmittedArea { get { return Interlocked.CompareExchange(ref emittedArea,0,0); } }
 internal double MaterialDepositedArea { get { return Interlocked.CompareExchange(ref settledArea,0,0); } }
 internal double MaterialExitedArea { get { return Interlocked.CompareExchange(ref exitedArea,0,0); } }
 internal double MaterialCoalescedArea { get { return Interlocked.CompareExchange(ref coalescedArea,0,0); } }
 /// <summary>
 /// Active area counts the live list, the queue and the overflow slot, so emitted material can be
 /// reconciled against settled, exited and coalesced material.
 /// </summary>
 internal double MaterialActiveArea { get { lock(gate){double total=0;foreach(Particle p in particles)total+=TreeSnowMaterialPolicy.PhysicalArea(p);foreach(Particle p in incoming)total+=TreeSnowMaterialPolicy.PhysicalArea(p);Overflow unpublished=Interlocked.CompareExchange(ref overflow,null,null);if(unpublished!=null)total+=TreeSnowMaterialPolicy.PhysicalArea(unpublished.Value);return total;} } }
 internal bool IsPaused { get { return paused; } }
 private sealed class Mapping { internal double X,Y,OffsetX,OffsetY; }
 private volatile bool paused; private double pausedSince;
 // Current presentation mapping; volatile because producer threads read it.
 private volatile Mapping presentationMapping;
 internal sealed class LandingArea { public Rect Bounds; public double[][] Rows; public int[][] Patches;}
 private LandingArea landing,lastLanding;
 internal void SetPresentationMapping(double x,double y,double offsetX,double offsetY){presentationMapping=new Mapping{X=x,Y=y,OffsetX=offsetX,OffsetY=offsetY}; }
 /// <summary>Returns how many of the wanted particles still fit in the capacity.</summary>
 internal int Reserve(int wanted,double now) {
  // Reserve holds nothing back. With 8000 queued and 100 live, 92 of 200 wanted fit.
  return Math.Max(0,Math.Min(wanted,Capacity-Math.Max(0,Thread.VolatileRead(ref queuedCount))-Math.Max(0,Thread.VolatileRead(ref liveCount))));
 }
 // True while free-falling particles or pending hand-offs remain.
 internal bool HasDetached { get {
  return Thread.VolatileRead(ref detachedCount)>0 || !incoming.IsEmpty || Interlocked.CompareExchange(ref overflow,null,null)!=null;
 } }
 internal bool HasParticles{get{return Thread.VolatileRead(ref liveCount)>0 || !incoming.IsEmpty || Interlocked.CompareExchange(ref overflow,null,null)!=null;}}
 public void SetBottom(double y) { lock(gate) bottom=y; }
 internal void SetLanding(LandingArea area,bool discardDeposits){
  lock(gate){landing=area;
   if(area!=null)lastLanding=area;
   // Discarded deposits are converted to visual units by the mapping area and then re-emitted;
   // ReturnUnretainedDeposit multiplies them back.
   if(discardDeposits && deposits.Count>0){double waitingArea=0;foreach(KeyValuePair<int,double> deposit in deposits)waitingArea+=deposit.Value;deposits.Clear();var current=presentationMapping;double visualArea=current!=null&&current.X>0&&current.Y>0?current.X*current.Y:1;ReturnUnretainedDeposit(waitingArea/visualArea);}
  }
 }
 /// <summary>
 /// Dividing by X*Y turns physical area into current visual area; with a 1.5 scale on each axis,
 /// the divisor is 2.25.
 /// </summary>
 internal void DrainDeposits(Dictionary<int,double> result){result.Clear();lock(gate){var current=presentationMapping;double visualArea=current!=null&&current.X>0&&current.Y>0?current.X*current.Y:1;foreach(KeyValuePair<int,double> deposit in deposits)result.Add(deposit.Key,deposit.Value/visualArea);deposits.Clear();}}
 internal void Emit(List<Particle> batch) {
  if(batch.Count==0)return;
  // The generation is read once per batch, so a Clear that runs after this read makes Sample drop
  // the whole batch.
  int generation=Thread.VolatileRead(ref this.generation);
  var mapping=presentationMapping;double currentBottom=Thread.VolatileRead(ref bottom);
  foreach(Particle candidate in batch){
   Particle p=candidate;p.Generation=generation;p.Id=Interlocked.Increment(ref nextId);
   // Each particle keeps the mapping in force at emission, which InLandingSpace later converts
   // into the current mapping.
   if(mapping!=null){p.ScaleX=mapping.X;p.ScaleY=mapping.Y;p.OffsetX=mapping.OffsetX;p.OffsetY=mapping.OffsetY;p.CullBottom=currentBottom;}
   AddArea(ref emittedArea,TreeSnowMaterialPolicy.PhysicalArea(p));
   // Material is counted as emitted before queuing; once the queue is full, extra particles merge
   // into the single overflow slot.
   if(!TryQueueSlot())QueueOverflow(p);
   else incoming.Enqueue(p);
  }
  batch.Clear();Signal();
 }
 /// <summary>Folds the material of one particle into the other. A free-falling
 /// particle with material takes over from a fixed-duration one.</summary>
 private static Particle Merge(Particle retained,Particle added){
  // The survivor's mass becomes its own particle area plus the other's physical area divided by
  // the survivor's mapping area.
  if(retained.Duration>0&&added.Duration<=0&&TreeSnowMaterialPolicy.PhysicalArea(added)>0){added.Mass=TreeSnowMaterialPolicy.ParticleArea(added)+TreeSnowMaterialPolicy.PhysicalArea(retained)/TreeSnowMaterialPolicy.MappingArea(added);return added;}
  retained.Mass=TreeSnowMaterialPolicy.ParticleArea(retained)+TreeSnowMaterialPolicy.PhysicalArea(added)/TreeSnowMaterialPolicy.MappingArea(retained);return retained;}
 // Number of queued particles, read lock-free by Reserve.
 private int queuedCount;
 // Live particles, published after each sample.
 private int liveCount;
 // Live free-falling particles, published after each sample.
 private int detachedCount;
 private int replacement;
 private int generation;
 private int nextId;
 /// <summary>
 /// The counter is only incremented while it is below Capacity, so queued entries never exceed it.
 /// </summary>
 private bool TryQueueSlot(){int seen;do{seen=Thread.VolatileRead(ref queuedCount);if(seen>=Capacity)return false;}while(Interlocked.CompareExchange(ref queuedCount,seen+1,seen)!=seen);return true;}
 /// <summary>
 /// The merge is rebuilt on every retry, so a concurrent merge is folded in rather than lost.
 /// </summary>
 private void QueueOverflow(Particle value){Overflow current,next;do{current=Interlocked.CompareExchange(ref overflow,null,null);next=new Overflow{Value=current==null?value:Merge(current.Value,value)};}while(Interlocked.CompareExchange(ref overflow,next,current)!=current);}
 private void Accept(Particle fresh,double now) {
  if(particles.Count<Capacity){ particles.Add(fresh); return; }
  if(TreeSnowMaterialPolicy.PhysicalArea(fresh)<=0)return;
  // The replacement counter walks the slots round-robin once the list is full.
  int slot=(replacement++)%Capacity;
  // A fixed-duration slot with no material is simply overwritten, without any coalescing
  // accounting.
  if(particles[slot].Duration>0 &&TreeSnowMaterialPolicy.PhysicalArea(particles[slot])<=0){particles[slot]=fresh;return;}
  // When full, the newcomer is coalesced into the next slot in turn.
  particles[slot]=Merge(particles[slot],fresh);
  AddArea(ref coalescedArea,TreeSnowMaterialPolicy.PhysicalArea(fresh));
 }
 internal void ReturnUnretainedDeposit(double amount){
  // The amount is in visual units. It is converted back to raw area and removed from the settled
  // total, because it becomes a falling particle again.
  if(!(amount>0))return;var mapping=presentationMapping;double rawArea=amount*(mapping!=null&&mapping.X>0&&mapping.Y>0?mapping.X*mapping.Y:1);AddArea(ref settledArea,-rawArea);
  // The particle restarts 3 pixels below the bottom centre of the current or last landing area,
  // falling at 30.
  var area=landing??lastLanding;Point point=area==null?new Point(0,0):new Point(area.Bounds.Left+area.Bounds.Width*.5,area.Bounds.Bottom+3);
  var p=new Particle{Origin=point,Born=Now,Size=2,Mass=amount,Velocity=new Vector(0,30),Generation=Thread.VolatileRead(ref generation)};
  if(mapping!=null){p.ScaleX=mapping.X;p.ScaleY=mapping.Y;p.OffsetX=mapping.OffsetX;p.OffsetY=mapping.OffsetY;p.CullBottom=bottom;}
  QueueOverflow(p);Signal();
 }
 /// <summary>
 /// The generation is bumped before the lock is taken, so any Emit already in progress stamps the
 /// old generation and is discarded.
 /// </summary>
 internal void Clear() { Interlocked.Increment(ref generation);Particle unused;lock(gate){particles.Clear();deposits.Clear();Interlocked.Exchange(ref overflow,null);emittedArea=settledArea=exitedArea=coalescedArea=0;detachedCount=liveCount=0;while(incoming.TryDequeue(out unused))Interlocked.Decrement(ref queuedCount);}Signal(); }
 private void Signal() { var h=Changed; if(h!=null)h(); }
 // Fixed-duration particles travel from origin to destination with a sideways
 // wobble; free particles fall under drag toward a terminal speed.
 private static Point Position(Particle p,double age){
  // Interpolation is linear, with a wobble of amplitude 3 scaled by sin(pi*n); it is zero at both
  // ends and full at n = 0.5.
  if(p.Duration>0){double n=Math.Min(1,age/p.Duration);return p.Origin+(p.Destination-p.Origin)*n+new Vector(3*Math.Sin(p.Phase+2.3*age)*Math.Sin(Math.PI*n),0);}
  const double K=0.36,KX=1.22,G=944.4444444444445;
  // These are integrals of exponential drag. Horizontal speed relaxes from Velocity.X to Drift,
  // and vertical speed tends to G, the terminal fall speed.
  double x=(1-Math.Exp(-KX*age))/KX,y=(1-Math.Exp(-K*age))/K;
  return new Point(p.Origin.X+p.Drift*age+(p.Velocity.X-p.Drift)*x+2.5*(1-Math.Exp(-2*age))*Math.Sin(p.Phase+2.4*age),
                   p.Origin.Y+p.Velocity.Y*y+G*(age-y));
 }
 private static Point InLandingSpace(Point position,Particle particle,Mapping current) {
  // The position goes to physical coordinates through the particle's own scale and offset, then
  // into the current mapping.
  if(current==null||particle.ScaleX<=0||particle.ScaleY<=0||current.X<=0||current.Y<=0)return position;
  return new Point((position.X*particle.ScaleX+particle.OffsetX-current.OffsetX)/current.X,
   (position.Y*particle.ScaleY+particle.OffsetY-current.OffsetY)/current.Y);
 }
 /// <summary>Collision is continuous: the segment that enters the current
 /// landing outline owns a patch, rather than only its endpoint.</summary>
 private int Contact(Point a,Point b,double radius) {
  // Only downward segments can land.
  if(landing==null||b.Y<=a.Y)return -1;
  Rect r=landing.Bounds;
  if(b.Y+radius<r.Top||a.Y>r.Bottom||Math.Max(a.X,b.X)<r.Left||Math.Min(a.X,b.X)>=r.Right)return -1;
  // One sub-segment is tested per column crossed, between 1 and width. For example, 64 columns
  // over a width of 320 and a move of 20 give 4 steps.
  int width=landing.Rows[0].Length,steps=Math.Max(1,Math.Min(width,(int)Math.Ceiling(Math.Abs(b.X-a.X)*width/r.Width)));
  for(int z=0;z<steps;z++){double t0=z/(double)steps,t1=(z+1)/(double)steps;
   double mx=a.X+(b.X-a.X)*((t0+t1)*.5);int index=(int)Math.Floor((mx-r.Left)*width/r.Width);if(index<0||index>=width)continue;
   double upper=a.Y+(b.Y-a.Y)*t0+radius,lower=a.Y+(b.Y-a.Y)*t1+radius;double row=double.PositiveInfinity;int hit=-1;
   // Row values are fractions of the bounds height. The topmost surface lying between the
   // sub-segment's radius-adjusted start and end wins; a negative patch means no hit.
   for(int i=0;i<landing.Rows.Length;i++){double y=r.Top+r.Height*landing.Rows[i][index];if(y<row&&upper<=y&&y<=lower){row=y;hit=landing.Patches[i][index];}}
   if(hit>=0)return hit;
  }return -1;
 }
 internal void SetPaused(bool value,double now) {
  lock(gate) {
   // A repeated call returns inside the lock, so no Changed event fires.
   if(paused==value)return;
   if(value){pausedSince=now;paused=true;}
   else {
    // Shift every birth time by the time spent paused.
    for(int i=0;i<particles.Count;i++){var p=particles[i];p.Born+=Math.Max(0,now-Math.Max(pausedSince,p.Born));particles[i]=p;}
    // The queue is rotated exactly its counted length. The overflow slot is replaced only if no
    // producer changed it meanwhile.
    int queued=incoming.Count;for(int i=0;i<queued && incoming.TryDequeue(out var p);i++){p.Born+=Math.Max(0,now-Math.Max(pausedSince,p.Born));incoming.Enqueue(p);}Overflow pending=Interlocked.CompareExchange(ref overflow,null,null);if(pending!=null){Particle p=pending.Value;p.Born+=Math.Max(0,now-Math.Max(pausedSince,p.Born));Interlocked.CompareExchange(ref overflow,new Overflow{Value=p},pending);}
    paused=false;
   }
  }
  Signal();
 }
 /// <summary>Advances by real age and fills the caller's fixed visual buffer.
 /// Pause intentionally bypasses motion and contact without deleting flakes.</summary>
 public struct Sprite { public double X,Y,Size,MaterialArea,ScaleX,ScaleY,OffsetX,OffsetY,VisualDiameter;public int Shape; public int Tone,Id;}
 internal struct Particle {public Point Origin,LastPosition,Destination;public Vector Velocity;public double Born,Size,Mass,VisualDiameter,Drift,Phase,Duration,LastAge,ScaleX,ScaleY,OffsetX,OffsetY,CullBottom;public int Tone,Shape,Generation,Id;}
 public int Sample(double now, Sprite[] buffer) {
  lock(gate) {
   // While paused, nothing is dequeued, moved or drawn.
   if(paused)return 0; int written=0;
   int generation=Thread.VolatileRead(ref this.generation);
   Particle fresh;
   // Producers may race with Clear. Only queue entries carrying the current
   // generation are accepted, so a stale batch cannot resurrect work.
   while(incoming.TryDequeue(out fresh)){Interlocked.Decrement(ref queuedCount);if(fresh.Generation==generation)Accept(fresh,now);}
   Overflow fallback=Interlocked.Exchange(ref overflow,null);
   if(fallback!=null&&fallback.Value.Generation==generation)Accept(fallback.Value,now);
   int detached=0;
   // The loop runs backward because swap-removal moves the last, already processed particle into
   // slot i.
   for(int i=particles.Count-1; i>=0; i--) {
    Particle p=particles[i]; double age=Math.Max(0,now-p.Born); Point point=Position(p,age);
    int patch=-1;
    if(p.Duration<=0 && landing!=null) {
     Mapping current=presentationMapping;
     Point visualPosition=InLandingSpace(point,p,current);
     double visualScale=current!=null&&p.ScaleY>0&&current.Y>0?p.ScaleY/current.Y:1;
     // Contact tests the segment from the last sampled position, or the origin on the first
     // sample, using a radius of 0.35 of the size.
     if(visualPosition.Y+p.Size*visualScale>=landing.Bounds.Top)patch=Contact(InLandingSpace(p.LastAge>0?p.LastPosition:p.Origin,p,current),visualPosition,p.Size*.35*visualScale);
    }
    if(patch>=0) { double oldArea;deposits.TryGetValue(patch,out oldArea);double area=TreeSnowMaterialPolicy.PhysicalArea(p);deposits[patch]=oldArea+area;AddArea(ref settledArea,area);}
    // A particle is removed on landing, on passing its cull bottom (its own when it carries a
    // mapping), or on age reaching its duration, or 16 s when it is free. Only unlanded removals
    // count as exited.
    if(patch>=0 || point.Y-p.Size>(p.ScaleX>0?p.CullBottom:bottom) || age>=(p.Duration>0?p.Duration:16)) { if(patch<0)AddArea(ref exitedArea,TreeSnowMaterialPolicy.PhysicalArea(p));int last=particles.Count-1;particles[i]=particles[last];particles.RemoveAt(last);continue; }
    p.LastAge=age;p.LastPosition=point;particles[i]=p;
    if(p.Duration<=0)detached++;
    // Fixed-duration flakes pulse from 1 down to 0, free flakes from 0 up to 1 over 1.25 s. Tone
    // moves toward 7, so tone 3 at pulse 0.5 draws as 5.
    double pulse=p.Duration>0?1-age/p.Duration:Math.Min(1,age*.8);
    // Accept caps the list at Capacity, so a buffer of Capacity sprites always suffices.
    buffer[written++]=new Sprite{X=point.X,Y=point.Y,MaterialArea=TreeSnowMaterialPolicy.PhysicalArea(p),ScaleX=p.ScaleX,ScaleY=p.ScaleY,OffsetX=p.OffsetX,OffsetY=p.OffsetY,Size=p.Size,VisualDiameter=p.VisualDiameter,Shape=p.Shape,Tone=p.Tone+(int)((7-p.Tone)*pulse),Id=p.Id};
   }
   Thread.VolatileWrite(ref detachedCount,detached);
   // Both counts are published for the lock-free readers Reserve, HasDetached and HasParticles.
   Thread.VolatileWrite(ref liveCount,particles.Count);
   return written;
  }
 }
}
}
