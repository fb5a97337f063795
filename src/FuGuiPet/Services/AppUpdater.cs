/*
 * Checks a remote update service for a newer Windows build, downloads the package into a resumable
 * staging file under the temp folder, verifies its size and SHA-256, and installs it. It installs
 * either by launching a setup executable or by handing a zip of code files to a generated
 * PowerShell script. A check (CheckAsync, or the dev-only manifest path) fills the latest-update
 * info and the progress fields. StartInstallAsync needs that info and drives DownloadPartAsync,
 * verification and one of the two install paths. All status and progress fields are shared mutable
 * state reported through the state-change callback, and the busy flag plus the
 * "verifying"/"installing" statuses keep a check or a second install from starting mid-install.
 * When a code patch cannot be applied, the stored info is swapped for the full installer so the
 * next install attempt downloads that instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FuGuiPet.Services;

/// <summary>
/// Auto updater for Windows. Asks the update API for a newer build, keeps
/// resumable staging files under <c>%TEMP%\FuGuiUpdate\</c>, verifies SHA-256,
/// and applies code patches through a PowerShell helper that waits for this
/// process to exit, overwrites the files and re-launches the app.
/// </summary>
public sealed class AppUpdater : IDisposable
{
    // ---------------------------------------------------------- result records

    public sealed record UpdateInfo(
        string LatestVersion,
        bool Mandatory,
        string Notes,
        long Size,
        string Sha256,
        string Filename,
        string DownloadPath,
        Uri? DirectDownloadUri = null,
        string UpdateMode = "full",
        string PackageFormat = "win-setup-exe",
        FallbackPackage? FullFallback = null);

    /// <summary>
    /// Full-installer description kept beside a delta update. SwitchToFullFallbackOrThrow copies
    /// these fields into a new UpdateInfo. From the API check path DirectDownloadUri stays null, so
    /// that download goes through ResolveDownloadUriAsync.
    /// </summary>
    public sealed record FallbackPackage(
        string Filename,
        long Size,
        string Sha256,
        string DownloadPath,
        Uri? DirectDownloadUri = null);

    // -------------------------------------------------------------- shared state

    public const string BundledAssetsVersion = "2026-12-06";
    /// <summary>
    /// Sent in the check query and, on the dev manifest path, compared ordinal-exactly against a
    /// delta's required runtime, so any change to this string makes deltas that name the old value
    /// ineligible.
    /// </summary>
    public const string RuntimeVersion = "net8-wv2-1.0.2903.40";

    /// <summary>Page opened in the browser when no download URL is known.</summary>
    private const string FallbackPortalUrl = "https://desktoppet.example";

    /// <summary>
    /// A 401/403 during download re-resolves the URL; the fourth such response in one download
    /// aborts with an error.
    /// </summary>
    private const int MaxAuthRetries = 3;
    /// <summary>
    /// Failed segments in a row before giving up; the seventh consecutive failure throws. A segment
    /// that moved at least ProgressResetThresholdBytes resets the count to 1.
    /// </summary>
    private const int MaxConsecutiveRetries = 6;
    /// <summary>
    /// Every request attempt in DownloadPartAsync counts here, including auth retries, so one
    /// download makes at most 30 GETs.
    /// </summary>
    private const int MaxTotalSegments = 30;
    /// <summary>
    /// 256 KiB: a failed segment that still received this much counts as real progress and restarts
    /// the consecutive-failure count.
    /// </summary>
    private const long ProgressResetThresholdBytes = 262144L;

    /// <summary>Subset of frame folders we treat as the asset floor for delta eligibility.</summary>
    private static readonly string[] RequiredFrameDirs = new[]
    {
        "idle-frames",
        "prone-frames",
        "yarn-20261121-frames",
        "bed-preview-20261108-frames",
        "wake-preview-20261109-frames",
        "meal-20261114-frames",
        "office-20261119-frames",
        "lucky-cat-20261203-frames",
        "head-track-stand-20261204-frames",
        "head-track-prone-20261205-frames",
    };

    /// <summary>
    /// Only these names may sit at the root of a code patch zip, matched case-insensitively;
    /// anything deeper must be a direct child of Resources (see IsAllowedPatchEntryPath).
    /// </summary>
    private static readonly HashSet<string> AllowedRootPatchFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "FuGuiPet.exe",
        "FuGuiPet.dll",
        "FuGuiPet.deps.json",
        "FuGuiPet.runtimeconfig.json",
        "FuGuiPet.pdb",
    };

    /// <summary>Publisher hosts we are willing to pull installers from.</summary>
    private static readonly HashSet<string> AllowedDownloadHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "api.desktoppet.example",
        "dl.desktoppet.example",
    };

    /// <summary>Bounded read window for a single chunk, or for the response headers.</summary>
    private static readonly TimeSpan ChunkReadTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Values assigned in this class: "idle", "checking", "up_to_date", "available", "downloading",
    /// "verifying", "installing", "manual_fallback" and "error". Both IsMandatoryPending and the
    /// busy guards test these exact strings.
    /// </summary>
    private string _status = "idle";
    /// <summary>
    /// Informational or progress text such as the retry notices, kept apart from _errorMessage;
    /// both are sent in every state payload.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// User-facing failure text, shown alongside status "error" and cleared at the start of each
    /// check and install.
    /// </summary>
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Enables the loopback API override, the direct dev manifest, and http or https downloads from
    /// loopback hosts.
    /// </summary>
    private readonly bool _devMode;
    /// <summary>
    /// Receives a fresh StatePayload dictionary on every EmitState call.
    /// </summary>
    private readonly Action<Dictionary<string, object?>> _onStateChange;
    /// <summary>
    /// Invoked after a successful check finds a mandatory update, right after the state is emitted.
    /// </summary>
    private readonly Action _onMandatoryRequired;
    /// <summary>
    /// Invoked once an installer or patch script has been started; the patch script waits for this
    /// process to exit before copying files.
    /// </summary>
    private readonly Action _onRequestTerminate;
    /// <summary>
    /// Used for the update check, the dev manifest and download URL resolution. Redirects are off
    /// so ResolveDownloadUriAsync can read and vet the Location header itself.
    /// </summary>
    private readonly HttpClient _checkHttp;
    /// <summary>
    /// Used only for the body download; with redirects off, a redirect here fails the status check
    /// instead of being followed.
    /// </summary>
    private readonly HttpClient _downloadHttp;

    /// <summary>
    /// Null until a check finds an update. SwitchToFullFallbackOrThrow replaces it with the full
    /// installer, and a later check with no update sets it back to null.
    /// </summary>
    private UpdateInfo? _latestInfo;
    /// <summary>
    /// Percentage 0–100. During download it is capped at 99.5, and it reaches 100 only after
    /// verification passes.
    /// </summary>
    private double _progress;
    private long _downloadedBytes;
    private long _totalBytes;
    /// <summary>
    /// Reported as "manual" so the UI can tell a user-started check from a background one.
    /// </summary>
    private bool _lastManual;
    /// <summary>
    /// Set for the whole of StartInstallAsync and cleared in its finally block; while it is set,
    /// CheckAsync and StartInstallAsync only re-emit state.
    /// </summary>
    private bool _busyDownload;

    /// <summary>
    /// Holds the verified installer path when it could not be launched automatically; cleared at
    /// the start of each install.
    /// </summary>
    private string? _downloadedFallbackPath;
    /// <summary>
    /// Last vetted download location. It is set by resolution, the dev manifest or the fallback
    /// switch, and OpenDownloadInBrowser uses it for full-mode updates.
    /// </summary>
    private Uri? _resolvedDownloadUri;

    public string CurrentVersion { get; }

    /// <summary>
    /// True while a mandatory update is known and not finished, including after "error" or
    /// "manual_fallback", so a failed install still counts as pending.
    /// </summary>
    public bool IsMandatoryPending =>
        _latestInfo is { Mandatory: true } &&
        (_status is "available" or "downloading" or "verifying" or "installing" or "manual_fallback" or "error");

    public AppUpdater(bool devMode, Action<Dictionary<string, object?>> onStateChange, Action onMandatoryRequired, Action onRequestTerminate)
    {
        _devMode = devMode;
        _onStateChange = onStateChange;
        _onMandatoryRequired = onMandatoryRequired;
        _onRequestTerminate = onRequestTerminate;
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // A missing Build component reads as -1 and is clamped to 0, so an assembly version 2.5
        // becomes "2.5.0". With no version at all a fixed string is used. The three-part form
        // matters because ParseVersionTuple accepts only exactly three numbers.
        CurrentVersion = version is null ? "2.4.7" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

        // The 30-second timeout covers the whole check request. GZip and Deflate responses are
        // decompressed transparently before the JSON is parsed.
        _checkHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // No built-in redirect following; the URL is vetted beforehand by ResolveDownloadUriAsync
        // or comes straight from a vetted manifest.
        _downloadHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
        })
        {
            // Keep TCP alive; the wait for headers and each body read are bounded.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Disposes both clients; any call after this that makes a request fails with
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _checkHttp.Dispose();
        _downloadHttp.Dispose();
    }

    /// <summary>
    /// Builds a fresh snapshot for each emit. totalBytes falls back to the advertised package size
    /// until a download sets _totalBytes, so the UI can show a total before downloading starts.
    /// </summary>
    public Dictionary<string, object?> StatePayload() => new()
    {
        ["status"] = _status,
        ["currentVersion"] = CurrentVersion,
        ["latestVersion"] = _latestInfo?.LatestVersion ?? string.Empty,
        ["mandatory"] = _latestInfo?.Mandatory ?? false,
        ["notes"] = _latestInfo?.Notes ?? string.Empty,
        ["size"] = _latestInfo?.Size ?? 0L,
        ["progress"] = _progress,
        ["downloadedBytes"] = _downloadedBytes,
        ["totalBytes"] = _totalBytes > 0 ? _totalBytes : (_latestInfo?.Size ?? 0L),
        ["message"] = _message,
        ["error"] = _errorMessage,
        ["manual"] = _lastManual,
        ["devMode"] = _devMode,
        ["updateMode"] = _latestInfo?.UpdateMode ?? "full",
        ["packageFormat"] = _latestInfo?.PackageFormat ?? string.Empty,
    };

    /// <summary>
    /// Calls the callback synchronously on the calling thread, which may be a thread-pool
    /// continuation after an await.
    /// </summary>
    private void EmitState() => _onStateChange(StatePayload());

    /// <summary>
    /// Opens a vetted package URL in the default browser, falling back to the portal page when no
    /// vetted URL is known.
    /// </summary>
    public void OpenDownloadInBrowser()
    {
        string url;
        // In delta mode the delta zip is never opened; only the full fallback's direct URI is
        // used. That URI is set only on the dev manifest path, so an API-path delta opens the
        // portal.
        if (string.Equals(_latestInfo?.UpdateMode, "delta", StringComparison.OrdinalIgnoreCase))
        {
            var full = _latestInfo?.FullFallback?.DirectDownloadUri;
            url = full != null && IsAllowedDownloadUri(full) ? full.AbsoluteUri : FallbackPortalUrl;
        }
        else
        {
            // For full updates this is whatever the last resolution or dev manifest stored,
            // re-checked against the host rules before use.
            url = _resolvedDownloadUri != null && IsAllowedDownloadUri(_resolvedDownloadUri)
                ? _resolvedDownloadUri.AbsoluteUri
                : FallbackPortalUrl;
        }
        try
        {
            // Shell execution of a URL lets Windows pick the default browser; any failure is
            // swallowed, so the click simply does nothing.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    // ------------------------------------------------ asset / install-dir probes

    /// <summary>
    /// Delta-eligible bundle version string, or null if frame folders are missing/incomplete.
    /// </summary>
    private static string? DetectLocalAssetsVersion()
    {
        // Returns the bundled assets version only if every folder in RequiredFrameDirs exists
        // under Resources and contains at least one file; otherwise returns null.
        var resourcesDir = Path.Combine(AppContext.BaseDirectory, "Resources");
        if (!Directory.Exists(resourcesDir)) return null;
        foreach (var name in RequiredFrameDirs)
        {
            var full = Path.Combine(resourcesDir, name);
            if (!Directory.Exists(full)) return null;
            try
            {
                // Only top-level files count. A folder holding only subfolders is treated as
                // incomplete, and an enumeration error (for example access denied) also yields
                // null.
                if (!Directory.EnumerateFiles(full).Any()) return null;
            }
            catch
            {
                return null;
            }
        }
        // The value is the compile-time constant, not anything read from disk; the folder checks
        // only decide whether it is reported.
        return BundledAssetsVersion;
    }

    /// <summary>True if the app directory and Resources can accept overwrite-file writes.</summary>
    private static bool IsInstallDirWritable()
    {
        var installDir = AppContext.BaseDirectory;
        var resourcesDir = Path.Combine(installDir, "Resources");
        if (!Directory.Exists(resourcesDir)) return false;
        // The process id in the probe name keeps two running instances from colliding on the same
        // probe file.
        var probeRoot = Path.Combine(installDir, $".fugui-write-probe-{Environment.ProcessId}.tmp");
        var probeRes = Path.Combine(resourcesDir, $".fugui-write-probe-{Environment.ProcessId}.tmp");
        try
        {
            // Both the app root and Resources are probed because a code patch can overwrite files
            // in both places.
            File.WriteAllText(probeRoot, "ok");
            File.Delete(probeRoot);
            File.WriteAllText(probeRes, "ok");
            File.Delete(probeRes);
            return true;
        }
        catch
        {
            // Clean-up after a partial probe; errors here are ignored, so a stray probe file can
            // remain if deletion is also denied.
            try { if (File.Exists(probeRoot)) File.Delete(probeRoot); } catch { }
            try { if (File.Exists(probeRes)) File.Delete(probeRes); } catch { }
            return false;
        }
    }

    /// <summary>Bundle version for capability handshake/delta; null when delta is not negotiable.</summary>
    private static string? NegotiableLocalAssetsVersion()
    {
        // Writability is checked first. A read-only install never advertises delta support even
        // with complete assets, since it could not apply a patch.
        if (!IsInstallDirWritable()) return null;
        return DetectLocalAssetsVersion();
    }

    // ------------------------------------------------------ API base overrides

    /// <summary>Same-machine dev API only (debug hook). Packaged builds always use the production API.</summary>
    private string? CustomLocalApiBaseUrl()
    {
        // Only honoured in dev mode and only for loopback hosts. Any other value, or an unparsable
        // one, falls back to the production base.
        if (!_devMode) return null;
        var raw = Environment.GetEnvironmentVariable("FU_GUI_UPDATE_API_BASE")?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed)) return null;
        if (!parsed.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
            !parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The trailing slash is trimmed because callers append paths that start with "/", which
        // would otherwise give a double slash.
        return raw.TrimEnd('/');
    }

    /// <summary>Base portal API URL (Worker).</summary>
    private string ApiBaseUrl() => CustomLocalApiBaseUrl() ?? "https://api.desktoppet.example";

    /// <summary>Dev-only direct manifest (<c>FU_GUI_DEV_MANIFEST_URL</c> or <c>dev-update.json</c>).</summary>
    private Uri? DevDirectManifestUri()
    {
        // The direct manifest is skipped when a loopback API override is active, so that override
        // takes priority over both manifest sources.
        if (!_devMode || CustomLocalApiBaseUrl() != null) return null;

        var envUrl = Environment.GetEnvironmentVariable("FU_GUI_DEV_MANIFEST_URL")?.Trim();
        if (string.IsNullOrEmpty(envUrl))
        {
            try
            {
                // Read only when the environment variable is empty; any read or JSON error is
                // swallowed and treated as no manifest.
                var p = Path.Combine(AppContext.BaseDirectory, "dev-update.json");
                if (File.Exists(p))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(p));
                    if (doc.RootElement.TryGetProperty("manifestUrl", out var mu) && mu.ValueKind == JsonValueKind.String)
                        envUrl = mu.GetString()?.Trim();
                }
            }
            catch { }
        }

        if (string.IsNullOrEmpty(envUrl)) return null;
        // The manifest URL must pass the same host rules as downloads, so in dev mode it can be
        // https on an allowed host or http/https on loopback.
        if (!Uri.TryCreate(envUrl, UriKind.Absolute, out var uri) || !IsAllowedDownloadUri(uri)) return null;
        return uri;
    }

    // --------------------------------------------------------- version helpers

    private static int[]? ParseVersionTuple(string? raw)
    {
        // Accepts exactly three dot-separated integers: "2.4.7" parses, while "2.4" and
        // "2.4.7-beta" give null.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Trim().Split('.');
        if (parts.Length != 3) return null;
        var tuple = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], out tuple[i])) return null;
        }
        return tuple;
    }

    private static int CompareVersions(string? a, string? b)
    {
        var va = ParseVersionTuple(a);
        var vb = ParseVersionTuple(b);
        // If either side cannot be parsed the versions count as equal, so the dev manifest path
        // then reports up to date.
        if (va is null || vb is null) return 0;
        for (var i = 0; i < 3; i++)
        {
            // Components are compared left to right, numerically: "2.10.0" against "2.9.3" differs
            // at index 1 and returns 10 - 9 = 1, so 2.10.0 is newer.
            if (va[i] != vb[i]) return va[i] - vb[i];
        }
        return 0;
    }

    private bool IsAllowedDownloadUri(Uri uri)
    {
        // Production rule: https scheme and an exact, case-insensitive host from
        // AllowedDownloadHosts; the port and path are not checked.
        if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && AllowedDownloadHosts.Contains(uri.Host))
            return true;
        // Dev mode additionally accepts plain http or https on loopback hosts.
        if (_devMode &&
            (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
        {
            if (uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string SafeFilename(string? raw)
    {
        // Keeps only the final path segment, so a value such as "sub/dir/App.exe" becomes
        // "App.exe". Empty or blank input gets a default installer name.
        var basename = Path.GetFileName((raw ?? string.Empty).Trim());
        return string.IsNullOrWhiteSpace(basename) ? "Fugui-win-x64-Setup.exe" : basename;
    }

    /// <summary>
    /// All staging files share one folder under the temp path, and the names derive from the
    /// package filename, so two updates with the same filename share part and meta files.
    /// </summary>
    private static (string Dir, string PartPath, string MetaPath, string FinalPath) StagingPaths(UpdateInfo info)
    {
        var dir = Path.Combine(Path.GetTempPath(), "FuGuiUpdate");
        var final = Path.Combine(dir, info.Filename);
        return (dir, final + ".part", final + ".part.meta", final);
    }

    // --------------------------------------------------------- .part resumable

    private static long ExistingResumableBytes(UpdateInfo info)
    {
        var (_, partPath, metaPath, _) = StagingPaths(info);
        try
        {
            // Resuming requires both the part file and its meta file; with either missing the
            // download starts from zero.
            if (!File.Exists(partPath) || !File.Exists(metaPath)) return 0;
            var metaText = File.ReadAllText(metaPath);
            var meta = JsonSerializer.Deserialize<PartMeta>(metaText);
            // The meta must match the version, hash (case-insensitive) and size of the current
            // update. For example, a part left from an older version yields 0 and is later
            // discarded by PreparePartFile.
            if (meta is null || meta.Version != info.LatestVersion ||
                !string.Equals(meta.Sha256, info.Sha256, StringComparison.OrdinalIgnoreCase) ||
                meta.Size != info.Size)
            {
                return 0;
            }
            var actual = new FileInfo(partPath).Length;
            // An empty part, or one longer than the expected size, cannot be resumed. When the
            // size is 0 the upper-bound check is skipped.
            if (actual <= 0 || (info.Size > 0 && actual > info.Size)) return 0;
            return actual;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the number of bytes already on disk to resume from. When there is nothing to resume
    /// it deletes stale files and writes fresh meta; the part file itself is created later when a
    /// 200 response arrives.
    /// </summary>
    private static long PreparePartFile(UpdateInfo info)
    {
        var (dir, partPath, metaPath, _) = StagingPaths(info);
        Directory.CreateDirectory(dir);
        var existing = ExistingResumableBytes(info);
        if (existing > 0) return existing;
        // Deletion errors are ignored. A stale part that survives is replaced anyway, because a
        // fresh start never sends a Range header and so gets a 200 response, which opens the part
        // with FileMode.Create.
        try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
        try { if (File.Exists(metaPath)) File.Delete(metaPath); } catch { }
        var meta = new PartMeta(info.LatestVersion, info.Sha256, info.Size);
        // Meta is written before any bytes arrive, so an interrupted first download can still be
        // resumed by ExistingResumableBytes.
        File.WriteAllText(metaPath, JsonSerializer.Serialize(meta));
        return 0;
    }

    /// <summary>
    /// Hashes in 256 KiB reads and returns lowercase hex, which is the form the check code stores
    /// after lower-casing the advertised hash.
    /// </summary>
    private static async Task<string> ComputeSha256HexAsync(string path)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 18, useAsync: true);
        var buf = new byte[1 << 18];
        int n;
        while ((n = await fs.ReadAsync(buf.AsMemory(0, buf.Length))) > 0)
            hasher.AppendData(buf, 0, n);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Serialized as JSON beside the part file; its three fields are the resume key compared in
    /// ExistingResumableBytes.
    /// </summary>
    private sealed record PartMeta(string Version, string Sha256, long Size);

    // ----------------------------------------------------------- API: check

    public async Task CheckAsync(string? token, bool manual)
    {
        // During a download or install only the current state is re-emitted, so a check never
        // replaces _latestInfo mid-install.
        if (_busyDownload || _status is "verifying" or "installing")
        {
            EmitState();
            return;
        }
        _lastManual = manual;
        // Background checks without a token do nothing and emit nothing unless dev mode is on;
        // manual checks proceed without a token.
        if (!manual && string.IsNullOrEmpty(token) && !_devMode) return;

        // In dev mode a configured direct manifest replaces the API check entirely.
        var directManifestUri = DevDirectManifestUri();
        if (directManifestUri != null)
        {
            await CheckDirectDevManifestAsync(directManifestUri, manual);
            return;
        }

        // Only manual checks show "checking". Background checks stay silent unless they find an
        // update or a definite "no update".
        if (manual)
        {
            _status = "checking";
            _errorMessage = string.Empty;
            _message = string.Empty;
            EmitState();
        }

        try
        {
            // The delta parameters are added only when the install is writable and the asset
            // folders are complete, so the server is never told a delta is possible otherwise.
            var installAssets = NegotiableLocalAssetsVersion();
            var url = ApiBaseUrl() + "/api/update/check?platform=win&version=" + Uri.EscapeDataString(CurrentVersion);
            if (!string.IsNullOrEmpty(installAssets))
            {
                url += $"&assetsVersion={Uri.EscapeDataString(installAssets)}" +
                       $"&runtimeVersion={Uri.EscapeDataString(RuntimeVersion)}&supportsDelta=1";
            }
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The token is optional here; without it the request is sent without an Authorization
            // header.
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-FuGui-Version", CurrentVersion);
            // The whole body is read before the status is checked, and a network or timeout
            // failure lands in the catch block at the end.
            using var resp = await _checkHttp.SendAsync(req);
            var code = (int)resp.StatusCode;
            var text = await resp.Content.ReadAsStringAsync();

            // An expired login reports an error only to manual checks; a background check returns
            // with state unchanged.
            if (code == 401)
            {
                if (manual)
                {
                    _status = "error";
                    _errorMessage = "内测登录已失效，请重新激活后再检查更新。";
                    EmitState();
                }
                return;
            }
            // Any status other than 200, or an empty body, counts as failure; redirects are not
            // followed by _checkHttp, so a 3xx also ends here.
            if (code != 200 || string.IsNullOrWhiteSpace(text))
            {
                if (manual)
                {
                    _status = "error";
                    _errorMessage = $"检查更新失败（HTTP {code}），请稍后再试。";
                    EmitState();
                }
                return;
            }

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Only a JSON true counts as an update; a missing field, false or a string all mean up
            // to date, and that state is emitted even for background checks.
            if (!(root.TryGetProperty("hasUpdate", out var hasUp) && hasUp.ValueKind == JsonValueKind.True))
            {
                _latestInfo = null;
                _status = "up_to_date";
                _errorMessage = string.Empty;
                _message = "✓ 已是最新版本（v" + CurrentVersion + "）";
                EmitState();
                return;
            }
            var latestVersion = root.TryGetProperty("latestVersion", out var lv) && lv.ValueKind == JsonValueKind.String
                ? (lv.GetString() ?? string.Empty).Trim()
                : string.Empty;
            // An update with no version string is treated as up to date, reported only to manual
            // checks, and leaves _latestInfo as it was.
            if (string.IsNullOrEmpty(latestVersion))
            {
                if (manual)
                {
                    _status = "up_to_date";
                    _message = "当前已是最新版本 v" + CurrentVersion + "。";
                    EmitState();
                }
                return;
            }

            // Defaults to mandatory: only an explicit JSON false makes the update optional, so a
            // missing field, null or 0 all give true.
            var mandatory = !root.TryGetProperty("mandatory", out var mb) || !(mb.ValueKind == JsonValueKind.False);
            var notes = root.TryGetProperty("notes", out var nt) && nt.ValueKind == JsonValueKind.String
                ? (nt.GetString() ?? string.Empty).Trim()
                : "富贵有新版本啦，请更新后继续使用。";
            // A missing or non-integer size becomes 0. The download loop then never runs, and the
            // later hash of the missing part file fails into the generic download error.
            var size = root.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var sv) ? sv : 0L;
            var sha = root.TryGetProperty("sha256", out var sh) && sh.ValueKind == JsonValueKind.String
                ? (sh.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                : string.Empty;
            // The filename passes through SafeFilename because it becomes part of the staging
            // paths under the temp folder.
            var filename = SafeFilename(root.TryGetProperty("filename", out var fn) && fn.ValueKind == JsonValueKind.String
                ? fn.GetString()
                : null);
            var downloadPath = root.TryGetProperty("downloadPath", out var dp) && dp.ValueKind == JsonValueKind.String
                ? (dp.GetString() ?? "/api/update/installer?platform=win")
                : "/api/update/installer?platform=win";

            var updateMode = root.TryGetProperty("updateMode", out var um) && um.ValueKind == JsonValueKind.String
                ? (um.GetString() ?? "full").Trim().ToLowerInvariant()
                : "full";
            // With no explicit format, the package type follows the mode: "delta" gives a patch
            // zip and anything else a setup executable. StartInstallAsync branches on this value.
            var packageFormat = root.TryGetProperty("packageFormat", out var pf) && pf.ValueKind == JsonValueKind.String
                ? (pf.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                : updateMode == "delta" ? "win-patch-zip" : "win-setup-exe";

            // From the API the fallback carries only a server path, no direct URI, so switching to
            // it goes through URL resolution again.
            FallbackPackage? fullFallback = null;
            if (root.TryGetProperty("fullFallback", out var fb) && fb.ValueKind == JsonValueKind.Object)
            {
                var fbFn = SafeFilename(fb.TryGetProperty("filename", out var ffn) && ffn.ValueKind == JsonValueKind.String ? ffn.GetString() : null);
                var fbSize = fb.TryGetProperty("size", out var fsz) && fsz.TryGetInt64(out var fsv) ? fsv : 0L;
                var fbSha = fb.TryGetProperty("sha256", out var fsh) && fsh.ValueKind == JsonValueKind.String ? (fsh.GetString() ?? string.Empty).Trim().ToLowerInvariant() : string.Empty;
                var fbPath = fb.TryGetProperty("downloadPath", out var fdp) && fdp.ValueKind == JsonValueKind.String ? (fdp.GetString() ?? "/api/update/installer?platform=win") : "/api/update/installer?platform=win";
                fullFallback = new FallbackPackage(fbFn, fbSize, fbSha, fbPath);
            }

            // DirectDownloadUri is null here, so DownloadPartAsync must resolve the URL through
            // the authenticated endpoint.
            var info = new UpdateInfo(latestVersion, mandatory, notes, size, sha, filename, downloadPath, null, updateMode, packageFormat, fullFallback);
            _latestInfo = info;
            // Progress already on disk is shown at once, so a download that was interrupted
            // earlier appears partly done.
            var existing = ExistingResumableBytes(info);
            _status = "available";
            _downloadedBytes = existing;
            _totalBytes = size;
            // Example: 5,000,000 of 20,000,000 bytes already staged gives 25.0. The cap keeps a
            // complete but unverified part at 99.5 instead of 100.
            _progress = (size > 0 && existing > 0) ? Math.Min(99.5, existing * 100.0 / size) : 0;
            _errorMessage = string.Empty;
            _message = string.Empty;
            EmitState();
            // Raised after the state is emitted, so listeners already see status "available" and
            // the mandatory flag.
            if (mandatory) _onMandatoryRequired();
        }
        catch
        {
            // Any exception, including malformed JSON, ends here; only manual checks turn it into
            // a visible error.
            if (manual)
            {
                _status = "error";
                _errorMessage = "连不上更新服务器，请检查网络后再试。";
                EmitState();
            }
        }
    }

    /// <summary>
    /// Dev-only static manifest GET (no license token).
    /// </summary>
    private async Task CheckDirectDevManifestAsync(Uri manifestUri, bool manual)
    {
        // Mirrors CheckAsync for a static manifest: no token is sent and the version comparison is
        // done on the client. A delta is chosen only when the local assets and runtime match the
        // manifest's requirements.
        if (manual)
        {
            _status = "checking";
            _errorMessage = string.Empty;
            _message = string.Empty;
            EmitState();
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, manifestUri);
            // Uses the no-redirect client, so a manifest behind a redirect fails the 200 check.
            using var resp = await _checkHttp.SendAsync(req);
            var code = (int)resp.StatusCode;
            var text = await resp.Content.ReadAsStringAsync();
            if (code != 200 || string.IsNullOrWhiteSpace(text))
            {
                if (manual)
                {
                    _status = "error";
                    _errorMessage = $"读取开发版更新清单失败（HTTP {code}），请稍后再试。";
                    EmitState();
                }
                return;
            }

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var latestVersion = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? string.Empty).Trim()
                : string.Empty;
            // The manifest version must be strictly newer; an equal or unparsable version clears
            // _latestInfo and reports up to date.
            if (string.IsNullOrEmpty(latestVersion) || CompareVersions(latestVersion, CurrentVersion) <= 0)
            {
                _latestInfo = null;
                _status = "up_to_date";
                _errorMessage = string.Empty;
                _message = "✓ 已是最新版本（v" + CurrentVersion + "）";
                EmitState();
                return;
            }

            // The Windows entry must be an object at platforms.win; without it a manual check
            // reports an error.
            JsonElement? win = null;
            if (root.TryGetProperty("platforms", out var plats) && plats.ValueKind == JsonValueKind.Object &&
                plats.TryGetProperty("win", out var w) && w.ValueKind == JsonValueKind.Object)
            {
                win = w;
            }
            if (win is not { } wObj)
            {
                if (manual)
                {
                    _status = "error";
                    _errorMessage = "更新清单中未找到有效的 Windows 安装包配置。";
                    EmitState();
                }
                return;
            }
            // Leading slashes are stripped, and "/" is prefixed when resolving, so the key always
            // replaces the manifest URL's whole path from the host root instead of resolving
            // relative to the manifest's folder.
            var key = wObj.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
                ? (k.GetString() ?? string.Empty).Trim().TrimStart('/')
                : string.Empty;
            // The installer URL must also pass the host rules; otherwise the check ends without
            // storing any update.
            if (string.IsNullOrEmpty(key) || !Uri.TryCreate(manifestUri, "/" + key, out var abs) || !IsAllowedDownloadUri(abs))
            {
                if (manual)
                {
                    _status = "error";
                    _errorMessage = "更新清单中的安装包地址未通过安全校验。";
                    EmitState();
                }
                return;
            }

            // Same default as the API path: only an explicit JSON false makes the update optional.
            var mandatory = !root.TryGetProperty("mandatory", out var mb) || !(mb.ValueKind == JsonValueKind.False);
            var notes = root.TryGetProperty("notes", out var nt) && nt.ValueKind == JsonValueKind.String
                ? (nt.GetString() ?? string.Empty).Trim()
                : "富贵有新版本啦，请更新后继续使用。";
            var fSize = wObj.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var sv) ? sv : 0L;
            var fSha = wObj.TryGetProperty("sha256", out var sh) && sh.ValueKind == JsonValueKind.String
                ? (sh.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                : string.Empty;
            var fFile = SafeFilename(wObj.TryGetProperty("filename", out var fn) && fn.ValueKind == JsonValueKind.String ? fn.GetString() : null);

            // The full installer is recorded as a fallback before delta selection, so a failed
            // delta can switch to it with its direct URI already vetted.
            var fullFallback = new FallbackPackage(fFile, fSize, fSha, "/api/update/installer?platform=win", abs);
            var info = new UpdateInfo(latestVersion, mandatory, notes, fSize, fSha, fFile, "/api/update/installer?platform=win", abs, "full", "win-setup-exe");

            // Delta is considered only when the local install could apply it, using the same
            // writability and asset checks as the API query.
            var installAssets = NegotiableLocalAssetsVersion();
            if (!string.IsNullOrEmpty(installAssets) &&
                wObj.TryGetProperty("delta", out var deltaProp) && deltaProp.ValueKind == JsonValueKind.Object)
            {
                var dkey = deltaProp.TryGetProperty("key", out var dk) && dk.ValueKind == JsonValueKind.String
                    ? (dk.GetString() ?? string.Empty).Trim().TrimStart('/')
                    : string.Empty;
                var manifestAssets = root.TryGetProperty("assetsVersion", out var ma) && ma.ValueKind == JsonValueKind.String
                    ? (ma.GetString() ?? string.Empty).Trim()
                    : string.Empty;
                var reqAssets = deltaProp.TryGetProperty("requiresAssetsVersion", out var ra) && ra.ValueKind == JsonValueKind.String
                    ? (ra.GetString() ?? string.Empty).Trim()
                    : manifestAssets;
                var manifestRuntime = root.TryGetProperty("runtimeVersion", out var mr) && mr.ValueKind == JsonValueKind.String
                    ? (mr.GetString() ?? string.Empty).Trim()
                    : string.Empty;
                var reqRuntime = deltaProp.TryGetProperty("requiresRuntimeVersion", out var rr) && rr.ValueKind == JsonValueKind.String
                    ? (rr.GetString() ?? string.Empty).Trim()
                    : manifestRuntime;
                // An empty requirement passes. Otherwise the asset version must equal the local
                // bundle version exactly, and the runtime must equal RuntimeVersion exactly.
                // Delta-level requirements override the manifest-level values.
                var assetsOk = string.IsNullOrEmpty(reqAssets) || string.Equals(reqAssets, installAssets, StringComparison.Ordinal);
                var runtimeOk = string.IsNullOrEmpty(reqRuntime) || string.Equals(reqRuntime, RuntimeVersion, StringComparison.Ordinal);
                // All conditions must hold for the delta to replace the full-install info; any
                // failure silently keeps the full installer.
                if (assetsOk && runtimeOk && !string.IsNullOrEmpty(dkey) &&
                    Uri.TryCreate(manifestUri, "/" + dkey, out var dAbs) && IsAllowedDownloadUri(dAbs))
                {
                    var dSize = deltaProp.TryGetProperty("size", out var dsz) && dsz.TryGetInt64(out var dv) ? dv : 0L;
                    var dSha = deltaProp.TryGetProperty("sha256", out var dsh) && dsh.ValueKind == JsonValueKind.String
                        ? (dsh.GetString() ?? string.Empty).Trim().ToLowerInvariant()
                        : string.Empty;
                    var dFile = SafeFilename(deltaProp.TryGetProperty("filename", out var dfn) && dfn.ValueKind == JsonValueKind.String
                        ? dfn.GetString()
                        : "FuGuiPet-win-x64-code.zip");
                    var dFormat = deltaProp.TryGetProperty("format", out var dfm) && dfm.ValueKind == JsonValueKind.String
                        ? (dfm.GetString() ?? "win-patch-zip").Trim().ToLowerInvariant()
                        : "win-patch-zip";
                    // The delta keeps the full installer as its fallback, so a patch that cannot
                    // be applied falls back to a setup with no new check.
                    info = new UpdateInfo(
                        latestVersion,
                        mandatory,
                        notes,
                        dSize,
                        dSha,
                        dFile,
                        "/api/update/installer?platform=win&mode=delta",
                        dAbs,
                        "delta",
                        dFormat,
                        fullFallback);
                }
            }

            _latestInfo = info;
            // Set here so OpenDownloadInBrowser can use the vetted URI even before any download
            // starts.
            _resolvedDownloadUri = info.DirectDownloadUri;
            var existing = ExistingResumableBytes(info);
            _status = "available";
            _downloadedBytes = existing;
            _totalBytes = info.Size;
            // Same resume-aware progress as the API path, computed from the chosen package's size,
            // which is the delta size when a delta was picked.
            _progress = (info.Size > 0 && existing > 0) ? Math.Min(99.5, existing * 100.0 / info.Size) : 0;
            _errorMessage = string.Empty;
            _message = string.Empty;
            EmitState();
            if (mandatory) _onMandatoryRequired();
        }
        catch
        {
            if (manual)
            {
                _status = "error";
                _errorMessage = "连不上开发版更新清单，请检查网络后再试。";
                EmitState();
            }
        }
    }

    // --------------------------------------------------------- API: install

    /// <summary>
    /// Downloads the known update into the resumable <c>.part</c> file, verifies
    /// size and SHA-256, then starts the setup or applies the code patch.
    /// </summary>
    public async Task StartInstallAsync(string? token)
    {
        // Needs a prior successful check. While busy or installing, the call only re-emits state.
        if (_latestInfo is not { } info || _busyDownload || _status is "verifying" or "installing")
        {
            EmitState();
            return;
        }
        // Held for the whole download, verification and launch; cleared in the finally block even
        // when termination has been requested.
        _busyDownload = true;
        _errorMessage = string.Empty;
        _message = string.Empty;
        _downloadedFallbackPath = null;
        try
        {
            var (_, partPath, metaPath, finalPath) = StagingPaths(info);
            _status = "downloading";
            EmitState();
            // Returns when the byte count reaches the expected size or throws; exceptions skip the
            // verification below.
            await DownloadPartAsync(info, token, partPath);

            _status = "verifying";
            _message = string.Empty;
            EmitState();
            var sha = await ComputeSha256HexAsync(partPath);
            // Both the length and the hash must match. An empty advertised hash never equals a
            // computed 64-character digest, so such a package always fails here.
            if (new FileInfo(partPath).Length != info.Size || !string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A corrupt part and its meta are removed together, so the retry starts from zero
                // instead of resuming bad bytes.
                try { File.Delete(partPath); } catch { }
                try { File.Delete(metaPath); } catch { }
                _downloadedBytes = 0;
                _progress = 0;
                throw new InvalidOperationException("更新包校验失败（大小或 SHA-256 不一致），已删除损坏的文件，请点「重试更新」。");
            }
            // The verified file is renamed to its final name, replacing any earlier file of that
            // name. The meta is then dropped because nothing is left to resume.
            File.Move(partPath, finalPath, overwrite: true);
            try { File.Delete(metaPath); } catch { }

            _status = "installing";
            _progress = 100;
            EmitState();
            // The patch path requests termination itself once its script starts. If the patch
            // cannot be applied it throws, and the message is shown by the
            // InvalidOperationException handler below.
            if (string.Equals(info.PackageFormat, "win-patch-zip", StringComparison.OrdinalIgnoreCase))
            {
                ApplyCodePatchZip(finalPath, info);
                return;
            }
            try
            {
                // Shell execution runs the setup as if it were opened in Explorer, so Windows can
                // show its elevation prompt.
                Process.Start(new ProcessStartInfo { FileName = finalPath, UseShellExecute = true });
            }
            catch
            {
                // If the setup cannot start, the verified file is kept, the user is pointed to it,
                // and the app is not terminated.
                _downloadedFallbackPath = finalPath;
                _status = "manual_fallback";
                _message = $"无法自动启动安装程序，请手动运行 {finalPath}，或点「浏览器下载」重新下载。";
                EmitState();
                return;
            }
            // Requested only after the setup process has started.
            _onRequestTerminate();
        }
        catch (InvalidOperationException ex)
        {
            // Messages from this class's own checks, including the fallback notices, are shown as
            // they are.
            _status = "error";
            _errorMessage = ex.Message;
            EmitState();
        }
        catch (Exception ex)
        {
            // Other failures, such as I/O or hashing errors, are wrapped with the exception text
            // and a retry hint.
            _status = "error";
            _errorMessage = "下载更新失败（" + ex.Message + "），可点「重试更新」或改用浏览器下载。";
            EmitState();
        }
        finally
        {
            _busyDownload = false;
        }
    }

    private async Task DownloadPartAsync(UpdateInfo info, string? token, string partPath)
    {
        // The authenticated endpoint is the API base plus the package's server path, which is the
        // same base the check used.
        var authUri = new Uri(ApiBaseUrl() + info.DownloadPath);
        // A vetted direct URI (dev manifest or fallback) skips resolution; otherwise the endpoint
        // yields a vetted redirect target or itself.
        var uri = info.DirectDownloadUri ?? await ResolveDownloadUriAsync(authUri, token);
        // Resume offset: 0 for a fresh download, or the byte count already in a matching part
        // file.
        var downloaded = PreparePartFile(info);
        _downloadedBytes = downloaded;
        _totalBytes = info.Size;
        var authRetries = 0;
        var consecutiveFailures = 0;
        var segments = 0;
        var lastEmit = 0L;
        var buffer = new byte[1 << 16];
        // Loops over request segments until the expected byte count is reached. Every exit other
        // than completion is an exception.
        while (downloaded < info.Size)
        {
            // The check happens before each request, so 30 attempts are made at most, whatever mix
            // of failures occurs.
            if (++segments > MaxTotalSegments)
                throw new InvalidOperationException("下载中断次数过多，请检查网络后点「重试更新」继续（已下载部分会保留）。");
            // Bytes received in this attempt only; used after a failure to decide whether the
            // consecutive-failure count restarts.
            long segmentBytes = 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                // Resumes with an open-ended range from the current offset, for example
                // bytes=5000000- when 5,000,000 bytes are staged.
                if (downloaded > 0) req.Headers.Range = new RangeHeaderValue(downloaded, null);
                // The bearer token goes only to the authenticated endpoint and is never sent to a
                // redirect target on another host.
                if (uri == authUri && !string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("X-FuGui-Version", CurrentVersion);
                // Bounds the wait for response headers; on timeout an OperationCanceledException
                // falls into the retry catch below.
                using var headersCts = new CancellationTokenSource(ChunkReadTimeout);
                using var resp = await _downloadHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headersCts.Token);
                var code = (int)resp.StatusCode;
                // Auth failures re-resolve the URL, which may have expired, and do not count as
                // network failures.
                if (code is 401 or 403)
                {
                    if (++authRetries > MaxAuthRetries)
                        throw new InvalidOperationException($"下载授权失败（HTTP {code}），请稍后重试。");
                    uri = info.DirectDownloadUri ?? await ResolveDownloadUriAsync(authUri, token);
                    continue;
                }
                // Any status other than 200 or 206 aborts the whole download; this exception type
                // is not caught by the retry filter.
                if (code != 200 && code != 206)
                    throw new InvalidOperationException($"下载更新包失败（HTTP {code}），请稍后重试。");
                // 服务器忽略 Range、返回整个文件时从头写起。
                if (code == 200) downloaded = 0;
                await using var body = await resp.Content.ReadAsStreamAsync();
                // A 200 truncates the part and writes from the start, and a 206 appends.
                // FileShare.None keeps other writers out during the segment.
                await using var file = new FileStream(partPath, code == 200 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None);
                while (true)
                {
                    // A fresh 60-second window per read, so a stalled connection is dropped while
                    // a slow but moving one continues.
                    using var chunkCts = new CancellationTokenSource(ChunkReadTimeout);
                    var n = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), chunkCts.Token);
                    if (n == 0) break;
                    await file.WriteAsync(buffer.AsMemory(0, n));
                    downloaded += n;
                    segmentBytes += n;
                    _downloadedBytes = downloaded;
                    // Same 99.5 cap as the check path; 100 is set only after verification.
                    _progress = info.Size > 0 ? Math.Min(99.5, downloaded * 100.0 / info.Size) : 0;
                    // UI updates are throttled to at most one every 200 ms of tick time, however
                    // many 64 KiB chunks arrive.
                    if (Environment.TickCount64 - lastEmit >= 200)
                    {
                        lastEmit = Environment.TickCount64;
                        EmitState();
                    }
                }
                // A body that ends early is turned into an IOException so it goes through the
                // retry path. A body longer than expected passes here and is caught by the size
                // check during verification.
                if (downloaded < info.Size) throw new IOException("连接提前结束");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            {
                // Example: a segment that got 300 KiB before dropping resets the count to 1. Six
                // failures in a row that each got less than 256 KiB reach 6, and the seventh
                // throws.
                consecutiveFailures = segmentBytes >= ProgressResetThresholdBytes ? 1 : consecutiveFailures + 1;
                if (consecutiveFailures > MaxConsecutiveRetries)
                    throw new InvalidOperationException("网络多次中断，下载未完成，请点「重试更新」继续（已下载部分会保留）。");
                _message = $"网络中断，正在从 {downloaded / 1024} KB 处继续下载…";
                EmitState();
                // Linear backoff of 500 ms per consecutive failure: the third in a row waits 1.5
                // s. Bytes already written stay, and the next request resumes from them.
                await Task.Delay(TimeSpan.FromMilliseconds(500 * consecutiveFailures));
            }
        }
    }

    // ------------------------------------------------- download URL resolution

    /// <summary>
    /// Ask the authenticated endpoint for the actual download URL. Redirects are
    /// disabled so the <c>Location</c> can be captured and checked against the
    /// allowed hosts. Network failures are retried with a growing delay.
    /// </summary>
    private async Task<Uri> ResolveDownloadUriAsync(Uri authUri, string? token)
    {
        Exception? lastError = null;
        const int maxAttempts = 3;
        // Up to three attempts. Only network-level exceptions are retried; status-based failures
        // throw at once.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, authUri);
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("X-FuGui-Version", CurrentVersion);
                using var resp = await _checkHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                var code = (int)resp.StatusCode;
                // Only these redirect codes are followed. A redirect with no Location header falls
                // through to the error for its status code.
                if (code is 301 or 302 or 307)
                {
                    if (resp.Headers.Location is { } loc)
                    {
                        // A relative Location is resolved against the endpoint before it is
                        // vetted.
                        var abs = loc.IsAbsoluteUri ? loc : new Uri(authUri, loc);
                        if (!IsAllowedDownloadUri(abs))
                        {
                            throw new InvalidOperationException("更新包地址未通过安全校验，已中止下载。");
                        }
                        // Stored so OpenDownloadInBrowser can offer the same vetted URL later.
                        _resolvedDownloadUri = abs;
                        return abs;
                    }
                }
                // A 200 means the endpoint serves the file itself, so the body is downloaded from
                // it and the bearer token is sent there.
                if (code == 200) return authUri;
                throw new InvalidOperationException($"下载授权失败（HTTP {code}），请稍后重试。");
            }
            catch (InvalidOperationException)
            {
                // Status and vetting failures are not retried; they go straight to the caller.
                throw;
            }
            catch (Exception e)
            {
                // Network glitch — ride out up to maxAttempts with linear backoff
                // (1.5s, 3s) before surfacing the error to the user.
                lastError = e;
                // The final failure does not wait; the loop ends and the last network error is
                // wrapped below.
                if (attempt < maxAttempts)
                {
                    _message = $"正在重试获取下载地址（第 {attempt + 1}/{maxAttempts} 次）…";
                    EmitState();
                    await Task.Delay(TimeSpan.FromMilliseconds(attempt * 1500));
                }
            }
        }
        throw new InvalidOperationException("获取更新包地址失败（" + (lastError?.Message ?? "网络超时") + "），可点「重试更新」或改用浏览器下载。");
    }

    // ----------------------------------------------------------- delta runner

    private void SwitchToFullFallbackOrThrow(UpdateInfo info, string fallbackNotice, string hardError)
    {
        // Always throws. With a fallback it first replaces the update info so the next
        // StartInstallAsync downloads the full installer, and the notice tells the user to retry.
        // Without one it throws the hard error.
        var fb = info.FullFallback;
        if (fb != null)
        {
            // Mode and format are forced to full setup, so StartInstallAsync takes the
            // setup-launch branch on retry. The version, mandatory flag and notes carry over.
            _latestInfo = new UpdateInfo(
                info.LatestVersion,
                info.Mandatory,
                info.Notes,
                fb.Size,
                fb.Sha256,
                fb.Filename,
                fb.DownloadPath,
                fb.DirectDownloadUri,
                "full",
                "win-setup-exe");
            // This may be null for an API-path fallback, in which case the next download resolves
            // the URL again.
            _resolvedDownloadUri = fb.DirectDownloadUri;
            _downloadedBytes = 0;
            _totalBytes = fb.Size;
            _progress = 0;
            // _status is still "installing" at this point; StartInstallAsync's handler turns this
            // into "error" with this message.
            throw new InvalidOperationException(fallbackNotice);
        }
        throw new InvalidOperationException(hardError);
    }

    /// <summary>
    /// Expects forward slashes. Accepts only an allowed root file name or a single file directly
    /// under Resources; any deeper path is rejected.
    /// </summary>
    private static bool IsAllowedPatchEntryPath(string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath)) return false;
        // Rooted paths, any ".." sequence and drive or stream colons are refused before the path
        // is split.
        if (normalizedPath.StartsWith('/') || normalizedPath.Contains("..", StringComparison.Ordinal) ||
            normalizedPath.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }
        var parts = normalizedPath.Split('/', StringSplitOptions.None);
        // A single segment must be one of the allowed root file names, for example "FuGuiPet.dll".
        if (parts.Length == 1)
        {
            return AllowedRootPatchFiles.Contains(parts[0]);
        }
        // Two segments are accepted only under Resources, for example "Resources/a.png", while
        // "Resources/idle-frames/x.png" has three segments and is rejected.
        if (parts.Length == 2 && parts[0].Equals("Resources", StringComparison.OrdinalIgnoreCase))
        {
            var fileName = parts[1];
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..") return false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts a verified patch zip into a fresh temp folder, writes a PowerShell script that
    /// copies it over the install after this process exits, starts the script and requests
    /// termination. Every failure path ends in SwitchToFullFallbackOrThrow, which always throws.
    /// </summary>
    private void ApplyCodePatchZip(string zipPath, UpdateInfo info)
    {
        // Trailing separators are removed because a backslash right before the closing quote in
        // the argument string would be read as an escaped quote.
        var installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        // Conditions are checked again at install time; if they fail, the zip is deleted and the
        // call throws through the fallback switch, so nothing below runs.
        if (!IsInstallDirWritable() || DetectLocalAssetsVersion() == null)
        {
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            SwitchToFullFallbackOrThrow(info, "当前安装目录不支持免重装热更新，已自动切换为完整安装包，请点「重试更新」。",
                "当前安装目录不支持轻量代码更新，请使用完整安装包升级。");
        }

        // A new GUID folder per call, so payloads from repeated attempts never mix; the script
        // deletes this folder when it finishes.
        var patchRoot = Path.Combine(Path.GetTempPath(), "FuGuiUpdate", $"patch-{Guid.NewGuid():N}");
        var payloadDir = Path.Combine(patchRoot, "payload");
        Directory.CreateDirectory(payloadDir);
        // The trailing separator makes the prefix check exact, so a sibling folder such as
        // "payload2" cannot pass as inside the payload.
        var payloadFull = Path.GetFullPath(payloadDir) + Path.DirectorySeparatorChar;
        var hasExe = false;
        var hasDll = false;

        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                var normalized = entry.FullName.Replace('\\', '/');
                // Directory entries (empty name, trailing slash) are skipped; their folders are
                // created as needed from file paths.
                if (string.IsNullOrEmpty(entry.Name) && normalized.EndsWith('/')) continue;
                if (!IsAllowedPatchEntryPath(normalized))
                    throw new InvalidOperationException($"轻量更新包包含未授权路径：{normalized}");
                // The full path is resolved after the allow-list check, and the containment check
                // on the next line applies to that resolved path.
                var destPath = Path.GetFullPath(Path.Combine(payloadDir, normalized.Replace('/', Path.DirectorySeparatorChar)));
                if (!destPath.StartsWith(payloadFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("轻量更新包路径越界，已中止安装。");
                var parent = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                entry.ExtractToFile(destPath, overwrite: true);
                if (normalized.Equals("FuGuiPet.exe", StringComparison.OrdinalIgnoreCase)) hasExe = true;
                if (normalized.Equals("FuGuiPet.dll", StringComparison.OrdinalIgnoreCase)) hasDll = true;
            }
            // Both the executable and the main assembly must be in the zip, or no file is copied.
            if (!hasExe || !hasDll)
                throw new InvalidOperationException("轻量更新包缺少核心程序文件。");
        }
        catch (Exception ex)
        {
            // Any extraction or validation failure removes the payload and the zip, then switches
            // to the full installer or throws.
            try { if (Directory.Exists(patchRoot)) Directory.Delete(patchRoot, true); } catch { }
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            SwitchToFullFallbackOrThrow(info, $"轻量更新包校验未通过（{ex.Message}），已自动切换为完整安装包，请点「重试更新」。",
                $"轻量更新包校验失败：{ex.Message}");
        }

        var ps1 = Path.Combine(patchRoot, "apply-patch.ps1");
        // Waits up to 20 seconds for the app to exit, then backs up each existing target and
        // copies each payload file, retrying each copy up to 8 times at 350 ms intervals. On
        // failure it restores backups of files already copied. It then restarts the executable
        // whatever the outcome and deletes the zip and the patch folder.
        var script = """
param(
  [int]$TargetPid,
  [string]$PayloadDir,
  [string]$InstallDir,
  [string]$ExeName,
  [string]$PatchRoot,
  [string]$ZipPath
)
$ErrorActionPreference = 'Stop'
if ($TargetPid -gt 0) {
  try { Wait-Process -Id $TargetPid -Timeout 20 -ErrorAction SilentlyContinue } catch {}
}
Start-Sleep -Milliseconds 450
$backupDir = Join-Path $PatchRoot 'backup'
New-Item -ItemType Directory -Path $backupDir -Force | Out-Null
$copied = New-Object System.Collections.Generic.List[string]
try {
  $files = Get-ChildItem -Path $PayloadDir -File -Recurse
  foreach ($f in $files) {
    $rel = $f.FullName.Substring($PayloadDir.Length).TrimStart('\', '/')
    $dst = Join-Path $InstallDir $rel
    $dstParent = Split-Path -Parent $dst
    if ($dstParent -and -not (Test-Path $dstParent)) {
      New-Item -ItemType Directory -Path $dstParent -Force | Out-Null
    }
    if (Test-Path $dst) {
      $bak = Join-Path $backupDir $rel
      $bakParent = Split-Path -Parent $bak
      if ($bakParent -and -not (Test-Path $bakParent)) {
        New-Item -ItemType Directory -Path $bakParent -Force | Out-Null
      }
      Copy-Item -Path $dst -Destination $bak -Force
    }
    $ok = $false
    for ($i = 0; $i -lt 8; $i++) {
      try {
        Copy-Item -Path $f.FullName -Destination $dst -Force
        $ok = $true
        break
      } catch {
        Start-Sleep -Milliseconds 350
      }
    }
    if (-not $ok) { throw "Failed to overwrite $rel" }
    $copied.Add($rel) | Out-Null
  }
} catch {
  foreach ($rel in $copied) {
    $bak = Join-Path $backupDir $rel
    $dst = Join-Path $InstallDir $rel
    if (Test-Path $bak) {
      try { Copy-Item -Path $bak -Destination $dst -Force } catch {}
    }
  }
}
$exePath = Join-Path $InstallDir $ExeName
if (Test-Path $exePath) {
  try { Start-Process -FilePath $exePath -WorkingDirectory $InstallDir } catch {}
}
try { if ($ZipPath -and (Test-Path $ZipPath)) { Remove-Item -Force $ZipPath } } catch {}
try { if ($PatchRoot -and (Test-Path $PatchRoot)) { Remove-Item -Recurse -Force $PatchRoot } } catch {}
""";
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(ps1, script, new UTF8Encoding(false));
        // The script receives this process's id so it can wait for exit, plus the payload,
        // install, patch and zip paths, each quoted.
        var psArgs = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{ps1}\" " +
                     $"-TargetPid {Environment.ProcessId} " +
                     $"-PayloadDir \"{payloadDir}\" " +
                     $"-InstallDir \"{installDir}\" " +
                     $"-ExeName \"FuGuiPet.exe\" " +
                     $"-PatchRoot \"{patchRoot}\" " +
                     $"-ZipPath \"{zipPath}\"";
        try
        {
            // Started directly with no shell and no window, so the copy runs out of sight while
            // the app closes.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = psArgs,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // Termination is requested only after the script has started; the script cannot
            // overwrite the locked executable and assembly until this process exits.
            _onRequestTerminate();
        }
        catch (Exception ex)
        {
            // If PowerShell cannot start, the payload is removed and the full installer becomes
            // the next attempt; the verified zip is left in place.
            try { if (Directory.Exists(patchRoot)) Directory.Delete(patchRoot, true); } catch { }
            SwitchToFullFallbackOrThrow(info, $"无法启动本地代码更新器（{ex.Message}），已自动切换为完整安装包，请点「重试更新」。",
                $"无法启动本地代码更新器：{ex.Message}");
        }
    }
}
