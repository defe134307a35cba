/*
 * Describes one launchable web service: its identity, URL, display styling, baseline RAM figure
 * and launch options.
 */
namespace Galvarel.Core.Models;

public record ServiceDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Url { get; init; }
    public required string Category { get; init; }
    public required string IconEmoji { get; init; }
    public required string ColorHex { get; init; }
    public required int BaselineElectronRamMb { get; init; }
    public string? CustomUserAgent { get; init; }
    public bool IsDefaultEnabled { get; init; }
    /// <summary>
    /// Settable because each catalog rebuild overwrites it from the launcher's current pin state.
    /// </summary>
    public bool IsPinned { get; set; }
}
