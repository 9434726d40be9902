/*
 * Builds the inspection edit form in code as a scrollable column of date and list pickers with a
 * row of action buttons. Every control binds by property name to the page's inherited
 * BindingContext, so values and commands come from the view model that context holds.
 */
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace MireVel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InspectionDetailsPage : ContentPage
    {
		private View CreateContent()
		{
			var performedPicker = new DatePicker();
			// The Date binding is two-way by default, so changing the date writes back to
			// Performed.
			performedPicker.SetBinding(DatePicker.DateProperty, nameof(InspectionVm.Performed));

			var lobPicker = new Picker();
			lobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Lobs));
			// SelectedItem binds two-way, so choosing an entry updates Lob, and a value not found
			// in Lobs shows no selection.
			lobPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Lob));

			var trailer1LobPicker = new Picker();
			trailer1LobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.TrailerLobs));
			trailer1LobPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Trailer1Lob));

			var trailer2LobPicker = new Picker();
			// Both trailer pickers read the same TrailerLobs list but write to separate
			// properties, so the same entry can be chosen for both.
			trailer2LobPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.TrailerLobs));
			trailer2LobPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Trailer2Lob));

			var typePicker = new Picker();
			typePicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Types));
			typePicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Type));

			var locationPicker = new Picker();
			locationPicker.SetBinding(Picker.ItemsSourceProperty, nameof(InspectionVm.Locations));
			locationPicker.SetBinding(Picker.SelectedItemProperty, nameof(InspectionVm.Location));

			var deleteButton = new Button();
			deleteButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.DeleteCommand));
			// The button is hidden whenever CanDelete is false.
			deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(InspectionVm.CanDelete));

			var cancelButton = new Button();
			cancelButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.CancelCommand));

			var saveAndCloseButton = new Button();
			saveAndCloseButton.SetBinding(Button.CommandProperty, nameof(InspectionVm.SaveAndCloseCommand));

			// The ScrollView lets the full column scroll when it is taller than the screen, and
			// the buttons sit last, left to right: delete, cancel, save.
			return new ScrollView
			{
				Content = new VerticalStackLayout
				{
					Children =
					{
						performedPicker,
						lobPicker,
						trailer1LobPicker,
						trailer2LobPicker,
						typePicker,
						locationPicker,
						new HorizontalStackLayout
						{
							Children =
							{
								deleteButton,
								cancelButton,
								saveAndCloseButton
							}
						}
					}
				}
			};
		}
	}
}
