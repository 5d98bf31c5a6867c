/*
 * Dims the workspace except for a spotlighted target and optional navigation elements, and places
 * an instruction card with step text, a progress bar and Back/Next/Close buttons beside the
 * target. The owner calls SetStep for each step; it fills and sizes the card and then calls
 * RefreshPosition. RefreshPosition measures the elements relative to this canvas, picks a card
 * position and stores Spotlight, CardBounds and the navigation rectangles. OnRender draws the
 * dimming, outlines and connector arrow from those stored values. Size and layout events re-run
 * RefreshPosition so the shapes follow the workspace, and Dispose unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DesktopFir
{
  // Transparent hit-testing region kept above the workspace with a measured spotlight.
  sealed class TutorialOverlay:Canvas,IDisposable
  {
    /// <summary>
    /// Total number of steps, used for the progress bars and to decide when the forward button
    /// reads Done.
    /// </summary>
    readonly int count;
    readonly Action next,back,close;
    readonly Border card;
    readonly TextBlock caption,heading,body;
    readonly Button previous,forward,cancel;
    readonly StackPanel progress;
    FrameworkElement target;
    /// <summary>
    /// Corner radius of the main spotlight, computed in RefreshPosition and used by OnRender.
    /// </summary>
    double spotlightRadius;
    /// <summary>
    /// Set for steps 6 and 7, which use a wider card with tighter padding and smaller fonts.
    /// </summary>
    bool compact;
    /// <summary>
    /// A negative step is the introduction screen, where the left button dismisses the tour instead
    /// of going back.
    /// </summary>
    int step;
    /// <summary>
    /// Last computed target rectangle in canvas coordinates; it is empty when the target is
    /// missing, unlaid out or clipped away.
    /// </summary>
    internal Rect Spotlight{get;private set;}
    internal Rect CardBounds{get;private set;}
    FrameworkElement[] navigationTargets=new FrameworkElement[0];
    /// <summary>
    /// Filled together with navigationRadii by the same non-empty filter in RefreshPosition, so
    /// OnRender reads both lists by the same index.
    /// </summary>
    internal readonly List<Rect> NavigationSpotlights=new List<Rect>();
    readonly List<double> navigationRadii=new List<double>();

    internal TutorialOverlay(int total,Action advance,Action retreat,Action dismiss)
    {
      count=total;next=advance;back=retreat;close=dismiss;
      // A transparent (not null) background makes the whole canvas hit-testable, so clicks over
      // the dimmed area land on the overlay.
      ClipToBounds=true;Background=Brushes.Transparent;Focusable=true;
      // Tab and Shift+Tab wrap around within the overlay's buttons.
      KeyboardNavigation.SetTabNavigation(this,KeyboardNavigationMode.Cycle);
      StackPanel content=new StackPanel();
      DockPanel header=new DockPanel();
      cancel=new Button{
        Content="×",FontSize=21,Width=30,Height=30,MinHeight=0,Padding=new Thickness(0),
        Background=Brushes.Transparent,BorderBrush=Brushes.Transparent,Foreground=EditorTheme.Secondary,
        ToolTip=L(
          "Закончить обзор (Esc)",
          "Close tour (Esc)")
      };
      System.Windows.Automation.AutomationProperties.SetName(cancel,(string)cancel.ToolTip);
      cancel.Click+=delegate { close(); };
      DockPanel.SetDock(cancel,Dock.Right);
      header.Children.Add(cancel);
      caption=new TextBlock{
        FontSize=11,TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold,Foreground=EditorTheme.Accent,
        VerticalAlignment=VerticalAlignment.Center
      };
      header.Children.Add(caption);
      content.Children.Add(header);
      heading=new TextBlock{FontSize=21,FontWeight=FontWeights.SemiBold,Foreground=EditorTheme.Foreground,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,10)};
      content.Children.Add(heading);
      body=new TextBlock{FontSize=14,LineHeight=21,Foreground=EditorTheme.Foreground,TextWrapping=TextWrapping.Wrap};
      content.Children.Add(body);
      progress=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,20,0,17)};
      content.Children.Add(progress);
      DockPanel actions=new DockPanel{LastChildFill=false};
      previous=new Button{Width=130,MinHeight=36,Padding=new Thickness(12,6,12,6)};
      // On the introduction screen this button acts as Maybe later and closes the tour.
      previous.Click+=delegate { if(step<0) close(); else back(); };
      DockPanel.SetDock(previous,Dock.Left);actions.Children.Add(previous);
      forward=new Button{
        Width=130,MinHeight=36,Padding=new Thickness(15,6,15,6),Background=EditorTheme.Accent,
        BorderBrush=EditorTheme.Accent,Foreground=Brushes.White,Margin=new Thickness(10,0,0,0)
      };
      forward.Click+=delegate { next(); };
      DockPanel.SetDock(forward,Dock.Right);actions.Children.Add(forward);
      content.Children.Add(actions);
      card=new Border{
        Width=342,Padding=new Thickness(22,15,22,22),Background=EditorTheme.Background,
        BorderBrush=EditorTheme.Border,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(18),
        Child=content,Effect=new DropShadowEffect{BlurRadius=28,ShadowDepth=6,Opacity=.28}
      };
      Children.Add(card);
      // Both events call RefreshPosition, so the card and spotlight follow resizes and any layout
      // change of the target.
      SizeChanged+=PositionChanged;LayoutUpdated+=LayoutChanged;
    }
    static string L(string ru,string en)
    {
      return AppLanguage.IsEnglish?en:ru;
    }

    internal void SetStep(
      int index,string title,string text,FrameworkElement element,string location,
      FrameworkElement[] route)
    {
      // A null route becomes an empty array so the navigation loops need no null checks.
      step=index;target=element;navigationTargets=route??new FrameworkElement[0];
      heading.Text=title;body.Text=text;
      compact=index==6||index==7;
      // For example, index 2 of 8 gives "3 / 8  ·  " followed by the location.
      caption.Text=index<0
        ?L("КОРОТКОЕ ЗНАКОМСТВО · 2 МИНУТЫ","QUICK TOUR · 2 MINUTES")
        :(index+1)+" / "+count+"  ·  "+location;
      card.Padding=compact?new Thickness(18,8,18,14):new Thickness(22,15,22,22);
      heading.FontSize=compact?18:21;
      heading.Margin=compact?new Thickness(0,4,0,6):new Thickness(0,8,0,10);
      body.FontSize=compact?13:14;
      body.LineHeight=compact?19:21;
      progress.Margin=compact?new Thickness(0,8,0,8):new Thickness(0,20,0,17);
      cancel.Height=compact?24:30;
      previous.Content=index<0?L("В другой раз","Maybe later"):L("Назад","Back");
      // The forward label is Continue on the introduction, Done on the last step (index count-1)
      // and Next otherwise.
      forward.Content=index<0
        ?L("Продолжить","Continue")
        :index==count-1?L("Готово","Done"):L("Далее","Next");
      progress.Children.Clear();
      // Bars up to and including the current index are accented; for the introduction (index -1)
      // none are.
      for(int i=0;i<count;i++) progress.Children.Add(new Border{
        Width=26,Height=3,CornerRadius=new CornerRadius(2),Margin=new Thickness(0,0,5,0),
        Background=i<=index?EditorTheme.Accent:EditorTheme.Border});
      // The card is measured at a width of at least 220 before positioning.
      card.Measure(new Size(Math.Max(220,ActualWidth-32),double.PositiveInfinity));
      RefreshPosition();
      // Focus moves to the forward button so the keyboard can advance the tour.
      forward.Focus();
    }

    void PositionChanged(object sender,SizeChangedEventArgs e)
    {
      RefreshPosition();
    }

    void LayoutChanged(object sender,EventArgs e)
    {
      RefreshPosition();
    }

    /// <summary>
    /// Returns the element's rectangle in canvas coordinates, inflated by 4 pixels, or Rect.Empty
    /// when the element is null, has no size, or cannot be translated to this canvas. The rectangle
    /// is clipped to the area below y=52 with 5-pixel margins; with w=800 and h=600 that is
    /// (5,52,790,543). It is also clipped to the viewport of every enclosing
    /// ScrollContentPresenter, so scrolled-off parts vanish.
    /// </summary>
    Rect ElementBounds(FrameworkElement element,double w,double h)
    {
      if(element==null||element.ActualWidth<=0||element.ActualHeight<=0) return Rect.Empty;
      try
      {
        Point p=element.TranslatePoint(new Point(0,0),this);
        Rect r=new Rect(p,element.RenderSize);r.Inflate(4,4);
        CheckBox checkBox=element as CheckBox;
        if(checkBox!=null)
        {
          ContentPresenter label=FindContent(checkBox);
          if(label!=null&&label.ActualWidth>0)
          {
            Point pl=label.TranslatePoint(new Point(0,0),this);
            // For a check box, the right edge is moved to 4 pixels past the label's right edge,
            // with a width of at least 24 and no more than the inflated width.
            r=new Rect(p.X-4,p.Y-4,Math.Min(r.Width,Math.Max(24,pl.X+label.ActualWidth-p.X+8)),r.Height);
          }
        }
        r.Intersect(new Rect(5,52,Math.Max(0,w-10),Math.Max(0,h-57)));
        for(DependencyObject parent=VisualTreeHelper.GetParent(element);parent!=null;parent=VisualTreeHelper.GetParent(parent))
        {
          ScrollContentPresenter presenter=parent as ScrollContentPresenter;
          if(presenter!=null)
          {
            Point vp=presenter.TranslatePoint(new Point(0,0),this);
            r.Intersect(new Rect(vp,presenter.RenderSize));
          }
        }
        return r;
      }
      catch(InvalidOperationException) { return Rect.Empty; }
    }

    /// <summary>
    /// Depth-first search that returns the first ContentPresenter found below root, or null.
    /// </summary>
    static ContentPresenter FindContent(DependencyObject root)
    {
      for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
      {
        DependencyObject child=VisualTreeHelper.GetChild(root,i);
        ContentPresenter found=child as ContentPresenter;
        if(found!=null) return found;
        found=FindContent(child);
        if(found!=null) return found;
      }
      return null;
    }

    /// <summary>
    /// Border uses its top-left corner radius plus 4, Button uses 20, CheckBox 8, other elements
    /// 10. The result is capped at half the shorter side, so a 30-pixel-high button gets 15.
    /// </summary>
    static double Radius(FrameworkElement element,Rect bounds)
    {
      if(bounds.IsEmpty) return 0;
      double radius=10;
      Border border=element as Border;
      if(border!=null) radius=border.CornerRadius.TopLeft+4;
      else if(element is Button) radius=20;
      else if(element is CheckBox) radius=8;
      return Math.Min(radius,Math.Min(bounds.Width,bounds.Height)*.5);
    }

    /// <summary>
    /// Area of the intersection of two rectangles, or 0 when they do not meet.
    /// </summary>
    static double Overlap(Rect a,Rect b)
    {
      a.Intersect(b);
      return a.IsEmpty?0:a.Width*a.Height;
    }

    internal void RefreshPosition()
    {
      // Nothing is placed until the overlay has been laid out with a non-zero size.
      double W=ActualWidth,H=ActualHeight;if(W<=0||H<=0) return;
      if(compact)
      {
        // On windows shorter than 650 pixels the compact layout tightens further. The other
        // properties are only rewritten when the padding differs from the desired value.
        bool wide=H<650;
        Thickness desired=wide?new Thickness(18,4,18,8):new Thickness(18,8,18,14);
        if(card.Padding!=desired)
        {
          card.Padding=desired;
          heading.Margin=wide?new Thickness(0,2,0,4):new Thickness(0,4,0,6);
          progress.Margin=wide?new Thickness(0,5,0,5):new Thickness(0,8,0,8);
          body.LineHeight=wide?18:19;
        }
      }
      Rect shape=ElementBounds(target,W,H);
      List<Rect> boxes=new List<Rect>();
      foreach(FrameworkElement item in navigationTargets)
      {
        Rect box=ElementBounds(item,W,H);if(!box.IsEmpty) boxes.Add(box);
      }
      // Detects whether any navigation rectangle moved, appeared or disappeared since the last
      // pass, which decides the redraw below.
      bool changed=boxes.Count!=NavigationSpotlights.Count;
      for(int i=0;i<boxes.Count&&!changed;i++) changed=boxes[i]!=NavigationSpotlights[i];
      NavigationSpotlights.Clear();NavigationSpotlights.AddRange(boxes);
      navigationRadii.Clear();
      foreach(FrameworkElement item in navigationTargets)
      {
        Rect box=ElementBounds(item,W,H);if(!box.IsEmpty) navigationRadii.Add(Radius(item,box));
      }
      spotlightRadius=Radius(target,shape);
      // The card is 400 wide in compact steps and 342 otherwise, but never wider than the canvas
      // minus 32.
      double cardW=Math.Min(compact?400:342,W-32);
      if(Math.Abs(card.Width-cardW)>.1) card.Width=cardW;
      card.Measure(new Size(cardW,double.PositiveInfinity));
      double cardH=card.DesiredSize.Height;
      // Without a visible target the card stays centred.
      double targetX=(W-cardW)/2,targetY=(H-cardH)/2;
      if(!shape.IsEmpty)
      {
        // Six candidates with an 18-pixel gap: below and above aligned to the target's left edge,
        // above and below aligned to its right edge, then to its right and to its left.
        Point[] candidates={
          new Point(shape.Left,shape.Bottom+18),new Point(shape.Left,shape.Top-cardH-18),
          new Point(shape.Right-cardW,shape.Top-cardH-18),new Point(shape.Right-cardW,shape.Bottom+18),
          new Point(shape.Right+18,shape.Top),new Point(shape.Left-cardW-18,shape.Top)};
        double best=double.MaxValue;
        foreach(Point candidate in candidates)
        {
          double x=Math.Max(16,Math.Min(W-cardW-16,candidate.X)),y=Math.Max(16,Math.Min(H-cardH-16,candidate.Y));
          Rect proposed=new Rect(x,y,cardW,cardH);
          // Covering the target costs 1000 per square pixel and covering a navigation box costs
          // 100. The distance each candidate was pushed by clamping is added too. A candidate that
          // fits fully without overlap scores 0, and on equal scores the earlier candidate wins
          // because the comparison is strict.
          double score=Overlap(proposed,shape)*1000;
          foreach(Rect item in boxes) score+=Overlap(proposed,item)*100;
          score+=Math.Abs(x-candidate.X)+Math.Abs(y-candidate.Y);
          if(score<best){best=score;targetX=x;targetY=y;}
        }
      }
      // The final clamp keeps the card at least 16 pixels inside the canvas; if the canvas is
      // narrower than the card plus 32, the left edge ends at 16.
      targetX=Math.Max(16,Math.Min(W-cardW-16,targetX));
      targetY=Math.Max(16,Math.Min(H-cardH-16,targetY));
      Rect cardBounds=new Rect(targetX,targetY,cardW,cardH);
      // LayoutUpdated fires often, so the overlay is only invalidated when a rectangle actually
      // changed.
      bool redraw=changed||shape!=Spotlight||cardBounds!=CardBounds;
      Spotlight=shape;CardBounds=cardBounds;
      // Canvas.GetLeft returns NaN when no value has been set, and a NaN difference never exceeds
      // 0.1, so the NaN check forces the first assignment.
      if(Math.Abs(Canvas.GetLeft(card)-targetX)>.1||double.IsNaN(Canvas.GetLeft(card))) Canvas.SetLeft(card,targetX);
      if(Math.Abs(Canvas.GetTop(card)-targetY)>.1||double.IsNaN(Canvas.GetTop(card))) Canvas.SetTop(card,targetY);
      if(redraw) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);
      // The whole area is dimmed, with the spotlight and navigation rectangles subtracted as
      // rounded holes.
      RectangleGeometry full=new RectangleGeometry(new Rect(RenderSize)); Geometry visual=full;
      GeometryGroup holes=new GeometryGroup{FillRule=FillRule.Nonzero};
      if(!Spotlight.IsEmpty) holes.Children.Add(new RectangleGeometry(Spotlight,spotlightRadius,spotlightRadius));
      for(int i=0;i<NavigationSpotlights.Count;i++) holes.Children.Add(new RectangleGeometry(NavigationSpotlights[i],navigationRadii[i],navigationRadii[i]));
      if(holes.Children.Count>0) visual=new CombinedGeometry(GeometryCombineMode.Exclude,full,holes);
      dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(170,10,20,31)),null,visual);
      // Outlines and the connector are drawn only when the main spotlight exists, so a step
      // without a target just dims the view around its navigation holes.
      Rect hole=Spotlight;if(hole.IsEmpty) return;
      SolidColorBrush accent=new SolidColorBrush(Color.FromRgb(255,206,111));
      Pen pen=new Pen(accent,2);
      for(int i=0;i<NavigationSpotlights.Count;i++) dc.DrawRoundedRectangle(null,new Pen(accent,1.5),NavigationSpotlights[i],navigationRadii[i],navigationRadii[i]);
      dc.DrawRoundedRectangle(null,pen,Spotlight,spotlightRadius,spotlightRadius);
      // Draw a short callout only when the card is separated from the target.
      Point anchor,tip;
      if(CardBounds.Top>=Spotlight.Bottom)
      {
        // The anchor stays at least 25 pixels inside the card's edges, and the tip is clamped 8
        // pixels inside the spotlight's sides and placed 3 pixels off its edge.
        anchor=new Point(Math.Max(CardBounds.Left+25,Math.Min(CardBounds.Right-25,Spotlight.Left+30)),CardBounds.Top);
        tip=new Point(Math.Max(Spotlight.Left+8,Math.Min(Spotlight.Right-8,anchor.X)),Spotlight.Bottom+3);
      }
      else if(CardBounds.Bottom<=Spotlight.Top)
      {
        anchor=new Point(CardBounds.Left+30,CardBounds.Bottom);
        tip=new Point(Math.Max(Spotlight.Left+8,Math.Min(Spotlight.Right-8,anchor.X)),Spotlight.Top-3);
      }
      else if(CardBounds.Left>=Spotlight.Right)
      {
        anchor=new Point(CardBounds.Left,CardBounds.Top+35);
        tip=new Point(Spotlight.Right+3,Math.Max(Spotlight.Top+8,Math.Min(Spotlight.Bottom-8,anchor.Y)));
      }
      else if(CardBounds.Right<=Spotlight.Left)
      {
        anchor=new Point(CardBounds.Right,CardBounds.Top+35);
        tip=new Point(Spotlight.Left-3,Math.Max(Spotlight.Top+8,Math.Min(Spotlight.Bottom-8,anchor.Y)));
      }
      else return;
      dc.DrawLine(pen,anchor,tip);
      // Direction runs from the tip back toward the card. The arrowhead is skipped when the line
      // is shorter than 5 pixels, which also avoids normalising a zero vector.
      Vector direction=anchor-tip;if(direction.Length<5) return;direction.Normalize();
      Vector sideways=new Vector(-direction.Y,direction.X)*4;
      StreamGeometry arrow=new StreamGeometry();
      using(StreamGeometryContext ctx=arrow.Open())
      {
        // A filled triangle with its point at the tip, 8 pixels long and 8 pixels wide at its
        // base.
        ctx.BeginFigure(tip,true,true);
        ctx.LineTo(tip+direction*8+sideways,true,false);
        ctx.LineTo(tip+direction*8-sideways,true,false);
      }
      dc.DrawGeometry(accent,null,arrow);
    }

    /// <summary>
    /// Detaches the layout handlers so the overlay stops repositioning, and drops its reference to
    /// the target element.
    /// </summary>
    public void Dispose()
    {
      SizeChanged-=PositionChanged;
      LayoutUpdated-=LayoutChanged;
      target=null;
    }
  }
}
