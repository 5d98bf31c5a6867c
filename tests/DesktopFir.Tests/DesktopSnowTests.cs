using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Xunit;
using Edge = DesktopFir.DesktopSnowWorld.Edge;

namespace DesktopFir.Tests {
public class DesktopSnowTests {
    /// <summary>
    /// One screen whose working area stops 48 px above the bottom, the exact height of a taskbar
    /// edge built by Window.
    /// </summary>
    static readonly DesktopScreen[] Screens = { new DesktopScreen { DeviceName = "\\\\.\\DISPLAY1", Bounds = new System.Drawing.Rectangle(0, 0, 1920, 1080), WorkingArea = new System.Drawing.Rectangle(0, 0, 1920, 1032) } };

    static Edge Window(long id, double x, double y, double width, int order, bool taskbar = false) {
        // One Exposed and Sky flag per 8 px column plus one, so a 600 px window gets 76 flags, all
        // true.
        int count = (int)(width / 8) + 1;
        return new Edge { Id = id, X = x, Y = y, Width = width, Height = taskbar ? 48 : 400, Order = order, Taskbar = taskbar,
            Exposed = Enumerable.Repeat(true, count).ToArray(), Sky = Enumerable.Repeat(true, count).ToArray(),
            TaskbarBounds = taskbar ? new Rect(x, y, width, 48) : Rect.Empty };
    }
    [Fact]
    public void WindowGarlandLaysLampsAlongTheTopEdge() {
        var sprites = new DesktopSnowWorld.Sprite[4096];
        var edges = new List<Edge> { Window(1, 400, 300, 600, 0) };
        int count = WindowGarland.Append(edges, sprites, 0, new DesktopSnowSettings { WindowGarlands = true }, 1, new[] { new Rect(0, 0, 1920, 1080) });
        var lamps = sprites.Take(count).Where(s => s.Art != 336).ToList();
        // Integer division: a 600 px window is expected to carry 18 lamps.
        Assert.Equal(600 / 32, lamps.Count);
        // Lamps must stay within 10 px of the window's sides, and Y + 12 within 20 px of the top
        // edge at 300.
        Assert.All(lamps, lamp => Assert.True(lamp.Garland && lamp.Bounds.Left >= 390 && lamp.Bounds.Right <= 1010 && System.Math.Abs(lamp.Bounds.Y + 12 - 300) < 20));
    }

    [Fact]
    public void OcclusionTellsCoveredScreenFromPartlyCoveredOne() {
        var partly = new List<Edge> { Window(1, 0, 0, 1920, 0), Window(2, 0, 1032, 1920, 1, true) };
        // The window fills the working area and the taskbar fills the last 48 rows, yet this is
        // expected to yield no occlusion rects.
        partly[0].Height = 1032;
        Assert.Empty(DesktopSnowWindows.EffectOcclusionFromEdges(partly, Screens));
        Assert.False(DesktopSnowWindows.AllScreensOccluded(new[] { new Rect(0, 0, 1920, 1032) }, Screens));
        var full = new List<Edge> { Window(1, 0, 0, 1920, 0) };
        full[0].Height = 1080;
        Rect[] occlusion = DesktopSnowWindows.EffectOcclusionFromEdges(full, Screens);
        Assert.True(DesktopSnowWindows.AllScreensOccluded(occlusion, Screens));
        Assert.Empty(DesktopSnowWindows.GarlandOcclusionFromEdges(full, Screens, true));
    }

    [Fact]
    public void SnowmanNoseForeshortensAlikeToEitherSide() {
        var frame = new LiveSnowmanFrame(1);
        var head = new DesktopSnowWorld.Ball { X = 500, Y = 500, R = 20 };
        double Nose(double dx, double dy) {
            // The frame is shared, so each Nose call keeps stepping from the motion left by the
            // call before.
            for (int i = 0; i < 60; i++) frame.Motion.Step(dx, dy, 0.1, true);
            frame.Project(head);
            return frame.NoseScaleX;
        }
        Assert.Equal(1, Nose(0, -300), 3);
        double left = Nose(-300, 0), right = Nose(300, 0);
        Assert.InRange(left, 0.1, 0.9);
        // Symmetry is checked to 3 decimals.
        Assert.Equal(right, left, 3);
    }
}
}
