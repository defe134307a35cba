/*
 * Keeps a trial-or-lifetime licence state in memory and persists it as indented JSON, either at a
 * caller-supplied path or in license.json under a .galvarel folder in the user profile. The
 * constructor loads that state once. The trial is measured from the stored first-launch date
 * against an injectable clock, so tests can control time. Pro status, the workspace cap and the
 * status payload all derive from whether a lifetime flag is set or trial days remain. Activation,
 * deactivation and trial reset change the in-memory state first and then write the file; a failed
 * write leaves only memory changed.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Galvarel.Core.Services
{
    public record LicenseState
    {
        /// <summary>
        /// When stored JSON lacks this field, the initializer's current time stands after
        /// deserialization, so the trial counts from that load.
        /// </summary>
        public DateTime FirstLaunchDate { get; set; } = DateTime.UtcNow;
        public string? LicenseKey { get; set; }
        public string? LicensedEmail { get; set; }
        public bool IsLifetimePro { get; set; } = false;
    }

    public class LicenseService
    {
        public const int TrialDurationDays = 14;
        public const int FreeTierWorkspaceLimit = 2;

        private readonly string _licenseFile;
        /// <summary>
        /// Every "now" reading goes through this clock, so stored dates must be in the same time
        /// kind it returns.
        /// </summary>
        private readonly Func<DateTime> _timeProvider;
        private LicenseState _state = new();

        public string? ActiveLicenseKey => _state.LicenseKey;
        public string? LicensedEmail => _state.LicensedEmail;
        public bool IsLifetimePro => _state.IsLifetimePro;

        public LicenseService(string? customFilePath = null, Func<DateTime>? timeProvider = null)
        {
            _timeProvider = timeProvider ?? (() => DateTime.UtcNow);

            if (!string.IsNullOrWhiteSpace(customFilePath))
            {
                _licenseFile = customFilePath;
                // For a bare name such as "license.json" this is empty, so no directory is created
                // and the file resolves against the current directory.
                var parentDir = Path.GetDirectoryName(_licenseFile);
                if (!string.IsNullOrEmpty(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
            }
            else
            {
                var appDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".galvarel"
                );
                Directory.CreateDirectory(appDir);
                _licenseFile = Path.Combine(appDir, "license.json");
            }

            // Running the load here means a first launch writes the file before the constructor
            // returns.
            LoadLicenseState();
        }

        private void LoadLicenseState()
        {
            try
            {
                if (File.Exists(_licenseFile))
                {
                    var json = File.ReadAllText(_licenseFile);
                    // A JSON null literal yields null here; the fallback state takes
                    // DateTime.UtcNow from its initializer, not the injected clock.
                    _state = JsonSerializer.Deserialize<LicenseState>(json) ?? new LicenseState();
                }
                else
                {
                    // First ever launch
                    _state = new LicenseState
                    {
                        FirstLaunchDate = _timeProvider(),
                    };
                    // Persisting immediately fixes the trial start across restarts.
                    SaveLicenseState();
                }
            }
            catch
            {
                // Fallback: start trial safely
                _state = new LicenseState
                {
                    FirstLaunchDate = _timeProvider(),
                };
            }
        }

        private void SaveLicenseState()
        {
            try
            {
                var json = JsonSerializer.Serialize(
                    _state,
                    new JsonSerializerOptions { WriteIndented = true }
                );
                // Overwrites the whole file; any exception is caught below.
                File.WriteAllText(_licenseFile, json);
            }
            catch
            {
                // Ignore errors
            }
        }

        public int GetTrialDaysRemaining()
        {
            // Lifetime returns before the clock is read, so trial arithmetic never applies to it.
            if (_state.IsLifetimePro)
            {
                return 999; // Represent Lifetime
            }

            var daysElapsed = (_timeProvider() - _state.FirstLaunchDate).TotalDays;
            // Elapsed days are truncated: 3.9 days gives 14 - 3 = 11, 13.99 gives 1, and 14.0
            // gives 0. A first-launch date 2.5 days ahead gives (int)-2.5 = -2, so 16 days remain.
            var remaining = TrialDurationDays - (int)daysElapsed;
            // Clamps after expiry, e.g. 20 elapsed days gives -6, returned as 0.
            return Math.Max(0, remaining);
        }

        public bool IsTrialActive()
        {
            return GetTrialDaysRemaining() > 0;
        }

        public bool IsProActive()
        {
            return _state.IsLifetimePro || IsTrialActive();
        }

        public int GetMaxAllowedWorkspaces()
        {
            // Once the trial has run out and no lifetime licence is set, the cap drops from 100 to
            // 2.
            return IsProActive() ? 100 : FreeTierWorkspaceLimit;
        }

        public bool ActivateLicenseKey(string key, string? email = null)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var cleanKey = key.Trim();

            // Ignore separators when checking the key length
            var cleaned = cleanKey.Replace("-", "").Replace(" ", "").Replace("_", "");
            // Length counts characters other than dashes, spaces and underscores: "AB-CD EF_GH"
            // leaves 8 and is rejected.
            if (cleaned.Length < 10)
            {
                return false;
            }

            // Prefixes are matched case-insensitively on the trimmed key with separators intact.
            // Example: "pi_1234567890" passes on its prefix with 12 cleaned characters, while
            // "ABCDEFGHIJKL" (12, no prefix) returns false.
            if (
                cleanKey.StartsWith("GALVAREL-PRO-", StringComparison.OrdinalIgnoreCase)
                || cleanKey.StartsWith("cs_live_", StringComparison.OrdinalIgnoreCase)
                || cleanKey.StartsWith("cs_test_", StringComparison.OrdinalIgnoreCase)
                || cleanKey.StartsWith("pi_", StringComparison.OrdinalIgnoreCase)
                || cleaned.Length >= 14
            )
            {
                // Stored trimmed and upper-cased, separators kept.
                _state.LicenseKey = cleanKey.ToUpperInvariant();
                _state.LicensedEmail = email?.Trim();
                _state.IsLifetimePro = true;
                SaveLicenseState();
                return true;
            }

            return false;
        }

        public void DeactivateLicense()
        {
            _state.LicenseKey = null;
            _state.LicensedEmail = null;
            _state.IsLifetimePro = false;
            // FirstLaunchDate is untouched, so status falls back to whatever trial time remains.
            SaveLicenseState();
        }

        /// <summary>
        /// Resets the trial clock (strictly for debug/testing purposes).
        /// </summary>
        public void ResetTrialForTesting(DateTime simulatedStartDate)
        {
            // A later date lengthens the remaining trial; an earlier one shortens or ends it.
            _state.FirstLaunchDate = simulatedStartDate;
            SaveLicenseState();
        }

        public object GetLicenseStatusPayload()
        {
            // Each member calls its getter separately, so the clock is read several times for one
            // payload.
            return new
            {
                isPro = IsProActive(),
                isLifetime = _state.IsLifetimePro,
                isTrial = IsTrialActive(),
                trialDaysRemaining = GetTrialDaysRemaining(),
                licenseKey = _state.LicenseKey,
                maxAllowedWorkspaces = GetMaxAllowedWorkspaces(),
            };
        }
    }
}
