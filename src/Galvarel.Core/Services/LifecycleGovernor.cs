using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Galvarel.Core.Services
{
    /// <summary>
    /// Identifies services that have not been accessed for a specified threshold
    /// and signals that they should be suspended (hibernation).
    /// </summary>
    public class LifecycleGovernor
    {
        /// <summary>
        /// All three are keyed by service id. Only the members marked Synchronized lock the
        /// instance.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastActivityMap = new();
        private readonly HashSet<string> _audioPlayingServices = new();
        private readonly HashSet<string> _suspendedServices = new();
        private TimeSpan _inactivityThreshold;

        public event Action<string>? OnServiceShouldSuspend;
        public event Action<string>? OnServiceShouldResume;

        public bool AutoSuspendEnabled { get; set; } = true;

        /// <summary>
        /// Read on every CheckInactivity, so a new value applies from the next tick.
        /// </summary>
        public TimeSpan InactivityThreshold { get => _inactivityThreshold; set => _inactivityThreshold = value; }

        public LifecycleGovernor(TimeSpan? inactivityThreshold = null)
        {
            // Null means 90 seconds.
            _inactivityThreshold = inactivityThreshold ?? TimeSpan.FromSeconds(90);
        }

        /// <summary>
        /// Registers user interaction / tab selection, immediately updating activity clock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RecordActivity(string serviceId)
        {
            // Resume is raised only when the service was actually suspended. Handlers run while
            // the instance lock is held.
            _lastActivityMap[serviceId] = DateTime.UtcNow;
            if (_suspendedServices.Remove(serviceId))
            {
                OnServiceShouldResume?.Invoke(serviceId);
            }
        }

        /// <summary>
        /// Sets the lifecycle state from the frontend (focus/blur events or manual hibernation).
        /// </summary>
        public void SetSuspended(string serviceId, bool suspended)
        {
            // A suspend request is ignored while audio is marked as playing. A resume request
            // always raises the event, suspended or not.
            if (suspended)
            {
                if (!_audioPlayingServices.Contains(serviceId))
                {
                    _suspendedServices.Add(serviceId);
                    OnServiceShouldSuspend?.Invoke(serviceId);
                }
            }
            else
            {
                _suspendedServices.Remove(serviceId);
                OnServiceShouldResume?.Invoke(serviceId);
            }
        }

        public bool IsSuspended(string serviceId)
        {
            return _suspendedServices.Contains(serviceId);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IReadOnlyCollection<string> GetSuspendedServiceIds()
        {
            // A copy, so callers can enumerate it while the set changes.
            return _suspendedServices.ToList();
        }

        /// <summary>
        /// Registers whether an active service has audio or video playing in the background.
        /// </summary>
        public void SetAudioPlaying(string serviceId, bool isPlaying)
        {
            if (isPlaying)
            {
                _audioPlayingServices.Add(serviceId);
                // If it was previously suspended, wake it up at once to ensure uninterrupted playback!
                _suspendedServices.Remove(serviceId);
                // Raised even if the service was not suspended.
                OnServiceShouldResume?.Invoke(serviceId);
            }
            else
            {
                _audioPlayingServices.Remove(serviceId);
            }
        }

        public bool IsAudioPlaying(string serviceId)
        {
            return _audioPlayingServices.Contains(serviceId);
        }

        /// <summary>
        /// Evaluates active services to find idle instances past their threshold and suspends them.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckInactivity(IEnumerable<string> runningServiceIds)
        {
            if (!AutoSuspendEnabled)
                return;

            var now = DateTime.UtcNow;
            // A service never passed to RecordActivity is never auto-suspended. The comparison is
            // strict: with 90 s, an idle time of exactly 90 s does not suspend. Add returning
            // false keeps the event to one per suspension.
            foreach (var serviceId in runningServiceIds)
            {
                // Never hibernate services that are actively playing background audio streams
                if (_audioPlayingServices.Contains(serviceId))
                    continue;

                if (_lastActivityMap.TryGetValue(serviceId, out var last))
                {
                    if (now - last > _inactivityThreshold)
                    {
                        if (_suspendedServices.Add(serviceId))
                        {
                            OnServiceShouldSuspend?.Invoke(serviceId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a script to inject into service webviews.
        /// It monitors window focus, enters a sleep state after the window stays blurred
        /// unless media is playing, triggers GC where available, and wakes up on focus.
        /// </summary>
        public static string GetGovernorInjectedScript()
        {
            // The window flag makes repeated injection install the listeners once. The 90 s blur
            // delay is fixed and does not follow InactivityThreshold. window.gc only exists where
            // the engine exposes it.
            return @"
        (function() {
            if (window.__galvarelGovernorInjected) return;
            window.__galvarelGovernorInjected = true;

            let isBlurred = !document.hasFocus();
            let idleTimer = null;
            let isSuspended = false;

            function checkAudio() {
                try {
                    const media = document.querySelectorAll('audio, video');
                    for (let el of media) {
                        if (!el.paused && !el.ended && el.currentTime > 0) return true;
                    }
                } catch(e) {}
                return false;
            }

            function enterSleepMode() {
                if (checkAudio()) return;
                isSuspended = true;
                // Dispatch memory pressure event to webview
                if (window.gc) { try { window.gc(); } catch(e) {} }
            }

            function wakeUp() {
                if (isSuspended) {
                    isSuspended = false;
                }
            }

            window.addEventListener('focus', () => {
                isBlurred = false;
                clearTimeout(idleTimer);
                wakeUp();
            });

            window.addEventListener('blur', () => {
                isBlurred = true;
                clearTimeout(idleTimer);
                idleTimer = setTimeout(() => {
                    if (isBlurred) enterSleepMode();
                }, 90000);
            });
        })();
        ";
        }
    }
}
