/*
 * Shows a map whose binding context is a MapVm given this page, a title, an all-trucks flag and
 * optional extra markers; appearing and disappearing are forwarded to that view model, and
 * AppShell decides back-button handling from the page's type name.
 */
using MireVel.Models;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class MapPage : ContentPage
{
    public Microsoft.Maui.Controls.Maps.Map Map => _map;

    /// <summary>
    /// Parameterless form uses the title "All Trucks", sets allTrucks to true and passes no other
    /// markers.
    /// </summary>
    public MapPage()
        : this("All Trucks", true)
    { }

    public MapPage(string title, bool allTrucks, IEnumerable<OtherMarker>? otherMarkers = null)
    {
        InitializeComponent();
        BindingContext = new MapVm(this, title, allTrucks, otherMarkers);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((MapVm)BindingContext).OnAppearing();
    }

    /// <summary>
    /// The view model is notified before base.OnDisappearing, the reverse of the order in
    /// OnAppearing.
    /// </summary>
    protected override void OnDisappearing()
    {
        ((MapVm)BindingContext).OnDisappearing();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        return AppShell.OnBackButtonPressed(GetType().Name);
    }
}
