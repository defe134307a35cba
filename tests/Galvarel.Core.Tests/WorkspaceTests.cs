/*
 * Tests WorkspaceManager, SettingsService, PwaScanner and ShortcutGenerator in a temporary HOME.
 * Managers and services are often created afresh to show that state survives on disk rather than
 * only in memory.
 */
using Galvarel.Core.Services;

namespace Galvarel.Core.Tests;

public class WorkspaceTests : TempHome
{
    [Fact]
    public void PresetsAreListedAndFoundById()
    {
        var slack = new WorkspaceManager().GetAvailableServices().Single(s => s.Id == "slack");
        Assert.Equal("Slack", slack.Name);
    }

    [Fact]
    public void CustomWorkspaceIsKeptByANewManagerAndRemovedAgain()
    {
        // The padded name is expected to come back trimmed, and the returned Id is the one used
        // for all later lookups.
        var added = new WorkspaceManager().AddCustomService(" Linear ", "https://linear.app", "📐");

        var reopened = new WorkspaceManager();
        var kept = reopened.GetAvailableServices().Single(s => s.Id == added.Id);
        Assert.Equal("Linear", kept.Name);
        Assert.Equal("https://linear.app", kept.Url);

        Assert.True(reopened.RemoveCustomService(added.Id));
        Assert.DoesNotContain(new WorkspaceManager().GetAvailableServices(), s => s.Id == added.Id);
        // Removing an id that is already gone is expected to return false.
        Assert.False(reopened.RemoveCustomService(added.Id));
    }

    [Fact]
    public void SettingsAreKeptByANewSettingsService()
    {
        var settings = new SettingsService();
        Assert.Equal(90, settings.GetSettings().InactivitySleepSeconds);

        settings.UpdateSettings(new AppSettings { InactivitySleepSeconds = 300 });

        // A new instance rereads settings.json, which proves that UpdateSettings wrote it.
        Assert.Equal(300, new SettingsService().GetSettings().InactivitySleepSeconds);
    }

    [Fact]
    public void InstalledPwasAreMergedIntoPresetsOrListedAsNew()
    {
        Directory.CreateDirectory(ApplicationsDir);
        // Three entries follow. One is named Slack and should merge into the preset, one quotes
        // its `--app=` argument and should be listed as new, and one has no `--app=` URL and
        // should be skipped by the scanner.
        File.WriteAllText(Path.Combine(ApplicationsDir, "chrome-slack.desktop"),
            "[Desktop Entry]\nName=Slack\nExec=/usr/bin/chromium --app=https://myteam.slack.com/ %U\n");
        File.WriteAllText(Path.Combine(ApplicationsDir, "chrome-figma.desktop"),
            "[Desktop Entry]\nName=Figma (PWA)\nExec=/usr/bin/google-chrome \"--app=https://www.figma.com/files\"\n");
        File.WriteAllText(Path.Combine(ApplicationsDir, "editor.desktop"),
            "[Desktop Entry]\nName=Editor\nExec=/usr/bin/editor %F\n");

        var services = new WorkspaceManager().GetAvailableServices();

        var slack = Assert.Single(services, s => s.Name == "Slack");
        // The merged entry keeps the preset id but takes the installed app's URL.
        Assert.Equal("slack", slack.Id);
        Assert.Equal("https://myteam.slack.com/", slack.Url);
        var figma = Assert.Single(services, s => s.Url == "https://www.figma.com/files");
        // PwaScanner only trims the Name value, so removing the " (PWA)" suffix is expected of
        // WorkspaceManager.
        Assert.Equal("Figma", figma.Name);
        Assert.Equal("Installed PWA", figma.Category);
        // The id is `pwa_` plus the lower-cased file name without `.desktop`.
        Assert.Equal("pwa_chrome-figma", figma.Id);
        Assert.DoesNotContain(services, s => s.Name == "Editor");
    }

    [Fact]
    public void ShortcutToggleMakesAndRemovesTheLauncher()
    {
        var workspace = new WorkspaceManager();
        var slack = workspace.GetAvailableServices().Single(s => s.Id == "slack");
        var launcher = Path.Combine(ApplicationsDir, "galvarel-slack.desktop");

        ShortcutGenerator.ToggleAppShortcut(slack);
        var exec = File.ReadAllLines(launcher).Single(l => l.StartsWith("Exec="));
        Assert.EndsWith("--service=slack", exec);
        // The refresh picks up the new launcher file, since IsPinned checks only whether that file
        // exists.
        Assert.True(workspace.RefreshAvailableServices().Single(s => s.Id == "slack").IsPinned);
        // The generated launcher's Exec line has `--service=` but no `--app=` URL, so the scanner
        // does not list it as an installed PWA.
        Assert.DoesNotContain(workspace.GetAvailableServices(), s => s.Category == "Installed PWA");

        ShortcutGenerator.ToggleAppShortcut(slack);
        Assert.False(File.Exists(launcher));
        Assert.False(workspace.RefreshAvailableServices().Single(s => s.Id == "slack").IsPinned);
    }
}
