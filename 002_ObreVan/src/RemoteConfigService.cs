/*
 * Fetches a JSON config from each configured URL in turn and derives the API base address along
 * with official, renew, support and update-manifest links. The link properties are filled only as
 * a side effect of GetApiBaseAsync, so they hold values only after it has run. The first URL that
 * yields an address ends the search. Failures are logged and the next URL is tried, and a fixed
 * address is returned when none yields one.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace ObreVan;
public sealed class RemoteConfigService
{
    private static readonly string[] ConfigUrls =
    {
        "https://config.example/client/config.json",
        "https://config.example/RemoteConfig.json"
    };
    /// <summary>
    /// DORNENO_CONFIG_URL, when set, replaces the config URLs, so a run can point at a local panel.
    /// </summary>
    private readonly string[] _configUrls = Environment.GetEnvironmentVariable("DORNENO_CONFIG_URL") is { Length: > 0 } local ? [local] : ConfigUrls;
    private readonly HttpClient _http;
    /// <summary>
    /// The default client times out after eight seconds.
    /// </summary>
    public RemoteConfigService() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(8) }) { }
    public RemoteConfigService(HttpClient http) => _http = http;
    public string OfficialUrl { get; private set; } = "";
    public string RenewUrl { get; private set; } = "";
    public string SupportUrl { get; private set; } = "";
    public string UpdateManifestUrl { get; private set; } = "";
    public async Task<string> GetApiBaseAsync()
    {
        foreach (var url in _configUrls)
        {
        try
        {
            using var json = JsonDocument.Parse(await _http.GetStringAsync(url));
            var root = json.RootElement;
            // Fallback keys are tried in order and the first non-blank one wins. A value set from
            // an earlier URL stays unless a later URL supplies a new one.
            if (root.TryGetProperty("officialUrl", out var o) && !string.IsNullOrWhiteSpace(o.GetString())) OfficialUrl = o.GetString()!;
            else if (root.TryGetProperty("websiteUrl", out var w0) && !string.IsNullOrWhiteSpace(w0.GetString())) OfficialUrl = w0.GetString()!;
            else if (root.TryGetProperty("targeturl", out var o0) && !string.IsNullOrWhiteSpace(o0.GetString())) OfficialUrl = o0.GetString()!;
            if (root.TryGetProperty("renewUrl", out var w) && !string.IsNullOrWhiteSpace(w.GetString())) RenewUrl = w.GetString()!;
            else if (root.TryGetProperty("Domain", out var r1) && !string.IsNullOrWhiteSpace(r1.GetString())) RenewUrl = r1.GetString()!;
            if (root.TryGetProperty("supportUrl", out var s) && !string.IsNullOrWhiteSpace(s.GetString())) SupportUrl = s.GetString()!;
            if (root.TryGetProperty("updateManifest", out var u) && !string.IsNullOrWhiteSpace(u.GetString())) UpdateManifestUrl = u.GetString()!;
            // Each api entry is Base64 of UTF-8 text. The first entry that decodes to text
            // starting with http is returned without trailing slashes, and also fills RenewUrl if
            // it is still blank. Entries that fail to decode are skipped.
            if (root.TryGetProperty("api", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var raw = item.GetString();
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    try
                    {
                        var api = Encoding.UTF8.GetString(Convert.FromBase64String(raw));
                        if (api.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            RenewUrl = string.IsNullOrWhiteSpace(RenewUrl) ? api : RenewUrl;
                            return api.TrimEnd('/');
                        }
                    }
                    catch { }
                }
            }
            // Reached only when no api entry qualified. A non-string Domain throws and is logged
            // by the catch below.
            if (root.TryGetProperty("Domain", out var d))
            {
                var domain = d.GetString();
                if (!string.IsNullOrWhiteSpace(domain)) return domain.TrimEnd('/');
            }
        }
        catch (Exception ex) { Log.Write("remote config " + url + ": " + ex.Message); }
        }
        // Returned only after every URL failed or gave no usable address.
        return "https://203.0.113.10:22947";
    }
}
