// 更新服务器的替身：从启动时给出的文件夹提供更新。
// 文件夹里的 update.json 写最新版本、是否必更、更新说明与安装包文件名：
//   {"latestVersion": "2.5.0", "mandatory": true, "notes": "…", "full": "Fugui-win-x64-Setup.exe",
//    "delta": "FuGuiPet-win-x64-code.zip", "assetsVersion": "2026-12-06", "runtimeVersion": "net8-wv2-1.0.2903.40"}
// 大小与 SHA-256 每次都从文件本身算出；文件支持 Range 续传。
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FuGuiStubs;

public static class UpdateStub
{
    /// <summary>收到过的 Range 请求头，按文件名记录。</summary>
    public static ConcurrentQueue<string> ServedRanges { get; } = new();

    /// <summary>为 true 时，下一次文件请求只收不答（不发响应头），直到客户端断开。</summary>
    public static bool StallNextDownload { get; set; }

    public static void Map(WebApplication app, string folder)
    {
        JsonObject Manifest() => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "update.json")))!.AsObject();

        JsonObject Package(string file, string downloadPath)
        {
            var path = Path.Combine(folder, file);
            using var stream = File.OpenRead(path);
            return new JsonObject
            {
                ["filename"] = file,
                ["size"] = stream.Length,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                ["downloadPath"] = downloadPath,
            };
        }

        bool DeltaFits(JsonObject manifest, string? assetsVersion, string? runtimeVersion) =>
            (string?)manifest["delta"] is { Length: > 0 } delta && File.Exists(Path.Combine(folder, delta)) &&
            ((string?)manifest["assetsVersion"] is not { Length: > 0 } assets || assets == assetsVersion) &&
            ((string?)manifest["runtimeVersion"] is not { Length: > 0 } runtime || runtime == runtimeVersion);

        app.MapGet("/api/update/check", (string? platform, string? version, string? assetsVersion, string? runtimeVersion, string? supportsDelta) =>
        {
            var manifest = Manifest();
            var latest = (string?)manifest["latestVersion"] ?? "";
            if (platform != "win" || !IsNewer(latest, version)) return Results.Json(new { hasUpdate = false });
            var full = Package((string)manifest["full"]!, "/api/update/installer?platform=win");
            var result = new JsonObject
            {
                ["hasUpdate"] = true,
                ["latestVersion"] = latest,
                ["mandatory"] = (bool?)manifest["mandatory"] ?? false,
                ["notes"] = (string?)manifest["notes"] ?? "",
            };
            if (supportsDelta == "1" && DeltaFits(manifest, assetsVersion, runtimeVersion))
            {
                foreach (var (key, value) in Package((string)manifest["delta"]!, "/api/update/installer?platform=win&mode=delta"))
                    result[key] = value?.DeepClone();
                result["updateMode"] = "delta";
                result["packageFormat"] = "win-patch-zip";
                result["fullFallback"] = full;
            }
            else
            {
                foreach (var (key, value) in full) result[key] = value?.DeepClone();
                result["updateMode"] = "full";
                result["packageFormat"] = "win-setup-exe";
            }
            return Results.Json(result);
        });

        app.MapGet("/api/update/installer", (string? platform, string? mode) =>
        {
            var manifest = Manifest();
            var file = mode == "delta" ? (string?)manifest["delta"] : (string?)manifest["full"];
            return platform == "win" && file != null && File.Exists(Path.Combine(folder, file))
                ? Results.Redirect("/files/" + Uri.EscapeDataString(file))
                : Results.NotFound();
        });

        app.MapGet("/files/{name}", async (string name, HttpRequest request) =>
        {
            if (StallNextDownload)
            {
                StallNextDownload = false;
                await Task.Delay(Timeout.Infinite, request.HttpContext.RequestAborted);
            }
            var path = Path.Combine(folder, Path.GetFileName(name));
            if (!File.Exists(path) || name == "update.json") return Results.NotFound();
            ServedRanges.Enqueue($"{name} {request.Headers.Range}");
            return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
        });

        // 开发版静态清单（FU_GUI_DEV_MANIFEST_URL 指向它）。
        app.MapGet("/dev-update.json", () =>
        {
            var manifest = Manifest();
            var full = (string)manifest["full"]!;
            var win = Package(full, "");
            win.Remove("downloadPath");
            win["key"] = "files/" + full;
            if ((string?)manifest["delta"] is { Length: > 0 } delta && File.Exists(Path.Combine(folder, delta)))
            {
                var deltaPackage = Package(delta, "");
                deltaPackage.Remove("downloadPath");
                deltaPackage["key"] = "files/" + delta;
                deltaPackage["format"] = "win-patch-zip";
                win["delta"] = deltaPackage;
            }
            return Results.Json(new JsonObject
            {
                ["version"] = (string?)manifest["latestVersion"],
                ["mandatory"] = (bool?)manifest["mandatory"] ?? false,
                ["notes"] = (string?)manifest["notes"] ?? "",
                ["assetsVersion"] = (string?)manifest["assetsVersion"],
                ["runtimeVersion"] = (string?)manifest["runtimeVersion"],
                ["platforms"] = new JsonObject { ["win"] = win },
            });
        });
    }

    private static bool IsNewer(string latest, string? current)
    {
        static int[]? Parse(string? raw)
        {
            var parts = (raw ?? "").Split('.');
            return parts.Length == 3 && parts.All(p => int.TryParse(p, out _)) ? parts.Select(int.Parse).ToArray() : null;
        }
        var (a, b) = (Parse(latest), Parse(current));
        if (a is null || b is null) return false;
        for (var i = 0; i < 3; i++)
            if (a[i] != b[i]) return a[i] > b[i];
        return false;
    }
}
