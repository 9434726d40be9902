/*
 * Builds the item template for a list of runs: each item becomes a RunStackItemView whose status
 * and edit command are bound from the item's data. It also gets a three-row grid of labels showing
 * truck configuration, title and pickup time.
 */
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;
using MireVel.Views;
using Geolocator = Microsoft.Maui.Devices.Sensors.Geolocation;
using Microsoft.Maui.ApplicationModel;

namespace MireVel.Pages;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener
{
    private static DataTemplate CreateRunItemTemplate()
    {
        // The factory runs once per realized item, so every item gets its own view and grid, and
        // the bindings resolve against that item's binding context.
        return new DataTemplate(() =>
        {
            var item = new RunStackItemView();
            item.SetBinding(RunStackItemView.CombinedStatusProperty, "StatusVm.CombinedStatusWithAutosave");
            item.SetBinding(RunStackItemView.EditCommandProperty, nameof(RunVm.EditCommand));
            item.SetBinding(RunStackItemView.StatusProperty, "StatusVm.Status");

            // All three rows size to their label, and with no column definitions every label
            // shares column 0.
            var grid = new Grid
            {
                ColumnSpacing = 5.0,
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 5.0
            };

            // With no Grid.SetRow call this label stays in row 0.
            var truckLabel = new Label();
            truckLabel.SetBinding(Label.TextProperty, nameof(RunVm.TruckConfiguration));
            grid.Children.Add(truckLabel);

            var titleLabel = new Label();
            Grid.SetRow(titleLabel, 1);
            titleLabel.SetBinding(Label.TextProperty, nameof(RunVm.Title));
            grid.Children.Add(titleLabel);

            var pickupLabel = new Label();
            Grid.SetRow(pickupLabel, 2);
            // The format renders the day, abbreviated month and 12-hour time with AM/PM after the
            // word Pickup.
            pickupLabel.SetBinding(Label.TextProperty, new Binding("DetailsVm.Pickup", stringFormat: "Pickup {0:d MMM h:mm tt}"));
            grid.Children.Add(pickupLabel);

            // The grid goes into Content2 rather than being added as a child of the item.
            item.SetValue(RunStackItemView.Content2Property, grid);
            return item;
        });
    }
}
