using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace ObreVan;
/// <summary>
/// Talks to the panel's v1 API. Every answer is <c>{"data": …}</c>; failures carry <c>{"message": …}</c>.
/// 401/403 throw <see cref="XBoardAuthException"/>; every other failure throws an Exception whose
/// Message is shown to the user as is.
/// </summary>
public sealed class XBoardClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public async Task<string> LoginAsync(string apiBase, string email, string password) => AuthData(await PostAsync(apiBase, "passport/auth/login", new { email, password }));
    public async Task<string> LoginWithCodeAsync(string apiBase, string email, string code) => AuthData(await PostAsync(apiBase, "passport/auth/loginWithCode", new { email, code }));
    /// <summary>
    /// Login and reset codes share one endpoint; <c>type</c> tells the panel which one the code is for.
    /// </summary>
    public Task SendLoginCodeAsync(string apiBase, string email) => PostAsync(apiBase, "passport/comm/sendEmailVerify", new { email, type = "login" });
    public Task SendPasswordResetCodeAsync(string apiBase, string email) => PostAsync(apiBase, "passport/comm/sendEmailVerify", new { email, type = "reset" });
    public Task ResetPasswordAsync(string apiBase, string email, string code, string password) => PostAsync(apiBase, "passport/auth/forget", new { email, email_code = code, password });
    /// <summary>
    /// Used traffic is upload plus download. A null expiry or reset day reads as 0 / null (no expiry, no reset).
    /// </summary>
    public async Task<AccountInfo> GetSubscribeAsync(string apiBase, string auth)
    {
        using var request = Api(HttpMethod.Get, apiBase, "user/getSubscribe");
        request.Headers.TryAddWithoutValidation("Authorization", auth);
        var body = await SendAsync(request);
        return Parse(body, d =>
        {
            long used = Number(d, "u") + Number(d, "d"), total = Number(d, "transfer_enable"), expiredAt = Number(d, "expired_at");
            var plan = d.TryGetProperty("plan", out var p) && p.ValueKind == JsonValueKind.Object ? Text(p, "name") : "";
            int? resetDay = d.TryGetProperty("reset_day", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt32() : null;
            var overview = new AccountOverview { FetchedAt = DateTimeOffset.UtcNow, ExpiredAt = expiredAt, UsedBytes = used, TotalBytes = total, ResetDay = resetDay, PlanName = plan };
            return new AccountInfo { Email = Text(d, "email"), UsedBytes = used, TotalBytes = total, ExpiredAt = expiredAt, Overview = overview, SubscribeUrl = Text(d, "subscribe_url") };
        });
    }
    /// <summary>
    /// The Clash-style User-Agent makes the panel answer with Clash YAML.
    /// </summary>
    public async Task<string> FetchSubscriptionAsync(string subscribeUrl)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, subscribeUrl);
        request.Headers.UserAgent.ParseAdd("clash-verge/mihomo");
        return await SendAsync(request);
    }

    private static HttpRequestMessage Api(HttpMethod method, string apiBase, string path)
    {
        var request = new HttpRequestMessage(method, apiBase.TrimEnd('/') + "/api/v1/" + path);
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }
    private async Task<string> PostAsync(string apiBase, string path, object body)
    {
        using var request = Api(HttpMethod.Post, apiBase, path);
        request.Content = JsonContent.Create(body);
        return await SendAsync(request);
    }
    /// <summary>
    /// Returns the body of a success answer. Timeouts, network errors and error statuses become
    /// Chinese messages; the server's own message is preferred when it sends one.
    /// </summary>
    private async Task<string> SendAsync(HttpRequestMessage request)
    {
        HttpStatusCode status; string body;
        try
        {
            using var response = await _http.SendAsync(request);
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync();
        }
        catch (TaskCanceledException ex) { Log.Write("xboard " + request.RequestUri?.AbsolutePath + ": timeout"); throw new Exception("连接服务器超时，请稍后重试", ex); }
        catch (HttpRequestException ex) { Log.Write("xboard " + request.RequestUri?.AbsolutePath + ": " + ex.Message); throw new Exception("无法连接服务器，请检查网络后重试", ex); }
        if ((int)status is >= 200 and < 300) return body;
        var message = ServerMessage(body);
        Log.Write("xboard " + request.RequestUri?.AbsolutePath + ": HTTP " + (int)status + " " + message);
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new XBoardAuthException(message ?? "登录状态已失效，请重新登录");
        throw new Exception(message ?? $"服务器暂时无法处理请求（HTTP {(int)status}），请稍后重试");
    }
    private static string? ServerMessage(string body)
    {
        try { using var json = JsonDocument.Parse(body); return json.RootElement.TryGetProperty("message", out var m) && !string.IsNullOrWhiteSpace(m.GetString()) ? m.GetString() : null; }
        catch { return null; }
    }
    /// <summary>
    /// Any answer without the expected shape under <c>data</c> is reported as unreadable.
    /// </summary>
    private static T Parse<T>(string body, Func<JsonElement, T> read)
    {
        try { using var json = JsonDocument.Parse(body); return read(json.RootElement.GetProperty("data")); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        { Log.Write("xboard answer unreadable: " + ex.Message); throw new Exception("服务器返回的数据无法识别，请稍后重试", ex); }
    }
    private static string AuthData(string body) => Parse(body, d => d.GetProperty("auth_data").GetString() ?? throw new InvalidOperationException("auth_data is null"));
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    private static long Number(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
}
