/*
 * A second shared store of RunStatus records, kept apart from RunStatusStore, loaded through Init
 * and read through the static Items.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using MireVel.Models.Bd2Api;

namespace MireVel.ViewModels;

public class RunSubStatusStore : ItemStoreBase<RunStatus>
{
    public static RunSubStatusStore Instance { get; } = new();
    public static IReadOnlyCollection<RunStatus> Items => Instance.ItemCollection;


    private RunSubStatusStore() { }
}
