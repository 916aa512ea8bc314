using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
namespace ObreVan;
public sealed class SubscriptionService
{
    /// <summary>The select group that holds every node; CoreManager switches nodes through it.</summary>
    internal const string GroupName = "PROXY";
    internal const int MixedPort = 7897;

    /// <summary>
    /// A node needs a name, a type, a server and a port from 1 to 65535; other entries are skipped.
    /// </summary>
    public List<NodeInfo> ParseNodes(string yaml)
    {
        var nodes = UsableProxies(LoadRoot(yaml)).Select(p => new NodeInfo { Name = Scalar(p, "name"), Type = Scalar(p, "type"), Host = Scalar(p, "server"), Port = int.Parse(Scalar(p, "port")) }).ToList();
        return nodes.Count > 0 ? nodes : throw new InvalidDataException("订阅中没有可用节点");
    }

    /// <summary>
    /// Keeps the subscription's entries for the given nodes exactly as written (scalar styles too)
    /// and adds one select group, a loopback controller on a free port with a random secret, and the
    /// rules: smart sends LAN and China direct and the rest to the group, global sends everything.
    /// </summary>
    public string BuildRuntimeConfig(string yaml, IReadOnlyList<NodeInfo> nodes, string routingMode)
    {
        var names = nodes.Select(n => n.Name).ToHashSet(StringComparer.Ordinal);
        var proxies = UsableProxies(LoadRoot(yaml)).Where(p => names.Contains(Scalar(p, "name"))).ToList();
        var rules = string.Equals(routingMode, "global", StringComparison.OrdinalIgnoreCase)
            ? new[] { $"MATCH,{GroupName}" }
            : new[] { "GEOIP,LAN,DIRECT,no-resolve", "DOMAIN-SUFFIX,cn,DIRECT", "GEOIP,CN,DIRECT", $"MATCH,{GroupName}" };
        var group = new YamlMappingNode { { "name", GroupName }, { "type", "select" }, { "proxies", new YamlSequenceNode(proxies.Select(p => p.Children[new YamlScalarNode("name")])) } };
        var root = new YamlMappingNode
        {
            { "mixed-port", MixedPort.ToString() }, { "allow-lan", "false" }, { "mode", "rule" }, { "log-level", "warning" },
            { "external-controller", $"127.0.0.1:{FreePort()}" },
            { "secret", new YamlScalarNode(Convert.ToHexString(RandomNumberGenerator.GetBytes(16))) { Style = ScalarStyle.DoubleQuoted } },
            { "proxies", new YamlSequenceNode(proxies) }, { "proxy-groups", new YamlSequenceNode(group) },
            { "rules", new YamlSequenceNode(rules.Select(r => new YamlScalarNode(r))) }
        };
        var writer = new StringWriter();
        new YamlStream(new YamlDocument(root)).Save(writer, false);
        return writer.ToString();
    }

    /// <summary>An unreadable document or a non-mapping root gets a message fit to show.</summary>
    internal static YamlMappingNode LoadRoot(string yaml)
    {
        var stream = new YamlStream();
        try { stream.Load(new StringReader(yaml)); }
        catch (YamlException ex) { throw new InvalidDataException("订阅内容格式错误", ex); }
        return stream.Documents.FirstOrDefault()?.RootNode as YamlMappingNode ?? new YamlMappingNode();
    }

    internal static string Scalar(YamlMappingNode map, string key) =>
        map.Children.TryGetValue(new YamlScalarNode(key), out var node) && node is YamlScalarNode s ? s.Value ?? "" : "";

    private static IEnumerable<YamlMappingNode> UsableProxies(YamlMappingNode root) =>
        (root.Children.TryGetValue(new YamlScalarNode("proxies"), out var list) && list is YamlSequenceNode seq ? seq.OfType<YamlMappingNode>() : [])
        .Where(p => Scalar(p, "name") != "" && Scalar(p, "type") != "" && Scalar(p, "server") != ""
            && int.TryParse(Scalar(p, "port"), out var port) && port is > 0 and < 65536);

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
