/*
 * Hands lifecycle events, back-button presses and timer ticks to a CurrentWorkVm built with this
 * page as its argument.
 */
using MireVel.ViewModels;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener {
    public CurrentWorkPage() {
        InitializeComponent();
        BindingContext = new CurrentWorkVm(this);
    }

    protected override void OnAppearing() {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        // Queued rather than called directly, so the view model's OnAppearing runs after this
        // override has returned.
        App.BeginInvokeOnMainThread(() => ((CurrentWorkVm)BindingContext).OnAppearing());
    }

    protected override void OnDisappearing() {
        ((CurrentWorkVm)BindingContext).OnDisappearing();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed() {
        // AppShell decides back handling, keyed by this page's type name.
        return AppShell.OnBackButtonPressed(GetType().Name);
    }

    /// <summary>
    /// Timer ticks received as GlobalVm.ITimerListener are passed to the view model.
    /// </summary>
    public void OnTimer() {
        ((CurrentWorkVm)BindingContext).OnTimer();
    }
}
