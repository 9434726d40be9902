/*
 * Serialises outgoing service work into one list of pending calls, run one at a time from the
 * head. Update calls send store changes due up to a cut-off, and poll calls run PerformPollAsync
 * when nothing else is queued. Callers add work with AddUpdateIfNeeded or AddPollIfIdle. They then
 * drive it with ProcessNext, which starts the head without waiting, or FlushAsync, which runs
 * everything to completion. All list access happens under _syncRoot, and a null Task_UNSAFE means
 * the call has not started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MireVel.Models.Bd2Api;
using MireVel.ViewModels;

using Newtonsoft.Json;

namespace MireVel
{
    public class ServiceCallQueue
    {
        public class UpdateSnapshot
        {
            public Run[] Runs { get; set; }
            public Docket[] Dockets { get; set; }
            public Cleaning[] Cleanings { get; set; }
            public Inspection[] Inspections { get; set; }
        }

        private abstract class CallBase
        {
            public Task Task_UNSAFE { get; set; }
            public Func<Task> InvokeAsync { get; set; }
        }

        private class UpdateCall : CallBase
        {
            public DateTimeOffset MaxDue { get; private set; }
            /// <summary>
            /// Counts store updates due after minDue and up to maxDue; when that count is zero no
            /// call is created for the window.
            /// </summary>
            public static bool CreateIfNeeded(
                DateTimeOffset minDue,
                DateTimeOffset maxDue,
                out UpdateCall call)
            {
                var count = RunVmStore.Instance.PeekUpdates((i, d) => d > minDue && d <= maxDue).Count()
                    + DocketVmStore.Instance.PeekUpdates((i, d) => d > minDue && d <= maxDue).Count()
                    + CleaningVmStore.Instance.PeekUpdates((i, d) => d > minDue && d <= maxDue).Count()
                    + InspectionVmStore.Instance.PeekUpdates((i, d) => d > minDue && d <= maxDue).Count();
                if (count <= 0)
                {
                    call = null;
                    return false;
                }

                call = new UpdateCall
                {
                    MaxDue = maxDue
                };
                return true;
            }

            public UpdateSnapshot CreateSnapshot()
            {
                // Dequeues every update due at or before MaxDue at run time, not only those in the
                // window counted at creation, so earlier leftovers go too.
                var result = new UpdateSnapshot
                {
                    Runs = RunVmStore.Instance.DequeueUpdates((i, d) => d <= MaxDue).ToArray(),
                    Dockets = DocketVmStore.Instance.DequeueUpdates((i, d) => d <= MaxDue).ToArray(),
                    Cleanings = CleaningVmStore.Instance.DequeueUpdates((i, d) => d <= MaxDue).ToArray(),
                    Inspections = InspectionVmStore.Instance.DequeueUpdates((i, d) => d <= MaxDue).ToArray()
                };
                // The JSON round trip hands PerformUpdateAsync new instances instead of the
                // objects the stores returned.
                return JsonConvert.DeserializeObject<UpdateSnapshot>(JsonConvert.SerializeObject(result));
            }
        }

        private class PollCall : CallBase
        {

        }

        public Func<UpdateSnapshot, Task> PerformUpdateAsync { get; set; }
        public Func<Task> PerformPollAsync { get; set; }

        private readonly object _syncRoot = new object();
        private readonly List<CallBase> _pendingCalls_UNSAFE = new List<CallBase>();

        public bool HasPendingUpdate()
        {
            lock (_syncRoot)
            {
                return _pendingCalls_UNSAFE.Any(a => a is UpdateCall && a.Task_UNSAFE?.IsCompleted != true);
            }

        }

        public bool HasPendingPoll()
        {
            lock (_syncRoot)
            {
                return _pendingCalls_UNSAFE.Any(a => a is PollCall && a.Task_UNSAFE?.IsCompleted != true);
            }
        }

        public void ProcessNext()
        {
            lock (_syncRoot)
            {
                // Completed calls are pruned first so the head is the oldest unfinished call; if
                // that one is already running, nothing new starts.
                _pendingCalls_UNSAFE.RemoveAll(a => a.Task_UNSAFE?.IsCompleted == true);

                var next = _pendingCalls_UNSAFE.FirstOrDefault();
                if (next != null && next.Task_UNSAFE == null)
                {
                    // Task_UNSAFE holds the continuation, which rethrows through HandleError, so a
                    // faulted call leaves a faulted task for FlushAsync to await.
                    next.Task_UNSAFE = Task.Run(next.InvokeAsync)
                        .ContinueWith(a =>
                        {
                            HandleError(a);
                        });
                }
            }

        }

        public async Task FlushAsync()
        {
            while (true)
            {
                Task nextTask;
                lock (_syncRoot)
                {
                    _pendingCalls_UNSAFE.RemoveAll(a => a.Task_UNSAFE?.IsCompleted == true);
                    // Unstarted polls are dropped here, so a flush runs only updates and any poll
                    // already under way.
                    _pendingCalls_UNSAFE.RemoveAll(a => a is PollCall && a.Task_UNSAFE == null);

                    var next = _pendingCalls_UNSAFE.FirstOrDefault();
                    if (next != null && next.Task_UNSAFE == null)
                    {
                        next.Task_UNSAFE = Task.Run(next.InvokeAsync)
                            .ContinueWith(a =>
                            {
                                HandleError(a);
                            });
                    }

                    nextTask = next?.Task_UNSAFE;
                }

                // Awaiting the head, whether it was started here or by ProcessNext, keeps calls in
                // order; an empty list ends the loop.
                await (nextTask ?? Task.CompletedTask);

                if (nextTask == null)
                {
                    break;
                }
            }
        }

        public void AddUpdateIfNeeded(DateTimeOffset maxDue)
        {
            lock (_syncRoot)
            {
                var otherPendingUpdates = _pendingCalls_UNSAFE
                    .OfType<UpdateCall>()
                    .Where(a => a.Task_UNSAFE == null);

                // The window starts at the latest cut-off among updates not yet started. Example:
                // one waits with MaxDue 10:00 and maxDue is 10:05, so only updates due in (10:00,
                // 10:05] are counted.
                if (!UpdateCall.CreateIfNeeded(
                    minDue: otherPendingUpdates.Any()
                        ? otherPendingUpdates.Max(a => a.MaxDue)
                        : DateTimeOffset.MinValue,
                    maxDue: maxDue,
                    out var call))
                {
                    return;
                }

                // The snapshot is taken when the call runs, not when it is queued.
                call.InvokeAsync = () => PerformUpdateAsync(call.CreateSnapshot());
                _pendingCalls_UNSAFE.Add(call);
            }
        }

        public void AddPollIfIdle()
        {
            lock (_syncRoot)
            {
                // Completed calls not yet pruned by ProcessNext or FlushAsync also count, so they
                // block a new poll.
                if (_pendingCalls_UNSAFE.Any())
                {
                    return;
                }

                _pendingCalls_UNSAFE.Add(new PollCall
                {
                    InvokeAsync = PerformPollAsync
                });
            }
        }

        private void HandleError(Task t)
        {
            if (t.IsFaulted)
            {
                Log.Error(t.Exception, "ServiceCallQueue Task Faulted");
                throw t.Exception;
            }
        }
    }
}
