using MireVel.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MireVel.Pages
{
    public partial class InspectionDetailsPage : ContentPage
    {
        private DataTemplate CreateInspectionDetailsTemplate()
        {
            return new DataTemplate(CreateInspectionDetailsView);
        }

        private View CreateInspectionDetailsView()
        {
            var root = new Grid
            {
                Padding = new Thickness(20),
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 20
            };

            var fields = new Grid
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
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 20
            };

            fields.Add(CreateField("Performed", new Binding("Performed", stringFormat: "{0:d MMM yyyy h:mm tt}")), 0, 0);
            fields.Add(CreateField("Work Type", new Binding("LobName")), 1, 0);
            fields.Add(CreateField("Truck", new Binding("TruckFleetNo")), 0, 1);
            fields.Add(CreateField("Trailer 1", new Binding("Trailer1FleetNo")), 0, 2);
            fields.Add(CreateField("Trailer 2", new Binding("Trailer2FleetNo")), 1, 2);
            fields.Add(CreateField("Type", new Binding("TypeDetails")), 0, 3);
            fields.Add(CreateField("Location", new Binding("LocationName")), 1, 3);

            var border = new Border
            {
                Style = FindStyle("fieldBorderStyle"),
                Content = fields
            };
            root.Add(border, 0, 0);

            var closeButton = new Button
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "Close"
            };
            closeButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand"));
            root.Add(closeButton, 0, 1);

            return root;
        }

        private static LabeledTextView CreateField(string label, BindingBase text)
        {
            var field = new LabeledTextView();
            field.SetValue(LabeledTextView.LabelProperty, label);
            field.SetValue(LabeledTextView.OrientationProperty, StackOrientation.Vertical);
            field.SetBinding(LabeledTextView.TextProperty, text);
            return field;
        }

        private Style FindStyle(string key)
        {
            if (Resources.TryGetValue(key, out var value)
                || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
            {
                return value as Style;
            }
            return null;
        }
    }
}
