using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Edge = DesktopFir.DesktopSnowWorld.Edge;

namespace DesktopFir {
    /// <summary>
    /// The top-level windows in z-order as snow edges, read on the thread that made it (its DPI
    /// context decides the units), and window events that mark the list dirty and wake the owner.
    /// The program's own popups, the tree window and the program's menus are left out.
    /// </summary>
    internal sealed class DesktopSnowWindows : IDisposable {
        enum Kind { Skip, Window, Tool, Taskbar, Popup, PassivePopup }
        const double SampleSpacing = 8, CapReach = 160;
        readonly Action wake;
        readonly EventProc callback;
        readonly List<IntPtr> hooks = new List<IntPtr>();
        readonly int process = Process.GetCurrentProcess().Id;
        readonly Dictionary<long, Kind> kinds = new Dictionary<long, Kind>();
        volatile bool dirty = true;
        long movingWindow, lastHash;
        double lastMove = double.NegativeInfinity;

        internal bool Dirty { get { return dirty; } set { dirty = value; } }
        /// <summary>A window is in its move or size loop.</summary>
        internal bool WindowMoving { get { return Interlocked.Read(ref movingWindow) != 0; } }
        /// <summary>A window is being moved, or moved within the last quarter second.</summary>
        internal bool Moving { get { return WindowMoving || SnowFlight.Now - lastMove < .25; } }
        internal long MovingWindowId { get { return Interlocked.Read(ref movingWindow); } }
        internal long GeometryBuildCount { get; private set; }
        internal HashSet<long> LivingWindows { get; private set; }
        internal HashSet<long> MinimizedWindows { get; private set; }
        internal Rect[] SystemPopupOcclusion { get; private set; }
        internal Rect[] SystemPopupInputOcclusion { get; private set; }
        internal Rect[] SystemPopupFallbackOcclusion { get; private set; }
        internal IntPtr TaskbarAnchor { get; private set; }
        internal IntPtr NaturalPopupAnchor { get; private set; }

        internal DesktopSnowWindows(Action wake) {
            this.wake = wake;
            LivingWindows = new HashSet<long>(); MinimizedWindows = new HashSet<long>();
            SystemPopupOcclusion = SystemPopupInputOcclusion = SystemPopupFallbackOcclusion = new Rect[0];
            callback = Changed;
            // Foreground, menus, move/size and minimize; destroy, show, hide and reorder; location;
            // cloak. Out of context, without this thread's own windows (the snow surfaces).
            foreach (uint[] range in new[] { new uint[] { 0x0003, 0x0017 }, new uint[] { 0x8001, 0x8004 }, new uint[] { 0x800B, 0x800B }, new uint[] { 0x8017, 0x8018 } }) {
                IntPtr hook = SetWinEventHook(range[0], range[1], IntPtr.Zero, callback, 0, 0, 0x0001);
                if (hook != IntPtr.Zero) hooks.Add(hook);
            }
        }
        public void Dispose() {
            foreach (IntPtr hook in hooks) UnhookWinEvent(hook);
            hooks.Clear();
        }

        void Changed(IntPtr hook, uint type, IntPtr hwnd, int objectId, int child, uint thread, uint time) {
            // System events kept: foreground 3, menu popup 6/7, move/size 10/11, minimize 22/23.
            if (type < 0x8000 && (0x00C00CC8u & 1u << (int)type) == 0) return;
            if (type >= 0x8000 && (objectId != 0 || child != 0 || hwnd == IntPtr.Zero || type != 0x8001 && GetAncestor(hwnd, 2) != hwnd)) return;
            if (type == 0x000A) Interlocked.Exchange(ref movingWindow, hwnd.ToInt64());
            else if (type == 0x000B) Interlocked.Exchange(ref movingWindow, 0);
            else if (type == 0x800B) lastMove = SnowFlight.Now;
            dirty = true;
            if (wake != null) wake();
        }

