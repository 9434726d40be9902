using MireVel.ViewModels;
using ZXing.Net.Maui.Controls;

namespace MireVel.Pages;

/// <summary>
/// Pushed over the log-in page: a scanned code is the password, logged in with at once.
/// </summary>
public partial class ScanPasswordPage : ContentPage
{
    public ScanPasswordPage(LogInVm vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((LogInVm)BindingContext).OnScanBarcodeAppearing();
    }

    protected override void OnDisappearing()
    {
        ((LogInVm)BindingContext).OnScanBarcodeDisappearing();
        base.OnDisappearing();
    }

    void OnBarcodesDetected(object sender, BarcodeDetectionEventArgs e) =>
        ((LogInVm)BindingContext).CommitScanPasswordCommand?.Execute(e.Results[0]);
}
