using System.Diagnostics;
using MireVel.ViewModels;

namespace MireVel;

public partial class AppShell : Shell
{
    public static AppShell Instance { get; } = new();

    /// <summary>
    /// Null when no shell, item or section is active; the presented page is the top of the current
    /// section's stack, not the root content.
    /// </summary>
    public static Page? CurrentPage => (Current?.CurrentItem?.CurrentItem as IShellSectionController)?.PresentedPage;

    AppShell()
    {
        InitializeComponent();
        BindingContext = AppShellVm.Instance;
    }

    public static bool OnBackButtonPressed(string pageName)
    {
        // Prevent flyout menu from disappearing if pressing the Back button while Root Level page is active
        bool preventFlyoutFromDisappearing = Current?.Navigation.NavigationStack.Count > 1;

        if (preventFlyoutFromDisappearing is false)
        {
            Log.Debug(pageName + " ignoring back button press");
        }

        // True means the press is handled and swallowed: only when the stack has one page or no
        // shell exists, since a null comparison yields false.
        return preventFlyoutFromDisappearing is false;
    }

    /// <summary>
    /// Writes a trace event to the app's log at the level its type gives.
    /// </summary>
    public static Task LogTraceEvent(string message, TraceEventType eventType)
    {
        if (eventType <= TraceEventType.Error)
            Log.Error(message);
        else if (eventType == TraceEventType.Warning)
            Log.Warn(message);
        else if (eventType == TraceEventType.Information)
            Log.Info(message);
        else
            Log.Debug(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the message to the user in an error alert.
    /// </summary>
    public static Task Alert(string message)
    {
        App.DisplayErrorAlert(message);
        return Task.CompletedTask;
    }
}
