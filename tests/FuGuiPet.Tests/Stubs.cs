using System;
using System.IO;
using System.Linq;
using FuGuiStubs;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FuGuiPet.Tests;

/// <summary>stubs/ 里的替身程序，在本进程内启动于 127.0.0.1，开发者模式的环境变量指向它。</summary>
internal static class Stubs
{
    public const string ActivationCode = "FUGUI-BETA";
    public static readonly string UpdatesFolder = TempFolder();
    /// <summary>
    /// Start runs only on the first read of BaseUrl, so the server starts once per test run.
    /// </summary>
    private static readonly Lazy<string> Started = new(Start);

    public static string BaseUrl => Started.Value;

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "fugui-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string Start()
    {
        // Port 0 lets the OS choose a free port, so the bound address is read back from the
        // server.
        var app = StubServer.Create("http://127.0.0.1:0", new[] { ActivationCode }, UpdatesFolder);
        app.StartAsync().GetAwaiter().GetResult();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // Only code that reads these variables after BaseUrl is first read sees the stub.
        Environment.SetEnvironmentVariable("FU_GUI_DEV_MODE", "1");
        Environment.SetEnvironmentVariable("FU_GUI_CLOUD_API_BASE", address);
        Environment.SetEnvironmentVariable("FU_GUI_UPDATE_API_BASE", address);
        return address;
    }
}
