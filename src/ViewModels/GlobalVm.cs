/*
 * Holds the app-wide session, truck and connectivity state that the UI binds to, and drives
 * background sync with the data service. A login or session resume applies the session.
 * LoadTrucksAsync then fills TruckStore, and SetTruckAsync and LoadTruckDataAsync fill the
 * per-truck stores. After OnResume starts a one-second timer, each tick refreshes the saved
 * heartbeat and calls ProcessServiceCallsAsync. That method runs queued main-thread actions,
 * queues an update or a poll once _pollDue has passed, and retries going online after
 * _reconnectDue. Service callbacks and poll results are queued rather than applied directly, so
 * store changes happen on the main thread.
 */
using System.Net;
using System.Timers;
using System.Windows.Input;
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;
using MireVel.Notifications;
using MireVel.Pages;
using MireVel.Services;
using MireVel.Services.Bd2Api;
using MireVel.Wifi;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;

namespace MireVel.ViewModels;

public class GlobalVm : VmBase
{
    #region Constants

    /// <summary>
    /// OnTimer rewrites LastHeartbeat only when the saved value is older than this. With a
    /// one-second tick, a write at 0 s is followed by ages of 1 to 10 s that fail the check, so the
    /// next write comes at about 11 s.
    /// </summary>
    private static readonly TimeSpan _HeartbeatInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Shown when pushing queued updates fails. The second message covers failed polls and failed
    /// attempts to go online, where nothing local was being sent.
    /// </summary>
    private const string _ServiceErrorWithDataLossMessage = "Some changes couldn't be saved and may have been lost. Please reload.";
    private const string _ServiceErrorWithoutDataLossMessage = "Something went wrong. Please reload.";

    #endregion Constants
    #region Variables

    private ICommand? _logOutCommand;
    private string? _username;
    private Truck? _truck;
    private string? _apiDetails;
    private string? _tenantName;
    private string? _clusterName;
    private Style? _shellStyle;

    /// <summary>
    /// Filled from background paths (poll results and upsert callbacks) and emptied only by
    /// ProcessServiceCallsAsync through App.InvokeOnMainThreadAsync. Queued work therefore waits
    /// for a timer tick that is not skipped.
    /// </summary>
    private readonly SafeActionQueue _actionsToTakeOnMainThread = new();
    private readonly IService _service;
    private readonly ServiceCallQueue _serviceCalls;
    private readonly NotificationManager _notificationManager;

    /// <summary>
    /// Re-entry guard for ProcessServiceCallsAsync. A tick arrives every second and may come while
    /// an earlier run is still awaiting a flush or a reconnect.
    /// </summary>
    private bool _isProcessingServiceCalls;
    /// <summary>
    /// MaxValue means polling is off. Successful truck data loads and finished polls set it to now
    /// plus PollIntervalSec. ClearTruckData, HandleServiceException and a failed go-online in
    /// LogInAsync set it back to MaxValue.
    /// </summary>
    private DateTimeOffset _pollDue = DateTimeOffset.MaxValue;
    /// <summary>
    /// MaxValue while online. HandleServiceIsOnlineChanged is its only writer, so once it is past
    /// due, every processed tick retries going online until the online state actually changes.
    /// </summary>
    private DateTimeOffset _reconnectDue = DateTimeOffset.MaxValue;
    /// <summary>
    /// Set by WithoutFlushOnSleepAsync so the next OnSleep skips its blocking flush. Both
    /// WithoutFlushOnSleepAsync and OnSleep clear it again.
    /// </summary>
    private bool _suppressFlushOnNextSleep;
    /// <summary>
    /// Null while the app is asleep or not yet resumed. IsForcedOffline treats null as forced
    /// offline, which stops background service access.
    /// </summary>
    private System.Timers.Timer? _timer;

    /// <summary>
    /// Names of operations in progress. Its change callback raises IsBusy and IsLoading, and the
    /// load methods match names here to avoid running twice at once.
    /// </summary>
    private readonly BusyRegions _busyRegions;

    #endregion Variables
    #region Properties

    public ICommand? LogOutCommand
    {
        get => _logOutCommand;
        private set => SetProperty(ref _logOutCommand, value);
    }

    public string? Username
    {
        get => _username;
        private set => SetProperty(ref _username, value);
    }

    public Truck? Truck
    {
        get => _truck;
        // TruckDetails is derived from Truck, so its change is raised alongside.
        private set => SetProperty(ref _truck, value, () => InvokePropertyChanged(nameof(TruckDetails)));
    }

    public string? TruckDetails => Truck?.FleetNo;
    
    public string? ApiDetails
    {
        get => _apiDetails;
        private set => SetProperty(ref _apiDetails, value);
    }

    public string? TenantName
    {
        get => _tenantName;
        private set => SetProperty(ref _tenantName, value, () => InvokePropertyChanged(nameof(TitlePrefix)));
    }

    public string? ClusterName
    {
        get => _clusterName;
        private set => SetProperty(ref _clusterName, value, () => InvokePropertyChanged(nameof(TitlePrefix)));
    }

    /// <summary>
    /// For example, ClusterName "live" with TenantName "Acme" gives "Acme • ", while "Test" gives
    /// "Acme • Test • ". The comparison is made after upper-casing, so any casing of LIVE matches.
    /// </summary>
    public string? TitlePrefix => ClusterName?.ToUpper() == "LIVE" ? $"{TenantName} • " : $"{TenantName} • {ClusterName} • ";

    public Style? ShellStyle
    {
        get => _shellStyle;
        private set => SetProperty(ref _shellStyle, value);
    }

