/*
 * Keeps the one shared, sorted set of cleaning view models, each wrapping a Cleaning, through the
 * updateable store base. A successful delete also passes the removed view model's two trailer
 * values to CleaningVm.UpdateTrailers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class CleaningVmStore : UpdateableVmStoreBase<CleaningVm, Cleaning>
{
    public static CleaningVmStore Instance { get; } = new();
    public static IReadOnlyCollection<CleaningVm> Vms => Instance.VmCollection;


    private CleaningVmStore() { }


    protected override Comparison<CleaningVm> SortComparison => CleaningVm.SortComparison;

    protected override IEnumerable<CleaningVm> CreateVms(IEnumerable<Cleaning> items)
    {
        return items.Select(a => new CleaningVm(a));
    }

    protected override void SetItem(CleaningVm vm, Cleaning item)
    {
        vm.Cleaning = item;
    }


    protected override bool Delete(CleaningVm vm)
    {
        // UpdateTrailers runs only when the view model was in the collection. Deleting one that is
        // absent returns false and does nothing else.
        if (base.Delete(vm))
        {
            CleaningVm.UpdateTrailers(vm.Trailer1Lob, vm.Trailer2Lob, null);
            return true;
        }
        return false;
    }
}
