using MireVel.ViewModels;


namespace MireVel.Pages;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LogInPage : ContentPage, GlobalVm.IBehaviorModifier
{
    /// <summary>
    /// Create a new log-in page.
    /// </summary>
    /// <param name="reason">The reason for the the loading of the log-in page.</param>
    /// <param name="appDomainStarted">Whether we are starting after a crash. Telling us resourcecs as sets and styles may not be loaded.</param>
    /// <param name="tryResumeSession">Whether to try to resume the previous user session or to first try to perform a stripped down log-in without connecting to the rest-api.</param>
    public LogInPage(string reason, bool appDomainStarted = false, bool tryResumeSession = false)
    {
        // A null reason is logged as "(unknown)" so the entry still reads.
        Log.Info($"{nameof(LogInPage)} created (reason='{reason ?? "(unknown)"}')");
        Log.SetDiagnosticsAutoMailPending(true);
        InitializeComponent();
        // The view model is built only after InitializeComponent, since it receives this page and
        // may reach the named entries.
        BindingContext = new LogInVm(this, appDomainStarted, tryResumeSession);
    }

    // Properties that in combination with BehaviorExtension in
    // globalPopup can define whether this page can have a popup.
    public bool GlobalVmCanAccessBd2Api => true;
    /// <summary>
    /// False keeps the global view model from running background work while this page is shown.
    /// </summary>
    public bool GlobalVmCanWorkInBackground => false;


    /// <summary>
    /// Each of the three entries is told to hide its keyboard, since any of them may hold focus.
    /// </summary>
    public void HideKeyboards()
    {
        _tenantCodeEntry.HideKeyboard();
        _usernameEntry.HideKeyboard();
        _passwordEntry.HideKeyboard();
    }

    void OnScanPasswordClicked(object sender, EventArgs e) => Navigation.PushAsync(new ScanPasswordPage((LogInVm)BindingContext));

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MemoryHelper.OnAppearing(this);
        LogInVm vm = (LogInVm)BindingContext;
        vm.OnLogInAppearing();
    }

    protected override void OnDisappearing()
    {
        // The view model is notified before base.OnDisappearing, the reverse of the order in
        // OnAppearing.
        LogInVm vm = (LogInVm)BindingContext;
        vm.OnLogInDisappearing();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed() => AppShell.OnBackButtonPressed(GetType().Name);
}
