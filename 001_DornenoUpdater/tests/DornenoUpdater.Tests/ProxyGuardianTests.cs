/*
 * Runs the updater's proxy-watch and proxy-recover modes without the registry, and calls the
 * guardian's two decision helpers directly.
 */
namespace DornenoUpdater.Tests;

/// <summary>U5 and U6 as far as they run without the Windows registry, and the guardian's restore rules.</summary>
public class ProxyGuardianTests() : UpdaterRun(false)
{
    const string Owner = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Each bad argument has its own exit code: a short owner exits 3, pid 0 exits 4, and
    /// unparsable ticks exit 5.
    /// </summary>
    [Theory]
    [InlineData("short", "1", "1", 3)]
    [InlineData(Owner, "0", "1", 4)]
    [InlineData(Owner, "1", "x", 5)]
    public void WatchRejectsBadArguments(string owner, string pid, string ticks, int exitCode)
    {
        Assert.Equal(exitCode, Run("--proxy-watch", "--owner", owner, "--pid", pid, "--started-ticks", ticks));
    }

    /// <summary>
    /// With no snapshot, or one carrying another OwnerId, the watcher exits 0 even though the
    /// watched pid, this test process, is still running, and a snapshot owned by someone else is
    /// left in place.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("fedcba9876543210fedcba9876543210")]
    public void WatchEndsWhenSnapshotIsNotItsOwn(string? snapshotOwner)
    {
        var snapshot = Path.Combine(Data, "Dorneno.NET", "proxy-backup.json");
        if (snapshotOwner is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!);
            File.WriteAllText(snapshot, $$"""{"OwnerId":"{{snapshotOwner}}","ManagedPort":7897}""");
        }

        Assert.Equal(0, Run("--proxy-watch", "--owner", Owner, "--pid", $"{Environment.ProcessId}", "--started-ticks", "1"));

        Assert.Equal(snapshotOwner is not null, File.Exists(snapshot));
    }

    [Fact]
    public void RecoverWithoutSnapshotExitsZero() => Assert.Equal(0, Run("--proxy-recover"));

    /// <summary>
    /// All three must be live; if any one of them is down, the proxy is dropped.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, false, false)]
    public void ProxyIsKeptOnlyWhileAppCoreAndListenerAllLive(bool app, bool core, bool listener, bool keep)
    {
        Assert.Equal(keep, ProxyGuardian.ShouldKeepProxyActive(app, core, listener));
    }

    [Theory]
    [InlineData(1, "127.0.0.1:7890", 7890, true)]
    [InlineData(1, " 127.0.0.1:7890\t", 7890, true)]
    [InlineData(1, "127.0.0.1:7897", 0, true)]
    [InlineData(1, "127.0.0.1:7897", 7890, false)]
    [InlineData(0, "127.0.0.1:7890", 7890, false)]
    public void OurProxyIsEnabledAndPointsAtTheManagedPort(int enabled, string server, int port, bool ours)
    {
        Assert.Equal(ours, ProxyGuardian.IsOurLiveProxy(enabled, server, port));
    }
}
