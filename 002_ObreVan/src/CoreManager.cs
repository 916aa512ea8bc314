/*
 * Runs the mihomo core as a child process, talks to its external controller over HTTP with a
 * bearer secret, and points the Windows user proxy at the core's mixed port. StartAsync must run
 * first: it reads the controller address, secret and port that every later call uses. ConnectAsync
 * selects a node, then saves the earlier registry values to a snapshot tied to a fresh owner id
 * and starts a watcher process. Stop restores those values only while the snapshot still carries
 * that id, then kills the core.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DornenoUpdater;
using Microsoft.Win32;
namespace ObreVan;

public sealed class CoreManager
{
    private const string DelayUrl = "https://www.gstatic.com/generate_204";
    internal static string BackupPath => Path.Combine(AppPaths.Data, "proxy-backup.json");
    /// <summary>
    /// Controller calls go direct, not through the system proxy that this class may point at the
    /// core.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private Process? _process;
    /// <summary>
    /// _ownerId stays empty unless ApplySystemProxy has written a snapshot, and Stop restores only
    /// when it is set.
    /// </summary>
    private string _controller = "", _secret = "", _ownerId = "";
    /// <summary>
    /// Keeps SubscriptionService.MixedPort until StartAsync reads mixed-port from the config.
    /// </summary>
    private int _mixedPort = SubscriptionService.MixedPort;

    public bool IsRunning => _process is { HasExited: false };
    public bool IsConnected { get; private set; }
    /// <summary>The 204 endpoint fetched through the local proxy to prove it carries traffic.</summary>
    internal string ProxyProbeUrl { get; init; } = "https://cp.cloudflare.com/generate_204";

    /// <summary>
    /// Writes the config under the runtime folder, starts bin/mihomo.exe on it and waits up to 20
    /// seconds for its controller. A core that exits or never answers is ended and reported.
    /// </summary>
    public async Task StartAsync(string config, CancellationToken cancellationToken = default)
    {
        AppPaths.Ensure();
        var root = SubscriptionService.LoadRoot(config);
        // external-controller is read as host:port, so the scheme is prefixed here.
        _controller = "http://" + SubscriptionService.Scalar(root, "external-controller");
        _secret = SubscriptionService.Scalar(root, "secret");
        // A missing or non-numeric mixed-port keeps the default port.
        _mixedPort = int.TryParse(SubscriptionService.Scalar(root, "mixed-port"), out var port) ? port : SubscriptionService.MixedPort;
        var path = Path.Combine(AppPaths.Runtime, "config.yaml");
        await File.WriteAllTextAsync(path, config, cancellationToken);
        var info = new ProcessStartInfo(Path.Combine(AppPaths.Base, "bin", "mihomo.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-d", AppPaths.Runtime, "-f", path }) info.ArgumentList.Add(arg);
        var process = Process.Start(info) ?? throw new InvalidOperationException("网络组件无法启动");
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Log.Write("core: " + e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Write("core: " + e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Stored before the readiness loop so that the catch can end this process through Stop.
        _process = process;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                // A core that quit during startup is reported with its exit code at once, instead
                // of being polled until the deadline.
                if (process.HasExited) throw new InvalidOperationException($"网络组件启动后立即退出（代码 {process.ExitCode}）");
                try { using var _ = await SendAsync(HttpMethod.Get, "/version", null, cancellationToken); return; }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested) { }
                // The deadline is checked only after a failed attempt, so at least one request is
                // always made.
                if (DateTime.UtcNow > deadline) throw new TimeoutException("网络组件启动超时");
                await Task.Delay(150, cancellationToken);
            }
        }
        catch { Stop(); throw; }
    }

    /// <summary>
    /// Moves Stop, with its wait of up to 5 s for the core, off the caller's thread.
    /// </summary>
    public Task StopAsync() => Task.Run(Stop);

    /// <summary>
    /// Puts the earlier system proxy back first, then ends the core even if that failed.
    /// </summary>
    public void Stop()
    {
        // Captured first, because the finally block clears _process before this handle is
        // disposed.
        var process = _process;
        try { if (_ownerId != "") RestoreSystemProxy(); }
        finally
        {
            _process = null; IsConnected = false; _ownerId = "";
            // Kill(true) ends the core's whole process tree. An InvalidOperationException is
            // swallowed so that Dispose still runs.
            if (process != null) { try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { } process.Dispose(); }
        }
    }

    public Task<int> TestDelayAsync(string nodeName, int timeoutMs, CancellationToken cancellationToken) => DelayAsync(nodeName, DelayUrl, timeoutMs, cancellationToken);

    /// <summary>Selects the node, then points the Windows proxy at the core with the guardian armed.</summary>
    public async Task ConnectAsync(string nodeName)
    {
        await SelectNodeAsync(nodeName);
        ApplySystemProxy();
        // Set only after both steps return; if either one throws, it keeps its earlier value.
        IsConnected = true;
    }

    public async Task SelectNodeAsync(string nodeName)
    {
        var body = new StringContent(new JsonObject { ["name"] = nodeName }.ToJsonString(), Encoding.UTF8, "application/json");
        // The group name is escaped as a single path segment, and the body {"name": node} picks
        // the group's node.
        using var _ = await SendAsync(HttpMethod.Put, "/proxies/" + Uri.EscapeDataString(SubscriptionService.GroupName), body, CancellationToken.None);
    }

    public bool IsSystemProxyApplied()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ProxyGuardian.InternetSettings);
        // A missing key reads as disabled with an empty server, because Convert.ToInt32(null) is
        // 0.
        return ProxyGuardian.IsOurLiveProxy(Convert.ToInt32(key?.GetValue("ProxyEnable", 0)), key?.GetValue("ProxyServer")?.ToString() ?? "", _mixedPort);
    }

    /// <summary>Any failure other than the caller's cancellation counts as false.</summary>
    public async Task<bool> ProbeProxyAsync(CancellationToken cancellationToken)
    {
        using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", _mixedPort), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(8) };
        try { using var response = await client.GetAsync(ProxyProbeUrl, cancellationToken); return response.IsSuccessStatusCode; }
        catch (Exception) when (!cancellationToken.IsCancellationRequested) { return false; }
    }

    public Task<int> ProbeSelectedNodeAsync(string nodeName, CancellationToken cancellationToken) =>
        SelectedNodeConnectivity.FirstWorkingDelayAsync((url, token) => DelayAsync(nodeName, url, 5000, token), cancellationToken);

    private async Task<int> DelayAsync(string nodeName, string url, int timeoutMs, CancellationToken cancellationToken)
    {
        // Both the node name and the target URL are escaped, so names containing spaces or slashes
        // stay one segment.
        using var response = await SendAsync(HttpMethod.Get, $"/proxies/{Uri.EscapeDataString(nodeName)}/delay?timeout={timeoutMs}&url={Uri.EscapeDataString(url)}", null, cancellationToken);
        // A reply without a delay field gives -1; controller errors have already thrown in
        // SendAsync.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))?["delay"]?.GetValue<int>() ?? -1;
    }

    /// <summary>A non-success answer throws with the controller's own message.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? body, CancellationToken cancellationToken)
    {
        // Relies on StartAsync having set _controller and _secret.
        using var request = new HttpRequestMessage(method, _controller + path) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secret);
        var response = await _http.SendAsync(request, cancellationToken);
        // The caller owns a successful response and must dispose it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string message;
            // A body that is not JSON gives an empty message, and the status code is still
            // reported.
            try { message = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken))?["message"]?.GetValue<string>() ?? ""; }
            catch (JsonException) { message = ""; }
            throw new InvalidOperationException($"网络组件返回 {(int)response.StatusCode}：{message}");
        }
    }

    /// <summary>
    /// Follows the guardian contract: the earlier values go to the snapshot before anything is
    /// changed, then the proxy, the WinINet refresh, the logon Run value and the watcher.
    /// </summary>
    private void ApplySystemProxy()
    {
        using var key = Registry.CurrentUser.CreateSubKey(ProxyGuardian.InternetSettings, true) ?? throw new UnauthorizedAccessException("无法打开 Windows 代理设置");
        var core = _process ?? throw new InvalidOperationException("网络组件没有运行");
        // The pid and start ticks together identify this core run, even if the pid is later
        // reused.
        _ownerId = WriteProxyBackup(key.GetValue("ProxyEnable"), key.GetValue("ProxyServer"), key.GetValue("ProxyOverride"), core.Id, core.StartTime.ToUniversalTime().Ticks, _mixedPort);
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"127.0.0.1:{_mixedPort}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", ProxyGuardian.ManagedOverride, RegistryValueKind.String);
        ProxyGuardian.InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
        ProxyGuardian.InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        var updater = Path.Combine(AppPaths.Base, "DornenoUpdater.exe");
        // At each logon this value starts the updater with --proxy-recover, until
        // RestoreSystemProxy removes it.
        using (var run = Registry.CurrentUser.CreateSubKey(ProxyGuardian.RunPath, true)) run.SetValue(ProxyGuardian.RecoveryRunValue, $"\"{updater}\" --proxy-recover");
        using var self = Process.GetCurrentProcess();
        var watch = new ProcessStartInfo(updater) { UseShellExecute = false, CreateNoWindow = true };
        // The watcher gets this app's own pid and start ticks, not the core's, together with the
        // owner id that ties it to this snapshot.
        foreach (var arg in new[] { "--proxy-watch", "--owner", _ownerId, "--pid", self.Id.ToString(), "--started-ticks", self.StartTime.ToUniversalTime().Ticks.ToString() }) watch.ArgumentList.Add(arg);
        // The watcher is not awaited; only its handle is disposed.
        Process.Start(watch)?.Dispose();
    }

    /// <summary>
    /// Records the earlier registry values (null = the value was absent) with a new owner id and
    /// this process as owner; returns the owner id.
    /// </summary>
    internal static string WriteProxyBackup(object? enable, object? server, object? bypass, int corePid, long coreStartTicks, int port)
    {
        using var self = Process.GetCurrentProcess();
        // Format "N" gives 32 hex digits with no hyphens.
        var owner = Guid.NewGuid().ToString("N");
        var backup = new ProxyGuardSnapshot
        {
            HadEnable = enable != null, Enable = Convert.ToInt32(enable ?? 0), HadServer = server != null, Server = server?.ToString() ?? "",
            HadOverride = bypass != null, Override = bypass?.ToString() ?? "", OwnerId = owner, OwnerPid = self.Id,
            OwnerStartTicks = self.StartTime.ToUniversalTime().Ticks, CorePid = corePid, CoreStartTicks = coreStartTicks, ManagedPort = port
        };
        AppPaths.Ensure();
        // Overwrites any earlier snapshot.
        File.WriteAllText(BackupPath, JsonSerializer.Serialize(backup, ProxyGuardJsonContext.Default.ProxyGuardSnapshot));
        return owner;
    }

    /// <summary>
    /// Puts this connection's snapshot back with the guardian's own restore, which keeps another
    /// app's later settings; then drops the snapshot and the Run value.
    /// </summary>
    private void RestoreSystemProxy()
    {
        // A missing file gives null, which never matches the non-empty _ownerId that Stop
        // requires.
        var backup = File.Exists(BackupPath) ? JsonSerializer.Deserialize(File.ReadAllText(BackupPath), ProxyGuardJsonContext.Default.ProxyGuardSnapshot) : null;
        // A snapshot carrying another owner id is left untouched.
        if (backup?.OwnerId == _ownerId)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProxyGuardian.InternetSettings, true))
                if (key != null) ProxyGuardian.RestoreIfOurs(key, backup);
            File.Delete(BackupPath);
        }
        // The Run value is removed even when the snapshot was not this connection's.
        ProxyGuardian.RemoveRunEntry();
    }
}
