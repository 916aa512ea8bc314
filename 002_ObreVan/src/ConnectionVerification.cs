namespace ObreVan;
public sealed record ConnectionCheckResult(bool Success, int NodeDelayMs, bool SelectedNodeFallback);
public static class ConnectionVerification
{
    public static Task<ConnectionCheckResult> VerifyAsync(Func<CancellationToken, Task<bool>> proxyProbe, Func<CancellationToken, Task<int>> nodeProbe) => throw new NotImplementedException();
}
