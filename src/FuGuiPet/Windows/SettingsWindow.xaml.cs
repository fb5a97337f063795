/*
 * Hosts a settings page in a WebView2 control inside a window that hides instead of closing.
 * EnsureInitializedAsync loads the page once and wires up message handling. Messages from the page
 * go to the onMessage callback, and Send pushes serialized dictionaries into the page's script.
 * IsReady and PageGeneration track the page state across reloads after a browser process failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using FuGuiPet.Services;
using Microsoft.Web.WebView2.Wpf;

namespace FuGuiPet.Windows;

public partial class SettingsWindow : Window
{
    private readonly Action<JsonElement> _onMessage;
    private readonly Action _onHidden;
    private Task? _initialization;
    private bool _allowClose;
    public bool IsReady { get; private set; }
    /// <summary>
    /// Incremented both on process failure and on each settingsReady, so callers can compare values
    /// to detect that the page was reloaded in between.
    /// </summary>
    public int PageGeneration { get; private set; }

    public SettingsWindow(Action<JsonElement> onMessage, Action onHidden)
    {
        InitializeComponent();
        _onMessage = onMessage;
        _onHidden = onHidden;
        try
        {
            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "FuGui.ico");
            if (System.IO.File.Exists(iconPath))
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
        }
        catch { }
    }

    public async Task EnsureInitializedAsync()
    {
        if (_initialization != null)
        {
            await _initialization;
            return;
        }
        // Stored before awaiting so concurrent callers share this task instead of starting a
        // second initialization.
        _initialization = WebViewHostHelper.InitializeWebViewAsync(SettingsBrowser, "settings.html", false, false, false, false);
        try
        {
            await _initialization;
        }
        catch
        {
            // Cleared so a later call retries from scratch.
            _initialization = null;
            throw;
        }
        // Reached only after the first successful initialization, so these handlers are attached
        // once.
        SettingsBrowser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        SettingsBrowser.CoreWebView2.ProcessFailed += async (_, _) =>
        {
            IsReady = false;
            PageGeneration++;
            try
            {
                await Task.Delay(250);
                SettingsBrowser.CoreWebView2?.Navigate($"https://{WebViewHostHelper.VirtualHostName}/settings.html");
            }
            catch { }
        };
    }

    private void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            if (doc.RootElement.TryGetProperty("type", out var t) && t.GetString() == "settingsReady")
            {
                IsReady = true;
                PageGeneration++;
            }
            // Cloned because the JsonDocument is disposed when this block ends.
            _onMessage(doc.RootElement.Clone());
        }
        catch { }
    }

    public void Send(Dictionary<string, object?> message)
    {
        if (SettingsBrowser.CoreWebView2 == null) return;
        var json = JsonSerializer.Serialize(message);
        // Fire-and-forget; the optional call does nothing if the page has not defined
        // FuGuiSettings yet.
        _ = SettingsBrowser.CoreWebView2.ExecuteScriptAsync($"window.FuGuiSettings?.receive({json})");
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A user close only hides the window and reports it.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            _onHidden();
            return;
        }
        base.OnClosing(e);
    }
}
