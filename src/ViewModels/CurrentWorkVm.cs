/*
 * Builds the current-work screen's list and the cleaning and inspection banners from shared
 * singleton stores. OnAppearing rebuilds everything, subscribes to change events on four
 * singletons and creates the commands. OnDisappearing must undo each step, because the static
 * singletons' events would otherwise keep this view model alive and updating. Store changes and
 * the timer re-run UpdateItems and UpdateBanners. UpdateItems flattens runs into date headers,
 * plain runs and recurrence groups, and tells inner view models when they enter or leave the list.
 */
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;

namespace MireVel.ViewModels
{

public class CurrentWorkVm : VmBase
{
    /// <summary>
    /// Holds a mix of DateTime headers, RunVm and RunRecurrenceVm objects. It starts empty so the
    /// OfType loops in UpdateItems and OnDisappearing work before the first build.
    /// </summary>
    private IEnumerable<object> _items = Array.Empty<object>();

    private ICommand? _reloadCommand;
    private ICommand? _cleaningDueButtonCommand;
    private ICommand? _inspectionDueButtonCommand;

    /// <summary>
    /// Throttle point for OnTimer, reset on every UpdateBanners call, whatever triggered it.
    /// </summary>
    private DateTimeOffset _lastBannerUpdateOn = DateTimeOffset.Now;
    private string? _lastCleanButtonText;
    private string? _cleaningDueButtonText;
    private bool _isInspectionDueButtonVisible;



    public ICommand? ReloadCommand { get => _reloadCommand; private set => SetProperty(ref _reloadCommand, value); }
    public ICommand? CleaningDueButtonCommand { get => _cleaningDueButtonCommand; private set => SetProperty(ref _cleaningDueButtonCommand, value); }
    public ICommand? InspectionDueButtonCommand { get => _inspectionDueButtonCommand; private set => SetProperty(ref _inspectionDueButtonCommand, value); }

    public IEnumerable<object> Items { get => _items; private set => SetProperty(ref _items, value); }

    /// <summary>
    /// The visibility flag is computed from this text, so its change is raised here too. Null or
    /// whitespace text hides the button.
    /// </summary>
    public string? LastCleanButtonText { get => _lastCleanButtonText; private set => SetProperty(ref _lastCleanButtonText, value, () => InvokePropertyChanged(nameof(IsLastCleanButtonVisible))); }
    public bool IsLastCleanButtonVisible => !string.IsNullOrWhiteSpace(LastCleanButtonText);
    public string? CleaningDueButtonText { get => _cleaningDueButtonText; private set => SetProperty(ref _cleaningDueButtonText, value, () => InvokePropertyChanged(nameof(IsCleaningDueButtonVisible))); }
    public bool IsCleaningDueButtonVisible => !string.IsNullOrWhiteSpace(CleaningDueButtonText);
    public bool IsInspectionDueButtonVisible { get => _isInspectionDueButtonVisible; private set => SetProperty(ref _isInspectionDueButtonVisible, value); }

    public StackItemTemplateSelector TemplateSelector { get; } = new StackItemTemplateSelector();



    public CurrentWorkVm(CurrentWorkPage page)
    {
        TemplateSelector.Page = page;
    }



    /// <summary>
    /// Items and banners are filled before subscribing, so the page shows current data even if no
    /// store changes follow.
    /// </summary>
    public void OnAppearing()
    {
        UpdateItems();
        UpdateBanners();
        TemplateSelector.OnAppearing();

        RunVmStore.Instance.PropertyChanged += OnRunVmStorePropertyChanged;
        GlobalVm.Instance.PropertyChanged += OnGlobalVmPropertyChanged;
        CleaningVmStore.Instance.PropertyChanged += OnCleaningVmStorePropertyChanged;
        InspectionVmStore.Instance.PropertyChanged += OnInspectionVmStorePropertyChanged;

        // The reload button is disabled while GlobalVm is busy. OnGlobalVmPropertyChanged
        // re-queries that state when IsBusy changes.
        ReloadCommand = new DebouncedCommand(() => GlobalVm.Instance.ReloadTruckDataAsync(), () => !GlobalVm.Instance.IsBusy);
        CleaningDueButtonCommand = new DebouncedCommand(() => PushAsync(CleaningsPage.Show()));
        InspectionDueButtonCommand = new DebouncedCommand(() => PushAsync(InspectionsPage.Show()));
    }

