using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Galvarel.Core.Models;

namespace Galvarel.Core.Services
{
    /// <summary>
    /// All MB figures are rounded to one decimal place.
    /// </summary>
    public record TelemetrySnapshot
    {
        public required int ActiveServicesCount { get; init; }
        public required double EstimatedElectronRamMb { get; init; }
        public required double ActualGalvarelRamMb { get; init; }
        public required double RamSavedMb { get; init; }
        public required double SavingsPercentage { get; init; }
        public required double ManagedHeapMb { get; init; }
        public required List<string> ActiveServiceIds { get; init; }
        public required DateTime Timestamp { get; init; }
    }

    public class MemoryTelemetry
    {
        /// <summary>
        /// Process caches its readings, so Refresh is called before each read.
        /// </summary>
        private readonly Process _currentProcess = Process.GetCurrentProcess();

        public TelemetrySnapshot CalculateSnapshot(
            IReadOnlyCollection<ServiceDefinition> activeServices,
            IEnumerable<Process>? childProcesses = null
        )
        {
            _currentProcess.Refresh();
            double actualRamBytes = _currentProcess.WorkingSet64;
            var accountedPids = new HashSet<int> { _currentProcess.Id };

            // Accumulate child browser processes if active (defensive fallback in case they were discovered).
            if (childProcesses != null)
            {
                foreach (var proc in childProcesses)
                {
                    try
                    {
                        // Workers that exit or refuse access mid-read are skipped.
                        if (!proc.HasExited)
                        {
                            proc.Refresh();
                            actualRamBytes += proc.WorkingSet64;
                            accountedPids.Add(proc.Id);
                        }
                    }
                    catch
                    {
                        // Ignore dead/inaccessible processes
                    }
                }
            }

            // Only add web engine memory when services are active; on macOS the helpers are
            // filtered by spawn time so other apps' browser processes are left out.
            if (activeServices.Count > 0)
            {
                // With no services, only this process and any child workers are counted.
                actualRamBytes += QueryScopedWebEngineMemory();
            }

            double actualRamMb = actualRamBytes / (1024.0 * 1024.0);
            var managedHeapMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0);

            double baselineMb =
                activeServices.Count == 0 ? 0 : activeServices.Sum(s => s.BaselineElectronRamMb);
            // Example: baselines 900 and 1200 give 2100 MB; at 700 MB actual, 1400 MB are saved,
            // 66.7 %. Actual above baseline clamps saved to 0. With no services, baseline and
            // percentage are both 0.
            double savedMb = Math.Max(0, baselineMb - actualRamMb);
            double percent = baselineMb > 0 ? (savedMb / baselineMb) * 100.0 : 0;

            return new TelemetrySnapshot
            {
                ActiveServicesCount = activeServices.Count,
                EstimatedElectronRamMb = Math.Round(baselineMb, 1),
                ActualGalvarelRamMb = Math.Round(actualRamMb, 1),
                RamSavedMb = Math.Round(savedMb, 1),
                SavingsPercentage = Math.Round(percent, 1),
                ManagedHeapMb = Math.Round(managedHeapMb, 1),
                ActiveServiceIds = activeServices.Select(s => s.Id).ToList(),
                Timestamp = DateTime.UtcNow,
            };
        }

        private double QueryScopedWebEngineMemory()
        {
            double totalBytes = 0;
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // To prevent capturing WebKit processes from other apps (e.g., Safari/other browsers),
                    // we only track WebKit helpers spawned after Galvarel started.
                    DateTime startupLimit = DateTime.MinValue;
                    try
                    {
                        // Add a 2-minute buffer before startup to capture helper launch time reliably
                        startupLimit = _currentProcess.StartTime.AddMinutes(-2);
                    }
                    catch { /* Without a start time, no spawn-time filter is applied */ }

                    // 1. Track WebContent helper processes
                    var webKitContent = Process.GetProcessesByName("com.apple.WebKit.WebContent");
                    foreach (var proc in webKitContent)
                    {
                        try
                        {
                            // 5 * 1024 * 1024 bytes is 5 MiB.
                            if (proc.WorkingSet64 > 5 * 1024 * 1024) // Exclude tiny transient instances
                            {
                                if (startupLimit == DateTime.MinValue || proc.StartTime >= startupLimit)
                                {
                                    totalBytes += proc.WorkingSet64;
                                }
                            }
                        }
                        catch { }
                    }

                    // 2. Track WebKit GPU Compositing helper processes
                    var webKitGpu = Process.GetProcessesByName("com.apple.WebKit.GPU");
                    foreach (var proc in webKitGpu)
                    {
                        try
                        {
                            if (proc.WorkingSet64 > 5 * 1024 * 1024)
                            {
                                if (startupLimit == DateTime.MinValue || proc.StartTime >= startupLimit)
                                {
                                    totalBytes += proc.WorkingSet64;
                                }
                            }
                        }
                        catch { }
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows, all WebView2 processes are counted
                    var wv2Procs = Process.GetProcessesByName("msedgewebview2");
                    // Every msedgewebview2 process on the machine is included, with no start-time
                    // filter.
                    foreach (var proc in wv2Procs)
                    {
                        try
                        {
                            totalBytes += proc.WorkingSet64;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return totalBytes;
        }


        /// <summary>
        /// Aggressive mode requires blocking and compacting to be true, or GC.Collect throws. The
        /// second pass frees objects released by finalizers run after the first.
        /// </summary>
        public void CompactMemory()
        {
            // Perform an aggressive two-pass garbage collection to release structural allocations
            // and relinquish unused heap pages back to the OS.
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        }
    }
}
