using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

using MireVel.ViewModels;

namespace MireVel.Pages;

[QueryProperty(nameof(Message), "message")]
[QueryProperty(nameof(ForceChangePassword), "forceChangePassword")]
public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Bindings are string paths resolved against a BindingContext this constructor never sets;
    /// they take effect only once one is assigned.
    /// </summary>
    public SettingsPage()
    {
        var messageLabel = new Label();
        // The unqualified IsVisibleProperty is VisualElement's, so it targets the label.
        messageLabel.SetBinding(IsVisibleProperty, nameof(SettingsVm.IsMessageVisible));
        messageLabel.SetBinding(Label.TextProperty, nameof(SettingsVm.Message), BindingMode.TwoWay);

        var truckPicker = new Picker();
        truckPicker.SetBinding(Picker.ItemsSourceProperty, nameof(SettingsVm.Trucks));
        // TwoWay writes the user's pick back to Truck; a Truck not in Trucks shows no selection.
        truckPicker.SetBinding(Picker.SelectedItemProperty, nameof(SettingsVm.Truck), BindingMode.TwoWay);

        var setUpTagButton = new Button { Text = "Set up tag" };
        setUpTagButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.BeginSetUpTagCommand));

        var changePasswordButton = new Button { Text = "Change password" };
        changePasswordButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.BeginChangePasswordCommand));

        var moreButton = new Button { Text = "More" };
        moreButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.ShowMoreMenuCommand));

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.CancelCommand));

        var saveAndCloseButton = new Button { Text = "Save and close" };
        saveAndCloseButton.SetBinding(Button.CommandProperty, nameof(SettingsVm.SaveAndCloseCommand));

        // Children appear top to bottom in this order; scrolling keeps lower buttons reachable on
        // short screens.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    messageLabel,
                    truckPicker,
                    setUpTagButton,
                    changePasswordButton,
                    moreButton,
                    cancelButton,
                    saveAndCloseButton
                }
            }
        };
    }
}
