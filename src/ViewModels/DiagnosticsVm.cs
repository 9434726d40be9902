using MireVel.DataTemplateSelectors;
using MireVel.Pages;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Windows.Input;

namespace MireVel.ViewModels
{
public class DiagnosticsVm : VmBase, IViewOrEditVm, IPinnedScrollViewVm
{
    /// <summary>
    /// Auto-refresh pauses for 3 seconds after the user scrolls, so the text doesn't jump under
    /// them.
    /// </summary>
    private static readonly TimeSpan _ScrollRefreshCooldown = TimeSpan.FromSeconds(3);

    private double _scrollY;
    private bool _isPinned = true;
    private ICommand? _sendCommand;
    private ICommand? _showMoreMenuCommand;
    private ICommand? _closeCommand;
    private string? _text;
    private DateTimeOffset _lastScrolledOn = DateTimeOffset.MinValue;



    /// <summary>
    /// Each scroll change stamps the time that OnTimer compares against the cooldown.
    /// </summary>
    public double ScrollY { get => _scrollY; set => SetProperty(ref _scrollY, value, () => _lastScrolledOn = DateTimeOffset.Now); }
    public bool IsPinned { get => _isPinned; set => SetProperty(ref _isPinned, value); }
    public ICommand? SendCommand { get => _sendCommand; private set => SetProperty(ref _sendCommand, value); }
    public ICommand? ShowMoreMenuCommand { get => _showMoreMenuCommand; private set => SetProperty(ref _showMoreMenuCommand, value); }
    public ICommand? CloseCommand { get => _closeCommand; private set => SetProperty(ref _closeCommand, value); }
    public string? Text { get => _text; set => SetProperty(ref _text, value); }
    public bool CanEdit => true;
    public DiagnosticsVm[] ThisArray { get; }

    public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new ViewOrEditVmTemplateSelector();



    public DiagnosticsVm(DiagnosticsPage page)
    {
        // A one-element collection that holds only this instance.
        ThisArray = new[] { this };
        TemplateSelector.Page = page;
    }



    public void OnDiagnosticsAppearing()
    {
        // The log text is loaded on the main thread after the page begins appearing.
        App.BeginInvokeOnMainThread(() => Text = Log.GetText());

        TemplateSelector.OnAppearing();
        SendCommand = new DebouncedCommand(() => DoSendAsync());
        ShowMoreMenuCommand = new DebouncedCommand(() => DoShowMoreMenuAsync());
        CloseCommand = new DebouncedCommand(() => PopAsync());
    }

    public void OnDiagnosticsDisappearing()
    {
        TemplateSelector.OnDisappearing();

        SendCommand = null;
        ShowMoreMenuCommand = null;
        CloseCommand = null;
    }

    public async Task DoSendAsync()
    {
        // Sending is refused up front when offline, with no confirmation asked.
        if (GlobalVm.Instance.IsOffline)
        {
            // Client won't be able to send the mail
            await DisplayAlertAsync("No Coverage", "Diagnostics cannot be sent right now. Please try again when you have cell coverage.", "Ok");
            return;
        }

        if (await DisplayAlertAsync("Confirm", $"Are you sure you want to send diagnostics to Lordatro IT?", "Yes", "No"))
        {
            var sent = false;
            // An exception is logged and treated as not sent, so the user always gets either the
            // success or the error alert.
            try { sent = await Log.SendDiagnosticsMailAsync(false); }
            catch (Exception ex) { Log.Error(ex, "Failed to send diagnostics mail"); }
            if (sent)
                await DisplayAlertAsync("Success", $"Diagnostics were sent successfully.", "Ok");
            else
                await DisplayAlertAsync("Error", $"Diagnostics could not be sent. Please check that you have cell coverage and try again.", "Ok");
        }
    }

    private async Task DoShowMoreMenuAsync()
    {
        // Returns "Cancel" or null when dismissed, and neither matches a case, so nothing happens.
        var selected = await DisplayActionSheetAsync(null, "Cancel", null, "Copy", "Clear");
        switch (selected)
        {
            case "Copy":
                // Copies the text as currently shown, which may lag the log by one timer tick.
                await Clipboard.SetTextAsync(Text);
                await DisplayAlertAsync("Success", $"All diagnostics were copied to the clipboard.", "Ok");
                break;

            case "Clear":
                if (await DisplayAlertAsync("Confirm", $"Are you sure you want to clear all diagnostics?", "Yes", "No"))
                {
                    // After clearing, the client details are logged first so the fresh log still
                    // identifies the device. The shown text is then reloaded.
                    Log.Clear();
                    Log.Info(SecureSettingsVm.Instance.ClientDetails);
                    Log.Info("Log manually cleared");
                    Text = Log.GetText();
                }
                break;
        }
    }

    public void OnTimer()
    {
        App.BeginInvokeOnMainThread(() =>
        {
            // Rather than have zero-O optimization where we only refresh if something added (which is the default behaviour),
            //  need to refresh constantly since we don't know what's being added here. We cannot have zero-O optimization
            //  because TrackingPositionController adds a log entry every 15 secs or whatever the BD2 app setting tracking interval is on the backend.
            //
            // If we don't have it, then this page would be constantly updated and we can't use it for Bluetooth printer
            //  debugging and stuff
            if (DateTimeOffset.Now - _lastScrolledOn > _ScrollRefreshCooldown) // Stop refreshing if user was recently active with the page
                Text = Log.GetText();
        });
    }
}};
