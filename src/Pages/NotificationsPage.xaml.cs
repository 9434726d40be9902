/*
 * Notifications page that gives its view model a reference to itself, passes appear and disappear
 * events to it, and leaves back presses to the shell.
 */
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class NotificationsPage : ContentPage
{
    public NotificationsPage()
    {
        InitializeComponent();
        BindingContext = new NotificationsVm(this);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((NotificationsVm)BindingContext).OnNotificationsAppearing();
    }

    protected override void OnDisappearing()
    {
        ((NotificationsVm)BindingContext).OnNotificationsDisappearing();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // The shell gets the page's class name, and its result tells the platform whether the back
        // press was handled.
        return AppShell.OnBackButtonPressed(GetType().Name);
    }
}
