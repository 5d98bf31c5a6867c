/*
 * Holds the state of a WPF window as fields, declares the Win32 functions it calls under local
 * alias names, and clears the tree's snow with a short sideways shake. ClearTreeSnow first hands
 * the clearing to the snow object, then animates the crown element's horizontal offset, reusing
 * the element's existing translate transform when there is one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using AppFonts = System.Windows.Media.Fonts;

namespace DesktopFir {
    internal sealed partial class FirWindow : Window {
        /// <summary>
        /// A fixed custom data-format name; as a const, its value is copied at compile time into
        /// every place that reads it.
        /// </summary>
        private const string DropFormat = "DesktopFir.Ornament";
        /// <summary>
        /// Readonly fields can only be assigned in a constructor or initializer, so these
        /// references stay fixed for the window's lifetime, even if the objects they point to
        /// change internally.
        /// </summary>
        private readonly GarlandLighting lampLight;
        private string lastTreeDirection;
        private OrnamentStyle lastTreeStyle;
        private readonly BitmapSource treeSource;
        private readonly FirLayers foliage;
        private readonly BranchTips tips;
        private readonly FirSnow snow;
        private readonly Scene scene;
        private readonly string statePath;
        private readonly BranchMotion branches;
        private Drawing.Icon trayIcon;
        private Point? previousHoverPoint;
        private bool animationActive;
        private object styleTarget;
        private bool pickingObject, batchingTreePose, treePosePending, decorationPoseChanged;
        private Action pendingStyleUndo;
        /// <summary>
        /// Nullable, so a missing value can be told apart from a stored 0.
        /// </summary>
        private double? oldAmount, oldDarkness;
        private FallingSnowWindow snowWindow;
        private bool shakingTree, treeDragCandidate;
        private StrandArt preview;
        private FrameworkElement dropPreview;
        private Point firstEnd, hoverEnd;
        private string previewId;
        private double treeHeight;
        private Thickness extension;
        private bool fittingFrame, baseDrag;
        private Vector baseStart;
        private bool lightingBusy, lightingPending;
        private string lastPhotoDirection;
        private double lastPhotoShadows;
        private string activeChain;
        private int heldEnd;
        private List<SpanStart> gestureItems;
        private Rect gestureBounds;
        private readonly double imageAspect;
        private bool editing, quitting, pressed, dragged, dirty;
        private int pointerSamples;
        private Point downScreen, windowStart;
        private Matrix dragPixelsToDip;
        private bool treeDragOnly, pollGesture, shiftGesture, pickThrough;
        private Decoration rightDownToy, held, clicked, lastDepthChoice;
        private Point lastDepthPoint;
        private DateTime lastDepthTime;
        private bool rightPressed;
        private bool initialLightingReady;
        private bool initialAppearanceShown;
        private bool initialSnowRestored;
        private bool waitForInitialCover;
        private bool editorOpenedThisRun;
        private DesktopSnowOverlay desktopSnow;
        private DesktopSnowSettings desktopSnowSettings;
        private string desktopSnowPath;
        private Point transportWindowPixels, transportPointerPixels;
        private bool hasTransportAnchor;
        private bool displayMetricsPending;
        private OrnamentStyle? pendingBaseLook;
        private bool pendingRibbonLook;
        private System.Windows.Media.Color? originalRibbonLook;
        private MarketAccountWindow embeddedProfile;
        private bool inboxBusy, inboxRefreshPending;
        private TreeLibrary library;
        private bool rebuildingSavedTree;
        private MarketAccountClient marketAccount;
        private MarketNetworkClient marketNetwork;
        private bool networkMarketBusy;
        private int marketSessionGeneration;
        private NetworkMarketFilter pendingNetworkFilter;
        private string currentSavedTree;
        private TreeLibrary.Entry currentImportedTree;
        private Rendano.Licensing.LicenseRuntime licensing;
        private bool licenseDialogOpen, licenseSuspended;
        private DispatcherTimer licenseTimer;
        private MarketTreeWindow marketInspection;
        private bool marketLicenseLinkBusy;
        private string linkedMarketAccount;
        private Rendano.Licensing.ClientService linkedLicenseService;
        /// <summary>
        /// Reflection method handles, taken out in the same order they were queued.
        /// </summary>
        private Queue<System.Reflection.MethodInfo> motionPreparation;
        private bool motionPreparationPending, motionPreparationHardware;
        private int motionPreparationGeneration;
        private DesktopSnowWindows treeEffectWindows;
        private bool treeOccluded, occludedLightTimer, occludedBaseTimer;
        private double treeOccludedSince;
        private DispatcherTimer treeOcclusionWatchdog, treeOcclusionEvent;
        private int treeOcclusionEventPending;
        private double nextEffectOcclusion, nextEffectOcclusionRead;
        private Dictionary<string, DisplayRefreshInfo> monitorRates;
        private DisplayRefreshInfo currentTreeRefresh;
        private bool constrainedTreeBudget;
        private bool automaticBranchFallback, automaticConfigured;
        private int automaticStage;
        private string automaticRenderer;
        private DispatcherTimer automaticHealthTimer;
        private DispatcherTimer treeRenderWake;
        private double lastTreeCallback, lastTreeWakeRequest, treeWakeRate;
        private bool fastTreeClock;
        private DispatcherTimer treeReleaseTimer, treeRestoreReveal;
        private bool waitingTreeRestore;
        private ShareCardWindow shareCard;
        private bool shareCaptureBusy, preparingSavedCard;
        private MarketThumbnailLoader networkThumbnailLoader;
        /// <summary>
        /// Cancelling this source signals every token taken from it.
        /// </summary>
        private System.Threading.CancellationTokenSource networkThumbnailCancel;
        private UpdateClient updater;
        private UpdateClient.Release availableUpdate, availableRollback;
        private int rollbackChecking;
        private Forms.ToolStripMenuItem updateItem;
        private UpdateNotification updateNotification;
        private Version lastNotifiedUpdate;
        private bool updateOfferOpen;
        private int updateBusy;
        private bool onboardingQueued;
        private DispatcherTimer onboardingWait;
        private LocalPerformanceReport performanceReport;

        /// <summary>
        /// Each import below keeps the standard Win32 function named in EntryPoint under a local
        /// alias. A bool return without MarshalAs is marshalled as a 4-byte Win32 BOOL, which
        /// matches these functions. GetWindowRect gives the window's bounds in screen coordinates.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetTransportRect(IntPtr hwnd, out TransportRect bounds);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetTransportCursor(out TransportPoint pointer);
        /// <summary>
        /// Converts a logical point for the window's monitor into physical pixels, writing the
        /// result back through the ref parameter.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LogicalToPhysicalPointForPerMonitorDPI")]
        private static extern bool LogicalToPhysicalPointForPerMonitorDPI(IntPtr hwnd, ref TransportPoint point);
        /// <summary>
        /// SetWindowPos; the flags choose whether size, position or z-order are ignored, so one
        /// call can move a window without resizing it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool MoveTransportWindow(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);
        /// <summary>
        /// SetThreadDpiAwarenessContext returns the thread's previous context, and passing that
        /// value back later restores the earlier awareness.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
        private static extern IntPtr RestoreTransportDpi(IntPtr context);
        [DllImport("user32.dll", EntryPoint = "GetWindowDpiAwarenessContext")]
        private static extern IntPtr GetTransportDpi(IntPtr hwnd);
        /// <summary>
        /// Returns the DPI_AWARENESS value as a plain int, for example 2 for per-monitor awareness.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAwarenessFromDpiAwarenessContext")]
        private static extern int GetTransportAwareness(IntPtr context);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetTransportWindowDpi(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "MonitorFromRect")]
        private static extern IntPtr TransportMonitor(ref TransportRect bounds, uint flags);
        /// <summary>
        /// GetMonitorInfoW needs the structure's size field set before the call, otherwise the call
        /// fails.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
        private static extern bool GetTransportMonitorInfo(IntPtr monitor, ref TransportMonitorInfo info);
        /// <summary>
        /// Returns an HRESULT rather than a bool, with 0 meaning success; type 0 asks for the
        /// effective DPI.
        /// </summary>
        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int GetTransportMonitorDpi(IntPtr monitor, int type, out uint x, out uint y);
        /// <summary>
        /// GetWindow returns the window that stands in the given relation to the one passed in, for
        /// example the next window above it in z-order.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr TreeWindowAbove(IntPtr window, uint command);
        /// <summary>
        /// timeBeginPeriod raises the system timer resolution, and each call must be matched by
        /// timeEndPeriod with the same period.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern uint timeEndPeriod(uint period);

        private void ClearTreeSnow() {
            snow.ClearWithShake();
            // A transform of any other type is replaced, which discards whatever that transform
            // did to the crown.
            TranslateTransform shake = crown.RenderTransform as TranslateTransform;
            if (shake == null) { shake = new TranslateTransform(); crown.RenderTransform = shake; }
            // FillBehavior.Stop returns X to its base value once the 360 ms run ends, so the crown
            // ends up where it started.
            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames {
                Duration = TimeSpan.FromMilliseconds(360), FillBehavior = FillBehavior.Stop
            };
            // Offsets are in device-independent units, swinging right and left with shrinking size
            // and ending at 0.
            double[] offsets = { 0, 3, -3, 2, -1, 0 };
            // Frames are spread evenly: 360.0 * i / 5 puts the six offsets at 0, 72, 144, 216, 288
            // and 360 ms, and the double literal keeps the division from truncating.
            for (int i = 0; i < offsets.Length; i++)
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(offsets[i],
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360.0 * i / (offsets.Length - 1)))));
            // BeginAnimation replaces any animation already running on X, so calling this again
            // restarts the shake instead of stacking a second one.
            shake.BeginAnimation(TranslateTransform.XProperty, animation);
        }
    }
}
