/*
 * Builds the cleaning edit form in code and returns it as one scrollable column. Each control is
 * created, bound by property name to a CleaningVm member, and added to the stack in on-screen
 * order. The date, pickers, bay entry and stepper hold the record's values. Three wrapper layouts
 * and two buttons take their visibility from view-model flags. The temperature label is the only
 * binding whose source is another control rather than the view model.
 */
using System;
using MireVel.ViewModels;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

/// <summary>
/// A plain-control form built in code; every binding is by path name only, so nothing resolves until a
/// BindingContext is set.
/// </summary>
public partial class CleaningDetailsPage : ContentPage
{
    /// <summary>
    /// Without a BindingContext all fields stay empty and every button does nothing until one is
    /// assigned.
    /// </summary>
    private View CreateEditContent()
    {
        // This top Cancel runs the same CancelCommand as the lower one, but is shown only while
        // IsPageModal is true.
        var topCancelButton = new Button { Text = "Cancel" };
        topCancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));
        topCancelButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsPageModal));

        var Performed = new DatePicker();
        Performed.SetBinding(DatePicker.DateProperty, nameof(CleaningVm.Performed));

        var LobPicker = new Picker { Title = "Line of Business" };
        // The item list and the selected item are separate bindings, so a Lob value that is not
        // among Lobs leaves the picker showing no selection.
        LobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.Lobs));
        LobPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Lob));

        var TypePicker = new Picker { Title = "Type" };
        TypePicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.Types));
        TypePicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Type));

        // Both trailer pickers share the TrailerLobs list but write to their own properties,
        // Trailer1Lob and Trailer2Lob, so choosing in one never changes the other.
        var TrailerLobPicker = new Picker { Title = "Trailer 1 Line of Business" };
        TrailerLobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.TrailerLobs));
        TrailerLobPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer1Lob));

        var Trailer2LobPicker = new Picker { Title = "Trailer 2 Line of Business" };
        Trailer2LobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.TrailerLobs));
        Trailer2LobPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer2Lob));

        var ChemicalPicker = new Picker { Title = "Chemical" };
        ChemicalPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.Chemicals));
        ChemicalPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Chemical));
        // The picker is wrapped so that one visibility binding on IsChemicalRequired hides the
        // whole section.
        var ChemicalLayout = new VerticalStackLayout { Children = { ChemicalPicker } };
        ChemicalLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsChemicalRequired));

        // Increment 1 moves the temperature one whole degree per tap, and Maximum comes from
        // TemperatureCMaxValue, so the stepper keeps Value within its minimum and that maximum.
        var TemperatureStepper = new Stepper { Increment = 1 };
        TemperatureStepper.SetBinding(Stepper.MaximumProperty, nameof(CleaningVm.TemperatureCMaxValue));
        TemperatureStepper.SetBinding(Stepper.ValueProperty, nameof(CleaningVm.TemperatureC));
        var TemperatureLabel = new Label();
        // The label reads the stepper's own Value, so it updates on every tap; with Value 60 it
        // shows "Temperature (C): 60".
        TemperatureLabel.SetBinding(Label.TextProperty, new Binding(nameof(Stepper.Value), stringFormat: "Temperature (C): {0}", source: TemperatureStepper));
        var TemperatureLayout = new VerticalStackLayout { Children = { TemperatureLabel, TemperatureStepper } };
        // Label and stepper are hidden together when IsTemperatureCRequired is false.
        TemperatureLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsTemperatureCRequired));

        var TitrationsPicker = new Picker { Title = "Titration" };
        TitrationsPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.Titrations));
        TitrationsPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Titration));
        var TitrationLayout = new VerticalStackLayout { Children = { TitrationsPicker } };
        // Titration visibility follows IsTitrationVisible, a separate flag from the one that
        // governs the chemical section.
        TitrationLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsTitrationVisible));

        var BayEntry = new Entry { Placeholder = "Bay" };
        BayEntry.SetBinding(Entry.TextProperty, nameof(CleaningVm.Bay));

        var LocationPicker = new Picker { Title = "Location" };
        LocationPicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.Locations));
        LocationPicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Location));

        // As with the trailer lines of business, one TrailerIssues list feeds both issue pickers,
        // while each keeps its own selection.
        var TrailerIssuePicker = new Picker { Title = "Trailer 1 Issue" };
        TrailerIssuePicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.TrailerIssues));
        TrailerIssuePicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer1Issue));

        var Trailer2IssuePicker = new Picker { Title = "Trailer 2 Issue" };
        Trailer2IssuePicker.SetBinding(Picker.ItemsSourceProperty, nameof(CleaningVm.TrailerIssues));
        Trailer2IssuePicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer2Issue));

        var deleteButton = new Button { Text = "Delete" };
        // The command is bound whether or not the button is shown, and CanDelete only controls its
        // visibility.
        deleteButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.DeleteCommand));
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.CanDelete));

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.BeginSaveCommand));

        // Hidden sections stay in the list but take no space in the stack, so toggling a flag
        // collapses or restores only that slot.
        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 10,
                Spacing = 8,
                Children =
                {
                    topCancelButton,
                    Performed,
                    LobPicker,
                    TypePicker,
                    TrailerLobPicker,
                    Trailer2LobPicker,
                    ChemicalLayout,
                    TemperatureLayout,
                    TitrationLayout,
                    BayEntry,
                    LocationPicker,
                    TrailerIssuePicker,
                    Trailer2IssuePicker,
                    deleteButton,
                    cancelButton,
                    saveButton
                }
            }
        };
    }
}