    /// <summary>
    /// Covers only the two load regions, whereas IsBusy also covers polls, updates and going
    /// online. ProcessServiceCallsAsync skips its tick while either one is true.
    /// </summary>
    public bool IsLoading => _busyRegions.Any(static a => a is "LoadTrucksAsync" or "LoadTruckDataAsync");

    public bool IsBusy => _busyRegions.Any();

    public bool IsLoggedIn => Session is not null;

    public Guid? UserId => Session?.Id;

    public bool IsOnline => _service.IsOnline;

    public bool IsOffline => !_service.IsOnline;

    /// <summary>
    /// Portrait maps to vertical stacking and every other orientation to horizontal.
    /// OnAppConstructed raises the change whenever the display info changes.
    /// </summary>
    public StackOrientation Orientation => DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait ? StackOrientation.Vertical : StackOrientation.Horizontal;

    public AppTheme Theme => Application.Current!.UserAppTheme;

    /// <summary>
    /// The session lives in SecureSettingsVm, so IsLoggedIn and UserId read straight through to it,
    /// and LogOut clears it by assigning null.
    /// </summary>
    private UserSession? Session
    {
        get => SecureSettingsVm.Instance.Session;
        set => SecureSettingsVm.Instance.Session = value;
    }

    #endregion Properties
    #region Constructors

    /// <summary>
    /// Created on first use of the type. The constructor reads AppSettings and SecureSettingsVm, so
    /// both must be ready by then.
    /// </summary>
    public static GlobalVm Instance { get; } = new();

    private GlobalVm()
    {
        Log.Info(nameof(GlobalVm) + ".ctor()");

        // Every open or close of a busy region re-raises both flags derived from the set.
        _busyRegions = new(() =>
        {
            InvokePropertyChanged(nameof(IsBusy));
            InvokePropertyChanged(nameof(IsLoading));
        });

        // Asks for confirmation first. Logging out then flushes pending updates before the session
        // is cleared.
        LogOutCommand = new DebouncedCommand(
            async () =>
            {
                if (await DisplayAlertAsync("Confirm", "Are you sure you want to log out?", "Yes", "No"))
                {
                    await LogOutAndShowLogInPageAsync("User logged out");
                }
            });

        // A provisional name taken from the saved username-and-cluster value. BeginApplySession
        // replaces it with Session.Username.
        Username = Login.GetUsername(SecureSettingsVm.Instance.UsernameAndClusterAlias);

        // Only the CACHED service is handed the IsForcedOffline check. Any other value than CACHED
        // or REMOTE throws here, so Instance can never be created.
        switch (AppSettings.Instance.Bd2ApiServiceType.ToUpperInvariant())
        {
            case "CACHED":
                _service = new CachedService(SecureSettingsVm.Instance)
                {
                    IsForcedOffline = () => IsForcedOffline()
                };
                break;
            case "REMOTE":
                _service = new RemoteService(SecureSettingsVm.Instance);
                break;
            default:
                throw new NotSupportedException($"Unsupported Bd2ApiServiceType '{AppSettings.Instance.Bd2ApiServiceType}'");
        }

        // The four upsert callbacks share one generic handler and differ only in the store that
        // receives the completed item.
        _service.OnIsOnlineChanged = () => HandleServiceIsOnlineChanged();
        _service.OnRunUpsertComplete = (u, o, opts) => HandleServiceUpsertComplete(u, o, RunVmStore.Instance, opts);
        _service.OnDocketUpsertComplete = (u, o, opts) => HandleServiceUpsertComplete(u, o, DocketVmStore.Instance, opts);
        _service.OnCleaningUpsertComplete = (u, o, opts) => HandleServiceUpsertComplete(u, o, CleaningVmStore.Instance, opts);
        _service.OnInspectionUpsertComplete = (u, o, opts) => HandleServiceUpsertComplete(u, o, InspectionVmStore.Instance, opts);

        // The queue decides when to run an update with a snapshot, or a poll. Both callbacks come
        // back into this class, where they are gated by CanWorkInBackground.
        _serviceCalls = new ServiceCallQueue
        {
            PerformUpdateAsync = s => PerformUpdateAsync(s),
            PerformPollAsync = () => PerformPollAsync()
        };

        _notificationManager = new();
    }

    #endregion Constructors
    #region Methods

    /// <summary>
    /// Needs Application.Current, because UpdateShellStyle reads its resources. Each call adds
    /// another pair of event handlers.
    /// </summary>
    public void OnAppConstructed()
    {
        DeviceDisplay.MainDisplayInfoChanged += (s, e) => InvokePropertyChanged(nameof(Orientation));
        Application.Current!.RequestedThemeChanged += (s, e) => InvokePropertyChanged(nameof(Theme));
        UpdateShellStyle();
    }

    /// <summary>
    /// The Truck property is set before anything is persisted, so bindings update at once. Data is
    /// loaded only when the truck is non-null and its id was stored; a null truck or a failed store
    /// clears the per-truck stores instead.
    /// </summary>
    public async Task SetTruckAsync(Truck? truck)
    {
        Truck = truck;

        if (Truck != null && await SecureSettingsVm.Instance.TrySetTruckIdAsync(Truck.Id))
        {
            if (IsOnline)
            {
                await SetNotificationTokenAsync();
            }
            await LoadTruckDataAsync();
        }
        else
        {
            ClearTruckData();
        }
    }

    /// <summary>
    /// LoadTrucksAsync handles its own errors. The extra alert depends only on the online state
    /// afterwards, so it also shows when the load was served while offline.
    /// </summary>
    public async Task ReloadTrucksAsync()
    {
        await LoadTrucksAsync();

        if (!IsOnline)
        {
            await DisplayFailedToReloadAlert();
        }
    }

    public async Task ReloadTruckDataAsync()
    {
        await LoadTruckDataAsync();

        if (!IsOnline)
        {
            await DisplayFailedToReloadAlert();
        }
    }

