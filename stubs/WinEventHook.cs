// Stand-in for Esatto.Win32.Windows, Windows' foreground-window event hook, which these machines lack:
// WinEventHook.Raise reports that a window came to the front.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Threading;

namespace Esatto.Win32.Windows
{
    public enum WinEvent
    {
        ForegroundWindowChanged = 3
    }

    public enum HookOptions
    {
        None
    }

    public class Win32Window
    {
        private readonly Process Process;

        public Win32Window(Process process)
        {
            this.Process = process;
        }

        public Process GetProcess() => this.Process;
    }

    public class WinEventEventArgs : EventArgs
    {
        public WinEventEventArgs(WinEvent winEvent, Win32Window window)
        {
            this.Event = winEvent;
            this.Window = window;
        }

        public WinEvent Event { get; }

        public Win32Window Window { get; }
    }

    public class WinEventHook : IObservable<WinEventEventArgs>, IDisposable
    {
        private static readonly List<WinEventHook> Live = new List<WinEventHook>();
        private readonly Subject<WinEventEventArgs> Observers = new Subject<WinEventEventArgs>();
        private readonly WinEvent Min;
        private readonly WinEvent Max;
        private readonly SynchronizationContext Context;

        public WinEventHook(int? processId, int? threadId, WinEvent min, WinEvent max, HookOptions options, SynchronizationContext ctx)
        {
            this.Min = min;
            this.Max = max;
            this.Context = ctx;
            lock (Live)
            {
                Live.Add(this);
            }
        }

        public static void Raise(WinEvent winEvent, Win32Window window)
        {
            var args = new WinEventEventArgs(winEvent, window);
            lock (Live)
            {
                foreach (var hook in Live)
                {
                    if (hook.Min <= winEvent && winEvent <= hook.Max)
                    {
                        hook.Context.Post(_ => hook.Observers.OnNext(args), null);
                    }
                }
            }
        }

        public IDisposable Subscribe(IObserver<WinEventEventArgs> observer) => this.Observers.Subscribe(observer);

        public void Dispose()
        {
            lock (Live)
            {
                Live.Remove(this);
            }
            // a completed subject passes nothing more, not even what was posted before
            this.Observers.OnCompleted();
        }
    }
}