    /// <summary>
    /// Each subscription and command from OnAppearing is removed here. Items is kept, but its inner
    /// view models are told they left.
    /// </summary>
    public void OnDisappearing()
    {
        TemplateSelector.OnDisappearing();

        RunVmStore.Instance.PropertyChanged -= OnRunVmStorePropertyChanged;
        GlobalVm.Instance.PropertyChanged -= OnGlobalVmPropertyChanged;
        CleaningVmStore.Instance.PropertyChanged -= OnCleaningVmStorePropertyChanged;
        InspectionVmStore.Instance.PropertyChanged -= OnInspectionVmStorePropertyChanged;

        ReloadCommand = null;
        CleaningDueButtonCommand = null;
        InspectionDueButtonCommand = null;

        Items.OfType<IInnerVm>().ForEach(a => a.OnCurrentWorkDisappearing());
    }

    public void OnTimer()
    {
        // With an interval of 30 seconds, a tick 31 seconds after the last update refreshes the
        // banners, while a tick at 29 seconds does nothing.
        if ((DateTimeOffset.Now - _lastBannerUpdateOn).TotalSeconds > AppSettings.Instance.BannerUpdateIntervalSec)
            UpdateBanners();
    }

    public void UpdateBanners()
    {
        _lastBannerUpdateOn = DateTimeOffset.Now;

        var truck = GlobalVm.Instance.Truck;
        // Banners apply only when the truck has at least one trailer. A null truck falls to the
        // else branch and clears all three.
        if (truck?.Trailer1Id != null || truck?.Trailer2Id != null)
        {
            var lastClean = CleaningsVm.GetLastCleaning(out var lastCleaningType);
            // Null parts are dropped before joining. A type name plus a time gives "Name at 3 Mar
            // 2:05 PM", a lone part stays as is, and two nulls give an empty string.
            string? lastCleanParens = string.Join(" at ", new[]
            {
                lastCleaningType?.Name,
                lastClean?.ToString("d MMM h:mm tt")
            }.Where(a => a != null));



            var isCleaningDue = CleaningsVm.CalcIsCleaningDue(out var dueCleaningType);
            if (isCleaningDue)
            {
                var cleaningName = dueCleaningType?.Name ?? "Cleaning";
                // When the last-clean text is empty, the due button shows only "... Due".
                CleaningDueButtonText = !string.IsNullOrWhiteSpace(lastCleanParens)
                    ? $"{cleaningName} Due (Last Clean: {lastCleanParens})"
                    : $"{cleaningName} Due";
                LastCleanButtonText = null;
            }
            else
            {
                CleaningDueButtonText = null;
                // Not due: the last-clean button appears only if some LobStore item can be cleaned
                // and there is last-clean text.
                LastCleanButtonText = LobStore.Items.Any(a => a.CanClean) && !string.IsNullOrWhiteSpace(lastCleanParens)
                     ? "Last Clean: " + lastCleanParens
                     : null;
            }


            IsInspectionDueButtonVisible = InspectionsVm.CalcIsInspectionDue();
        }
        else
        {
            CleaningDueButtonText = null;
            LastCleanButtonText = null;
            IsInspectionDueButtonVisible = false;
        }
    }


