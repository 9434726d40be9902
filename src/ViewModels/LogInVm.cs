/*
 * Drives the login screen: it validates the tenant code, username and password or NFC tag, calls
 * GlobalVm to log in or to begin a password reset, and then routes to the current work or the
 * settings shell. When the page appears, it either resumes a saved session or shows the login
 * popup. Showing the popup creates the commands, subscribes to SecureSettingsVm and connects the
 * NFC reader. Hiding it undoes each of those steps, so the appearing and disappearing calls must
 * come in pairs. Login failures are shown through Error, which drives MessageLabelText and
 * MessageLabelStyle, and IsBusy blocks overlapping attempts.
 */
using MireVel.AppStore;
using MireVel.Models.Bd2Api;
using MireVel.NFC;
using MireVel.Pages;
using MireVel.Services.Bd2Api;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xam = Microsoft.Maui.Controls;
using ZXing;

namespace MireVel.ViewModels;

public class LogInVm : VmBase
{
    private ICommand _logInCommand;
    private ICommand _cancelScanPasswordCommand;
    private ICommand _commitScanPasswordCommand;
    private ICommand _beginResetPasswordCommand;
    private string _password;

    private bool _isPopupVisible;
    private string _error;
    private bool _isBusy;
    private readonly bool _appDomainStarted;
    private readonly bool _tryResumeSession;
    /// <summary>
    /// Handle returned by the NFC reader's Connect and passed back to Disconnect; it stays at its
    /// default value if NFC is unsupported or the user chose Ignore.
    /// </summary>
    private Guid _nfcHandle;

    public ICommand LogInCommand
    {
        get => _logInCommand;
        private set => SetProperty(ref _logInCommand, value);
    }

    public ICommand CancelScanPasswordCommand
    {
        get => _cancelScanPasswordCommand;
        private set => SetProperty(ref _cancelScanPasswordCommand, value);
    }

    public ICommand CommitScanPasswordCommand
    {
        get => _commitScanPasswordCommand;
        private set => SetProperty(ref _commitScanPasswordCommand, value);
    }

    public ICommand BeginResetPasswordCommand
    {
        get => _beginResetPasswordCommand;
        private set => SetProperty(ref _beginResetPasswordCommand, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public bool IsPopupVisible
    {
        get => _isPopupVisible;
        private set => SetProperty(ref _isPopupVisible, value, () =>
        {
            InvokePropertyChanged(nameof(IsBusyAtAll));
        });
    }

    /// <summary>
    /// Setter raises change events only for the two derived label properties, because nothing binds
    /// to Error directly.
    /// </summary>
    private string Error
    {
        get => _error;
        set
        {
            _error = value;
            InvokePropertyChanged(nameof(MessageLabelText));
            InvokePropertyChanged(nameof(MessageLabelStyle));
        }
    }

    private bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            InvokePropertyChanged(nameof(IsBusyAtAll));
        }
    }

    /// <summary>
    /// True while a request runs or while the popup is hidden; for example, during session resume
    /// the popup is never shown, so this stays true even though IsBusy is false.
    /// </summary>
    public bool IsBusyAtAll => IsBusy || !IsPopupVisible;