        /// <summary>
        /// Reads the windows front to back. A full read also classifies every window afresh;
        /// otherwise the class of a known handle is reused.
        /// </summary>
        internal List<Edge> Read(DesktopScreen[] screens, bool full) {
            dirty = false;
            if (full) kinds.Clear();
            long moving = MovingWindowId;
            if (moving != 0 && !IsWindow(new IntPtr(moving))) Interlocked.CompareExchange(ref movingWindow, 0, moving);
            List<Edge> edges = new List<Edge>();
            HashSet<long> living = new HashSet<long>(), minimized = new HashSet<long>();
            List<Rect> popups = new List<Rect>(), input = new List<Rect>();
            IntPtr anchor = IntPtr.Zero;
            long hash = 17;
            int guard = 0;
            for (IntPtr window = GetWindow(GetDesktopWindow(), 5); window != IntPtr.Zero && guard++ < 4096; window = GetWindow(window, 2)) {
                long id = window.ToInt64();
                living.Add(id);
                if (!Desktop.IsWindowVisible(window)) continue;
                if (Desktop.IsIconic(window)) { minimized.Add(id); continue; }
                Kind kind = KindOf(window);
                Rect rect;
                if (kind == Kind.Skip || Cloaked(window) || !Bounds(window, out rect)) continue;
                DesktopScreen screen = ScreenOf(rect, screens);
                bool fullscreen = screen != null && Covers(rect, Area(screen.Bounds));
                // A captionless topmost window that fills a monitor is a full-screen app, not a popup.
                if ((kind == Kind.Popup || kind == Kind.PassivePopup) && !fullscreen) {
                    popups.Add(rect);
                    if (kind == Kind.Popup) input.Add(rect);
                    anchor = window;
                    hash = hash * 31 + rect.GetHashCode();
                    continue;
                }
                bool taskbar = kind == Kind.Taskbar, zoomed = IsZoomed(window);
                bool carrier = kind == Kind.Window && rect.Width >= 48 && rect.Height >= 32;
                Edge edge = new Edge {
                    Id = id, X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height, Order = edges.Count,
                    Taskbar = taskbar, Screen = screen == null ? null : screen.DeviceName,
                    // Snow needs room above a window; garlands hang below the screen top anyway.
                    Suppressed = !taskbar && (!carrier || zoomed || fullscreen || screen == null || rect.Top <= screen.Bounds.Top),
                    GarlandSuppressed = !taskbar && !carrier,
                    Corner = taskbar ? 0 : CornerOf(window, zoomed),
                };
                if (taskbar) edge.TaskbarBounds = rect;
                edges.Add(edge);
                hash = (hash * 31 + id) * 31 + rect.GetHashCode() + (edge.Suppressed ? 1 : 0);
            }
            foreach (Edge edge in edges) Sample(edge, edges, screens);
            if (hash != lastHash) { lastHash = hash; GeometryBuildCount++; }
            LivingWindows = living; MinimizedWindows = minimized;
            SystemPopupOcclusion = popups.ToArray(); SystemPopupInputOcclusion = input.ToArray();
            // The anchor is the lowest popup, so a snow surface placed just below it lies under
            // every popup and needs no cut-outs.
            SystemPopupFallbackOcclusion = new Rect[0];
            NaturalPopupAnchor = anchor;
            TaskbarAnchor = FindWindow("Shell_TrayWnd", null);
            return edges;
        }

        /// <summary>
        /// Samples every 8 px along the top edge. A sample is exposed when the spot just above it
        /// lies on a screen and under no window in front (windows in front of a taskbar: all of
        /// them, as SnowVisibility orders them), and open to the sky when no such window stands
        /// over it either. Windows in front near the cap become its occluders.
        /// </summary>
        static void Sample(Edge edge, List<Edge> edges, DesktopScreen[] screens) {
            List<Rect> covers = new List<Rect>(), occluders = new List<Rect>();
            Rect band = new Rect(edge.X, edge.Y - CapReach, edge.Width, CapReach + 2);
            foreach (Edge other in edges) {
                if (other == edge || (edge.Taskbar ? other.Taskbar : !other.Taskbar && other.Order > edge.Order)) continue;
                Rect rect = new Rect(other.X, other.Y, other.Width, other.Height);
                if (rect.Left >= edge.X + edge.Width || rect.Right <= edge.X || rect.Top >= edge.Y) continue;
                covers.Add(rect);
                if (rect.IntersectsWith(band)) occluders.Add(rect);
            }
            int count = Math.Max(2, (int)Math.Ceiling(edge.Width / SampleSpacing) + 1);
            edge.Exposed = new bool[count]; edge.Sky = new bool[count];
            edge.Occluders = occluders.ToArray();
            double y = edge.Y - 1;
            for (int i = 0; i < count; i++) {
                double x = edge.X + Math.Min(edge.Width - .5, i * edge.Width / (count - 1));
                bool shown = false, sky = true;
                if (screens != null) foreach (DesktopScreen screen in screens)
                    if (x >= screen.Bounds.Left && x < screen.Bounds.Right && y >= screen.Bounds.Top && y < screen.Bounds.Bottom) shown = true;
                foreach (Rect cover in covers) {
                    if (x < cover.Left || x >= cover.Right) continue;
                    sky = false;
                    if (y >= cover.Top && y < cover.Bottom) shown = false;
                }
                edge.Exposed[i] = shown; edge.Sky[i] = shown && sky;
            }
        }

