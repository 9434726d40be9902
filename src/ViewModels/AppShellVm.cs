using System.Linq;
using System.Windows.Input;

namespace MireVel.ViewModels;

/// <summary>
/// The shell's binding context: the flyout items the current truck's lines of business allow, and
/// the menu items' commands. The shell's style is bound to GlobalVm directly.
/// </summary>
public class AppShellVm : VmBase
{
    public static AppShellVm Instance { get; } = new();

    public bool IsCleaningsFlyoutItemVisible => LobStore.Items.Any(a => a.CanClean);

    public bool IsInspectionsFlyoutItemVisible => LobStore.Items.Any(a => a.CanInspect);

    /// <summary>
    /// The link's format string takes the tenant code in lower case, as the service's base URL does.
    /// </summary>
    public ICommand OpenBlueConnectCommand { get; } = new DebouncedCommand(() =>
        Launcher.OpenAsync(string.Format(AppSettings.Instance.BlueConnectUrlFormatStr, SecureSettingsVm.Instance.TenantCode?.ToLower())));

    public ICommand LogOutCommand => GlobalVm.Instance.LogOutCommand;

    /// <summary>
    /// A truck-data load empties the lines of business before it fills them again, so the items
    /// follow once it ends: hidden in between, the shell would leave the page it shows.
    /// </summary>
    private AppShellVm()
    {
        LobStore.Instance.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName.DyIsEmptyOrEquals(nameof(LobStore.ItemCollection)) && !GlobalVm.Instance.IsLoading)
                OnFlyoutItemsChanged();
        };
        GlobalVm.Instance.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(GlobalVm.IsLoading) && !GlobalVm.Instance.IsLoading)
                OnFlyoutItemsChanged();
        };
    }

    private void OnFlyoutItemsChanged()
    {
        InvokePropertyChanged(nameof(IsCleaningsFlyoutItemVisible));
        InvokePropertyChanged(nameof(IsInspectionsFlyoutItemVisible));
    }
}