    private void OnRunVmStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PERF: Not great to re-create item view models if they are still in the UI. But doing this hack to inject a "DateTime" item before each group
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(RunVmStore.VmCollection)))
        {
            UpdateItems();
            UpdateBanners();
        }
    }

    private void OnGlobalVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Marshals onto the main thread so the reload button's enabled state is re-queried there.
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(GlobalVm.IsBusy)))
            App.BeginInvokeOnMainThread(() => (ReloadCommand as DebouncedCommand)?.ChangeCanExecute());
    }

    private void OnCleaningVmStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(CleaningVmStore.VmCollection)))
            UpdateBanners();
    }

    private void OnInspectionVmStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(InspectionVmStore.VmCollection)))
            UpdateBanners();
    }


    private void UpdateItems()
    {
        // The outgoing inner view models are notified before being replaced. New ones get
        // OnCurrentWorkAppearing only after Items is set.
        Items.OfType<IInnerVm>().ForEach(a => a.OnCurrentWorkDisappearing());


        var items = new List<object>();
        // Groups by local pickup date. GroupBy keeps first-seen order, so the order of dates and
        // runs follows VisibleVms.
        RunVmStore.VisibleVms
            .GroupBy(a => a.Run.Pickup.ToLocalTime().Date)
            .ForEach(a => AddItemsForDate(a.Key, a, items));
        PatchItems(items);


        Items = items.ToArray();
        Items.OfType<IInnerVm>().ForEach(a => a.OnCurrentWorkAppearing());
    }

    private static void PatchItems(List<object> items)
    {
        // PERF: Converting these to local dictionaries to get O(1) lookups
        var recurrenceLookup = new Dictionary<Guid, RunRecurrenceVm>();
        // Later entries overwrite earlier ones, so each root run id ends up mapped to its last
        // recurrence group in list order.
        foreach (var recurrenceVm in items.OfType<RunRecurrenceVm>())
            recurrenceLookup[recurrenceVm.RootRunVm.Run.Id] = recurrenceVm;


        // If one root's recurrences span two dates, two groups share its id, and only the later
        // one is flagged as last.
        foreach (var recurrenceVm in items.OfType<RunRecurrenceVm>())
            recurrenceVm.IsLastRecurrenceOfRootRun = recurrenceLookup.TryGetValue(recurrenceVm.RootRunVm.Run.Id, out var lastInstance) && lastInstance == recurrenceVm;
    }

    /// <summary>
    /// Adds the date header, then each run either alone or inside a recurrence group. A group's
    /// Items is assigned only when the group closes.
    /// </summary>
    private void AddItemsForDate(DateTime date, IEnumerable<RunVm> runVms, List<object> items)
    {
        items.Add(date);


        RunRecurrenceVm? openRecurrenceVm = null;
        List<RunVm>? openRecurrenceVmItems = null;
        runVms.ForEach(runVm =>
        {
            // Example: R (RecursUntil set), then A (RecurrenceOf R), then plain P gives [date,
            // group(R, A), P].
            if (openRecurrenceVm != null) // Inside a recurrence group
            {
                // A run that starts its own series, or that recurs from a different root, closes
                // the open group and opens a new one. A recurrence reaching the next branch shares
                // the open root.
                if (runVm.Run.RecursUntil != null || (runVm.Run.RecurrenceOf != null && runVm.Run.RecurrenceOf != openRecurrenceVm.RootRunVm.Run.Id))
                {
                    // Update local instance first
                    openRecurrenceVm.Items = openRecurrenceVmItems!.ToArray();

                    // Now we're out of recurrence-eligible runVms because we reached the next end of recurrence
                    openRecurrenceVm = CreateRunRecurrenceVm(runVm);
                    openRecurrenceVmItems = [runVm];
                    items.Add(openRecurrenceVm);
                }
                else if (runVm.Run.RecurrenceOf != null)
                    openRecurrenceVmItems!.Add(runVm);
                else
                {
                    // Update local instance first
                    openRecurrenceVm.Items = openRecurrenceVmItems!.ToArray();

                    // Now we're out of recurrence-eligible runVms because we reached a run that's not a recurrence of the previous one
                    openRecurrenceVm = null;
                    // A plain run closes the group and is added directly.
                    openRecurrenceVmItems = null;
                    items.Add(runVm);
                }
            }
            else // Not inside a recurrence-group
            {
                // A recurrence whose series start was not seen in this date still opens a group,
                // so runs split across dates form one group per date.
                if (runVm.Run.RecursUntil != null || runVm.Run.RecurrenceOf != null)
                {
                    openRecurrenceVm = CreateRunRecurrenceVm(runVm);
                    openRecurrenceVmItems = [runVm];
                    // Not setting RunRecurrenceVm.Items just yet, that comes later
                    items.Add(openRecurrenceVm);
                }
                else
                    items.Add(runVm);
            }
        });


        // Set the last items in case we suddenly reached the end while still inside a recurrence-group
        if (openRecurrenceVm != null)
            openRecurrenceVm.Items = openRecurrenceVmItems!.ToArray();
    }

    /// <summary>
    /// The root is looked up in AllVms, not only the visible runs. SingleOrDefault throws if two
    /// runs share that id.
    /// </summary>
    private RunRecurrenceVm CreateRunRecurrenceVm(RunVm firstRunVm)
    {
        // The root instance isn't always the first run in the group. Turns out the first instance is sometimes missing from the group
        //  e.g. if you have an occurrence range filter of 2 and there's 3 instances of a recurring run, only 2 are returned.
        //  In this case, assume the root instance is the first we encounter, not the first in the run request
        RunVm rootRunVm = firstRunVm.Run.RecurrenceOf != null
            ? RunVmStore.AllVms.SingleOrDefault(__ => __.Run.Id == firstRunVm.Run.RecurrenceOf)!
            : firstRunVm;
        // If the root is absent, the first run seen stands in as the group's root, which also keys
        // PatchItems.
        rootRunVm ??= firstRunVm; // In case Bd2Api didn't include the root run



        return new RunRecurrenceVm(rootRunVm, TemplateSelector);
    }



    /// <summary>
    /// List items implementing this receive lifecycle calls whenever the list is rebuilt or the
    /// page disappears.
    /// </summary>
    public interface IInnerVm
    {
        void OnCurrentWorkAppearing();
        void OnCurrentWorkDisappearing();
    }
}};