        /// <summary>Each screen that one non-taskbar window covers whole (a full-screen app).</summary>
        internal static Rect[] EffectOcclusionFromEdges(List<Edge> edges, DesktopScreen[] screens) {
            List<Rect> result = new List<Rect>();
            if (edges != null && screens != null) foreach (DesktopScreen screen in screens) {
                Rect area = Area(screen.Bounds);
                if (edges.Exists(edge => !edge.Taskbar && Covers(new Rect(edge.X, edge.Y, edge.Width, edge.Height), area))) result.Add(area);
            }
            return result.ToArray();
        }
        /// <summary>Garlands shown in full screen are hidden by nothing; otherwise as the effects.</summary>
        internal static Rect[] GarlandOcclusionFromEdges(List<Edge> edges, DesktopScreen[] screens, bool garlandsInFullscreen) {
            return garlandsInFullscreen ? new Rect[0] : EffectOcclusionFromEdges(edges, screens);
        }
        /// <summary>True when nothing of any screen is left outside the occlusion.</summary>
        internal static bool AllScreensOccluded(Rect[] occlusion, DesktopScreen[] screens) {
            List<Rect> remaining = new List<Rect>(), pieces = new List<Rect>();
            foreach (DesktopScreen screen in screens) {
                Rect area = Area(screen.Bounds);
                remaining.Clear(); remaining.Add(area);
                foreach (Rect cover in occlusion) if (!SnowVisibility.Subtract(area, cover, remaining, pieces)) break;
                if (remaining.Count > 0) return false;
            }
            return true;
        }

        static Rect Area(System.Drawing.Rectangle r) { return new Rect(r.Left, r.Top, r.Width, r.Height); }
        static bool Covers(Rect outer, Rect inner) { return outer.Left <= inner.Left && outer.Top <= inner.Top && outer.Right >= inner.Right && outer.Bottom >= inner.Bottom; }
        static DesktopScreen ScreenOf(Rect rect, DesktopScreen[] screens) {
            DesktopScreen best = null; double most = 0;
            if (screens != null) foreach (DesktopScreen screen in screens) {
                Rect hit = Rect.Intersect(rect, Area(screen.Bounds));
                if (!hit.IsEmpty && hit.Width * hit.Height > most) { most = hit.Width * hit.Height; best = screen; }
            }
            return best;
        }

        Kind KindOf(IntPtr window) {
            Kind kind;
            if (kinds.TryGetValue(window.ToInt64(), out kind)) return kind;
            string name = Desktop.ClassOf(window);
            int style = Desktop.GetExStyle(window, -16), ex = Desktop.GetExStyle(window, -20);
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            bool caption = (style & 0x00C00000) == 0x00C00000, tool = (ex & 0x80) != 0;
            if (name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd") kind = Kind.Taskbar;
            // The desktop itself, click-through overlays (WS_EX_LAYERED | WS_EX_TRANSPARENT), and
            // this program's layered or tool windows: the snow surfaces, the tree, its menus.
            else if (name == "Progman" || name == "WorkerW" || (ex & 0x80020) == 0x80020
                || owner == process && ((ex & 0x80080) != 0 || OwnMenuVisibility.IsMenuWindow(window))) kind = Kind.Skip;
            // Menus, and captionless topmost popup or tool windows (Start, flyouts, tooltips).
            else if (name == "#32768" || (ex & 8) != 0 && !caption && (style < 0 || tool))
                kind = name == "tooltips_class32" || (ex & 0x20) != 0 ? Kind.PassivePopup : Kind.Popup;
            else kind = tool ? Kind.Tool : Kind.Window;
            kinds[window.ToInt64()] = kind;
            return kind;
        }
        /// <summary>The visible frame (DWM extended frame bounds), else the window rectangle.</summary>
        static bool Bounds(IntPtr window, out Rect rect) {
            DesktopScreens.NativeRect r;
            if (FrameBounds(window, 9, out r, Marshal.SizeOf(typeof(DesktopScreens.NativeRect))) != 0 && !Desktop.GetWindowRect(window, out r)) { rect = Rect.Empty; return false; }
            rect = new Rect(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top));
            return rect.Width > 0 && rect.Height > 0;
        }
        /// <summary>Windows on other virtual desktops or suspended apps are cloaked (DWMWA_CLOAKED).</summary>
        internal static bool Cloaked(IntPtr window) {
            int value;
            try { return DwmValue(window, 14, out value, 4) == 0 && value != 0; } catch (DllNotFoundException) { return false; }
        }
        /// <summary>Windows 11 rounds corners by 8 px at 96 DPI (4 for the small style, none when
        /// asked); the attribute exists only there, so elsewhere corners are square.</summary>
        static double CornerOf(IntPtr window, bool zoomed) {
            int preference;
            if (zoomed || DwmValue(window, 33, out preference, 4) != 0) return 0;
            return (preference == 1 ? 0 : preference == 3 ? 4 : 8) * GetDpiForWindow(window) / 96.0;
        }

        delegate void EventProc(IntPtr hook, uint type, IntPtr hwnd, int objectId, int child, uint thread, uint time);
        [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
        static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, EventProc callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")] static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "GetAncestor")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")] static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll", EntryPoint = "GetWindow")] static extern IntPtr GetWindow(IntPtr hwnd, uint command);
        [DllImport("user32.dll", EntryPoint = "IsWindow")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "IsZoomed")] static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string name, string title);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int FrameBounds(IntPtr hwnd, int attribute, out DesktopScreens.NativeRect value, int size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmValue(IntPtr hwnd, int attribute, out int value, int size);
    }
}
