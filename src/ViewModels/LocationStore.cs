/*
 * One shared store of Location records from the Bd2Api models, filled through the inherited Init
 * and read through the static Items.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;
using Location = MireVel.Models.Bd2Api.Location;

namespace MireVel.ViewModels;

public class LocationStore : ItemStoreBase<Location>
{
    public static LocationStore Instance { get; } = new();
    public static IReadOnlyCollection<Location> Items => Instance.ItemCollection;


    private LocationStore() { }
}
