using Xunit;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace ObreVan.Tests;
public sealed class RemoteConfigServiceTests
{
    /// <summary>Answers the n-th request with the n-th document; null (or no document) fails it.</summary>
    private sealed class Documents(params string?[] docs) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Asked.Add(request.RequestUri!);
            return Asked.Count <= docs.Length && docs[Asked.Count - 1] is { } doc
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(doc) })
                : Task.FromException<HttpResponseMessage>(new HttpRequestException("offline"));
        }
    }
    private static async Task<(string Api, RemoteConfigService Config, Documents Http)> Run(params string?[] docs)
    {
        var http = new Documents(docs);
        var config = new RemoteConfigService(new HttpClient(http));
        return (await config.GetApiBaseAsync(), config, http);
    }
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Theory]
    [InlineData("""{"officialUrl":"https://o","websiteUrl":"https://w","targeturl":"https://t"}""", "https://o")]
    [InlineData("""{"officialUrl":" ","websiteUrl":"https://w","targeturl":"https://t"}""", "https://w")]
    [InlineData("""{"targeturl":"https://t"}""", "https://t")]
    public async Task OfficialUrlKeyPrecedence(string doc, string official) => Assert.Equal(official, (await Run(doc)).Config.OfficialUrl);

    [Theory]
    [InlineData(null, null, "https://api.test/")]
    [InlineData("https://renew.test", "https://domain.test", "https://renew.test")]
    public async Task FirstHttpApiEntryWinsAndRenewsOnlyWithoutRenewUrl(string? renew, string? domain, string expectedRenew)
    {
        var (api, config, _) = await Run(JsonSerializer.Serialize(new { renewUrl = renew, Domain = domain, api = new[] { "%%", B64("ftp://x"), B64("https://api.test/") } }));
        Assert.Equal(("https://api.test", expectedRenew), (api, config.RenewUrl));
    }

    [Fact]
    public async Task SecondUrlAnswersAfterTheFirstFailsWithDomainAsBase()
    {
        var (api, config, http) = await Run(null, """{"Domain":"https://panel.test/","api":[]}""");
        Assert.Equal(("https://panel.test", "https://panel.test/", 2), (api, config.RenewUrl, http.Asked.Count));
    }

    [Fact]
    public async Task AllFailingGivesTheFixedFallbackWithoutAskingIt()
    {
        var (api, _, http) = await Run(null, null);
        Assert.True(Uri.TryCreate(api, UriKind.Absolute, out var uri) && uri.Scheme == "https");
        Assert.Equal(2, http.Asked.Count);
        Assert.DoesNotContain(http.Asked, u => u.Host == uri!.Host);
    }
}