    public string MessageLabelText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Error))
            {
                return Error;
            }
            return "Welcome to Blue Direct!\nPlease log in.";
        }
    }

    /// <summary>
    /// Returns the app-level errorLabelStyle resource only when an error is set; null lets the
    /// label fall back to its default style.
    /// </summary>
    public Xam.Style MessageLabelStyle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Error))
            {
                return (Xam.Style)Xam.Application.Current.Resources["errorLabelStyle"];
            }
            return null;
        }
    }

    /// <summary>
    /// The page is held weakly, so callers must cope with Page being null once the page has been
    /// collected.
    /// </summary>
    private readonly WeakReference<LogInPage> _pageRef = new(null);
    private LogInPage Page { get => _pageRef.TryGetTarget(out var v) ? v : null; set => _pageRef.SetTarget(value); }

    public LogInVm(LogInPage page, bool appDomainStarted = false, bool tryResumeSession = false)
    {
        Page = page;
        _appDomainStarted = appDomainStarted;
        _tryResumeSession = tryResumeSession;
    }

    /// <summary>
    /// The resume path is taken only when resume was requested and GlobalVm agrees to begin it;
    /// otherwise the popup is shown and set up.
    /// </summary>
    public void OnLogInAppearing()
    {
        if (_tryResumeSession && GlobalVm.Instance.TryBeginResumeSession())
        {
            App.BeginInvokeOnMainThread(() => GlobalVm.Instance.CompleteResumeSessionAsync(_appDomainStarted));
        }
        else
        {
            IsPopupVisible = true;
            OnPopUpAppearing();
        }
    }

    public void OnLogInDisappearing()
    {
        // The popup is torn down only if it was set up, which keeps the subscribe and unsubscribe
        // calls balanced.
        if (IsPopupVisible)
        {
            OnPopUpDisappearing();
        }
    }

    private void OnPopUpAppearing()
    {
        // Manual login passes a null tag id, so TryGetCredential falls back to the typed Password.
        LogInCommand = new DebouncedCommand(() => LogInAsync(null));
        BeginResetPasswordCommand = new DebouncedCommand(() => DoBeginResetPasswordAsync());
        SecureSettingsVm.Instance.PropertyChanged += OnSecureSettingsVmPropertyChanged;

        App.BeginInvokeOnMainThread(async () =>
        {
            var nfcReader = DependencyService.Get<INfcReader>();
            if (nfcReader?.IsSupported() ?? false)
            {
                // Loops until NFC is on; each Try Again checks again, while Ignore returns without
                // connecting, so only typed passwords work.
                while (!nfcReader.IsEnabled())
                {
                    if (!(await Page?.DisplayAlert("Unable To Use Tags", "Please enable NFC in this device's settings", "Try Again", "Ignore")))
                    {
                        return;
                    }
                }

                // Each discovered tag's id bytes are routed into OnTagDiscoveredAsync.
                _nfcHandle = nfcReader.Connect(async _ => await OnTagDiscoveredAsync(_));
            }
        });
    }

    private void OnPopUpDisappearing()
    {
        // Clears the typed credential and message state so they do not carry over to the next time
        // the popup appears.
        Password = null;
        Error = null;
        IsBusy = false;
        DependencyService.Get<INfcReader>()?.Disconnect(_nfcHandle);

        LogInCommand = null;
        BeginResetPasswordCommand = null;
        SecureSettingsVm.Instance.PropertyChanged -= OnSecureSettingsVmPropertyChanged;
    }

    private void OnSecureSettingsVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(SecureSettingsVm.OverrideTenantCode)))
        {
            // A change to the override tenant code makes the typed password stale, so it is
            // discarded.
            Password = null;
        }
    }

    public void OnScanBarcodeAppearing()
    {
        // Scanner commands live only while the scan page is shown and are nulled again in
        // OnScanBarcodeDisappearing.
        CommitScanPasswordCommand = new DebouncedCommand(a => DoCommitScanPasswordAsync(a));
        CancelScanPasswordCommand = new DebouncedCommand(() => Page?.Navigation.PopAsync());
    }

    public void OnScanBarcodeDisappearing()
    {
        CommitScanPasswordCommand = null;
        CancelScanPasswordCommand = null;
    }

    private async Task OnTagDiscoveredAsync(byte[] tagId)
    {
        // Keyboards are hidden on the main thread before the tag login begins.
        await App.InvokeOnMainThreadAsync(() => Page?.HideKeyboards());
        await LogInAsync(tagId);
    }

    private async Task LogInAsync(byte[] tagId)
    {
        // Guards against a second attempt, such as a tag tap during a typed login; validation
        // failures return before IsBusy is set.
        if (IsBusy)
        {
            return;
        }

        if (!TryGetTenantCode(out var tenantCode))
        {
            Error = "Please enter your tenant code.";
            return;
        }

        if (!TryGetUsernameAndClusterAlias(out var unca))
        {
            Error = "Please enter your username.";
            return;
        }

        if (!TryGetCredential(tagId, out var password, out var tagIdStr))
        {
            Error = "Please enter your password\nor tap your tag.";
            return;
        }

        // Set only after all three checks pass, so validation errors never leave the screen busy.
        IsBusy = true;

        try
        {
            var logIn = new Login()
            {
                TenantCode = tenantCode,
                UsernameAndClusterAlias = unca,
                Password = password,
                NfcTag = tagIdStr
            };
            // The log line records tenant, username and client but not the password or tag.
            Log.Info($"Attempting to log in. Tenant='{logIn.TenantCode}' Unca='{logIn.UsernameAndClusterAlias}' Client='{logIn.Client}'");
            var result = await GlobalVm.Instance.LogInAsync(logIn);
            if (result != LogInResultCodes.OK)
            {
                Log.Info($"Failed to log in. Result={result}");
                switch (result)
                {
                    case LogInResultCodes.FAILED_EXPIRED:
                        Error = "Your password has expired.\nPlease contact your dispatcher.";
                        break;
                    case LogInResultCodes.FAILED_OBSOLETE:
                        Error = "This app is out-of-date.";
                        await ShowAppOutOfDateAlert();
                        break;
                    case LogInResultCodes.FAILED_OS_OBSOLETE:
                        Error = "This device is not supported.";
                        break;
                    default:
                        // The generic failure text names the tenant code only when the user can
                        // edit it, and names the tag instead of the password when a tag was used.
                        if (SecureSettingsVm.Instance.CanSetTenantCode)
                        {
                            Error = (tagId == null) ? "Incorrect tenant code, username or password.\nPlease try again." : "Incorrect tenant code, username or tag.\nPlease try again.";
                        }
                        else
                        {
                            Error = (tagId == null) ? "Incorrect username or password.\nPlease try again." : "Incorrect username or tag.\nPlease try again.";
                        }
                        break;
                }
            }
            else
            {
                Log.Info("Successfully logged in");
                // Any server message on the new session is shown before navigation.
                await ShowLoginMessage();
                await App.InvokeOnMainThreadAsync(async () =>
                {
                    // Kept true during the alerts and navigation so that no new attempt starts;
                    // the finally block clears it after this lambda completes.
                    IsBusy = true;

                    var forceChangePassword = false;
                    var passwordIssueMessage = GetPasswordIssueMessage();
                    if (passwordIssueMessage != null)
                    {
                        // A password change is forced only when online; offline, the user is just
                        // told to change it later.
                        if (GlobalVm.Instance.IsOnline)
                        {
                            await DisplayAlertAsync("Change Password", $"{passwordIssueMessage} Please change it now.", "Ok");
                            forceChangePassword = true;
                        }
                        else
                        {
                            await DisplayAlertAsync("Change Password", $"{passwordIssueMessage} Please change it when you have cell coverage.", "Ok");
                        }
                    }

                    string settingsMessage = null;
                    if (SecureSettingsVm.Instance.GetTruckId() == null)
                    {
                        settingsMessage = "Welcome to Blue Direct. Before you begin, please review your settings below.";
                    }
                    else if (GlobalVm.Instance.Truck == null)
                    {
                        settingsMessage = "Your settings have been changed at the office. Please review them below.";
                    }

                    // Example: with a truck id set and GlobalVm.Truck present but a WEAK password
                    // while online, settingsMessage is null and forceChangePassword is true,
                    // giving "//settings?message=&forceChangePassword=True".
                    string url;
                    if (string.IsNullOrWhiteSpace(settingsMessage) && !forceChangePassword)
                    {
                        url = "//currentwork";
                    }
                    else
                    {
                        url = $"//settings?message={Uri.EscapeDataString(settingsMessage ?? string.Empty)}&forceChangePassword={forceChangePassword}";
                    }
                    await App.ShowAppShellAsync(url);
                });
            }
        }
        catch (Exception ex)
        {
            App.DisplayErrorAlert(ex, "Failed to log in. Please try again.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the same tenant and username checks as login, but needs no credential and asks for
    /// confirmation before IsBusy is set.
    /// </summary>
    private async Task DoBeginResetPasswordAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (!TryGetTenantCode(out var tenantCode))
        {
            Error = "Please enter your tenant code.";
            return;
        }

        if (!TryGetUsernameAndClusterAlias(out var unca))
        {
            Error = "Please enter your username.";
            return;
        }

        if (!(await DisplayAlertAsync("Confirm", "Are you sure you want to reset your Blue Direct password?", "Yes", "No")))
        {
            return;
        }

        IsBusy = true;

        try
        {
            var request = new ResetPasswordBegin()
            {
                TenantCode = tenantCode,
                UsernameAndClusterAlias = unca
            };
            var result = await GlobalVm.Instance.BeginResetPasswordAsync(request);
            if (result != BeginResetPasswordResultCodes.OK)
            {
                Log.Info($"Failed to begin password reset. Result={result}");
                switch (result)
                {
                    case BeginResetPasswordResultCodes.FAILED_OBSOLETE:
                        Error = "This app is out-of-date.";
                        await ShowAppOutOfDateAlert();
                        break;
                    case BeginResetPasswordResultCodes.FAILED_OS_OBSOLETE:
                        Error = "This device is not supported.";
                        break;
                    default:
                        Error = "Unable to reset your password.\nPlease try again or contact your dispatcher.";
                        break;
                }
            }
            else if (Page != null)
            {
                await PushModalAsync(new ChangePasswordPage(true));
            }
        }
        finally
        {
            // Runs even when BeginResetPasswordAsync throws, so the screen is never left busy.
            IsBusy = false;
        }
    }

    private bool TryGetTenantCode(out string tenantCode)
    {
        tenantCode = SecureSettingsVm.Instance.TenantCode;

        // If we can edit the tenant code, then it cannot be empty.
        return (!SecureSettingsVm.Instance.CanSetTenantCode || !string.IsNullOrWhiteSpace(tenantCode));
    }

    /// <summary>
    /// Unlike the tenant code, the username is always required.
    /// </summary>
    private bool TryGetUsernameAndClusterAlias(out string unca)
    {
        unca = SecureSettingsVm.Instance.UsernameAndClusterAlias;
        return !string.IsNullOrWhiteSpace(unca);
    }

    /// <summary>
    /// Exactly one credential source is used: a non-null tag id makes the password null, and a null
    /// tag id makes the tag string null.
    /// </summary>
    private bool TryGetCredential(byte[] tagId, out string password, out string tagIdStr)
    {
        password = tagId == null ? _string.DyToNull(Password) : null;
        // BitConverter gives dash-separated hex, so the bytes 0x0A,0xFF become "0A-FF" and then
        // "0AFF".
        tagIdStr = tagId == null ? null : _string.DyToNull(BitConverter.ToString(tagId).Replace("-", string.Empty));
        return !string.IsNullOrWhiteSpace(password) || !string.IsNullOrWhiteSpace(tagIdStr);
    }

    private async Task ShowAppOutOfDateAlert()
    {
        var appStoreLinker = DependencyService.Get<IAppStoreLinker>();
        // When the app came from a store, the store is opened after the single-button alert is
        // dismissed; otherwise the user is only told to contact the dispatcher.
        if (appStoreLinker?.IsFromAppStore() ?? false)
        {
            await App.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlertAsync("This app is out-of-date", "Tap the button below to go to the app store where you can get the latest version of Blue Direct.", "Update Now");
                appStoreLinker.GoToAppStore();
            });
        }
        else
        {
            await App.InvokeOnMainThreadAsync(() => DisplayAlertAsync("This app is out-of-date", "Please contact your dispatcher about getting the latest version of Blue Direct.", "Ok"));
        }
    }

    private async Task ShowLoginMessage()
    {
        var session = SecureSettingsVm.Instance.Session;
        if (!string.IsNullOrWhiteSpace(session?.MessageBody))
        {
            await App.InvokeOnMainThreadAsync(async () => await DisplayAlertAsync(session.MessageTitle, session.MessageBody, "Ok"));
        }
    }

    /// <summary>
    /// Maps the session's PasswordIssueCode to user text: WEAK and WILL_EXPIRE have their own text,
    /// any other non-blank code gets a generic text, and a null or blank code gives null, meaning
    /// no issue.
    /// </summary>
    private static string GetPasswordIssueMessage()
    {
        var code = SecureSettingsVm.Instance.Session?.PasswordIssueCode;
        if (code == "WEAK")
        {
            return "Your password isn't strong enough.";
        }
        else if (code == "WILL_EXPIRE")
        {
            return "Your password will expire soon.";
        }
        else if (!string.IsNullOrWhiteSpace(code))
        {
            return "Your password needs to be changed.";
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Pops the scanner first, then uses the scanned text as the typed password and logs in as a
    /// manual login.
    /// </summary>
    private Task DoCommitScanPasswordAsync(object result)
    {
        return App.InvokeOnMainThreadAsync(async () =>
        {
            await Page?.Navigation.PopAsync();
            // A ZXing Result contributes its Text; any other object contributes its ToString, and
            // null leaves the password null.
            Password = result is Result scanResult ? scanResult.Text : result?.ToString();
            await LogInAsync(null);
        });
    }
}
