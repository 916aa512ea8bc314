/*
 * Checks the connection-verification and selected-node helpers with fake delegates in place of
 * network calls, including thrown faults and caller cancellation.
 */
using Xunit;
namespace ObreVan.Tests;
public class ConnectionTests
{
    /// <summary>
    /// The proxy check passing keeps the node delay. A failed proxy check with a node delay of 40
    /// succeeds as a fallback. A node timeout after a passing proxy still succeeds with delay 0. A
    /// throwing proxy check with node delay -1 fails.
    /// </summary>
    [Theory]
    [InlineData(true, 40, true, 40, false)]
    [InlineData(false, 40, true, 40, true)]
    [InlineData(true, null, true, 0, false)]
    [InlineData(null, -1, false, 0, false)]
    public async Task VerificationPassesOnProxyOrSelectedNodeFallback(bool? proxy, int? node, bool success, int delay, bool fallback) =>
        Assert.Equal(new ConnectionCheckResult(success, delay, fallback), await ConnectionVerification.VerifyAsync(
            _ => proxy is bool p ? Task.FromResult(p) : throw new HttpRequestException(),
            _ => node is int d ? Task.FromResult(d) : throw new TimeoutException()));

    /// <summary>
    /// The fake answers the gstatic URL with the row's value, throws for cloudflare and returns 0
    /// for any other URL. A positive gstatic answer is returned as is, and otherwise -1.
    /// </summary>
    [Theory]
    [InlineData(30, 30)]
    [InlineData(-1, -1)]
    public async Task SelectedNodeGivesFirstPositiveDelayElseMinusOne(int answer, int expected) =>
        Assert.Equal(expected, await SelectedNodeConnectivity.FirstWorkingDelayAsync((url, _) =>
            url.Contains("gstatic") ? Task.FromResult(answer) : url.Contains("cloudflare") ? throw new HttpRequestException() : Task.FromResult(0)));

    [Fact]
    public async Task SelectedNodeCheckPropagatesCallerCancellation()
    {
        using var cts = new CancellationTokenSource();
        // The delegate only ends when its token is cancelled, so the check can finish only if the
        // caller's token reaches it.
        var check = SelectedNodeConnectivity.FirstWorkingDelayAsync(async (_, token) => { await Task.Delay(Timeout.Infinite, token); return 1; }, cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => check);
    }
}
