/*
 * Builds the cleaning details form in code: each control is bound by property name to the page's
 * binding context, and the controls are then stacked in a scrolling column. Editable controls use
 * two-way bindings so user input flows back into the bound object, while labels only display
 * values.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels; // namespace where CleaningVm is defined
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MireVel.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CleaningDetailsPage : ContentPage
{
    /// <summary>
    /// No binding context is set here, so every binding resolves against the context the page
    /// passes down to its children once that context is assigned.
    /// </summary>
    private View BuildContent()
    {
        var performedPicker = new DatePicker();
        // Two-way mode writes the picked date back into Performed rather than only showing it.
        performedPicker.SetBinding(DatePicker.DateProperty, nameof(CleaningVm.Performed), BindingMode.TwoWay);

        var lobNameLabel = new Label();
        // Label text binds one-way by default, so these fields are display only.
        lobNameLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.LobName));

        var typeDetailsLabel = new Label();
        typeDetailsLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.TypeDetails));

        var truckFleetNoLabel = new Label();
        truckFleetNoLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.TruckFleetNo));

        var trailer1FleetNoLabel = new Label();
        trailer1FleetNoLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.Trailer1FleetNo));

        var trailer2FleetNoLabel = new Label();
        trailer2FleetNoLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.Trailer2FleetNo));

        var chemicalDetailsLabel = new Label();
        chemicalDetailsLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.ChemicalDetails));

        // The numeric keyboard only changes the on-screen keyboard; it does not stop other text
        // from reaching the bound property.
        var temperatureEntry = new Entry { Keyboard = Keyboard.Numeric };
        temperatureEntry.SetBinding(Entry.TextProperty, nameof(CleaningVm.TemperatureC), BindingMode.TwoWay);

        var titrationEntry = new Entry { Keyboard = Keyboard.Numeric };
        // Visibility and text are separate bindings, so a hidden titration entry still keeps its
        // two-way link to Titration.
        titrationEntry.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsTitrationVisible));
        titrationEntry.SetBinding(Entry.TextProperty, nameof(CleaningVm.Titration), BindingMode.TwoWay);

        var bayEntry = new Entry();
        bayEntry.SetBinding(Entry.TextProperty, nameof(CleaningVm.Bay), BindingMode.TwoWay);

        var locationNameLabel = new Label();
        locationNameLabel.SetBinding(Label.TextProperty, nameof(CleaningVm.LocationName));

        var trailer1IssuePicker = new Picker();
        trailer1IssuePicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer1Issue), BindingMode.TwoWay);

        var trailer2IssuePicker = new Picker();
        trailer2IssuePicker.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer2Issue), BindingMode.TwoWay);

        var cancelButton = new Button { Text = "Cancel" };
        // Binding the command also lets its CanExecute result enable or disable the button.
        cancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));

        // The order of Children is the top-to-bottom order on screen, and the ScrollView lets the
        // form grow taller than the screen.
        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    performedPicker,
                    lobNameLabel,
                    typeDetailsLabel,
                    truckFleetNoLabel,
                    trailer1FleetNoLabel,
                    trailer2FleetNoLabel,
                    chemicalDetailsLabel,
                    temperatureEntry,
                    titrationEntry,
                    bayEntry,
                    locationNameLabel,
                    trailer1IssuePicker,
                    trailer2IssuePicker,
                    cancelButton
                }
            }
        };
    }
}
