using Xunit;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
namespace ObreVan.Tests;
public class SubscriptionServiceTests
{
    private const string Subscription = """
        port: 7890
        proxies:
          - {name: "香港 01", type: ss, server: hk.example.net, port: 8388, cipher: aes-128-gcm, password: "123456"}
          - name: 日本 02
            type: vmess
            server: jp.example.net
            port: 443
            uuid: 9d3c1a52-6f0e-4f6b-9c51-2a9f3f1b7e10
            alterId: 0
            cipher: auto
          - {name: US/03, type: trojan, server: us.example.net, port: 443, password: p}
          - {name: 剩余流量：10 GB, type: ss, server: "", port: 0}
        rules:
          - MATCH,DIRECT
        """;
    private readonly SubscriptionService _service = new();

    [Fact]
    public void ParsesUsableProxiesAsNodes() =>
        Assert.Equal(["香港 01|ss|hk.example.net|8388", "日本 02|vmess|jp.example.net|443", "US/03|trojan|us.example.net|443"],
            _service.ParseNodes(Subscription).Select(n => $"{n.Name}|{n.Type}|{n.Host}|{n.Port}"));

    [Theory]
    [InlineData("proxies: []", "订阅中没有可用节点")]
    [InlineData("port: 7890", "订阅中没有可用节点")]
    [InlineData("proxies:\n  - {name: a, type: ss, port: 1}", "订阅中没有可用节点")]
    [InlineData("proxies: [", "订阅内容格式错误")]
    public void SubscriptionWithoutNodesThrowsShownMessage(string yaml, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => _service.ParseNodes(yaml)).Message);

    [Theory]
    [InlineData("smart", "GEOIP,LAN,DIRECT,no-resolve|DOMAIN-SUFFIX,cn,DIRECT|GEOIP,CN,DIRECT|MATCH,PROXY")]
    [InlineData("global", "MATCH,PROXY")]
    public void RuntimeConfigHoldsNodesGroupControllerAndModeRules(string mode, string rules)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(_service.BuildRuntimeConfig(Subscription, _service.ParseNodes(Subscription), mode)));
        var root = (YamlMappingNode)stream.Documents[0].RootNode;
        string S(YamlNode map, string key) => ((YamlScalarNode)((YamlMappingNode)map)[key]).Value!;
        IEnumerable<string> Items(YamlNode seq) => ((YamlSequenceNode)seq).Select(n => n is YamlScalarNode s ? s.Value! : S(n, "name"));
        Assert.Equal(("7897", "false"), (S(root, "mixed-port"), S(root, "allow-lan")));
        Assert.StartsWith("127.0.0.1:", S(root, "external-controller"));
        Assert.Equal(32, S(root, "secret").Length);
        Assert.False(root.Children.ContainsKey("port"));
        string[] names = ["香港 01", "日本 02", "US/03"];
        Assert.Equal(names, Items(root["proxies"]));
        Assert.Equal(ScalarStyle.DoubleQuoted, ((YamlScalarNode)root["proxies"][0]["password"]).Style);
        var group = root["proxy-groups"][0];
        Assert.Equal(("PROXY", "select"), (S(group, "name"), S(group, "type")));
        Assert.Equal(names, Items(group["proxies"]));
        Assert.Equal(rules.Split('|'), Items(root["rules"]));
    }
}
