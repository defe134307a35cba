/*
 * Brings another process's window to the front by process id. On macOS it runs osascript against
 * System Events, on Windows it restores and foregrounds the main window through user32, and
 * elsewhere it does nothing. Errors are logged on macOS and discarded on Windows.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Galvarel.Core.Services
{
    public class NativeBridge
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static void BringProcessToForeground(int pid)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                try
                {
                    // Use AppleScript to send background process windows straight to front
                    var script =
                        $"tell application \"System Events\" to set frontmost of (first process whose unix id is {pid}) to true";
                    // The script process is started without waiting, so a failure inside
                    // osascript, such as an unknown pid, is not seen here.
                    Process.Start(
                        new ProcessStartInfo("osascript", $"-e \"{script}\"")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                        }
                    );
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Focus Error] {ex.Message}");
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    var p = Process.GetProcessById(pid);
                    // A zero handle means the process has no main window, and then nothing is
                    // done.
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        // Restoring first brings a minimized window back before the foreground
                        // request.
                        ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                        SetForegroundWindow(p.MainWindowHandle);
                    }
                }
                catch { }
            }
        }
    }
}
