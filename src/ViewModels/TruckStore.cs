/*
 * One shared store of Truck records, set through the inherited Init and read through the static
 * Items.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class TruckStore : ItemStoreBase<Truck>
{
    public static TruckStore Instance { get; } = new();
    public static IReadOnlyCollection<Truck> Items => Instance.ItemCollection;


    private TruckStore() { }
}
