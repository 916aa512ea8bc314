namespace ObreVan;
public sealed class AccountOverview
{
    public DateTimeOffset FetchedAt { get; init; }
}
public sealed record AccountCardSummary(string ExpiryValue, string ExpiryDate, string Used, string Total, double? UsedPercent, string Reset, string Cycle, bool ExpiryWarning, bool TrafficWarning);
public static class AccountCardText
{
    public static AccountCardSummary Describe(AccountOverview? overview, DateTimeOffset now) => throw new NotImplementedException();
}
