/*
 * Builds the cleaning edit form in code as a two-column grid of fifteen auto-height rows, filled
 * top to bottom with a date picker, labelled pickers, entries and buttons. Every control binds by
 * property-path string to members named after CleaningVm, so values, option lists and commands
 * come from whatever binding context the page holds. CreatePicker and AddFullRow keep the field
 * rows uniform, and FindStyle resolves named button styles from page or application resources.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    private object CreateCleaningForm()
    {
        var grid = new Grid
        {
            Padding = new Thickness(20, 0, 20, 20),
            ColumnSpacing = 20,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // One row for each index 0 to 14 used below; adding a field means adding a row and
        // shifting the later indices.
        for (var row = 0; row < 15; row++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // This top Cancel shows only while IsPageModal is true; the Cancel in row 14 is always
        // shown and runs the same CancelCommand.
        var topCancelButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
        topCancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));
        topCancelButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsPageModal));
        // FindStyle returns null for a missing key, which leaves the button with no style set
        // here.
        topCancelButton.Style = FindStyle("secondaryButtonStyle");
        topCancelButton.Text = "Cancel";
        AddFullRow(grid, topCancelButton, 0);

        var performedPicker = new LabeledDateTimePickerView();
        performedPicker.SetBinding(LabeledDateTimePickerView.DateTimeProperty, nameof(CleaningVm.Performed));
        // Fixed required flags use SetValue; the chemical and temperature flags below are bound so
        // the view model can switch them.
        performedPicker.SetValue(LabeledDateTimePickerView.IsRequiredProperty, true);
        performedPicker.SetValue(LabeledDateTimePickerView.LabelProperty, "Performed");
        AddFullRow(grid, performedPicker, 1);

        var lobPicker = CreatePicker("Work Type", nameof(CleaningVm.Lobs), nameof(CleaningVm.Lob));
        lobPicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        AddFullRow(grid, lobPicker, 2);

        var typePicker = CreatePicker("Cleaning Type", nameof(CleaningVm.Types), nameof(CleaningVm.Type));
        typePicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        AddFullRow(grid, typePicker, 3);

        var trailer1Picker = CreatePicker("Trailer 1", nameof(CleaningVm.TrailerLobs), nameof(CleaningVm.Trailer1Lob));
        trailer1Picker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        AddFullRow(grid, trailer1Picker, 4);

        // Shares the TrailerLobs list with Trailer 1 but, unlike it, is not marked required.
        var trailer2Picker = CreatePicker("Trailer 2", nameof(CleaningVm.TrailerLobs), nameof(CleaningVm.Trailer2Lob));
        AddFullRow(grid, trailer2Picker, 5);

        var chemicalPicker = CreatePicker("Chemical", nameof(CleaningVm.Chemicals), nameof(CleaningVm.Chemical));
        chemicalPicker.SetBinding(LabeledPickerView.IsRequiredProperty, nameof(CleaningVm.IsChemicalRequired));
        AddFullRow(grid, chemicalPicker, 6);

        var temperatureEntry = new LabeledEntryView();
        temperatureEntry.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(CleaningVm.IsTemperatureCRequired));
        temperatureEntry.SetValue(LabeledEntryView.LabelProperty, "Temperature (°C)");
        // Both the upper limit and the required flag come from the view model, while the step
        // stays fixed at one degree.
        temperatureEntry.SetBinding(LabeledEntryView.MaxValueProperty, nameof(CleaningVm.TemperatureCMaxValue));
        temperatureEntry.SetValue(LabeledEntryView.StepProperty, (double?)1d);
        temperatureEntry.SetBinding(LabeledEntryView.TextProperty, nameof(CleaningVm.TemperatureC));
        AddFullRow(grid, temperatureEntry, 7);

        var titrationPicker = CreatePicker("Titration", nameof(CleaningVm.Titrations), nameof(CleaningVm.Titration));
        titrationPicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        // Marked required, but the view model can hide the picker through IsTitrationVisible.
        titrationPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsTitrationVisible));
        AddFullRow(grid, titrationPicker, 8);

        var bayEntry = new LabeledEntryView();
        bayEntry.SetValue(LabeledEntryView.IsRequiredProperty, true);
        bayEntry.SetValue(LabeledEntryView.LabelProperty, "Bay");
        bayEntry.SetBinding(LabeledEntryView.TextProperty, nameof(CleaningVm.Bay));
        AddFullRow(grid, bayEntry, 9);

        var locationPicker = CreatePicker("Location", nameof(CleaningVm.Locations), nameof(CleaningVm.Location));
        locationPicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        AddFullRow(grid, locationPicker, 10);

        var trailer1IssuePicker = CreatePicker("Trailer 1 Issue", nameof(CleaningVm.TrailerIssues), nameof(CleaningVm.Trailer1Issue));
        AddFullRow(grid, trailer1IssuePicker, 11);

        var trailer2IssuePicker = CreatePicker("Trailer 2 Issue", nameof(CleaningVm.TrailerIssues), nameof(CleaningVm.Trailer2Issue));
        AddFullRow(grid, trailer2IssuePicker, 12);

        var deleteButton = new Button();
        deleteButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.DeleteCommand));
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.CanDelete));
        deleteButton.Style = FindStyle("hollowWarningButtonStyle");
        deleteButton.Text = "Delete";
        AddFullRow(grid, deleteButton, 13);

        var cancelButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
        cancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));
        cancelButton.Style = FindStyle("secondaryButtonStyle");
        cancelButton.Text = "Cancel";
        // Cancel and Save share row 14, one per column, so they skip AddFullRow and set their own
        // top margin.
        grid.Add(cancelButton, 0, 14);

        var saveButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
        saveButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.BeginSaveCommand));
        saveButton.Text = "Save";
        grid.Add(saveButton, 1, 14);

        return grid;
    }

    /// <summary>
    /// Binds the option list and the selection by the given paths and sets a fixed label; callers
    /// set IsRequired themselves where needed.
    /// </summary>
    private static LabeledPickerView CreatePicker(string label, string itemsPath, string selectedPath)
    {
        var picker = new LabeledPickerView();
        picker.SetBinding(LabeledPickerView.ItemsSourceProperty, itemsPath);
        picker.SetValue(LabeledPickerView.LabelProperty, label);
        picker.SetBinding(LabeledPickerView.SelectedItemProperty, selectedPath);
        return picker;
    }

    private static void AddFullRow(Grid grid, View view, int row)
    {
        // Replaces any margin the caller set, so every full-width row gets the same 20-unit top
        // gap.
        view.Margin = new Thickness(0, 20, 0, 0);
        grid.Add(view, 0, row);
        // Spans both columns so the view fills the width that the two bottom buttons split.
        Grid.SetColumnSpan(view, 2);
    }

    private Style FindStyle(string key)
    {
        // Page resources are searched first; only when that lookup fails is the application
        // dictionary tried, so a page entry overrides an app entry with the same key. A value that
        // is not a Style gives null.
        if (Resources.TryGetValue(key, out var value) || Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as Style;
        return null;
    }
}
