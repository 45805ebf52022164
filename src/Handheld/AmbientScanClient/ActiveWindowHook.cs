/*
 * Tracks which window is in the foreground and decides whether the scanner should serve it, based
 * on the owning process name. A WinEventHook limited to foreground-change events is created with
 * the caller's synchronization context. Each switch records the new window and recomputes IsActive
 * against the patterns, and each of these assignments raises its change event. Dispose releases
 * the hook.
 */
using System;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Esatto.Win32.Windows;
using Almelix.HidBarcodeScanner;

namespace Almelix.Handheld.AmbientScanClient
{
    class ActiveWindowHook : IDisposable
    {
        /// <summary>
        /// True makes the filters a whitelist; false makes them a blacklist.
        /// </summary>
        private readonly bool Whitelist;
        /// <summary>
        /// Built once, compiled and case-insensitive, then matched against process names only.
        /// </summary>
        private readonly Regex[] Filters;
        private readonly WinEventHook Hook;
        bool _IsActive;
        Win32Window _LastWindow;

        public event EventHandler IsActiveChanged;
        public bool IsActive
        {
            get => _IsActive;
            private set
            {
                // The event fires on every assignment, even when the value is unchanged.
                _IsActive = value;
                IsActiveChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler LastWindowChanged;
        public Win32Window LastWindow
        {
            get => _LastWindow;
            private set
            {
                _LastWindow = value;
                LastWindowChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ActiveWindowHook(
            bool whitelist,
            string[] filters,
            SynchronizationContext ctx)
        {
            this.Whitelist = whitelist;
            this.Filters = filters
                .Select(s => new Regex(s, RegexOptions.Compiled | RegexOptions.IgnoreCase))
                .ToArray();

            this.Hook = new WinEventHook(null, null, WinEvent.ForegroundWindowChanged, WinEvent.ForegroundWindowChanged, default(HookOptions), ctx);
            this.Hook.Subscribe(this.Hook_EventReceived);
        }

        private void Hook_EventReceived(WinEventEventArgs args)
        {
            // The hook only registers for this event, so this check just guards the handler.
            if (args.Event != WinEvent.ForegroundWindowChanged) return;
            LastWindow = args.Window;
            IsActive = IsWindowOfInterest(args.Window);
        }

        private bool IsWindowOfInterest(Win32Window window)
        {
            try
            {
                var name = window.GetProcess().ProcessName;
                // With Whitelist true this is false ^ match, so only matching processes are
                // active. With Whitelist false it is true ^ match, so matching processes are
                // excluded. For example, a name matching a pattern yields true in whitelist mode
                // and false otherwise.
                return !Whitelist ^ Filters.Any(f => f.IsMatch(name));
            }
            catch
            {
                // for any reason, assume it's not of interest
                return false;
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            Hook.Dispose();
        }

        #endregion
    }
}
