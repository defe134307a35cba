/*
 * A fixed list of six preset web workspaces, each with an id, display name, web URL, category,
 * emoji, colour and an Electron memory baseline in MB; only slack, teams and outlook set
 * IsDefaultEnabled.
 */
using Galvarel.Core.Models;

namespace Galvarel.Core.Services;

/// <summary>
/// The built-in web workspaces, each a web app that people otherwise run as an Electron desktop app.
/// </summary>
public static class ServiceCatalog
{
    /// <summary>
    /// Built once and handed out through a read-only interface. TelemetryTests expect
    /// MemoryTelemetry to sum these baselines into its estimated Electron figure, and
    /// WorkspaceTests expect an installed app named Slack to take over the `slack` id.
    /// </summary>
    public static readonly IReadOnlyList<ServiceDefinition> Presets = new List<ServiceDefinition>
    {
        new() { Id = "slack", Name = "Slack", Url = "https://app.slack.com/client", Category = "Communication", IconEmoji = "💬", ColorHex = "#4a154b", BaselineElectronRamMb = 900, IsDefaultEnabled = true },
        new() { Id = "teams", Name = "Microsoft Teams", Url = "https://teams.microsoft.com", Category = "Communication", IconEmoji = "👥", ColorHex = "#6264a7", BaselineElectronRamMb = 1200, IsDefaultEnabled = true },
        new() { Id = "outlook", Name = "Outlook", Url = "https://outlook.office.com/mail/", Category = "Email", IconEmoji = "📧", ColorHex = "#0078d4", BaselineElectronRamMb = 800, IsDefaultEnabled = true },
        new() { Id = "discord", Name = "Discord", Url = "https://discord.com/app", Category = "Communication", IconEmoji = "🎮", ColorHex = "#5865f2", BaselineElectronRamMb = 700 },
        new() { Id = "notion", Name = "Notion", Url = "https://www.notion.so", Category = "Productivity", IconEmoji = "📝", ColorHex = "#000000", BaselineElectronRamMb = 600 },
        new() { Id = "whatsapp", Name = "WhatsApp", Url = "https://web.whatsapp.com", Category = "Communication", IconEmoji = "📱", ColorHex = "#25d366", BaselineElectronRamMb = 500 },
    };
}
