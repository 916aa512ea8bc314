namespace ObreVan;
public sealed class SubscriptionService
{
    public List<NodeInfo> ParseNodes(string yaml) => throw new NotImplementedException();
    public string BuildRuntimeConfig(string yaml, IReadOnlyList<NodeInfo> nodes, string routingMode) => throw new NotImplementedException();
}
