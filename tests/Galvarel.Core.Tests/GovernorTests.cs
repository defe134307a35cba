/*
 * Tests LifecycleGovernor's idle suspension using a governor whose one-second threshold comes from
 * AppSettings. Each test records activity, sleeps past the threshold, calls CheckInactivity for
 * chosen ids and then checks which services were reported or marked suspended. They expect that
 * fresh activity wakes a service and that raising the threshold spares it. They also expect that
 * playing audio or turning auto-suspend off keeps a service awake.
 */
using Galvarel.Core.Services;

namespace Galvarel.Core.Tests;

public class GovernorTests
{
    private static LifecycleGovernor WithIdleService(string serviceId)
    {
        var governor = new LifecycleGovernor(TimeSpan.FromSeconds(new AppSettings { InactivitySleepSeconds = 1 }.InactivitySleepSeconds));
        governor.RecordActivity(serviceId);
        // 1100 ms against a 1 s threshold leaves a 100 ms margin, so the service is surely idle.
        Thread.Sleep(1100);
        return governor;
    }

    [Fact]
    public void ServiceIdlePastTheSettingsThresholdIsSuspendedAndWakesOnActivity()
    {
        var governor = WithIdleService("slack");
        // Recorded after the sleep, so teams is fresh and only slack should be suspended.
        governor.RecordActivity("teams");
        var suspended = new List<string>();
        governor.OnServiceShouldSuspend += suspended.Add;

        governor.CheckInactivity(new[] { "slack", "teams" });

        Assert.Equal(new[] { "slack" }, suspended);
        Assert.False(governor.IsSuspended("teams"));

        governor.RecordActivity("slack");
        Assert.False(governor.IsSuspended("slack"));
    }

    [Fact]
    public void SavedThresholdAppliesToTheRunningGovernor()
    {
        var governor = WithIdleService("slack");
        governor.InactivityThreshold = TimeSpan.FromSeconds(90);

        governor.CheckInactivity(new[] { "slack" });

        Assert.Empty(governor.GetSuspendedServiceIds());
    }

    [Fact]
    public void AudioPlayingOrDisabledAutoSuspendKeepsServicesAwake()
    {
        var governor = WithIdleService("slack");
        governor.RecordActivity("teams");
        // This second sleep makes teams idle too, so only the audio flag protects slack and only
        // the disabled auto-suspend protects teams.
        Thread.Sleep(1100);
        governor.SetAudioPlaying("slack", true);

        governor.CheckInactivity(new[] { "slack" });
        // Even an explicit suspend request is expected to be refused while audio plays.
        governor.SetSuspended("slack", true);
        Assert.False(governor.IsSuspended("slack"));

        governor.AutoSuspendEnabled = false;
        governor.CheckInactivity(new[] { "teams" });
        Assert.False(governor.IsSuspended("teams"));
    }
}
