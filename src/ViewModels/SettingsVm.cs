/*
 * Backs the settings page, where the user picks a truck, sets up or clears an NFC login tag,
 * changes their password and opens a menu of maintenance actions. The truck choice is held in a
 * local copy and is pushed to GlobalVm only through the save path; HasChanges compares the two by
 * reference, and a shell navigation hook sends any unsaved change into that save path instead of
 * leaving the page. Most commands and the event subscriptions are created in OnSettingsAppearing
 * and torn down in OnSettingsDisappearing, so the two must be called in pairs. Tag setup runs in
 * steps: DoBeginSetUpTagAsync checks connectivity and NFC, DoCommitEnterPasswordAsync checks the
 * password, DoContinueSetUpTag starts listening for a tag, and OnTagDiscoveredAsync sends the
 * password and tag id to the server. The password stays in Password for the whole flow, until
 * HideSetUpTagPopup clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;
using MireVel.NFC;
using MireVel.Pages;
using MireVel.Services.Bd2Api;

namespace MireVel.ViewModels;

/// <summary>
/// View model for the settings page; as an IViewOrEditVm it reports CanEdit as always true and
/// supplies the Validate check used before saving.
/// </summary>
public class SettingsVm : VmBase, IViewOrEditVm
{
    ICommand _reloadCommand;
    public ICommand ReloadCommand
    {
        get { return _reloadCommand; }
        private set { SetProperty(ref _reloadCommand, value); }
    }

    ICommand _commitEnterPasswordCommand;
    public ICommand CommitEnterPasswordCommand
    {
        get { return _commitEnterPasswordCommand; }
        private set { SetProperty(ref _commitEnterPasswordCommand, value); }
    }

    ICommand _cancelEnterPasswordCommand;
    public ICommand CancelEnterPasswordCommand
    {
        get { return _cancelEnterPasswordCommand; }
        private set { SetProperty(ref _cancelEnterPasswordCommand, value); }
    }

    ICommand _beginSetUpTagCommand;
    public ICommand BeginSetUpTagCommand
    {
        get { return _beginSetUpTagCommand; }
        private set { SetProperty(ref _beginSetUpTagCommand, value); }
    }

    ICommand _cancelSetUpTagCommand;
    public ICommand CancelSetUpTagCommand
    {
        get { return _cancelSetUpTagCommand; }
        private set { SetProperty(ref _cancelSetUpTagCommand, value); }
    }

    ICommand _clearTagCommand;
    public ICommand ClearTagCommand
    {
        get { return _clearTagCommand; }
        private set { SetProperty(ref _clearTagCommand, value); }
    }

    ICommand _beginChangePasswordCommand;
    public ICommand BeginChangePasswordCommand
    {
        get { return _beginChangePasswordCommand; }
        private set { SetProperty(ref _beginChangePasswordCommand, value); }
    }

    ICommand _saveAndCloseCommand;
    public ICommand SaveAndCloseCommand
    {
        get { return _saveAndCloseCommand; }
        private set { SetProperty(ref _saveAndCloseCommand, value); }
    }

    ICommand _cancelCommand;
    public ICommand CancelCommand
    {
        get { return _cancelCommand; }
        private set { SetProperty(ref _cancelCommand, value); }
    }

    ICommand _showMoreMenuCommand;
    public ICommand ShowMoreMenuCommand
    {
        get { return _showMoreMenuCommand; }
        private set { SetProperty(ref _showMoreMenuCommand, value); }
    }

    /// <summary>
    /// A one-element array holding this instance, built once in the constructor, so any binding
    /// that needs a sequence can get this view model as its only item.
    /// </summary>
    public SettingsVm[] ThisArray { get { return _thisArray; } }
    readonly SettingsVm[] _thisArray;

    /// <summary>
    /// Handle returned by INfcReader.Connect and later passed to Disconnect; each reconnect
    /// overwrites it. Until the first Connect it holds the default Guid, and HideSetUpTagPopup
    /// still passes it to Disconnect.
    /// </summary>
    Guid _nfcHandle;

    string _message;
    public string Message
    {
        get { return _message; }
        // Also raises IsMessageVisible, because that property is derived from Message.
        set { SetProperty(ref _message, value, () => InvokePropertyChanged(nameof(IsMessageVisible))); }
    }

    bool _forceChangePassword;
    /// <summary>
    /// When true and the device is offline, DoBeginChangePasswordAsync logs the user out instead of
    /// just showing an alert.
    /// </summary>
    public bool ForceChangePassword
    {
        get { return _forceChangePassword; }
        set { SetProperty(ref _forceChangePassword, value); }
    }

    #region Data
    Truck _truck;
    public Truck Truck
    {
        get { return _truck; }
        // OnTruckChanged runs after a new selection is stored, and may ask the user to confirm the
        // change and then revert it.
        set { SetProperty(ref _truck, value, OnTruckChanged); }
    }
    #endregion


    #region Enter Password
    bool _isEnterPasswordPopupVisible;
    public bool IsEnterPasswordPopupVisible
    {
        get { return _isEnterPasswordPopupVisible; }
        set { SetProperty(ref _isEnterPasswordPopupVisible, value); }
    }

    string _enterPasswordError;
    public string EnterPasswordError
    {
        get { return _enterPasswordError; }
        // Assigns the field directly rather than through SetProperty and raises change only for
        // the two derived label properties, so a binding to EnterPasswordError itself is not
        // notified.
        private set
        {
            _enterPasswordError = value;
            InvokePropertyChanged(nameof(EnterPasswordMessageLabelText));
            InvokePropertyChanged(nameof(EnterPasswordMessageLabelStyle));
        }
    }

    public string EnterPasswordMessageLabelText
    {
        get
        {
            // A null or whitespace error falls back to the default prompt.
            if (!string.IsNullOrWhiteSpace(EnterPasswordError))
                return EnterPasswordError;

            return "Enter your current\npassword to continue.";
        }
    }

    public Style EnterPasswordMessageLabelStyle
    {
        get
        {
            // With no error, a null style is returned so the label keeps its normal look;
            // otherwise the style comes from the application resources.
            if (!string.IsNullOrWhiteSpace(EnterPasswordError))
                return (Style)Application.Current.Resources["errorLabelStyle"];

            return null;
        }
    }
    #endregion

    #region Set Up Tag
    bool _isSetUpTagPopupVisible;
    public bool IsSetUpTagPopupVisible
    {
        get { return _isSetUpTagPopupVisible; }
        // Also raises IsSetUpTagAnimationPlaying, since popup visibility is one of its two inputs.
        set { SetProperty(ref _isSetUpTagPopupVisible, value, () => InvokePropertyChanged(nameof(IsSetUpTagAnimationPlaying))); }
    }

    bool _isSettingUpTag;
    /// <summary>
    /// Private, so the view binds to its effects instead: the animation flag and IsBusyAtAll, which
    /// the setter raises.
    /// </summary>
    bool IsSettingUpTag
    {
        get { return _isSettingUpTag; }
        set { SetProperty(ref _isSettingUpTag, value, () => { InvokePropertyChanged(nameof(IsSetUpTagAnimationPlaying)); InvokePropertyChanged(nameof(IsBusyAtAll)); }); }
    }

    string _setUpTagError;
    public string SetUpTagError
    {
        get { return _setUpTagError; }
        // Like EnterPasswordError, this setter notifies only the derived label text and style.
        private set
        {
            _setUpTagError = value;
            InvokePropertyChanged(nameof(SetUpTagMessageLabelText));
            InvokePropertyChanged(nameof(SetUpTagMessageLabelStyle));
        }
    }

    /// <summary>
    /// The animation plays only while the popup waits for a tap. For example, with the popup
    /// visible and a tag being sent (IsSettingUpTag true), this returns false and the animation
    /// stops.
    /// </summary>
    public bool IsSetUpTagAnimationPlaying
    {
        get { return IsSetUpTagPopupVisible && !IsSettingUpTag; }
    }

    public string SetUpTagMessageLabelText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SetUpTagError))
                return SetUpTagError;

            return "Tap the tag that\nyou want to use to log in.";
        }
    }

    public Style SetUpTagMessageLabelStyle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SetUpTagError))
                return (Style)Application.Current.Resources["errorLabelStyle"];

            return null;
        }
    }
    #endregion

    #region Change Password
    bool _isChangingPassword;
    bool IsChangingPassword
    {
        get { return _isChangingPassword; }
        // Skips SetProperty, so IsBusyAtAll is raised on every assignment, even when the value is
        // unchanged.
        set { _isChangingPassword = value; InvokePropertyChanged(nameof(IsBusyAtAll)); }
    }
    #endregion

    string _password;
    public string Password
    {
        get { return _password; }
        set { SetProperty(ref _password, value); }
    }

    #region Derived Properties
    /// <summary>
    /// Filled by InitFromModel from TruckStore.Items; its change is announced by the all-properties
    /// notification there.
    /// </summary>
    public IEnumerable<Truck> Trucks { get; private set; }

    /// <summary>
    /// True while a tag request or the change-password flow is running.
    /// </summary>
    public bool IsBusyAtAll
    {
        get { return IsSettingUpTag || IsChangingPassword; }
    }

    public bool CanEdit { get { return true; } }

    public bool IsMessageVisible
    {
        get { return !string.IsNullOrWhiteSpace(Message); }
    }
    #endregion

    public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new();

    public SettingsVm(SettingsPage page)
    {
        // Built once, so the same array instance is returned for the life of this view model.
        _thisArray = new SettingsVm[] { this };
        TemplateSelector.Page = page;
        // Made here, not on appearing: the forced-change query property runs it before the page appears.
        BeginChangePasswordCommand = new DebouncedCommand(
            execute: DoBeginChangePasswordAsync
        );
    }

    /// <summary>
    /// Order matters: navigation checking starts and the local truck copy is loaded before the
    /// commands exist. The commands are rebuilt on each appearance because disappearing sets them
    /// to null.
    /// </summary>
    public void OnSettingsAppearing()
    {
        StartValidating();
        InitFromModel();
        TemplateSelector.OnAppearing();

        GlobalVm.Instance.PropertyChanged += OnGlobalVmPropertyChanged;
        TruckStore.Instance.PropertyChanged += OnTruckStorePropertyChanged;

        // CanExecute follows GlobalVm.IsBusy; OnGlobalVmPropertyChanged asks the command to
        // re-query it whenever IsBusy changes.
        ReloadCommand = new DebouncedCommand(
            execute: () => GlobalVm.Instance.ReloadTrucksAsync(),
            canExecute: () => !GlobalVm.Instance.IsBusy
        );
        CommitEnterPasswordCommand = new DebouncedCommand(
            execute: DoCommitEnterPasswordAsync
        );
        CancelEnterPasswordCommand = new DebouncedCommand(
            execute: () => HideEnterPasswordPopup(clearPassword: true)
        );
        BeginSetUpTagCommand = new DebouncedCommand(
            execute: DoBeginSetUpTagAsync
        );
        CancelSetUpTagCommand = new DebouncedCommand(
            execute: HideSetUpTagPopup
        );
        ClearTagCommand = new DebouncedCommand(
            execute: DoClearTagAsync
        );
        SaveAndCloseCommand = new DebouncedCommand(
            execute: DoSaveAndCloseAsync
        );
        CancelCommand = new DebouncedCommand(
            execute: DoCancelAsync
        );
        ShowMoreMenuCommand = new DebouncedCommand(
            execute: DoShowMoreMenuAsync
        );
    }

    /// <summary>
    /// Undoes OnSettingsAppearing: it closes both popups, removes every subscription and nulls the
    /// commands. BeginChangePasswordCommand is left in place because the constructor owns it.
    /// </summary>
    public void OnSettingsDisappearing()
    {
        StopValidating();
        HideEnterPasswordPopup(clearPassword: true);
        HideSetUpTagPopup();
        TemplateSelector.OnDisappearing();

        GlobalVm.Instance.PropertyChanged -= OnGlobalVmPropertyChanged;
        TruckStore.Instance.PropertyChanged -= OnTruckStorePropertyChanged;

        ReloadCommand = null;
        CommitEnterPasswordCommand = null;
        CancelEnterPasswordCommand = null;
        BeginSetUpTagCommand = null;
        CancelSetUpTagCommand = null;
        ClearTagCommand = null;
        SaveAndCloseCommand = null;
        CancelCommand = null;
        ShowMoreMenuCommand = null;
    }

    private void HideEnterPasswordPopup(bool clearPassword = true)
    {
        // Both callers pass true, so the typed password is always dropped when this popup closes.
        if (clearPassword)
            Password = null;

        IsEnterPasswordPopupVisible = false;
        EnterPasswordError = null;
    }

    /// <summary>
    /// Resets the whole tag flow, not just the tag popup: it drops the password, closes the
    /// password popup, clears both errors and stops listening for tags.
    /// </summary>
    private void HideSetUpTagPopup()
    {
        Password = null;
        IsSetUpTagPopupVisible = false;
        IsEnterPasswordPopupVisible = false;
        EnterPasswordError = null;
        IsSettingUpTag = false;
        SetUpTagError = null;
        DependencyService.Get<INfcReader>()?.Disconnect(_nfcHandle);
    }

    private void InitFromModel()
    {
        Log.Debug(nameof(SettingsVm) + "." + nameof(InitFromModel) + "()");

        // Writes the field rather than the Truck property, so reloading from GlobalVm does not run
        // OnTruckChanged or its warning prompt.
        _truck = GlobalVm.Instance.Truck;
        Trucks = TruckStore.Items;

        // An empty property name tells bindings that every property may have changed.
        InvokePropertyChanged(string.Empty);
    }

    /// <summary>
    /// A reference comparison, so picking a different instance that describes the same truck still
    /// counts as a change.
    /// </summary>
    private bool HasChanges() => !ReferenceEquals(Truck, GlobalVm.Instance.Truck);

    private Task UpdateModelAsync()
    {
        return GlobalVm.Instance.SetTruckAsync(Truck);
    }

    /// <summary>
    /// A Truck notification replaces any unsaved local selection with the committed one. An IsBusy
    /// notification re-queries the reload command on the main thread, and the null-conditional
    /// covers the time after disappearing, when that command is null.
    /// </summary>
    private void OnGlobalVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(GlobalVm.Truck)))
        {
            InitFromModel();
        }
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(GlobalVm.IsBusy)))
        {
            App.BeginInvokeOnMainThread(() => ((DebouncedCommand)ReloadCommand)?.ChangeCanExecute());
        }
    }

    private void OnTruckStorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // When the truck list changes, the list and the selection are both reloaded, discarding
        // any unsaved choice.
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(TruckStore.ItemCollection)))
        {
            InitFromModel();
        }
    }

    #region Validate When Changing Pages

    public void StartValidating()
    {
        MireVel.AppShell.Instance.Navigating += OnShellNavigating;
    }

    public void StopValidating()
    {
        MireVel.AppShell.Instance.Navigating -= OnShellNavigating;
    }

    /// <summary>
    /// Stops any navigation away from the page while the truck choice is unsaved and runs the save
    /// flow instead. That flow calls CloseAsync, which unsubscribes this handler before it
    /// navigates, so the second navigation passes.
    /// </summary>
    private void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
    {
        // Don't validate if user is currently logging out.
        if (!GlobalVm.Instance.IsLoggedIn)
            return;

        if (!HasChanges())
            return;

        App.BeginInvokeOnMainThread(() => DoSaveAndCloseAsync());
        e.Cancel();
    }
    #endregion

    /// <summary>
    /// The only rule is that a truck is selected; the method returns true only when both lists end
    /// up empty.
    /// </summary>
    public bool Validate(out string[] errors, out string[] warnings)
    {
        var errorsList = new List<string>();
        var warningsList = new List<string>();

        errorsList.DyAddIf(Truck == null, "Please select a Truck");

        errors = errorsList.ToArray();
        warnings = warningsList.ToArray();
        return errors.Length + warnings.Length == 0;

    }

    /// <summary>
    /// Stops validation first, so the navigation it starts is not caught by OnShellNavigating.
    /// </summary>
    private async Task CloseAsync()
    {
        StopValidating();
        await Shell.Current?.GoToAsync("//currentwork");
        await PopToRootAsync();
    }

    private async Task DoCommitEnterPasswordAsync()
    {
        // A blank password is rejected here, without a server call.
        if (string.IsNullOrWhiteSpace(Password))
        {
            EnterPasswordError = "Please enter your password.";
            return;
        }

        ValidateUserCredentialResult result = await GlobalVm.Instance.ValidateUserCredential(Password);
        if (result.Code is ValidateUserCredentialResult.Codes.OK)
        {
            // The checked password stays in Password so OnTagDiscoveredAsync can send it with the
            // tag id.
            DoContinueSetUpTag();
        }
        else
        {
            EnterPasswordError = GetPasswordError(result);
        }
    }

    private async Task DoBeginSetUpTagAsync()
    {
        if (!GlobalVm.Instance.IsOnline)
        {
            await DisplayAlertAsync("Unable To Set Up Tag", "Please make sure you have cell coverage.", "Ok");
            return;
        }

        INfcReader nfc = DependencyService.Get<INfcReader>();
        if (nfc?.IsSupported() != true)
        {
            await DisplayAlertAsync("Unable To Set Up Tag", "NFC is not supported on this device.", "Ok");
            return;
        }

        // Asks again each time the user chooses Try Again and NFC is still off; choosing Cancel
        // ends the flow.
        while (!nfc.IsEnabled())
        {
            if (!await DisplayAlertAsync("Unable To Set Up Tag", "Please enable NFC in this device's settings", "Try Again", "Cancel"))
                return;
        }

        IsEnterPasswordPopupVisible = true;
    }

    private void DoContinueSetUpTag()
    {
        IsSetUpTagPopupVisible = true;
        // Each tag read calls OnTagDiscoveredAsync; the handle is kept so the listener can be
        // removed later.
        _nfcHandle = DependencyService.Get<INfcReader>().Connect(async _ => await OnTagDiscoveredAsync(_));
    }

    /// <summary>
    /// Runs on the main thread because it updates bound properties. The reader is disconnected
    /// first, so further taps do not start a second request while this one runs.
    /// </summary>
    private Task OnTagDiscoveredAsync(byte[] tagId) => App.InvokeOnMainThreadAsync(async () =>
    {
        INfcReader nfc = DependencyService.Get<INfcReader>();
        nfc.Disconnect(_nfcHandle);

        IsSettingUpTag = true;
        SetUpTagError = null;

        ResultCodes? result = await GlobalVm.Instance.SetTagIdAsync(Password, tagId);
        if (result is ResultCodes.OK)
        {
            await DisplayAlertAsync("Success", "Your tag was set up successfully! Please log back in to continue.", "Ok");
            StopValidating();
            await GlobalVm.Instance.LogOutAndShowLogInPageAsync("User set up tag");
        }
        else
        {
            // Failures pause for two seconds before the popup changes, so the user sees the busy
            // state end before the next step.
            await Task.Delay(2000);

            if (result is ResultCodes.UNAUTHORIZED)
            {
                // The error is set after HideSetUpTagPopup, because that method clears
                // EnterPasswordError; the flow then restarts at the password prompt.
                HideSetUpTagPopup();
                EnterPasswordError = "Your current password was incorrect.\nPlease try again.";
                BeginSetUpTagCommand.Execute(null);
            }
            else
            {
                IsSettingUpTag = false;
                SetUpTagError = GetSetUpTagError(result);
                // Any other failure shows its message and listens again, so the user can tap a
                // different tag without re-entering the password.
                _nfcHandle = nfc.Connect(async _ => await OnTagDiscoveredAsync(_));
            }
        }
    });

    private async Task DoClearTagAsync()
    {
        IsSettingUpTag = true;
        SetUpTagError = null;

        // Clearing sends a null tag id with the current password; unlike tag setup there is no
        // delay and no reconnect.
        ResultCodes? result = await GlobalVm.Instance.SetTagIdAsync(Password, null);
        if (result is ResultCodes.OK)
        {
            await DisplayAlertAsync("Success", "Your tag was cleared successfully.", "Ok");
            HideSetUpTagPopup();
        }
        else
        {
            if (result is ResultCodes.UNAUTHORIZED)
            {
                HideSetUpTagPopup();
                EnterPasswordError = "Your current password was incorrect.\nPlease try again.";
                BeginSetUpTagCommand.Execute(null);
            }
            else
            {
                IsSettingUpTag = false;
                SetUpTagError = GetSetUpTagError(result);
            }
        }
    }

    /// <summary>
    /// IsChangingPassword marks the page busy for the whole step, including the time the pushed
    /// page takes to open and any logout.
    /// </summary>
    private async Task DoBeginChangePasswordAsync()
    {
        IsChangingPassword = true;

        if (!GlobalVm.Instance.IsOnline)
        {
            await DisplayAlertAsync("Unable To Change Password", "Please make sure you have cell coverage.", "Ok");
            if (ForceChangePassword)
            {
                StopValidating();
                await GlobalVm.Instance.LogOutAndShowLogInPageAsync("User cannot make forced password change");
            }
        }
        else
        {
            await PushModalAsync(new ChangePasswordPage(initial: false));
        }
        IsChangingPassword = false;
    }

    private string GetPasswordError(ValidateUserCredentialResult result)
    {
        if (result.Code is ValidateUserCredentialResult.Codes.UNAUTHORIZED)
            return "Your current password was incorrect.\nPlease try again.";

        // Any result other than UNAUTHORIZED gets this general message.
        return "Unable to change your NFC tag.\nPlease try again or contact your dispatcher.";
    }

    private string GetSetUpTagError(ResultCodes? result)
    {
        if (result is ResultCodes.BAD_REQUEST)
            return "The tag you tapped is already in use.\nPlease try a different tag.";

        // A null result gives a null error, so the label falls back to the tap prompt.
        if (result is null)
            return null;

        return "An error occurred.\nPlease try again.";
    }

    private async Task DoSaveAndCloseAsync()
    {
        // Errors block the save. Warnings alone let the user choose to save anyway.
        if (!Validate(out string[] errors, out string[] warnings))
        {
            if (errors.Length > 0)
            {
                await DisplayAlertAsync("Problem", string.Join(Environment.NewLine, errors), "Go Back");
                return;
            }
            else
            {
                // Save or cancel?
                if (!await DisplayAlertAsync("Confirm", string.Join(Environment.NewLine, warnings), "Save", "Go Back"))
                    return;
            }
        }

        // Save the data and close the page.
        await UpdateModelAsync();
        await CloseAsync();
    }

    private async Task DoCancelAsync()
    {
        // With nothing changed, the page closes without asking.
        if (!HasChanges())
        {
            await CloseAsync();
        }
        else
        {
            if (await DisplayAlertAsync("Confirm", "You have unsaved changes. Do you want to abandon them?", "Yes", "No"))
            {
                // Restores the committed truck before leaving, so the abandoned selection does not
                // stay in this view model.
                InitFromModel();
                await CloseAsync();
            }
        }
    }

    private async Task DoShowMoreMenuAsync()
    {
        // The user counts as an admin if any line of business lists the Admin role; a null role
        // list counts as not admin.
        bool isAdmin = LobStore.Items.Any(_ => _.Roles?.Contains(LineOfBusiness.KnownRoles.Admin) ?? false);

        // The null entry for non-admins is filtered out, so they see only the first two options.
        var options = new string?[]
        {
            "Show Diagnostics",
            "Purge Offline Data",
            isAdmin ? "[ Testing ]" : null,
        }.Where(_ => _ is not null).ToArray();

        string action = await DisplayActionSheetAsync(null, "Cancel", null, options);
        // Any other result, such as Cancel, matches no case and does nothing.
        switch (action)
        {
            case "Show Diagnostics":
                await PushAsync(DiagnosticsPage.Show());
                break;
            case "Purge Offline Data":
                bool hasPendingUpdate = GlobalVm.Instance.HasPendingUpdate();
                // The stronger wording is used only when offline changes are waiting to be sent.
                string title = hasPendingUpdate ? "Warning" : "Confirm";
                string message = hasPendingUpdate ? "You have offline changes that will be lost. Are you sure you want to purge offline data?" : "Are you sure you want to purge offline data?";
                if (await DisplayAlertAsync(title, message, "Yes", "No"))
                {
                    // Validation stops before logging out, so the move to the login page is not
                    // caught by OnShellNavigating.
                    StopValidating();

                    Log.Info("User manually purging offline data");
                    GlobalVm.Instance.PurgeAndLogOut();

                    await DisplayAlertAsync("Offline Data Purged", "Please log back in to continue.", "Ok");
                    await App.ShowLogInPageAsync("User purged offline data");
                }
                break;
            case "[ Testing ]":
                await DoShowTestingMenuAsync();
                break;
        }
    }

    private async Task DoShowTestingMenuAsync()
    {
        var options = new string?[]
        {
            "Trigger Diagnostics Auto Mail",
        }.Where(_ => _ is not null).ToArray();

        // Same pattern as the main menu; a result that matches no case does nothing.
        string action = await DisplayActionSheetAsync(null, "Cancel", null, options);
        switch (action)
        {
            case "Trigger Diagnostics Auto Mail":
                Log.Info("User manually triggered diagnostics auto mail");
                Log.SetDiagnosticsAutoMailPending(false);
                await DisplayAlertAsync("Diagnostics Auto Mail Triggered", "The mail will be sent shortly.", "Ok");
                break;
        }
    }

    /// <summary>
    /// Warns only when the new choice differs from the committed truck and offline changes are
    /// pending. If the user answers No, the setter restores the committed truck and runs this
    /// method again, but the references now match, so no second prompt appears. The alert is posted
    /// to the main thread, so it opens after the setter returns.
    /// </summary>
    private void OnTruckChanged()
    {
        if (!ReferenceEquals(Truck, GlobalVm.Instance.Truck) && GlobalVm.Instance.HasPendingUpdate())
        {
            App.BeginInvokeOnMainThread(async () =>
            {
                if (!await DisplayAlertAsync("Warning", "You have offline changes that will be lost. Are you sure you want to change trucks?", "Yes", "No"))
                {
                    // Restore previous selection.
                    Truck = GlobalVm.Instance.Truck;
                }
            });
        }
    }
}
