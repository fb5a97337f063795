/*
 * Hosts the chat page in a WebView2 tool window that hides instead of closing unless ForceClose is
 * used. Initialization runs once, and concurrent callers share it. On success it subscribes to
 * page messages and renderer failures. Each message is parsed, checked for the chatReady
 * handshake, and handed to the owner's callback. Send pushes data into the page by running a
 * script.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using FuGuiPet.Models;
using FuGuiPet.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FuGuiPet.Windows;

public partial class ChatWindow : Window {
    private readonly Action<JsonElement> _onMessage;
    private Task? _initialization;
    private bool _allowClose;
    /// <summary>
    /// Incremented both when the renderer fails and on every chatReady handshake, so any reload or
    /// re-handshake produces a new value.
    /// </summary>
    private int _pageGeneration;

    /// <summary>WebView 重建次数；PetWindow 用它判断窗口环境是否失效。</summary>
    public int PageGeneration => _pageGeneration;

    /// <summary>前端 chat.html 是否已发出 chatReady 握手。</summary>
    public bool IsReady { get; private set; }

    public ChatWindow(Action<JsonElement> onMessage) {
        InitializeComponent();
        _onMessage = onMessage;

        SourceInitialized += (_, _) =>
            NativeMethods.SetToolWindow(new WindowInteropHelper(this).Handle);

        // 激活时把键盘焦点给 WebView，保证打开后就能直接输入（修复偶发输入不上）
        Activated += (_, _) => {
            if (ChatBrowser.CoreWebView2 != null) {
                try { ChatBrowser.Focus(); } catch { }
            }
        };
    }

    /// <summary>把窗口置前并聚焦输入框，供 PetWindow 打开聊天时调用。</summary>
    public void FocusBrowser() {
        try {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero) NativeMethods.SetForegroundWindow(handle);
            Activate();
            if (ChatBrowser.CoreWebView2 != null) ChatBrowser.Focus();
        } catch { }
    }

    public async Task EnsureInitializedAsync() {
        // A second caller awaits the same task and returns without attaching handlers again. If
        // that task faults, the await rethrows the error here too.
        if (_initialization != null) {
            await _initialization;  // 初始化进行中时等它完成
            return;
        }
        _initialization = WebViewHostHelper.InitializeWebViewAsync(ChatBrowser, "chat.html", virtualHost: true);
        try {
            await _initialization;
        } catch {
            _initialization = null;  // 初始化失败时允许下次重试
            throw;
        }
        // Reached only by the caller that started initialization, so each handler is attached
        // once.
        ChatBrowser.CoreWebView2!.WebMessageReceived += OnWebMessageReceived;
        ChatBrowser.CoreWebView2!.ProcessFailed += async (_, _) => {
            // WebView2 子进程崩溃/被回收时重新导航：
            // 失去 chatReady 握手会在侧边栏留一个永远"加载中…"的死会话
            await Task.Delay(250);
            _pageGeneration++;  // 标记旧环境失效，PetWindow.OpenChat 会据此重建
            IsReady = false;
            try { ChatBrowser.CoreWebView2?.Navigate($"https://{WebViewHostHelper.VirtualHostName}/chat.html"); } catch { }
        };
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        try {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            if (doc.RootElement.TryGetProperty("type", out var typeEl)
                && typeEl.GetString() == "chatReady") {
                _pageGeneration++;
                IsReady = true;
            }
            // Clone is needed because the document, and every element pointing into it, is
            // disposed when the using scope ends. The callback gets a copy that outlives it.
            _onMessage(doc.RootElement.Clone());
        } catch { }
    }

    public void Send(Dictionary<string, object?> message) {
        if (ChatBrowser.CoreWebView2 == null) return;
        var payload = JsonSerializer.Serialize(message);
        // The serialized JSON is embedded directly as a JavaScript object literal. The ?. skips
        // the call if the page has not defined FuGuiChat yet, and the script's result is not
        // awaited.
        _ = ChatBrowser.CoreWebView2.ExecuteScriptAsync($"window.FuGuiChat?.receive({payload})");
    }

    /// <summary>真正关闭聊天窗口；平时 Close 只是隐藏。</summary>
    public void ForceClose() {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        // An ordinary close, including the title-bar button, only hides the window, so the WebView
        // and its session survive until ForceClose.
        if (!_allowClose) {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }
}
