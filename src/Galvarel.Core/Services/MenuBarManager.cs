/*
 * Shows a macOS menu-bar item through a native library, and every public call returns at once on
 * other platforms. Initialize creates the item with a default title. UpdateTitle initializes on
 * demand and then sets the text, and UpdateSavedRam formats a megabyte figure into such a title.
 * Native failures are caught: Initialize logs them and the other methods drop them silently.
 */
using System;
using System.Runtime.InteropServices;

namespace Galvarel.Core.Services
{
    public class MenuBarManager
    {
        /// <summary>
        /// Static and set only after a successful native init, so a failed init is retried on each
        /// UpdateTitle.
        /// </summary>
        private static bool _initialized;

        [DllImport("librammax_tray.dylib")]
        private static extern void galvarel_tray_init(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string initialTitle
        );

        [DllImport("librammax_tray.dylib")]
        private static extern void galvarel_tray_update(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string title
        );

        /// <summary>
        /// The native side receives the flag as 1 or 0.
        /// </summary>
        [DllImport("librammax_tray.dylib")]
        private static extern void galvarel_set_oauth_browser_mode(int enabled);

        public static void Initialize()
        {
            if (_initialized || !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;
            try
            {
                galvarel_tray_init("⚡ Galvarel");
                _initialized = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MenuBar] Init status: {ex.Message}");
            }
        }

        public static void SetOAuthBrowserMode(bool enabled)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;
            try
            {
                galvarel_set_oauth_browser_mode(enabled ? 1 : 0);
            }
            catch { }
        }

        public static void UpdateTitle(string title)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;
            try
            {
                // Even if this retry fails, the update call below still runs and any exception it
                // throws is swallowed.
                if (!_initialized)
                    Initialize();
                galvarel_tray_update(title);
            }
            catch { }
        }

        public static void UpdateSavedRam(double ramSavedMb)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return;
            // The cutoff is 1000 but the divisor 1024: 1536 gives "1.5 GB", 1000 gives "1.0 GB"
            // (0.977 rounded), 512.4 gives "512 MB", and zero or negative shows the default title.
            string title = ramSavedMb switch
            {
                >= 1000 => $"⚡ {ramSavedMb / 1024.0:F1} GB Saved",
                > 0 => $"⚡ {ramSavedMb:0} MB Saved",
                _ => "⚡ Galvarel",
            };
            UpdateTitle(title);
        }
    }
}
