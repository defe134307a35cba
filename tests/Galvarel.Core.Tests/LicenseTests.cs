/*
 * Checks LicenseService trial and key rules against a license file in a temporary HOME. The clock
 * is injected as a fixed first launch plus a number of days, so results do not depend on today's
 * date. The tests expect a 14-day trial with 100 workspaces, followed by a free tier of 2.
 */
using Galvarel.Core.Services;

namespace Galvarel.Core.Tests;

public class LicenseTests : TempHome
{
    private static readonly DateTime FirstLaunch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private LicenseService At(int daysAfterFirstLaunch) =>
        new(Path.Combine(Home, "license.json"), () => FirstLaunch.AddDays(daysAfterFirstLaunch));

    [Fact]
    public void TrialRunsFourteenDaysThenFreeTierAllowsTwoWorkspaces()
    {
        var firstDay = At(0);
        Assert.True(firstDay.IsProActive());
        // Day 0 leaves 14 days; day 13 is still in trial, and day 14 leaves 0 days with the trial
        // over.
        Assert.Equal(14, firstDay.GetTrialDaysRemaining());
        Assert.Equal(100, firstDay.GetMaxAllowedWorkspaces());

        Assert.True(At(13).IsTrialActive());

        var expired = At(14);
        Assert.False(expired.IsTrialActive());
        Assert.False(expired.IsProActive());
        Assert.Equal(0, expired.GetTrialDaysRemaining());
        Assert.Equal(2, expired.GetMaxAllowedWorkspaces());
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABC-DEF-GHI")]
    [InlineData("ABCDEFGHIJK")]
    public void BadKeyIsRefusedAndKeepsTheFreeTier(string key)
    {
        // The day-0 service is created first on the same file, so the day-30 one is expected to
        // see an expired trial.
        At(0);
        var expired = At(30);

        Assert.False(expired.ActivateLicenseKey(key, "user@example.com"));
        Assert.False(expired.IsProActive());
        // A fresh service on the same file checks that no refused key was stored.
        Assert.Null(At(30).ActiveLicenseKey);
    }
}
