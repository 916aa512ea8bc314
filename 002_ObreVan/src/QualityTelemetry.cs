/*
 * Sends opt-in quality events as JSON POSTs and keeps consent, an install id and a pending crash
 * marker in quality.json under the app data folder. The consent setters and MarkCrash change the
 * prefs under a static lock and save them. MarkCrash reloads from disk first and records a crash
 * only when telemetry is enabled. StartupAsync later reports that crash once, clears it, and sends
 * app_start. Fire runs EventAsync in the background and drops its result, while EventAsync returns
 * whether the server accepted the event.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObreVan;

/// <summary>
/// Best-effort quality and crash telemetry. Low-frequency and opt-in; failures never affect the app.
/// </summary>
public sealed class QualityTelemetry
{
    private const string Endpoint = "https://telemetry.example/api/quality.php";
    /// <summary>DORNENO_TELEMETRY_URL, when set, replaces the endpoint, so a run can point at a local server.</summary>
    private readonly string _endpoint = Environment.GetEnvironmentVariable("DORNENO_TELEMETRY_URL") is { Length: > 0 } local ? local : Endpoint;
    /// <summary>
    /// Sent as app_build with every event.
    /// </summary>
    internal const int CurrentBuild = 78;
    /// <summary>
    /// Static, so prefs access is serialized across all instances in the process, although each
    /// instance keeps its own _prefs copy.
    /// </summary>
    private static readonly object Sync = new();
    private readonly string _path;
    private readonly HttpClient _http;
    /// <summary>
    /// Load replaces this object wholesale. IsEnabled and ConsentAnswered read it without taking
    /// the lock.
    /// </summary>
    private QualityPrefs _prefs;

    public bool IsEnabled => _prefs.Enabled;
    public bool ConsentAnswered => _prefs.ConsentAnswered;

    public QualityTelemetry()
    {
        _path = Path.Combine(AppPaths.Data, "quality.json");
        // Bypasses any proxy, and a slow endpoint fails after four seconds.
        _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(4) };
        _prefs = new QualityPrefs();
        Load();
    }

    /// <summary>
    /// Records the answer, creates the install id on first use, and persists the prefs.
    /// </summary>
    public void SetConsent(bool enabled)
    {
        lock (Sync)
        {
            _prefs.Enabled = enabled;
            _prefs.ConsentAnswered = true;
            EnsureInstallId();
            Save();
        }
    }

    /// <summary>
    /// Same steps as SetConsent, so disabling here also marks consent as answered.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        lock (Sync)
        {
            _prefs.Enabled = enabled;
            _prefs.ConsentAnswered = true;
            EnsureInstallId();
            Save();
        }
    }

    public void MarkCrash(string reason)
    {
        lock (Sync)
        {
            // Reloads first so the enabled check uses the saved consent rather than this
            // instance's copy.
            Load();
            if (!_prefs.Enabled) return;
            _prefs.PendingCrash = true;
            // The reason is flattened to one line of at most 160 characters.
            _prefs.PendingCrashReason = CleanReason(reason);
            Save();
        }
    }

    /// <summary>
    /// The crash marker is read, cleared and saved under the lock before anything is sent, so a
    /// crash is reported at most once even if that send fails.
    /// </summary>
    public async Task StartupAsync()
    {
        if (!IsEnabled) return;
        string? crash = null;
        lock (Sync)
        {
            if (_prefs.PendingCrash)
            {
                crash = _prefs.PendingCrashReason;
                _prefs.PendingCrash = false;
                _prefs.PendingCrashReason = "";
                Save();
            }
        }
        if (!string.IsNullOrWhiteSpace(crash))
            await EventAsync("app_crash", reason: crash);
        await EventAsync("app_start");
    }

    public void Fire(string name, long? durationMs = null, string? network = null, string? mode = null, string? error = null, IReadOnlyDictionary<string, string>? extra = null)
    {
        if (!IsEnabled) return;
        // Fire-and-forget: the task is discarded and its exceptions are swallowed, so callers
        // learn nothing about delivery.
        _ = Task.Run(async () =>
        {
            try { await EventAsync(name, durationMs, network, mode, error, extra); }
            catch { }
        });
    }

    public async Task<bool> EventAsync(string name, long? durationMs = null, string? networkType = null, string? routeMode = null, string? reason = null, IReadOnlyDictionary<string, string>? extra = null)
    {
        if (!IsEnabled) return false;
        string installId;
        // The install id is created lazily if no consent call has made one yet.
        lock (Sync) { EnsureInstallId(); installId = _prefs.InstallId; }
        var body = new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["app_version"] = DornenoUpdateService.CurrentVersion,
            ["app_build"] = CurrentBuild,
            ["install_id"] = installId,
            ["event"] = name,
            ["network_type"] = string.IsNullOrWhiteSpace(networkType) ? CurrentNetworkType() : networkType,
            ["os_version"] = RuntimeInformation.OSDescription,
            ["device_class"] = "desktop",
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        // Clamped to 0 through 600000 ms, so 900000 is sent as 600000 and -5 as 0.
        if (durationMs is { } duration) body["duration_ms"] = Math.Clamp(duration, 0, 600000);
        // Route mode is cut to its first 24 characters.
        if (!string.IsNullOrWhiteSpace(routeMode)) body["route_mode"] = routeMode.Length <= 24 ? routeMode : routeMode[..24];
        if (!string.IsNullOrWhiteSpace(reason)) body["reason"] = CleanReason(reason);
        // Only the first 8 entries in enumeration order are sent, and each value is cut to 64
        // characters.
        if (extra is { Count: > 0 })
            body["extra"] = extra.Take(8).ToDictionary(kv => kv.Key, kv => kv.Value.Length <= 64 ? kv.Value : kv.Value[..64]);

        try
        {
            var json = JsonSerializer.Serialize(body);
            using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            req.Headers.UserAgent.ParseAdd("DorneNo/" + DornenoUpdateService.CurrentVersion + " Windows");
            using var response = await _http.SendAsync(req);
            // A non-success status gives false, and so does any exception below, including the
            // four-second timeout.
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks only at interfaces that are up and neither loopback nor tunnel. Any Wi-Fi interface
    /// wins over Ethernet, other kinds give OTHER, and none gives NONE. An exception gives UNKNOWN.
    /// </summary>
    public string CurrentNetworkType()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return "NONE";
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToArray();
            if (interfaces.Any(x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) return "WIFI";
            if (interfaces.Any(x => x.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.FastEthernetT)) return "ETHERNET";
            return interfaces.Length > 0 ? "OTHER" : "NONE";
        }
        catch { return "UNKNOWN"; }
    }

    /// <summary>
    /// A missing file keeps the current prefs. Unreadable JSON, or JSON that deserializes to null,
    /// resets to defaults: disabled and unanswered.
    /// </summary>
    private void Load()
    {
        AppPaths.Ensure();
        try
        {
            if (File.Exists(_path))
                _prefs = JsonSerializer.Deserialize<QualityPrefs>(File.ReadAllText(_path)) ?? new QualityPrefs();
        }
        catch { _prefs = new QualityPrefs(); }
    }

    private void EnsureInstallId()
    {
        // Kept once set, so one id persists across runs via quality.json.
        if (string.IsNullOrWhiteSpace(_prefs.InstallId)) _prefs.InstallId = Guid.NewGuid().ToString("D");
    }

    private void Save()
    {
        try
        {
            AppPaths.Ensure();
            // Errors are swallowed, so a failed write leaves the change only in memory.
            File.WriteAllText(_path, JsonSerializer.Serialize(_prefs, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Null or blank input becomes empty. Otherwise CR and LF become spaces, the ends are trimmed,
    /// and at most 160 characters are kept.
    /// </summary>
    private static string CleanReason(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var clean = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return clean.Length <= 160 ? clean : clean[..160];
    }

    /// <summary>
    /// Persisted shape of quality.json, serialized with these property names.
    /// </summary>
    private sealed class QualityPrefs
    {
        public bool Enabled { get; set; }
        public bool ConsentAnswered { get; set; }
        public string InstallId { get; set; } = "";
        public bool PendingCrash { get; set; }
        public string PendingCrashReason { get; set; } = "";
    }
}
