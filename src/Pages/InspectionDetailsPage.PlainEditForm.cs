/*
 * Builds, in code, a vertical form of one date picker, five pickers and three buttons, each bound
 * by property name to an InspectionVm. No binding names a source, so each resolves against the
 * BindingContext that the controls inherit from the returned layout. That context must expose the
 * named properties and commands, or the controls show defaults.
 */
#nullable disable
using Microsoft.Maui.Controls;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class InspectionDetailsPage
{
    private View CreateInspectionForm()
    {
        var performedPicker = new DatePicker();
        // Two-way, so a date chosen here is written back to Performed.
        performedPicker.SetBinding(DatePicker.DateProperty, nameof(InspectionVm.Performed), BindingMode.TwoWay);

        var lobPicker = new Picker();
        lobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Lobs));
        // A Lob value that is not in Lobs leaves the picker with no visible selection.
        lobPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Lob), BindingMode.TwoWay);

        var trailer1Picker = new Picker();
        // Both trailer pickers list the same TrailerLobs but write to separate properties, so the
        // same value can be picked twice.
        trailer1Picker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.TrailerLobs));
        trailer1Picker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Trailer1Lob), BindingMode.TwoWay);

        var trailer2Picker = new Picker();
        trailer2Picker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.TrailerLobs));
        trailer2Picker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Trailer2Lob), BindingMode.TwoWay);

        var typePicker = new Picker();
        typePicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Types));
        typePicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Type), BindingMode.TwoWay);

        var locationPicker = new Picker();
        locationPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Locations));
        locationPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Location), BindingMode.TwoWay);

        var deleteButton = new Button();
        deleteButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.DeleteCommand));
        // CanDelete hides the button entirely rather than just disabling it.
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(InspectionVm.CanDelete));

        var cancelButton = new Button();
        cancelButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.CancelCommand));

        var saveButton = new Button();
        saveButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.SaveAndCloseCommand));

        // The order of Children is the top-to-bottom order on screen.
        return new VerticalStackLayout
        {
            Children =
            {
                performedPicker,
                lobPicker,
                trailer1Picker,
                trailer2Picker,
                typePicker,
                locationPicker,
                deleteButton,
                cancelButton,
                saveButton
            }
        };
    }
}
