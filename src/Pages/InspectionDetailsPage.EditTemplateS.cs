/*
 * Builds the inspection edit form in code as a two-column Grid of eight auto-height rows: a
 * date-time picker on row 0, five labeled pickers on rows 1 to 5, a delete button on row 6, and
 * cancel and save side by side on row 7. Each control gets its values and commands only through
 * bindings to property names on the grid's BindingContext. The method sets no context itself, so
 * those names must exist on whatever object the hosting view supplies.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MireVel.Views;

namespace MireVel.Pages {

    public partial class InspectionDetailsPage : ContentPage {

        private sealed partial class InspectionFormTemplate
        {
            internal object LoadDataTemplate() {
                var grid = new Grid
                {
                    Padding = new Thickness(20, 0, 20, 20),
                    ColumnSpacing = 20,
                };
                // Two equal star columns let cancel and save split row 7 evenly, while every other
                // control spans both.
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                // One auto row per control row, 0 through 7, so each row is as tall as its
                // content.
                for (int row = 0; row < 8; row++)
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var performedPicker = new LabeledDateTimePickerView { Margin = new Thickness(0, 20, 0, 0) };
                // No row is set, so this picker stays in the default row 0.
                Grid.SetColumnSpan(performedPicker, 2);
                performedPicker.SetBinding(LabeledDateTimePickerView.DateTimeProperty, "Performed");
                performedPicker.SetValue(LabeledDateTimePickerView.IsRequiredProperty, true);
                performedPicker.SetValue(LabeledDateTimePickerView.LabelProperty, "Performed");
                grid.Children.Add(performedPicker);

                // Local helper that captures grid and adds one full-width picker on the given row,
                // with items bound to itemsPath and the selection bound to selectedPath.
                // IsRequired is set only when true; otherwise the view's own default applies.
                void AddPicker(int row, bool isRequired, string itemsPath, string label, string selectedPath)
                {
                    var picker = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
                    Grid.SetRow(picker, row);
                    Grid.SetColumnSpan(picker, 2);
                    if (isRequired)
                        picker.SetValue(LabeledPickerView.IsRequiredProperty, true);
                    picker.SetBinding(LabeledPickerView.ItemsSourceProperty, itemsPath);
                    picker.SetValue(LabeledPickerView.LabelProperty, label);
                    picker.SetBinding(LabeledPickerView.SelectedItemProperty, selectedPath);
                    grid.Children.Add(picker);
                }

                AddPicker(1, true, "Lobs", "Work Type", "Lob");
                AddPicker(2, true, "TrailerLobs", "Trailer 1", "Trailer1Lob");
                // Shares the TrailerLobs list with Trailer 1 but stores into its own property, and
                // is the only picker here not marked required.
                AddPicker(3, false, "TrailerLobs", "Trailer 2", "Trailer2Lob");
                AddPicker(4, true, "Types", "Type", "Type");
                AddPicker(5, true, "Locations", "Location", "Location");

                var deleteButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
                Grid.SetRow(deleteButton, 6);
                Grid.SetColumnSpan(deleteButton, 2);
                deleteButton.SetBinding(Button.CommandProperty, "DeleteCommand");
                // Whether Delete is shown follows CanDelete on the bound object.
                deleteButton.SetBinding(VisualElement.IsVisibleProperty, "CanDelete");
                // The style is a dynamic resource, so the button uses whatever style the key
                // resolves to at runtime.
                deleteButton.SetDynamicResource(VisualElement.StyleProperty, "hollowWarningButtonStyle");
                deleteButton.Text = "Delete";
                grid.Children.Add(deleteButton);

                var cancelButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
                // No column is set, so Cancel takes column 0, beside Save in column 1.
                Grid.SetRow(cancelButton, 7);
                cancelButton.SetBinding(Button.CommandProperty, "CancelCommand");
                cancelButton.SetDynamicResource(VisualElement.StyleProperty, "secondaryButtonStyle");
                cancelButton.Text = "Cancel";
                grid.Children.Add(cancelButton);

                var saveButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
                Grid.SetRow(saveButton, 7);
                Grid.SetColumn(saveButton, 1);
                saveButton.SetBinding(Button.CommandProperty, "SaveAndCloseCommand");
                saveButton.Text = "Save";
                grid.Children.Add(saveButton);

                return grid;
            }
        }
    }
}
