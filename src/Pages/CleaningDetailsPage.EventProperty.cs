/*
 * Builds a scrolling form for one cleaning record, with each control bound by property name to a
 * CleaningVm. Setting Event makes that view model the page's BindingContext, and every binding
 * resolves against it. The bindings re-resolve whenever BindingContext changes, so CreateLayout
 * can run before or after Event is assigned.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;

using Color = Microsoft.Maui.Graphics.Color;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    /// <summary>
    /// Changing Event swaps the page's BindingContext, so every binding on the page
    /// re-resolves against the new CleaningVm; setting null leaves the controls unbound.
    /// </summary>
    public static readonly BindableProperty EventProperty =
        BindableProperty.Create(nameof(Event), typeof(CleaningVm), typeof(CleaningDetailsPage), propertyChanged: (b, o, n) =>
        {
            ((CleaningDetailsPage)b).BindingContext = n;
        });
    /// <summary>
    /// Setting this CLR wrapper runs the EventProperty callback only when the new value differs
    /// from the current one.
    /// </summary>
    public CleaningVm Event
    {
        get { return (CleaningVm)GetValue(EventProperty); }
        set { SetValue(EventProperty, value); }
    }

    /// <summary>
    /// No binding names a source, so every control reads from whatever BindingContext the page
    /// holds at the time.
    /// </summary>
    private View CreateLayout()
    {
        var performed = new DatePicker();
        // TwoWay writes the date the user picks back into Performed; the labels keep Label.Text's
        // default one-way display.
        performed.SetBinding(DatePicker.DateProperty, nameof(CleaningVm.Performed), BindingMode.TwoWay);

        var lobName = new Label();
        lobName.SetBinding(Label.TextProperty, nameof(CleaningVm.LobName));

        var typeDetails = new Label();
        typeDetails.SetBinding(Label.TextProperty, nameof(CleaningVm.TypeDetails));

        var truckFleetNo = new Label();
        truckFleetNo.SetBinding(Label.TextProperty, nameof(CleaningVm.TruckFleetNo));

        var trailer1FleetNo = new Label();
        trailer1FleetNo.SetBinding(Label.TextProperty, nameof(CleaningVm.Trailer1FleetNo));

        var trailer2FleetNo = new Label();
        trailer2FleetNo.SetBinding(Label.TextProperty, nameof(CleaningVm.Trailer2FleetNo));

        var chemicalDetails = new Label();
        chemicalDetails.SetBinding(Label.TextProperty, nameof(CleaningVm.ChemicalDetails));

        // The numeric keyboard only shapes on-screen input; the binding still moves text between
        // the Entry and TemperatureC.
        var temperature = new Entry { Keyboard = Keyboard.Numeric };
        temperature.SetBinding(Entry.TextProperty, nameof(CleaningVm.TemperatureC), BindingMode.TwoWay);

        var titration = new Entry { Keyboard = Keyboard.Numeric };
        // When IsTitrationVisible is false the Entry stays in the stack but is hidden and takes no
        // layout space.
        titration.SetBinding(VisualElement.IsVisibleProperty, nameof(CleaningVm.IsTitrationVisible));
        titration.SetBinding(Entry.TextProperty, nameof(CleaningVm.Titration), BindingMode.TwoWay);

        var bay = new Entry();
        bay.SetBinding(Entry.TextProperty, nameof(CleaningVm.Bay), BindingMode.TwoWay);

        var locationName = new Label();
        locationName.SetBinding(Label.TextProperty, nameof(CleaningVm.LocationName));

        var trailer1Issue = new Picker();
        // SelectedItem TwoWay writes the user's choice back to Trailer1Issue.
        trailer1Issue.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer1Issue), BindingMode.TwoWay);

        var trailer2Issue = new Picker();
        trailer2Issue.SetBinding(Picker.SelectedItemProperty, nameof(CleaningVm.Trailer2Issue), BindingMode.TwoWay);

        var cancel = new Button { Text = "Cancel" };
        // The view model's CancelCommand supplies the action, and its CanExecute also decides
        // whether the button is enabled.
        cancel.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));

        // Children stack top to bottom in listed order, and the ScrollView lets all fourteen
        // scroll when they overflow the screen.
        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 8,
                Children =
                {
                    performed,
                    lobName,
                    typeDetails,
                    truckFleetNo,
                    trailer1FleetNo,
                    trailer2FleetNo,
                    chemicalDetails,
                    temperature,
                    titration,
                    bay,
                    locationName,
                    trailer1Issue,
                    trailer2Issue,
                    cancel
                }
            }
        };
    }
}
