/*
 * Checks the text AccountCardText.Describe builds for the account card against one fixed clock.
 * The cases cover a null overview, expiry wording and warnings, traffic figures and percentages,
 * and the reset and plan lines.
 */
using Xunit;
namespace ObreVan.Tests;
public sealed class AccountCardTextTests
{
    /// <summary>
    /// The fixed clock keeps day counts and dates stable: 2030-06-01 12:00 UTC plus 14 days gives
    /// the expected date 2030-06-15.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void NoOverviewShowsPlaceholders() =>
        Assert.Equal(new AccountCardSummary("--", "--", "--", "--", null, "--", "--", false, false), AccountCardText.Describe(null, Now));

    /// <summary>
    /// 167 hours (6 days 23 hours) is expected to read as 7 days and to warn, while 14 days does
    /// not warn. An hour in the past reads as expired with today's date.
    /// </summary>
    [Theory]
    [InlineData(14 * 24, "剩余 14 天", "2030-06-15", false)]
    [InlineData(7 * 24 - 1, "剩余 7 天", "2030-06-08", true)]
    [InlineData(-1, "已过期", "2030-06-01", true)]
    [InlineData(null, "长期有效", "不限期", false)]
    public void Expiry(int? hoursLeft, string value, string date, bool warning)
    {
        // A null row leaves ExpiredAt at 0, the value expected to read as no expiry; otherwise the
        // expiry is Now plus the hours, in Unix seconds.
        var card = AccountCardText.Describe(new AccountOverview { ExpiredAt = hoursLeft is { } h ? Now.AddHours(h).ToUnixTimeSeconds() : 0 }, Now);
        Assert.Equal((value, date, warning), (card.ExpiryValue, card.ExpiryDate, card.ExpiryWarning));
    }

    /// <summary>
    /// 1610612736 bytes is 1.5 × 2^30, so sizes are binary GB with one decimal. 9 of 10 GB (90%)
    /// warns and 15% does not, and a total of 0 is expected to give "共 0 GB" and a null percent.
    /// </summary>
    [Theory]
    [InlineData(1610612736L, 10L << 30, "1.5 GB", "共 10.0 GB", 15.0, false)]
    [InlineData(9L << 30, 10L << 30, "9.0 GB", "共 10.0 GB", 90.0, true)]
    [InlineData(1610612736L, 0L, "1.5 GB", "共 0 GB", null, false)]
    public void Traffic(long used, long total, string usedText, string totalText, double? percent, bool warning)
    {
        var card = AccountCardText.Describe(new AccountOverview { UsedBytes = used, TotalBytes = total }, Now);
        Assert.Equal((usedText, totalText, percent, warning), (card.Used, card.Total, card.UsedPercent, card.TrafficWarning));
    }

    /// <summary>
    /// Reset day 12 is expected as a count of days until the reset, and an empty plan name shows
    /// "--" for the cycle line.
    /// </summary>
    [Theory]
    [InlineData(12, "标准月付", "12 天后重置流量", "套餐：标准月付")]
    [InlineData(null, "", "流量不自动重置", "--")]
    public void ResetAndPlan(int? resetDay, string plan, string reset, string cycle)
    {
        var card = AccountCardText.Describe(new AccountOverview { ResetDay = resetDay, PlanName = plan }, Now);
        Assert.Equal((reset, cycle), (card.Reset, card.Cycle));
    }
}
