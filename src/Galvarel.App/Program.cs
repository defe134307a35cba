/*
 * Runs one executable in two modes: with a --service= argument it opens a single web service in
 * its own window, otherwise it shows the host dashboard, which starts those worker windows as
 * child processes of the same program. The dashboard page sends JSON messages with an action
 * field, and the dispatcher turns them into calls on the workspace, license and governor objects,
 * usually followed by a full init payload back to the page. Child processes are tracked by service
 * id in a shared dictionary. Launch, close, process exit, the telemetry timer and window closing
 * all read or change that dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Photino.NET;
using Galvarel.Core.Models;
using Galvarel.Core.Services;

namespace Galvarel.App;

class Program
{
    private static readonly WorkspaceManager Workspace = new();
    private static readonly LicenseService License = new();
    /// <summary>
    /// Static initializers run in declaration order, so Workspace already exists when its saved
    /// inactivity seconds set the governor's starting threshold; later changes arrive through
    /// update_settings.
    /// </summary>
    private static readonly LifecycleGovernor Governor = new(TimeSpan.FromSeconds(Workspace.Settings.GetSettings().InactivitySleepSeconds));
    /// <summary>
    /// Maps service id to its worker process. It is concurrent because the timer, process Exited
    /// handlers and the dashboard message handler all touch it, possibly from different threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Process> ActiveProcesses = new();
    /// <summary>
    /// Camel-case naming turns model properties such as RamSavedMb into ramSavedMb in the JSON sent
    /// to the page.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static PhotinoWindow? _dashboardWindow;
    private static Timer? _telemetryTimer;

    [STAThread]
    static void Main(string[] args)
    {
        // Pre-load the native tray library on macOS
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var bundleLibPath = Path.Combine(AppContext.BaseDirectory, "librammax_tray.dylib");
            // The copy beside the app binaries is tried first, then loading by bare name through
            // the default search; if both fail the error is ignored and startup continues.
            try
            {
                NativeLibrary.Load(bundleLibPath);
            }
            catch
            {
                try
                {
                    NativeLibrary.Load("librammax_tray.dylib");
                }
                catch { }
            }
        }

        // Parse service arguments to check if running as a service worker or host dashboard
        var serviceId = ParseServiceArg(args);
        // An empty value, as from a bare --service=, counts as no service and starts the dashboard
        // instead.
        if (!string.IsNullOrEmpty(serviceId))
        {
            RunServiceWorker(serviceId);
            return;
        }

        RunDashboard();
    }

    private static string? ParseServiceArg(string[] args)
    {
        foreach (var arg in args)
        {
            // The first matching argument wins; for --service=abc the slice after the prefix
            // returns abc.
            if (arg.StartsWith("--service="))
            {
                return arg["--service=".Length..];
            }
        }
        return null;
    }

    private static void RunServiceWorker(string serviceId)
    {
        // The id is looked up in the full service list; an unknown id prints an error and the
        // worker exits without opening a window.
        var service = Workspace.GetAvailableServices().FirstOrDefault(s => s.Id == serviceId);
        if (service == null)
        {
            Console.WriteLine($"[Error] Service {serviceId} not found in catalog.");
            return;
        }

        Console.WriteLine($"⚡ [Galvarel Worker] Launching {service.Name} -> {service.Url}");

        // Persist browser cookies, localStorage, and caches per service
        var profilePath = Workspace.GetServiceProfilePath(service.Id);

        // Browser permissions, notifications, autoplay and media streams are switched on for the
        // loaded page, and its temporary files go to the per-service profile folder.
        var window = new PhotinoWindow(null)
            .SetTitle($"{service.IconEmoji} {service.Name} — Galvarel")
            .SetUseOsDefaultSize(false)
            .SetSize(1200, 800)
            .Center()
            .SetResizable(true)
            .SetGrantBrowserPermissions(true)
            .SetNotificationsEnabled(true)
            .SetMediaAutoplayEnabled(true)
            .SetMediaStreamEnabled(true)
            .SetTemporaryFilesPath(profilePath);

        // Use the service's custom user agent, or a default browser user agent
        var customUa = service.CustomUserAgent ?? "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/148.0.0.0 Safari/537.36 Edg/148.0.0.0";
        window.SetUserAgent(customUa);

        // Only one page message is acted on: action open_external_browser with an absolute http or
        // https url, which is handed to the OS default handler through shell execute. Anything
        // else, malformed JSON included, is dropped.
        window.RegisterWebMessageReceivedHandler((sender, message) =>
        {
            try
            {
                using var doc = JsonDocument.Parse(message);
                if (doc.RootElement.TryGetProperty("action", out var actionEl) &&
                    actionEl.GetString() == "open_external_browser")
                {
                    if (doc.RootElement.TryGetProperty("url", out var urlEl))
                    {
                        var targetUrl = urlEl.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(targetUrl) &&
                            Uri.TryCreate(targetUrl, UriKind.Absolute, out var parsedUrl) &&
                            (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps))
                        {
                            Console.WriteLine($"[OAuth Interceptor] Opening in default browser: {targetUrl}");
                            Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
                        }
                    }
                }
            }
            catch { }
        });

        window.Load(new Uri(service.Url));
        // Blocks until the worker window closes; the process then ends, and the dashboard's Exited
        // handler removes its entry.
        window.WaitForClose();
    }

    private static void RunDashboard()
    {
        Console.WriteLine("⚡ Starting Galvarel Host Dashboard...");

        // Initialize native macOS menu bar status tray
        MenuBarManager.Initialize();

        // The dashboard page loads from a relative path, and every message it posts goes to
        // OnDashboardMessageReceived.
        _dashboardWindow = new PhotinoWindow(null)
            .SetTitle("Galvarel ⚡ Memory Governor & PWA Workspace")
            .SetUseOsDefaultSize(false)
            .SetSize(980, 760)
            .Center()
            .SetResizable(true)
            .RegisterWebMessageReceivedHandler(OnDashboardMessageReceived)
            .Load("wwwroot/index.html");

        // Start telemetry timer to push metrics every 1.5s
        _telemetryTimer = new Timer(_ =>
        {
            // First tick comes after 1000 ms, then every 1500 ms; the governor gets the ids of
            // tracked workers before a fresh snapshot is pushed.
            Governor.CheckInactivity(ActiveProcesses.Keys);
            PushTelemetryToDashboard();
        }, null, 1000, 1500);

        _dashboardWindow.WindowClosing += (sender, e) =>
        {
            // Stops further timer ticks, then kills each child with its process tree. ToList takes
            // a snapshot because Exited handlers may remove entries during the loop.
            _telemetryTimer?.Dispose();
            // Terminate active browser child processes
            foreach (var proc in ActiveProcesses.Values.ToList())
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            }
            return false;
        };

        _dashboardWindow.WaitForClose();
    }

    private static void OnDashboardMessageReceived(object? sender, string message)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            // A missing action property throws and lands in the catch below; an unknown action
            // name matches no case and does nothing.
            var action = root.GetProperty("action").GetString() ?? string.Empty;

            switch (action)
            {
                // Both re-read the service list before sending the full init payload, so a newly
                // loaded page sees current services.
                case "dashboard_ready":
                case "scan_pwas":
                    Workspace.RefreshAvailableServices();
                    SendInitPayload();
                    break;

                case "toggle_auto_suspend":
                    // Flips the flag; the page learns the new state from the init payload.
                    Governor.AutoSuspendEnabled = !Governor.AutoSuspendEnabled;
                    SendInitPayload();
                    break;

                case "update_settings":
                    var settings = Workspace.Settings.GetSettings();
                    // When inactivitySleepSeconds is absent or not an integer, the old value
                    // stays, yet settings are still saved and the threshold reapplied; for
                    // example, 300 becomes a five-minute threshold.
                    if (root.TryGetProperty("inactivitySleepSeconds", out var sleepEl) && sleepEl.TryGetInt32(out var sleepSeconds))
                    {
                        settings.InactivitySleepSeconds = sleepSeconds;
                    }
                    Workspace.Settings.UpdateSettings(settings);
                    Governor.InactivityThreshold = TimeSpan.FromSeconds(settings.InactivitySleepSeconds);
                    SendInitPayload();
                    break;

                case "activate_license":
                    if (root.TryGetProperty("licenseKey", out var lkEl))
                    {
                        var licenseKey = lkEl.GetString() ?? string.Empty;
                        // A missing email is passed as an empty string; without licenseKey nothing
                        // happens and no payload is sent.
                        var email = root.TryGetProperty("email", out var emEl) ? emEl.GetString() ?? string.Empty : string.Empty;
                        License.ActivateLicenseKey(licenseKey, email);
                        SendInitPayload();
                    }
                    break;

                case "add_custom_service":
                    if (root.TryGetProperty("name", out var nEl) && root.TryGetProperty("url", out var uEl))
                    {
                        var cName = nEl.GetString() ?? string.Empty;
                        var cUrl = uEl.GetString() ?? string.Empty;
                        var cIcon = root.TryGetProperty("iconEmoji", out var iEl) ? iEl.GetString() ?? "🌐" : "🌐";
                        // This return leaves the whole handler, so blank input sends no init
                        // payload.
                        if (string.IsNullOrWhiteSpace(cName) || string.IsNullOrWhiteSpace(cUrl)) return;
                        if (!cUrl.StartsWith("http://") && !cUrl.StartsWith("https://")) cUrl = "https://" + cUrl;
                        Workspace.AddCustomService(cName, cUrl, cIcon);
                        SendInitPayload();
                    }
                    break;

                case "remove_custom_service":
                    if (root.TryGetProperty("serviceId", out var rsEl))
                    {
                        var sId = rsEl.GetString() ?? string.Empty;
                        Workspace.RemoveCustomService(sId);
                        SendInitPayload();
                    }
                    break;

                case "launch_service":
                    if (root.TryGetProperty("serviceId", out var lsEl))
                    {
                        LaunchServiceProcess(lsEl.GetString() ?? string.Empty);
                    }
                    break;

                case "close_service":
                    if (root.TryGetProperty("serviceId", out var csEl))
                    {
                        CloseServiceProcess(csEl.GetString() ?? string.Empty);
                    }
                    break;

                case "focus_service":
                    if (root.TryGetProperty("serviceId", out var fsEl))
                    {
                        var fsId = fsEl.GetString() ?? string.Empty;
                        // Activity is recorded even when the service has no live process; only a
                        // live one is brought forward by its process id.
                        Governor.RecordActivity(fsId);
                        // Bring process window to foreground using native bridge
                        if (ActiveProcesses.TryGetValue(fsId, out var proc) && !proc.HasExited)
                        {
                            NativeBridge.BringProcessToForeground(proc.Id);
                        }
                    }
                    break;

                case "toggle_shortcut":
                case "create_shortcut":
                    if (root.TryGetProperty("serviceId", out var scEl))
                    {
                        var scId = scEl.GetString() ?? string.Empty;
                        var svc = Workspace.GetAvailableServices().FirstOrDefault(s => s.Id == scId);
                        if (svc != null)
                        {
                            // The refresh and init payload below are sent even when the id matched
                            // no service.
                            ShortcutGenerator.ToggleAppShortcut(svc);
                        }
                        Workspace.RefreshAvailableServices();
                        SendInitPayload();
                    }
                    break;

                case "compact_memory":
                    // Sends a telemetry message rather than a full init payload.
                    Workspace.TriggerMemoryCompaction();
                    PushTelemetryToDashboard();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception inside a case is logged here, and the rest of that case is skipped.
            Console.WriteLine($"[IPC Error] {ex.Message}");
        }
    }

    private static void LaunchServiceProcess(string serviceId)
    {
        // A live worker is reused: its activity is refreshed and its window raised instead of
        // starting a second copy. An exited process still in the map falls through to a relaunch.
        if (ActiveProcesses.TryGetValue(serviceId, out var existing) && !existing.HasExited)
        {
            Console.WriteLine($"Service {serviceId} is already running (PID: {existing.Id}).");
            Governor.RecordActivity(serviceId);
            NativeBridge.BringProcessToForeground(existing.Id);
            return;
        }

        // Enforce tier workspace limits
        if (!License.IsProActive() && ActiveProcesses.Count >= License.GetMaxAllowedWorkspaces())
        {
            // Without an active pro license, reaching the license's workspace limit sends
            // pro_required to the page, and nothing starts.
            if (_dashboardWindow != null)
            {
                var payload = new { action = "pro_required" };
                _dashboardWindow.SendWebMessage(JsonSerializer.Serialize(payload, JsonOpts));
            }
            return;
        }

        var service = Workspace.GetAvailableServices().FirstOrDefault(s => s.Id == serviceId);
        if (service == null) return;

        Console.WriteLine($"[Launch Worker] Spawning process for {service.Name}...");

        // Spawn independent process
        var exePath = Environment.ProcessPath;
        // Under the dotnet host, ProcessPath names the host, so the worker is started as dotnet
        // with the quoted assembly path. Otherwise the current executable is started directly with
        // the same --service argument.
        ProcessStartInfo psi;

        // If running under dotnet host during development
        if (exePath != null && Path.GetFileName(exePath).Contains("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assemblyPath = typeof(Program).Assembly.Location;
            psi = new ProcessStartInfo("dotnet", $"\"{assemblyPath}\" --service={serviceId}")
            {
                UseShellExecute = false,
                CreateNoWindow = false
            };
        }
        else
        {
            psi = new ProcessStartInfo(exePath ?? "dotnet", $"--service={serviceId}")
            {
                UseShellExecute = false,
                CreateNoWindow = false
            };
        }

        // Process.Start may return null; then nothing is tracked or registered.
        var proc = Process.Start(psi);
        if (proc != null)
        {
            // EnableRaisingEvents is needed for Exited to fire. The handler removes the entry,
            // unregisters the service and refreshes telemetry.
            proc.EnableRaisingEvents = true;
            proc.Exited += (sender, e) =>
            {
                Console.WriteLine($"[Worker Exited] {service.Name} exited.");
                ActiveProcesses.TryRemove(serviceId, out _);
                Workspace.UnregisterRunning(serviceId);
                PushTelemetryToDashboard();
            };

            // The indexer overwrites any entry left by an earlier exited process of the same
            // service.
            ActiveProcesses[serviceId] = proc;
            Workspace.RegisterRunning(service);
            Governor.RecordActivity(serviceId);
            PushTelemetryToDashboard();
        }
    }

    private static void CloseServiceProcess(string serviceId)
    {
        // Unknown ids do nothing. The entry is removed and the service unregistered even if
        // killing fails; a later Exited call then finds the key gone, and TryRemove just returns
        // false.
        if (ActiveProcesses.TryGetValue(serviceId, out var proc))
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error terminating process: {ex.Message}");
            }

            ActiveProcesses.TryRemove(serviceId, out _);
            Workspace.UnregisterRunning(serviceId);
            PushTelemetryToDashboard();
        }
    }

    private static void SendInitPayload()
    {
        // Before the dashboard window exists there is no target, so the call does nothing.
        if (_dashboardWindow == null) return;

        var telemetry = Workspace.GetTelemetry(ActiveProcesses.Values);

        // The init payload carries the full state: the service list plus telemetry, license,
        // settings and auto-suspend state. Telemetry messages carry the same minus services.
        var payload = new
        {
            action = "init",
            services = Workspace.GetAvailableServices(),
            telemetry = telemetry,
            license = License.GetLicenseStatusPayload(),
            settings = Workspace.Settings.GetSettings(),
            autoSuspend = new
            {
                enabled = Governor.AutoSuspendEnabled,
                suspendedServiceIds = Governor.GetSuspendedServiceIds()
            }
        };

        var json = JsonSerializer.Serialize(payload, JsonOpts);
        _dashboardWindow.SendWebMessage(json);
    }

    private static void PushTelemetryToDashboard()
    {
        if (_dashboardWindow == null) return;

        // Runs from the timer, process exit and dashboard actions. Send errors are swallowed
        // below, and the menu bar still gets the saved-RAM figure first.
        var telemetry = Workspace.GetTelemetry(ActiveProcesses.Values);
        
        // Update native macOS menu bar status
        MenuBarManager.UpdateSavedRam(telemetry.RamSavedMb);

        var payload = new
        {
            action = "telemetry",
            telemetry = telemetry,
            license = License.GetLicenseStatusPayload(),
            settings = Workspace.Settings.GetSettings(),
            autoSuspend = new
            {
                enabled = Governor.AutoSuspendEnabled,
                suspendedServiceIds = Governor.GetSuspendedServiceIds()
            }
        };

        var json = JsonSerializer.Serialize(payload, JsonOpts);
        try
        {
            _dashboardWindow.SendWebMessage(json);
        }
        catch { }
    }
}
