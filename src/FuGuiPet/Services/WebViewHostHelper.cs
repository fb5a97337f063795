/*
 * Prepares a WPF WebView2 control. It creates an environment with a shared user data folder,
 * applies browser settings, and opens a page from the app's Resources folder, either through a
 * virtual host or as a file URI. The environment has to be created and the core ensured first,
 * because CoreWebView2 is not available to configure or navigate until then.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FuGuiPet.Services;

/// <summary>三个窗口共用的 WebView2 初始化：数据目录、fugui.app 虚拟主机与浏览器设置。</summary>
public static class WebViewHostHelper
{
    public const string VirtualHostName = "fugui.app";

    public static async Task InitializeWebViewAsync(
        WebView2 webView,
        string page,
        bool transparentBackground = false,
        bool disableAcceleratorKeys = false,
        bool allowExternalDrop = false,
        bool devTools = false,
        bool virtualHost = true)
    {
        // 安装目录可能只读，WebView2 用户数据放到 %LOCALAPPDATA%\FuGuiPet。
        var userDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FuGuiPet", "WebView2");
        Directory.CreateDirectory(userDataFolder);
        // These are properties of the WPF control, so they are set before the core exists.
        if (transparentBackground) webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        webView.AllowExternalDrop = allowExternalDrop;

        var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
        await webView.EnsureCoreWebView2Async(environment);
        var core = webView.CoreWebView2;
        core.Settings.AreDevToolsEnabled = devTools;
        // The flag is inverted: passing true turns off browser keyboard shortcuts.
        core.Settings.AreBrowserAcceleratorKeysEnabled = !disableAcceleratorKeys;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Settings.IsStatusBarEnabled = false;

        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        if (virtualHost)
        {
            core.SetVirtualHostNameToFolderMapping(VirtualHostName, resources, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate($"https://{VirtualHostName}/{page}");
        }
        else
        {
            core.Navigate(new Uri(Path.Combine(resources, page)).AbsoluteUri);
        }
    }
}
