/*
 * Turns window edges into garland sprites. For each eligible edge it draws a sagging wire as short
 * straight segments, then hangs evenly spaced bulbs whose colour, brightness and art index come
 * from the settings and the time. A sprite is kept only if its rotated bounds touch a visible clip
 * piece and, when screens are given, a screen. An optional Motion swings the bulbs as pendulums
 * pushed by the cursor. Append calls Motion.Begin once per frame before any Angle call, and Motion
 * keeps each window's lamp state between frames.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DesktopFir {
internal static class WindowGarland {
  internal const int MinimumSpacing = 12;
  internal const int MaximumSpacing = 96;
  internal const int SpriteLimit = 8192;

  internal static int Append(List<DesktopSnowWorld.Edge> edges, DesktopSnowWorld.Sprite[] output,
    int count, DesktopSnowSettings settings, double time, Rect[] screens = null,
    Point? cursor = null, Motion motion = null, SnowVisibility visibility = null) {
    if (motion != null) motion.Begin(time, cursor);
    // Sprites fill from count up to this boundary, which never passes the end of output and adds
    // at most SpriteLimit; a count at or past the end gives boundary equal to count.
    int boundary = count + Math.Min(SpriteLimit, Math.Max(0, output.Length - count));
    List<Rect> pieces = new List<Rect>(), removed = new List<Rect>();
    foreach (DesktopSnowWorld.Edge edge in edges) {
      if (count >= boundary) break;
      // Taskbars, suppressed edges and edges narrower than 60 or shorter than 30 get no garland.
      if (edge.Taskbar || edge.GarlandSuppressed || edge.Width < 60d || edge.Height < 30d) continue;
      // The wire stays at least one unit below the top of the screen the edge overlaps most; with
      // screens given but none overlapping, the edge is skipped.
      double y = edge.Y, top = ScreenTop(edge, screens);
      if (!double.IsNaN(top)) y = Math.Max(y, top + 1);
      if (screens != null && double.IsNaN(top)) continue;
      // The inset is 10% of the width, capped at 12: a 300 wide edge gives inset 12 and wire width
      // 276.
      double inset = Math.Min(12d, edge.Width * 0.1), width = edge.Width - inset * 2, x = edge.X + inset;
      // One sag arc per 140 units, rounded up: width 276 gives 2 arcs of 138.
      int lampSpans = Math.Max(1, (int)Math.Ceiling(width / 140d));
      Rect boundsForLamps = new Rect(x - 24d, y - 28d, width + 48d, 64d);
      // Without visibility the whole lamp area counts as one visible piece; pieces is shared
      // across edges, so it is cleared first.
      if (visibility == null) { pieces.Clear(); pieces.Add(boundsForLamps); }
      else visibility.Clip(boundsForLamps, edge.Id, pieces, removed, true);
      if (!IntersectsVisible(boundsForLamps, pieces, screens)) continue;
      int cableSpans = 4, wireSpans = lampSpans * cableSpans;
      int spacing = Math.Max(MinimumSpacing, Math.Min(MaximumSpacing, settings.WindowGarlandSpacing));
      // Spacing is held to 12..96, and the bulb count is width over spacing rounded down, at least
      // 1: 276 at spacing 40 gives 6 bulbs.
      int lampCount = Math.Max(1, (int)Math.Floor(width / spacing));
      double spanWidth = width / lampSpans;
      // Depth is 4.5% of an arc's width, held to 2..6: 138 gives 6.21, so 6.
      double depth = Math.Min(6d, Math.Max(2d, spanWidth * 0.045));
      for (int i = 0; i < wireSpans && count < boundary; i++) {
        double x0 = x + width * i / wireSpans, x1 = x + width * (i + 1) / wireSpans;
        // Sag takes the position in arcs (i / 4), so every 4th segment end sits back on y and each
        // arc's middle drops by depth.
        double y0 = y + Sag(i / (double)cableSpans, depth), y1 = y + Sag((i + 1) / (double)cableSpans, depth);
        double dx = x1 - x0, dy = y1 - y0, length = Math.Sqrt(dx * dx + dy * dy);
        // Each segment is a 1.2 high sprite as long as its chord, centred on the chord's midpoint
        // and rotated to its angle in degrees.
        Add(output, ref count, SnowArt.WindowWire, new Rect((x0 + x1 - length) * 0.5, (y0 + y1) * 0.5 - 0.6, length, 1.2),
          1f, Math.Atan2(dy, dx) * 180d / Math.PI, edge.Id, boundary, pieces, screens);
      }
      int style = Style(settings.WindowGarlandStyle);
      // The cursor only pushes bulbs when it is given and, with visibility, is visible over this
      // window.
      bool active = cursor.HasValue && (visibility == null || visibility.Visible(edge.Id, cursor.Value.X, cursor.Value.Y, true));
      for (int i = 0; i < lampCount && count < boundary; i++) {
        // Bulbs sit at slice centres and use their position in arc widths, so they hang on the
        // same curve as the wire.
        double lx = x + (i + 0.5) * width / lampCount, ly = y + Sag((lx - x) / spanWidth, depth);
        if (!double.IsNaN(top)) ly = Math.Max(ly, top + 7);
        if (!IntersectsVisible(new Rect(lx - 24d, ly - 24d, 48d, 52d), pieces, screens)) continue;
        // Colour setting 0 cycles bulbs through colours 1..5 by index; other values are shifted
        // down by one and held to 0..5.
        int color = settings.WindowGarlandColor == 0 ? (i + 1) % 5 + 1 : Math.Max(0, Math.Min(5, settings.WindowGarlandColor - 1));
        double power = Math.Max(0, Math.Min(1, settings.WindowGarlandBrightness)) *
          GarlandModes.Power(settings.WindowGarlandMode, time, i);
        // In "colors" mode the colour steps forward once per 1/0.7 time units and wraps over 6.
        if (GarlandModes.Resolve(settings.WindowGarlandMode, time) == "colors") color = (color + (int)(time * 0.7)) % 6;
        int luminance = Math.Max(0, Math.Min(15, (int)Math.Round(power * 15)));
        // Power 0..1 maps to 16 levels, and the art table runs by style, then colour, then level:
        // style 1, colour 2, level 15 gives WindowBulb + (WindowColors + 2) * WindowLevels + 15.
        int art = SnowArt.WindowBulb + (style * SnowArt.WindowColors + color) * SnowArt.WindowLevels + luminance;
        double angle = motion == null ? 0 : motion.Angle(edge.Id, i, lampCount, new Point(lx, ly), 8.75, active);
        // The angle is measured from straight down: sine moves sideways and cosine downward. The
        // cord is 5 long, and the bulb centre sits 8.75 along it, the same length Motion uses for
        // the tip.
        double cordX = lx + Math.Sin(angle) * 5, cordY = ly + Math.Cos(angle) * 5;
        Add(output, ref count, SnowArt.WindowWire, new Rect((lx + cordX - 5) * 0.5, (ly + cordY) * 0.5 - 0.55, 5, 1.1),
          1f, Math.Atan2(cordY - ly, cordX - lx) * 180d / Math.PI, edge.Id, boundary, pieces, screens);
        double midX = lx + Math.Sin(angle) * 8.75, midY = ly + Math.Cos(angle) * 8.75;
        // The bulb turns by the negated angle, which matches the cord's direction of 90 degrees
        // minus the angle.
        Add(output, ref count, art, new Rect(midX - 12, midY - 12, 24, 24), 1f,
          -angle * 180d / Math.PI, edge.Id, boundary, pieces, screens);
      }
    }
    return count;
  }

  /// <summary>
  /// Runs a damped pendulum for each bulb, keyed by edge id and bulb index, and drives it from
  /// cursor movement.
  /// </summary>
  internal sealed class Motion {
    private struct Lamp { internal double Angle, Velocity; }
    private sealed class Window { internal double Seen; internal Lamp[] Lamps = new Lamp[0]; }
    private readonly Dictionary<long, Window> windows = new Dictionary<long, Window>();
    private readonly List<long> expired = new List<long>();
    private Point? previous, current;
    private double lastTime, dt, lastPrune;
    internal bool Active { get; private set; }

    internal void Begin(double now, Point? cursor) {
      // The step is held to 0..0.06 so a long pause gives no jolt; the first call gives 0.
      dt = lastTime > 0 ? Math.Max(0, Math.Min(0.06, now - lastTime)) : 0;
      // Active is reset here and set again by any Angle call whose lamp is still moving.
      lastTime = now; previous = current; current = cursor; Active = false;
      // Windows that Angle has not touched for over 15 time units are dropped, and this scan runs
      // at most once per 15.
      if (now - lastPrune <= 15) return;
      expired.Clear();
      foreach (KeyValuePair<long, Window> pair in windows)
        if (now - pair.Value.Seen > 15) expired.Add(pair.Key);
      foreach (long id in expired) windows.Remove(id);
      lastPrune = now;
    }

    internal double Angle(long id, int index, int count, Point pivot, double length, bool cursorVisible) {
      Window state;
      if (!windows.TryGetValue(id, out state)) windows.Add(id, state = new Window());
      state.Seen = lastTime;
      // When the bulb count changes, the array is resized and the states of the leading bulbs are
      // kept.
      if (state.Lamps.Length != count) { Lamp[] next = new Lamp[count]; Array.Copy(state.Lamps, next, Math.Min(count, state.Lamps.Length)); state.Lamps = next; }
      Lamp lamp = state.Lamps[index];
      if (previous.HasValue && current.HasValue && cursorVisible) {
        Vector delta = current.Value - previous.Value;
        if (delta.LengthSquared > 0.25) {
          Point tip = new Point(pivot.X + Math.Sin(lamp.Angle) * length, pivot.Y + Math.Cos(lamp.Angle) * length);
          // A cursor move longer than 0.5 whose path passes within 13 of the bulb tip kicks the
          // bulb along its swing direction.
          if (DistanceSquared(tip, previous.Value, current.Value) < 169) {
            double pull = (delta.X * Math.Cos(lamp.Angle) - delta.Y * Math.Sin(lamp.Angle)) * 0.24;
            // Mostly vertical moves give little swing-direction pull, so they get an alternating
            // kick of up to 3 instead: delta.Y 40 gives 2.
            if (Math.Abs(pull) < 0.2 && Math.Abs(delta.Y) > 1) pull = (index % 2 == 0 ? -1 : 1) * Math.Min(3, Math.Abs(delta.Y) * 0.05);
            lamp.Velocity = Math.Max(-30, Math.Min(30, lamp.Velocity + pull));
          }
        }
      }
      // A resting bulb with no visible cursor within 16 of its rest tip returns 0 without being
      // simulated.
      if (lamp.Angle == 0 && lamp.Velocity == 0 && (!current.HasValue || !cursorVisible ||
        (new Point(pivot.X, pivot.Y + length) - current.Value).LengthSquared >= 256)) return 0;
      // Substeps are at most 0.01 long: dt 0.035 gives 4 steps of 0.00875.
      int steps = Math.Max(1, (int)Math.Ceiling(dt / 0.01));
      double step = dt / steps;
      for (int i = 0; i < steps; i++) {
        double sine = Math.Sin(lamp.Angle), cosine = Math.Cos(lamp.Angle), drive = 0;
        if (current.HasValue && cursorVisible) {
          Point tip = new Point(pivot.X + sine * length, pivot.Y + cosine * length);
          Vector away = tip - current.Value;
          double distance = away.Length;
          if (distance < 16) {
            // side is the swing-direction part of the push; a cursor on the tip or straight in
            // line gets a small alternating push so the bulb still swings.
            double side = distance > 0.001 ? (away.X * cosine - away.Y * sine) / distance : (index % 2 == 0 ? -1 : 1);
            if (Math.Abs(side) < 0.08) side = index % 2 == 0 ? -0.08 : 0.08;
            // The push grows linearly from 0 at distance 16 to 180 at the tip.
            drive = 180 * (1 - distance / 16) * side;
          }
        }
        lamp.Velocity += (-32 * sine - 1.8 * lamp.Velocity + drive) * step;
        lamp.Angle += lamp.Velocity * step;
      }
      if (Math.Abs(lamp.Angle) > Math.PI * 100) lamp.Angle %= Math.PI * 2;
      // A bulb near straight down (within 0.002) and slower than 0.015 snaps to zero, so the early
      // return can skip it next frame.
      if (Math.Abs(Math.Atan2(Math.Sin(lamp.Angle), Math.Cos(lamp.Angle))) < 0.002 && Math.Abs(lamp.Velocity) < 0.015) {
        lamp.Angle = 0; lamp.Velocity = 0;
      }
      if (lamp.Angle != 0 || lamp.Velocity != 0) Active = true;
      state.Lamps[index] = lamp;
      return lamp.Angle;
    }

    /// <summary>
    /// Returns the squared distance from p to segment ab; a near-zero segment falls back to the
    /// distance to a.
    /// </summary>
    private static double DistanceSquared(Point p, Point a, Point b) {
      Vector ab = b - a; double lengthSquared = ab.LengthSquared;
      if (lengthSquared <= 0.0001) { Vector beside = p - a; return beside.LengthSquared; }
      double along = Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / lengthSquared));
      return (p - (a + ab * along)).LengthSquared;
    }
  }

  private static int Style(string name) { return name == "lights" ? 1 : name == "retro" ? 2 : 0; }
  /// <summary>
  /// A parabolic dip that repeats every unit of position, 0 at whole values and depth at halves:
  /// Sag(1.25, 6) = 4.5.
  /// </summary>
  private static double Sag(double position, double depth) {
    double span = position - Math.Floor(position);
    return depth * 4 * span * (1 - span);
  }

  /// <summary>
  /// Returns the top of the screen with the largest overlap; NaN when screens is null or none
  /// overlaps, and ties keep the first screen.
  /// </summary>
  private static double ScreenTop(DesktopSnowWorld.Edge edge, Rect[] screens) {
    if (screens == null) return double.NaN;
    double best = double.NaN, bestArea = 0; Rect edgeRect = new Rect(edge.X, edge.Y, edge.Width, edge.Height);
    foreach (Rect screen in screens) {
      Rect hit = Rect.Intersect(edgeRect, screen);
      double area = hit.IsEmpty ? 0 : hit.Width * hit.Height;
      if (area > bestArea) { bestArea = area; best = screen.Top; }
    }
    return best;
  }
  /// <summary>
  /// True if bounds shares positive area with a piece and, when screens are given, that shared part
  /// also meets a screen; an empty piece list gives false.
  /// </summary>
  private static bool IntersectsVisible(Rect bounds, List<Rect> pieces, Rect[] screens) {
    foreach (Rect piece in pieces) {
      Rect clipped = Rect.Intersect(bounds, piece);
      if (clipped.IsEmpty || clipped.Width <= 0 || clipped.Height <= 0) continue;
      if (screens == null) return true;
      foreach (Rect screen in screens) {
        Rect hit = Rect.Intersect(clipped, screen);
        if (!hit.IsEmpty && hit.Width > 0 && hit.Height > 0) return true;
      }
    }
    return false;
  }
  /// <summary>
  /// Clips using the box around bounds rotated about its centre, but stores the unrotated bounds
  /// with the angle and uses the edge id as the layer.
  /// </summary>
  private static void Add(DesktopSnowWorld.Sprite[] output, ref int n, int art, Rect bounds, float alpha, double angle, long layer, int limit, List<Rect> pieces, Rect[] screens) {
    if (n >= limit) return;
    Rect swept = bounds;
    if (angle != 0) {
      double radians = angle * Math.PI / 180, cosine = Math.Abs(Math.Cos(radians)), sine = Math.Abs(Math.Sin(radians));
      double width = bounds.Width * cosine + bounds.Height * sine, height = bounds.Width * sine + bounds.Height * cosine;
      swept = new Rect(bounds.X + (bounds.Width - width) * 0.5, bounds.Y + (bounds.Height - height) * 0.5, width, height);
    }
    if (!IntersectsVisible(swept, pieces, screens)) return;
    output[n++] = new DesktopSnowWorld.Sprite { Art = art, Bounds = bounds, Alpha = alpha, Angle = angle, Layer = layer, Garland = true };
  }
}
}
