/*
 * Holds the sorted docket view models and finds them by run. Each DocketVm is built with its
 * RunVm, looked up through RunVmStore, so runs must be loaded there before dockets are initialised
 * or changed. A docket whose run is missing is logged and left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class DocketVmStore : UpdateableVmStoreBase<DocketVm, Docket>
{
    public static DocketVmStore Instance { get; } = new();
    public static IReadOnlyCollection<DocketVm> Vms => Instance.VmCollection;

    public static IEnumerable<DocketVm> GetDocketVms(Run run)
    {
        // Both lookups return lazy queries over the collection held at enumeration time. They
        // match dockets whose run key equals the one given.
        var runKey = run.GetKey();
        return Vms.Where(a => a.Docket.GetRunKey() == runKey);
    }

    public static IEnumerable<DocketVm> GetDocketVmsForSameRun(Docket docket)
    {
        var runKey = docket.GetRunKey();
        return Vms.Where(a => a.Docket.GetRunKey() == runKey);
    }


    private DocketVmStore() { }


    protected override Comparison<DocketVm> SortComparison => DocketVm.SortComparison;

    protected override IEnumerable<DocketVm> CreateVms(IEnumerable<Docket> items)
    {
        return items
            .Select(a =>
            {
                var runVm = RunVmStore.GetRunVm(a);
                if (runVm == null)
                {
                    Log.CriticalError($"DocketVmStore.CreateVms() failed to find Run='{a.GetRunKey()}' for Docket='{a.GetKey()}'");
                    return null;
                }
                return new DocketVm(runVm, a);
            })
            .Where(a => a != null);
    }


    protected override void SetItem(DocketVm vm, Docket item)
    {
        vm.Docket = item;
    }
}
