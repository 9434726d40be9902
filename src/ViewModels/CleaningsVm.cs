/*
 * Backs a page that lists cleanings grouped by the local year they were performed, and rebuilds
 * that list whenever the cleaning store's collection changes. OnAppearing creates the commands and
 * subscribes to the global and cleaning-store events, and OnDisappearing undoes both, so the two
 * calls must come in pairs. The static helpers decide whether a trailer cleaning is due. They walk
 * runs by pickup time and record at most two trailers. For each, they take a cleaning type from
 * the run's product matrix or from the line's only type, plus a due flag based on the trailer's
 * last cleaning and its previous cartage run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;

using System.Windows.Input;
using static MireVel.ViewModels.RunVm;

namespace MireVel.ViewModels
{
    public class CleaningsVm : VmBase
    {
        /// <summary>
        /// The page is handed to the selector in the constructor, and the selector follows the same
        /// appearing and disappearing calls as this view model.
        /// </summary>
        public StackItemTemplateSelector TemplateSelector { get; } = new();

        private ICommand? _reloadCommand;
        public ICommand? ReloadCommand
        {
            get => _reloadCommand;
            private set => SetProperty(ref _reloadCommand, value);
        }

        private ICommand? _addCommand;
        public ICommand? AddCommand
        {
            get => _addCommand;
            private set => SetProperty(ref _addCommand, value);
        }

        /// <summary>
        /// Starts as an empty array rather than null, so the OfType calls in UpdateItems and
        /// OnDisappearing can run before the first rebuild.
        /// </summary>
        private IEnumerable<object> _items = Array.Empty<object>();
        public IEnumerable<object>? Items
        {
            get => _items;
            private set => SetProperty(ref _items, value);
        }

        public bool IsAddButtonVisible => !GlobalVm.Instance.IsLoading;

        public CleaningsVm(CleaningsPage page)
        {
            TemplateSelector.Page = page;
        }

        public void OnAppearing()
        {
            // Items are built before the event subscriptions, so a store change can only trigger
            // rebuilds after the initial list exists.
            UpdateItems();
            TemplateSelector.OnAppearing();

            GlobalVm.Instance.PropertyChanged += OnGlobalVmPropertyChanged;
            CleaningVmStore.Instance.PropertyChanged += OnCleaningVmStorePropertyChanged;

            // The commands are recreated on every appearance because OnDisappearing sets them to
            // null.
            ReloadCommand = new DebouncedCommand(
                execute: () => GlobalVm.Instance.ReloadTruckDataAsync(),
                canExecute: () => !GlobalVm.Instance.IsBusy);

            AddCommand = new DebouncedCommand(
                execute: DoAddAsync);
        }

        public void OnDisappearing()
        {
            TemplateSelector.OnDisappearing();

            GlobalVm.Instance.PropertyChanged -= OnGlobalVmPropertyChanged;
            CleaningVmStore.Instance.PropertyChanged -= OnCleaningVmStorePropertyChanged;

            ReloadCommand = null;
            AddCommand = null;

            // Each listed cleaning view model gets a matching disappearing call for the appearing
            // call it received in UpdateItems.
            Items.OfType<CleaningVm>().ForEach(a => a.OnCleaningsDisappearing());
        }

        private void OnGlobalVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.DyIsEmptyOrEquals(nameof(GlobalVm.IsLoading)))
            {
                InvokePropertyChanged(nameof(IsAddButtonVisible));
            }

            if (e.PropertyName.DyIsEmptyOrEquals(nameof(GlobalVm.IsBusy)))
            {
                // The reload button's enabled state is re-queried on the main thread, since it
                // depends on IsBusy through canExecute.
                App.BeginInvokeOnMainThread(() =>
                {
                    ((DebouncedCommand?)ReloadCommand)?.ChangeCanExecute();
                });
            }
        }

        private void OnCleaningVmStorePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.DyIsEmptyOrEquals(nameof(CleaningVmStore.VmCollection)))
            {
                UpdateItems();
            }
        }

        private void UpdateItems()
        {
            // Old view models are told they are disappearing before the list is replaced, and the
            // new ones appearing after, so each gets balanced calls.
            Items.OfType<CleaningVm>().ForEach(a => a.OnCleaningsDisappearing());

            var items = new List<object>();

            // GroupBy keeps the order of first appearance. For example, two cleanings in one year
            // and one in the next give five items: a 1 January header, two view models, the next
            // year's header, and one view model.
            CleaningVmStore.Vms.GroupBy(a => a.Cleaning.Performed.ToLocalTime().Year).ForEach(a =>
            {
                items.Add(new DateTime(a.Key, 1, 1));
                items.AddRange(a);
            });

            Items = items.ToArray();

            Items.OfType<CleaningVm>().ForEach(a => a.OnCleaningsAppearing());
        }

        private async Task DoAddAsync()
        {
            if (GlobalVm.Instance.Truck == null)
            {
                // With no truck selected, adding is refused and only logged.
                Log.Error($"{nameof(CleaningsVm)}.{nameof(DoAddAsync)}() called with no truck selected");
                Log.SetDiagnosticsAutoMailPending(false);
                return;
            }

            // The single cleanable line of business is preselected; with zero or several, the new
            // cleaning starts with none.
            var lobs = LobStore.Items.Where(a => a.CanClean).ToArray();
            var cleaning = CleaningVm.CreateCleaning(lobs.Count() == 1 ? lobs.Single() : null);
            var vm = new CleaningVm(cleaning);

            await PushAsync(CleaningDetailsPage.Show(vm));
        }

        /// <summary>
        /// Finds the latest other CARTAGE run for the trailer whose pickup is no later than this
        /// run's pickup; it returns null if none exists.
        /// </summary>
        public static Run? GetCleaningMatrixRelevantPrevRun(Run run, Guid trailerId)
        {
            return RunVm.GetRunVmsForTrailer(RunVmStore.AllVms, trailerId)
                .Select(a => a.Run)
                .Where(a => a.Id != run.Id && a.Pickup <= run.Pickup && a.JobTypeCode == "CARTAGE")
                .OrderByDescending(a => a.Pickup)
                .FirstOrDefault();
        }

        public static bool CalcIsCleaningDue(out CleaningType? dueType)
        {
            // Only visible runs picking up before now plus the configured lookahead hours are
            // considered.
            var maxPickup = DateTimeOffset.Now + TimeSpan.FromHours(AppSettings.Instance.CleaningDueMaxLookaheadHrs);
            return CalcIsCleaningDue(RunVmStore.VisibleVms.Where(a => a.Run.Pickup < maxPickup), out dueType);
        }

        public static bool CalcIsCleaningDue(RunVm runVm, out CleaningType? dueType)
        {
            return CalcIsCleaningDue(new [] { runVm }, out dueType);
        }

        /// <summary>
        /// Runs are ordered by pickup, so each trailer's earliest run decides its entry.
        /// </summary>
        private static bool CalcIsCleaningDue(IEnumerable<RunVm> runVms, out CleaningType? dueType)
        {
            // Once two trailers are recorded, trailers from later runs are skipped.
            int maxTrailerCount = 2;
            var cleaningInfosByTrailerId = new Dictionary<Guid, CleaningInfo>();

            foreach (var run in runVms.Select(a => a.Run).OrderBy(a => a.Pickup))
            {
                AddTrailerCleaningInfo(run, run.Trailer1Id, cleaningInfosByTrailerId, maxTrailerCount);
                AddTrailerCleaningInfo(run, run.Trailer2Id, cleaningInfosByTrailerId, maxTrailerCount);
            }

            if (cleaningInfosByTrailerId.Values.Any(a => a.IsDue))
            {
                // The reported type is the most thorough across all recorded trailers, not only
                // the due ones. For example, trailer A due with a basic type and trailer B not due
                // with a deeper type yields B's type.
                dueType = cleaningInfosByTrailerId.Values.Aggregate((CleaningType?)null, (a, b) => CleaningType.GetMostThorough(a, b.CleaningType));
                return true;
            }
            else
            {
                dueType = null;
                return false;
            }
        }

        private static void AddTrailerCleaningInfo(Run run, Guid? trailerId, Dictionary<Guid, CleaningInfo> cleaningInfosByTrailerId, int maxTrailerCount)
        {
            // A missing trailer or a full dictionary means this trailer is not recorded at all.
            if (trailerId == null || cleaningInfosByTrailerId.Count >= maxTrailerCount)
            {
                Log.Debug($"CleaningInfo for Trailer {trailerId} from Run {run.Id} cannot be added (no trailer or limit reached)");
                return;
            }

            if (cleaningInfosByTrailerId.ContainsKey(trailerId.Value))
            {
                Log.Debug($"CleaningInfo for Trailer {trailerId} from Run {run.Id} already added");
                return;
            }

            var lob = LobStore.Items.SingleOrDefault(a => a.Id == run.LobId);
            var cleaningTypeFromMatrix = GetCleaningTypeFromMatrix(run, trailerId.Value);

            var cleaningInfo = new CleaningInfo()
            {
                CleaningType = cleaningTypeFromMatrix ?? (lob?.CleaningTypes.Count() == 1 ? lob?.CleaningTypes.First() : null),
                IsDue = CalcIsCleaningDue(run, trailerId.Value, cleaningTypeFromMatrix)
            };

            cleaningInfosByTrailerId.Add(trailerId.Value, cleaningInfo);

            Log.Debug($"CleaningInfo for Trailer {trailerId} from Run {run.Id} (Product={run.ProductId} CleaningType={cleaningInfo.CleaningType} IsDue={cleaningInfo.IsDue}) added");
        }

        private static CleaningType? GetCleaningTypeFromMatrix(Run run, Guid trailerId)
        {
            var lob = LobStore.Items.SingleOrDefault(a => a.Id == run.LobId);

            if (run.ProductId == null || lob == null)
            {
                return null;
            }

            var prevRun = GetCleaningMatrixRelevantPrevRun(run, trailerId);
            var cellCandidates = run.CleaningMatrixCells.Where(a => a.ToProductId == run.ProductId);
            // If the previous cartage run has a product and the same line of business, the cell
            // for that from-product is used. Otherwise the cell with no from-product is used.
            // SingleOrDefault throws if two cells match.
            var cell =
                prevRun != null && prevRun.ProductId != null && prevRun.LobId == run.LobId ? cellCandidates.SingleOrDefault(a => a.FromProductId == prevRun.ProductId) :
                cellCandidates.SingleOrDefault(a => a.FromProductId == null);

            // When no cell matches, the compared code is null, so only a cleaning type whose code
            // is null could be returned.
            return lob.CleaningTypes.SingleOrDefault(a => a.Code == cell?.CleaningTypeCode);
        }

        private static bool CalcIsCleaningDue(Run run, Guid trailerId, CleaningType? cleaningTypeFromMatrix)
        {
            var lob = LobStore.Items.SingleOrDefault(a => a.Id == run.LobId);

            // A run on an unknown line, or on one that cannot be cleaned, is never due.
            if (lob?.CanClean != true)
            {
                return false;
            }

            var lastClean = GetLastCleaningVm(trailerId);

            // A cleaning is due if the trailer is flagged as requiring one, has never been
            // cleaned, has an untyped cleaning, was last cleaned for another line, or its last
            // cleaning has expired.
            if (TrailerLobStore.Items.Any(a => a.Id == trailerId && a.RequiresClean) ||
                lastClean == null || lastClean.Type == null || lastClean.LobId != run.LobId || lastClean.IsExpired)
            {
                return true;
            }

            if (cleaningTypeFromMatrix != null)
            {
                var prevRun = GetCleaningMatrixRelevantPrevRun(run, trailerId);

                // With a matrix type, it is also due when there is no previous cartage run, when
                // that run picked up after the last cleaning, or when the matrix type is more
                // thorough than the last cleaning's type.
                if (prevRun == null || prevRun.Pickup.LocalDateTime > lastClean.Performed || CleaningType.GetMostThorough(lastClean.Type, cleaningTypeFromMatrix) != lastClean.Type)
                {
                    return true;
                }
            }

            return false;
        }

        private static CleaningVm? GetLastCleaningVm(Guid? trailerId)
        {
            // Returns the most recent cleaning recorded on the trailer in either trailer position,
            // or null for a null trailer id.
            return trailerId == null ? null : CleaningVmStore.Vms
                .Where(a => a.Trailer1Id == trailerId || a.Trailer2Id == trailerId)
                .OrderByDescending(a => a.Performed)
                .FirstOrDefault();
        }

        public static DateTimeOffset? GetLastCleaning(out CleaningType? lastType)
        {
            // Requires a selected truck, because the null-forgiving operator is used here.
            var truck = GlobalVm.Instance.Truck!;

            var trailer1LastClean = GetLastCleaningVm(truck.Trailer1Id);
            var trailer2LastClean = GetLastCleaningVm(truck.Trailer2Id);

            // With two trailers, there is no result if either was never cleaned. The type is kept
            // only when both codes match, and the date is the older cleaning, so the result
            // reflects the trailer cleaned longest ago.
            if (truck.Trailer1Id != null && truck.Trailer2Id != null)
            {
                if (trailer1LastClean == null || trailer2LastClean == null)
                {
                    lastType = null;
                    return null;
                }

                lastType = trailer1LastClean.Type?.Code == trailer2LastClean.Type?.Code ? trailer1LastClean.Type : null;
                return trailer1LastClean.Performed < trailer2LastClean.Performed ? trailer1LastClean.Performed : trailer2LastClean.Performed;
            }

            // With at most one trailer, that trailer's last cleaning is reported, or null for both
            // values.
            lastType = (trailer1LastClean ?? trailer2LastClean)?.Type;
            return (trailer1LastClean ?? trailer2LastClean)?.Performed;
        }

        /// <summary>
        /// Holds one trailer's resolved cleaning type and due flag, keyed by trailer id in
        /// CalcIsCleaningDue.
        /// </summary>
        private class CleaningInfo
        {
            public CleaningType? CleaningType { get; set; }

            public bool IsDue { get; set; }
        }
    }
}
