/*
 * Builds the one-column template for a cartage run. Each item is a RunStackItemView whose status,
 * edit command and content grid are bound to the item's RunVm. The grid stacks five labels in
 * auto-height rows: truck configuration, crew name (visible only when IsCrewVisible is true),
 * title, a quantity, unit and product line, and the pickup time.
 */
using System;
using Microsoft.Maui.Controls;
using MireVel.Views;
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener
{
    /// <summary>
    /// The small cartage run template, one column. Every binding path is relative to a RunVm, so
    /// the items must be RunVm instances.
    /// </summary>
    private static DataTemplate CreateCartageTemplateS()
    {
        // MAUI runs this factory once for each item it shows, so every item gets its own view,
        // grid and labels.
        return new DataTemplate(() =>
        {
            var item = new RunStackItemView();
            
            // This path is built from nameof for each segment, so renaming StatusVm or
            // CombinedStatusWithAutosave updates it. The StatusVm.Status path and the DetailsVm
            // Pickup path are literal text and do not follow a rename.
            item.SetBinding(RunStackItemView.CombinedStatusProperty, new Binding(nameof(RunVm.StatusVm) + "." + nameof(RunVm.StatusVm.CombinedStatusWithAutosave)));
            item.SetBinding(RunStackItemView.EditCommandProperty, new Binding(nameof(RunVm.EditCommand)));
            item.SetBinding(RunStackItemView.StatusProperty, new Binding("StatusVm.Status"));

            var grid = new Grid() { ColumnSpacing = 5, RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto },
                                    new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } } };
            var truckConfig = new Label { Padding = new Thickness(0,0,0,5) };
            truckConfig.SetBinding(Label.TextProperty, new Binding(nameof(RunVm.TruckConfiguration)));

            var crewName = new Label { Padding = new Thickness(0,0,0,5) };
            crewName.SetBinding(Label.TextProperty, new Binding(nameof(RunVm.CrewName)));
            crewName.SetBinding(Label.IsVisibleProperty, new Binding(nameof(RunVm.IsCrewVisible)));

            var title = new Label { Padding = new Thickness(0,0,0,5) };
            title.SetBinding(Label.TextProperty, new Binding(nameof(RunVm.Title)));

            var name = new Label { Padding = new Thickness(0,0,0,5) };
            // The MultiBinding joins QuantityStr, DispatchUnitsDescription and ProductName from
            // DetailsVm, in that order, separated by single spaces.
            name.SetBinding(Label.TextProperty, new MultiBinding { StringFormat = "{0} {1} {2}", Bindings= { new Binding(nameof(RunVm.DetailsVm)+ "." + nameof(RunVm.DetailsVm.QuantityStr)), 
                new Binding(nameof(RunVm.DetailsVm) + "." + nameof(RunVm.DetailsVm.DispatchUnitsDescription)),
                new Binding(nameof(RunVm.DetailsVm) + "." + nameof(RunVm.DetailsVm.ProductName)) } });

            var dateInTime = new Label { Padding = new Thickness(0,0,0,5) };
            // The text is "Pickup" followed by the day number, the abbreviated month name, the
            // 12-hour time and the AM/PM designator.
            dateInTime.SetBinding(Label.TextProperty, new Binding(nameof(RunVm.DetailsVm) + ".Pickup", stringFormat: "Pickup {0:d MMM h:mm tt}"));

            // truckConfig gets no SetRow call, so it stays in row 0, the default.
            grid.Children.Add(truckConfig);
            grid.Children.Add(crewName);
            Grid.SetRow(crewName, 1);

            grid.Children.Add(title);
            Grid.SetRow(title, 2);

            grid.Children.Add(name);
            Grid.SetRow(name, 3);

            grid.Children.Add(dateInTime);
            Grid.SetRow(dateInTime, 4);
            // The grid becomes the item's Content2, under the bound status and edit command.
            item.Content2 = grid;

            return item;
        });
    }
}
