using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using FuGuiPet.Services;
using FuGuiStubs;
using Xunit;

namespace FuGuiPet.Tests;

public class AppUpdaterTests
{
    private const string SetupName = "Fugui-win-x64-Setup.exe";
    private readonly string _staging;
    private readonly byte[] _setup = RandomNumberGenerator.GetBytes(700_000);
    private Dictionary<string, object?> _state = new();
    private int _mandatoryCalls;

    public AppUpdaterTests()
    {
        _ = Stubs.BaseUrl;
        var temp = Stubs.TempFolder();
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        _staging = Path.Combine(temp, "FuGuiUpdate");
        File.WriteAllBytes(Path.Combine(Stubs.UpdatesFolder, SetupName), _setup);
        WriteManifest(delta: null);
    }

    private static void WriteManifest(string? delta) =>
        File.WriteAllText(Path.Combine(Stubs.UpdatesFolder, "update.json"), JsonSerializer.Serialize(new
        {
            latestVersion = "2.5.0",
            mandatory = true,
            notes = "修复若干问题",
            full = SetupName,
            delta,
            assetsVersion = AppUpdater.BundledAssetsVersion,
            runtimeVersion = AppUpdater.RuntimeVersion,
        }));

    private AppUpdater NewUpdater() => new(true, s => _state = s, () => _mandatoryCalls++, () => { });

    private string Status => (string)_state["status"]!;

    private void AssertSetupStartedOrLeftForTheUser()
    {
        Assert.Contains(Status, new[] { "installing", "manual_fallback" });
        var final = Path.Combine(_staging, SetupName);
        Assert.Equal(_setup, File.ReadAllBytes(final));
        Assert.False(File.Exists(final + ".part"));
    }

    [Fact]
    public async Task MandatoryUpdateIsFoundThenDownloadedVerifiedAndInstalled()
    {
        using var updater = NewUpdater();
        await updater.CheckAsync(null, manual: true);
        Assert.Equal("available", Status);
        Assert.Equal("2.5.0", _state["latestVersion"]);
        Assert.Equal(1, _mandatoryCalls);

        await updater.StartInstallAsync(null);
        AssertSetupStartedOrLeftForTheUser();
    }

    [Fact]
    public async Task DevManifestUpdateDownloadsStraightFromItsAddress()
    {
        Environment.SetEnvironmentVariable("FU_GUI_UPDATE_API_BASE", null);
        Environment.SetEnvironmentVariable("FU_GUI_DEV_MANIFEST_URL", Stubs.BaseUrl + "/dev-update.json");
        try
        {
            using var updater = NewUpdater();
            await updater.CheckAsync(null, manual: true);
            Assert.Equal("available", Status);
            Assert.Equal("2.5.0", _state["latestVersion"]);

            await updater.StartInstallAsync(null);
            AssertSetupStartedOrLeftForTheUser();
        }
        finally
        {
            Environment.SetEnvironmentVariable("FU_GUI_DEV_MANIFEST_URL", null);
            Environment.SetEnvironmentVariable("FU_GUI_UPDATE_API_BASE", Stubs.BaseUrl);
        }
    }

    [Fact]
    public async Task DownloadResumesFromThePartFile()
    {
        using var updater = NewUpdater();
        await updater.CheckAsync(null, manual: true);
        Directory.CreateDirectory(_staging);
        var part = Path.Combine(_staging, SetupName + ".part");
        File.WriteAllBytes(part, _setup[..300_000]);
        File.WriteAllText(part + ".meta", JsonSerializer.Serialize(new
        {
            Version = "2.5.0",
            Sha256 = Convert.ToHexString(SHA256.HashData(_setup)).ToLowerInvariant(),
            Size = (long)_setup.Length,
        }));

        await updater.StartInstallAsync(null);
        AssertSetupStartedOrLeftForTheUser();
        Assert.Contains($"{SetupName} bytes=300000-", UpdateStub.ServedRanges);
    }

    [Fact]
    public async Task DownloadThatGetsNoResponseHeadersIsRetried()
    {
        using var updater = NewUpdater();
        await updater.CheckAsync(null, manual: true);
        UpdateStub.StallNextDownload = true;

        var install = updater.StartInstallAsync(null);
        Assert.Same(install, await Task.WhenAny(install, Task.Delay(TimeSpan.FromMinutes(2))));
        AssertSetupStartedOrLeftForTheUser();
    }

    [Fact]
    public async Task Sha256MismatchDeletesThePartAndEndsInError()
    {
        using var updater = NewUpdater();
        await updater.CheckAsync(null, manual: true);
        var tampered = (byte[])_setup.Clone();
        tampered[^1] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(Stubs.UpdatesFolder, SetupName), tampered);

        await updater.StartInstallAsync(null);
        Assert.Equal("error", Status);
        Assert.Contains("SHA-256", (string)_state["error"]!);
        Assert.Empty(Directory.EnumerateFiles(_staging));
    }

    [Fact]
    public async Task BrokenDeltaPackageFallsBackToTheFullSetup()
    {
        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        foreach (var dir in new[] { "idle-frames", "prone-frames", "yarn-20261121-frames", "bed-preview-20261108-frames",
                     "wake-preview-20261109-frames", "meal-20261114-frames", "office-20261119-frames",
                     "lucky-cat-20261203-frames", "head-track-stand-20261204-frames", "head-track-prone-20261205-frames" })
        {
            Directory.CreateDirectory(Path.Combine(resources, dir));
            File.WriteAllText(Path.Combine(resources, dir, "0001.png"), "");
        }
        var zipPath = Path.Combine(Stubs.UpdatesFolder, "FuGuiPet-win-x64-code.zip");
        File.Delete(zipPath);
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            zip.CreateEntry("FuGuiPet.dll");
        WriteManifest(delta: "FuGuiPet-win-x64-code.zip");
        try
        {
            using var updater = NewUpdater();
            await updater.CheckAsync(null, manual: true);
            Assert.Equal("delta", _state["updateMode"]);

            await updater.StartInstallAsync(null);
            Assert.Equal("error", Status);
            Assert.Contains("完整安装包", (string)_state["error"]!);
            Assert.Equal("full", _state["updateMode"]);

            await updater.StartInstallAsync(null);
            AssertSetupStartedOrLeftForTheUser();
        }
        finally
        {
            Directory.Delete(resources, recursive: true);
        }
    }
}
