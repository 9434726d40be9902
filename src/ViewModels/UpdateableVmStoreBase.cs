/*
 * Adds two things to the view model store: local edits queued for a remote service, and merging of
 * what the service sends back. ScheduleUpsert and ScheduleDelete change the collection at once and
 * queue the item with a scheduled time. Callers take entries off the queue with PeekUpdates or
 * DequeueUpdates. OnServiceUpsertComplete folds a finished upsert into queued entries and into the
 * view model. ApplyChanges merges remote changes by UpdatedOn. Every set is sorted with the
 * derived SortComparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public abstract class UpdateableVmStoreBase<TVm, TItem> : VmStoreBase<TVm, TItem>
    where TVm : IUpdateableVm
    where TItem : class, IUpdateable
{
    /// <summary>
    /// Guards every access to the queue. The queue holds at most one entry per key, paired with its
    /// scheduled time.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly List<Tuple<TItem, DateTimeOffset>> _scheduledUpdates_UNSAFE = [];


    protected abstract Comparison<TVm> SortComparison { get; }


    protected abstract void SetItem(TVm vm, TItem item);

    /// <summary>
    /// Lets a derived store adjust an incoming item against the one it replaces before SetItem
    /// stores it.
    /// </summary>
    protected virtual void PatchUpdatedItem(TItem updated, TItem original)
    {
    }

    public void OnServiceUpsertComplete(TItem updated, TItem original)
    {
        var key = updated.GetKey();

        Log.Debug($"UpdateableVmStoreBase.OnServiceUpsertComplete() {typeof(TVm)} Updated='{updated.GetDebugId()}', Original='{original.GetDebugId()}'");

        // Patch scheduled updates...
        lock (_syncRoot)
        {
            // Queued entries for the same key take the service's Id and any newer UpdatedOn, so
            // the queued instance carries them when dequeued.
            foreach (var scheduledUpdatePair in _scheduledUpdates_UNSAFE.Where(a => a.Item1.GetKey() == key))
            {
                PatchScheduledUpdate(scheduledUpdatePair.Item1, updated);
            }
        }

        // Update item...
        var vm = VmCollection.SingleOrDefault(a => a.Item.GetKey() == key);
        if (vm == null)
        {
            Log.Warn($"UpdateableVmStoreBase.OnServiceUpsertComplete() failed to find {typeof(TVm)} Key='{key}' to update");
        }
        else
        {
            // The patch runs before SetItem, so it can still read the view model's current item
            // through the collection.
            PatchUpdatedItem(updated, original);
            SetItem(vm, updated);
            // A copy is passed to re-sort after the item changed, so the new order is raised.
            SetVmCollection(VmCollection.ToArray());
        }
    }


    private void PatchScheduledUpdate(TItem item, TItem updated)
    {
        Log.Debug($"UpdateableVmStoreBase.PatchScheduledUpdate() {typeof(TVm)} Item='{item.GetDebugId()}', Updated='{updated.GetDebugId()}'");

        // An item still holding Guid.Empty takes the Id the service returned.
        if (item.Id == Guid.Empty)
        {
            Log.Debug($"UpdateableVmStoreBase.PatchScheduledUpdate() for {typeof(TItem)} Item='{item.GetDebugId()}' setting Id='{updated.Id}'");
            item.Id = updated.Id;
        }

        // UpdatedOn only moves forward here.
        if (item.UpdatedOn < updated.UpdatedOn)
        {
            Log.Debug($"UpdateableVmStoreBase.PatchScheduledUpdate() for {typeof(TItem)} Item='{item.GetDebugId()}' changing UpdatedOn from {item.UpdatedOn} to {updated.UpdatedOn}");
            item.UpdatedOn = updated.UpdatedOn;
        }
    }


    public void ApplyChanges(TItem[] updated, LobbedId[] deleted)
    {
        // With nothing to apply, the collection is not set again or re-sorted.
        if (!updated.Any() && !deleted.Any())
        {
            return;
        }

        // Apply updates...
        var newVms = new List<TVm>(VmCollection);
        updated.ForEach(a =>
        {
            var key = a.GetKey();
            var existingVm = newVms.SingleOrDefault(_ => _.Item.GetKey() == key);
            if (existingVm != null)
            {
                Log.Debug($"UpdateableVmStoreBase.ApplyChanges() updating {typeof(TVm)} Current='{existingVm.Item.GetDebugId()}', Updated='{a.GetDebugId()}', Current.UpdatedOn='{existingVm.Item.UpdatedOn}', Updated.UpdatedOn='{a.UpdatedOn}')");
                // Equal timestamps keep the local copy, and a newer local one wins. Every other
                // case replaces it. Example: with local 10:05, a remote 10:00 is dropped, while a
                // remote 10:10 is patched and set.
                if (existingVm.Item.UpdatedOn == a.UpdatedOn) // local update hasn't changed... assume unchanged (or ignore changes if not)
                {
                    Log.Debug($"UpdateableVmStoreBase.ApplyChanges() Key='{key}' trivial update. Ignoring to preserve local changes");
                }
                else if (existingVm.Item.UpdatedOn > a.UpdatedOn) // local update superceeds
                {
                    Log.Warn($"UpdateableVmStoreBase.ApplyChanges() Key='{key}' stale update. Ignoring to preserve local changes");
                }
                else // remote update supercedes (or is unknown)
                {
                    // A pending local action does not stop the overwrite; it is only logged.
                    if (existingVm.Item.PendingRemoteAction != null)
                    {
                        Log.Warn($"UpdateableVmStoreBase.ApplyChanges() Key='{key}' will overwrite local changes with PendingRemoteAction={existingVm.Item.PendingRemoteAction}");
                    }
                    PatchUpdatedItem(a, (TItem)existingVm.Item);
                    SetItem(existingVm, a);
                }
            }
            else
            {
                Log.Debug($"UpdateableVmStoreBase.ApplyChanges() adding {typeof(TVm)} Key='{key}'");
                // CreateVms may yield nothing, as DocketVmStore does for a docket whose run is
                // missing.
                newVms.AddRange(CreateVms([a]));
            }
        });

        // Apply deletions...
        deleted.Select(_ => _.GetKey()).ForEach(_ =>
        {
            var existingIdx = newVms.FindIndex(__ => __.Item.GetKey() == _);
            if (existingIdx >= 0)
            {
                Log.Debug($"UpdateableVmStoreBase.ApplyChanges() deleting {typeof(TVm)} Key='{_}'");
                newVms.RemoveAt(existingIdx);
            }
            else
            {
                Log.Warn($"UpdateableVmStoreBase.ApplyChanges() failed to find {typeof(TVm)} Key='{_}' to delete");
            }
        });

        SetVmCollection(newVms);
    }

    public void ScheduleUpsert(TVm vm)
    {
        Upsert(vm);
        ScheduleUpdate((TItem)vm.Item, RemoteActions.Upsert);
    }


    public void ScheduleDelete(TVm vm)
    {
        // The delete is queued even when Delete returns false.
        Delete(vm);
        ScheduleUpdate((TItem)vm.Item, RemoteActions.Delete);
    }

    public IEnumerable<TItem> PeekUpdates(Func<TItem, DateTimeOffset, bool> matchFunc)
    {
        // Matches are copied to an array under the lock, so callers never enumerate the live
        // queue. matchFunc gets each item and its scheduled time.
        lock (_syncRoot)
        {
            return _scheduledUpdates_UNSAFE
                .Where(a => matchFunc(a.Item1, a.Item2))
                .Select(a => a.Item1)
                .ToArray();
        }
    }

    public IEnumerable<TItem> DequeueUpdates(Func<TItem, DateTimeOffset, bool> matchFunc)
    {
        lock (_syncRoot)
        {
            var updates = _scheduledUpdates_UNSAFE.Where(a => matchFunc(a.Item1, a.Item2)).ToArray();
            // Only entries matched in this call are removed; the rest stay queued.
            _scheduledUpdates_UNSAFE.RemoveAll(a => updates.Contains(a));
            return updates.Select(a => a.Item1);
        }
    }


    protected override void SetVmCollection(IEnumerable<TVm> vmCollection)
    {
        // An array passed in is sorted in place, and any other sequence is copied first.
        // Array.Sort is not stable, so view models the comparison ranks equal may swap places.
        var items = (vmCollection as TVm[]) ?? vmCollection.ToArray();
        Array.Sort(items, SortComparison);
        base.SetVmCollection(items);
    }

    protected virtual void Upsert(TVm vm)
    {
        // Union adds the view model only if no equal one is held, and the result is then
        // re-sorted.
        SetVmCollection(VmCollection.Union([vm]));
    }

    protected virtual bool Delete(TVm vm)
    {
        if (VmCollection.Contains(vm))
        {
            SetVmCollection(VmCollection.Except([vm]));
            return true;
        }
        return false;
    }

    protected void ScheduleUpdate(TItem item, RemoteActions remoteAction)
    {
        var key = item.GetKey();
        // Each call restarts the cooldown: scheduling the same key again moves its time to now
        // plus UpdateCooldownSec.
        var scheduledDateTime = DateTimeOffset.Now + TimeSpan.FromSeconds(AppSettings.Instance.UpdateCooldownSec);

        lock (_syncRoot)
        {
            // Removing the old entry keeps one entry per key, which this SingleOrDefault relies
            // on. The newly passed instance takes the old one's place.
            var existing = _scheduledUpdates_UNSAFE.SingleOrDefault(a => a.Item1.GetKey() == key);
            if (existing != null)
            {
                _scheduledUpdates_UNSAFE.Remove(existing);
            }

            // A pending delete is never downgraded to an upsert by a later edit, even one that
            // comes with another instance of the item.
            if (item.PendingRemoteAction != RemoteActions.Delete)
            {
                item.PendingRemoteAction = existing?.Item1.PendingRemoteAction == RemoteActions.Delete ? RemoteActions.Delete : remoteAction;
            }

            _scheduledUpdates_UNSAFE.Add(Tuple.Create(item, scheduledDateTime));
        }
    }
}
