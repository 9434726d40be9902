/*
 * Builds a read-only detail view for a cleaning record in code. The page takes a `CleaningVm` and
 * makes it the binding context. `CreateCleaningDetailsTemplate` returns a template whose controls
 * bind by property name to whatever binding context each instance inherits: thirteen labelled
 * fields inside a styled border, and a Close button wired to `CancelCommand`. `CreateField` builds
 * each labelled field and places it in its grid row.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    private readonly CleaningVm vm;

    public CleaningDetailsPage(CleaningVm cleaningVm)
    {
        InitializeComponent();
        // The chained assignment stores one instance in both the field and `BindingContext`.
        BindingContext = this.vm = cleaningVm;
    }

    private DataTemplate CreateCleaningDetailsTemplate()
    {
        // The factory runs once per template instance, so each instance gets its own controls. No
        // binding sets a `Source`.
        return new DataTemplate(() =>
        {
            // There are thirteen Auto rows, one for each field at rows 0 to 12, so adding a field
            // means adding a row definition here.
            var fields = new Grid
            {
                ColumnSpacing = 5,
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto))
            };

            // The format shows the day without a leading zero, the abbreviated month name and a
            // 12-hour clock with an AM/PM designator.
            fields.Children.Add(CreateField(0, "Performed", "Performed", "{0:d MMM yyyy h:mm tt}"));
            fields.Children.Add(CreateField(1, "Work Type", "LobName"));
            fields.Children.Add(CreateField(2, "Cleaning Type", "TypeDetails"));
            fields.Children.Add(CreateField(3, "Truck", "TruckFleetNo"));
            fields.Children.Add(CreateField(4, "Trailer 1", "Trailer1FleetNo"));
            fields.Children.Add(CreateField(5, "Trailer 2", "Trailer2FleetNo"));
            fields.Children.Add(CreateField(6, "Chemical", "ChemicalDetails"));
            fields.Children.Add(CreateField(7, "Temperature (°C)", "TemperatureC"));

            var titration = CreateField(8, "Titration", "Titration");
            // The Titration field is shown only while `IsTitrationVisible` is true.
            titration.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsTitrationVisible"));
            fields.Children.Add(titration);

            fields.Children.Add(CreateField(9, "Bay", "Bay"));
            fields.Children.Add(CreateField(10, "Location", "LocationName"));
            fields.Children.Add(CreateField(11, "Trailer 1 Issue", "Trailer1Issue"));
            fields.Children.Add(CreateField(12, "Trailer 2 Issue", "Trailer2Issue"));

            var border = new Border { Content = fields };
            // Page resources are checked before application resources. The `== true` is needed
            // because `Application.Current` may be null, which makes the comparison null. If
            // neither lookup finds the key, the border keeps its default style.
            if (Resources.TryGetValue("fieldBorderStyle", out var style)
                || Application.Current?.Resources.TryGetValue("fieldBorderStyle", out style) == true)
            {
                border.Style = style as Style;
            }

            var closeButton = new Button
            {
                Text = "Close",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The button sits in the Auto row below the border, which fills the remaining Star
            // height.
            Grid.SetRow(closeButton, 1);
            closeButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));

            var root = new Grid
            {
                Padding = new Thickness(20),
                RowSpacing = 20,
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto))
            };
            root.Children.Add(border);
            root.Children.Add(closeButton);
            return root;
        });
    }

    private static LabeledTextView CreateField(int row, string label, string path, string stringFormat = null)
    {
        var field = new LabeledTextView();
        Grid.SetRow(field, row);
        // Every field except the first gets a top margin of 10 to space it from the one above.
        if (row > 0)
            field.Margin = new Thickness(0, 10, 0, 0);
        field.SetValue(LabeledTextView.LabelProperty, label);
        field.SetValue(LabeledTextView.OrientationProperty, StackOrientation.Vertical);
        // A null `stringFormat` shows the bound value without formatting.
        field.SetBinding(LabeledTextView.TextProperty, new Binding(path, stringFormat: stringFormat));
        return field;
    }
}
