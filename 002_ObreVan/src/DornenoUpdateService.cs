using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace ObreVan;
/// <summary>
/// The update manifest, read with snake_case keys: version, build, notes, force, url, sha256, size
/// and patches (from_build, url, sha256, size). url/sha256/size describe the full package.
/// </summary>
public sealed class WindowsUpdateManifest
{
    public string Version { get; init; } = "";
    public int Build { get; init; }
    public List<string> Notes { get; init; } = new();
    public bool Force { get; init; }
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    public List<WindowsUpdatePatch> Patches { get; init; } = new();
}
public sealed class WindowsUpdatePatch
{
    public int FromBuild { get; init; }
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
}
public sealed class DownloadedUpdate
{
    public bool IsPatch { get; init; }
    public string FilePath { get; init; } = "";
}
public sealed class DornenoUpdateService
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// One client for manifests and packages; the 20-minute timeout leaves room for a full package
    /// on a slow line.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    public DornenoUpdateService() => _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorneNo/" + CurrentVersion + " Windows");
    /// <summary>
    /// The assembly version in three parts, for example "1.1.0"; the build number is
    /// QualityTelemetry.CurrentBuild.
    /// </summary>
    public static string CurrentVersion { get; } = typeof(DornenoUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Bytes below 1 KB, whole KB below 1 MB, one decimal in MB, two in GB: "850 KB", "12.3 MB".
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => bytes + " B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB",
        < 1024L * 1024 * 1024 => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB"
    };
    /// <summary>
    /// Null when no manifest URL is configured or when the manifest's build is not newer than this
    /// build; a failed fetch or an unreadable manifest throws.
    /// </summary>
    public async Task<WindowsUpdateManifest?> CheckAsync(string manifestUrl)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl)) return null;
        using var response = await GetAsync(manifestUrl, HttpCompletionOption.ResponseContentRead, "更新信息");
        WindowsUpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<WindowsUpdateManifest>(await response.Content.ReadAsStringAsync(), Json); }
        catch (JsonException ex) { throw new InvalidDataException("更新信息格式无效。", ex); }
        return manifest != null && manifest.Build > QualityTelemetry.CurrentBuild ? manifest : null;
    }
    public WindowsUpdatePatch? GetApplicablePatch(WindowsUpdateManifest manifest) =>
        manifest.Patches.FirstOrDefault(p => p.FromBuild == QualityTelemetry.CurrentBuild);
    /// <summary>
    /// Downloads the patch for this build, or else the full package, to Data/updates while hashing
    /// it. Percent comes from Content-Length, or the manifest size when the server sends none. A
    /// SHA-256 mismatch deletes the file and throws.
    /// </summary>
    public async Task<DownloadedUpdate> DownloadAsync(WindowsUpdateManifest manifest, IProgress<int> progress)
    {
        var patch = GetApplicablePatch(manifest);
        string url = patch?.Url ?? manifest.Url, expected = patch?.Sha256 ?? manifest.Sha256, kind = patch != null ? "增量补丁" : "完整更新包";
        var dir = Path.Combine(AppPaths.Data, "updates");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"Dorneno-{manifest.Build}-{(patch != null ? "patch" : "full")}.zip");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var response = await GetAsync(url, HttpCompletionOption.ResponseHeadersRead, kind))
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            long total = response.Content.Headers.ContentLength ?? patch?.Size ?? manifest.Size, done = 0;
            var buffer = new byte[81920];
            int read, last = -1;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                done += read;
                int percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                if (percent != last) progress.Report(last = percent);
            }
            if (last != 100) progress.Report(100);
        }
        var actual = Convert.ToHexString(hash.GetHashAndReset());
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            Log.Write($"update: sha256 mismatch for {url}: expected {expected}, got {actual}");
            throw new InvalidDataException(kind + " SHA256 校验失败，文件可能已损坏，请稍后重试。");
        }
        return new DownloadedUpdate { IsPatch = patch != null, FilePath = path };
    }
    /// <summary>
    /// The updater replaces the whole client folder, so it runs from a copy under Data/updater. A
    /// patch carries the full package's URL and hash as the updater's fallback.
    /// </summary>
    public void LaunchUpdater(DownloadedUpdate downloaded, WindowsUpdateManifest manifest)
    {
        var dir = Path.Combine(AppPaths.Data, "updater");
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(AppPaths.Base, "DornenoUpdater.*"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), overwrite: true);
        var exe = Path.Combine(dir, "DornenoUpdater.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("找不到更新程序 DornenoUpdater.exe，请重新安装 Dorneno。", exe);
        List<string> args =
        [
            "--package", downloaded.FilePath, "--package-type", downloaded.IsPatch ? "patch" : "full",
            "--app-dir", AppPaths.Base, "--main", Path.GetFileName(Environment.ProcessPath ?? "ObreVan.exe"),
            "--pid", Environment.ProcessId.ToString()
        ];
        if (downloaded.IsPatch) args.AddRange(["--fallback-url", manifest.Url, "--fallback-sha", manifest.Sha256]);
        var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir };
        Log.Write("update: starting updater " + string.Join(" ", args));
        using var process = Process.Start(start) ?? throw new InvalidOperationException("更新程序启动失败。");
    }
    /// <summary>
    /// A non-success status throws with what was being fetched, in the user's language.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption completion, string what)
    {
        var response = await _http.GetAsync(url, completion);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new HttpRequestException($"{what}下载失败（HTTP {(int)response.StatusCode}）。", null, response.StatusCode);
    }
}
