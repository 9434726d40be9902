/*
 * Builds the inspection edit form in code. Each read of InspectionTemplate returns a template
 * whose views come from CreateInspectionView, which places controls on a four-column, four-row
 * grid. CreatePicker makes five of the six pickers and gives each one a two-column span. All
 * bindings are set by property path, so they resolve against whatever binding context is assigned
 * to the template's view.
 */
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class InspectionDetailsPage : ContentPage
{
    /// <summary>
    /// Each read of this property creates a new DataTemplate, and every view that template produces
    /// is built fresh by CreateInspectionView.
    /// </summary>
    private DataTemplate InspectionTemplate => new DataTemplate(CreateInspectionView);

	/// <summary>
	/// Edit form for one inspection: a date-time picker, five pickers and the Delete, Cancel and
	/// Save buttons, all bound to an InspectionVm context.
	/// </summary>
    private View CreateInspectionView()
    {
        // The four equal star columns let each two-column span take half the width, and the rows
        // size to their content. Rows 0 to 2 hold the pickers in pairs, and row 3 holds the
        // buttons.
        var grid = new Grid
        {
            Padding = new Thickness(20),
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
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 20
        };

        var performedPicker = new LabeledDateTimePickerView();
        // No row or column is set, so the picker sits at row 0, column 0, and shares the first row
        // with Work Type at column 2.
        Grid.SetColumnSpan(performedPicker, 2);
        performedPicker.SetBinding(LabeledDateTimePickerView.DateTimeProperty, nameof(InspectionVm.Performed));
        performedPicker.IsRequired = true;
        performedPicker.Label = "Performed";
        grid.Children.Add(performedPicker);

        // The last two arguments are the row and then the column. For example, Trailer 1 lands at
        // row 1, column 0 and spans columns 0 and 1.
        grid.Children.Add(CreatePicker("Work Type", nameof(InspectionVm.Lobs), nameof(InspectionVm.Lob), true, 0, 2));
        grid.Children.Add(CreatePicker("Trailer 1", nameof(InspectionVm.TrailerLobs), nameof(InspectionVm.Trailer1Lob), true, 1, 0));
        grid.Children.Add(CreatePicker("Trailer 2", nameof(InspectionVm.TrailerLobs), nameof(InspectionVm.Trailer2Lob), false, 1, 2));
        grid.Children.Add(CreatePicker("Type", nameof(InspectionVm.Types), nameof(InspectionVm.Type), true, 2, 0));
        grid.Children.Add(CreatePicker("Location", nameof(InspectionVm.Locations), nameof(InspectionVm.Location), true, 2, 2));

        var deleteButton = new Button();
        Grid.SetRow(deleteButton, 3);
        deleteButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.DeleteCommand));
        // Delete is hidden when CanDelete is false. Cancel and Save keep columns 2 and 3 either
        // way.
        deleteButton.SetBinding(IsVisibleProperty, nameof(InspectionVm.CanDelete));
        deleteButton.Style = FindStyle("hollowWarningButtonStyle");
        deleteButton.Text = "Delete";
        grid.Children.Add(deleteButton);

        var cancelButton = new Button();
        Grid.SetRow(cancelButton, 3);
        Grid.SetColumn(cancelButton, 2);
        cancelButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.CancelCommand));
        cancelButton.Style = FindStyle("secondaryButtonStyle");
        cancelButton.Text = "Cancel";
        grid.Children.Add(cancelButton);

        var saveButton = new Button();
        Grid.SetRow(saveButton, 3);
        Grid.SetColumn(saveButton, 3);
        // No style is set here, so Save uses whatever default button style applies.
        saveButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.SaveAndCloseCommand));
        saveButton.Text = "Save";
        grid.Children.Add(saveButton);

        return grid;
    }

    private static LabeledPickerView CreatePicker(string label, string itemsPath, string selectedPath, bool isRequired, int row, int column)
    {
        var picker = new LabeledPickerView();
        Grid.SetRow(picker, row);
        Grid.SetColumn(picker, column);
        Grid.SetColumnSpan(picker, 2);
        // IsRequired is set only when the flag is true; otherwise it is left untouched, as for
        // Trailer 2.
        if (isRequired)
            picker.SetValue(LabeledPickerView.IsRequiredProperty, true);
        picker.SetBinding(LabeledPickerView.ItemsSourceProperty, itemsPath);
        picker.SetValue(LabeledPickerView.LabelProperty, label);
        picker.SetBinding(LabeledPickerView.SelectedItemProperty, selectedPath);
        return picker;
    }
}
