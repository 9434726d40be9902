/*
 * Builds, in code, the editing form for a single docket: a two-column grid of twelve auto-sized
 * rows holding labeled entry, picker and check-box views, followed by Delete, Cancel and Save
 * buttons. Each control binds by property name to DocketVm, and nothing here sets a binding
 * context, so the fields stay empty until a context with those properties reaches the grid from
 * its parent. Read-only state, required flags, visibility, limits, steps, pick lists and commands
 * all come from the view model. Labels and a few fixed settings are set directly on the controls.
 */
using MireVel.ViewModels;
using MireVel.Views;
using Microsoft.Maui.Controls.StyleSheets;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace MireVel.Pages;

public partial class DocketDetailsPage : ContentPage
{
    /// <summary>
    /// Each call returns a new Grid with its own controls, so no view instance is shared between
    /// callers. Row indexes are hard-coded, so adding a field means moving every later Grid.SetRow
    /// call and raising the row count below to match.
    /// </summary>
    private static Grid CreateDocketTemplate()
    {
        // Both columns are Star, so each takes half the width. Only the Cancel and Save pair uses
        // them separately; every other control spans both columns.
        var grid = new Grid
        {
            Padding = new Thickness(20, 0, 20, 20),
            ColumnSpacing = 20,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
        };
        // Twelve Auto rows match the highest row index used, 11. A row whose controls are all
        // hidden has no content to measure, so it collapses to zero height and the visible fields
        // close up.
        for (var row = 0; row < 12; row++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // This is a display-only text view, not an entry, so the electronic number cannot be
        // edited here whatever IsReadOnly holds. It has no Grid.SetRow call, so it sits in row 0.
        var electronicNo = new LabeledTextView
        {
            Margin = new Thickness(20, 30, 0, 0),
            VerticalOptions = LayoutOptions.Start,
        };
        Grid.SetColumnSpan(electronicNo, 2);
        // nameof only yields the string "IsElectronicNoVisible". It keeps the path in step with a
        // rename of the property, but the binding is still resolved by name at run time against
        // whatever the context is.
        electronicNo.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsElectronicNoVisible));
        electronicNo.SetValue(LabeledTextView.LabelProperty, "Electronic No.");
        electronicNo.SetBinding(LabeledTextView.TextProperty, nameof(DocketVm.ElectronicNoStr));
        grid.Children.Add(electronicNo);

