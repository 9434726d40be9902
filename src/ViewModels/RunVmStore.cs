/*
 * Holds the sorted run view models and lets dockets find their run by key. It also keeps status
 * changes that were made locally while an upsert was in flight, so a service result does not wipe
 * them out. Each time the collection is set, every RunVm links to its dockets again. ReInit
 * rebuilds runs first and dockets after, because DocketVmStore.CreateVms looks each run up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class RunVmStore : UpdateableVmStoreBase<RunVm, Run>
{
    public static RunVmStore Instance { get; } = new();
    public static IReadOnlyCollection<RunVm> AllVms => Instance.VmCollection;
    public static IEnumerable<RunVm> VisibleVms => AllVms.Where(a => a.Run.IsVisible);


    public static RunVm GetRunVm(Docket docket)
    {
        var key = docket.GetRunKey();
        // SingleOrDefault returns null when no run has the docket's run key, and throws if two
        // runs do.
        return AllVms.SingleOrDefault(a => a.Run.GetKey() == key);
    }


    private RunVmStore() { }


    protected override Comparison<RunVm> SortComparison => RunVm.SortComparison;

    protected override IEnumerable<RunVm> CreateVms(IEnumerable<Run> items)
    {
        return items.Select(a => new RunVm(a));
    }

    protected override void SetItem(RunVm vm, Run item)
    {
        vm.Run = item;
    }

    protected override void PatchUpdatedItem(Run updated, Run original)
    {
        var key = updated.GetKey();
        var current = AllVms.SingleOrDefault(a => a.Item.GetKey() == key)?.Run;

        Log.Debug($"RunVmStore.PatchUpdatedItem() Updated='{updated.GetDebugId()}', Original='{original.GetDebugId()}', Current='{current?.GetDebugId()}'");

        var origChanges = original.StatusChanges ?? [];
        var currentChanges = current.StatusChanges ?? [];

        // Finds where the sent changes end inside the current list and keeps only the changes
        // added after that point. Example: original [A, B] and current [A, B, C] give
        // keepStartIndex 2, so updated keeps [C] plus the current status fields. Current [A, B]
        // also gives 2, which equals the count, so nothing stays pending.
        var lastOrigChange = origChanges.LastOrDefault();
        var lastCurrentPatchedChange = lastOrigChange != null ? currentChanges.LastOrDefault(a => RunStatusChange.AreEqual(a, lastOrigChange)) : null;
        // With no original changes, or with none matched, every current change is kept.
        var keepStartIndex = lastCurrentPatchedChange != null ? currentChanges.IndexOf(lastCurrentPatchedChange) + 1 : 0;
        if (keepStartIndex < currentChanges.Count)
        {
            updated.StatusChanges = currentChanges.GetRange(keepStartIndex, currentChanges.Count - keepStartIndex);
            updated.StatusCode = current.StatusCode;
            updated.SubStatusCode = current.SubStatusCode;
            updated.StatusComment = current.StatusComment;
        }
        else
        {
            updated.StatusChanges = null;
        }
    }

    protected override void OnVmCollectionSet()
    {
        VmCollection.ForEach(a => a.LinkToDockets());
    }

    /// <summary>
    /// The lazy query reads the collection held before Init([]), which replaces that collection
    /// rather than clearing it, so every run is made again.
    /// </summary>
    public void ReInit()
    {
        var items = VmCollection.Select(a => a.Run);
        Init([]);
        Init(items);
        // Docket view models are made again, so they hold the new RunVms.
        DocketVmStore.Instance.Init(DocketVmStore.Vms.Select(a => a.Docket));
    }
}
