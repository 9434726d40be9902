/*
 * Logs startup diagnostics, shows a log-in page inside a NavigationPage when constructed, and
 * later swaps the main page between that log-in page and the shared AppShell instance. The static
 * flags outlive any single App object in the process, so a second construction is reported as a
 * restart and the exception handlers are hooked only once. Lifecycle events are forwarded to
 * GlobalVm, and the static helpers send alerts and other work through AppShell.Instance's
 * dispatcher onto the main thread.
 */
using MireVel.Pages;
using MireVel.ViewModels;

namespace MireVel;

public partial class App : Microsoft.Maui.Controls.Application
{
    //  Keeps track of whether this is first time the app has been started, or whether the app is restarting
    private static bool _AppDomainStarted = false;

    // The App is made (in MainApplication) before MainActivity registers the handlers, so they
    // keep a flag of their own.
    private static bool _ExceptionHandlersRegistered = false;

    public static bool IsLogInPageShowing
    {
        get
        {
            // False whenever MainPage is not a NavigationPage, such as when the shell is showing,
            // because the as-cast gives null and null is not a LogInPage.
            return (Current.MainPage as NavigationPage)?.CurrentPage is LogInPage;
        }
    }

    /// <summary>
    /// Only the first call adds the handlers and returns true; later calls log and return false, so
    /// each exception is logged once rather than once per registration.
    /// </summary>
    public static bool RegisterExceptionHandlers()
    {
        if (_ExceptionHandlersRegistered)
        {
            Log.Info($"App.RegisterExceptionHandlers() not re-registering exception handlers");
            return false;
        }

        _ExceptionHandlersRegistered = true;
        Log.Info("App.RegisterExceptionHandlers() registering exception handlers");
        AppDomain.CurrentDomain.UnhandledException += (s, a) =>
        {
            // The empty catch stops a failure while logging from raising a second exception inside
            // the handler.
            try
            {
                Log.CriticalError(a?.ExceptionObject as Exception, "AppDomain unhandled exception");
            }
            catch
            {
            }
        };

        TaskScheduler.UnobservedTaskException += (s, a) =>
        {
            try
            {
                Log.CriticalError(a?.Exception, "TaskScheduler unobserved task exception");
            }
            catch
            {
            }
        };

        return true;
    }

    public App()
    {
        Log.Info($"App.ctor() AppDomainStarted={_AppDomainStarted}");
        Log.Info($"{SecureSettingsVm.Instance.ClientDetails}");
        Log.LogMemoryInfo();

        // Each diagnostic step has its own try, so a failure in one neither skips the other nor
        // stops construction.
        try
        {
            Log.Info("Logging last critical error details (if any)");
            Log.LogLastCriticalError();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"Failed to log last critical error details");
        }

        try
        {
            Log.Info("Logging last checkpoint details (if any)");
            Log.LogLastCheckpoint();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"Failed to log last checkpoint details");
        }

        Log.Info($"Using '{Current.UserAppTheme}' theme");

        InitializeComponent();
        // The first construction passes "Application started" and false; any later one in the same
        // process passes "Application restarted" and true, because the flag is set just below.
        MainPage = new NavigationPage(new LogInPage(_AppDomainStarted ? "Application restarted" : "Application started", _AppDomainStarted, true));
        _AppDomainStarted = true;

        // Queued on the dispatcher rather than run inline.
        Dispatcher.DispatchAsync(() =>
        {
            GlobalVm.Instance.OnAppConstructed();
        });
    }

    protected override void OnStart()
    {
        Log.Info("App.OnStart()");
        base.OnStart();
    }

    protected override void OnSleep()
    {
        Log.Info("App.OnSleep()");
        GlobalVm.Instance.OnSleep();
        base.OnSleep();
    }

    protected override void OnResume()
    {
        Log.Info("App.OnResume()");
        // GlobalVm resumes in MainActivity.OnResume, which also follows this on Android.
        base.OnResume();
    }

    public static string GetFilePath(string filename)
    {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(path, filename);
    }

    public static async Task ShowLogInPageAsync(string reason)
    {
        // The shell's stack is cleared first, so a later ShowAppShellAsync shows the shell at its
        // root rather than at a page pushed before log-out.
        await AppShell.Instance.Navigation.PopToRootAsync();
        // Unlike the constructor, this passes false for both flags.
        Current.MainPage = new NavigationPage(new LogInPage(reason, false, false));
    }

    public static async Task ShowAppShellAsync(string route = null)
    {
        if (route != null)
        {
            // The shell navigates before it becomes MainPage, so it appears already on the route;
            // with null it keeps whatever page it last showed.
            await AppShell.Instance.GoToAsync(route);
        }
        Current.MainPage = AppShell.Instance;
    }

    public static void DisplayErrorAlert(string message)
    {
        Log.Error("Encountered error '" + message + "'. Alerting user");
        DoDisplayErrorAlert(message);
    }

    public static void DisplayErrorAlert(Exception ex, string message)
    {
        Log.Error(ex, "Encountered error '" + message + "'. Alerting user");
        // With message "Save failed" and an InvalidOperationException("x"), the alert reads "Save
        // failed", a blank line, then "System.InvalidOperationException:'x'".
        DoDisplayErrorAlert($"{message}\n\n{ex.GetType()}:'{ex.Message}'");
    }

    private static void DoDisplayErrorAlert(string message)
    {
        // The task is discarded, so callers return without waiting for the user to dismiss the
        // alert.
        _ = InvokeOnMainThreadAsync(() =>
        {
            return Current.MainPage.DisplayAlert("Error", message, "Ok");
        });
    }

    /// <summary>
    /// Every helper below uses AppShell.Instance's dispatcher, even while the log-in page is
    /// MainPage.
    /// </summary>
    public static Task InvokeOnMainThreadAsync(Func<Task> value)
    {
        return AppShell.Instance.Dispatcher.DispatchAsync(value);
    }

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> value)
    {
        return AppShell.Instance.Dispatcher.DispatchAsync(value);
    }

    public static Task InvokeOnMainThreadAsync(Action value)
    {
        return AppShell.Instance.Dispatcher.DispatchAsync(value);
    }

    public static void BeginInvokeOnMainThread(Action value)
    {
        AppShell.Instance.Dispatcher.Dispatch(value);
    }

    public static void BeginInvokeOnMainThread(Func<Task> value)
    {
        // The returned task is dropped, making this the async-delegate form of the fire-and-forget
        // call above.
        AppShell.Instance.Dispatcher.DispatchAsync(value);
    }
}
