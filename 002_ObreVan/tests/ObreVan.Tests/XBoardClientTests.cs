using Xunit;
using System.Text.RegularExpressions;
using XBoardPanel;
namespace ObreVan.Tests;
public sealed class XBoardClientTests : IDisposable
{
    private const string Email = "demo@example.com";
    private readonly StringWriter _mail = new();
    private readonly PanelServer _panel;
    private readonly string _api;
    private readonly XBoardClient _client = new();
    public XBoardClientTests() { _panel = new PanelServer(PanelSeed.Load(Path.Combine(AppContext.BaseDirectory, "seed.sample.json")), _mail); _api = _panel.Start(0); }
    public void Dispose() => _panel.Dispose();
    private string LastCode() => Regex.Matches(_mail.ToString(), @"验证码 (\d{6})").Last().Groups[1].Value;

    [Fact]
    public async Task CodeLoginPasswordLoginAccountSubscriptionAndReset()
    {
        await _client.SendLoginCodeAsync(_api, Email);
        Assert.StartsWith("Bearer ", await _client.LoginWithCodeAsync(_api, Email, LastCode()));
        var account = await _client.GetSubscribeAsync(_api, await _client.LoginAsync(_api, Email, "demo-pass-123"));
        Assert.Equal((Email, 45.5 * (1L << 30), 200L << 30), (account.Email, (double)account.UsedBytes, account.TotalBytes));
        var card = AccountCardText.Describe(account.Overview, DateTimeOffset.UtcNow);
        Assert.Equal(("剩余 30 天", "45.5 GB", "共 200.0 GB", "套餐：标准月付"), (card.ExpiryValue, card.Used, card.Total, card.Cycle));
        Assert.Contains("name: \"本地 vmess 01\"", await _client.FetchSubscriptionAsync(account.SubscribeUrl));
        await _client.SendPasswordResetCodeAsync(_api, Email);
        await _client.ResetPasswordAsync(_api, Email, LastCode(), "new-pass-456");
        Assert.StartsWith("Bearer ", await _client.LoginAsync(_api, Email, "new-pass-456"));
    }

    [Fact]
    public async Task WrongPasswordShowsThePanelsMessage() =>
        Assert.Equal("邮箱或密码错误", (await Assert.ThrowsAsync<Exception>(() => _client.LoginAsync(_api, Email, "wrong"))).Message);

    [Fact]
    public async Task ExpiredTokenIsAnAuthFailure()
    {
        using var panel = new PanelServer(PanelSeed.Load(Path.Combine(AppContext.BaseDirectory, "seed.sample.json")), _mail, tokenLifetime: TimeSpan.Zero);
        var api = panel.Start(0);
        var auth = await _client.LoginAsync(api, Email, "demo-pass-123");
        Assert.Equal("未登录或登录已过期", (await Assert.ThrowsAsync<XBoardAuthException>(() => _client.GetSubscribeAsync(api, auth))).Message);
    }

    [Fact]
    public async Task UnreachablePanelIsANetworkFailure()
    {
        _panel.Dispose();
        Assert.Equal("无法连接服务器，请检查网络后重试", (await Assert.ThrowsAsync<Exception>(() => _client.LoginAsync(_api, Email, "x"))).Message);
    }
}
