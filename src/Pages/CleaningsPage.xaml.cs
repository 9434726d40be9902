/*
 * A MAUI page that builds its view model with a reference to itself, forwards appearing and
 * disappearing to that view model, and lets the shell decide back presses by the page's type name.
 */
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

public partial class CleaningsPage : ContentPage
{
    public CleaningsPage()
    {
        InitializeComponent();
        BindingContext = new MireVel.ViewModels.CleaningsVm(this);
    }

    public static CleaningsPage Show()
    {
        return new CleaningsPage();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        MemoryHelper.OnAppearing(this);

        App.BeginInvokeOnMainThread(() =>
        {
            // The cast assumes BindingContext is still the CleaningsVm set in the constructor; any
            // other context throws InvalidCastException.
            var vm = (MireVel.ViewModels.CleaningsVm)BindingContext;
            vm.OnAppearing();
        });
    }

    protected override void OnDisappearing()
    {
        var vm = (MireVel.ViewModels.CleaningsVm)BindingContext;
        vm.OnDisappearing();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        return AppShell.OnBackButtonPressed(GetType().Name);
    }
}
