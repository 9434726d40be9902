/*
 * One shared store of TrailerLob records, filled through the inherited Init and read through the
 * static Items property.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class TrailerLobStore : ItemStoreBase<TrailerLob>
{
    public static TrailerLobStore Instance { get; } = new();
    public static IReadOnlyCollection<TrailerLob> Items => Instance.ItemCollection;


    private TrailerLobStore() { }
}
