namespace ObreVan;
/// <summary>
/// The panel's subscription info as the account card needs it. ExpiredAt is Unix seconds, 0 = no
/// expiry; ResetDay is the panel's days until the next traffic reset, null = no reset.
/// </summary>
public sealed class AccountOverview
{
    public DateTimeOffset FetchedAt { get; init; }
    public long ExpiredAt { get; init; } public long UsedBytes { get; init; } public long TotalBytes { get; init; } public int? ResetDay { get; init; } public string PlanName { get; init; } = "";
}
public sealed record AccountCardSummary(string ExpiryValue, string ExpiryDate, string Used, string Total, double? UsedPercent, string Reset, string Cycle, bool ExpiryWarning, bool TrafficWarning);
public static class AccountCardText
{
    private const string None = "--";
    /// <summary>
    /// Days left round up, so 2.5 days shows "剩余 3 天". Expiry warns once expired or at 7 days or
    /// fewer; traffic warns at 90% used. No total means no percent and no traffic warning.
    /// </summary>
    public static AccountCardSummary Describe(AccountOverview? overview, DateTimeOffset now)
    {
        if (overview == null) return new(None, None, None, None, null, None, None, false, false);
        var expiry = Expiry(overview.ExpiredAt);
        int? daysLeft = expiry is { } at ? (int)Math.Ceiling((at - now).TotalDays) : null;
        var expiryValue = overview.ExpiredAt <= 0 ? "长期有效" : daysLeft is null ? None : daysLeft <= 0 ? "已过期" : $"剩余 {daysLeft} 天";
        var expiryDate = FormatExpire(overview.ExpiredAt);
        double? percent = overview.TotalBytes > 0 ? overview.UsedBytes * 100.0 / overview.TotalBytes : null;
        var reset = overview.ResetDay is { } days ? $"{days} 天后重置流量" : "流量不自动重置";
        var cycle = string.IsNullOrWhiteSpace(overview.PlanName) ? None : "套餐：" + overview.PlanName;
        return new(expiryValue, expiryDate, FormatBytes(overview.UsedBytes), "共 " + FormatBytes(overview.TotalBytes), percent, reset, cycle, daysLeft <= 7, percent >= 90);
    }
    /// <summary>
    /// Zero or negative means no expiry; an epoch outside DateTimeOffset's range gives null too.
    /// </summary>
    private static DateTimeOffset? Expiry(long epoch) { if (epoch <= 0) return null; try { return DateTimeOffset.FromUnixTimeSeconds(epoch); } catch (ArgumentOutOfRangeException) { return null; } }

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes show as "0 GB". Otherwise bytes are shown in binary GB with one
        // decimal: 1610612736 becomes "1.5 GB".
        if (bytes <= 0) return "0 GB";
        var gb = bytes / 1024.0 / 1024.0 / 1024.0;
        return $"{gb:0.0} GB";
    }

    private static string FormatExpire(long epoch)
    {
        // A zero or negative epoch means no expiry. An epoch out of range for DateTimeOffset shows
        // "-".
        if (epoch <= 0) return "不限期";
        try
        {
            var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
            return dt.ToString("yyyy-MM-dd");
        }
        catch
        {
            return "-";
        }
    }
}
