// Stands in for the mihomo core's controller: GET /version, GET /proxies/{name}/delay (a real TCP
// connect to the proxy's server:port) and PUT /proxies/{group}, all behind the Bearer secret.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace MihomoStandIn;

sealed class Controller(CoreConfig config)
{
    private readonly Dictionary<string, string> _selected = config.ProxyGroups.ToDictionary(g => g.Name, g => g.Proxies.FirstOrDefault() ?? "");

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{config.ExternalController}/");
        listener.Start();
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var (status, body) = (401, new JsonObject { ["message"] = "Unauthorized" });
        if (config.Secret == "" || request.Headers["Authorization"] == "Bearer " + config.Secret)
        {
            var path = request.RawUrl!.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            (status, body) = (request.HttpMethod, path) switch
            {
                ("GET", ["version"]) => (200, new JsonObject { ["meta"] = true, ["version"] = typeof(Controller).Assembly.GetName().Version!.ToString() }),
                ("GET", ["proxies", var name, "delay"]) => await DelayAsync(name, int.TryParse(request.QueryString["timeout"], out var t) ? t : 5000),
                ("PUT", ["proxies", var group]) => Select(group, JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync())?["name"]?.GetValue<string>() ?? ""),
                _ => (404, new JsonObject { ["message"] = "resource not found" })
            };
        }
        var response = context.Response;
        response.StatusCode = status;
        if (status != 204)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(bytes);
        }
        response.Close();
    }

    /// <summary>The delay is the time to open a TCP connection to the proxy's own server and port.</summary>
    private async Task<(int, JsonObject)> DelayAsync(string name, int timeoutMs)
    {
        var proxy = config.Proxies.FirstOrDefault(p => p.Name == name);
        if (proxy == null) return (404, new JsonObject { ["message"] = "resource not found" });
        var watch = Stopwatch.StartNew();
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            await client.ConnectAsync(proxy.Server, proxy.Port, timeout.Token);
            return (200, new JsonObject { ["delay"] = Math.Max(1, (int)watch.ElapsedMilliseconds) });
        }
        catch (OperationCanceledException) { return (504, new JsonObject { ["message"] = "Timeout" }); }
        catch (SocketException ex) { return (503, new JsonObject { ["message"] = "An error occurred in the delay test: " + ex.SocketErrorCode }); }
    }

    private (int, JsonObject) Select(string group, string name)
    {
        var entry = config.ProxyGroups.FirstOrDefault(g => g.Name == group);
        if (entry == null) return (404, new JsonObject { ["message"] = "resource not found" });
        if (!entry.Proxies.Contains(name)) return (400, new JsonObject { ["message"] = "Selected proxy does not exist" });
        lock (_selected) _selected[group] = name;
        return (204, new JsonObject());
    }
}
