/*
 * One shared store of RunStatus records, loaded through the inherited Init and read through the
 * static Items.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class RunStatusStore : ItemStoreBase<RunStatus>
{
    public static RunStatusStore Instance { get; } = new();
    public static IReadOnlyCollection<RunStatus> Items => Instance.ItemCollection;


    private RunStatusStore() { }
}
