/*
 * Wraps each TruckMarker in a MapMarkerVm on Init. It has no sort order, queued updates or
 * patching, so markers keep the order they were given in.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class TruckMarkerVmStore : VmStoreBase<MapMarkerVm, TruckMarker>
{
    public static TruckMarkerVmStore Instance { get; } = new();
    public static IReadOnlyCollection<MapMarkerVm> Vms => Instance.VmCollection;


    private TruckMarkerVmStore() { }


    protected override IEnumerable<MapMarkerVm> CreateVms(IEnumerable<TruckMarker> items)
    {
        return items.Select(a => new MapMarkerVm(a));
    }
}
