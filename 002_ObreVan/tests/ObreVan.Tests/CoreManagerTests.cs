/*
 * Runs CoreManager end to end. A local TCP server acts as a reachable node, a second freed port
 * acts as an unreachable one, and the config comes from SubscriptionService, so the core reads
 * exactly what the client builds. Another test feeds a config the core rejects. The last starts
 * DornenoUpdater's proxy watcher on a snapshot written by CoreManager.WriteProxyBackup.
 */
using Xunit;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
namespace ObreVan.Tests;
[CollectionDefinition("core", DisableParallelization = true)]
public class CoreCollection;

/// <summary>Runs the client's CoreManager against the mihomo stand-in copied to bin/mihomo.exe.</summary>
[Collection("core")]
public class CoreManagerTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port, which is released at once so a
    /// caller can use its number.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>A node server that answers every request with 204, so it also serves the proxy probe.</summary>
    private static async Task ServeNoContentAsync(TcpListener server)
    {
        while (true)
        {
            // Each connection is served on its own task, so accepting continues. The 204 reply is
            // written only after some bytes have been read, and the client is disposed either way.
            var client = await server.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                    if (await client.GetStream().ReadAsync(new byte[4096]) > 0)
                        await client.GetStream().WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            });
        }
    }

    [Fact]
    public async Task CoreServesDelaysSelectionAndProbesUntilStopped()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = ServeNoContentAsync(server);
        // open is the listening node server; closed was free a moment ago and has nothing
        // listening on it.
        int open = ((IPEndPoint)server.LocalEndpoint).Port, closed = FreePort();
        // The node name mixes non-ASCII text, a space and a slash, and the delay, select and probe
        // calls below all pass it to the core.
        var yaml = $"proxies:\n  - {{name: '香港 1/a', type: ss, server: 127.0.0.1, port: {open}}}\n  - {{name: closed, type: ss, server: 127.0.0.1, port: {closed}}}";
        var service = new SubscriptionService();
        // The fixed mixed-port 7897 is replaced with a free port so the test does not need 7897.
        // Global mode sends all traffic to the PROXY group.
        var config = service.BuildRuntimeConfig(yaml, service.ParseNodes(yaml), "global").Replace("mixed-port: 7897", $"mixed-port: {FreePort()}");
        // The proxy probe is pointed at the local node server, which answers 204.
        var core = new CoreManager { ProxyProbeUrl = $"http://127.0.0.1:{open}/generate_204" };
        await core.StartAsync(config);
        try
        {
            Assert.True(core.IsRunning);
            // The reachable node is expected to give a delay within the 3000 ms timeout and the
            // closed one to throw. Selecting the closed node works, but an unknown name throws,
            // and probing the closed node gives -1.
            Assert.InRange(await core.TestDelayAsync("香港 1/a", 3000, default), 1, 3000);
            await Assert.ThrowsAsync<InvalidOperationException>(() => core.TestDelayAsync("closed", 3000, default));
            await core.SelectNodeAsync("closed");
            await Assert.ThrowsAsync<InvalidOperationException>(() => core.SelectNodeAsync("missing"));
            Assert.InRange(await core.ProbeSelectedNodeAsync("香港 1/a", default), 1, 8000);
            Assert.Equal(-1, await core.ProbeSelectedNodeAsync("closed", default));
            Assert.True(await core.ProbeProxyAsync(default));
        }
        finally { await core.StopAsync(); server.Stop(); }
        // After StopAsync, a delay request is expected to fail with HttpRequestException.
        Assert.False(core.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => core.TestDelayAsync("香港 1/a", 3000, default));
    }

    [Fact]
    public async Task StartFailsWhenCoreExitsOnItsConfig()
    {
        var core = new CoreManager();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            core.StartAsync($"external-controller: 127.0.0.1:{FreePort()}\nsecret: s\nproxies: 5\n"));
        Assert.StartsWith("网络组件启动后立即退出", error.Message);
        Assert.False(core.IsRunning);
    }

    /// <summary>
    /// The updater's watcher reads the client's snapshot: for its owner, the ended owner process
    /// leads to a restore, which exits 7 here as the registry is Windows-only, keeping the
    /// snapshot; for another owner it leaves at once with 0.
    /// </summary>
    [Theory]
    [InlineData(true, 7)]
    [InlineData(false, 0)]
    public async Task UpdaterWatchesTheSnapshotTheClientWrites(bool sameOwner, int exitCode)
    {
        // The returned owner id is the value the watcher compares with --owner.
        var owner = CoreManager.WriteProxyBackup(1, "proxy.lan:8080", null, 0, 0, FreePort());
        // A real sleep process gives a pid and a start time that identify it. Killing it first
        // means the owner has already ended when the watcher starts.
        using var child = Process.Start("sleep", "30");
        var (pid, ticks) = (child.Id, child.StartTime.ToUniversalTime().Ticks);
        child.Kill();
        await child.WaitForExitAsync();
        var watch = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "DornenoUpdater.dll"), "--proxy-watch",
            "--owner", sameOwner ? owner : Guid.NewGuid().ToString("N"), "--pid", pid.ToString(), "--started-ticks", ticks.ToString() } };
        using var watcher = Process.Start(watch)!;
        await watcher.WaitForExitAsync();
        Assert.Equal(exitCode, watcher.ExitCode);
        // In both cases the snapshot file is still there afterwards.
        Assert.True(File.Exists(CoreManager.BackupPath));
    }
}
