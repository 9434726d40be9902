/*
 * Builds the settings screen in code: the constructor hands the view model to the page, and the
 * template builds a two-column grid of a message label, a truck picker and command buttons. Each
 * control binds by property name to whatever binding context the grid receives. Button styles are
 * looked up by key, first in the page's resources and then in the application's.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class SettingsPage : ContentPage
{
    // Page

    public SettingsPage(SettingsVm vm)
    {
        // The binding context is assigned before InitializeComponent, so the view model is already
        // in place when the page's elements are created and bound.
        BindingContext = vm;
        InitializeComponent();
    }

    /// <summary>
    /// The factory form calls BuildSettingsGrid each time the template is used, so every use gets a
    /// fresh grid and fresh controls rather than a shared instance.
    /// </summary>
    private DataTemplate CreateSettingsTemplate() => new DataTemplate(BuildSettingsGrid);

    private Grid BuildSettingsGrid()
    {
        // Rows 0 to 4 each hold one control spanning both columns, and row 5 puts Cancel and Save
        // side by side in the two equal-width star columns.
        var grid = new Grid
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
                new RowDefinition(GridLength.Auto)
            }
        };

        var messageLabel = new Label
        {
            Margin = new Thickness(0, 20, 0, 0),
            HorizontalOptions = LayoutOptions.Center
        };
        // No row is set, so the label stays in row 0.
        Grid.SetColumnSpan(messageLabel, 2);
        messageLabel.SetBinding(VisualElement.IsVisibleProperty, "IsMessageVisible");
        messageLabel.SetBinding(Label.TextProperty, "Message");
        grid.Children.Add(messageLabel);

        var truckPicker = new LabeledTruckPickerView
        {
            Margin = new Thickness(0, 20, 0, 0)
        };
        Grid.SetRow(truckPicker, 1);
        Grid.SetColumnSpan(truckPicker, 2);
        // The label text is a fixed literal, while Truck and Trucks follow the view model through
        // bindings.
        truckPicker.SetValue(LabeledTruckPickerView.LabelProperty, "Truck");
        truckPicker.SetBinding(LabeledTruckPickerView.SelectedTruckProperty, "Truck");
        truckPicker.SetBinding(LabeledTruckPickerView.TruckSourceProperty, "Trucks");
        grid.Children.Add(truckPicker);

        var setUpTagButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Style = FindResourceStyle("secondaryButtonStyle"),
            Text = "Set Up Tag"
        };
        Grid.SetRow(setUpTagButton, 2);
        Grid.SetColumnSpan(setUpTagButton, 2);
        setUpTagButton.SetBinding(Button.CommandProperty, "BeginSetUpTagCommand");
        grid.Children.Add(setUpTagButton);

        var changePasswordButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Style = FindResourceStyle("secondaryButtonStyle"),
            Text = "Change Password"
        };
        Grid.SetRow(changePasswordButton, 3);
        Grid.SetColumnSpan(changePasswordButton, 2);
        changePasswordButton.SetBinding(Button.CommandProperty, "BeginChangePasswordCommand");
        grid.Children.Add(changePasswordButton);

        var moreButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Style = FindResourceStyle("secondaryButtonStyle"),
            Text = "More"
        };
        Grid.SetRow(moreButton, 4);
        Grid.SetColumnSpan(moreButton, 2);
        moreButton.SetBinding(Button.CommandProperty, "ShowMoreMenuCommand");
        grid.Children.Add(moreButton);

        var cancelButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Style = FindResourceStyle("secondaryButtonStyle"),
            Text = "Cancel"
        };
        // Cancel has no column span and no column set, so it takes only column 0, leaving column 1
        // for Save.
        Grid.SetRow(cancelButton, 5);
        cancelButton.SetBinding(Button.CommandProperty, "CancelCommand");
        grid.Children.Add(cancelButton);

        var saveButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Text = "Save"
        };
        Grid.SetRow(saveButton, 5);
        Grid.SetColumn(saveButton, 1);
        saveButton.SetBinding(Button.CommandProperty, "SaveAndCloseCommand");
        grid.Children.Add(saveButton);

        return grid;
    }

    private Style FindResourceStyle(string key)
    {
        // If Application.Current is null, the ?? false makes the key count as not found, and a
        // value that is not a Style comes back as null through the as cast.
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
        {
            return value as Style;
        }

        return null;
    }
}
