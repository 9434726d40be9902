/*
 * Keeps the one shared, sorted set of inspection view models, each wrapping an Inspection, through
 * the updateable store base. Deleting one that is present also hands its two trailer values, with
 * a null third argument, to CleaningVm.UpdateTrailers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class InspectionVmStore : UpdateableVmStoreBase<InspectionVm, Inspection>
{
    public static InspectionVmStore Instance { get; } = new();
    public static IReadOnlyCollection<InspectionVm> Vms => Instance.VmCollection;


    private InspectionVmStore() { }


    protected override Comparison<InspectionVm> SortComparison => InspectionVm.SortComparison;

    protected override IEnumerable<InspectionVm> CreateVms(IEnumerable<Inspection> items)
    {
        return items.Select(a => new InspectionVm(a));
    }

    protected override void SetItem(InspectionVm vm, Inspection item)
    {
        vm.Inspection = item;
    }


    protected override bool Delete(InspectionVm vm)
    {
        // Only a delete that found the view model leads to the trailer call.
        if (base.Delete(vm))
        {
            CleaningVm.UpdateTrailers(vm.Trailer1Lob, vm.Trailer2Lob, null);
            return true;
        }
        return false;
    }
}
