// Stand-in for the Android host (see README): bundles, the build/version info, the power manager
// and the main thread's message loop, which is also MAUI's main-thread dispatcher.
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Dispatching;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> _values = new();
        public ICollection<string> KeySet() => _values.Keys;
        public string GetString(string key) => _values.GetValueOrDefault(key) as string;
        public void PutString(string key, string value) => _values[key] = value;
    }

    public enum BuildVersionCodes { R = 30, UpsideDownCake = 34 }

    public static class Build
    {
        public static string Manufacturer { get; set; } = "MireVel";
        public static string Model { get; set; } = "Android host stand-in";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
            public static string Release { get; set; } = "14";
        }
    }

    [Flags]
    public enum WakeLockFlags { ScreenDim = 6, AcquireCausesWakeup = 0x10000000 }

    public class PowerManager
    {
        /// <summary>
        /// The flags and tag are ignored here, and the wake lock only counts its acquires and
        /// releases.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new();

        public class WakeLock
        {
            public int Held { get; private set; }
            public void Acquire() => Held++;
            public void Release() => Held--;
        }
    }

    /// <summary>
    /// The main thread's message loop. Whoever runs <see cref="Loop"/> is the main thread until
    /// <see cref="Quit"/>. An exception that escapes a message is offered to
    /// AndroidEnvironment.UnhandledExceptionRaiser; unhandled, it ends the loop and Loop rethrows it
    /// (the app dies).
    /// </summary>
    public sealed class Looper : IDispatcher, IDispatcherProvider
    {
        public static Looper MainLooper { get; } = new();

        readonly Queue<Action> _queue = new();
        Thread _thread;
        bool _quit;

        public void Loop()
        {
            lock (_queue) { _thread = Thread.CurrentThread; _quit = false; }
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            while (true)
            {
                Action action;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_quit) Monitor.Wait(_queue);
                    if (_quit) { _thread = null; return; }
                    action = _queue.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e) when (!Android.Runtime.AndroidEnvironment.Raise(e))
                {
                    lock (_queue) _thread = null;
                    ExceptionDispatchInfo.Throw(e);
                }
            }
        }

        public void Quit()
        {
            lock (_queue) { _quit = true; Monitor.PulseAll(_queue); }
        }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            lock (_queue) { _queue.Enqueue(action); Monitor.PulseAll(_queue); }
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        /// <summary>
        /// Timers are not supported here and this throws, whereas MAUI's Android dispatcher returns
        /// a timer.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper _looper;
            public LooperContext(Looper looper) => _looper = looper;
            public override void Post(SendOrPostCallback d, object state) => _looper.Dispatch(() => d(state));
        }
    }
}
