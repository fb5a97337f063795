/*
 * Runs the desktop pet in a transparent, click-through WPF window whose content is a WebView2
 * page, and passes JSON messages between that page, a chat window and a settings window. A 16 ms
 * input-priority timer polls the cursor and mouse buttons. It switches click-through for each hit
 * region, drives pet and chat dragging, and streams cursor-tracking offsets to the page. A 1 s
 * timer sends tick snapshots and counts cloud presence seconds. Placement is worked out in DIP and
 * physical pixels around a paw point and clamped to the work area of the current monitor, with a
 * separate fitting path while the wheel menu is open. Page messages such as "ready", "status",
 * "wheelGeometry" and "winPointerDown" update shared fields that the polling and layout methods
 * read, and closing the window only hides it unless QuitApp has run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FuGuiPet.Models;
using FuGuiPet.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace FuGuiPet.Windows;

public partial class PetWindow : Window
{
    /// <summary>
    /// Persistent storage for window prefs, candidates and page saves; prefs are loaded once here
    /// and written back by SaveOrigin.
    /// </summary>
    private readonly LocalStore _store;
    private readonly EvoLinkChatClient _chatClient;
    private readonly AppUpdater _updater;
    private readonly WindowPrefs _prefs;
    /// <summary>
    /// Fires once a second to call SendTick, which both advances the presence counter and pushes a
    /// snapshot to the page.
    /// </summary>
    private readonly DispatcherTimer _tickTimer;
    private readonly DispatcherTimer _mouseTimer;
    /// <summary>
    /// Repeats the silent, non-manual update check every four hours after OnLoaded starts it.
    /// </summary>
    private readonly DispatcherTimer _updateCheckTimer;
    /// <summary>
    /// Set only by EnforceMandatoryUpdate outside dev mode; while true, ShowPet, OpenDemo, OpenChat
    /// and ShowSettings all land on the settings home tab, and closing settings quits the app.
    /// </summary>
    private bool _updateRequired;
    /// <summary>
    /// Stays IntPtr.Zero until OnSourceInitialized; methods that need pixel geometry check it and
    /// fall back to WPF Left/Top when it is unset.
    /// </summary>
    private IntPtr _hwnd;
    /// <summary>
    /// Only QuitApp sets this; while it is false, OnClosing cancels the close and hides the pet
    /// instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True after the page sends "ready" and false again when the WebView process fails; it gates
    /// tick snapshots, menu viewport reports and cursor tracking.
    /// </summary>
    private bool _ready;
    private bool _petHidden;
    /// <summary>
    /// Mirrors whether _suspensionReasons is non-empty; forces full click-through and pauses
    /// presence counting.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// One pending one-shot timer per page channel name; scheduling the same channel again stops
    /// the earlier timer first.
    /// </summary>
    private readonly Dictionary<string, DispatcherTimer> _jobs = new();
    /// <summary>
    /// Holds "power" and "session" separately, so resuming from one cause does not lift a
    /// suspension still held by the other.
    /// </summary>
    private readonly HashSet<string> _suspensionReasons = new();
    private readonly DragDirectionTracker _dragDirection = new();
    private bool _bubbleVisible;
    /// <summary>
    /// Bubble rectangle in window-local DIP as reported by the page; null makes BubbleHitRect fall
    /// back to a default region.
    /// </summary>
    private Rect? _bubbleRect;
    /// <summary>
    /// Paw point captured when the wheel opens; it anchors all layout while open and restores the
    /// paw when the wheel closes.
    /// </summary>
    private Point? _wheelHome;
    /// <summary>
    /// Session number from the page's "wheelVisibility"; "wheelGeometry" messages carrying any
    /// other session are dropped.
    /// </summary>
    private int? _wheelSession;
    /// <summary>
    /// Wheel footprint in window-local DIP from "wheelGeometry"; FitWheel does nothing until it has
    /// arrived.
    /// </summary>
    private Rect? _wheelExtent;
    /// <summary>
    /// Subject rectangle reported with the wheel geometry; it takes priority over every other
    /// subject rectangle while set.
    /// </summary>
    private Rect? _wheelSubject;
    /// <summary>
    /// Clickable wheel regions, each inflated by 6 DIP and clipped to the window; the cursor being
    /// inside any of them turns click-through off.
    /// </summary>
    private List<Rect> _wheelHitRects = new();
    /// <summary>
    /// Set by the first accepted geometry of a wheel session; it gates outside-click detection and
    /// the single "wheelPositioned" reply.
    /// </summary>
    private bool _wheelPositionReady;
    /// <summary>
    /// Last viewport sent to the page, kept so an unchanged viewport is not sent again.
    /// </summary>
    private Rect? _lastMenuViewport;
    /// <summary>
    /// Body rectangle measured by the page, valid only at _liveSubjectScale; ResizePanel drops it
    /// when the scale has since changed.
    /// </summary>
    private Rect? _liveSubjectRect;
    private double _liveSubjectScale = 1;
    /// <summary>
    /// Default hit rectangle for the cat; ResizePanel recomputes it from the active footprint at
    /// the current scale.
    /// </summary>
    private Rect _catRect = new(98, 194, 144, 156);
    /// <summary>
    /// Pet scale; the "resizePet" handler only accepts values from 0.75 to 1.5.
    /// </summary>
    private double _scale = 1;
    /// <summary>
    /// While true, width, bottom padding and footprint come from the page's "runPresentation"
    /// values instead of the defaults.
    /// </summary>
    private bool _runPresentation;
    private double _presentationWidth = 288;
    private double _presentationBottom;
    /// <summary>
    /// Footprint used during a presentation; kept after the presentation ends but ignored while
    /// _runPresentation is false.
    /// </summary>
    private CanvasFootprint _presentationFootprint = new(288, -24, 0, 0);
    /// <summary>
    /// Set by "winPointerDown" when the press lands on the pet; polling then follows the cursor
    /// until the button is released.
    /// </summary>
    private bool _isDraggingPointer;
    /// <summary>
    /// Becomes true once the cursor has moved at least 5 DIP from the press point; before that a
    /// release counts as a click.
    /// </summary>
    private bool _pointerDragged;
    /// <summary>
    /// Consecutive polls that found the left button up; a drag ends after two of them.
    /// </summary>
    private int _pointerReleaseTicks;
    /// <summary>
    /// Cursor in physical pixels at the press, used for the 5 DIP threshold.
    /// </summary>
    private NativeMethods.POINT _dragStartCursorPx;
    /// <summary>
    /// Cursor in physical pixels at the previous poll, used for the per-step horizontal delta fed
    /// to the direction tracker.
    /// </summary>
    private NativeMethods.POINT _dragLastCursorPx;
    /// <summary>
    /// Cursor position inside the window at the press, in DIP, so the grabbed point stays under the
    /// cursor while dragging.
    /// </summary>
    private Point _dragGrabOffsetDip;
    private bool _isDraggingChat;
    private int _chatDragReleaseTicks;
    private NativeMethods.POINT _chatDragStartCursorPx;
    /// <summary>
    /// Pet window origin in physical pixels when the chat drag began; the pet moves by the cursor
    /// delta from this origin.
    /// </summary>
    private NativeMethods.POINT _chatDragStartPetOriginPx;
    /// <summary>
    /// Button states from the previous poll, so an outside click is detected only on the up-to-down
    /// edge rather than while held.
    /// </summary>
    private bool _prevOutsideLeftDown;
    private bool _prevOutsideRightDown;
    /// <summary>
    /// Cycles 0 to 7, so every eighth 16 ms poll (about every 128 ms) also refreshes the menu
    /// viewport.
    /// </summary>
    private int _mouseTickCounter;
    /// <summary>
    /// The wheel counts as open exactly while _wheelHome holds the captured paw point.
    /// </summary>
    private bool WheelOpen => _wheelHome != null;
    /// <summary>
    /// Whether the page was last told that cursor tracking is active; used to send the inactive
    /// message once.
    /// </summary>
    private bool _cursorTrackActive;
    /// <summary>
    /// Head offset last sent with cursorTrack, used to skip messages when the cursor has moved less
    /// than 0.5 DIP.
    /// </summary>
    private Point? _lastCursorTrackOffset;
    /// <summary>
    /// Either environment variable set to exactly "1" turns dev mode on; it is read once per
    /// process.
    /// </summary>
    private static readonly bool DevModeEnabled = Environment.GetEnvironmentVariable("FU_GUI_DEV_MODE") == "1" || Environment.GetEnvironmentVariable("FU_GUI_DEV_CHAT_SETTINGS") == "1";
    /// <summary>
    /// Last "status" payload from the page, with values cloned so they outlive the parsed message
    /// document.
    /// </summary>
    private Dictionary<string, JsonElement> _latestStatus = new();
    private ChatWindow? _chatWindow;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Tab to select once a settings window that is not yet ready sends "settingsReady".
    /// </summary>
    private string? _pendingSettingsTab;
    /// <summary>
    /// Incremented per connection test; a result whose number no longer matches the field is
    /// dropped as stale.
    /// </summary>
    private int _settingsTestGeneration;
    /// <summary>
    /// Seconds the pet has been visible today with a cloud session; _lastReportedPresenceSeconds is
    /// the amount last sent to the cloud.
    /// </summary>
    private int _presenceSecondsToday;
    private int _lastReportedPresenceSeconds;
    /// <summary>
    /// Side the chat bubble's tail points to, "right" or "left"; "right" places the chat window to
    /// the left of the paw.
    /// </summary>
    private string _chatTailSide = "right";
    /// <summary>
    /// Local date of the presence count; while it is empty FlushCloudPresence reports nothing.
    /// </summary>
    private string _presenceDay = string.Empty;

    /// <summary>
    /// Builds the window, its updater and its three timers; the timers start only in OnLoaded,
    /// after the WebView is up.
    /// </summary>
    public PetWindow(LocalStore store, EvoLinkChatClient chatClient)
    {
        InitializeComponent();
        _store = store;
        _chatClient = chatClient;
        _prefs = _store.LoadWindowPrefs();

        // Updater callbacks are posted to the dispatcher so their UI work runs on the window's
        // thread, whichever thread raises them.
        _updater = new AppUpdater(
            DevModeEnabled,
            onStateChange: payload => Dispatcher.BeginInvoke(new Action(() =>
            {
                _settingsWindow?.Send(new Dictionary<string, object?>
                {
                    ["type"] = "updateState",
                    ["payload"] = payload,
                });
            })),
            onMandatoryRequired: () => Dispatcher.BeginInvoke(new Action(EnforceMandatoryUpdate)),
            onRequestTerminate: () => Dispatcher.BeginInvoke(new Action(QuitApp))
        );

        // 创建定时器
        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tickTimer.Tick += (_, _) => SendTick();
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        _updateCheckTimer.Tick += (_, _) => _ = CheckForUpdateAsync(manual: false);

        // Input priority and a 16 ms interval give roughly 60 cursor polls per second, with the
        // same priority as input handling.
        _mouseTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(16) };
        _mouseTimer.Tick += (_, _) =>
        {
            // Counter example: it runs 1, 2, ..., 7, then wraps to 0 on the eighth tick, which is
            // the tick that also refreshes the viewport.
            _mouseTickCounter = (_mouseTickCounter + 1) % 8;
            UpdateMousePassthrough(refreshViewport: _mouseTickCounter == 0);
        };

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;

        // These are static events that keep a reference to this window; QuitApp removes all three
        // handlers.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    /// <summary>
    /// The native handle exists only from this point; the window starts fully click-through until
    /// the first poll decides per region.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        NativeMethods.SetClickThrough(_hwnd, true);
    }

    /// <summary>
    /// Positions the window before the WebView loads, and shuts the app down if WebView2 cannot be
    /// initialized.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        InitializePosition();
        try
        {
            await WebViewHostHelper.InitializeWebViewAsync(Browser, "index.html", true, true, false, DevModeEnabled);
            Browser.CoreWebView2.WebMessageReceived += OnPetWebMessage;
            // After a browser process failure, marking the page not ready stops ticks and viewport
            // reports until the reloaded page sends "ready" again.
            Browser.CoreWebView2.ProcessFailed += async (_, _) =>
            {
                _ready = false;
                try
                {
                    await Task.Delay(300);
                    // The reload goes through the same virtual host that WebViewHostHelper maps to
                    // the local page.
                    Browser.CoreWebView2?.Navigate($"https://{WebViewHostHelper.VirtualHostName}/index.html");
                }
                catch { }
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化 WebView2 失败：{ex.Message}\n\n请确认系统已安装 Microsoft Edge WebView2 Runtime。",
                "富贵·视频动作版", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        // Timers start only after WebView initialization succeeded, since their handlers talk to
        // the page.
        _tickTimer.Start();
        _mouseTimer.Start();
        _updateCheckTimer.Start();

        // Without a cloud session, and outside dev mode, the settings home tab opens once the app
        // is idle; the condition is checked again after 450 ms in case the user quit or signed in
        // meanwhile.
        if (!DevModeEnabled && !_chatClient.HasCloudSession())
        {
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(450);
                if (!_allowClose && !_chatClient.HasCloudSession())
                    ShowSettings("home");
            }, DispatcherPriority.ApplicationIdle);
        }

        // 启动后静默检查更新（有新版才弹窗，失败不打扰），随后每 4 小时再查一次
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // The first update check waits 2.5 s after idle and is skipped if the app is quitting.
            await Task.Delay(2500);
            if (!_allowClose)
                await CheckForUpdateAsync(manual: false);
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>当前显示器水平/垂直缩放（WPF DIP ↔ 物理像素互转用）。</summary>
    private (double H, double V) GetDpiScale()
    {
        // A non-positive scale from WPF falls back to 1.0, so every DIP/pixel conversion divides
        // by a positive number.
        var dpi = VisualTreeHelper.GetDpi(this);
        return (dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0, dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0);
    }

    /// <summary>用系统物理鼠标坐标换算 WPF DIP 的本窗局部光标；取不到光标时返回 false。</summary>
    private bool TryGetLocalCursorDip(out Point local)
    {
        // Example: at 150 % scale with the cursor at x = 1500 px and the window's left edge at
        // 1200 px, local X is (1500 - 1200) / 1.5 = 200 DIP.
        local = default;
        if (!NativeMethods.GetCursorPos(out var cursor)) return false;
        var (scaleH, scaleV) = GetDpiScale();
        if (_hwnd != IntPtr.Zero && NativeMethods.GetWindowRect(_hwnd, out var rect))
        {
            local = new Point((cursor.X - rect.Left) / scaleH, (cursor.Y - rect.Top) / scaleV);
            return true;
        }
        // Without a handle, the cursor is converted to DIP and offset by WPF Left/Top, which can
        // lag the real HWND position.
        local = new Point(cursor.X / scaleH - Left, cursor.Y / scaleV - Top);
        return true;
    }

    /// <summary>当前猫位置所在显示器的工作区（DIP）。</summary>
    private Rect CurrentWorkArea(Point? anchor = null)
    {
        // Picks a physical point in this order: the explicit anchor, the paw computed from the
        // HWND rectangle, or the wheel home or paw point; the monitor work area containing that
        // point is returned in DIP.
        var (scaleH, scaleV) = GetDpiScale();
        NativeMethods.POINT p;
        if (anchor != null)
        {
            // The anchor is converted with this window's current DPI scale, even if the anchor
            // lies on a monitor with another scale.
            p = new NativeMethods.POINT { X = (int)Math.Round(anchor.Value.X * scaleH), Y = (int)Math.Round(anchor.Value.Y * scaleV) };
        }
        else if (_hwnd != IntPtr.Zero && NativeMethods.GetWindowRect(_hwnd, out var r))
        {
            p = new NativeMethods.POINT
            {
                X = r.Left + (int)Math.Round(Width / 2 * scaleH),
                Y = r.Top + (int)Math.Round((194 + 156 * _scale) * scaleV),
            };
        }
        else
        {
            var paw = _wheelHome ?? PawPoint();
            p = new NativeMethods.POINT { X = (int)Math.Round(paw.X * scaleH), Y = (int)Math.Round(paw.Y * scaleV) };
        }
        var wa = NativeMethods.GetWorkAreaPixelsForPoint(p); // 物理像素
        return new Rect(wa.Left / scaleH, wa.Top / scaleV, wa.Width / scaleH, wa.Height / scaleV);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Layout work is posted so it runs after the DPI change has been applied to the window.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isDraggingPointer) ClampPosition(); // 拖动中不做二次 clamp，避免与 WM_MOVE 打架
            UpdateMenuViewport();
            UpdateMousePassthrough(refreshViewport: true);
            SyncChatWindow();
        }));
    }

    /// <summary>窗口当前左上角（DIP），优先读 HWND 像素。</summary>
    private Point CurrentWindowOriginDip()
    {
        // HWND pixels are preferred because drags move the window natively and WPF Left/Top may
        // not have caught up yet.
        if (_hwnd != IntPtr.Zero && NativeMethods.GetWindowRect(_hwnd, out var rect))
        {
            var (scaleH, scaleV) = GetDpiScale();
            return new Point(rect.Left / scaleH, rect.Top / scaleV);
        }
        // Left/Top are NaN before first layout, and non-finite values become 0.
        return new Point(double.IsFinite(Left) ? Left : 0, double.IsFinite(Top) ? Top : 0);
    }

    /// <summary>肉垫世界坐标（DIP）。</summary>
    private Point PawPoint()
    {
        var origin = CurrentWindowOriginDip();
        // Example: a window at (100, 50) that is 480 DIP wide with scale 1.2 gives a paw at (340,
        // 50 + 194 + 187.2) = (340, 431.2).
        return new Point(origin.X + Width / 2, origin.Y + 194 + 156 * _scale);
    }

    private Size ComputePanelSize(bool wheel)
    {
        // Bottom padding is at least 48 DIP whether a presentation runs or not.
        var presentationBottom = Math.Max(48, _runPresentation ? _presentationBottom : 0);
        // Example at scale 1 with no presentation: height = round(209 + (156 + 48) × 1) = 413;
        // with the wheel open it is 643.
        var height = Math.Round(209 + (156 + presentationBottom) * _scale + (wheel ? 230 : 0));
        // Presentation width never drops below 480, so the panel is at least 480 × scale + 24 DIP
        // wide; at scale 1 that gives max(340, 504) = 504 closed and 1080 with the wheel.
        var presentationWidth = Math.Max(480, _runPresentation ? _presentationWidth : 480);
        var maxWidth = presentationWidth * _scale + 24;
        return new Size(
            Math.Round(Math.Max(wheel ? 1080 : 340, maxWidth)), height);
    }

    /// <summary>初始位置：右下角，紧贴 Dock 之上，与 Swift Controller.initializePosition 对齐。</summary>
    /// 猫咪放右下角；内容高度由演出结果和窗口缩放共同决定。
    private void InitializePosition()
    {
        var size = ComputePanelSize(wheel: false);
        Width = size.Width;
        Height = size.Height;
        // This hit rectangle uses scale 1 and the default footprint; ResizePanel later recomputes
        // it at the actual scale.
        _catRect = new CanvasFootprint(144, 0, 0, 0).HitRect(Width, 194, 1);

        // Work area of the monitor that contains the point (0, 0), used only for the default
        // bottom-right placement.
        var wa = NativeMethods.GetWorkAreaDipForPoint(new Point(0, 0), GetDpiScale().H, GetDpiScale().V);
        if (_prefs.WindowLeft != null && _prefs.WindowTop != null)
        {
            Left = _prefs.WindowLeft.Value;
            Top = _prefs.WindowTop.Value;
        }
        else
        {
            // Default placement keeps 20 DIP between the window's right edge and the work area's
            // right edge.
            Left = wa.Right - Width - 20;
            Top = wa.Bottom - 194 - 156 * _scale; // 猫咪最底边贴工作区底边
        }

        // 与 Swift Controller.initializePosition 对齐:保留上次水平位置,但仍经过底边约束。
        if (_prefs.WindowPawX != null)
            Left = _prefs.WindowPawX.Value - Width / 2;

        ClampPosition();
    }

    /// <summary>把 HWND 的实际像素位置同步回 WPF 的 Left/Top（DIP）。</summary>
    private void SyncWpfOriginFromHwnd()
    {
        // Drags move the HWND in pixels directly; this copies that position back so WPF-based
        // layout starts from the real origin.
        if (_hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(_hwnd, out var rect)) return;
        var (scaleH, scaleV) = GetDpiScale();
        var left = rect.Left / scaleH;
        var top = rect.Top / scaleV;
        // Writes only when the value is non-finite or differs by more than 0.25 DIP.
        if (!double.IsFinite(Left) || Math.Abs(Left - left) > 0.25) Left = left;
        if (!double.IsFinite(Top) || Math.Abs(Top - top) > 0.25) Top = top;
    }

    /// <summary>
    /// 钳制窗口原点，使猫咪可视足迹落在当前显示器工作区内（对齐 Swift clampCatPositionInVisibleFrame）。
    /// 轮盘打开时改走 <see cref="FitWheel"/>。
    /// </summary>
    private void ClampPosition()
    {
        // Keeps the cat's visible footprint inside the work area rather than the whole window, so
        // transparent margins may hang off-screen.
        if (WheelOpen) { FitWheel(); return; }

        var visible = CurrentWorkArea(); // 猫咪所在显示器工作区（DIP）
        var footprint = _runPresentation ? _presentationFootprint : new CanvasFootprint(144, 0, 0, 0);
        var visualRect = footprint.VisibleRectTopDown(Width, 194 + 156 * _scale, _scale);
        // Example: with work area left 0 and the visible rectangle starting 168 DIP into the
        // window, minLeft is -168, so the window may go 168 DIP past the left edge.
        var minLeft = visible.Left - visualRect.Left;
        var maxLeft = visible.Right - visualRect.Right;
        var minY = visible.Top - visualRect.Top;
        var maxY = visible.Bottom - visualRect.Bottom;

        // When the footprint is wider or taller than the work area, min exceeds max and the window
        // is centred between the two limits instead of clamped.
        Left = minLeft <= maxLeft ? Math.Clamp(Left, minLeft, maxLeft) : (minLeft + maxLeft) / 2;
        Top = minY <= maxY ? Math.Clamp(Top, minY, maxY) : (minY + maxY) / 2;
        SyncChatWindow();
    }

    /// <summary>把猫脚推到可视工作区底边。</summary>
    private void AnchorToBottom()
    {
        // Puts the paw on the work area's bottom edge, then clamps and saves; this is run for the
        // page's "safeEdge" request.
        var visible = CurrentWorkArea();
        Top = visible.Bottom - 194 - 156 * _scale;
        ClampPosition();
        SaveOrigin();
    }

    /// <summary>将肉垫位置保存到窗口偏好，以便下次启动恢复。</summary>
    private void SaveOrigin()
    {
        // While the wheel is open, the pre-wheel paw point is saved rather than the current one,
        // because FitWheel may have shifted the window.
        var paw = _wheelHome ?? PawPoint();
        // The closed-panel size is used so the saved left edge matches the window that will be
        // restored on the next launch.
        var size = ComputePanelSize(wheel: false);
        _prefs.WindowLeft = paw.X - size.Width / 2;
        _prefs.WindowTop = paw.Y - (194 + 156 * _scale);
        _prefs.WindowPawX = paw.X;
        _store.SaveWindowPrefs(_prefs);
    }

    /// <summary>
    /// 按肉垫锚点重新计算面板尺寸，再按当前显示器工作区约束窗口。
    /// </summary>
    private void ResizePanel(Point? restorePaw = null)
    {
        // The paw source is, in order: the caller's restore point, the wheel home, then the
        // current paw; the window is rebuilt around it.
        var paw = restorePaw ?? _wheelHome ?? PawPoint();
        var oldWidth = Width;
        var size = ComputePanelSize(wheel: WheelOpen);
        Width = size.Width;
        Height = size.Height;
        // Example: a paw at X 700 with width going from 504 to 1080 moves Left from 448 to 160, so
        // the paw stays put.
        Left = paw.X - size.Width / 2;
        Top = paw.Y - (194 + 156 * _scale);
        var footprint = _runPresentation ? _presentationFootprint : new CanvasFootprint(144, 0, 0, 0);
        _catRect = footprint.HitRect(size.Width, 194, _scale);
        if (_liveSubjectRect is { } rect)
        {
            // A live rectangle measured at the current scale is moved by half the width change,
            // matching the paw staying at the horizontal centre; going from 504 to 1080 shifts it
            // right by 288 DIP.
            if (Math.Abs(_scale - _liveSubjectScale) < 0.001)
            {
                rect = new Rect(rect.X + (size.Width - oldWidth) / 2, rect.Y, rect.Width, rect.Height);
                rect.Intersect(new Rect(0, 0, size.Width, size.Height));
                // If clipping to the new window leaves nothing, the live rectangle is dropped and
                // the default subject is used.
                _liveSubjectRect = rect.IsEmpty ? null : rect;
            }
            else _liveSubjectRect = null;
        }
        // Open wheel and closed panel use different fitting, and each ends by repositioning the
        // chat window.
        if (WheelOpen)
            FitWheel();
        else
            ClampPosition();
        SyncChatWindow();
        UpdateMousePassthrough(refreshViewport: true);
    }

    /// <summary>
    /// 轮盘打开时按肉垫锚点把轮盘足迹平移进当前显示器工作区，放不下时居中
    /// （对齐 Swift controller.scheduleFitWheel）。
    /// </summary>
    private void FitWheel()
    {
        // Does nothing until both the paw home and the page's wheel extent are known.
        if (_wheelHome == null || _wheelExtent == null) return;
        var paw = _wheelHome.Value;
        var extent = _wheelExtent.Value;
        var visible = CurrentWorkArea(paw);
        // Window origin that would put the paw back on the wheel home; the extent is converted
        // from window-local DIP to screen DIP.
        var originX = paw.X - Width / 2;
        var originY = paw.Y - (194 + 156 * _scale);
        var minX = originX + extent.Left;
        var maxX = originX + extent.Right;
        var minY = originY + extent.Top;
        var maxY = originY + extent.Bottom;

        // Returns the shift closest to zero that moves [start, end] inside [min, max]. Example:
        // extent 900..1300 on a 0..1200 screen gives lower = -900 and upper = -100, so the shift
        // is -100; if the span does not fit, it is centred.
        static double Shift(double start, double end, double min, double max)
        {
            var lower = min - start;
            var upper = max - end;
            return lower <= upper ? Math.Clamp(0, lower, upper) : (lower + upper) / 2;
        }

        Left = originX + Shift(minX, maxX, visible.Left, visible.Right);
        Top = originY + Shift(minY, maxY, visible.Top, visible.Bottom);
        SyncChatWindow();
    }

    /// <summary>把窗口与当前工作区的交集（本窗局部坐标）作为菜单视口报给前端。</summary>
    private void UpdateMenuViewport()
    {
        // Re-fits the wheel first so the reported viewport matches the final window position.
        if (!_ready) return;
        FitWheel();
        var origin = CurrentWindowOriginDip();
        var visible = CurrentWorkArea();
        // The viewport is the part of the window lying on the current work area, expressed in
        // window-local coordinates for the page.
        var rect = Rect.Intersect(new Rect(origin.X, origin.Y, Width, Height), visible);
        if (rect.IsEmpty) return;
        var local = new Rect(rect.Left - origin.X, rect.Top - origin.Y, rect.Width, rect.Height);
        if (_lastMenuViewport is { } last && last == local) return;
        _lastMenuViewport = local;
        SendPet(new Dictionary<string, object?>
        {
            ["type"] = "menuViewport",
            ["bounds"] = new Dictionary<string, double>
            {
                ["left"] = local.Left, ["top"] = local.Top,
                ["right"] = local.Right, ["bottom"] = local.Bottom,
            },
        });
    }

    /// <summary>
    /// Subject priority: wheel subject, then the live measured rectangle, then the default cat
    /// rectangle.
    /// </summary>
    private Rect CurrentSubjectRect() => _wheelSubject ?? _liveSubjectRect ?? _catRect;

    /// <summary>前端上报的姿态是否为俯卧（prone）。</summary>
    private bool IsPronePosture()
    {
        // Only a JSON string equal to "prone" counts; a missing or non-string value means upright.
        return _latestStatus.TryGetValue("postureState", out var ps) &&
               ps.ValueKind == JsonValueKind.String && ps.GetString() == "prone";
    }

    /// <summary>
    /// While cursor tracking runs with the wheel closed, the hit area grows by fixed scaled
    /// amounts, more to the right and top and differently when prone; otherwise it is inflated by
    /// pad on all sides.
    /// </summary>
    private Rect HitSubjectRect(double pad = 8)
    {
        var subject = CurrentSubjectRect();
        if (_cursorTrackActive && !WheelOpen)
        {
            subject = IsPronePosture()
                ? new Rect(subject.X - 8 * _scale, subject.Y - 16 * _scale,
                    subject.Width + 22 * _scale, subject.Height + 18 * _scale)
                : new Rect(subject.X - 10 * _scale, subject.Y - 14 * _scale,
                    subject.Width + 28 * _scale, subject.Height + 16 * _scale);
        }
        else
        {
            subject.Inflate(pad, pad);
        }
        subject.Intersect(new Rect(0, 0, Width, Height));
        // If clipping to the window leaves nothing, the unpadded subject rectangle is returned so
        // there is still a target.
        return subject.IsEmpty ? CurrentSubjectRect() : subject;
    }

    private void SendCursorTrackInactiveIfNeeded()
    {
        // Sends the inactive message only on the active-to-inactive change, and clears the last
        // offset so the next activation always sends.
        if (!_cursorTrackActive) return;
        _cursorTrackActive = false;
        _lastCursorTrackOffset = null;
        SendPet(new Dictionary<string, object?> { ["type"] = "cursorTrack", ["active"] = false });
    }

    /// <summary>气泡命中区：前端未上报气泡矩形时使用默认气泡区域。</summary>
    private Rect BubbleHitRect()
    {
        // The default bubble is at least 300 DIP wide: 300 at scale 1 because 272 is smaller, and
        // 416 at scale 1.5; it is centred at y 55 and 145 DIP tall.
        var single = Math.Max(300, 288 * _scale - 16);
        var rect = _bubbleRect ?? new Rect((Width - single) / 2, 55, single, 145);
        rect.Inflate(4, 4);
        return rect;
    }

    /// <summary>
    /// Runs from the poll and from "winDragMove"; it measures movement in DIP using the DPI of the
    /// monitor under the cursor, so crossing monitors keeps the threshold consistent.
    /// </summary>
    private void UpdatePetDragFromCursor()
    {
        if (!_isDraggingPointer || WheelOpen) return;
        if (!NativeMethods.GetCursorPos(out var c)) return;
        var (dpiH, dpiV) = GetDpiScale();
        var (stepH, stepV) = NativeMethods.GetMonitorDpiForPixelPoint(c, dpiH, dpiV);
        var dxDip = (c.X - _dragStartCursorPx.X) / stepH;
        var dyDip = (c.Y - _dragStartCursorPx.Y) / stepV;
        var wasDragged = _pointerDragged;
        // Example: a move of 3 DIP right and 4 DIP down is exactly 5 DIP, enough to turn the press
        // into a drag.
        if (!_pointerDragged && Math.Sqrt(dxDip * dxDip + dyDip * dyDip) >= 5)
            _pointerDragged = true;
        if (_pointerDragged)
        {
            var stepDxDip = (c.X - _dragLastCursorPx.X) / stepH;
            // The horizontal step since the previous poll goes to the tracker; a direction is sent
            // only when the tracker returns one.
            var tracked = _dragDirection.Update(stepDxDip);
            if (tracked != null)
                SendPet(new Dictionary<string, object?> { ["type"] = wasDragged ? "dragMove" : "dragStart", ["direction"] = tracked });
            else if (!wasDragged) SendPet(new Dictionary<string, object?> { ["type"] = "dragStart" });

            var visibleRect = (_runPresentation ? _presentationFootprint : new CanvasFootprint(144, 0, 0, 0))
                .VisibleRectTopDown(Width, 194 + 156 * _scale, _scale);
            var marginLeft = visibleRect.Left;
            var marginRight = visibleRect.Right;
            var marginBottom = visibleRect.Bottom;
            var marginTop = visibleRect.Top;

            var wa = NativeMethods.GetWorkAreaPixelsForPoint(c);
            // Limits for the window's left/top in pixels: the window may extend past the work area
            // by the transparent margins around the visible footprint.
            var bLeft = wa.Left - marginLeft * stepH;
            var bRight = wa.Right - marginRight * stepH;
            var bTop = wa.Top - marginTop * stepV;
            var bBottom = wa.Bottom - marginBottom * stepV;
            // 与 Swift draggedOrigin 对齐:窗口很小时 bLeft>bRight,改为居中而不是 Math.Clamp。
            var xPx = bLeft <= bRight
                ? Math.Clamp(c.X - _dragGrabOffsetDip.X * stepH, bLeft, bRight)
                : (bLeft + bRight) / 2;
            var yPx = bTop <= bBottom
                ? Math.Clamp(c.Y - _dragGrabOffsetDip.Y * stepV, bTop, bBottom)
                : (bTop + bBottom) / 2;
            var xi = (int)Math.Round(xPx);
            var yi = (int)Math.Round(yPx);
            // The HWND is moved in pixels; WPF Left/Top are copied back later by
            // SyncWpfOriginFromHwnd when the drag completes.
            NativeMethods.MoveWindowPixels(_hwnd, xi, yi);
            SyncChatWindow();
        }
        _dragLastCursorPx = c;
    }

    /// <summary>
    /// The press counts as a drag if either native tracking or the page reports one; a real drag
    /// snaps, clamps, saves and sends "dragEnd", otherwise an uncanceled release off the pet's
    /// touch zone becomes "petClick".
    /// </summary>
    private void CompletePetDrag(bool canceled, bool hitPetTouch, bool jsDragged = false)
    {
        if (!_isDraggingPointer) return;
        var dragged = _pointerDragged || jsDragged;
        _isDraggingPointer = false;
        _pointerDragged = false;
        _pointerReleaseTicks = 0;
        _dragDirection.Reset();
        if (dragged)
        {
            SyncWpfOriginFromHwnd();
            var wa = CurrentWorkArea();
            var paw = PawPoint();
            // 放下时离底边 40 以内吸附贴底。
            if (Math.Abs(paw.Y - wa.Bottom) <= 40) Top = wa.Bottom - 194 - 156 * _scale;
            ClampPosition();
            SaveOrigin();
            SendPet(new Dictionary<string, object?> { ["type"] = "dragEnd" });
        }
        else if (!canceled && !hitPetTouch)
        {
            SendPet(new Dictionary<string, object?> { ["type"] = "petClick" });
        }
        // Click-through is re-evaluated right away, since the drag forced it off.
        UpdateMousePassthrough(refreshViewport: true);
    }

    /// <summary>
    /// Records cursor and pet origin in pixels; a chat drag starts only while the chat window is
    /// visible and the wheel is closed.
    /// </summary>
    private void StartChatDrag()
    {
        if (WheelOpen || _chatWindow is not { IsVisible: true } || _hwnd == IntPtr.Zero) return;
        if (!NativeMethods.GetCursorPos(out var c)) return;
        if (!NativeMethods.GetWindowRect(_hwnd, out var rect)) return;
        _isDraggingChat = true;
        _chatDragReleaseTicks = 0;
        _chatDragStartCursorPx = c;
        _chatDragStartPetOriginPx = new NativeMethods.POINT { X = rect.Left, Y = rect.Top };
    }

    private void UpdateChatDragFromCursor()
    {
        if (!_isDraggingChat) return;
        // Closing the chat or opening the wheel mid-drag finishes the drag at the current
        // position.
        if (_chatWindow is not { IsVisible: true } || WheelOpen) { CompleteChatDrag(); return; }
        if (!NativeMethods.IsLeftMouseButtonDown())
        {
            _chatDragReleaseTicks++;
            // Two consecutive polls with the left button up, about 32 ms, end the drag.
            if (_chatDragReleaseTicks >= 2) CompleteChatDrag();
            return;
        }
        _chatDragReleaseTicks = 0;
        if (!NativeMethods.GetCursorPos(out var c)) return;
        var (dpiH, dpiV) = GetDpiScale();
        var (stepH, stepV) = NativeMethods.GetMonitorDpiForPixelPoint(c, dpiH, dpiV);
        var visibleRect = (_runPresentation ? _presentationFootprint : new CanvasFootprint(144, 0, 0, 0))
            .VisibleRectTopDown(Width, 194 + 156 * _scale, _scale);
        var marginLeft = visibleRect.Left;
        var marginRight = visibleRect.Right;
        var marginBottom = visibleRect.Bottom;
        var marginTop = visibleRect.Top;
        var wa = NativeMethods.GetWorkAreaPixelsForPoint(c);
        // The pet moves by the cursor delta since the drag started, in pixels, not relative to a
        // grab point.
        var x = _chatDragStartPetOriginPx.X + (c.X - _chatDragStartCursorPx.X);
        var y = _chatDragStartPetOriginPx.Y + (c.Y - _chatDragStartCursorPx.Y);
        var minX = wa.Left - marginLeft * stepH;
        var maxX = wa.Right - marginRight * stepH;
        // Keeps the pet far enough from the edge that the chat window, placed beside the paw as in
        // PositionChatWindow, still has its 8 DIP margin; the limit is applied only if it leaves a
        // non-empty range.
        if (_chatTailSide == "right")
        {
            // Derivation: the chat sits at paw − 50·scale − width + 4 and must stay at or after
            // the work area left + 8, and paw = window left + Width / 2.
            var minChatX = wa.Left + (8 + _chatWindow.Width + 50 * _scale - 4 - Width / 2) * stepH;
            if (minChatX <= maxX) minX = Math.Max(minX, minChatX);
        }
        else
        {
            var maxChatX = wa.Right - (8 + _chatWindow.Width + 50 * _scale - 4 + Width / 2) * stepH;
            if (maxChatX >= minX) maxX = Math.Min(maxX, maxChatX);
        }
        var minY = wa.Top - marginTop * stepV;
        var maxY = wa.Bottom - marginBottom * stepV;
        // As in ClampPosition, an empty range centres the window instead of clamping.
        var xi = (int)Math.Round(minX <= maxX ? Math.Clamp(x, minX, maxX) : (minX + maxX) / 2);
        var yi = (int)Math.Round(minY <= maxY ? Math.Clamp(y, minY, maxY) : (minY + maxY) / 2);
        NativeMethods.MoveWindowPixels(_hwnd, xi, yi);
        // Side flipping is off so the chat does not jump sides while it is being dragged along.
        PositionChatWindow(_chatWindow, allowSideFlip: false);
    }

    /// <summary>
    /// Uses the same snap, clamp and save steps as a pet drag, but sends no drag message to the
    /// page.
    /// </summary>
    private void CompleteChatDrag()
    {
        if (!_isDraggingChat) return;
        _isDraggingChat = false;
        _chatDragReleaseTicks = 0;
        SyncWpfOriginFromHwnd();
        var wa = CurrentWorkArea();
        var paw = PawPoint();
        if (Math.Abs(paw.Y - wa.Bottom) <= 40) Top = wa.Bottom - 194 - 156 * _scale;
        ClampPosition();
        SaveOrigin();
        UpdateMousePassthrough(refreshViewport: true);
    }

    /// <summary>
    /// Main 16 ms poll. Order: hidden or suspended means click-through; a chat drag takes over; the
    /// viewport refreshes; a pet drag is followed; otherwise hit-testing sets click-through, cursor
    /// tracking updates and outside wheel clicks are detected.
    /// </summary>
    private void UpdateMousePassthrough(bool refreshViewport = false)
    {
        if (_hwnd == IntPtr.Zero) return;
        if (_petHidden || _suspended)
        {
            NativeMethods.SetClickThrough(_hwnd, true);
            SendCursorTrackInactiveIfNeeded();
            return;
        }

        if (_isDraggingChat)
        {
            SendCursorTrackInactiveIfNeeded();
            UpdateChatDragFromCursor();
            return;
        }

        // The viewport is refreshed on every eighth poll, or on every poll while the wheel is
        // open.
        if (refreshViewport || WheelOpen) UpdateMenuViewport();

        if (_isDraggingPointer)
        {
            if (!NativeMethods.IsLeftMouseButtonDown())
            {
                _pointerReleaseTicks++;
                if (_pointerReleaseTicks >= 2)
                    CompletePetDrag(false, true, false);
            }
            else
            {
                _pointerReleaseTicks = 0;
                // 拖动阶段必须收到 move 事件，不能落回前端非捕获命中测试。
                NativeMethods.SetClickThrough(_hwnd, false);
                UpdatePetDragFromCursor();
                if (_pointerDragged) SendCursorTrackInactiveIfNeeded();
                return;
            }
        }
        else _pointerReleaseTicks = 0;

        if (!TryGetLocalCursorDip(out var p))
        {
            NativeMethods.SetClickThrough(_hwnd, true);
            SendCursorTrackInactiveIfNeeded();
            return;
        }

        // The window takes mouse input only over the cat, a wheel rectangle or a visible bubble;
        // anywhere else clicks fall through to whatever is below.
        var catRect = CurrentSubjectRect();
        var onCat = HitSubjectRect().Contains(p);
        var onWheel = _wheelHitRects.Any(r => r.Contains(p));
        var onBubble = _bubbleVisible && BubbleHitRect().Contains(p);
        NativeMethods.SetClickThrough(_hwnd, !(onCat || onWheel || onBubble));

        // ── 光追鼠标（对照 Swift 内联）——仅常态未开轮盘时，鼠标接近肉垫才向动画系统流坐标
        if (_ready)
        {
            if (WheelOpen || onWheel || onBubble)
            {
                SendCursorTrackInactiveIfNeeded();
            }
            else
            {
                var prone = IsPronePosture();
                // Reach is the larger subject side with a floor of 80; with a 144×156 subject, a
                // cursor 150 DIP from the gaze point gives dist ≈ 0.96, right at the activation
                // limit.
                var reach = Math.Max(Math.Max(catRect.Width, catRect.Height), 80);
                // Head and gaze anchors are fixed fractions of the subject rectangle and shift
                // when the pose is prone.
                var headDx = p.X - (catRect.X + catRect.Width * (prone ? 0.70 : 0.64));
                var headDy = p.Y - (catRect.Y + catRect.Height * (prone ? 0.34 : 0.27));
                var gazeDx = p.X - (catRect.X + catRect.Width * (prone ? 0.56 : 0.55));
                var gazeDy = p.Y - (catRect.Y + catRect.Height * (prone ? 0.54 : 0.50));
                var dist = Math.Sqrt(gazeDx * gazeDx + gazeDy * gazeDy) / reach;
                var headDist = Math.Sqrt(headDx * headDx + headDy * headDy) / reach;
                if (dist <= 0.96)
                {
                    // While tracking, a new message goes out only after the head offset moves at
                    // least 0.5 DIP, so a still cursor sends nothing.
                    var moved = !_lastCursorTrackOffset.HasValue
                        || Math.Sqrt(Math.Pow(headDx - _lastCursorTrackOffset.Value.X, 2)
                        + Math.Pow(headDy - _lastCursorTrackOffset.Value.Y, 2)) >= 0.5;
                    if (!_cursorTrackActive || moved)
                    {
                        _cursorTrackActive = true;
                        _lastCursorTrackOffset = new Point(headDx, headDy);
                        // Offsets are rounded to 0.1 DIP and distances to 0.001 before sending.
                        SendPet(new Dictionary<string, object?>
                        {
                            ["type"] = "cursorTrack",
                            ["active"] = true,
                            ["dx"] = Math.Round(headDx * 10) / 10,
                            ["dy"] = Math.Round(headDy * 10) / 10,
                            ["dist"] = Math.Round(dist * 1000) / 1000,
                            ["headDist"] = Math.Round(headDist * 1000) / 1000,
                        });
                    }
                }
                else
                {
                    SendCursorTrackInactiveIfNeeded();
                }
            }
        }

        var leftDown = NativeMethods.IsLeftMouseButtonDown();
        var rightDown = NativeMethods.IsRightMouseButtonDown();
        // The window is click-through outside the cat and wheel, so an outside click is caught
        // here by polling: a fresh press of either button while the wheel is placed sends
        // "petContextMenu".
        if (WheelOpen && _wheelPositionReady && !onCat && !onWheel && ((leftDown && !_prevOutsideLeftDown) || (rightDown && !_prevOutsideRightDown)))
            SendPet(new Dictionary<string, object?> { ["type"] = "petContextMenu" });
        _prevOutsideLeftDown = leftDown;
        _prevOutsideRightDown = rightDown;
    }

    /// <summary>
    /// Does nothing until CoreWebView2 exists; the script call is not awaited, and the page handler
    /// is called only if window.FuGuiHost is defined.
    /// </summary>
    private void SendPet(Dictionary<string, object?> message)
    {
        if (Browser.CoreWebView2 == null) return;
        var json = JsonSerializer.Serialize(message);
        Browser.CoreWebView2.ExecuteScriptAsync($"window.FuGuiHost?.receive({json})");
    }

    private void SendTick(bool resumed = false)
    {
        // Presence is counted only while the pet is visible, not suspended, and a cloud session
        // exists.
        if (!_petHidden && !_suspended && _chatClient.HasCloudSession())
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // On a date change, the old day's total is force-reported before the counters reset
            // for the new local date.
            if (_presenceDay != today)
            {
                FlushCloudPresence(force: true);
                _presenceDay = today;
                _presenceSecondsToday = 0;
                _lastReportedPresenceSeconds = 0;
            }
            _presenceSecondsToday++;
            FlushCloudPresence(force: false);
        }
        // Presence counting above happens even before the page is ready; only the snapshot waits
        // for "ready".
        if (!_ready) return;
        var snapshot = new Dictionary<string, object?>
        {
            ["now"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["idleSeconds"] = NativeMethods.GetIdleSeconds(),
            ["hidden"] = _petHidden,
            ["suspended"] = _suspended,
            ["resumed"] = resumed,
        };
        SendPet(new Dictionary<string, object?> { ["type"] = "tick", ["snapshot"] = snapshot });
    }

    /// <summary>
    /// Returns a rectangle only for an object with all four properties, finite values and positive
    /// size; a non-numeric property makes GetDouble throw, and the calling message handler catches
    /// that.
    /// </summary>
    private static Rect? ReadRect(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (!element.TryGetProperty("left", out var left) || !element.TryGetProperty("top", out var top) ||
            !element.TryGetProperty("width", out var w) || !element.TryGetProperty("height", out var h)) return null;
        var l = left.GetDouble(); var t = top.GetDouble(); var width = w.GetDouble(); var height = h.GetDouble();
        if (!double.IsFinite(l) || !double.IsFinite(t) || !double.IsFinite(width) || !double.IsFinite(height)) return null;
        if (width <= 0 || height <= 0) return null;
        return new Rect(l, t, width, height);
    }

    /// <summary>
    /// Stops every page-scheduled timer and abandons pet and chat drags; "dragEnd" is sent only if
    /// a pet drag had actually moved.
    /// </summary>
    private void CancelAllTimers()
    {
        foreach (var timer in _jobs.Values) timer.Stop();
        _jobs.Clear();
        var hadDrag = _isDraggingPointer && _pointerDragged;
        _isDraggingPointer = false;
        _pointerDragged = false;
        _pointerReleaseTicks = 0;
        _isDraggingChat = false;
        _chatDragReleaseTicks = 0;
        _dragDirection.Reset();
        if (hadDrag) SendPet(new Dictionary<string, object?> { ["type"] = "dragEnd" });
    }

    /// <summary>
    /// Only a JSON true counts as night-locked; a missing or other value means awake.
    /// </summary>
    private bool IsNightLocked() => _latestStatus.TryGetValue("nightLocked", out var node) && node.ValueKind == JsonValueKind.True;

    private (long wakeAt, long sleepAt) CurrentSleepWindow()
    {
        // A missing or non-integer timestamp becomes 0.
        long wake = _latestStatus.TryGetValue("sleepWakeAt", out var w) && w.TryGetInt64(out var wv) ? wv : 0;
        long since = _latestStatus.TryGetValue("sleepSinceAt", out var s) && s.TryGetInt64(out var sv) ? sv : 0;
        return (wake, since);
    }

    /// <summary>
    /// Dispatches page messages by their "type" string; non-object messages or ones without a type
    /// are ignored, and any exception during handling is caught and dropped.
    /// </summary>
    private void OnPetWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeNode)) return;
            var type = typeNode.GetString();
            if (string.IsNullOrEmpty(type)) return;

            switch (type)
            {
                case "ready":
                    // _ready is set before the replies so SendTick and UpdateMenuViewport below
                    // are not skipped.
                    _ready = true;
                    SendPet(new Dictionary<string, object?>
                    {
                        ["type"] = "bootstrap",
                        ["candidates"] = _store.Candidates,
                    });
                    SendPet(new Dictionary<string, object?>
                    {
                        ["type"] = "devMode",
                        ["enabled"] = DevModeEnabled,
                    });
                    SendPet(new Dictionary<string, object?> { ["type"] = "roamEnabled", ["enabled"] = false });
                    SendTick();
                    UpdateMenuViewport();
                    break;
                case "schedule":
                    // Scheduling is refused while hidden or suspended, matching CancelAllTimers
                    // having cleared the jobs then.
                    if (_petHidden || _suspended) return;
                    if (!root.TryGetProperty("channel", out var channel) || !root.TryGetProperty("token", out var token) || !root.TryGetProperty("delayMs", out var delayNode)) return;
                    var name = channel.GetString() ?? "";
                    // Only these six channel names may hold timers, which caps _jobs at six
                    // entries.
                    if (name is not ("animation" or "bubble" or "runTransition" or "roamStop" or "launch" or "headTrack")) return;
                    var tok = token.GetInt32();
                    var delayMs = delayNode.GetDouble();
                    // Delays must be finite and from 0 to 60000 ms; a delay of 0 becomes a 1 ms
                    // interval.
                    if (!double.IsFinite(delayMs) || delayMs < 0 || delayMs > 60000) return;
                    if (_jobs.TryGetValue(name, out var old)) old.Stop();
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs)) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        // Removes the entry only if it is still this timer, so a replacement
                        // scheduled on the same channel is not removed.
                        if (_jobs.TryGetValue(name, out var current) && current == timer) _jobs.Remove(name);
                        // The page's token is echoed back so the page can match the firing to its
                        // request.
                        SendPet(new Dictionary<string, object?> { ["type"] = "timer", ["channel"] = name, ["token"] = tok });
                    };
                    _jobs[name] = timer;
                    timer.Start();
                    break;
                case "cancelTimer":
                    // Cancelling an unknown channel does nothing.
                    if (root.TryGetProperty("channel", out var cancelNode) && _jobs.Remove(cancelNode.GetString() ?? "", out var cancelTimer)) cancelTimer.Stop();
                    break;
                case "acceptedStore":
                    if (root.TryGetProperty("index", out var index) && index.TryGetInt32(out var idx)) _store.Accept(idx);
                    break;
                case "save":
                    if (!root.TryGetProperty("payload", out var payload)) break;
                    // A failed store write is reported to the page as "saveError" rather than
                    // thrown.
                    try { _store.Save(payload); } catch { SendPet(new Dictionary<string, object?> { ["type"] = "saveError" }); }
                    break;
                case "status":
                    if (!root.TryGetProperty("payload", out var status) || status.ValueKind != JsonValueKind.Object) break;
                    var prevNight = IsNightLocked();
                    // Values are cloned because the parsed document is disposed when this handler
                    // returns.
                    _latestStatus = status.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
                    _settingsWindow?.Send(new Dictionary<string, object?> { ["type"] = "status", ["payload"] = status.Clone() });
                    var nowNight = IsNightLocked();
                    // Only a change in night lock pushes chat state and starts the sleep or wake
                    // sync.
                    if (prevNight != nowNight)
                    {
                        PushChatState();
                        _ = HandleSleepTransitionAsync(nowNight);
                    }
                    break;
                case "settings":
                    ShowSettings("routine");
                    break;
                case "openChat":
                    OpenChat();
                    break;
                case "hide":
                    HidePet();
                    break;
                case "show":
                    ShowPet();
                    break;
                case "quit":
                    QuitApp();
                    break;
                case "quiet":
                    // The quiet request is echoed back to the page with a boolean "today" flag.
                    var today = root.TryGetProperty("today", out var tNode) && tNode.ValueKind == JsonValueKind.True;
                    SendPet(new Dictionary<string, object?> { ["type"] = "quiet", ["today"] = today });
                    break;
                case "unmute":
                    UnmuteReminders();
                    break;
                case "bubbleVisibility":
                    _bubbleVisible = root.TryGetProperty("visible", out var bv) && bv.ValueKind == JsonValueKind.True;
                    // The rectangle is kept only while visible; an invalid one becomes null and
                    // BubbleHitRect uses the default.
                    _bubbleRect = _bubbleVisible && root.TryGetProperty("rect", out var br) ? ReadRect(br) : null;
                    UpdateMousePassthrough(refreshViewport: false);
                    break;
                case "subjectBounds":
                    // 前端上报的猫身体实测矩形（DIP），视口尺寸与窗口一致时才采用。
                    if (root.TryGetProperty("viewportWidth", out var vw) && root.TryGetProperty("viewportHeight", out var vh) &&
                        Math.Abs(vw.GetDouble() - Width) < 4 && Math.Abs(vh.GetDouble() - Height) < 4 &&
                        root.TryGetProperty("rect", out var rectNode) && ReadRect(rectNode) is { } r)
                    {
                        // Clipped to the window; a rectangle entirely outside is ignored.
                        r.Intersect(new Rect(0, 0, Width, Height));
                        if (r.IsEmpty) break;
                        _liveSubjectRect = r;
                        // The scale is stored with the rectangle so ResizePanel can drop it after
                        // a scale change.
                        _liveSubjectScale = _scale;
                        UpdateMousePassthrough(refreshViewport: false);
                    }
                    break;
                case "runPresentation":
                    if (!root.TryGetProperty("active", out var presentationActive)) break;
                    var active = presentationActive.ValueKind == JsonValueKind.True;
                    _runPresentation = active;
                    var presentationWidth = root.TryGetProperty("width", out var pwNode) ? pwNode.GetDouble() : 480;
                    // An active presentation width is clamped to 480–640, with a non-finite value
                    // treated as 480; an inactive one resets to 288 and the bottom padding to 0.
                    _presentationWidth = active
                        ? Math.Clamp(double.IsFinite(presentationWidth) ? presentationWidth : 480, 480, 640)
                        : 288;
                    _presentationBottom = active ? 48 : 0;
                    if (active)
                    {
                        // Footprint values from the page are clamped: width 144–640, top -132–0,
                        // bottom 0–48, horizontal offset -160–160, each with a default when
                        // absent.
                        var hitWidth = Math.Clamp(
                            root.TryGetProperty("hitWidth", out var hitWidthNode) ? hitWidthNode.GetDouble() : 288,
                            144, 640);
                        var hitTop = Math.Clamp(
                            root.TryGetProperty("hitTop", out var hitTopNode) ? hitTopNode.GetDouble() : -24,
                            -132, 0);
                        var hitBottom = Math.Clamp(
                            root.TryGetProperty("hitBottom", out var hitBottomNode) ? hitBottomNode.GetDouble() : 0,
                            0, 48);
                        var hitOffset = Math.Clamp(
                            root.TryGetProperty("hitOffsetX", out var hitOffsetNode) ? hitOffsetNode.GetDouble() : 0,
                            -160, 160);
                        _presentationFootprint = new CanvasFootprint(
                            hitWidth, hitTop, hitBottom, hitOffset);
                    }
                    ResizePanel();
                    break;
                case "resizePet":
                    if (!root.TryGetProperty("scale", out var scale)) break;
                    var newScale = scale.GetDouble();
                    // Scales outside 0.75–1.5 are ignored, leaving size and position unchanged.
                    if (newScale < 0.75 || newScale > 1.5) break;
                    _scale = newScale;
                    ResizePanel();
                    UpdateMenuViewport();
                    break;
                case "wheelVisibility":
                    if (!root.TryGetProperty("visible", out var visible) || !root.TryGetProperty("session", out var session)) break;
                    var open = visible.ValueKind == JsonValueKind.True;
                    var sess = session.GetInt32();
                    // A message matching the current state is ignored, so the wheel home is not
                    // captured twice.
                    if (open == WheelOpen) return;
                    if (open)
                    {
                        // The paw point is taken before resizing so the wheel layout is anchored
                        // where the cat stood.
                        _wheelHome = PawPoint();
                        _wheelSession = sess;
                        // 记录菜单打开瞬间已按住的鼠标，避免被当作一次点空白。
                        _prevOutsideLeftDown = NativeMethods.IsLeftMouseButtonDown();
                        _prevOutsideRightDown = NativeMethods.IsRightMouseButtonDown();
                        ResizePanel();
                        UpdateMenuViewport();
                    }
                    else
                    {
                        // All wheel state is cleared and the panel is rebuilt around the saved
                        // paw, returning the cat to where it stood before the wheel opened.
                        var restore = _wheelHome;
                        _wheelHome = null;
                        _wheelSession = null;
                        _wheelExtent = null;
                        _wheelSubject = null;
                        _wheelHitRects.Clear();
                        _wheelPositionReady = false;
                        ResizePanel(restorePaw: restore);
                        UpdateMenuViewport();
                    }
                    break;
                case "wheelGeometry":
                    // Geometry is accepted only for the current session and for a viewport within
                    // 4 DIP of the window size, so it matches the present layout.
                    if (!WheelOpen || !root.TryGetProperty("session", out var gsess) || gsess.GetInt32() != _wheelSession) return;
                    if (!root.TryGetProperty("viewportWidth", out var gvw) || !root.TryGetProperty("viewportHeight", out var gvh) ||
                        Math.Abs(gvw.GetDouble() - Width) >= 4 || Math.Abs(gvh.GetDouble() - Height) >= 4) return;
                    // More than 32 hit rectangles, or a missing extent, subject or rects array,
                    // rejects the whole message.
                    if (!root.TryGetProperty("extent", out var extentNode) || !root.TryGetProperty("subject", out var subjectNode) ||
                        !root.TryGetProperty("rects", out var rectsNode) || rectsNode.ValueKind != JsonValueKind.Array || rectsNode.GetArrayLength() > 32)
                        return;
                    if (ReadRect(extentNode) is not { } extent || ReadRect(subjectNode) is not { } subject) return;
                    _wheelExtent = extent;
                    _wheelSubject = subject;
                    var bounds = new Rect(0, 0, Width, Height);
                    // Invalid entries are skipped; valid ones are inflated by 6 DIP, clipped to
                    // the window, and dropped if the clip leaves nothing.
                    _wheelHitRects = rectsNode.EnumerateArray()
                        .Select(ReadRect)
                        .Where(r => r.HasValue)
                        .Select(r => { var v = r!.Value; v.Inflate(6, 6); return Rect.Intersect(v, bounds); })
                        .Where(r => !r.IsEmpty)
                        .ToList();
                    UpdateMenuViewport();
                    UpdateMousePassthrough();
                    SyncChatWindow();
                    // The page is told once per session that the wheel has been placed, after the
                    // first accepted geometry.
                    if (_wheelPositionReady) return;
                    _wheelPositionReady = true;
                    SendPet(new Dictionary<string, object?> { ["type"] = "wheelPositioned", ["session"] = _wheelSession!.Value });
                    break;
                case "safeEdge":
                    AnchorToBottom();
                    break;
                case "settingsResult":
                    // The whole message, including its type, is forwarded unchanged to the
                    // settings window if one exists.
                    _settingsWindow?.Send(root.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone()));
                    break;
                case "winPointerDown":
                {
                    if (WheelOpen) break;
                    if (!root.TryGetProperty("clientX", out var cx) || !root.TryGetProperty("clientY", out var cy)) break;
                    var clientX = cx.GetDouble();
                    var clientY = cy.GetDouble();
                    var clientPoint = new Point(clientX, clientY);
                    var hitPetTouch = root.TryGetProperty("hitPetTouch", out var hitNode) && hitNode.ValueKind == JsonValueKind.True;
                    // A press starts drag tracking only if the page marks it on the pet touch zone
                    // or it falls within the subject padded by 10 DIP.
                    if (!hitPetTouch && !HitSubjectRect(10).Contains(clientPoint)) break;
                    if (!NativeMethods.GetCursorPos(out var cursor)) break;
                    _isDraggingPointer = true;
                    _pointerDragged = false;
                    _pointerReleaseTicks = 0;
                    _dragStartCursorPx = cursor;
                    _dragLastCursorPx = cursor;
                    // The grab offset comes from the native cursor when available, otherwise from
                    // the page's client coordinates.
                    _dragGrabOffsetDip = TryGetLocalCursorDip(out var grabLocal) ? grabLocal : clientPoint;
                    _dragDirection.Reset();
                    // Click-through is turned off at once so the window keeps receiving input for
                    // the drag before the next poll.
                    NativeMethods.SetClickThrough(_hwnd, false);
                    break;
                }
                case "winDragMove":
                    // Page move events add drag updates between polls; UpdatePetDragFromCursor
                    // ignores them when no drag is active.
                    UpdatePetDragFromCursor();
                    break;
                case "winPointerUp":
                {
                    if (!_isDraggingPointer) return;
                    var jsDragged = root.TryGetProperty("dragged", out var draggedNode) && draggedNode.ValueKind == JsonValueKind.True;
                    var jsCanceled = root.TryGetProperty("canceled", out var canceledNode) && canceledNode.ValueKind == JsonValueKind.True;
                    var jsHit = root.TryGetProperty("hitPetTouch", out var hitNode) && hitNode.ValueKind == JsonValueKind.True;
                    // The page's flags are used here, so a release on the pet's touch zone or a
                    // canceled pointer produces no "petClick".
                    CompletePetDrag(jsCanceled, jsHit, jsDragged);
                    break;
                }
                case "winRightClick":
                    if (root.TryGetProperty("clientX", out var rcx) && root.TryGetProperty("clientY", out var rcy))
                    {
                        var rp = new Point(rcx.GetDouble(), rcy.GetDouble());
                        var hitPetTouch = root.TryGetProperty("hitPetTouch", out var hitNode) && hitNode.ValueKind == JsonValueKind.True;
                        // With the wheel closed the right click must be on the pet; with the wheel
                        // open any right click is accepted.
                        if (!WheelOpen && !hitPetTouch && !HitSubjectRect(12).Contains(rp)) break;
                        // The window is brought to the foreground and activated before the page
                        // opens its context menu.
                        if (_hwnd != IntPtr.Zero) NativeMethods.SetForegroundWindow(_hwnd);
                        Activate();
                        SendPet(new Dictionary<string, object?> { ["type"] = "petContextMenu" });
                    }
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Every check passes the current cloud session token to the updater.
    /// </summary>
    private Task CheckForUpdateAsync(bool manual) => _updater.CheckAsync(_chatClient.GetCloudSessionToken(), manual);

    public void OpenUpdateCheck()
    {
        ShowSettings("home");
        _ = CheckForUpdateAsync(manual: true);
    }

    private void EnforceMandatoryUpdate()
    {
        // Outside dev mode the pet is hidden and the flag set; in dev mode only the settings page
        // is opened.
        if (!DevModeEnabled)
        {
            _updateRequired = true;
            HidePet();
        }
        ShowSettings("home");
        _settingsWindow?.Send(new Dictionary<string, object?>
        {
            ["type"] = "updateState",
            ["payload"] = _updater.StatePayload(),
        });
    }

    public void ShowPet()
    {
        // While a mandatory update is pending, showing the pet is refused and settings open
        // instead.
        if (_updateRequired && !DevModeEnabled)
        {
            ShowSettings("home");
            return;
        }
        _petHidden = false;
        // Clamping before Show means a monitor change while hidden does not bring the pet back
        // off-screen.
        ClampPosition();
        if (!IsVisible) Show();
        Topmost = true;
        UpdateMousePassthrough(refreshViewport: true);
        // 与 Swift Controller.showPet → sendTick 立即推送快照一致：菜单「显示猫咪」的
        // CustomEvent 时序在窗口隐藏期间可能丢失，光等 1 秒一拍会让猫停在上一帧不动。
        SendTick(resumed: true);
        PushHomeChatState();
    }

    public void HidePet()
    {
        // The hidden flag is set before the tick so the page receives hidden = true and pauses its
        // input sources.
        _petHidden = true;
        CloseChatWindow();
        NativeMethods.SetClickThrough(_hwnd, true);
        Hide();
        CancelAllTimers();
        SendTick(); // 同步前端（隐藏期暂停所有输入源）
        PushHomeChatState();
    }

    public void OpenDemo()
    {
        if (_updateRequired && !DevModeEnabled)
        {
            ShowSettings("home");
            return;
        }
        // ShowPet runs first, so the demo message reaches a visible pet.
        ShowPet();
        SendPet(new Dictionary<string, object?> { ["type"] = "openDemo" });
    }

    public void QuietToday()
    {
        SendPet(new Dictionary<string, object?> { ["type"] = "quiet", ["today"] = true });
    }

    public void UnmuteReminders()
    {
        SendPet(new Dictionary<string, object?> { ["type"] = "unmute" });
    }

    public void QuitApp()
    {
        // Presence is flushed and the position saved before teardown, while the chat client and
        // prefs are still in use.
        FlushCloudPresence(force: true);
        SaveOrigin();
        _tickTimer.Stop();
        _mouseTimer.Stop();
        _updateCheckTimer.Stop();
        _updater.Dispose();
        CancelAllTimers();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _chatWindow?.ForceClose();
        _settingsWindow?.ForceClose();
        // Must be set before Close, otherwise OnClosing would cancel the close and just hide the
        // window.
        _allowClose = true;
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Chooses the chat window's x position and tail side; the y position puts the chat's bottom 78
    /// DIP below catTop, clamped with 8 DIP margins, and the result is applied in pixels once the
    /// handle exists.
    /// </summary>
    private void PositionChatWindow(ChatWindow window, bool allowSideFlip = true)
    {
        var width = window.Width;
        var height = window.Height;
        var side = _chatTailSide;
        var petRect = new Rect(CurrentWindowOriginDip(), new Size(Width, Height));
        var visible = CurrentWorkArea();
        var paw = PawPoint();
        var catTop = paw.Y - 114 * _scale;
        string chosenSide = side;
        double idealX;
        // Example at scale 1 with the paw at Y 700 and a chat 400 DIP tall: catTop = 586 and topY
        // = 586 + 78 - 400 = 264.
        var topY = Math.Clamp(catTop + 78 - height, visible.Top + 8, visible.Bottom - height - 8);
        if (WheelOpen)
        {
            var bodyMinX = _wheelExtent is { } e ? petRect.X + e.Left : (paw.X - 185 * _scale);
            var bodyMaxX = _wheelExtent is { } e2 ? petRect.X + e2.Right : (paw.X + 185 * _scale);
            var panelTopY = _wheelExtent is { } e3 ? petRect.Y + e3.Top : (catTop - 120 * _scale);
            var rightX = bodyMinX - 14 - width;
            var leftX = bodyMaxX + 14;
            var rightSpace = rightX >= visible.Left + 8;
            var leftSpace = leftX + width <= visible.Right - 8;
            // With the wheel open, the preference order is: left if it is the current side and
            // fits, then right, then left, then above the wheel, then the side with more free
            // space.
            if (_chatTailSide == "left" && leftSpace) { idealX = leftX; chosenSide = "left"; }
            else if (rightSpace) { idealX = rightX; chosenSide = "right"; }
            else if (leftSpace) { idealX = leftX; chosenSide = "left"; }
            else if (panelTopY - 14 - height >= visible.Top + 8) { idealX = Math.Clamp(paw.X - width / 2, visible.Left + 8, visible.Right - width - 8); topY = panelTopY - 14 - height; }
            else if (bodyMinX - visible.Left >= visible.Right - bodyMaxX) { idealX = visible.Left + 8; chosenSide = "right"; }
            else { idealX = visible.Right - width - 8; chosenSide = "left"; }
        }
        else
        {
            // Example at scale 1 with the paw at X 800 and a chat 360 DIP wide: rightX = 800 - 50
            // - 360 + 4 = 394 and leftX = 754.
            var tailTouchingSpace = 50 * _scale;
            var rightX = paw.X - tailTouchingSpace - width + 4;
            var leftX = paw.X + tailTouchingSpace - 4;
            if (!allowSideFlip)
            {
                chosenSide = _chatTailSide;
                idealX = Math.Clamp(chosenSide == "right" ? rightX : leftX, visible.Left + 8, visible.Right - width - 8);
            }
            else if (rightX >= visible.Left + 8)
            {
                idealX = rightX;
                chosenSide = "right";
            }
            else
            {
                idealX = Math.Clamp(leftX, visible.Left + 8, visible.Right - width - 8);
                chosenSide = "left";
            }
        }
        var xDip = Math.Round(idealX);
        var yDip = Math.Round(topY);
        var (scaleH, scaleV) = GetDpiScale();
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
            NativeMethods.MoveWindowPixels(handle, (int)Math.Round(xDip * scaleH), (int)Math.Round(yDip * scaleV));
        else
        {
            if (!double.IsFinite(window.Left) || Math.Abs(window.Left - xDip) > 0.5) window.Left = xDip;
            if (!double.IsFinite(window.Top) || Math.Abs(window.Top - yDip) > 0.5) window.Top = yDip;
        }
        _chatTailSide = chosenSide;
        // The chat page is told about a side change only, so its tail can point toward the cat.
        if (_chatTailSide != side) window.Send(new Dictionary<string, object?> { ["type"] = "chatSide", ["side"] = _chatTailSide });
    }

    /// <summary>轮盘移动/缩放后把已打开的聊天气泡重新贴到猫咪侧面。</summary>
    private void SyncChatWindow()
    {
        // Only a visible chat window is repositioned, so a hidden one keeps its old place until
        // OpenChat.
        if (_chatWindow is { IsVisible: true })
            PositionChatWindow(_chatWindow);
    }

    private void CloseChatWindow()
    {
        // Hiding keeps the ChatWindow instance, so OpenChat reuses it instead of creating a new
        // one.
        _chatWindow?.Hide();
    }

    private void FlushCloudPresence(bool force)
    {
        if (!_chatClient.HasCloudSession() || string.IsNullOrEmpty(_presenceDay)) return;
        // Normal reports go out every 180 counted seconds; example: 360 counted with 180 reported
        // sends 360.
        if (!force && _presenceSecondsToday - _lastReportedPresenceSeconds < 180) return;
        // A forced flush returns only when the count is 0 or less; with 500 counted and 500
        // already reported, it sends 500 again.
        if (_presenceSecondsToday <= _lastReportedPresenceSeconds && (!force || _presenceSecondsToday <= 0)) return;

        var seconds = _presenceSecondsToday;
        var day = _presenceDay;
        // The count is marked as reported before the asynchronous call starts, and the returned
        // task is not awaited.
        _lastReportedPresenceSeconds = seconds;
        _ = _chatClient.ReportCloudPresenceAsync(day, seconds);
    }

    /// <summary>
    /// Combines chat client config with night lock, dev mode and hidden state into one payload
    /// shared by the chat and home panels.
    /// </summary>
    private Dictionary<string, object?> BuildChatStatePayload()
    {
        var config = _chatClient.StatusDictionary();
        return new Dictionary<string, object?>
        {
            ["hasKey"] = config["hasKey"],
            ["cloudActivated"] = config["cloudActivated"],
            ["baseUrl"] = config["baseUrl"],
            ["model"] = config["model"],
            ["thinkingDisabled"] = config["thinkingDisabled"],
            ["systemPrompt"] = config["systemPrompt"],
            ["userNickname"] = config["userNickname"],
            ["askedNickname"] = config["askedNickname"],
            ["nightLocked"] = IsNightLocked(),
            ["devMode"] = DevModeEnabled,
            ["petHidden"] = _petHidden,
        };
    }

    private void PushHomeChatState()
    {
        if (_settingsWindow is null) return;
        _settingsWindow.Send(new Dictionary<string, object?>
        {
            ["type"] = "homeChatState",
            ["payload"] = BuildChatStatePayload(),
        });
    }

    /// <summary>
    /// Sends the same payload to the chat window and the settings home panel, whichever of them
    /// exist.
    /// </summary>
    private void PushChatState()
    {
        var payload = BuildChatStatePayload();
        _chatWindow?.Send(new Dictionary<string, object?>
        {
            ["type"] = "chatState",
            ["payload"] = payload,
        });
        // 同步到主页聊天面板
        _settingsWindow?.Send(new Dictionary<string, object?>
        {
            ["type"] = "homeChatState",
            ["payload"] = payload,
        });
    }

    /// <summary>
    /// Entering sleep syncs the wake and sleep times to the cloud; waking either runs the cloud
    /// wake and pushes history, or flushes the local sleep queue; any exception is caught and
    /// dropped.
    /// </summary>
    private async Task HandleSleepTransitionAsync(bool isSleeping)
    {
        try
        {
            var (wakeAt, sleepAt) = CurrentSleepWindow();
            if (isSleeping)
            {
                await _chatClient.SyncCloudScheduleAsync(wakeAt, sleepAt);
            }
            else
            {
                if (_chatClient.HasCloudSession())
                {
                    var result = await _chatClient.TriggerCloudWakeAndSyncAsync();
                    if (result.TryGetValue("ok", out var okVal) && okVal is bool ok && ok && _chatWindow != null)
                    {
                        result["forceRefresh"] = true;
                        PushChatState();
                        _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatHistory", ["payload"] = result });
                        // If the cloud still reports pending sleep messages, history is fetched
                        // again after 3 s.
                        if (result.TryGetValue("hasPendingSleep", out var pending) && pending is bool b && b)
                        {
                            await Task.Delay(3000);
                            await RefreshChatHistoryAsync(forceRefresh: true);
                        }
                    }
                }
                else
                {
                    var liveActivity = _latestStatus.TryGetValue("liveActivity", out var la) && la.ValueKind == JsonValueKind.String ? la.GetString() : null;
                    var phaseLabel = _latestStatus.TryGetValue("phase", out var ph) && ph.ValueKind == JsonValueKind.Object && ph.TryGetProperty("label", out var pl) && pl.ValueKind == JsonValueKind.String ? pl.GetString() : null;
                    // Without a cloud session, the local queue is flushed with the current
                    // activity and phase label, and history is refreshed only when something was
                    // flushed.
                    if (await _chatClient.FlushLocalSleepQueueAsync(liveActivity, phaseLabel))
                        await RefreshChatHistoryAsync(forceRefresh: true);
                }
            }
        }
        catch { }
    }

    private async Task RefreshChatHistoryAsync(bool forceRefresh = false)
    {
        if (_chatWindow is null) return;
        // The page generation is captured so results arriving after the chat page reloaded or
        // closed are discarded.
        int readyGen = _chatWindow.PageGeneration;
        var isSleeping = IsNightLocked();

        if (_chatClient.HasCloudSession())
        {
            var result = await _chatClient.SyncCloudHistoryAsync(isSleeping);
            if (_chatWindow is null || _chatWindow.PageGeneration != readyGen) return;
            // An invalid session only refreshes chat state so the page can show its signed-out
            // view.
            if (result.TryGetValue("code", out var c) && c as string == "session_invalid") { PushChatState(); return; }
            if (result.TryGetValue("ok", out var okVal) && okVal is bool ok && ok)
            {
                if (forceRefresh) result["forceRefresh"] = true;
                PushChatState();
                _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatHistory", ["payload"] = result });
                var hasCloudSleepQueue = !isSleeping
                    && result.TryGetValue("hasPendingSleep", out var cloudPending)
                    && cloudPending is bool cloudPendingFlag
                    && cloudPendingFlag;
                // While awake and the cloud reports pending sleep messages, it re-fetches after 3
                // s, repeating until none remain or the page changes.
                if (hasCloudSleepQueue)
                {
                    await Task.Delay(3000);
                    if (_chatWindow is not null && _chatWindow.PageGeneration == readyGen)
                        await RefreshChatHistoryAsync(forceRefresh: true);
                }
            }
        }
        else
        {
            var messages = _chatClient.PrepareLocalOpenChatHistory(isSleeping);
            // Local history is sent only if there are messages or a refresh is forced.
            if (messages.Count > 0 || forceRefresh)
            {
                var profile = _chatClient.LoadUserProfile();
                _chatWindow?.Send(new Dictionary<string, object?>
                {
                    ["type"] = "chatHistory",
                    ["payload"] = new Dictionary<string, object?>
                    {
                        ["ok"] = true,
                        ["messages"] = messages,
                        ["userNickname"] = profile.Nickname,
                        ["askedNickname"] = profile.AskedNickname,
                        ["historyOnly"] = false,
                        ["forceRefresh"] = forceRefresh,
                    },
                });
            }
        }
    }

    /// <summary>
    /// The first open creates the chat window and returns early, leaving state and history to the
    /// page's "chatReady"; later opens push state, open and focus messages and a forced history
    /// refresh.
    /// </summary>
    public async void OpenChat()
    {
        if (_updateRequired && !DevModeEnabled)
        {
            ShowSettings("home");
            return;
        }
        ShowPet();
        if (_chatWindow is null)
        {
            _chatWindow = new ChatWindow(OnChatWebMessage)
            {
                Owner = this,
            };
            // Positioned before Show using WPF Left/Top, after Show through the new handle in
            // pixels, and once more after the page initializes.
            PositionChatWindow(_chatWindow);
            _chatWindow.Show();
            PositionChatWindow(_chatWindow);
            _chatWindow.FocusBrowser();
            await _chatWindow.EnsureInitializedAsync();
            PositionChatWindow(_chatWindow);
            _chatWindow.FocusBrowser();
            return;
        }

        PositionChatWindow(_chatWindow);
        _chatWindow.Show();
        PositionChatWindow(_chatWindow);
        _chatWindow.FocusBrowser();
        PushChatState();
        _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatOpen", ["side"] = _chatTailSide });
        _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatFocus" });
        await RefreshChatHistoryAsync(forceRefresh: true);
    }

    private async void OnChatWebMessage(JsonElement body)
    {
        if (!body.TryGetProperty("type", out var t)) return;
        var type = t.GetString();
        switch (type)
        {
            // Focuses the chat browser on interaction when the visible chat window is not the
            // active one.
            case "winChatInteract":
                if (_chatWindow is { IsVisible: true } && !_chatWindow.IsActive)
                    _chatWindow.FocusBrowser();
                break;
            case "winChatDragDown":
                StartChatDrag();
                break;
            case "winChatDragUp":
                CompleteChatDrag();
                break;
            case "chatReady":
                PushChatState();
                _chatWindow?.Send(new Dictionary<string, object?> { ["type"] = "chatOpen", ["side"] = _chatTailSide });
                _chatWindow?.Send(new Dictionary<string, object?> { ["type"] = "chatFocus" });
                await RefreshChatHistoryAsync();
                break;
            case "chatActivate":
                if (!body.TryGetProperty("code", out var codeNode) || codeNode.ValueKind != JsonValueKind.String) break;
                // The activation result is dropped if the chat page changed while waiting.
                var actGen = _chatWindow?.PageGeneration ?? 0;
                var actResult = await _chatClient.ActivateCloudAccountAsync(codeNode.GetString() ?? "");
                if (_chatWindow is null || _chatWindow.PageGeneration != actGen) break;
                PushChatState();
                _chatWindow.Send(new Dictionary<string, object?>
                {
                    ["type"] = "chatActivateResult",
                    ["payload"] = actResult,
                });
                if (actResult.TryGetValue("ok", out var okAct) && okAct is true)
                {
                    // A successful activation starts today's presence day immediately,
                    // force-flushes it, and triggers a silent update check.
                    _presenceDay = DateTime.Now.ToString("yyyy-MM-dd");
                    FlushCloudPresence(force: true);
                    _ = CheckForUpdateAsync(manual: false);
                }
                break;
            case "chatClear":
                // Local history is cleared synchronously and the cloud clear is started without
                // waiting.
                _chatClient.ClearLocalChatHistory();
                _ = _chatClient.ClearCloudHistoryAsync();
                break;
            case "chatOpenSettings":
                if (!DevModeEnabled) break;
                ShowSettings("chat");
                break;
            case "chatClose":
                CloseChatWindow();
                break;
            case "chatAskedNickname":
                _chatClient.MarkAskedNickname();
                _ = _chatClient.MarkCloudAskedNicknameAsync();
                break;
            case "chatSend":
                if (!body.TryGetProperty("message", out var bodyMsg) || !body.TryGetProperty("requestId", out var bodyRid)) return;
                var text = bodyMsg.GetString() ?? "";
                // 缺失或非正整数的 requestId 静默忽略
                var requestId = bodyRid.GetInt32();
                if (requestId <= 0) return;
                var awaitingNickname = body.TryGetProperty("awaitingNickname", out var awaitingNicknameNode) && awaitingNicknameNode.ValueKind == JsonValueKind.True;
                var generation = _chatWindow?.PageGeneration ?? 0;
                // Night lock, or a message the page flags as a sleep message, routes the text to
                // the sleep queue instead of a chat reply.
                if (IsNightLocked() || (body.TryGetProperty("sleepMessage", out var sleepMessageNode) && sleepMessageNode.ValueKind == JsonValueKind.True))
                {
                    var (wakeAt, sleepAt) = CurrentSleepWindow();
                    var sleepResult = await _chatClient.SendSleepMessageAsync(text, wakeAt, sleepAt);
                    if (_chatWindow is null || _chatWindow.PageGeneration != generation) return;
                    // The reply carries the page's requestId so the page can match it to the
                    // message it sent.
                    sleepResult["requestId"] = requestId;
                    _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatReply", ["payload"] = sleepResult });
                    PushChatState();
                    if (sleepResult.TryGetValue("code", out var sleepCode) && sleepCode as string == "update_required") _ = CheckForUpdateAsync(manual: false);
                    return;
                }
                var history = new List<Dictionary<string, string>>();
                if (body.TryGetProperty("history", out var hNode) && hNode.ValueKind == JsonValueKind.Array)
                {
                    // Only the last 40 history entries are used; entries without both role and
                    // content are skipped.
                    foreach (var item in hNode.EnumerateArray().TakeLast(40))
                        if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("role", out var r) && item.TryGetProperty("content", out var c))
                        {
                            var it = new Dictionary<string, string> { ["role"] = r.GetString() ?? "", ["content"] = c.GetString() ?? "" };
                            if (item.TryGetProperty("reasoningContent", out var rc) && rc.ValueKind == JsonValueKind.String)
                                it["reasoningContent"] = rc.GetString() ?? "";
                            history.Add(it);
                        }
                }
                string? liveActivity = null;
                if (_ready && Browser.CoreWebView2 != null)
                {
                    try
                    {
                        // The script result is JSON text; a JSON null deserializes to null, and a
                        // failed call leaves liveActivity unset.
                        var json = await Browser.CoreWebView2.ExecuteScriptAsync("window.__fuGui?.liveActivity?.() ?? null");
                        liveActivity = JsonSerializer.Deserialize<string>(json);
                    }
                    catch { }
                }
                // When the page gives no activity, the last status payload's liveActivity is used
                // instead.
                if (string.IsNullOrWhiteSpace(liveActivity) &&
                    _latestStatus.TryGetValue("liveActivity", out var la) &&
                    la.ValueKind == JsonValueKind.String)
                    liveActivity = la.GetString();
                string? phaseLabel = null;
                if (_latestStatus.TryGetValue("phase", out var ph) &&
                    ph.ValueKind == JsonValueKind.Object &&
                    ph.TryGetProperty("label", out var pl) &&
                    pl.ValueKind == JsonValueKind.String)
                    phaseLabel = pl.GetString();
                var result = await _chatClient.SendChatAsync(history, text, liveActivity, phaseLabel, awaitingNickname);
                if (_chatWindow is null || _chatWindow.PageGeneration != generation) return;
                result["requestId"] = requestId;
                _chatWindow.Send(new Dictionary<string, object?> { ["type"] = "chatReply", ["payload"] = result });
                PushChatState();
                // A reply coded "update_required" starts a silent update check.
                if (result.TryGetValue("code", out var codeVal) && codeVal as string == "update_required") _ = CheckForUpdateAsync(manual: false);
                break;
        }
    }

    private static void BringWindowToFront(Window window)
    {
        // A minimized window is restored first, since Show and Activate alone leave it minimized.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
        if (!window.Topmost)
        {
            // Setting Topmost on and then off raises the window above others without leaving it
            // topmost.
            window.Topmost = true;
            window.Topmost = false;
        }
    }

    public async void ShowSettings(string tab)
    {
        // Mandatory updates force the home tab, and an empty tab name also means home.
        var normalized = _updateRequired && !DevModeEnabled ? "home" : string.IsNullOrEmpty(tab) ? "home" : tab;
        // Outside dev mode the dev-only tabs "words", "chat" and "preview" fall back to home.
        var requested = !DevModeEnabled && (normalized == "words" || normalized == "chat" || normalized == "preview") ? "home" : normalized;
        if (_settingsWindow is not null)
        {
            // 正常退出只 Hide；再次打开时必须把已存在的设置窗拉回前台。
            BringWindowToFront(_settingsWindow);
            // A reused window gets all state again because it may have been hidden while values
            // changed.
            _settingsWindow.Send(new Dictionary<string, object?>
            {
                ["type"] = "devMode",
                ["enabled"] = DevModeEnabled,
            });
            _settingsWindow.Send(new Dictionary<string, object?>
            {
                ["type"] = "state",
                ["payload"] = _latestStatus,
            });
            PushHomeChatState();
            _settingsWindow.Send(new Dictionary<string, object?>
            {
                ["type"] = "updateState",
                ["payload"] = _updater.StatePayload(),
            });
            if (DevModeEnabled)
            {
                _settingsWindow.Send(new Dictionary<string, object?>
                {
                    ["type"] = "chatConfig",
                    ["payload"] = _chatClient.StatusDictionary(),
                });
            }
            if (_settingsWindow.IsReady)
            {
                _settingsWindow.Send(new Dictionary<string, object?>
                {
                    ["type"] = "selectTab",
                    ["tab"] = requested,
                });
                // 再点菜单直接切回「家」并聚焦内页可输入昵称的首块，与 Swift focusOnProfile 一致。
                if (requested == "home")
                    _settingsWindow.Send(new Dictionary<string, object?> { ["type"] = "homeFocus" });
            }
            else _pendingSettingsTab = requested;
            return;
        }
        _pendingSettingsTab = requested;
        // The second argument runs when the settings window closes: it stops debug playback and
        // resets preview scaling on the pet.
        _settingsWindow = new SettingsWindow(OnSettingsWebMessage, () =>
        {
            SendPet(new Dictionary<string, object?>
            {
                ["type"] = "debug",
                ["stop"] = true,
            });
            SendPet(new Dictionary<string, object?>
            {
                ["type"] = "previewScale",
                ["reset"] = true,
            });
            // 必更窗口（非开发者）关闭= 退出应用。
            if (_updateRequired && !DevModeEnabled)
                Dispatcher.BeginInvoke(new Action(QuitApp));
        });
        BringWindowToFront(_settingsWindow);
        // The tab is selected later, when the page sends "settingsReady".
        await _settingsWindow.EnsureInitializedAsync();
    }

    /// <summary>
    /// Handles settings page messages; several of them apply only in dev mode and are ignored
    /// otherwise.
    /// </summary>
    private async void OnSettingsWebMessage(JsonElement body)
    {
        if (!body.TryGetProperty("type", out var typeNode)) return;
        var type = typeNode.GetString();
        switch (type)
        {
            case "quitForUpdate":
                QuitApp();
                break;
            case "applySettings":
                if (!body.TryGetProperty("payload", out var payload)) break;
                // The payload is cloned because the message element does not outlive this handler.
                SendPet(new Dictionary<string, object?> { ["type"] = "applySettings", ["payload"] = payload.Clone() });
                break;
            case "startUpdateInstall":
                await _updater.StartInstallAsync(_chatClient.GetCloudSessionToken());
                break;
            case "openUpdateBrowser":
                _updater.OpenDownloadInBrowser();
                break;
            case "previewAction":
                // 用桌宠窗口预览偏好面板选中的动作素材。
                if (!DevModeEnabled) break;
                ShowPet();
                // The whole message, type included, is forwarded to the pet page for preview.
                SendPet(body.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone()));
                break;
            case "previewScale":
                // 设置窗口缩放输入→桌宠实时变倍（0.75–1.5 钳制）。
                if (body.TryGetProperty("reset", out var resetNode) && resetNode.ValueKind == JsonValueKind.True)
                {
                    SendPet(new Dictionary<string, object?> { ["type"] = "previewScale", ["reset"] = true });
                    break;
                }
                // A missing, non-numeric or out-of-range scale is ignored; a valid one first makes
                // a hidden pet visible.
                if (!body.TryGetProperty("scale", out var scaleNode) || !scaleNode.TryGetDouble(out var newScale) || newScale < 0.75 || newScale > 1.5) break;
                if (_petHidden) ShowPet();
                SendPet(new Dictionary<string, object?> { ["type"] = "previewScale", ["scale"] = newScale });
                break;
            case "debug":
                if (!DevModeEnabled) break;
                ShowPet();
                SendPet(body.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone()));
                break;
            case "quiet":
                var today = body.TryGetProperty("today", out var todayNode) && todayNode.ValueKind == JsonValueKind.True;
                SendPet(new Dictionary<string, object?> { ["type"] = "quiet", ["today"] = today });
                break;
            case "unmute":
                UnmuteReminders();
                break;
            case "importSettings":
                ImportSettings();
                break;
            case "exportSettings":
                ExportSettings();
                break;
            case "saveChatConfig":
                if (!DevModeEnabled) break;
                if (!body.TryGetProperty("payload", out var chatPayload)) break;
                try
                {
                    _chatClient.SaveConfig(chatPayload);
                    var chatConfig = _chatClient.StatusDictionary();
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "chatConfigResult",
                        ["ok"] = true,
                        ["message"] = "AI 聊天设置已保存。",
                        ["config"] = chatConfig,
                    });
                }
                catch (Exception ex)
                {
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "chatConfigResult",
                        ["ok"] = false,
                        ["error"] = ex.Message,
                    });
                }
                // Chat state is pushed whether or not saving succeeded, so open panels show the
                // stored configuration.
                PushChatState();
                break;
            case "clearChatKey":
                if (!DevModeEnabled) break;
                try
                {
                    _chatClient.ClearApiKey();
                    var chatConfig = _chatClient.StatusDictionary();
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "chatConfigResult",
                        ["ok"] = true,
                        ["message"] = "已清除本机保存的 EvoLink API Key。",
                        ["config"] = chatConfig,
                    });
                    PushChatState();
                }
                catch (Exception ex)
                {
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "chatConfigResult",
                        ["ok"] = false,
                        ["error"] = ex.Message,
                    });
                }
                break;
            case "testChatConfig":
                if (!DevModeEnabled) break;
                if (!body.TryGetProperty("payload", out var testPayload)) break;
                var key = testPayload.TryGetProperty("apiKey", out var kNode) && kNode.ValueKind == JsonValueKind.String ? kNode.GetString() : null;
                var baseUrl = testPayload.TryGetProperty("baseUrl", out var buNode) && buNode.ValueKind == JsonValueKind.String ? buNode.GetString() : null;
                var model = testPayload.TryGetProperty("model", out var mNode) && mNode.ValueKind == JsonValueKind.String ? mNode.GetString() : null;
                bool? thinking = testPayload.TryGetProperty("thinkingDisabled", out var tNode) && (tNode.ValueKind == JsonValueKind.True || tNode.ValueKind == JsonValueKind.False)
                    ? tNode.GetBoolean() : null;
                // Each test takes a new number; an earlier test finishing later than a newer one
                // is discarded.
                var testGeneration = ++_settingsTestGeneration;
                var testResult = await _chatClient.TestConnectionAsync(key, baseUrl, model, thinking);
                if (testGeneration != _settingsTestGeneration) break;
                // Reasoning text is removed before the result is sent to the settings page.
                testResult.Remove("reasoningContent");
                testResult["type"] = "chatTestResult";
                _settingsWindow?.Send(testResult);
                break;
            case "settingsReady":
                _settingsWindow?.Send(new Dictionary<string, object?>
                {
                    ["type"] = "devMode",
                    ["enabled"] = DevModeEnabled,
                });
                _settingsWindow?.Send(new Dictionary<string, object?>
                {
                    ["type"] = "state",
                    ["payload"] = _latestStatus,
                });
                PushHomeChatState();
                _settingsWindow?.Send(new Dictionary<string, object?>
                {
                    ["type"] = "updateState",
                    ["payload"] = _updater.StatePayload(),
                });
                if (DevModeEnabled)
                {
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "chatConfig",
                        ["payload"] = _chatClient.StatusDictionary(),
                    });
                }
                // The pending tab is consumed here; a mandatory update forces home regardless of
                // it.
                var openTab = _updateRequired && !DevModeEnabled ? "home" : _pendingSettingsTab ?? "home";
                _pendingSettingsTab = null;
                // Outside dev mode no dev-only tab is selected, and homeFocus still follows only
                // for home.
                if (DevModeEnabled || openTab is not ("words" or "chat" or "preview"))
                {
                    _settingsWindow?.Send(new Dictionary<string, object?>
                    {
                        ["type"] = "selectTab",
                        ["tab"] = openTab,
                    });
                }
                if (openTab == "home")
                    _settingsWindow?.Send(new Dictionary<string, object?> { ["type"] = "homeFocus" });
                // Asks the pet page for a fresh status so the settings page gets current values.
                SendPet(new Dictionary<string, object?> { ["type"] = "getStatus" });
                break;
            case "checkUpdate":
                {
                    // The check is manual unless the message explicitly sets manual to false.
                    var manualCheck = !body.TryGetProperty("manual", out var mc) || mc.ValueKind != JsonValueKind.False;
                    await CheckForUpdateAsync(manual: manualCheck);
                    break;
                }
            case "homeShowPet":
                ShowPet();
                break;
            case "homeHidePet":
                HidePet();
                break;
            case "homeOpenDemo":
                OpenDemo();
                break;
            case "homeOpenChat":
                OpenChat();
                break;
            case "homeActivate":
                if (!body.TryGetProperty("code", out var gateNode) || gateNode.ValueKind != JsonValueKind.String) break;
                // Same flow as chat activation, but guarded by the settings page's generation.
                var homeGen = _settingsWindow?.PageGeneration ?? 0;
                var homeResult = await _chatClient.ActivateCloudAccountAsync(gateNode.GetString() ?? "");
                if (_settingsWindow is null || _settingsWindow.PageGeneration != homeGen) break;
                PushChatState();
                _settingsWindow.Send(new Dictionary<string, object?>
                {
                    ["type"] = "homeActivateResult",
                    ["payload"] = homeResult,
                });
                if (homeResult.TryGetValue("ok", out var homeOk) && homeOk is true)
                {
                    _presenceDay = DateTime.Now.ToString("yyyy-MM-dd");
                    FlushCloudPresence(force: true);
                    _ = CheckForUpdateAsync(manual: false);
                }
                break;
        }
    }

    private void ImportSettings()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON 配置文件 (*.json)|*.json",
            Multiselect = false,
        };
        if (dialog.ShowDialog(_settingsWindow) != true) return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 512 KiB, non-object roots and schemaVersion other than 1 all throw and
            // end in the error message below.
            if (info.Length > 512 * 1024) throw new InvalidOperationException();
            using var document = JsonDocument.Parse(File.ReadAllBytes(dialog.FileName));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("schemaVersion", out var version) ||
                version.GetInt32() != 1)
                throw new InvalidOperationException();
            // A valid file is sent to the pet page as settings to apply; the page does the rest of
            // the validation.
            SendPet(new Dictionary<string, object?>
            {
                ["type"] = "applySettings",
                ["payload"] = document.RootElement.Clone(),
            });
        }
        catch
        {
            _settingsWindow?.Send(new Dictionary<string, object?>
            {
                ["type"] = "settingsResult",
                ["ok"] = false,
                ["error"] = "无法读取配置，请选择富贵导出的 JSON 文件。",
            });
        }
    }

    private void ExportSettings()
    {
        // Export needs both config and dialogue in the last status; without them nothing is shown.
        if (!_latestStatus.TryGetValue("config", out var config) || !_latestStatus.TryGetValue("dialogue", out var dialogue)) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JSON 配置文件 (*.json)|*.json",
            FileName = "富贵陪伴配置.json",
        };
        if (dialog.ShowDialog(_settingsWindow) != true) return;
        try
        {
            // The wrapper carries schemaVersion 1, the value ImportSettings requires.
            var wrapper = new Dictionary<string, object?> { ["schemaVersion"] = 1, ["config"] = config, ["dialogue"] = dialogue };
            var json = JsonSerializer.Serialize(wrapper, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
            _settingsWindow?.Send(new Dictionary<string, object?> { ["type"] = "settingsResult", ["ok"] = true, ["message"] = "配置已导出。" });
        }
        catch
        {
            _settingsWindow?.Send(new Dictionary<string, object?> { ["type"] = "settingsResult", ["ok"] = false, ["error"] = "导出失败，请选择一个可以写入的位置。" });
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Power events are posted to the dispatcher; suspend and resume share the "power"
            // reason.
            if (e.Mode == PowerModes.Suspend)
                EnterSuspended("power");
            else if (e.Mode == PowerModes.Resume)
                LeaveSuspended("power");
        }));
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Lock and console disconnect suspend under the "session" reason; unlock and console
            // connect lift it.
            if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.SessionLock)
                EnterSuspended("session");
            else if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.SessionUnlock)
                LeaveSuspended("session");
        }));
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A display change re-clamps the pet into the new work areas and saves the resulting
            // position.
            ClampPosition();
            SaveOrigin();
            UpdateMenuViewport();
        }));
    }

    private void EnterSuspended(string reason)
    {
        // Click-through, timer cancellation and the tick make the page pause at once.
        _suspensionReasons.Add(reason);
        _suspended = true;
        NativeMethods.SetClickThrough(_hwnd, true);
        CancelAllTimers();
        SendTick(); // 让前端进入暂停态
    }

    private void LeaveSuspended(string reason)
    {
        // Example: after a lock and then a power suspend, unlocking leaves "power" in the set, so
        // the pet stays suspended and resumed is false.
        _suspensionReasons.Remove(reason);
        _suspended = _suspensionReasons.Count > 0;
        ClampPosition();
        UpdateMousePassthrough(refreshViewport: true);
        SendTick(resumed: !_suspended);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Until QuitApp allows closing, a close request only hides the pet and the process keeps
        // running.
        if (!_allowClose)
        {
            e.Cancel = true;
            HidePet();
            return;
        }

        base.OnClosing(e);
    }
}
