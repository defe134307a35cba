/*
 * Reads the .desktop entries in ~/.local/share/applications under the user profile and turns each
 * one that has both a Name= line and an `--app=` web URL on its Exec= line into a
 * ServiceDefinition. Each one gets a fixed category, icon, colour, memory baseline and enabled
 * flag. A missing directory yields an empty list, and a file that throws while being read is
 * logged and skipped, so one bad entry does not end the scan.
 */
using System.Text.RegularExpressions;
using Galvarel.Core.Models;

namespace Galvarel.Core.Services;

/// <summary>
/// Finds the web apps that Chromium-family browsers installed as desktop entries running `--app=URL`.
/// </summary>
public class PwaScanner
{
    private static readonly Regex AppUrlPattern = new(@"--app=""?(https?://[^\s""]+)");

    public List<ServiceDefinition> DiscoverInstalledPwas()
    {
        var found = new List<ServiceDefinition>();
        var applicationsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "applications");
        if (!Directory.Exists(applicationsDir)) return found;

        foreach (var file in Directory.GetFiles(applicationsDir, "*.desktop"))
        {
            try
            {
                var lines = File.ReadAllLines(file);
                // Only the first line starting exactly with `Name=` counts, so keys such as
                // `Name[de]=` are ignored; a value of only spaces trims to empty and the entry is
                // skipped below.
                var name = lines.FirstOrDefault(l => l.StartsWith("Name="))?["Name=".Length..].Trim();
                // A file with no Exec= line is matched against an empty string, so the match fails
                // instead of the call getting null.
                var match = AppUrlPattern.Match(lines.FirstOrDefault(l => l.StartsWith("Exec=")) ?? string.Empty);
                // Ordinary launchers without an `--app=` URL, such as an editor, are dropped here.
                if (string.IsNullOrEmpty(name) || !match.Success) continue;

                found.Add(new ServiceDefinition
                {
                    // The entry's file name gives the same id in the dashboard and in every worker
                    Id = "pwa_" + Path.GetFileNameWithoutExtension(file).ToLowerInvariant(),
                    Name = name,
                    Url = match.Groups[1].Value,
                    Category = "Installed PWA",
                    IconEmoji = "🌐",
                    ColorHex = "#6366f1",
                    BaselineElectronRamMb = 600,
                    IsDefaultEnabled = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PWA Scan] Skipping {file}: {ex.Message}");
            }
        }
        return found;
    }
}
