/*
 * Moves snow between window edges and snowballs: falling grains settle on surfaces, and balls can
 * be collected from snow, spawned, dragged, rolled to grow, stacked and broken into splats. Balls
 * live in Balls and link by Parent ids, and Held marks the group being carried. BeginDrag sets
 * Held on the whole group, Drag moves and rolls it, and EndDrag clears Held and may start a magnet
 * that pulls a single ball onto a stack. Snow amount and ball radius convert through
 * r³/BallCompaction, so collecting and rolling take from edge cells exactly the volume the ball
 * gains. The snow surface is read as BaseY minus At on active edges.
 */
using System; using System.Collections.Generic;
using System.Windows; using System.Windows.Media;
namespace DesktopFir {
sealed partial class DesktopSnowWorld {
    /// <summary>
    /// Picks the topmost qualifying surface (smallest y, since y grows downward) among active edges
    /// under the grain, then deposits 0.025·Size² there; for example Size 2 deposits 0.1.
    /// </summary>
    bool Deposit(ref Grain p,double before){
        Edge best=null;double bestY=double.MaxValue;
        foreach(var e in Edges){
            if(!e.Active(Settings)||p.X<e.X||p.X>=e.X+e.Width)continue;
            int i=e.Index(p.X-e.X);double y=e.BaseY(p.X-e.X)-e.At(p.X-e.X);
            // The grain lands only on a Sky cell whose surface it crossed this step, meaning
            // before ≤ y ≤ p.Y.
            if(!e.Sky[i]||before>y||p.Y<y||y>=bestY)continue;
            best=e;bestY=y;
        }
        if(best==null)return false;
        // While ClearingCover is set, the method still returns true, so the grain is used up
        // without adding snow.
        if(!ClearingCover)best.Deposit(p.X-best.X,0.025*p.Size*p.Size,this,true,false,4);
        return true;
    }
    /// <summary>
    /// Adds up to count short-lived powder grains. It stops early without notice once the grain
    /// array or the WeatherLimit()+PowderReserve cap is full. Every fifth grain (i%5==0) gets the
    /// art value shifted by 5.
    /// </summary>
    internal void Powder(double x,double y,int count,double vx){
        EnsureWeatherCapacity();
        for(int i=0;i<count&&Count<Math.Min(WeatherLimit()+PowderReserve,grains.Length);i++){
            grains[Count++]=new Grain{X=x+Rnd(-5,5),Y=y+Rnd(-4,3),Vx=vx+Rnd(-70,70),
                Vy=Rnd(-65,15),Size=Rnd(1,3.5)*Unit(),Life=5,Opacity=.85f,Art=SnowArt.Flake+(i%5==0?5:0),
                Powder=true};
        }
    }
    internal void BrushSnow(Point previous,Point current) => BrushSnow(previous,current,false);
    internal void BrushSnow(Point previous,Point current,bool broad){
        var delta=current-previous;double distance=delta.Length;
        // Ignores moves shorter than half a pixel and any non-finite distance.
        if(!Scene.IsFinite(distance)||distance<.5)return;
        double u=Unit();
        // A jump longer than 320u is cut to an 8u stroke ending at current, so a pointer that
        // leaps only brushes near where it ended up. With u=1 and a 500-pixel jump, only the last
        // 8 pixels are brushed.
        if(distance>320*u){
            delta*=8*u/distance;previous=current-delta;distance=delta.Length;
        }
        // Samples the stroke about every 4u. A 10-pixel stroke with u=1 gives 3 steps of about
        // 3.33 each.
        int steps=Math.Max(1,(int)Math.Ceiling(distance/(4*u)));
        foreach(var edge in Edges) BrushSurfaceEdge(edge,previous,delta,steps,distance/steps,u,broad);
    }
    /// <summary>
    /// Returns null once BallLimit is reached, so every caller must check the result. Ids come from
    /// the increasing nextBall counter.
    /// </summary>
    internal Ball AddBall(double x,double y,double radius){
        if(Balls.Count>=BallLimit)return null;
        var b=new Ball{Id=nextBall++,X=x,Y=y,R=radius,Hat=random.Next(4),Colour=random.Next(6),Scarf=random.Next(2)};
        Balls.Add(b);
        return b;
    }
    /// <summary>
    /// Drops a radius-24 ball at a random x on a random screen, landing on a random edge that has
    /// room and is visible. If there is none, it falls back to the screen bottom. SoftSpawn stops
    /// HardLanding from breaking the ball on this first fall.
    /// </summary>
    internal Ball SpawnBall(){
        if(Screens.Length==0||Balls.Count>=BallLimit)return null;
        var screen=Screens[random.Next(Screens.Length)];double r=24,gap=8*Unit();
        // Keeps x away from the screen sides by up to r+4. For a screen 80 wide, reach is
        // min(28,20)=20, so x falls in 20..60.
        double reach=Math.Min(r+4,screen.Width*.25);
        double x=screen.Left+reach+random.NextDouble()*Math.Max(0,screen.Width-2*reach);
        var landing=new List<Edge>();
        foreach(var e in Edges){
            if(e.Suppressed||e.Snow==null||x<e.X+r||x>=e.X+e.Width-r)continue;
            int i=e.Index(x-e.X);
            if(!e.Taskbar&&!e.Exposed[i])continue;
            double y=e.BaseY(x-e.X)-(e.Active(Settings)?e.At(x-e.X):0);
            // The surface needs room for the ball and gap below the screen top, and the ball
            // centre must be visible on that edge.
            if(y<screen.Top+r*2+gap||y>screen.Bottom||!Visibility.Visible(e.Id,x,y-r-gap))continue;
            landing.Add(e);
        }
        double top=screen.Bottom-r-gap;
        if(landing.Count>0){
            var e=landing[random.Next(landing.Count)];double localX=x-e.X;
            top=e.BaseY(localX)-(e.Active(Settings)?e.At(localX):0)-r-gap;
        }
        var result=AddBall(x,top,r);
        if(result!=null)result.SoftSpawn=true;
        return result;
    }
    /// <summary>
    /// Total snow held in balls, in the same units as edge mass.
    /// </summary>
    internal double BallMaterialArea {get{double sum=0;foreach(var b in Balls)sum+=b.R*b.R*b.R/BallCompaction;return sum;}}
    /// <summary>
    /// Builds a ball of up to 12u radius from exposed snow within 12u of x. It returns null when
    /// the snow there could not make a 4u ball, or when the ball limit is reached.
    /// </summary>
    internal Ball CollectBall(double x,double y){
        if(Balls.Count>=BallLimit)return null;
        var edge=HitSnow(x,y);if(edge==null||!edge.Active(Settings))return null;
        double u=Unit(),desiredR=12*u,minimumR=4*u,local=x-edge.X,available=0;
        int left=edge.Index(local-desiredR),right=edge.Index(local+desiredR);
        for(int i=left;i<=right;i++)if(edge.Exposed[i])available+=edge.MassAt(i);
        if(available<minimumR*minimumR*minimumR/BallCompaction)return null;
        // wanted is capped at the volume of a full 12u ball, in r³/BallCompaction units.
        double wanted=Math.Min(available,desiredR*desiredR*desiredR/BallCompaction),remaining=wanted;
        int width=right-left+1;
        var capacity=new double[width];var weight=new double[width];var used=new double[width];
        for(int q=0;q<width;q++)if(edge.Exposed[left+q]){
            capacity[q]=edge.MassAt(left+q);
            // Weight falls off with normalized distance d as 0.05+0.95(1-d²)². That gives 1 at the
            // centre, about 0.58 at d=0.5 and 0.05 at the rim, so snow comes mostly from under the
            // pointer.
            double d=Math.Min(1,Math.Abs((left+q)*edge.Spacing-local)/Math.Max(.001,desiredR));
            double closeness=1-d*d;weight[q]=.05+.95*closeness*closeness;
        }
        // Each pass spreads what remains over cells in proportion to free capacity times weight.
        // Cells that hit their cap leave the excess for the next pass, and the pass count is
        // bounded by width+1.
        for(int pass=0;pass<=width&&remaining>1e-9;pass++){
            double demand=0;
            for(int q=0;q<width;q++)if(capacity[q]-used[q]>1e-10)demand+=(capacity[q]-used[q])*weight[q];
            if(demand<=1e-12)break;
            double before=remaining,took=0;
            for(int q=0;q<width;q++){
                double cap=capacity[q]-used[q];if(cap<=1e-10)continue;
                // The shares cap·weight/demand sum to 1, so a pass takes all of before unless some
                // cells are clipped at their capacity.
                double amount=Math.Min(cap,before*cap*weight[q]/demand);
                used[q]+=amount;took+=amount;
            }
            remaining-=took;
            if(took<=1e-12)break;
        }
        double volume=wanted-remaining;
        if(volume<minimumR*minimumR*minimumR/BallCompaction)return null;
        // The radius comes from the volume actually gathered, which may be less than wanted.
        desiredR=Math.Pow(volume*BallCompaction,1.0/3);
        // The ball is created before any snow is taken, so a null from AddBall leaves the edge
        // unchanged.
        var result=AddBall(x,edge.BaseY(local)-edge.At(local)-desiredR,desiredR);if(result==null)return null;
        result.Layer=edge.Id;
        for(int q=0;q<width;q++)if(used[q]>0)edge.TakeArea(left+q,used[q]);
        // Y is set again because TakeArea lowered the surface. Incrementing Version marks the edge
        // as changed.
        result.Y=edge.BaseY(local)-edge.At(local)-desiredR;edge.Version++;return result;
    }
    /// <summary>
    /// Grows a rolling ball by taking snow from exposed cells near its x, up to a 95u radius. Each
    /// cell gives a share of its mass set by a triangular weight normalized by support and scaled
    /// by height relative to that cell's height, capped at the whole cell.
    /// </summary>
    void RollSnow(Ball ball,Edge edge,int cell,double height){
        if(height<=0||!edge.Active(Settings)||!edge.Exposed[cell])return;
        double maxR=95*Unit(),r=ball.R;
        double wanted=Math.Max(0,(maxR*maxR*maxR-r*r*r)/BallCompaction);
        if(wanted<=0)return;
        // The pickup half-width is max(Spacing, r/2), capped at 20u.
        double local=ball.X-edge.X,width=Math.Min(20*Unit(),Math.Max(edge.Spacing,r*.5)),support=0,gained=0;
        int a=edge.Index(local-width),b=edge.Index(local+width);
        for(int i=a;i<=b;i++)if(edge.Exposed[i]&&edge.MassAt(i)>0)
            support+=Math.Max(0,1-Math.Abs(i*edge.Spacing-local)/(width+edge.Spacing));
        if(support<=0)return;
        for(int i=a;i<=b&&wanted>0;i++)if(edge.Exposed[i]){
            double weight=Math.Max(0,1-Math.Abs(i*edge.Spacing-local)/(width+edge.Spacing))/support;
            double portion=Math.Min(1,1.8*height*weight/Math.Max(1e-6,edge.HeightAt(i)));
            double took=edge.TakeArea(i,Math.Min(wanted,edge.MassAt(i)*portion));
            gained+=took;wanted-=took;
        }
        // The new radius is the cube root of r³ plus gained·BallCompaction, clamped to maxR.
        if(gained>0)ball.R=Math.Min(maxR,Math.Pow(r*r*r+gained*BallCompaction,1.0/3));
    }
    /// <summary>
    /// Builds three parented balls of 42u, 30u and 21u radius. The body is grounded on an edge
    /// whose surface lies within 2 pixels of ground. If the ball limit is hit partway, a partial
    /// stack is left.
    /// </summary>
    internal void AddSnowman(double x,double ground){
        double u=Unit();var body=AddBall(x,ground-42*u,42*u);if(body==null)return;
        foreach(var e in Edges) if(x>=e.X&&x<=e.X+e.Width&&Math.Abs(ground-(e.BaseY(x-e.X)-(e.Active(Settings)?e.At(x-e.X):0)))<2){body.Layer=e.Id;body.Ground=e.Id;break;}
        var head=AddBall(x-3*u,body.Y-69*u,30*u);if(head==null)return;
        head.Parent=body.Id;head.Offset=-3*u;
        var nose=AddBall(x+2*u,head.Y-48*u,21*u);if(nose==null)return;
        nose.Parent=head.Id;nose.Offset=5*u;
    }
    /// <summary>
    /// Scans from the end of the list and keeps the hit with the lowest Visibility.Order. On equal
    /// order the later-listed ball wins. A hit counts within 1.08·r², about 1.04 radii.
    /// </summary>
    internal Ball Hit(double x,double y){Ball best=null;int bestOrder=int.MaxValue;
        for(int i=Balls.Count-1;i>=0;i--){var b=Balls[i];int order=Visibility.Order(b.Layer);if(best!=null&&order>=bestOrder)continue;
            if(!Visibility.Visible(b.Layer,x,y))continue;
            var c=RenderCenter(b);if((x-c.X)*(x-c.X)+(y-c.Y)*(y-c.Y)<b.R*b.R*1.08){best=b;bestOrder=order;}}return best;}
    /// <summary>
    /// Returns the first active edge whose visible, exposed cell holds more than 0.5 of snow. y
    /// must lie between max(8, height) above the ground and 4 below it.
    /// </summary>
    internal Edge HitSnow(double x,double y){foreach(var e in Edges){if(!(x>=e.X&&x<e.X+e.Width))continue;int i=e.Index(x-e.X);double ground=e.BaseY(x-e.X);
            if(e.Active(Settings)&&Visibility.Visible(e.Id,x,y)&&e.Exposed[i]&&e.HeightAt(i)>.5&&y>=ground-Math.Max(8,e.HeightAt(i))&&y<=ground+4)return e;}return null;}
    /// <summary>
    /// Returns 0 when another ball is parented on b or no surface lies within tolerance of b's
    /// bottom. Otherwise it returns the id of the first matching edge.
    /// </summary>
    internal long RollingSupport(Ball b,double tolerance){
        foreach(var carried in Balls)if(carried.Parent==b.Id)return 0;
        foreach(var e in Edges){
            if(!e.Active(Settings)||b.X<e.X||b.X>=e.X+e.Width)continue;
            double local=b.X-e.X,y=e.BaseY(local)-e.At(local);
            if(e.Exposed[e.Index(local)]&&Math.Abs(b.Y+b.R-y)<=tolerance&&Visibility.Visible(e.Id,b.X,y)){
                return e.Id;
            }
        }
        return 0;
    }
    /// <summary>
    /// Gives the snow-surface y on the support edge. It returns false if the edge is inactive or
    /// missing, x is off the edge, or the cell is not exposed.
    /// </summary>
    internal bool RollingSurface(long support,double x,out double y){
        var e=Edges.Find(candidate=>candidate.Id==support&&candidate.Active(Settings));
        y=0;
        if(e==null||x<e.X||x>=e.X+e.Width||!e.Exposed[e.Index(x-e.X)])return false;
        double local=x-e.X;y=e.BaseY(local)-e.At(local);
        return true;
    }
    /// <summary>
    /// Moves every held ball by b's displacement, after clamping a carried stack above the taskbar.
    /// Then, if physics is on and b carries nothing, it rolls b along the edge it rests on at both
    /// ends of the move (within 3u), picking up snow.
    /// </summary>
    internal void Drag(Ball b,double x,double y,double vx,double vy){
        double floorY=CarriedFloorY(b,x,y);
        if(floorY<y){y=floorY;vy=Math.Min(0,vy);}
        double oldX=b.X,oldY=b.Y,deltaX=x-b.X,deltaY=y-b.Y;
        foreach(var carried in Balls)if(carried.Held){carried.X+=deltaX;carried.Y+=deltaY;carried.Vx=vx;carried.Vy=vy;}
        // Rolling needs a horizontal move of at least 0.01 and b itself held.
        if(!Settings.BallPhysicsEnabled||Math.Abs(deltaX)<.01||!b.Held)return;
        foreach(var carried in Balls)if(carried.Held&&carried.Parent==b.Id)return;
        double reference=3*Unit();
        foreach(var edge in Edges){
            if(edge.Suppressed||!edge.Active(Settings)||oldX<edge.X||oldX>=edge.X+edge.Width||x<edge.X||x>=edge.X+edge.Width)continue;
            double startSurfaceY=edge.BaseY(oldX-edge.X)-edge.At(oldX-edge.X),endSurfaceY=edge.BaseY(x-edge.X)-edge.At(x-edge.X);
            if(Math.Abs(oldY+b.R-startSurfaceY)>reference||Math.Abs(y+b.R-endSurfaceY)>reference)continue;
            // Steps are half an edge spacing, at least 1 pixel, with at most 128 steps. deltaX 30
            // with Spacing 4 gives 15 steps of 2.
            int steps=Math.Min(128,Math.Max(1,(int)Math.Ceiling(Math.Abs(deltaX)/Math.Max(1,edge.Spacing*.5))));
            double stepX=deltaX/steps,startRadius=b.R;bool rolled=false;
            for(int s=1;s<=steps;s++){
                double candidateX=oldX+stepX*s,local=candidateX-edge.X;int i=edge.Index(local);
                double candidateY=oldY+deltaY*s/steps+startRadius,surfaceY=edge.BaseY(local)-edge.At(local);
                if(!edge.Exposed[i]||Math.Abs(candidateY-surfaceY)>reference||
                   !Visibility.Visible(edge.Id,candidateX,surfaceY))continue;
                b.X=candidateX;RollSnow(b,edge,i,Math.Abs(stepX)*WeatherLayerFadeSeconds);
                // 57.3 ≈ 180/π turns arc length over radius into degrees of spin.
                b.Angle+=stepX/Math.Max(1,b.R)*57.3;rolled=true;
            }
            // X ends at the target even when some steps were skipped for leaving the surface.
            b.X=x;
            // If the ball grew, the held balls are shifted by surface − R − y so the bottom stays
            // on the snow.
            if(rolled&&b.R>startRadius){
                double delta=edge.BaseY(x-edge.X)-edge.At(x-edge.X)-b.R-y;
                foreach(var carried in Balls)if(carried.Held)carried.Y+=delta;
            }
            break;
        }
    }
    /// <summary>
    /// Detaches root, sets Held and the drag layer long.MaxValue, then repeats passes until nothing
    /// changes. This marks every descendant held whatever its order in Balls.
    /// </summary>
    internal void BeginDrag(Ball root) {
        root.Parent=0;root.Ground=0;root.MagnetTarget=0;root.Fall=0;root.Held=true;root.SoftSpawn=false;
        root.HandReleased=false;root.Layer=long.MaxValue;bool changed;
        do{changed=false;foreach(var child in Balls)if(!child.Held&&child.Parent!=0){
                var parent=Find(child.Parent);
                if(parent!=null&&parent.Held){child.Held=true;child.Ground=0;child.Layer=long.MaxValue;changed=true;}
            }}while(changed);
    }
    internal void EndDrag(bool stationary){EndDrag(stationary,true,false);}
    /// <summary>
    /// The root is the held ball with Parent 0. The group is lifted if the floor sits above it.
    /// HandReleased applies only to a single carried ball, and stationary zeroes all velocities
    /// before the throw damping and magnet steps.
    /// </summary>
    internal void EndDrag(bool stationary,bool allowMagnet,bool handReleased=false) {
        var carried=new List<Ball>();Ball root=null;
        foreach(var b in Balls)if(b.Held){carried.Add(b);if(b.Parent==0)root=b;}
        if(root!=null){
            double floorY=CarriedFloorY(root,root.X,root.Y),deltaY=floorY-root.Y;
            root.HandReleased=handReleased&&carried.Count==1;
            if(deltaY<0)foreach(var b in carried){ b.Y+=deltaY;b.Vy=Math.Min(0,b.Vy);}
        }
        foreach(var b in carried){b.Held=false;if(stationary){b.Vx=0;b.Vy=0;}}
        if(!stationary&&root!=null&&root.HandReleased&&IsLooseSingleBall(root))
            DampenSingleHandThrow(root,Unit());
        if(allowMagnet&&root!=null)StartStackMagnet(root,carried);
    }
    /// <summary>
    /// Only applies to held stacks of two or more. It picks the screen spanning x that is nearest
    /// to y vertically, then raises y so the lowest carried bottom (maxBottom below root) is not
    /// below any taskbar surface on that screen.
    /// </summary>
    double CarriedFloorY(Ball root,double x,double y){
        if(!root.Held)return y;int count=0;double maxBottom=double.NegativeInfinity;
        foreach(var carried in Balls)if(carried.Held){count++;maxBottom=Math.Max(maxBottom,carried.Y+carried.R-root.Y);}
        if(count<2)return y;
        Rect screen=Rect.Empty;double nearestDistance=double.MaxValue;
        foreach(var candidate in Screens){
            if(x<candidate.Left||x>=candidate.Right)continue;
            double distance=y<candidate.Top?candidate.Top-y:y>candidate.Bottom?y-candidate.Bottom:0;
            if(distance<nearestDistance){nearestDistance=distance;screen=candidate;}
        }
        if(screen.IsEmpty)return y;
        foreach(var taskbar in Edges){
            if(!taskbar.Taskbar||taskbar.Suppressed||x<taskbar.X||x>=taskbar.X+taskbar.Width||
               taskbar.Y<screen.Top||taskbar.Y>screen.Bottom)continue;
            // Taskbar snow height counts only when both CoverEnabled and OnTaskbar are set.
            double local=x-taskbar.X,support=taskbar.BaseY(local)-(Settings.CoverEnabled&&Settings.OnTaskbar?taskbar.At(local):0);
            y=Math.Min(y,support-maxBottom);
        }
        return y;
    }
    /// <summary>
    /// True when the parent chain reaches a grounded ball with none held, broken or magnetizing on
    /// the way. The guard limits the walk to Balls.Count steps, so a parent cycle ends as false.
    /// </summary>
    bool StableStack(Ball ball){
        for(int guard=0;guard<Balls.Count&&ball!=null;guard++){
            if(ball.Held||ball.Broken||ball.MagnetTarget!=0)return false;
            if(ball.Ground!=0)return true;
            if(ball.Parent==0)return false;
            ball=Find(ball.Parent);
        }
        return false;
    }
    /// <summary>
    /// True when no other unbroken ball sits on lower or is being pulled onto it.
    /// </summary>
    bool FreeStackTop(Ball lower,Ball except){
        foreach(var b in Balls)if(b!=except&&!b.Broken&&(b.Parent==lower.Id||b.MagnetTarget==lower.Id))return false;
        return true;
    }
    bool BallsShareVisibleLayer(Ball a,Ball b){
        // long.MaxValue is the drag layer set in BeginDrag, so a dragged ball shares a layer with
        // anything visible at the other ball's position.
        return (a.Layer==b.Layer||(a.Layer==long.MaxValue&&Visibility.Visible(b.Layer,b.X,b.Y))||
            (b.Layer==long.MaxValue&&Visibility.Visible(a.Layer,a.X,a.Y)));
    }
    /// <summary>
    /// Point on the magnet path at t in 0..1. From the side, the angle turns toward straight up
    /// (−π/2) while the distance moves to 0.96 of the summed radii. Otherwise it moves in a
    /// straight line to the contact point above lower.
    /// </summary>
    void MagnetPoint(Ball upper,Ball lower,bool fromSide,double t,out double x,out double y){
        double contactY=lower.Y-(lower.R+upper.R)*.96;
        if(fromSide){
            double dx=upper.MagnetSideDX,dy=upper.MagnetSideDY,a=Math.Atan2(dy,dx);
            // For a start below-left (angle in (π/2, π]), subtracting 2π makes the sweep pass up
            // the left side rather than under the ball.
            if(dx<0&&a>0)a-=Math.PI*2;
            double angle=a+(-Math.PI/2-a)*t;
            double distance=Math.Sqrt(dx*dx+dy*dy);
            double targetDistance=distance+((lower.R+upper.R)*.96-distance)*t;
            x=lower.X+Math.Cos(angle)*targetDistance;y=lower.Y+Math.Sin(angle)*targetDistance;
        } else {
            x=upper.MagnetStartX+(lower.X-upper.MagnetStartX)*t;
            y=upper.MagnetStartY+(contactY-upper.MagnetStartY)*t;
        }
    }
    /// <summary>
    /// For one released ball, finds the best stable, free-topped ball no more than 15% smaller to
    /// snap onto. It then records the path start and resets motion.
    /// </summary>
    void StartStackMagnet(Ball upper,List<Ball> carried){
        double u=Unit();
        if(carried.Count!=1||upper.Broken)return;
        Ball target=null;bool fromSide=false;double best=double.MaxValue;
        foreach(var lower in Balls){
            if(lower==upper||carried.Contains(lower)||!StableStack(lower)||
               upper.R>lower.R*1.15||Math.Abs(lower.Vx)>100*u||Math.Abs(lower.Vy)>100*u||
               !FreeStackTop(lower,upper)||!Visibility.Visible(lower.Layer,upper.X,upper.Y))continue;
            double dx=upper.X-lower.X,contactY=lower.Y-(lower.R+upper.R)*.96,dy=upper.Y-contactY;
            double migrationThreshold=Math.Max(BallCompaction*u,lower.R*WindowTossFraction+upper.R*.55);
            double belowThreshold=Math.Max(70*u,(lower.R+upper.R)*1.4),aboveThreshold=Math.Max(22*u,upper.R);
            double targetSpace=lower.R+upper.R;
            // Side contact means beside lower at 0.85–1.3 of the summed radii and not far above
            // it. Other approaches must come from above within the width and height windows.
            bool sideContact=upper.Y>=lower.Y-targetSpace*.65&&Math.Abs(dx)>=targetSpace*.85&&Math.Abs(dx)<=targetSpace*1.3&&Math.Abs(upper.Y-lower.Y)<=targetSpace*.9;
            if(!sideContact&&(upper.Y>=lower.Y-Math.Min(3*u,upper.R*.2)||Math.Abs(dx)>migrationThreshold||dy<-belowThreshold||dy>aboveThreshold))continue;
            // Throws faster than 250u on an axis count only when moving toward the contact point,
            // meaning a positive dot product with (−dx, −dy).
            if((Math.Abs(upper.Vx)>250*u||Math.Abs(upper.Vy)>250*u)&&upper.Vx*-dx+upper.Vy*-dy<=0)continue;
            // These fields are set per candidate so MagnetPoint can trace this candidate's path,
            // and they are set again for the winner below.
            upper.MagnetStartX=upper.X;upper.MagnetStartY=upper.Y;
            upper.MagnetSideDX=dx;upper.MagnetSideDY=upper.Y-lower.Y;
            bool blocked=false;
            foreach(var middle in Balls){
                if(middle==lower||middle==upper||middle.Broken||carried.Contains(middle)||!BallsShareVisibleLayer(upper,middle))continue;
                // Samples the path at t=1/6..1. Any other ball closer than 0.9 of the summed radii
                // blocks it.
                for(int s=1;s<=6;s++){
                    MagnetPoint(upper,lower,sideContact,s/6.0,out double px,out double py);
                    double ox=middle.X-px,oy=middle.Y-py;
                    double clearance=(upper.R+middle.R)*.9;
                    if(ox*ox+oy*oy<clearance*clearance){blocked=true;break;}
                }
                if(blocked)break;
            }
            if(blocked)continue;
            // The score is the squared elliptical distance within the thresholds, and the lowest
            // score wins.
            double widthRatio=dx/(migrationThreshold),heightRatio=dy/(dy<0?belowThreshold:aboveThreshold);
            double score=widthRatio*widthRatio+heightRatio*heightRatio;
            if(score<best){target=lower;fromSide=sideContact;best=score;}
        }
        if(target!=null){upper.MagnetTarget=target.Id;upper.MagnetStartX=upper.X;upper.MagnetStartY=upper.Y;
            upper.MagnetSideDX=upper.X-target.X;upper.MagnetSideDY=upper.Y-target.Y;upper.MagnetFromSide=fromSide;
            upper.MagnetElapsed=0;upper.Ground=0;upper.Vx=upper.Vy=0;}
    }
    /// <summary>
    /// Steers b toward targetX along the support edge. The desired speed is 12 per pixel of error,
    /// capped at 1200u, with a 2u dead zone. The change per call is limited to 8000u·dt, with dt
    /// clamped to 0.05. With u=1, error 50 and dt 0.016, wanted is 600 and the change is capped at
    /// 128.
    /// </summary>
    internal void GuideRoll(Ball b,long support,double targetX,double dt) {
        if(!Settings.BallPhysicsEnabled)return;
        var edge=Edges.Find(e=>e.Id==support&&!e.Suppressed&&e.Active(Settings));
        if(edge==null){b.Vx=0;return;}dt=Math.Max(0,Math.Min(.05,dt));
        double error=targetX-b.X;
        double wanted=Math.Abs(error)<2*Unit()?0:Math.Sign(error)*Math.Min(1200*Unit(),Math.Abs(error)*12);
        double speedLimit=8000*Unit()*dt;
        b.Vx+=Math.Max(-speedLimit,Math.Min(speedLimit,wanted-b.Vx));
        double motion=b.Vx*dt;
        // Stops at the target rather than overshooting it.
        if(Math.Sign(motion)==Math.Sign(error)&&Math.Abs(motion)>Math.Abs(error)){motion=error;b.Vx=0;}
        int steps=Math.Max(1,(int)Math.Ceiling(Math.Abs(motion)/Math.Max(1,edge.Spacing*.5)));double step=motion/steps;
        for(int s=0;s<steps;s++){double candidate=b.X+step;
            if(candidate<edge.X||candidate>=edge.X+edge.Width||!edge.Exposed[edge.Index(candidate-edge.X)]){b.Vx=0;break;}
            // Stops at unexposed cells, at edge ends, and where the edge row lies on no screen.
            bool screen=false;foreach(var r in Screens)if(candidate>=r.Left&&candidate<r.Right&&edge.Y>=r.Top&&edge.Y<=r.Bottom){screen=true;break;}
            if(!screen){b.Vx=0;break;}
            b.X=candidate;int column=edge.Index(candidate-edge.X);RollSnow(b,edge,column,Math.Abs(step)*WeatherLayerFadeSeconds);
            b.Y=edge.BaseY(candidate-edge.X)-edge.At(candidate-edge.X)-b.R;b.Angle+=step/Math.Max(1,b.R)*57.3;}
        b.Layer=edge.Id;b.Vy=0;
    }
    Ball Find(int id){return Balls.Find(b=>b.Id==id);}
    /// <summary>
    /// A source clipped by the taskbar that lands on a taskbar edge gets the long.MinValue layer.
    /// </summary>
    long SupportedLayer(long source,long support){
        if(Visibility.ClipsTaskbar(source))foreach(var e in Edges)if(e.Id==support&&e.Taskbar)return long.MinValue;
        return support;
    }
    /// <summary>
    /// Snowman roots never break. Other balls break only if free, not soft-spawned and faster than
    /// 300u, and either they fell more than max(60u, 1.6R) or they hit faster than 600u.
    /// </summary>
    bool HardLanding(Ball b,double speed,double unit){
        if(IsLooseSingleBall(b))return SingleBallHardLanding(b,speed,unit);
        if(TrySnowmanRoot(b,out _))return false;
        return !b.Held&&!b.SoftSpawn&&speed>300*unit&&(b.Fall>Math.Max(60*unit,b.R*1.6)||speed>600*unit);
    }
    /// <summary>
    /// Uses the edge of the ball's layer under it, or else the nearest surface at or below the
    /// ball. It marks the ball and its unheld descendants broken breadth-first, detaches held
    /// children, and turns each broken ball into a splat of equal snow volume.
    /// </summary>
    bool BreakBall(Ball b,long layer){
        if(b.Broken||b.Held)return false;
        var e=Edges.Find(c=>c.Id==layer&&!c.Suppressed&&b.X>=c.X&&b.X<=c.X+c.Width);
        if(e==null){ double bestY=double.MaxValue;foreach(var c in Edges){ if(c.Suppressed||b.X<c.X||b.X>c.X+c.Width)continue; double y=c.BaseY(b.X-c.X)-c.At(b.X-c.X); if(y>=b.Y&&y<bestY){bestY=y;e=c;} } }
        if(e==null)return false;
        var connected=new List<Ball>{b};b.Broken=true;
        for(int i=0;i<connected.Count;i++)foreach(var child in Balls)if(!child.Broken&&child.Parent==connected[i].Id){
            if(child.Held) child.Parent=0;
            else{child.Broken=true;connected.Add(child);}
        }
        foreach(var item in connected){
            // When the splat buffer is full, FinishSplat(0) is called before adding another.
            if(splatCount==splats.Length)FinishSplat(0);
            double local=Math.Max(0,Math.Min(e.Width,item.X-e.X));
            splats[splatCount++]=new Splat{Support=e.Id,Layer=e.Taskbar?long.MinValue:SupportedLayer(item.Layer,e.Id),Local=local,
                Radius=item.R,Area=item.R*item.R*item.R/BallCompaction,StartY=item.Y-e.Y};
        }
        return true;
    }
}
}
