namespace ObreVan;
public sealed record ConnectionCheckResult(bool Success, int NodeDelayMs, bool SelectedNodeFallback);
public static class ConnectionVerification
{
    /// <summary>
    /// Runs both probes at once under a shared 12-second budget; a probe that throws counts as
    /// failed. A failed proxy probe still passes when the selected node answers with a positive
    /// delay, which is reported as the selected-node fallback.
    /// </summary>
    public static async Task<ConnectionCheckResult> VerifyAsync(Func<CancellationToken, Task<bool>> proxyProbe, Func<CancellationToken, Task<int>> nodeProbe)
    {
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        var proxy = Safe(proxyProbe, false, budget.Token);
        var node = Safe(nodeProbe, -1, budget.Token);
        bool proxyOk = await proxy; int delay = Math.Max(await node, 0);
        return new(proxyOk || delay > 0, delay, !proxyOk && delay > 0);
    }

    private static async Task<T> Safe<T>(Func<CancellationToken, Task<T>> probe, T failed, CancellationToken token)
    {
        try { return await probe(token); }
        catch { return failed; }
    }
}