    /// <summary>
    /// Returns at once if a truck load is already running. Pending updates are flushed before the
    /// stores are cleared, and the nested SetTruckAsync opens a separate "LoadTruckDataAsync"
    /// region, so IsLoading stays true throughout.
    /// </summary>
    private async Task LoadTrucksAsync()
    {
        if (_busyRegions.Any(static a => a == "LoadTrucksAsync"))
        {
            return;
        }
        Log.Info($"{nameof(GlobalVm)}.{nameof(LoadTrucksAsync)}() loading trucks");

        using var _ = _busyRegions.Create("LoadTrucksAsync");
        try
        {
            if (IsLoggedIn)
            {
                await AddUpdateIfNeededAndFlush();
                ClearTrucksData();

                var data = await _service.ReadTrucksDataAsync();
                var truckId = SecureSettingsVm.Instance.GetTruckId();
                // TruckStore is filled before the truck is set, so the truck data's view models
                // find their truck. A saved truck id that is missing from the new list gives null,
                // which clears the truck data.
                TruckStore.Instance.Init(data.Trucks);
                await SetTruckAsync(data.Trucks.SingleOrDefault(a => a.Id == truckId));
            }
            else
            {
                ClearTrucksData();
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(LoadTrucksAsync)}() failed");

            // On a 401 the session end is already scheduled, so the stores are left for
            // EndSessionAsync and LogOut to clear.
            if (TryHandleAsAuthFailure(ex))
            {
                return;
            }

            ClearTrucksData();
            App.DisplayErrorAlert(ex, "Failed to read trucks data. Please reload.");
        }
    }

    /// <summary>
    /// Needs both a session and a saved truck id; otherwise it only clears. As in LoadTrucksAsync,
    /// pending updates are pushed before the stores are emptied and refilled from the service.
    /// </summary>
    private async Task LoadTruckDataAsync()
    {
        if (_busyRegions.Any(static a => a == "LoadTruckDataAsync"))
        {
            return;
        }
        Log.Info($"{nameof(GlobalVm)}.{nameof(LoadTruckDataAsync)}() loading truck data");

        using var _ = _busyRegions.Create("LoadTruckDataAsync");
        try
        {
            var truckId = SecureSettingsVm.Instance.GetTruckId();
            if (IsLoggedIn && truckId != null)
            {
                await AddUpdateIfNeededAndFlush();
                ClearTruckData();

                var data = await _service.ReadTruckDataAsync(truckId.Value);
                LobStore.Instance.Init(data.Lobs);
                RunStatusStore.Instance.Init(data.RunStatuses);
                RunSubStatusStore.Instance.Init(data.RunSubStatuses);
                LocationStore.Instance.Init(data.Locations);
                TrailerLobStore.Instance.Init(data.TrailerLobs);
                RunVmStore.Instance.Init(data.Runs);
                DocketVmStore.Instance.Init(data.Dockets);
                CleaningVmStore.Instance.Init(data.Cleanings);
                InspectionVmStore.Instance.Init(data.Inspections);
                TruckMarkerVmStore.Instance.Init(data.TruckMarkers);

                // Turned on when at least one line of business carries the feature flag. A null
                // FeatureFlags list counts as not having it.
                Log.OptionalDiagnosticsAutoMailEnabled = LobStore.Items.Any(a => a.FeatureFlags?.Contains(LineOfBusiness.KnownFeatureFlags.MobileDiagnosticsAutoMail) ?? false);

                // Schedules the first poll; for example, a PollIntervalSec of 60 makes it due one
                // minute after this load.
                _pollDue = DateTimeOffset.Now + TimeSpan.FromSeconds(AppSettings.Instance.PollIntervalSec);
            }
            else
            {
                ClearTruckData();
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(LoadTruckDataAsync)}() failed");

            if (TryHandleAsAuthFailure(ex))
            {
                return;
            }

            ClearTruckData();
            App.DisplayErrorAlert(ex, "Failed to read truck data. Please reload.");
        }
    }

    /// <summary>
    /// DependencyService may return no connector, which leaves availability null and leads to the
    /// generic coverage message. Only the flight-mode case opens device settings, which is why the
    /// null-forgiving operators there hold.
    /// </summary>
    private async Task DisplayFailedToReloadAlert()
    {
        var wifiConnector = DependencyService.Get<IWifiConnector>();
        var availability = wifiConnector?.GetWifiAvailability();
        if (availability == WifiAvailability.UNAVAILABLE_FLIGHT_MODE_ON)
        {
            await DisplayAlertAsync("Unable To Reload", "Please turn Flight Mode off in this device's settings.", "Ok");
            wifiConnector!.ShowSettings((WifiAvailability)availability!);
        }
        else
        {
            await DisplayAlertAsync("Unable To Reload", "Please check that you have cell coverage.", "Ok");
        }
    }

    public bool HasPendingUpdate()
    {
        return _serviceCalls.HasPendingUpdate();
    }

    /// <summary>
    /// Passes MaxValue where the timer path passes DateTimeOffset.Now. It then waits for the queue
    /// to drain and tries to go online. Used before loads, logout, sleep and polls.
    /// </summary>
    private async Task AddUpdateIfNeededAndFlush()
    {
        _serviceCalls.AddUpdateIfNeeded(DateTimeOffset.MaxValue);
        await _serviceCalls.FlushAsync();
        await GoOnlineAsync();
    }

