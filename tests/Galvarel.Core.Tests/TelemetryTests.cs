/*
 * Checks MemoryTelemetry snapshots. The estimated Electron RAM is the sum of the baselines, the
 * saved RAM is that estimate minus the process's actual use, and the percentage is the saved RAM
 * over the estimate times 100.
 */
using Galvarel.Core.Models;
using Galvarel.Core.Services;

namespace Galvarel.Core.Tests;

public class TelemetryTests
{
    private static ServiceDefinition Service(string id, int baselineMb) => new()
    {
        Id = id, Name = id, Url = "https://example.com", Category = "Test", IconEmoji = "⚡", ColorHex = "#000000",
        BaselineElectronRamMb = baselineMb
    };

    [Fact]
    public void SavedMemoryIsTheElectronBaselineLessWhatGalvarelUses()
    {
        // Baselines of 500,000 MB each keep the estimate far above any real usage, so savings are
        // positive.
        var snapshot = new MemoryTelemetry().CalculateSnapshot(new[] { Service("a", 500_000), Service("b", 500_000) });

        Assert.Equal(2, snapshot.ActiveServicesCount);
        Assert.Equal(new[] { "a", "b" }, snapshot.ActiveServiceIds);
        Assert.Equal(1_000_000, snapshot.EstimatedElectronRamMb);
        Assert.True(snapshot.ActualGalvarelRamMb > 0);
        Assert.Equal(1_000_000 - snapshot.ActualGalvarelRamMb, snapshot.RamSavedMb, 0.11);
        // With an estimate of 1,000,000 MB, saved/1,000,000×100 equals saved/10,000; the 0.11
        // tolerance allows for rounding.
        Assert.Equal(snapshot.RamSavedMb / 10_000, snapshot.SavingsPercentage, 0.11);
    }

    [Fact]
    public void NothingIsSavedWhenGalvarelUsesMoreThanTheBaselineOrNothingRuns()
    {
        var telemetry = new MemoryTelemetry();

        var small = telemetry.CalculateSnapshot(new[] { Service("a", 1) });
        // A 1 MB baseline is below actual use, and the saving is expected to stay at 0 rather than
        // go negative.
        Assert.Equal(0, small.RamSavedMb);
        Assert.Equal(0, small.SavingsPercentage);

        // An empty list has an estimate of 0, and the percentage is expected to be 0 with no
        // division error.
        var idle = telemetry.CalculateSnapshot(Array.Empty<ServiceDefinition>());
        Assert.Equal(0, idle.EstimatedElectronRamMb);
        Assert.Equal(0, idle.SavingsPercentage);
    }
}
