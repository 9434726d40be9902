/*
 * Keeps received notifications, newest first, and mirrors them in secure storage under one key.
 * The constructor loads the saved JSON. Each later Init, Add or Clear goes through the setter
 * callback, which saves the set as JSON, or removes the key once the set is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using MireVel.Models.Notifications;
using Newtonsoft.Json;

namespace MireVel.ViewModels;

public class NotificationStore : ItemStoreBase<Notification>
{
    public static NotificationStore Instance { get; } = new();
    public static IReadOnlyCollection<Notification> Items => Instance.ItemCollection;


    private const string NotificationDataKey = "notificationData";


    protected override async Task OnItemsSetAsync()
    {
        if (ItemCollection.Count() > 0)
        {
            await SecureStorage.Default.SetAsync(NotificationDataKey, JsonConvert.SerializeObject(ItemCollection));
        }
        else
        {
            SecureStorage.Default.Remove(NotificationDataKey);
        }
    }


    private NotificationStore()
    {
        // Blocks on the async read. A missing key gives null, which becomes an empty set.
        var json = SecureStorage.Default.GetAsync(NotificationDataKey).Result;
        Init(json != null ? JsonConvert.DeserializeObject<Notification[]>(json) : []);
    }


    public void Add(Notification item)
    {
        // Union skips an item equal to one already held, and the whole set is then re-sorted by
        // Received, descending.
        Init(ItemCollection.Union([item]).OrderByDescending(_ => _.Received));
    }

    public void Clear()
    {
        Init([]);
    }
}
