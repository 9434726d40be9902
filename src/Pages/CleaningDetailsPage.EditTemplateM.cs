/*
 * Builds parts of the cleaning details page in code, each control bound by a bare property path to
 * a CleaningVm member through the inherited BindingContext. SetBackButtonBehavior sends Shell's
 * back button to CancelCommand, so back and the Cancel button take the same path.
 * LoadEditTemplateM stacks labelled inputs top to bottom. The chemical, temperature and titration
 * inputs are each wrapped with their label in one stack whose visibility follows a view-model
 * flag, so a hidden section leaves no stray label. CreatePicker pairs a list property with a
 * selected-item property.
 */
using MireVel.ViewModels;
using CommunityToolkit.Maui.Converters;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    /// <summary>
    /// The back button hides when the page is modal, since Cancel then closes it.
    /// </summary>
    private void SetBackButtonBehavior()
    {
        var backButton = new BackButtonBehavior();
        // Only a path is given, so the command comes from the page's BindingContext; back does
        // nothing until a CleaningVm is set there.
        backButton.SetBinding(BackButtonBehavior.CommandProperty, nameof(CleaningVm.CancelCommand));
        // InvertedBoolConverter flips the flag: IsPageModal true hides the back button, false
        // shows it.
        backButton.SetBinding(BackButtonBehavior.IsVisibleProperty,
            new Binding(nameof(CleaningVm.IsPageModal), converter: new InvertedBoolConverter()));
        // Attaching the behavior replaces Shell's default back handling for this page only.
        Shell.SetBackButtonBehavior(this, backButton);
    }

    /// <summary>
    /// The medium edit template: plain pickers, each under its own label.
    /// </summary>
    private object LoadEditTemplateM()
    {
        var performed = new DatePicker();
        // DatePicker.Date binds two-way by default, so a picked date is written back to Performed.
        performed.SetBinding(DatePicker.DateProperty, nameof(CleaningVm.Performed));

        var lob = CreatePicker(nameof(CleaningVm.Lobs), nameof(CleaningVm.Lob));
        var type = CreatePicker(nameof(CleaningVm.Types), nameof(CleaningVm.Type));
        // Both trailer pickers read the same TrailerLobs list but write to separate properties, so
        // the two trailers can hold the same entry.
        var trailer1Lob = CreatePicker(nameof(CleaningVm.TrailerLobs), nameof(CleaningVm.Trailer1Lob));
        var trailer2Lob = CreatePicker(nameof(CleaningVm.TrailerLobs), nameof(CleaningVm.Trailer2Lob));

        // The label sits inside the section, so it hides together with its picker.
        var chemicalSection = new VerticalStackLayout
        {
            Children =
            {
                new Label { Text = "Chemical" },
                CreatePicker(nameof(CleaningVm.Chemicals), nameof(CleaningVm.Chemical))
            }
        };
        // When IsChemicalRequired is false, the whole section, label included, drops out of the
        // layout.
        chemicalSection.SetBinding(IsVisibleProperty, nameof(CleaningVm.IsChemicalRequired));

        var temperatureMax = new Label();
        // The stringFormat wraps the bound number; a TemperatureCMaxValue of 90 shows as "Max 90
        // °C".
        temperatureMax.SetBinding(Label.TextProperty,
            new Binding(nameof(CleaningVm.TemperatureCMaxValue), stringFormat: "Max {0} °C"));
        // The numeric keyboard shapes only the on-screen keys; the Entry still holds text, which
        // the binding converts to TemperatureC's type.
        var temperature = new Entry { Keyboard = Keyboard.Numeric };
        temperature.SetBinding(Entry.TextProperty, nameof(CleaningVm.TemperatureC));
        var temperatureSection = new VerticalStackLayout
        {
            Children =
            {
                new Label { Text = "Temperature (°C)" },
                temperatureMax,
                temperature
            }
        };
        temperatureSection.SetBinding(IsVisibleProperty, nameof(CleaningVm.IsTemperatureCRequired));

        var titrationSection = new VerticalStackLayout
        {
            Children =
            {
                new Label { Text = "Titration" },
                CreatePicker(nameof(CleaningVm.Titrations), nameof(CleaningVm.Titration))
            }
        };
        // Titration's visibility follows IsTitrationVisible, a separate flag from the Required
        // flags that drive the two sections above.
        titrationSection.SetBinding(IsVisibleProperty, nameof(CleaningVm.IsTitrationVisible));

        var bay = new Entry();
        // Bay is free text with no keyboard or length constraint set here.
        bay.SetBinding(Entry.TextProperty, nameof(CleaningVm.Bay));

        var location = CreatePicker(nameof(CleaningVm.Locations), nameof(CleaningVm.Location));
        // Like the trailer pickers above, both issue pickers share one list and write to separate
        // properties.
        var trailer1Issue = CreatePicker(nameof(CleaningVm.TrailerIssues), nameof(CleaningVm.Trailer1Issue));
        var trailer2Issue = CreatePicker(nameof(CleaningVm.TrailerIssues), nameof(CleaningVm.Trailer2Issue));

        var deleteButton = new Button { Text = "Delete" };
        deleteButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.DeleteCommand));
        // Visibility follows CanDelete; whether the button is enabled is still left to
        // DeleteCommand's CanExecute.
        deleteButton.SetBinding(IsVisibleProperty, nameof(CleaningVm.CanDelete));

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.CancelCommand));

        var saveButton = new Button { Text = "Save" };
        // Save starts BeginSaveCommand rather than a command named for a direct save.
        saveButton.SetBinding(Button.CommandProperty, nameof(CleaningVm.BeginSaveCommand));

        // The order of Children is the on-screen order, top to bottom, with the three buttons side
        // by side in the last row.
        return new VerticalStackLayout
        {
            Padding = 10,
            Spacing = 5,
            Children =
            {
                new Label { Text = "Performed" },
                performed,
                new Label { Text = "Line of business" },
                lob,
                new Label { Text = "Type" },
                type,
                new Label { Text = "Trailer 1" },
                trailer1Lob,
                new Label { Text = "Trailer 2" },
                trailer2Lob,
                chemicalSection,
                temperatureSection,
                titrationSection,
                new Label { Text = "Bay" },
                bay,
                new Label { Text = "Location" },
                location,
                new Label { Text = "Trailer 1 issue" },
                trailer1Issue,
                new Label { Text = "Trailer 2 issue" },
                trailer2Issue,
                new HorizontalStackLayout
                {
                    Spacing = 5,
                    Children = { deleteButton, cancelButton, saveButton }
                }
            }
        };
    }

    /// <summary>
    /// Both bindings are bare paths on the BindingContext; a selected value that is not in the
    /// items list leaves the picker showing nothing.
    /// </summary>
    private static Picker CreatePicker(string itemsPath, string selectedPath)
    {
        var picker = new Picker();
        picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
        picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
        return picker;
    }
}
