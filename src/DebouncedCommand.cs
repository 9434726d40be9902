/*
 * Wraps a synchronous or asynchronous delegate as an ICommand that refuses overlapping runs.
 * Execute claims a shared busy flag under a lock, hands the delegate to
 * App.BeginInvokeOnMainThread, and clears the flag only after the delegate finishes and the
 * cooldown has elapsed. The constructors turn four delegate shapes into one Func<object, Task> and
 * an optional predicate, and the short forms supply a two-second cooldown. CanExecuteChanged is
 * raised only when a caller invokes ChangeCanExecute.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MireVel
{
    /// <summary>
    /// Ignores repeated execution (e.g. clicking the button more than once) while a previous one is running or cooling down.
    /// </summary>
    public class DebouncedCommand : ICommand
    {
        /// <summary>
        /// True from the moment Execute claims a run until its cooldown ends; it is read and
        /// written only inside the lock on _syncRoot.
        /// </summary>
        private bool _executing;
        private readonly object _syncRoot = new();
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private static readonly TimeSpan _DefaultCooldown = TimeSpan.FromSeconds(2);
        private TimeSpan? _cooldown;

        public event EventHandler CanExecuteChanged;

        public DebouncedCommand(Func<object, Task> execute,
            Func<object, bool> canExecute, TimeSpan? cooldown)
        {
            _execute = execute;
            _canExecute = canExecute;
            _cooldown = cooldown;
        }

        public DebouncedCommand(Func<Task> execute, Func<bool> canExecute, TimeSpan? cooldown)
        {
            _execute = _ => execute();
            // A null predicate stays null so that CanExecute falls back to true, instead of being
            // wrapped in a lambda that would call null.
            _canExecute = canExecute != null ? _ => canExecute() : null;
            _cooldown = cooldown;
        }

        public DebouncedCommand(Action<object> execute, Func<object, bool> canExecute,
            TimeSpan? cooldown)
        {
            // The action runs to completion before the completed task is returned, so the cooldown
            // starts only after it returns.
            _execute = (a) => { execute(a); return Task.CompletedTask; };
            _canExecute = canExecute;
            _cooldown = cooldown;
        }

        public DebouncedCommand(Action execute, Func<bool> canExecute, TimeSpan? cooldown)
        {
            _execute = _ => { execute(); return Task.CompletedTask; };
            _canExecute = canExecute != null ? _ => canExecute() : null;
            _cooldown = cooldown;
        }

        /// <summary>
        /// These overloads pass the two-second default, while the longer forms take an explicit
        /// cooldown that may be null.
        /// </summary>
        public DebouncedCommand(Func<Task> execute, Func<bool> canExecute = null)
            : this(execute, canExecute, _DefaultCooldown) {}

        public DebouncedCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
            : this(execute, canExecute, _DefaultCooldown) {}

        public DebouncedCommand(Action<object> execute, Func<object, bool> canExecute = null)
            : this(execute, canExecute, _DefaultCooldown) {}

        public DebouncedCommand(Action execute, Func<bool> canExecute = null)
            : this(execute, canExecute, _DefaultCooldown) {}

        public bool CanExecute(object parameter) =>
            _canExecute?.Invoke(parameter) ?? true;

        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Ignores the call if another execution is happening.
        /// </summary>
        public void Execute(object parameter)
        {
            // The check and the set happen under one lock, so two near-simultaneous calls cannot
            // both see false; the second is logged and dropped.
            lock (_syncRoot)
            {
                if (_executing)
                {
                    Log.Debug($"{nameof(DebouncedCommand)} ignored Execute()");
                    return;
                }
                _executing = true;
            }

            // Execute does not await this lambda, so the caller gets control back without waiting
            // for the work or the cooldown.
            App.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    try
                    {
                        await _execute(parameter);
                    }
                    catch (Exception err)
                    {
                        // Logged, not rethrown: nothing awaits this work, so a rethrow would only
                        // crash the app.
                        Log.CriticalError(err, $"{nameof(DebouncedCommand)} failed");
                    }
                }
                finally
                {
                    // The cooldown runs in finally, so the flag stays set for the whole cooldown
                    // even after a failure. A null cooldown means no wait.
                    await Task.Delay(_cooldown ?? TimeSpan.Zero);
                    // For example, with the default cooldown, a click at 0 s that starts a 1 s
                    // task blocks further clicks until about 3 s.
                    lock (_syncRoot)
                    {
                        _executing = false;
                    }
                }
            });
        }
    }
}