    /// <summary>
    /// Invoked by ServiceCallQueue. It returns without calling the service whenever
    /// CanWorkInBackground is false, for example after logout or while the timer is stopped.
    /// </summary>
    private async Task PerformUpdateAsync(ServiceCallQueue.UpdateSnapshot snapshot)
    {
        if (!CanWorkInBackground())
        {
            return;
        }

        Log.Info($"{nameof(GlobalVm)}.{nameof(PerformUpdateAsync)}() performing updates");

        using var _ = _busyRegions.Create(nameof(PerformUpdateAsync));
        try
        {
            await _service.DyPerformUpdatesAsync(snapshot.Runs, snapshot.Dockets, snapshot.Cleanings, snapshot.Inspections);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(PerformUpdateAsync)}() failed");
            HandleServiceException(ex, _ServiceErrorWithDataLossMessage);
        }
    }

    /// <summary>
    /// Sends the current contents of the item stores so the service can answer with changes. The
    /// changes are applied later, on the main thread, at the next tick that flushes
    /// _actionsToTakeOnMainThread.
    /// </summary>
    private async Task PerformPollAsync()
    {
        var truckId = SecureSettingsVm.Instance.GetTruckId();
        if (truckId == null || !CanWorkInBackground())
        {
            return;
        }

        Log.LogMemoryInfo();
        Log.Info($"{nameof(GlobalVm)}.{nameof(PerformPollAsync)}() polling");

        using var _ = _busyRegions.Create(nameof(PerformPollAsync));
        try
        {
            var data = await _service.ReadTruckUpdateDataAsync(
                truckId.Value,
                RunVmStore.AllVms.Select(a => a.Run),
                DocketVmStore.Vms.Select(a => a.Docket),
                CleaningVmStore.Vms.Select(a => a.Cleaning),
                InspectionVmStore.Vms.Select(a => a.Inspection));
            if (data.Any())
            {
                Log.Debug($"{nameof(GlobalVm)}.{nameof(PerformPollAsync)}() poll returned updates");
                _actionsToTakeOnMainThread.Enqueue(() =>
                {
                    RunVmStore.Instance.ApplyChanges(data.UpdatedRuns, data.DeletedRunIds);
                    DocketVmStore.Instance.ApplyChanges(data.UpdatedDockets, data.DeletedDocketIds);
                    CleaningVmStore.Instance.ApplyChanges(data.UpdatedCleanings, data.DeletedCleaningIds);
                    InspectionVmStore.Instance.ApplyChanges(data.UpdatedInspections, data.DeletedInspectionIds);
                    // Truck markers are replaced wholesale, while the other stores merge updates
                    // and deletions.
                    TruckMarkerVmStore.Instance.Init(data.TruckMarkers);
                });
            }
            else
            {
                Log.Debug($"{nameof(GlobalVm)}.{nameof(PerformPollAsync)}() poll returned no updates");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(PerformPollAsync)}() failed");
            HandleServiceException(ex, _ServiceErrorWithoutDataLossMessage);
        }
        finally
        {
            // The next poll is scheduled unless polling was turned off meanwhile: after a failure
            // HandleServiceException has set _pollDue to MaxValue, which holds until a reload.
            if (_pollDue != DateTimeOffset.MaxValue)
            {
                _pollDue = DateTimeOffset.Now + TimeSpan.FromSeconds(AppSettings.Instance.PollIntervalSec);
            }
        }
    }

    /// <summary>
    /// Does nothing when logged out, already online or forced offline. After a successful switch it
    /// registers the notification token for the saved truck.
    /// </summary>
    private async Task GoOnlineAsync()
    {
        if (!IsLoggedIn || IsOnline || IsForcedOffline())
        {
            return;
        }

        Log.Info($"{nameof(GlobalVm)}.{nameof(GoOnlineAsync)}() going online");

        using var _ = _busyRegions.Create(nameof(GoOnlineAsync));
        try
        {
            await _service.GoOnlineAsync();

            if (IsOnline)
            {
                await SetNotificationTokenAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(GoOnlineAsync)}() failed");
            HandleServiceException(ex, _ServiceErrorWithoutDataLossMessage);
        }
    }

    /// <summary>
    /// Called by the service whenever its online state flips. For example, a
    /// Bd2ApiReconnectCooldownSec of 30 means ProcessServiceCallsAsync first retries 30 seconds
    /// after going offline.
    /// </summary>
    private void HandleServiceIsOnlineChanged()
    {
        InvokePropertyChanged(nameof(IsOnline));
        InvokePropertyChanged(nameof(IsOffline));

        UpdateShellStyle();

        _reconnectDue = IsOffline ? DateTimeOffset.Now + TimeSpan.FromSeconds(AppSettings.Instance.Bd2ApiReconnectCooldownSec) : DateTimeOffset.MaxValue;
    }

    private void UpdateShellStyle()
    {
        ShellStyle = (Style)(IsOffline ? Application.Current!.Resources["offlineShellStyle"] : Application.Current!.Resources["onlineShellStyle"]);
    }

    /// <summary>
    /// Preliminary completions are only logged. Final ones are handed to the store on the main
    /// thread through the action queue.
    /// </summary>
    private void HandleServiceUpsertComplete<TVm, TItem>(TItem updated, TItem original, UpdateableVmStoreBase<TVm, TItem> store, UpdateOptions opts)
        where TVm : IUpdateableVm
        where TItem : class, IUpdateable
    {
        Log.Debug($"{nameof(GlobalVm)}.{nameof(HandleServiceUpsertComplete)}() {typeof(TItem)} Updated='{updated.GetDebugId()}', Original='{original.GetDebugId()}', Opts='{opts}'");

        if (!opts.HasFlag(UpdateOptions.PRELIMINARY))
        {
            _actionsToTakeOnMainThread.Enqueue(() => store.OnServiceUpsertComplete(updated, original));
        }
    }

    /// <summary>
    /// Apart from auth failures, polling stops until _pollDue is set again, by a truck data load or
    /// a reload. PerformPollAsync's finally block respects this.
    /// </summary>
    private void HandleServiceException(Exception ex, string message)
    {
        if (TryHandleAsAuthFailure(ex))
        {
            return;
        }

        _pollDue = DateTimeOffset.MaxValue;
        App.DisplayErrorAlert(ex, message);
    }

    private bool TryHandleAsAuthFailure(Exception ex)
    {
        if (IsAuthFailure(ex))
        {
            App.BeginInvokeOnMainThread(() => EndSessionAsync("User failed to authorize"));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks nested AggregateExceptions recursively. Only a JsonApiServiceException carrying HTTP
    /// 401 counts as an auth failure.
    /// </summary>
    private bool IsAuthFailure(Exception ex)
    {
        if (ex is AggregateException aex)
        {
            return aex.InnerExceptions.Any(a => IsAuthFailure(a));
        }

        return ex is JsonApiServiceException jex && jex.StatusCode == HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// Navigation is popped and the session cleared before the alert, so the user is no longer on a
    /// data page when asked to log back in.
    /// </summary>
    private async Task EndSessionAsync(string reason)
    {
        await PopToRootAsync();
        LogOut();
        await DisplayAlertAsync("Session Ended", "Your session has ended. Please log back in.", "Ok");
        await App.ShowLogInPageAsync(reason);
    }

    /// <summary>
    /// Runs the flush on the thread pool and blocks the caller with Wait until it finishes, so
    /// pending updates are pushed before the app sleeps. Nothing is flushed when offline. Stopping
    /// the timer afterwards makes IsForcedOffline true.
    /// </summary>
    public void OnSleep()
    {
        if (_suppressFlushOnNextSleep)
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(OnSleep)}() not flushing");
            _suppressFlushOnNextSleep = false;
        }
        else
        {
            Task.Run(async () =>
            {
                if (IsOnline)
                {
                    Log.Info($"{nameof(GlobalVm)}.{nameof(OnSleep)}() flushing");
                    await AddUpdateIfNeededAndFlush();
                    await Log.ProcessDiagnosticsAutoMailAsync(true);
                    Log.Info($"{nameof(GlobalVm)}.{nameof(OnSleep)}() flush complete");
                }
            }).Wait();
        }

        StopTimer();
    }

    /// <summary>
    /// The session is judged by heartbeat age, since the timer that refreshes it was stopped while
    /// asleep. The timer restarts even when the session is being ended.
    /// </summary>
    public void OnResume()
    {
        Log.Info($"{nameof(GlobalVm)}.{nameof(OnResume)}()");

        var busyRegions = _busyRegions.ToArray();
        if (busyRegions.Length != 0)
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(OnResume)}() found {busyRegions.Length} open BusyRegion(s): {string.Join(",", busyRegions)}");
        }

        if (!App.IsLogInPageShowing && IsSessionExpired())
        {
            App.BeginInvokeOnMainThread(() => EndSessionAsync("User session expired"));
        }

        StartTimer();
    }

    /// <summary>
    /// Leftover busy regions would keep IsBusy true and make the load methods return early forever,
    /// so they are cleared. Logs out when the session is expired or the tenant or username is
    /// blank; otherwise it initialises the service and applies the session. It returns whether a
    /// session remains.
    /// </summary>
    public bool TryBeginResumeSession()
    {
        Log.Info($"{nameof(GlobalVm)}.{nameof(TryBeginResumeSession)}()");

        var busyRegions = _busyRegions.ToArray();
        if (busyRegions.Length != 0)
        {
            Log.Error($"{nameof(GlobalVm)}.{nameof(TryBeginResumeSession)}() clearing {busyRegions.Length} open BusyRegion(s): {string.Join(",", busyRegions)}");
            Log.SetDiagnosticsAutoMailPending(false);
            _busyRegions.Clear();
        }

        var tenantCode = SecureSettingsVm.Instance.TenantCode;
        var usernameAndClusterAlias = SecureSettingsVm.Instance.UsernameAndClusterAlias;
        if (IsSessionExpired() || string.IsNullOrWhiteSpace(tenantCode) || string.IsNullOrWhiteSpace(usernameAndClusterAlias))
        {
            LogOut();
        }
        else
        {
            _service.Init(tenantCode, usernameAndClusterAlias);
            BeginApplySession();
        }

        return IsLoggedIn;
    }

    /// <summary>
    /// A fresh app domain has empty stores, so trucks are loaded and the shell opens at the
    /// "//currentwork" route. Otherwise the shell is shown over the existing state without a
    /// reload.
    /// </summary>
    public async Task CompleteResumeSessionAsync(bool appDomainStarted)
    {
        Log.Info($"{nameof(GlobalVm)}.{nameof(CompleteResumeSessionAsync)}()");

        await CompleteApplySessionAsync();
        if (!appDomainStarted)
        {
            await LoadTrucksAsync();
            await App.ShowAppShellAsync("//currentwork");
        }
        else
        {
            await App.ShowAppShellAsync();
        }
    }

    /// <summary>
    /// Marks the next sleep as not needing a flush while funcThatCausesSleep runs. The finally
    /// block resets the flag even if no sleep happened. A flag already set is logged and then
    /// overwritten.
    /// </summary>
    public async Task<TResult> WithoutFlushOnSleepAsync<TResult>(Func<Task<TResult>> funcThatCausesSleep, bool onMainThread = false)
    {
        if (_suppressFlushOnNextSleep)
        {
            Log.Warn("_suppressFlushOnNextSleep already set");
        }

        _suppressFlushOnNextSleep = true;
        try
        {
            return onMainThread ? await App.InvokeOnMainThreadAsync(funcThatCausesSleep) : await funcThatCausesSleep();
        }
        finally
        {
            _suppressFlushOnNextSleep = false;
        }
    }

    /// <summary>
    /// A missing LastHeartbeat yields a null age, which counts as expired, as does no session. For
    /// example, with Bd2ApiLogOutHeartbeatAgeMins at 30, a heartbeat 45 minutes old means expired.
    /// </summary>
    private bool IsSessionExpired()
    {
        var age = DateTimeOffset.Now - SecureSettingsVm.Instance.LastHeartbeat;
        var logOutAge = TimeSpan.FromMinutes(AppSettings.Instance.Bd2ApiLogOutHeartbeatAgeMins);

        Log.Info($"{nameof(GlobalVm)}.{nameof(IsSessionExpired)}() IsLoggedIn={IsLoggedIn} LastHeartbeat={SecureSettingsVm.Instance.LastHeartbeat} (age=" + age + ", logOutAge=" + logOutAge + ")");

        return !IsLoggedIn || age is null || (age > logOutAge);
    }

    /// <summary>
    /// Stops any existing timer first, so at most one is alive. AutoReset with a 1000 ms interval
    /// gives a tick every second, raised on a thread-pool thread.
    /// </summary>
    private void StartTimer()
    {
        StopTimer();
        _timer = new();
        _timer.Interval = 1000;
        _timer.AutoReset = true;
        _timer.Enabled = true;
        _timer.Elapsed += OnTimer;
    }

    private void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Work started here is not awaited. Diagnostics mailing and service processing run as separate
    /// tasks, and a fault in processing is only logged. A page implementing ITimerListener is
    /// notified on the timer thread, and MainPage takes precedence over the shell's current page.
    /// </summary>
    private void OnTimer(object? sender, ElapsedEventArgs e)
    {
        var heartbeatAge = DateTimeOffset.Now - SecureSettingsVm.Instance.LastHeartbeat;
        if (heartbeatAge is null || heartbeatAge > _HeartbeatInterval)
        {
            SecureSettingsVm.Instance.LastHeartbeat = DateTimeOffset.Now;
        }

        Task.Run(async () =>
        {
            if (CanWorkInBackground())
            {
                await Log.ProcessDiagnosticsAutoMailAsync(false);
            }
        });

        Task.Run(() => ProcessServiceCallsAsync()).ContinueWith(a =>
            {
                if (a.IsFaulted)
                {
                    Log.Error(a.Exception!, nameof(GlobalVm) + "." + nameof(ProcessServiceCallsAsync) + "() Task Faulted");
                }
            });

        if (Application.Current?.MainPage is ITimerListener ml)
        {
            ml.OnTimer();
        }
        else if (AppShell.CurrentPage is ITimerListener cl)
        {
            cl.OnTimer();
        }
    }

    /// <summary>
    /// Skips the tick while another run or any busy region is active. When a poll is due and none
    /// is queued, updates are flushed first so the poll sees local changes; otherwise only an
    /// update is queued. Reconnecting flushes the queue first, so queued calls finish before the
    /// online switch.
    /// </summary>
    private async Task ProcessServiceCallsAsync()
    {
        if (_isProcessingServiceCalls || IsLoading || IsBusy || !CanWorkInBackground())
        {
            return;
        }
        _isProcessingServiceCalls = true;

        try
        {
            await App.InvokeOnMainThreadAsync(() => _actionsToTakeOnMainThread.Flush());

            if (_pollDue < DateTimeOffset.Now && !_serviceCalls.HasPendingPoll())
            {
                await AddUpdateIfNeededAndFlush();
                _serviceCalls.AddPollIfIdle();
            }
            else
            {
                _serviceCalls.AddUpdateIfNeeded(DateTimeOffset.Now);
            }

            _serviceCalls.ProcessNext();

            if (_reconnectDue < DateTimeOffset.Now)
            {
                await _serviceCalls.FlushAsync();
                await GoOnlineAsync();
            }
        }
        finally
        {
            _isProcessingServiceCalls = false;
        }
    }

    /// <summary>
    /// The timer is null between OnSleep and OnResume, so the service is never reached while
    /// asleep. The current page can also forbid access through IBehaviorModifier.
    /// </summary>
    private bool IsForcedOffline()
    {
        if (_timer is null)
        {
            return true;
        }

        if ((Application.Current?.MainPage as IBehaviorModifier ?? AppShell.CurrentPage as IBehaviorModifier) is { GlobalVmCanAccessBd2Api: false })
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Stricter than IsForcedOffline: it also needs a session and the current page's permission to
    /// work in the background.
    /// </summary>
    private bool CanWorkInBackground()
    {
        if (IsForcedOffline())
        {
            return false;
        }

        if (!IsLoggedIn)
        {
            return false;
        }

        if ((Application.Current?.MainPage as IBehaviorModifier ?? AppShell.CurrentPage as IBehaviorModifier) is { GlobalVmCanWorkInBackground: false })
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any existing session is cleared first, and an exception from the service counts as FAILED.
    /// On OK, Session is read with the null-forgiving operator. A non-auth failure to go online
    /// still returns OK, but shows an alert, leaves polling off and skips the truck load.
    /// </summary>
    public async Task<LogInResultCodes> LogInAsync(Login login)
    {
        LogOut();

        var result = LogInResultCodes.FAILED;

        Log.Info($"{nameof(GlobalVm)}.{nameof(LogInAsync)}() logging in");

        try
        {
            result = await _service.LogInAsync(login);
        }
        catch
        {
        }

        if (result != LogInResultCodes.OK)
        {
            Log.Warn($"{nameof(GlobalVm)}.{nameof(LogInAsync)}() failed to log in");
            return result;
        }

        Log.Info($"{nameof(GlobalVm)}.{nameof(LogInAsync)}() logged in");

        SecureSettingsVm.Instance.UsernameAndClusterAlias = Session!.UsernameAndClusterAlias;
        BeginApplySession();
        await CompleteApplySessionAsync();

        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(LogInAsync)}() going online");
            await _service.GoOnlineAsync();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(LogInAsync)}() failed to go online");

            if (IsAuthFailure(ex))
            {
                LogOut();
                return LogInResultCodes.FAILED;
            }

            _pollDue = DateTimeOffset.MaxValue;
            App.DisplayErrorAlert(ex, _ServiceErrorWithoutDataLossMessage);
            return LogInResultCodes.OK;
        }

        await LoadTrucksAsync();

        return LogInResultCodes.OK;
    }

    /// <summary>
    /// Throws if no session exists. The session's override settings are applied to AppSettings
    /// before the display properties are filled from it.
    /// </summary>
    private void BeginApplySession()
    {
        if (Session is null)
        {
            throw new InvalidOperationException("Not logged in");
        }

        AppSettings.Init(Session.OverrideSettings);

        ApiDetails = $"API {Session.ApiVersion} {Session.ClusterName} • {Session.ClusterDetails}";
        Username = Session.Username;
        TenantName = Session.TenantName;
        ClusterName = Session.ClusterName;
    }

    /// <summary>
    /// Each step has its own try, so a failed log upload does not block notification setup. The
    /// permission request is only posted to the main thread, not awaited, before the channel is
    /// created and connected.
    /// </summary>
    private async Task CompleteApplySessionAsync()
    {
        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() sending last critical error details (if any)");              
            await Log.SendLastCriticalErrorAsync();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() failed to send last critical error details");
        }

        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() sending last checkpoint details (if any)");
            await Log.SendLastCheckpointAsync();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, $"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() failed to send last checkpoint details");
        }

        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() initializing notifications");

            App.BeginInvokeOnMainThread(Permissions.RequestAsync<Permissions.PostNotifications>);

            _notificationManager.CreateChannel(AppSettings.Instance.NotificationId, AppSettings.Instance.ChannelId, AppSettings.Instance.ChannelName);
            await _notificationManager.Connect();
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(GlobalVm)}.{nameof(CompleteApplySessionAsync)}() failed to initialize notifications");
            App.DisplayErrorAlert(ex, "Failed to register for notifications. You will not receive any notifications.");
        }
    }

    /// <summary>
    /// Every reset step logs out whenever its result is not OK, including when the call threw. Each
    /// step therefore ends with no session and empty stores on failure.
    /// </summary>
    public async Task<BeginResetPasswordResultCodes> BeginResetPasswordAsync(ResetPasswordBegin value)
    {
        var result = BeginResetPasswordResultCodes.FAILED;

        Log.Info($"{nameof(GlobalVm)}.{nameof(BeginResetPasswordAsync)}() beginning password reset");

        try
        {
            result = await _service.BeginResetPasswordAsync(value);
        }
        catch
        {
        }

        if (result == BeginResetPasswordResultCodes.OK)
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(BeginResetPasswordAsync)}() began password reset");
        }
        else
        {
            Log.Warn($"{nameof(GlobalVm)}.{nameof(BeginResetPasswordAsync)}() failed to begin password reset");
            LogOut();
        }

        return result;
    }

    public async Task<ContinueResetPasswordResult> ContinueResetPasswordAsync(ResetPasswordContinue value)
    {
        var result = new ContinueResetPasswordResult(ContinueResetPasswordResult.Codes.FAILED);

        Log.Info($"{nameof(GlobalVm)}.{nameof(ContinueResetPasswordAsync)}() continuing password reset");

        try
        {
            result = await _service.ContinueResetPasswordAsync(value);
        }
        catch
        {
        }

        if (result.Code == ContinueResetPasswordResult.Codes.OK)
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(ContinueResetPasswordAsync)}() authorize password reset");
        }
        else
        {
            Log.Warn($"{nameof(GlobalVm)}.{nameof(ContinueResetPasswordAsync)}() failed to authorize password reset");
            LogOut();
        }

        return result;
    }

    public async Task<CommitResetPasswordResult> CommitResetPasswordAsync(ResetPasswordCommit value)
    {
        var result = new CommitResetPasswordResult(CommitResetPasswordResult.Codes.FAILED);

        Log.Info($"{nameof(GlobalVm)}.{nameof(CommitResetPasswordAsync)}() committing password reset");

        try
        {
            result = await _service.CommitResetPasswordAsync(value);
        }
        catch
        {
        }

        if (result.Code == CommitResetPasswordResult.Codes.OK)
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(CommitResetPasswordAsync)}() committed password reset");
        }
        else
        {
            Log.Warn($"{nameof(GlobalVm)}.{nameof(CommitResetPasswordAsync)}() failed to commit password reset");
            LogOut();
        }

        return result;
    }

    /// <summary>
    /// Unlike LogOutAndShowLogInPageAsync, this does not flush pending updates before clearing.
    /// </summary>
    public void PurgeAndLogOut()
    {
        Log.Info($"{nameof(GlobalVm)}.PurgeAndLogOutAsync() purging service and logging out");
        _service.Purge();
        LogOut();
    }

    /// <summary>
    /// The flush has to happen before LogOut. Once the session is null, CanWorkInBackground is
    /// false and PerformUpdateAsync would return without sending anything.
    /// </summary>
    public async Task LogOutAndShowLogInPageAsync(string reason)
    {
        await AddUpdateIfNeededAndFlush();
        LogOut();
        await App.ShowLogInPageAsync(reason);
    }

    /// <summary>
    /// Only clears state; it does not navigate. ClearTrucksData also empties every per-truck store
    /// and turns polling off.
    /// </summary>
    public void LogOut()
    {
        Session = null;
        ApiDetails = "logged out";
        AppSettings.Init(null);
        ClearTrucksData();
    }

    /// <summary>
    /// The tag bytes are sent as uppercase hex without dashes, for example {0x0A, 0xFF} becomes
    /// "0AFF". Returns null after an alert if the call throws.
    /// </summary>
    public async Task<ResultCodes?> SetTagIdAsync(string password, byte[]? tagId)
    {
        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(SetTagIdAsync)}() setting tagId");

            return await _service.SetTagIdAsync(new()
            {
                Password = password,
                NewValue = tagId == null ? null : BitConverter.ToString(tagId).Replace("-", String.Empty)
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(GlobalVm)}.{nameof(SetTagIdAsync)}() failed");
            App.DisplayErrorAlert(ex, "Failed to set up tag. Please try again.");
        }

        return null;
    }

    /// <summary>
    /// If the call throws, the default BAD_REQUEST result is returned after the alert.
    /// </summary>
    public async Task<ValidateUserCredentialResult> ValidateUserCredential(string password)
    {
        var result = new ValidateUserCredentialResult(ValidateUserCredentialResult.Codes.BAD_REQUEST);

        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(ValidateUserCredential)}() beginning password change");

            result = await _service.ValidateUserCredential(new()
            {
                Password = password,
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(GlobalVm)}.{nameof(ValidateUserCredential)}() failed");

            App.DisplayErrorAlert(ex, "Failed to validate password. Please try again.");
        }

        return result;
    }

    /// <summary>
    /// Same pattern as ValidateUserCredential: a thrown call leaves the BAD_REQUEST result and
    /// shows an alert.
    /// </summary>
    public async Task<SetPasswordResult> SetPasswordAsync(string password, string newPassword)
    {
        var result = new SetPasswordResult(SetPasswordResult.Codes.BAD_REQUEST);

        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(SetPasswordAsync)}() setting password");

            result = await _service.SetPasswordAsync(new()
            {
                Password = password,
                NewValue = newPassword
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(GlobalVm)}.{nameof(SetPasswordAsync)}() failed");

            App.DisplayErrorAlert(ex, "Failed to change password. Please try again.");
        }

        return result;
    }

    /// <summary>
    /// Failures are only logged. Callers continue loading or going online regardless.
    /// </summary>
    private async Task SetNotificationTokenAsync()
    {
        try
        {
            Log.Info($"{nameof(GlobalVm)}.{nameof(SetNotificationTokenAsync)}() setting notification token");

            await _service.SetNotificationTokenAsync(_notificationManager.NotificationToken, SecureSettingsVm.Instance.GetTruckId());
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{nameof(GlobalVm)}.{nameof(SetNotificationTokenAsync)}() failed");
        }
    }

    public Task SendDiagnosticsEmailAsync(string subject, string body)
    {
        return _service.SendDiagnosticsEmailAsync(new() { Subject = subject, Body = body });
    }

    /// <summary>
    /// Also clears the per-truck data, because that data belongs to the truck being dropped.
    /// </summary>
    private void ClearTrucksData()
    {
        Truck = null;
        TruckStore.Instance.Init(Array.Empty<Truck>());
        ClearTruckData();
    }

    /// <summary>
    /// Polling is switched off, since there is no truck data left to poll for until
    /// LoadTruckDataAsync schedules it again.
    /// </summary>
    private void ClearTruckData()
    {
        LobStore.Instance.Init(Array.Empty<LineOfBusiness>());
        RunStatusStore.Instance.Init(Array.Empty<RunStatus>());
        RunSubStatusStore.Instance.Init(Array.Empty<RunStatus>());
        LocationStore.Instance.Init(Array.Empty<Location>());
        TrailerLobStore.Instance.Init(Array.Empty<TrailerLob>());
        DocketVmStore.Instance.Init(Array.Empty<Docket>());
        RunVmStore.Instance.Init(Array.Empty<Run>());
        CleaningVmStore.Instance.Init(Array.Empty<Cleaning>());
        InspectionVmStore.Instance.Init(Array.Empty<Inspection>());
        TruckMarkerVmStore.Instance.Init(Array.Empty<TruckMarker>());

        Log.OptionalDiagnosticsAutoMailEnabled = false;
        _pollDue = DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// Opens the notifications page on the main thread, but only for a logged-in user and a
    /// notification that NotificationVm accepts.
    /// </summary>
    public void OnNotificationReceived(Models.Notifications.Notification notification)
    {
        if (IsLoggedIn && NotificationVm.IsValid(notification))
        {
            App.BeginInvokeOnMainThread(() => PushAsync(new NotificationsPage()));
        }
    }

    /// <summary>
    /// Re-runs the expiry check used on resume and ends the session the same way.
    /// </summary>
    public void OnAppRestrictionsChanged()
    {
        if (!App.IsLogInPageShowing && IsSessionExpired())
        {
            App.BeginInvokeOnMainThread(() => EndSessionAsync("App restrictions changed"));
        }
    }

    /// <summary>
    /// Implemented by pages that want a call on every timer tick. The call arrives on the timer's
    /// thread, not the main thread.
    /// </summary>
    public interface ITimerListener
    {
        void OnTimer();
    }

    /// <summary>
    /// Lets the current page block background work or any service access by GlobalVm, checked
    /// through CanWorkInBackground and IsForcedOffline.
    /// </summary>
    public interface IBehaviorModifier
    {
        bool GlobalVmCanWorkInBackground { get; }
        bool GlobalVmCanAccessBd2Api { get; }
    }

    #endregion Methods
}
