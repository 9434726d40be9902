using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVel
{
    /// <summary>
    /// An action queue that can be safely used across thread boundaries
    /// </summary>
    public class SafeActionQueue
    {
        #region Private fields

        /// <summary>
        /// Guards concurrent access to the action queue
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// The action queue
        /// </summary>
        private readonly Queue<Action> _actions_UNSAFE = new Queue<Action>();

        #endregion

        #region Public methods

        public void Enqueue(Action item)
        {
            lock (_syncRoot)
            {
                _actions_UNSAFE.Enqueue(item: item);
            }
        }

        /// <summary>
        /// Invokes all pending actions in the order they were registered.
        /// </summary>
        public void Flush()
        {
            // Each action is dequeued under the lock but invoked outside it. An action can
            // therefore enqueue more work without deadlocking, and that work runs in the same
            // flush.
            while (true)
            {
                Action action = null;
                lock (_syncRoot)
                {
                    if (_actions_UNSAFE.Any())
                    {
                        action = _actions_UNSAFE.Dequeue();
                    }
                }

                // A null dequeued item ends the flush. A null action that was enqueued would also
                // stop it early and leave any later actions queued.
                if (action == null)
                {
                    break;
                }

                Log.Debug($"SafeActionQueue.Flush() start invoking action...");
                // An exception thrown here ends the flush and is passed to the caller. The
                // remaining actions stay queued for the next Flush.
                action();
                Log.Debug($"SafeActionQueue.Flush() ...end applying action");
            }
        }
        #endregion
    }
}