        var paperNo = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(paperNo, 1);
        Grid.SetColumnSpan(paperNo, 2);
        // Turning number formatting off keeps the paper number as typed, while MaxLength and Step
        // still come from the view model.
        paperNo.SetValue(LabeledEntryView.AllowNumberFormatProperty, false);
        paperNo.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        paperNo.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(DocketVm.IsPaperNoRequired));
        paperNo.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsPaperNoVisible));
        paperNo.SetValue(LabeledEntryView.LabelProperty, "Paper No.");
        paperNo.SetBinding(LabeledEntryView.MaxLengthProperty, nameof(DocketVm.PaperNoMaxLength));
        paperNo.SetBinding(LabeledEntryView.StepProperty, nameof(DocketVm.PaperNoStep));
        paperNo.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.PaperNo));
        grid.Children.Add(paperNo);

        var quantity = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(quantity, 2);
        Grid.SetColumnSpan(quantity, 2);
        quantity.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        quantity.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(DocketVm.IsQtyRequired));
        // The label is built from the view model by stringFormat, so a UnitsDescription of
        // "tonnes" shows as "Quantity (tonnes)". The label follows the property whenever it raises
        // a change.
        quantity.SetBinding(LabeledEntryView.LabelProperty, new Binding(nameof(DocketVm.UnitsDescription), stringFormat: "Quantity ({0})"));
        quantity.SetBinding(LabeledEntryView.MaxValueProperty, nameof(DocketVm.QtyMaxValue));
        quantity.SetBinding(LabeledEntryView.StepProperty, nameof(DocketVm.QtyStep));
        quantity.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.Quantity));
        grid.Children.Add(quantity);

        // Weight has no required binding; like the other fields it is read-only with the docket.
        var weight = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(weight, 3);
        Grid.SetColumnSpan(weight, 2);
        weight.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        // Weight and source temperature both use row 3. Which one the user sees depends only on
        // IsKgVisible and IsJoVisible_SRC_TEMP_C.
        weight.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsKgVisible));
        weight.SetValue(LabeledEntryView.LabelProperty, "Weight (Kg)");
        weight.SetBinding(LabeledEntryView.MaxValueProperty, nameof(DocketVm.KgMaxValue));
        // The d suffix makes the boxed value a double. A bare 1 would box an int, which does not
        // match a double-typed bindable property.
        weight.SetValue(LabeledEntryView.StepProperty, (double?)1d);
        weight.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.Kg));
        grid.Children.Add(weight);

        var sourceTemperature = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(sourceTemperature, 3);
        Grid.SetColumnSpan(sourceTemperature, 2);
        sourceTemperature.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        // The Jo_-prefixed properties each pair a required flag, a visibility flag, an optional
        // step and a value per field code, here SRC_TEMP_C. The later fields follow the same
        // pattern with their own codes.
        sourceTemperature.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_SRC_TEMP_C));
        sourceTemperature.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_SRC_TEMP_C));
        sourceTemperature.SetValue(LabeledEntryView.LabelProperty, "Source Temperature (°C)");
        sourceTemperature.SetBinding(LabeledEntryView.MaxValueProperty, nameof(DocketVm.SrcTempCMaxValue));
        sourceTemperature.SetBinding(LabeledEntryView.StepProperty, nameof(DocketVm.JoStep_SRC_TEMP_C));
        sourceTemperature.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.Jo_SRC_TEMP_C));
        grid.Children.Add(sourceTemperature);

        var product = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(product, 4);
        Grid.SetColumnSpan(product, 2);
        product.SetBinding(LabeledPickerView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        // Product is the only picker whose required flag is fixed to true rather than bound. It is
        // still hidden whenever IsProductVisible is false.
        product.SetValue(LabeledPickerView.IsRequiredProperty, true);
        product.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsProductVisible));
        product.SetBinding(LabeledPickerView.ItemsSourceProperty, nameof(DocketVm.Products));
        product.SetValue(LabeledPickerView.LabelProperty, "Product");
        product.SetBinding(LabeledPickerView.SelectedItemProperty, nameof(DocketVm.Product));
        grid.Children.Add(product);

        var euEligible = new LabeledCheckBoxView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(euEligible, 5);
        Grid.SetColumnSpan(euEligible, 2);
        // The help text is a fixed string, shown alongside the check box rather than bound to the
        // view model.
        euEligible.SetValue(LabeledCheckBoxView.HelpProperty, "Verbal confirmation from site operator required");
        euEligible.SetBinding(LabeledCheckBoxView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        euEligible.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_EU_ELIG));
        euEligible.SetValue(LabeledCheckBoxView.LabelProperty, "EU/GB Eligible");
        // The check box writes through ValueProperty, so ticking it updates Jo_EU_ELIG if the
        // binding is two-way, which depends on LabeledCheckBoxView's property definition.
        euEligible.SetBinding(LabeledCheckBoxView.ValueProperty, nameof(DocketVm.Jo_EU_ELIG));
        grid.Children.Add(euEligible);

        var species = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
        // Species shares row 5 with the EU/GB check box, each shown by its own visibility
        // property.
        Grid.SetRow(species, 5);
        Grid.SetColumnSpan(species, 2);
        species.SetBinding(LabeledPickerView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        species.SetBinding(LabeledPickerView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_SPECIES));
        species.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_SPECIES));
        // The picker's choices come from Jos_SPECIES and the chosen item goes to Jo_SPECIES. Grade
        // and length below repeat this list-and-selection pairing with their own codes.
        species.SetBinding(LabeledPickerView.ItemsSourceProperty, nameof(DocketVm.Jos_SPECIES));
        species.SetValue(LabeledPickerView.LabelProperty, "Species");
        species.SetBinding(LabeledPickerView.SelectedItemProperty, nameof(DocketVm.Jo_SPECIES));
        grid.Children.Add(species);

        var grade = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(grade, 6);
        Grid.SetColumnSpan(grade, 2);
        grade.SetBinding(LabeledPickerView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        grade.SetBinding(LabeledPickerView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_GRADE));
        grade.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_GRADE));
        grade.SetBinding(LabeledPickerView.ItemsSourceProperty, nameof(DocketVm.Jos_GRADE));
        grade.SetValue(LabeledPickerView.LabelProperty, "Grade");
        grade.SetBinding(LabeledPickerView.SelectedItemProperty, nameof(DocketVm.Jo_GRADE));
        grid.Children.Add(grade);

        var length = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(length, 7);
        Grid.SetColumnSpan(length, 2);
        length.SetBinding(LabeledPickerView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        length.SetBinding(LabeledPickerView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_LENGTH));
        length.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_LENGTH));
        length.SetBinding(LabeledPickerView.ItemsSourceProperty, nameof(DocketVm.Jos_LENGTH));
        length.SetValue(LabeledPickerView.LabelProperty, "Length");
        length.SetBinding(LabeledPickerView.SelectedItemProperty, nameof(DocketVm.Jo_LENGTH));
        grid.Children.Add(length);

        // Compartment and set are entry fields with a bound step but no maximum or length limit
        // set here.
        var compartment = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(compartment, 8);
        Grid.SetColumnSpan(compartment, 2);
        compartment.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        compartment.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_CMPT));
        compartment.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_CMPT));
        compartment.SetValue(LabeledEntryView.LabelProperty, "Cmpt");
        compartment.SetBinding(LabeledEntryView.StepProperty, nameof(DocketVm.JoStep_CMPT));
        compartment.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.Jo_CMPT));
        grid.Children.Add(compartment);

        var set = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(set, 9);
        Grid.SetColumnSpan(set, 2);
        set.SetBinding(LabeledEntryView.IsReadOnlyProperty, nameof(DocketVm.IsReadOnly));
        set.SetBinding(LabeledEntryView.IsRequiredProperty, nameof(DocketVm.IsJoRequired_SET));
        set.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.IsJoVisible_SET));
        set.SetValue(LabeledEntryView.LabelProperty, "Set");
        set.SetBinding(LabeledEntryView.StepProperty, nameof(DocketVm.JoStep_SET));
        set.SetBinding(LabeledEntryView.TextProperty, nameof(DocketVm.Jo_SET));
        grid.Children.Add(set);

        var deleteButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Text = "Delete",
        };
        Grid.SetRow(deleteButton, 10);
        Grid.SetColumnSpan(deleteButton, 2);
        // Delete runs DeleteCommand and is shown only while CanDelete is true. The command's own
        // CanExecute can still disable it while it is visible.
        deleteButton.SetBinding(Button.CommandProperty, nameof(DocketVm.DeleteCommand));
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DocketVm.CanDelete));
        // A dynamic resource looks up the style key at run time in the app's resources. If that
        // resource is replaced, the button picks up the new style.
        deleteButton.SetDynamicResource(VisualElement.StyleProperty, "hollowWarningButtonStyle");
        grid.Children.Add(deleteButton);

        var cancelButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Text = "Cancel",
        };
        // Cancel stays in column 0 with no span, so it shares row 11 with Save in column 1, one
        // button per half.
        Grid.SetRow(cancelButton, 11);
        cancelButton.SetBinding(Button.CommandProperty, nameof(DocketVm.CancelCommand));
        cancelButton.SetDynamicResource(VisualElement.StyleProperty, "secondaryButtonStyle");
        grid.Children.Add(cancelButton);

        var saveButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            Text = "Save",
        };
        Grid.SetRow(saveButton, 11);
        Grid.SetColumn(saveButton, 1);
        // Save runs BeginSaveCommand. It has no visibility binding, so it is shown even when the
        // docket is read-only; whether it does anything then depends on the command.
        saveButton.SetBinding(Button.CommandProperty, nameof(DocketVm.BeginSaveCommand));
        grid.Children.Add(saveButton);

        // The caller gets the grid with bindings attached but not yet resolved. They take effect
        // once the grid gets a binding context of type DocketVm.
        return grid;
    }
}
