using System.Reflection;
using Galvarel.Core.Models;

namespace Galvarel.Core.Services;

/// <summary>
/// Creates and removes a desktop launcher that starts a service's worker window.
/// </summary>
public static class ShortcutGenerator
{
    /// <summary>
    /// Service id "slack" gives ~/.local/share/applications/galvarel-slack.desktop; pinned status
    /// depends only on this file existing.
    /// </summary>
    private static string GetLauncherPath(ServiceDefinition service)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "applications", $"galvarel-{service.Id}.desktop");
    }

    public static bool IsPinned(ServiceDefinition service)
    {
        return File.Exists(GetLauncherPath(service));
    }

    public static void ToggleAppShortcut(ServiceDefinition service)
    {
        var launcherPath = GetLauncherPath(service);
        // Any file at this path counts as the launcher and is deleted, whatever it contains.
        if (File.Exists(launcherPath))
        {
            File.Delete(launcherPath);
            return;
        }

        // The same command the dashboard uses to spawn a worker, with the assembly when running under dotnet
        var exePath = Environment.ProcessPath ?? "dotnet";
        // Under the dotnet host the entry assembly path has to follow, or the launcher would start
        // dotnet with nothing to run.
        var command = Path.GetFileName(exePath).Contains("dotnet", StringComparison.OrdinalIgnoreCase)
            ? $"\"{exePath}\" \"{Assembly.GetEntryAssembly()?.Location}\""
            : $"\"{exePath}\"";

        // The applications folder may not exist yet in a fresh home.
        Directory.CreateDirectory(Path.GetDirectoryName(launcherPath)!);
        File.WriteAllText(launcherPath,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            $"Name={service.Name}\n" +
            $"Comment={service.Name} in Galvarel\n" +
            $"Exec={command} --service={service.Id}\n" +
            "Terminal=false\n" +
            "Categories=Network;\n");
    }
}
