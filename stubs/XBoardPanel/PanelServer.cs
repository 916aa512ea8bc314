// Stand-in for the XBoard panel: the v1 passport/user endpoints the client calls, the Clash
// subscription link, static files under /updates/, and the quality telemetry endpoint.
// Accounts come from a seed; mail and quality events go to a writer.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace XBoardPanel;

public sealed class SeedAccount
{
    public string Email { get; set; } = ""; public string Password { get; set; } = ""; public string Plan { get; set; } = "";
    public double TransferGb { get; set; } public double UploadGb { get; set; } public double DownloadGb { get; set; }
    public int? ExpiresInDays { get; set; } public int? ResetDay { get; set; }
}
public sealed class PanelSeed
{
    public List<SeedAccount> Accounts { get; set; } = [];
    public List<JsonObject> Nodes { get; set; } = [];
    public static PanelSeed Load(string path) => JsonSerializer.Deserialize<PanelSeed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) ?? new();
}

public sealed class PanelServer : IDisposable
{
    private sealed class Account(SeedAccount seed, long? expiredAt)
    {
        public SeedAccount Seed { get; } = seed; public long? ExpiredAt { get; } = expiredAt;
        public string Password { get; set; } = seed.Password;
        public string SubscribeToken { get; } = RandomNumberGenerator.GetHexString(32, true);
        public string Uuid { get; } = Guid.NewGuid().ToString();
    }
    private sealed record Reply(int Status, string Type, byte[] Body);
    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private readonly object _sync = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _sessions = new();
    private readonly Dictionary<(string Email, string Type), (string Code, DateTimeOffset Expires)> _codes = new();
    private readonly List<JsonObject> _nodes;
    private readonly TextWriter _mail;
    private readonly string? _updates;
    private readonly TimeSpan _tokenLifetime;
    private HttpListener _listener = new();
    public string BaseUrl { get; private set; } = "";

