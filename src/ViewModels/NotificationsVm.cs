/*
 * Presents valid notifications from NotificationStore as read-only items and lets the user clear
 * them all after confirming. The list is rebuilt when the page appears and again whenever the
 * store's item collection changes. The store subscription and ClearCommand exist only between the
 * appearing and disappearing calls, and the template selector is told about both events.
 */
using MireVel.DataTemplateSelectors;
using MireVel.Models.Notifications;
using MireVel.Pages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MireVel.ViewModels;

public class NotificationsVm : VmBase
{
    private IEnumerable<NotificationVm> _items;
    private ICommand _clearCommand;
    public IEnumerable<NotificationVm> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public ICommand ClearCommand
    {
        get => _clearCommand;
        private set => SetProperty(ref _clearCommand, value);
    }

    public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new();



    public NotificationsVm(NotificationsPage page)
    {
        // The selector gets the page reference here, before any appearing call.
        TemplateSelector.Page = page;
    }

    public void OnNotificationsAppearing()
    {
        UpdateItems();
        TemplateSelector.OnAppearing();
        NotificationStore.Instance.PropertyChanged += OnNotificationStorePropertyChanged;
        ClearCommand = new DebouncedCommand(() => DoClearAsync());
    }

    public void OnNotificationsDisappearing()
    {
        TemplateSelector.OnDisappearing();
        NotificationStore.Instance.PropertyChanged -= OnNotificationStorePropertyChanged;
        ClearCommand = null;
    }

    public async Task DoClearAsync()
    {
        bool doClear = await DisplayAlertAsync("Confirm", "Are you sure you want to clear all notifications?", "Yes", "No");
        if (doClear)
        {
            // Clearing the store raises its change event, which rebuilds Items through the handler
            // below.
            NotificationStore.Instance.Clear();
            Log.Info("Notifications Cleared");
        }
    }

    private void OnNotificationStorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(NotificationStore.ItemCollection)))
        {
            UpdateItems();
        }
    }

    private void UpdateItems()
    {
        // Items that fail IsValid are skipped instead of shown.
        Items = NotificationStore.Items
            .Where(a => NotificationVm.IsValid(a))
            .Select(a => new NotificationVm(a))
            .ToArray();
    }
}

public class NotificationVm : IViewOrEditVm
{
    private Notification _notification;

    public string Title => _notification.Title;

    public string Body => _notification.Body;

    /// <summary>
    /// DateTimeOffset.DateTime drops the offset, so the clock time is shown as it was stored.
    /// </summary>
    public DateTime Sent => _notification.Sent.DateTime;

    public DateTime Received => _notification.Received.DateTime;

    /// <summary>
    /// Notifications are always view-only for the template selector.
    /// </summary>
    public bool CanEdit => false;

    public NotificationVm(Notification notification)
    {
        _notification = notification;
    }



    /// <summary>
    /// A notification needs a non-blank title and body and a Sent value other than
    /// DateTimeOffset.MinValue.
    /// </summary>
    public static bool IsValid(Notification item)
    {
        return !string.IsNullOrWhiteSpace(item.Title)
            && !string.IsNullOrWhiteSpace(item.Body)
            && (item.Sent != DateTimeOffset.MinValue);
    }
}
