using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class ChangePasswordPage : ContentPage
{
    /// <summary>
    /// Opened modally, over the log-in page or the settings page.
    /// </summary>
    /// <param name="initial">True when resetting a forgotten password with the code sent to the
    /// user, false when changing the known one.</param>
    public ChangePasswordPage(bool initial)
    {
        InitializeComponent();
        BindingContext = new ChangePasswordVm(initial);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        ((ChangePasswordVm)BindingContext).OnAppearing();
    }

    protected override void OnDisappearing()
    {
        ((ChangePasswordVm)BindingContext).OnDisappearing();
        base.OnDisappearing();
    }
}
