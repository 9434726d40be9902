/*
 * Builds in code the view for one run item: a RunStackItemView bound to the item's status and edit
 * command, with a four-row, two-column grid of detail labels as its secondary content. Every
 * binding is a path string resolved against the view's binding context, so that context must
 * expose these property paths for the labels to fill.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace MireVel.Pages;

using MireVel.ViewModels;
using MireVel.Views;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener
{
    /// <summary>
    /// Each call builds a new view tree that is not shared with other calls.
    /// </summary>
    private static object LoadRunItemTemplate()
    {
        var itemView = new RunStackItemView();
        itemView.SetBinding(RunStackItemView.CombinedStatusProperty, "StatusVm.CombinedStatusWithAutosave");
        itemView.SetBinding(RunStackItemView.EditCommandProperty, "EditCommand");
        itemView.SetBinding(RunStackItemView.StatusProperty, "StatusVm.Status");

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 5,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };

        // With no row or column set, this label sits in row 0, column 0.
        var truckLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        truckLabel.SetBinding(Label.TextProperty, "TruckConfiguration");
        grid.Children.Add(truckLabel);

        var crewLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        Grid.SetRow(crewLabel, 1);
        // The crew line shows only while IsCrewVisible is true.
        crewLabel.SetBinding(VisualElement.IsVisibleProperty, "IsCrewVisible");
        crewLabel.SetBinding(Label.TextProperty, "CrewName");
        grid.Children.Add(crewLabel);

        var titleLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        Grid.SetRow(titleLabel, 2);
        titleLabel.SetBinding(Label.TextProperty, "Title");
        grid.Children.Add(titleLabel);

        var quantityLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        // Title and quantity share row 2: the title takes the star column and the quantity the
        // auto-sized right column.
        Grid.SetRow(quantityLabel, 2);
        Grid.SetColumn(quantityLabel, 1);
        // Joins the two values with a space, so a QuantityStr of "12" and units of "loads" show as
        // "12 loads".
        quantityLabel.SetBinding(Label.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1}",
            Bindings =
            {
                new Binding("DetailsVm.QuantityStr"),
                new Binding("DetailsVm.DispatchUnitsDescription")
            }
        });
        grid.Children.Add(quantityLabel);

        var pickupLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        Grid.SetRow(pickupLabel, 3);
        // A pickup of 3 March at 14:05 shows as "Pickup 3 Mar 2:05 PM" under an English culture.
        pickupLabel.SetBinding(Label.TextProperty, new Binding("DetailsVm.Pickup", stringFormat: "Pickup {0:d MMM h:mm tt}"));
        grid.Children.Add(pickupLabel);

        var productLabel = new Label { Padding = new Thickness(0, 0, 0, 5) };
        Grid.SetRow(productLabel, 3);
        Grid.SetColumn(productLabel, 1);
        productLabel.SetBinding(Label.TextProperty, "DetailsVm.ProductName");
        grid.Children.Add(productLabel);

        // The grid becomes the item view's secondary content.
        itemView.Content2 = grid;
        return itemView;
    }
}
