using MireVel.Models;
using MireVel.Services;
using MireVel.Services.Printer;
using MireVel.ViewModels;
using System;
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

namespace MireVel.Views;

public partial class LoginPage : ContentPage
{
    private bool _sharedHttpClientRegistered;
    public LoginPage()
	{
		InitializeComponent();
	}


    protected override void OnDisappearing()
    {
        if (_sharedHttpClientRegistered)
        {
            // Removes the shared HTTP client only if this page registered it, so leaving the page
            // never drops a client another page owns.
            ServiceHelper.RemoveServiceInstance<ISharedHttpClient>();
            // Cleared so a second disappearance does not try to remove the instance again.
            _sharedHttpClientRegistered = false;
        }
        base.OnDisappearing();
    }

    private async Task ShowError(string message)
    {
        await DisplayAlert("Error", $"{message}", "Ok");
    }

    private async Task ShowSysError(string message)
    {
        await DisplayAlert("System Error", $"{message}", "Ok");
    }

    void OnEntryCompleted(object sender, EventArgs e)
    {
        // Direct cast throws if the binding context is another type; the null check only covers a
        // missing context.
        LoginModel model = (LoginModel)BindingContext;
        model?.Login();
    }

    async void OnVisitWebsite_Tapped(object sender, EventArgs e)
    {
        await Launcher.OpenAsync("https://www.vendor-site.example");
    }
}
