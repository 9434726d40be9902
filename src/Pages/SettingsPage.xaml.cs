/*
 * Settings page that builds its own SettingsVm and passes Shell query parameters and
 * appearing/disappearing events to it; the setters cast BindingContext, so they depend on the
 * constructor having set it.
 */
using MireVel.Services;
using MireVel.ViewModels;

namespace MireVel.Pages;

[QueryProperty(nameof(Message), "message")]
[QueryProperty(nameof(ForceChangePassword), "forceChangePassword")]
public partial class SettingsPage : ContentPage
{
    public string? Message
    {
        // Blank input becomes null; otherwise the escaped text is decoded, e.g. "Saved%20ok"
        // becomes "Saved ok".
        set => ((SettingsVm)BindingContext).Message = !String.IsNullOrWhiteSpace(value) ? Uri.UnescapeDataString(value) : null;
    }

    public bool ForceChangePassword
    {
        set
        {
            ((SettingsVm)BindingContext).ForceChangePassword = value;
            // A true value also starts the change-password flow right away.
            if (value)
            {
                ((SettingsVm)BindingContext).BeginChangePasswordCommand.Execute(null);
            }
        }
    }

    public SettingsPage()
    {
        InitializeComponent();

        this.BindingContext = new SettingsVm(this);
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((SettingsVm)BindingContext).OnSettingsAppearing();
    }

    protected override void OnDisappearing()
    {
        ((SettingsVm)BindingContext).OnSettingsDisappearing();
        base.OnDisappearing();
    }

    /// <summary>
    /// Handle navigation when back button is pressed.
    /// </summary>
    /// <returns>true if page should not navigate back, otherwise false.</returns>
    protected override bool OnBackButtonPressed()
    {
        // AppShell decides, keyed by the type name "SettingsPage".
        return AppShell.OnBackButtonPressed(this.GetType().Name);
    }
}
