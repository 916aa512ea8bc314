// Stands in for the mihomo core: `mihomo -d <dir> -f <config>` reads the config the client writes,
// serves its controller on external-controller and relays the mixed port directly; an invalid
// config makes it exit with code 1.
using MihomoStandIn;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

var file = args.SkipWhile(a => a != "-f").Skip(1).FirstOrDefault() ?? "config.yaml";
CoreConfig config;
try
{
    config = new DeserializerBuilder().WithNamingConvention(HyphenatedNamingConvention.Instance).IgnoreUnmatchedProperties().Build()
        .Deserialize<CoreConfig>(File.ReadAllText(file)) ?? throw new InvalidDataException("empty config");
    config.Validate();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"configuration file {file} test failed: {ex.Message}");
    return 1;
}
if (config.MixedPort > 0) _ = MixedPort.RunAsync(config.MixedPort);
Console.WriteLine($"RESTful API listening at: {config.ExternalController}");
await new Controller(config).RunAsync();
return 0;

namespace MihomoStandIn
{
    public sealed class CoreConfig
    {
        public int MixedPort { get; set; }
        public string ExternalController { get; set; } = "";
        public string Secret { get; set; } = "";
        public List<ProxyEntry> Proxies { get; set; } = [];
        public List<GroupEntry> ProxyGroups { get; set; } = [];

        /// <summary>The controller address is required and every group member must be a proxy or DIRECT/REJECT.</summary>
        public void Validate()
        {
            if (!ExternalController.Contains(':')) throw new InvalidDataException("external-controller missing");
            foreach (var group in ProxyGroups)
                foreach (var member in group.Proxies)
                    if (member is not ("DIRECT" or "REJECT") && Proxies.All(p => p.Name != member))
                        throw new InvalidDataException($"proxy group {group.Name}: '{member}' not found");
        }
    }

    public sealed class ProxyEntry { public string Name { get; set; } = ""; public string Server { get; set; } = ""; public int Port { get; set; } }

    public sealed class GroupEntry { public string Name { get; set; } = ""; public List<string> Proxies { get; set; } = []; }
}
