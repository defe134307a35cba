/*
 * Keeps the catalog of launchable web services and the set currently running. The constructor
 * reads user-added services from a JSON file in the user's .galvarel folder, then builds the
 * catalog from presets, discovered installed PWAs and those custom entries, moving later sources
 * to the front. Adding or removing a custom entry rewrites the file and rebuilds the catalog.
 * Running services live in a concurrent map keyed by Id, and changes to it raise OnStateChanged.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Galvarel.Core.Models;

namespace Galvarel.Core.Services;

public class WorkspaceManager
{
    private readonly string _baseProfilePath;
    private readonly string _customServicesFile;
    /// <summary>
    /// Keyed by service Id, so registering the same Id twice keeps one entry, the latest.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceDefinition> _runningServices = new();
    private readonly MemoryTelemetry _telemetry = new();
    private readonly PwaScanner _pwaScanner = new();
    private readonly SettingsService _settingsService = new();
    
    private List<ServiceDefinition> _customServices = new();
    /// <summary>
    /// Holds the result of the last rebuild, so GetAvailableServices returns it without rescanning.
    /// </summary>
    private List<ServiceDefinition> _allServices = new();

    public event Action? OnStateChanged;

    public SettingsService Settings => _settingsService;

    public WorkspaceManager(string? baseProfilePath = null)
    {
        _baseProfilePath = baseProfilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 
            ".galvarel", "profiles");

        Directory.CreateDirectory(_baseProfilePath);

        var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galvarel");
        // The config folder stays under the user profile even when a custom profile path is given.
        Directory.CreateDirectory(configDir);
        _customServicesFile = Path.Combine(configDir, "custom_services.json");

        // Custom entries are loaded first because the rebuild merges them into the catalog.
        LoadCustomServices();
        RefreshAvailableServices();
    }

    private void LoadCustomServices()
    {
        try
        {
            if (File.Exists(_customServicesFile))
            {
                var json = File.ReadAllText(_customServicesFile);
                // If the file is missing, the list stays empty. Malformed JSON is logged and the
                // list is reset, and null JSON also gives an empty list.
                _customServices = JsonSerializer.Deserialize<List<ServiceDefinition>>(json) ?? new();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Config] Error loading custom services: {ex.Message}");
            _customServices = new();
        }
    }

    private void SaveCustomServices()
    {
        try
        {
            var json = JsonSerializer.Serialize(_customServices, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_customServicesFile, json);
        }
        catch (Exception ex)
        {
            // Errors are only logged, so the in-memory list keeps the change even if the file
            // write fails.
            Console.WriteLine($"[Config] Error saving custom services: {ex.Message}");
        }
    }

    public ServiceDefinition AddCustomService(string name, string url, string? iconEmoji = null, int baselineMb = 600)
    {
        // The Id comes from the trimmed URL's hash. For example, a hash of 255 gives "custom_ff".
        var customId = "custom_" + Math.Abs(url.Trim().GetHashCode()).ToString("x");
        var custom = new ServiceDefinition
        {
            Id = customId,
            Name = name.Trim(),
            Url = url.Trim(),
            Category = "Custom Workspace",
            IconEmoji = string.IsNullOrWhiteSpace(iconEmoji) ? "⚡" : iconEmoji.Trim(),
            ColorHex = "#6366f1",
            BaselineElectronRamMb = baselineMb > 0 ? baselineMb : 600,
            IsDefaultEnabled = true
        };

        // Remove existing with same URL
        _customServices.RemoveAll(s => s.Url == custom.Url);
        // Duplicates with the same trimmed URL were dropped first, so each URL has one custom
        // entry, and the newest is at index 0.
        _customServices.Insert(0, custom);
        SaveCustomServices();
        RefreshAvailableServices();
        return custom;
    }

    public bool RemoveCustomService(string serviceId)
    {
        // Only custom entries can be removed here; a preset or PWA Id matches nothing and returns
        // false without touching the file.
        var removed = _customServices.RemoveAll(s => s.Id == serviceId);
        if (removed > 0)
        {
            SaveCustomServices();
            RefreshAvailableServices();
            return true;
        }
        return false;
    }

    public List<ServiceDefinition> RefreshAvailableServices()
    {
        var catalog = new List<ServiceDefinition>(ServiceCatalog.Presets);

        // 1. Discover active Native Browser PWAs in local user paths
        var installedPwas = _pwaScanner.DiscoverInstalledPwas();
        foreach (var pwa in installedPwas)
        {
            // Match URL as key or exact name match
            var existing = catalog.FirstOrDefault(s => 
                s.Url == pwa.Url || 
                s.Name.Equals(pwa.Name, StringComparison.OrdinalIgnoreCase) || 
                (pwa.Name.Contains("Teams", StringComparison.OrdinalIgnoreCase) && s.Name.Contains("Teams", StringComparison.OrdinalIgnoreCase)) ||
                (pwa.Name.Contains("Outlook", StringComparison.OrdinalIgnoreCase) && s.Name.Contains("Outlook", StringComparison.OrdinalIgnoreCase)) ||
                (pwa.Name.Contains("Slack", StringComparison.OrdinalIgnoreCase) && s.Name.Contains("Slack", StringComparison.OrdinalIgnoreCase))
            );

            if (existing != null)
            {
                // A matched preset is replaced by a copy that points at the PWA's URL and is moved
                // to the front.
                catalog.Remove(existing);
                var merged = existing with { Url = pwa.Url };
                catalog.Insert(0, merged);
            }
            else
            {
                // An unmatched PWA gets its name stripped of the PWA marker, so "Notion (PWA)"
                // becomes "Notion".
                var displayName = pwa.Name.Replace("(PWA)", "", StringComparison.OrdinalIgnoreCase)
                                            .Replace("PWA", "", StringComparison.OrdinalIgnoreCase)
                                            .Trim();
                var newPwa = pwa with { Name = displayName };
                catalog.Insert(0, newPwa);
            }
        }

        // 2. Include persistent Custom Workspaces
        foreach (var custom in _customServices)
        {
            // Any earlier entry with the same Id or URL is dropped, so custom entries take
            // precedence. Inserting each at index 0 reverses their order: a list of [A, B] ends up
            // as [B, A, …].
            catalog.RemoveAll(s => s.Id == custom.Id || s.Url == custom.Url);
            catalog.Insert(0, custom);
        }

        // 3. Verify launcher statuses
        foreach (var s in catalog)
        {
            // Presets enter the list as references, so this sets IsPinned on the shared preset
            // objects too.
            s.IsPinned = ShortcutGenerator.IsPinned(s);
        }

        _allServices = catalog;
        return _allServices;
    }

    public IReadOnlyList<ServiceDefinition> GetAvailableServices()
    {
        return _allServices;
    }

    public string GetServiceProfilePath(string serviceId)
    {
        var path = Path.Combine(_baseProfilePath, "global_vault");
        Directory.CreateDirectory(path);
        return path;
    }

    public bool IsServiceRunning(string serviceId)
    {
        return _runningServices.ContainsKey(serviceId);
    }

    public void RegisterRunning(ServiceDefinition service)
    {
        _runningServices[service.Id] = service;
        OnStateChanged?.Invoke();
    }

    public void UnregisterRunning(string serviceId)
    {
        if (_runningServices.TryRemove(serviceId, out _))
        {
            // The event and the memory compaction happen only when the Id was actually running.
            OnStateChanged?.Invoke();
            _telemetry.CompactMemory();
        }
    }

    public IReadOnlyCollection<ServiceDefinition> GetRunningServices()
    {
        // Returns a copied list, so callers can iterate it while services start or stop.
        return _runningServices.Values.ToList();
    }

    public TelemetrySnapshot GetTelemetry(IEnumerable<Process>? childProcesses = null)
    {
        return _telemetry.CalculateSnapshot(_runningServices.Values.ToList(), childProcesses);
    }

    public void TriggerMemoryCompaction()
    {
        _telemetry.CompactMemory();
    }
}
