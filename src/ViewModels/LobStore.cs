/*
 * One shared store of LineOfBusiness records, filled through the inherited Init and read through
 * the static Items.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class LobStore : ItemStoreBase<LineOfBusiness>
{
    public static LobStore Instance { get; } = new();
    public static IReadOnlyCollection<LineOfBusiness> Items => Instance.ItemCollection;


    private LobStore() { }
}
