/*
 * Builds the docket form that DocketFormTemplate loads: a grid of four equal columns and six rows
 * in which each field spans two columns, giving two fields per row. Every binding is a bare path,
 * so values come from the item's BindingContext, and IsReadOnly is bound on each editable field so
 * one flag locks the whole form. Some fields share a cell (weight with source temperature in row
 * 1, the EU checkbox with species in row 2), and only their visibility bindings keep them from
 * overlapping. Delete, Cancel and Save sit in the last row.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MireVel.Views;

namespace MireVel.Pages
{
	public partial class DocketDetailsPage : ContentPage
	{
		private sealed partial class DocketFormTemplate
		{
			/// <summary>
			/// Returns a new grid on every call, so each docket item gets its own controls and
			/// bindings.
			/// </summary>
			internal object LoadDataTemplate()
			{
				// With four star columns, a ColumnSpan of 2 fills half the width. The six Auto
				// rows size to their content: numbers, quantity and weight, product and species,
				// grade and length, cmpt and set, then buttons.
				var grid = new Grid
				{
					Padding = new Thickness(20, 0, 20, 20),
					ColumnDefinitions = new ColumnDefinitionCollection(
						new ColumnDefinition(GridLength.Star),
						new ColumnDefinition(GridLength.Star),
						new ColumnDefinition(GridLength.Star),
						new ColumnDefinition(GridLength.Star)),
					ColumnSpacing = 20,
					RowDefinitions = new RowDefinitionCollection(
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto),
						new RowDefinition(GridLength.Auto))
				};

				// The top padding is 0, so this 20-unit margin, repeated on every field, supplies
				// the vertical spacing, including above row 0.
				var paperNoEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetColumnSpan(paperNoEntry, 2);
				paperNoEntry.SetValue(LabeledEntryView.AllowNumberFormatProperty, false);
				// The same IsReadOnly path appears on every editable field, so one view-model flag
				// locks them all.
				paperNoEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				paperNoEntry.SetBinding(LabeledEntryView.IsRequiredProperty, "IsPaperNoRequired");
				paperNoEntry.SetBinding(VisualElement.IsVisibleProperty, "IsPaperNoVisible");
				paperNoEntry.SetValue(LabeledEntryView.LabelProperty, "Paper No.");
				// Length limit and step are bound rather than fixed, so they can differ per
				// docket.
				paperNoEntry.SetBinding(LabeledEntryView.MaxLengthProperty, "PaperNoMaxLength");
				paperNoEntry.SetBinding(LabeledEntryView.StepProperty, "PaperNoStep");
				paperNoEntry.SetBinding(LabeledEntryView.TextProperty, "PaperNo");
				grid.Children.Add(paperNoEntry);

				// This field is display-only, with no IsReadOnly binding. The extra 10 units of
				// top margin and 20 of left margin offset it from the entry in the next cell.
				var electronicNoText = new LabeledTextView { Margin = new Thickness(20, 30, 0, 0) };
				Grid.SetColumn(electronicNoText, 2);
				Grid.SetColumnSpan(electronicNoText, 2);
				electronicNoText.SetBinding(VisualElement.IsVisibleProperty, "IsElectronicNoVisible");
				electronicNoText.SetValue(LabeledTextView.LabelProperty, "Electronic No.");
				electronicNoText.SetBinding(LabeledTextView.TextProperty, "ElectronicNoStr");
				// Start alignment keeps the text at the top of row 0 when the paper number entry
				// beside it is taller.
				electronicNoText.VerticalOptions = LayoutOptions.Start;
				grid.Children.Add(electronicNoText);

				var quantityEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(quantityEntry, 1);
				Grid.SetColumnSpan(quantityEntry, 2);
				quantityEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				quantityEntry.SetBinding(LabeledEntryView.IsRequiredProperty, "IsQtyRequired");
				// The label is built from UnitsDescription; a value of "Tonnes" shows "Quantity
				// (Tonnes)".
				quantityEntry.SetBinding(LabeledEntryView.LabelProperty, "UnitsDescription", stringFormat: "Quantity ({0})");
				// Unlike the paper number, quantity is bounded by a maximum value rather than a
				// length.
				quantityEntry.SetBinding(LabeledEntryView.MaxValueProperty, "QtyMaxValue");
				quantityEntry.SetBinding(LabeledEntryView.StepProperty, "QtyStep");
				quantityEntry.SetBinding(LabeledEntryView.TextProperty, "Quantity");
				grid.Children.Add(quantityEntry);

				// This field occupies the right half of row 1, the same cell as the source
				// temperature entry below.
				var kgEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(kgEntry, 1);
				Grid.SetColumn(kgEntry, 2);
				Grid.SetColumnSpan(kgEntry, 2);
				kgEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				kgEntry.SetBinding(VisualElement.IsVisibleProperty, "IsKgVisible");
				kgEntry.SetValue(LabeledEntryView.LabelProperty, "Weight (Kg)");
				kgEntry.SetBinding(LabeledEntryView.MaxValueProperty, "KgMaxValue");
				// The weight step is fixed at 1, where the other fields bind their step.
				kgEntry.SetValue(LabeledEntryView.StepProperty, (double?)1d);
				kgEntry.SetBinding(LabeledEntryView.TextProperty, "Kg");
				grid.Children.Add(kgEntry);

				// This field shares row 1, columns 2–3, with the weight entry; if both visibility
				// flags are true, the two are drawn in one cell.
				var sourceTempEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(sourceTempEntry, 1);
				Grid.SetColumn(sourceTempEntry, 2);
				Grid.SetColumnSpan(sourceTempEntry, 2);
				sourceTempEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				// Follows the Jo_ pattern used by the fields below: IsJoRequired_, IsJoVisible_,
				// JoStep_ and Jo_ paths sharing one suffix.
				sourceTempEntry.SetBinding(LabeledEntryView.IsRequiredProperty, "IsJoRequired_SRC_TEMP_C");
				sourceTempEntry.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_SRC_TEMP_C");
				sourceTempEntry.SetValue(LabeledEntryView.LabelProperty, "Source Temperature (°C)");
				sourceTempEntry.SetBinding(LabeledEntryView.MaxValueProperty, "SrcTempCMaxValue");
				sourceTempEntry.SetBinding(LabeledEntryView.StepProperty, "JoStep_SRC_TEMP_C");
				sourceTempEntry.SetBinding(LabeledEntryView.TextProperty, "Jo_SRC_TEMP_C");
				grid.Children.Add(sourceTempEntry);

				var productPicker = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(productPicker, 2);
				Grid.SetColumnSpan(productPicker, 2);
				productPicker.SetBinding(LabeledPickerView.IsReadOnlyProperty, "IsReadOnly");
				// Product is always marked required, unlike the other fields, whose required state
				// is bound.
				productPicker.SetValue(LabeledPickerView.IsRequiredProperty, true);
				productPicker.SetBinding(VisualElement.IsVisibleProperty, "IsProductVisible");
				productPicker.SetBinding(LabeledPickerView.ItemsSourceProperty, "Products");
				productPicker.SetValue(LabeledPickerView.LabelProperty, "Product");
				// Both the list and the selection come from the view model; the chosen item must
				// be one of Products to appear selected.
				productPicker.SetBinding(LabeledPickerView.SelectedItemProperty, "Product");
				grid.Children.Add(productPicker);

				// The checkbox shares row 2, columns 2–3, with the species picker.
				var euEligibleCheckBox = new LabeledCheckBoxView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(euEligibleCheckBox, 2);
				Grid.SetColumn(euEligibleCheckBox, 2);
				Grid.SetColumnSpan(euEligibleCheckBox, 2);
				// The help text is a constant and shows whatever the view model's state.
				euEligibleCheckBox.SetValue(LabeledCheckBoxView.HelpProperty, "Verbal confirmation from site operator required");
				euEligibleCheckBox.SetBinding(LabeledCheckBoxView.IsReadOnlyProperty, "IsReadOnly");
				euEligibleCheckBox.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_EU_ELIG");
				euEligibleCheckBox.SetValue(LabeledCheckBoxView.LabelProperty, "EU/GB Eligible");
				// The checked state reads from and writes to Jo_EU_ELIG.
				euEligibleCheckBox.SetBinding(LabeledCheckBoxView.ValueProperty, "Jo_EU_ELIG");
				grid.Children.Add(euEligibleCheckBox);

				// Same cell as the EU checkbox above; only their visibility bindings separate
				// them.
				var speciesPicker = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(speciesPicker, 2);
				Grid.SetColumn(speciesPicker, 2);
				Grid.SetColumnSpan(speciesPicker, 2);
				speciesPicker.SetBinding(LabeledPickerView.IsReadOnlyProperty, "IsReadOnly");
				speciesPicker.SetBinding(LabeledPickerView.IsRequiredProperty, "IsJoRequired_SPECIES");
				speciesPicker.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_SPECIES");
				speciesPicker.SetBinding(LabeledPickerView.ItemsSourceProperty, "Jos_SPECIES");
				speciesPicker.SetValue(LabeledPickerView.LabelProperty, "Species");
				speciesPicker.SetBinding(LabeledPickerView.SelectedItemProperty, "Jo_SPECIES");
				grid.Children.Add(speciesPicker);

				// Row 3 holds grade on the left and length on the right, both using the Jo_ picker
				// pattern.
				var gradePicker = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(gradePicker, 3);
				Grid.SetColumnSpan(gradePicker, 2);
				gradePicker.SetBinding(LabeledPickerView.IsReadOnlyProperty, "IsReadOnly");
				gradePicker.SetBinding(LabeledPickerView.IsRequiredProperty, "IsJoRequired_GRADE");
				gradePicker.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_GRADE");
				gradePicker.SetBinding(LabeledPickerView.ItemsSourceProperty, "Jos_GRADE");
				gradePicker.SetValue(LabeledPickerView.LabelProperty, "Grade");
				gradePicker.SetBinding(LabeledPickerView.SelectedItemProperty, "Jo_GRADE");
				grid.Children.Add(gradePicker);

				var lengthPicker = new LabeledPickerView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(lengthPicker, 3);
				Grid.SetColumn(lengthPicker, 2);
				Grid.SetColumnSpan(lengthPicker, 2);
				lengthPicker.SetBinding(LabeledPickerView.IsReadOnlyProperty, "IsReadOnly");
				lengthPicker.SetBinding(LabeledPickerView.IsRequiredProperty, "IsJoRequired_LENGTH");
				lengthPicker.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_LENGTH");
				lengthPicker.SetBinding(LabeledPickerView.ItemsSourceProperty, "Jos_LENGTH");
				lengthPicker.SetValue(LabeledPickerView.LabelProperty, "Length");
				lengthPicker.SetBinding(LabeledPickerView.SelectedItemProperty, "Jo_LENGTH");
				grid.Children.Add(lengthPicker);

				// Unlike quantity, this entry has no maximum value bound, only a step.
				var cmptEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(cmptEntry, 4);
				Grid.SetColumnSpan(cmptEntry, 2);
				cmptEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				cmptEntry.SetBinding(LabeledEntryView.IsRequiredProperty, "IsJoRequired_CMPT");
				cmptEntry.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_CMPT");
				cmptEntry.SetValue(LabeledEntryView.LabelProperty, "Cmpt");
				cmptEntry.SetBinding(LabeledEntryView.StepProperty, "JoStep_CMPT");
				cmptEntry.SetBinding(LabeledEntryView.TextProperty, "Jo_CMPT");
				grid.Children.Add(cmptEntry);

				// Set takes the right half of row 4, beside Cmpt.
				var setEntry = new LabeledEntryView { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(setEntry, 4);
				Grid.SetColumn(setEntry, 2);
				Grid.SetColumnSpan(setEntry, 2);
				setEntry.SetBinding(LabeledEntryView.IsReadOnlyProperty, "IsReadOnly");
				setEntry.SetBinding(LabeledEntryView.IsRequiredProperty, "IsJoRequired_SET");
				setEntry.SetBinding(VisualElement.IsVisibleProperty, "IsJoVisible_SET");
				setEntry.SetValue(LabeledEntryView.LabelProperty, "Set");
				setEntry.SetBinding(LabeledEntryView.StepProperty, "JoStep_SET");
				setEntry.SetBinding(LabeledEntryView.TextProperty, "Jo_SET");
				grid.Children.Add(setEntry);

				// Each button fills a single column of row 5: Delete in column 0, Cancel in 2,
				// Save in 3, with column 1 left empty.
				var deleteButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(deleteButton, 5);
				deleteButton.SetBinding(Button.CommandProperty, "DeleteCommand");
				deleteButton.SetBinding(VisualElement.IsVisibleProperty, "CanDelete");
				// A dynamic resource looks the style up by key at run time and follows it if the
				// resource is replaced; a missing key leaves the default style.
				deleteButton.SetDynamicResource(VisualElement.StyleProperty, "hollowWarningButtonStyle");
				deleteButton.Text = "Delete";
				grid.Children.Add(deleteButton);

				var cancelButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(cancelButton, 5);
				Grid.SetColumn(cancelButton, 2);
				cancelButton.SetBinding(Button.CommandProperty, "CancelCommand");
				// Cancel takes the secondary style, and Save below sets none, so Save keeps the
				// default button style.
				cancelButton.SetDynamicResource(VisualElement.StyleProperty, "secondaryButtonStyle");
				cancelButton.Text = "Cancel";
				grid.Children.Add(cancelButton);

				var saveButton = new Button { Margin = new Thickness(0, 20, 0, 0) };
				Grid.SetRow(saveButton, 5);
				Grid.SetColumn(saveButton, 3);
				// Save runs BeginSaveCommand; whether it can execute is left to the command.
				saveButton.SetBinding(Button.CommandProperty, "BeginSaveCommand");
				saveButton.Text = "Save";
				grid.Children.Add(saveButton);

				return grid;
			}
		}
	}
}