    public PanelServer(PanelSeed seed, TextWriter mail, string? updatesDir = null, TimeSpan? tokenLifetime = null)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var a in seed.Accounts) _accounts[a.Email] = new Account(a, a.ExpiresInDays is { } days ? now.AddDays(days).ToUnixTimeSeconds() : null);
        _nodes = seed.Nodes;
        _mail = TextWriter.Synchronized(mail);
        _updates = updatesDir;
        _tokenLifetime = tokenLifetime ?? TimeSpan.FromDays(1);
    }

    /// <summary>Port 0 picks a free port (retrying if another process takes it first). Returns the base URL.</summary>
    public string Start(int port)
    {
        for (var attempt = 0; ; attempt++)
        {
            var p = port != 0 ? port : FreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try { _listener.Start(); BaseUrl = $"http://127.0.0.1:{p}"; break; }
            catch (HttpListenerException) when (port == 0 && attempt < 5) { }
        }
        _ = Task.Run(LoopAsync);
        return BaseUrl;
    }
    public void Dispose() => _listener.Close();

    private static int FreePort() { using var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); return ((IPEndPoint)probe.LocalEndpoint).Port; }
    private async Task LoopAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch when (!_listener.IsListening) { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }
    private void Answer(HttpListenerContext ctx)
    {
        var request = ctx.Request; var path = request.Url!.AbsolutePath;
        Reply reply;
        try
        {
            reply = (request.HttpMethod, path) switch
            {
                ("POST", "/api/v1/passport/auth/login") => Login(Body(request)),
                ("POST", "/api/v1/passport/auth/loginWithCode") => LoginWithCode(Body(request)),
                ("POST", "/api/v1/passport/comm/sendEmailVerify") => SendCode(Body(request)),
                ("POST", "/api/v1/passport/auth/forget") => Forget(Body(request)),
                ("GET", "/api/v1/user/getSubscribe") => GetSubscribe(request.Headers["Authorization"] ?? ""),
                ("GET", "/api/v1/client/subscribe") => Subscribe(request.QueryString["token"] ?? ""),
                ("POST", "/api/quality.php") => Quality(request),
                ("GET", _) when path.StartsWith("/updates/") => UpdateFile(Uri.UnescapeDataString(path["/updates/".Length..])),
                _ => Error(404, "接口不存在")
            };
        }
        catch (JsonException) { reply = Error(422, "请求格式错误"); }
        var response = ctx.Response;
        response.StatusCode = reply.Status; response.ContentType = reply.Type; response.ContentLength64 = reply.Body.Length;
        try { response.OutputStream.Write(reply.Body); response.Close(); } catch (HttpListenerException) { }
    }

    private static JsonObject Body(HttpListenerRequest request) => JsonNode.Parse(request.InputStream) as JsonObject ?? throw new JsonException("body is not an object");
    private static string Field(JsonObject body, string name) => body[name]?.GetValue<string>() ?? "";
    private static Reply Json(object data) => new(200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(new { data }, Relaxed));
    private static Reply Error(int status, string message) => new(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(new { message }, Relaxed));

    private Reply Login(JsonObject body)
    {
        lock (_sync)
            return _accounts.TryGetValue(Field(body, "email"), out var account) && account.Password == Field(body, "password")
                ? NewSession(account) : Error(400, "邮箱或密码错误");
    }
    private Reply LoginWithCode(JsonObject body)
    {
        lock (_sync)
            return _accounts.TryGetValue(Field(body, "email"), out var account) && TakeCode(account, "login", Field(body, "code"))
                ? NewSession(account) : Error(400, "邮箱验证码有误或已过期");
    }
    /// <summary>Answers the same whether the email is registered or not; only registered ones get mail.</summary>
    private Reply SendCode(JsonObject body)
    {
        var type = Field(body, "type");
        lock (_sync)
        {
            if (!_accounts.TryGetValue(Field(body, "email"), out var account)) return Json(true);
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _codes[(account.Seed.Email, type)] = (code, DateTimeOffset.UtcNow + CodeLifetime);
            _mail.WriteLine($"[mail] to {account.Seed.Email}: {(type == "reset" ? "重置密码" : "登录")}验证码 {code}");
        }
        return Json(true);
    }
    private Reply Forget(JsonObject body)
    {
        lock (_sync)
        {
            if (!_accounts.TryGetValue(Field(body, "email"), out var account)) return Error(400, "该邮箱不存在系统中");
            if (!TakeCode(account, "reset", Field(body, "email_code"))) return Error(400, "邮箱验证码有误或已过期");
            account.Password = Field(body, "password");
            return Json(true);
        }
    }
    /// <summary>A code is good once, for its own purpose, within five minutes.</summary>
    private bool TakeCode(Account account, string type, string code)
    {
        var key = (account.Seed.Email, type);
        if (!_codes.TryGetValue(key, out var sent) || sent.Code != code || sent.Expires < DateTimeOffset.UtcNow) return false;
        _codes.Remove(key);
        return true;
    }
    private Reply NewSession(Account account)
    {
        var token = RandomNumberGenerator.GetHexString(40, true);
        _sessions[token] = (account, DateTimeOffset.UtcNow + _tokenLifetime);
        return Json(new { token = account.SubscribeToken, is_admin = false, auth_data = "Bearer " + token });
    }

    private Reply GetSubscribe(string authorization)
    {
        var token = authorization.StartsWith("Bearer ") ? authorization["Bearer ".Length..] : authorization;
        Account account;
        lock (_sync)
        {
            if (!_sessions.TryGetValue(token, out var session) || session.Expires < DateTimeOffset.UtcNow) return Error(403, "未登录或登录已过期");
            account = session.Account;
        }
        var s = account.Seed;
        return Json(new
        {
            plan_id = 1, token = account.SubscribeToken, expired_at = account.ExpiredAt, u = Bytes(s.UploadGb), d = Bytes(s.DownloadGb),
            transfer_enable = Bytes(s.TransferGb), email = s.Email, uuid = account.Uuid, plan = new { id = 1, name = s.Plan },
            subscribe_url = BaseUrl + "/api/v1/client/subscribe?token=" + account.SubscribeToken, reset_day = DaysToReset(account)
        });
    }
    private static long Bytes(double gb) => (long)(gb * 1024 * 1024 * 1024);
    /// <summary>Days until the seed's day of the month comes round again (clamped to short months); null without a reset or once expired.</summary>
    private static int? DaysToReset(Account account)
    {
        if (account.Seed.ResetDay is not { } day || account.ExpiredAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        var today = DateTime.UtcNow.Date;
        DateTime On(DateTime month) => new(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
        var next = On(today) > today ? On(today) : On(today.AddDays(1 - today.Day).AddMonths(1));
        return (next - today).Days;
    }

    /// <summary>Clash YAML: the seed's nodes with the account's uuid as credential, one select group and a MATCH rule.</summary>
    private Reply Subscribe(string token)
    {
        Account? account;
        lock (_sync) account = _accounts.Values.FirstOrDefault(a => a.SubscribeToken == token);
        if (account == null) return Error(403, "订阅令牌无效");
        var yaml = new StringBuilder("proxies:\n");
        foreach (var seedNode in _nodes)
        {
            var node = (JsonObject)seedNode.DeepClone();
            node[node["type"]?.GetValue<string>() is "vmess" or "vless" ? "uuid" : "password"] = account.Uuid;
            WriteMap(yaml, node, "    ", "  - ");
        }
        var names = string.Join(", ", _nodes.Select(n => n["name"]!.ToJsonString(Relaxed)));
        yaml.Append("proxy-groups:\n  - name: \"节点选择\"\n    type: select\n    proxies: [").Append(names).Append("]\nrules:\n  - MATCH,节点选择\n");
        return new(200, "text/yaml; charset=utf-8", Encoding.UTF8.GetBytes(yaml.ToString()));
    }
    /// <summary>Nested objects become indented blocks; scalars and arrays are written as JSON, which YAML reads as is.</summary>
    private static void WriteMap(StringBuilder yaml, JsonObject map, string indent, string lead)
    {
        foreach (var (key, value) in map)
        {
            yaml.Append(lead).Append(key).Append(':');
            if (value is JsonObject child) WriteMap(yaml.Append('\n'), child, indent + "  ", indent + "  ");
            else yaml.Append(' ').Append(value?.ToJsonString(Relaxed) ?? "null").Append('\n');
            lead = indent;
        }
    }

    /// <summary>Plain file names only, from the --updates folder.</summary>
    private Reply Quality(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        _mail.WriteLine("[quality] " + reader.ReadToEnd());
        return Json(true);
    }
    private Reply UpdateFile(string name)
    {
        var file = _updates == null || name != Path.GetFileName(name) ? null : Path.Combine(_updates, name);
        if (file == null || !File.Exists(file)) return Error(404, "文件不存在");
        return new(200, name.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream", File.ReadAllBytes(file));
    }
}
