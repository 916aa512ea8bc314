namespace ObreVan;
public sealed class CoreManager
{
    public bool IsRunning => throw new NotImplementedException();
    public bool IsConnected => throw new NotImplementedException();
    public Task StartAsync(string config, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public Task<int> TestDelayAsync(string nodeName, int timeoutMs, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ConnectAsync(string nodeName) => throw new NotImplementedException();
    public Task SelectNodeAsync(string nodeName) => throw new NotImplementedException();
    public bool IsSystemProxyApplied() => throw new NotImplementedException();
    public Task<bool> ProbeProxyAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<int> ProbeSelectedNodeAsync(string nodeName, CancellationToken cancellationToken) => throw new NotImplementedException();
}
