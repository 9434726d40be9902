/*
 * Builds the settings form in code as a grid of four equal columns and five rows, with controls
 * bound by property name to a SettingsVm-shaped binding context. That context must be set on the
 * returned view or on an ancestor for the bindings to resolve. Top to bottom, the rows hold a
 * message label, a truck picker, two full-width action buttons, and a bottom row with More, Cancel
 * and Save. FindStyle supplies the button styles, checking the page's resources before the
 * application's.
 */
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.Services;
using MireVel.ViewModels;
using MireVel.Views;
using System.Diagnostics.Metrics;
using System.Dynamic;

namespace MireVel.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private View BuildSettingsFormTemplate()
        {
            // Four star columns let the bottom row place buttons at columns 0, 2 and 3 while other
            // controls span all four.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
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
                    new RowDefinition(GridLength.Auto)
                }
            };

            var messageLabel = new Label
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center
            };
            // No row is set, so the label stays in row 0, the grid default.
            Grid.SetColumnSpan(messageLabel, 4);
            // The label is shown only while IsMessageVisible is true; nameof keeps each binding
            // path in step with the view-model property name.
            messageLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SettingsVm.IsMessageVisible));
            messageLabel.SetBinding(Label.TextProperty, nameof(SettingsVm.Message));
            grid.Children.Add(messageLabel);

            var truckPicker = new LabeledTruckPickerView
            {
                Margin = new Thickness(0, 20, 0, 0)
            };
            Grid.SetRow(truckPicker, 1);
            Grid.SetColumnSpan(truckPicker, 4);
            // The label text is set once as a plain value, while the selected truck and the truck
            // list are bound.
            truckPicker.SetValue(LabeledTruckPickerView.LabelProperty, "Truck");
            truckPicker.SetBinding(LabeledTruckPickerView.SelectedTruckProperty, nameof(SettingsVm.Truck));
            truckPicker.SetBinding(LabeledTruckPickerView.TruckSourceProperty, nameof(SettingsVm.Trucks));
            grid.Children.Add(truckPicker);

            var setUpTagButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                Style = FindStyle("secondaryButtonStyle"),
                Text = "Set Up Tag"
            };
            Grid.SetRow(setUpTagButton, 2);
            Grid.SetColumnSpan(setUpTagButton, 4);
            setUpTagButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.BeginSetUpTagCommand));
            grid.Children.Add(setUpTagButton);

            var changePasswordButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                Style = FindStyle("secondaryButtonStyle"),
                Text = "Change Password"
            };
            Grid.SetRow(changePasswordButton, 3);
            Grid.SetColumnSpan(changePasswordButton, 4);
            changePasswordButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.BeginChangePasswordCommand));
            grid.Children.Add(changePasswordButton);

            var moreButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                Style = FindStyle("secondaryButtonStyle"),
                Text = "More"
            };
            // With no column span the More button fills only column 0, so column 1 of this row
            // stays empty.
            Grid.SetRow(moreButton, 4);
            moreButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.ShowMoreMenuCommand));
            grid.Children.Add(moreButton);

            var cancelButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                Style = FindStyle("secondaryButtonStyle"),
                Text = "Cancel"
            };
            Grid.SetRow(cancelButton, 4);
            Grid.SetColumn(cancelButton, 2);
            cancelButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.CancelCommand));
            grid.Children.Add(cancelButton);

            // Save has no explicit Style, so it keeps the default or implicit button style instead
            // of the secondary one.
            var saveButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                Text = "Save"
            };
            Grid.SetRow(saveButton, 4);
            Grid.SetColumn(saveButton, 3);
            saveButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.SaveAndCloseCommand));
            grid.Children.Add(saveButton);

            return grid;
        }

        /// <summary>
        /// Returns null when the key is absent from both dictionaries or the stored value is not a
        /// Style, since the as cast yields null; the button then has no explicit style.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value as Style;
            // Application.Current is checked for null before its resources are read.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as Style;
            return null;
        }
    }
}
