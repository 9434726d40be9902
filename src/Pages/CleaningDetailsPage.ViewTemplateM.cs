/*
 * Builds the cleaning details screen in code: a two-column grid of labeled fields bound to
 * cleaning view model properties, wrapped in a styled border, with a Close button below it bound
 * to the model's cancel command. AddField places, labels and binds each field, and FindResource
 * looks up the border style on the page before the application. The bindings give no source, so
 * they resolve against the BindingContext of the returned layout.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    private object LoadCleaningDetailsTemplate()
    {
        // Seven auto-height rows across two equal-width columns; row 4 fills only column 0,
        // leaving its right cell empty.
        var fieldsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 20,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };

        // The format shows the day, abbreviated month, four-digit year and 12-hour time with an
        // AM/PM designator.
        AddField(fieldsGrid, 0, 0, "Performed", nameof(CleaningVm.Performed), "{0:d MMM yyyy h:mm tt}");
        AddField(fieldsGrid, 0, 1, "Work Type", nameof(CleaningVm.LobName));
        AddField(fieldsGrid, 1, 0, "Cleaning Type", nameof(CleaningVm.TypeDetails));
        AddField(fieldsGrid, 1, 1, "Truck", nameof(CleaningVm.TruckFleetNo));
        AddField(fieldsGrid, 2, 0, "Trailer 1", nameof(CleaningVm.Trailer1FleetNo));
        AddField(fieldsGrid, 2, 1, "Trailer 2", nameof(CleaningVm.Trailer2FleetNo));
        AddField(fieldsGrid, 3, 0, "Chemical", nameof(CleaningVm.ChemicalDetails));
        AddField(fieldsGrid, 3, 1, "Temperature (°C)", nameof(CleaningVm.TemperatureC));
        var titrationField = AddField(fieldsGrid, 4, 0, "Titration", nameof(CleaningVm.Titration));
        // Titration visibility has its own binding on the returned field, so when it is hidden,
        // row 4 has no visible content.
        titrationField.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(CleaningVm.IsTitrationVisible)));
        AddField(fieldsGrid, 5, 0, "Bay", nameof(CleaningVm.Bay));
        AddField(fieldsGrid, 5, 1, "Location", nameof(CleaningVm.LocationName));
        AddField(fieldsGrid, 6, 0, "Trailer 1 Issue", nameof(CleaningVm.Trailer1Issue));
        AddField(fieldsGrid, 6, 1, "Trailer 2 Issue", nameof(CleaningVm.Trailer2Issue));

        // If the key is found in neither resource dictionary, FindResource returns null, and the
        // null cast leaves the border with no explicit style.
        var fieldsBorder = new Border
        {
            Style = (Style)FindResource("fieldBorderStyle"),
            Content = fieldsGrid
        };

        var closeButton = new Button
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Text = "Close"
        };
        // Row 1 is the Auto row, so the fields border stays in star row 0 and takes the remaining
        // height above the button.
        Grid.SetRow(closeButton, 1);
        closeButton.SetBinding(Button.CommandProperty, new Binding(nameof(CleaningVm.CancelCommand)));

        var rootGrid = new Grid
        {
            Padding = new Thickness(20),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 20
        };
        rootGrid.Children.Add(fieldsBorder);
        rootGrid.Children.Add(closeButton);
        return rootGrid;
    }

    private static LabeledTextView AddField(Grid grid, int row, int column, string label, string path, string stringFormat = null)
    {
        var field = new LabeledTextView();
        // Row and column 0 are the Grid defaults, so only non-zero values are set; the top margin
        // of 10 separates each row after the first because fieldsGrid sets no RowSpacing.
        if (row > 0)
        {
            Grid.SetRow(field, row);
            field.Margin = new Thickness(0, 10, 0, 0);
        }
        if (column > 0)
            Grid.SetColumn(field, column);
        field.SetValue(LabeledTextView.LabelProperty, label);
        field.SetValue(LabeledTextView.OrientationProperty, StackOrientation.Vertical);
        // A null stringFormat binds the value without formatting.
        field.SetBinding(LabeledTextView.TextProperty, new Binding(path, stringFormat: stringFormat));
        grid.Children.Add(field);
        return field;
    }

    private object FindResource(string key)
    {
        // Checking the page's own dictionary first lets a page-level style take precedence over an
        // application-level one with the same key.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
