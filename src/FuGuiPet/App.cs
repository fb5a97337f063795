/*
 * Runs the desktop pet as a single instance. A named mutex decides whether this process is the
 * first. A later launch signals the first one through a named auto-reset event and then exits. The
 * first instance starts a background thread that waits on that event or on a cancellation token,
 * and it marshals a "show home page" request onto the UI dispatcher. After confirming that a
 * WebView2 runtime is present, it creates the store, the chat client and the pet window, and
 * builds a tray menu whose items all forward to the pet window. OnExit cancels the listener and
 * disposes each resource.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using FuGuiPet.Services;
using FuGuiPet.Windows;
using Microsoft.Web.WebView2.Core;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace FuGuiPet;

public partial class App : Application {
    private const string ShowMainEventName = @"Local\FuGuiDesktopPet_ShowMainWindow";

    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _showMainEvent;
    private CancellationTokenSource? _reopenCts;
    private Forms.NotifyIcon? _trayIcon;
    private PetWindow? _petWindow;
    private EvoLinkChatClient? _chatClient;

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);

        // isOwner is true only for the process that created the mutex. The mutex is kept in a
        // field until OnExit so that later launches keep seeing it as taken.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, @"Local\FuGuiDesktopPet_SingleInstance", out var isOwner);
        if (!isOwner) {
            // 已有实例运行：优先让它把「富贵主页」弹出来，新进程自身退出。
            try {
                // The first instance creates this event only after taking the mutex. If a second
                // launch arrives in that gap, OpenExisting throws, the catch swallows it, and this
                // process still shuts down without showing the page.
                using var existing = EventWaitHandle.OpenExisting(ShowMainEventName);
                existing.Set();
            } catch { }
            Shutdown();
            return;
        }

        // 作为唯一实例，监听"重复启动时弹出主页"的信号。
        _showMainEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowMainEventName);
        _reopenCts = new CancellationTokenSource();
        StartReopenListener();

        // The listener is already running at this point. A signal that arrives during this prompt
        // reaches the dispatcher while _petWindow is still null, and the null-conditional call
        // turns it into a no-op.
        if (!IsWebView2Available()) {
            var answer = MessageBox.Show(
                "富贵需要 Microsoft Edge WebView2 Runtime 才能运行。\n是否立即打开微软官网下载页面？",
                "富贵·视频动作版",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes) {
                try {
                    Process.Start(new ProcessStartInfo {
                        FileName = "https://developer.microsoft.com/microsoft-edge/webview2/",
                        UseShellExecute = true
                    });
                } catch { }
            }
            Shutdown();
            return;
        }

        // The chat client is given the store's directory. The tray is built before Show so that
        // its menu items can reach the pet window immediately.
        var store = new LocalStore();
        _chatClient = new EvoLinkChatClient(store.DirectoryPath);
        _petWindow = new PetWindow(store, _chatClient);
        BuildTrayIcon();
        _petWindow.Show();
    }

    private static bool IsWebView2Available() {
        try {
            // When no runtime is installed, this call throws. The exception and an empty version
            // string are both treated as unavailable.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrWhiteSpace(version);
        } catch {
            return false;
        }
    }

    /// <summary>监听重复启动信号，收到后弹出「富贵主页」。</summary>
    private void StartReopenListener() {
        // The thread works on local copies, so it never reads the fields that OnExit disposes.
        var ev = _showMainEvent;
        var cts = _reopenCts;
        if (ev == null || cts == null) return;
        var thread = new Thread(() => {
            // WaitAny returns the array index. Index 0 is the show-page event, and index 1 fires
            // when the token is cancelled.
            var handles = new WaitHandle[] { ev, cts.Token.WaitHandle };
            while (!cts.IsCancellationRequested) {
                try {
                    if (WaitHandle.WaitAny(handles) == 0) {
                        // The window belongs to the UI thread, so the call is queued without
                        // blocking this listener.
                        Dispatcher.BeginInvoke(new Action(() => _petWindow?.ShowSettings("home")));
                    } else {
                        break;   // 退出信号
                    }
                } catch {
                    break;   // Dispose 后 WaitAny 会抛出，正常退出
                }
            }
        }) {
            // As a background thread it cannot keep the process alive after the UI exits.
            IsBackground = true,
            Name = "FuGuiShowMainListener"
        };
        thread.Start();
    }

    private void BuildTrayIcon() {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("打开富贵主页…", null, (_, _) => _petWindow?.ShowSettings("home"));
        menu.Items.Add("检查更新…", null, (_, _) => _petWindow?.OpenUpdateCheck());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("互动动作…", null, (_, _) => _petWindow?.OpenDemo());
        menu.Items.Add("和富贵聊天…", null, (_, _) => _petWindow?.OpenChat());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("显示富贵视频动作版", null, (_, _) => _petWindow?.ShowPet());
        menu.Items.Add("隐藏富贵视频动作版", null, (_, _) => _petWindow?.HidePet());
        menu.Items.Add("设置…", null, (_, _) => _petWindow?.ShowSettings("routine"));
        menu.Items.Add("今天不再提醒", null, (_, _) => _petWindow?.QuietToday());
        menu.Items.Add("恢复提醒", null, (_, _) => _petWindow?.UnmuteReminders());
        menu.Items.Add(new Forms.ToolStripSeparator());
        var startupItem = new Forms.ToolStripMenuItem("开机自启动") {
            CheckOnClick = true,
            Checked = StartupManager.IsEnabled()
        };
        // CheckOnClick flips Checked before Click is raised, so the handler passes the new state.
        startupItem.Click += (_, _) => StartupManager.SetEnabled(startupItem.Checked);
        menu.Items.Add(startupItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("退出富贵视频动作版", null, (_, _) => _petWindow?.QuitApp());

        var trayIcon = Drawing.SystemIcons.Application;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "FuGui.ico");
        if (File.Exists(iconPath)) {
            // If the file is missing or fails to load, the generic application icon is kept.
            try { trayIcon = new Drawing.Icon(iconPath); } catch { }
        }

        _trayIcon = new Forms.NotifyIcon {
            Icon = trayIcon,
            Text = "富贵·视频动作版",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => _petWindow?.ShowSettings("home");
    }

    protected override void OnExit(ExitEventArgs e) {
        // Cancelling signals the token's wait handle (index 1), which ends the listener loop. If
        // disposal races with the wait, the exception is caught there instead.
        try { _reopenCts?.Cancel(); } catch { }
        _reopenCts?.Dispose();
        _showMainEvent?.Dispose();
        if (_trayIcon != null) {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _chatClient?.Dispose();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
