/*
 * Holds one inspection for a list page and a details page. It copies the model's fields into
 * editable properties, resolved against the lookup stores, and keeps edits here until a save
 * writes them back with UpdateModel and schedules an upsert through InspectionVmStore. The details
 * page must pair OnDetailsAppearing with OnDetailsDisappearing. Between those calls the commands
 * exist and the handlers for store changes and shell navigation are attached. Leaving with unsaved
 * changes cancels the navigation and tries to save instead, and each save also recomputes
 * RequiresClean on the chosen trailers from the latest cleanings and inspections.
 */
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using System.ComponentModel;
using System.Windows.Input;

namespace MireVel.ViewModels
{
    public class InspectionVm : VmBase,
                                IUpdateableVm,
                                IViewOrEditVm,
                                IStackItemViewVm
    {
        #region Fields

        ICommand _editCommand;
        ICommand _saveAndCloseCommand;
        ICommand _cancelCommand;
        ICommand _deleteCommand;
        /// <summary>
        /// Single-element array containing this instance, built once in the constructor and exposed
        /// through ThisArray.
        /// </summary>
        readonly InspectionVm[] _thisArray;
        Inspection _inspection;
        Truck _truck;
        LineOfBusiness _lob;
        TrailerLob _trailer1Lob, _trailer2Lob;
        Location _location;
        NamedCode _type;
        DateTime _performed;
        /// <summary>
        /// Set only by DoDeleteAsync, so that this instance's own delete does not trigger the "has
        /// been removed" alert in the store-change handler.
        /// </summary>
        bool _ignoreRemoval;

        #endregion

        #region Properties

        public ICommand EditCommand
        {
            get => _editCommand;
            private set => SetProperty(ref _editCommand, value);
        }

        public ICommand SaveAndCloseCommand
        {
            get => _saveAndCloseCommand;
            private set => SetProperty(ref _saveAndCloseCommand, value);
        }

        public ICommand CancelCommand
        {
            get => _cancelCommand;
            private set => SetProperty(ref _cancelCommand, value);
        }

        public ICommand DeleteCommand
        {
            get => _deleteCommand;
            private set => SetProperty(ref _deleteCommand, value);
        }

        public InspectionVm[] ThisArray => _thisArray;

        public Inspection Inspection
        {
            get => _inspection;
            // Assigning a model rebuilds every editable field from it through InitFromModel.
            set => SetProperty(ref _inspection, value, InitFromModel);
        }

        public IUpdateable Item => Inspection;

        public Truck Truck
        {
            get => _truck;
            private set => SetProperty(ref _truck, value);
        }

        public LineOfBusiness Lob
        {
            get => _lob;
            // A new line of business re-resolves the trailers and location against it. Any
            // selection belonging to another line of business becomes null.
            set => SetProperty(ref _lob, value, OnLobUpdated);
        }

        public TrailerLob Trailer1Lob
        {
            get => _trailer1Lob;
            set => SetProperty(ref _trailer1Lob, value);
        }

        public TrailerLob Trailer2Lob
        {
            get => _trailer2Lob;
            set => SetProperty(ref _trailer2Lob, value);
        }

        public Location Location
        {
            get => _location;
            set => SetProperty(ref _location, value);
        }

        public NamedCode Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public DateTime Performed
        {
            get => _performed;
            set => SetProperty(ref _performed, value);
        }

        /// <summary>
        /// Only the driver who performed the inspection may edit it, and only while Performed plus
        /// InspectionMaxEditableAgeHrs is still in the future. For example, performed at 08:00 with
        /// a 12-hour limit, it stays editable until 20:00.
        /// </summary>
        public bool CanEdit => Inspection.DriverId == GlobalVm.Instance.UserId && Inspection.Performed + TimeSpan.FromHours(AppSettings.Instance.InspectionMaxEditableAgeHrs) > DateTimeOffset.Now;

        /// <summary>
        /// CreateInspection gives new inspections a Guid.Empty Id, so only stored ones can be
        /// deleted; Title uses the same test.
        /// </summary>
        public bool CanDelete => Inspection.Id != Guid.Empty;

        public string TruckConfiguration => FormatTruckConfiguration(TruckFleetNo, Trailer1FleetNo, Trailer2FleetNo);

        public string Title => CanDelete
            ? "Inspection Details"
            : "New Inspection";

        public string Description => $"{LobName} • {TypeDetails}";

        public string LobName => Inspection.LobName;

        /// <summary>
        /// Falls back to the raw type code when the code matches none of the KnownTypes.
        /// </summary>
        public string TypeDetails => Type?.Name ?? Inspection.TypeCode;

        public string TruckFleetNo => Inspection.TruckFleetNo;

        public Guid Trailer1Id => Inspection.Trailer1Id;

        public string Trailer1FleetNo => Inspection.Trailer1FleetNo;

        public Guid? Trailer2Id => Inspection.Trailer2Id;

        public string Trailer2FleetNo => Inspection.Trailer2FleetNo;

        public string DriverName => Inspection.DriverName;

        public string LocationName => Inspection.LocationName;

        /// <summary>
        /// Uses the editable local Performed, not the model's value. With a 7-day limit, an
        /// inspection performed on the 1st at 09:00 expires after the 8th at 09:00.
        /// </summary>
        public bool IsExpired => Performed + TimeSpan.FromDays(AppSettings.Instance.InspectionMaxAgeDays) < DateTime.Now;

        public IEnumerable<LineOfBusiness> Lobs { get; private set; }

        public IEnumerable<TrailerLob> TrailerLobs { get; private set; }

        public IEnumerable<Location> Locations { get; private set; }

        public IEnumerable<NamedCode> Types => Inspection.KnownTypes;

        #endregion

        #region Constructors

        public InspectionVm(Inspection inspection)
        {
            _thisArray = new InspectionVm[] { this };

            Inspection = inspection;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds an unsaved model from the current truck and user, with a fresh MireVelId and a
        /// Guid.Empty Id. GlobalVm.Instance.Truck is dereferenced, so it must be set; lob may be
        /// null. A missing Trailer1 is stored as Guid.Empty, while Trailer2 stays nullable.
        /// </summary>
        public static Inspection CreateInspection(LineOfBusiness lob) => new Inspection
        {
            MireVelId = Guid.NewGuid(),
            Id = Guid.Empty,

            LobId = lob?.Id ?? Guid.Empty,
            LobName = lob?.Name,

            TruckId = GlobalVm.Instance.Truck.Id,
            TruckFleetNo = GlobalVm.Instance.Truck.FleetNo,

            Trailer1Id = GlobalVm.Instance.Truck.Trailer1Id ?? Guid.Empty,
            Trailer1FleetNo = GlobalVm.Instance.Truck.Trailer1FleetNo,

            Trailer2Id = GlobalVm.Instance.Truck.Trailer2Id,
            Trailer2FleetNo = GlobalVm.Instance.Truck.Trailer2FleetNo,

            DriverId = GlobalVm.Instance.UserId,
            DriverName = GlobalVm.Instance.Username,

            Performed = DateTimeOffset.Now
        };

        public void ScheduleUpsert() => InspectionVmStore.Instance.ScheduleUpsert(this);

        public void ScheduleDelete() => InspectionVmStore.Instance.ScheduleDelete(this);

        public void OnDetailsBinding(InspectionDetailsPage page) => TemplateSelector.Page = page;

        void InitFromModel()
        {
            Log.Debug($"{nameof(InspectionVm)}.{nameof(InitFromModel)}()");

            // Trailers and location resolve only when their LobId matches the model's LobId.
            SetLobId(Inspection.LobId, Inspection.Trailer1Id, Inspection.Trailer2Id, Inspection.LocationId);

            Lobs = LobStore.Items.Where(a => a.CanInspect).ToArray();
            // Backing fields are written directly, so no per-property notifications fire; the
            // single notification at the end covers them. SingleOrDefault throws if more than one
            // store item matches.
            _truck = TruckStore.Items.SingleOrDefault(a => a.Id == Inspection.TruckId);

            _type = Inspection.KnownTypes.SingleOrDefault(a => a.Code == Inspection.TypeCode);
            _performed = Inspection.Performed.LocalDateTime;

            // An empty property name tells bindings that every property changed.
            InvokePropertyChanged(string.Empty);
        }

        void OnLobUpdated()
        {
            Log.Debug($"{nameof(InspectionVm)}.{nameof(OnLobUpdated)}()");

            // Keeps the current selections, falling back to the model's ids when nothing is
            // selected. SetLobId then drops any that do not belong to the new line of business.
            SetLobId(Lob?.Id,
                     Trailer1Lob?.Id ?? Inspection.Trailer1Id,
                     Trailer2Lob?.Id ?? Inspection.Trailer2Id,
                     Location?.Id ?? Inspection.LocationId);

            InvokePropertyChanged(string.Empty);
        }

        void SetLobId(Guid? lobId, Guid? trailer1Id, Guid? trailer2Id, Guid? locationId)
        {
            // Writing fields rather than properties avoids re-entering OnLobUpdated through the
            // Lob setter.
            _lob = LobStore.Items.SingleOrDefault(a => a.Id == lobId);
            _trailer1Lob = TrailerLobStore.Items.SingleOrDefault(a => a.Id == trailer1Id && a.LobId == lobId);
            _trailer2Lob = TrailerLobStore.Items.SingleOrDefault(a => a.Id == trailer2Id && a.LobId == lobId);
            _location = LocationStore.Items.SingleOrDefault(a => a.Id == locationId && a.LobId == lobId);

            TrailerLobs = TrailerLobStore.Items.Where(a => a.LobId == lobId || a == _trailer1Lob || a == _trailer2Lob).ToArray();
            // Because && binds tighter than ||, this lists inspection locations of the line of
            // business plus the selected location, even when that location is not flagged
            // IsInspection.
            Locations = LocationStore.Items.Where(a => a.LobId == lobId && a.IsInspection || a == _location).ToArray();
        }

        /// <summary>
        /// Compares each editable property with what InitFromModel would resolve from the model, so
        /// reverting a selection counts as no change. Store items are compared by reference, and
        /// Performed is compared in local time.
        /// </summary>
        bool HasChanges() => Lob != LobStore.Items.SingleOrDefault(a => a.Id == Inspection.LobId) ||
                             Trailer1Lob != TrailerLobStore.Items.SingleOrDefault(a => a.Id == Inspection.Trailer1Id && a.LobId == Inspection.LobId) ||
                             Trailer2Lob != TrailerLobStore.Items.SingleOrDefault(a => a.Id == Inspection.Trailer2Id && a.LobId == Inspection.LobId) ||
                             Location != LocationStore.Items.SingleOrDefault(a => a.Id == Inspection.LocationId && a.LobId == Inspection.LobId) ||
                             Type != Inspection.KnownTypes.SingleOrDefault(a => a.Code == Inspection.TypeCode) ||
                             Performed != Inspection.Performed.LocalDateTime;

        void UpdateModel()
        {
            // Empty selections are stored the same way CreateInspection stores them: Guid.Empty
            // for Lob and Trailer1, null for Trailer2 and Location.
            Inspection.LobId = Lob?.Id ?? Guid.Empty;
            Inspection.LobName = Lob?.Name;
            Inspection.Trailer1Id = Trailer1Lob?.Id ?? Guid.Empty;
            Inspection.Trailer1FleetNo = Trailer1Lob?.FleetNo;
            Inspection.Trailer2Id = Trailer2Lob?.Id;
            Inspection.Trailer2FleetNo = Trailer2Lob?.FleetNo;
            Inspection.LocationId = Location?.Id;
            Inspection.LocationName = Location?.Name;
            Inspection.TypeCode = Type?.Code;
            // The implicit DateTime to DateTimeOffset conversion applies the local offset to local
            // or unspecified values.
            Inspection.Performed = Performed;

            // The trailer cleaning flags are recalculated on every save.
            UpdateTrailers();
        }

        void UpdateTrailers()
        {
            // There is no null check here because the save path validates that Trailer1Lob is set
            // before UpdateModel runs.
            UpdateTrailer(Trailer1Lob);

            if (Trailer2Lob is not null)
                UpdateTrailer(Trailer2Lob);
        }

        void UpdateTrailer(TrailerLob trailerLob)
        {
            // Searches for the latest cleaning and the latest other inspection that used this
            // trailer in either slot.
            CleaningVm lastClean = CleaningVmStore.Vms.Where(a => a.Trailer1Id == trailerLob.Id || a.Trailer2Id == trailerLob.Id).OrderByDescending(a => a.Performed).FirstOrDefault();
            InspectionVm lastInspection = InspectionVmStore.Vms.Where(a => a != this && (a.Trailer1Id == trailerLob.Id || a.Trailer2Id == trailerLob.Id)).OrderByDescending(a => a.Performed).FirstOrDefault();

            // This inspection replaces the stored one when none exists or it is newer. Example:
            // cleaned at 10:00, another inspection at 09:00 and this one at 11:00 gives 11:00 ≥
            // 10:00, so RequiresClean is true. If this one were at 08:00, the 09:00 inspection
            // falls before the cleaning, so without a reported issue the flag is false.
            if (lastInspection == null || lastInspection.Performed < Performed)
                lastInspection = this;

            // A trailer needs cleaning when it has no recorded cleaning, when its latest cleaning
            // reported an issue for it (in the slot it had on that cleaning), or when the latest
            // inspection is at or after that cleaning. Equal timestamps count as needing a clean.
            trailerLob.RequiresClean = lastClean == null || lastClean.GetTrailerIssue(trailerLob.Id) is not null || lastInspection.Performed >= lastClean.Performed;
        }

        /// <summary>
        /// Negating CompareTo sorts the newest inspections first.
        /// </summary>
        public static Comparison<InspectionVm> SortComparison { get; } = new((a, b) => -a.Inspection.Performed.CompareTo(b.Inspection.Performed));

        public void OnInspectionsAppearing()
        {
            // The command exists only while the inspections list is visible and is cleared in
            // OnInspectionsDisappearing.
            EditCommand = new DebouncedCommand(() => PushAsync(InspectionDetailsPage.Show(this)));
        }

        public void OnInspectionsDisappearing()
        {
            EditCommand = null;
        }

        public void OnDetailsAppearing()
        {
            // Every subscription made here is removed in OnDetailsDisappearing, so repeated
            // appearances do not attach the handlers twice.
            StartValidating();

            TemplateSelector.OnAppearing();

            InspectionVmStore.Instance.PropertyChanged += OnInspectionVmStorePropertyChanged;

            SaveAndCloseCommand = new DebouncedCommand(DoSaveAndCloseAsync);
            CancelCommand = new DebouncedCommand(DoCancelAsync);
            DeleteCommand = new DebouncedCommand(DoDeleteAsync);
        }

        public void OnDetailsDisappearing()
        {
            StopValidating();

            TemplateSelector.OnDisappearing();

            InspectionVmStore.Instance.PropertyChanged -= OnInspectionVmStorePropertyChanged;

            SaveAndCloseCommand = null;
            CancelCommand = null;
            DeleteCommand = null;
        }

        public void StartValidating() => AppShell.Instance.Navigating += OnShellNavigating;

        public void StopValidating() => AppShell.Instance.Navigating -= OnShellNavigating;

        void OnInspectionVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only while logged in, and only to property names that pass DyIsEmptyOrEquals
            // against VmCollection.
            if (GlobalVm.Instance.IsLoggedIn && e.PropertyName.DyIsEmptyOrEquals(nameof(InspectionVmStore.VmCollection)))
                App.BeginInvokeOnMainThread(async () =>
                {
                    // New inspections with a Guid.Empty Id are skipped because they are not yet in
                    // the store, and so are this instance's own deletes. StopValidating runs
                    // before the pop so that the navigation handler does not try to save.
                    if (!_ignoreRemoval && Inspection.Id != Guid.Empty && !InspectionVmStore.Vms.Contains(this))
                    {
                        StopValidating();

                        await DisplayAlertAsync("Warning", "This Inspection has been removed.", "Ok");
                        await PopAsync();
                    }
                });
        }

        void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
        {
            if (!GlobalVm.Instance.IsLoggedIn)
                return;

            // Unsaved changes cancel the navigation and start a save instead. If validation fails,
            // the user stays on the page; on success CloseAsync stops validating before it pops.
            if (HasChanges())
            {
                App.BeginInvokeOnMainThread(DoSaveAndCloseAsync);

                e.Cancel();
            }
        }

        bool Validate(out string[] errors)
        {
            List<string> errs = new List<string>();

            // Collects every error rather than stopping at the first one.
            errs.DyAddIf(Performed > DateTime.Now, "Please select a Performed date that is not in the future");
            errs.DyAddIf(Lob == null, "Please select a Work Type");
            errs.DyAddIf(Trailer1Lob == null, "Please select Trailer 1");
            // The Trailer1Lob check stops an empty Trailer1 and an empty Trailer2 from also
            // reporting "must be different".
            errs.DyAddIf(Trailer1Lob != null && Trailer2Lob == Trailer1Lob, "Trailer 2 must be different from Trailer 1");
            errs.DyAddIf(Type == null, "Please select a Type");
            errs.DyAddIf(Location == null, "Please select a Location");

            errors = errs.ToArray();

            return errors.Length == 0;
        }

        Task CloseAsync()
        {
            // Detaches the navigation handler first, so the pop's own Navigating event is not
            // cancelled as unsaved changes.
            StopValidating();

            return PopAsync();
        }

        async Task DoSaveAndCloseAsync()
        {
            if (!Validate(out string[] errors))
            {
                await DisplayAlertAsync("Problem With Inspection", string.Join(Environment.NewLine, errors), "Go Back");
                return;
            }

            // The reminder appears only after validation passes; the model is updated once it is
            // dismissed.
            await DisplayAlertAsync("Warning!", "You MUST complete a Cleaning after performing an Inspection!", "Ok");

            // The model must be updated before ScheduleUpsert so that the store receives the
            // edited values.
            UpdateModel();
            ScheduleUpsert();
            await CloseAsync();
        }

        async Task DoCancelAsync()
        {
            if (!HasChanges())
            {
                await CloseAsync();
                return;
            }

            if (await DisplayAlertAsync("Confirm", "You have unsaved changes. Do you want to abandon them?", "Yes", "No"))
            {
                // Reverts this instance to the model before closing, so abandoned edits do not
                // remain on the instance held by the store.
                InitFromModel();
                await CloseAsync();
            }
        }

        async Task DoDeleteAsync()
        {
            if (await DisplayAlertAsync("Confirm", "Are you sure you want to delete this Inspection?", "Yes", "No"))
            {
                // Set before ScheduleDelete so that the store-change handler ignores this removal.
                _ignoreRemoval = true;

                ScheduleDelete();
                await CloseAsync();
            }
        }

        #endregion

        #region ITemplateSelector

        /// <summary>
        /// Gets its page from OnDetailsBinding and its lifecycle calls from OnDetailsAppearing and
        /// OnDetailsDisappearing.
        /// </summary>
        public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new();

        #endregion
    }
}
