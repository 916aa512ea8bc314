/*
 * Runs a caller-supplied delay check against three probe URLs at once and returns the first
 * positive delay, or -1 if none gives one.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObreVan;

internal static class SelectedNodeConnectivity
{
    private static readonly string[] Targets =
    [
        "https://cp.cloudflare.com/generate_204",
        "https://www.gstatic.com/generate_204",
        "https://www.example.com/"
    ];

    internal static async Task<int> FirstWorkingDelayAsync(
        Func<string, CancellationToken, Task<int>> check,
        CancellationToken cancellationToken = default)
    {
        // A linked source caps all checks at eight seconds and lets one success cancel the rest,
        // while the caller's token still stops everything.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(8));
        var pending = Targets.Select(async url =>
        {
            // Any failure, including a budget timeout, counts as -1; only cancellation by the
            // caller propagates.
            try { return await check(url, budget.Token); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch { return -1; }
        }).ToList();
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var completed = await Task.WhenAny(pending);
            pending.Remove(completed);
            int delay;
            try { delay = await completed; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            // Zero or negative results count as failures, and the loop waits for the next check to
            // finish.
            if (delay > 0)
            {
                budget.Cancel();
                return delay;
            }
        }
        return -1;
    }
}
