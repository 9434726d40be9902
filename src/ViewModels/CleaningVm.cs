/*
 * Wraps one Cleaning model for display in a list and for viewing, editing, saving or deleting on a
 * details page. Setting Cleaning runs InitFromModel, which copies the model into editable fields
 * and resolves the chosen line of business, trailers, location, type and chemical from the stores
 * through SetLobId. Saving takes two steps: BeginSave validates and opens the trailer-issues
 * popup, then CommitSaveAndClose validates again, writes the fields back with UpdateModel,
 * schedules an upsert and closes the page. OnDetailsAppearing and OnDetailsDisappearing must be
 * called in pairs, because they subscribe to and unsubscribe from the store and shell navigation
 * events and create and clear the commands. UpdateTrailers recomputes each trailer's RequiresClean
 * flag from its latest cleaning and inspection.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using Microsoft.Maui.Controls;

namespace MireVel.ViewModels;

public class CleaningVm : VmBase, IUpdateableVm, IViewOrEditVm, IStackItemViewVm
{
	private ICommand _editCommand;

	// popup commands
	private ICommand _beginSaveCommand;
	private ICommand _commitSaveAndCloseCommand;
	private ICommand _cancelSaveCommand;

	// detail commands
	private ICommand _cancelCommand;
	private ICommand _deleteCommand;

	/// <summary>
	/// A single-element array that holds this instance; it is built once in the constructor and
	/// exposed through ThisArray.
	/// </summary>
	private readonly CleaningVm[] _thisArray;
	private Cleaning _cleaning;

	// other fields

	private bool _isPageModal;
	/// <summary>
	/// Set only by DoDeleteAsync before the delete is scheduled, so that the store-change handler
	/// does not treat this cleaning's own removal as an outside removal.
	/// </summary>
	private bool _ignoreRemoval;
	private Truck _truck;
	private LineOfBusiness _lob;
	private TrailerLob _trailer1Lob;
	private TrailerLob _trailer2Lob;
	private bool _isTrailerIssuesPopupVisible;
	private Location _location;
	private NamedCode _trailer1Issue;
	private NamedCode _trailer2Issue;
	private System.DateTime _performed;
	private CleaningType _type;
	private CleaningChemical _chemical;
	private double? _temperatureC;
	private double? _titration;
	private string _bay;

	public ICommand EditCommand
	{
		get => _editCommand;
		private set => SetProperty(ref _editCommand, value);
	}

	public ICommand BeginSaveCommand
	{
		get => _beginSaveCommand;
		private set => SetProperty(ref _beginSaveCommand, value);
	}

	public ICommand CommitSaveAndCloseCommand
	{
		get => _commitSaveAndCloseCommand;
		private set => SetProperty(ref _commitSaveAndCloseCommand, value);
	}

	public ICommand CancelSaveCommand
	{
		get => _cancelSaveCommand;
		private set => SetProperty(ref _cancelSaveCommand, value);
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

	public CleaningVm[] ThisArray => _thisArray;

	public Cleaning Cleaning
	{
		get => _cleaning;
		// SetProperty is given InitFromModel as its callback, so assigning a model rebuilds all
		// the editable state from that model.
		set => SetProperty(ref _cleaning, value, InitFromModel);
	}

	public IUpdateable Item => Cleaning;

	public bool IsPageModal
	{
		get => _isPageModal;
		set => SetProperty(ref _isPageModal, value);
	}
	public Truck Truck
	{
		get => _truck;
		// IsTitrationVisible depends on Truck, so it is notified here; InitFromModel writes _truck
		// directly and relies on its blanket notification instead.
		private set => SetProperty(ref _truck, value, () => InvokePropertyChanged(nameof(IsTitrationVisible)));
	}

	public LineOfBusiness Lob
	{
		get => _lob;
		// A new line of business changes which trailers, locations, types and chemicals are valid,
		// so OnLobUpdated re-resolves all of them.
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
	public bool IsTrailerIssuesPopupVisible
	{
		get => _isTrailerIssuesPopupVisible;
		set => SetProperty(ref _isTrailerIssuesPopupVisible, value);
	}

	public NamedCode Trailer1Issue
	{
		get => _trailer1Issue;
		set => SetProperty(ref _trailer1Issue, value);
	}

	public NamedCode Trailer2Issue
	{
		get => _trailer2Issue;
		set => SetProperty(ref _trailer2Issue, value);
	}

	public Location Location
	{
		get => _location;
		set => SetProperty(ref _location, value);
	}

	public System.DateTime Performed
	{
		get => _performed;
		set => SetProperty(ref _performed, value);
	}

	public CleaningType Type
	{
		get => _type;
		set => SetProperty(ref _type, value, () =>
		{
			InvokePropertyChanged(nameof(Description));
			InvokePropertyChanged(nameof(IsChemicalRequired));
			InvokePropertyChanged(nameof(IsTemperatureCRequired));
		});
	}

	public CleaningChemical Chemical
	{
		get => _chemical;
		set => SetProperty(ref _chemical, value, () => InvokePropertyChanged(nameof(Description)));
	}

	public double? TemperatureC
	{
		get => _temperatureC;
		set => SetProperty(ref _temperatureC, value);
	}

	public double? Titration
	{
		get => _titration;
		set => SetProperty(ref _titration, value);
	}

	public string Bay
	{
		get => _bay;
		set => SetProperty(ref _bay, value);
	}

	/// <summary>
	/// Only the driver who recorded the cleaning may edit it, and only within
	/// CleaningMaxEditableAgeHrs of the model's Performed time. For example, with Performed at
	/// 08:00 and a 12-hour setting, it stays editable until 20:00. The edited Performed value is
	/// not used here.
	/// </summary>
	public bool CanEdit =>
		Cleaning.DriverId == GlobalVm.Instance.UserId &&
		Cleaning.Performed + System.TimeSpan.FromHours(AppSettings.Instance.CleaningMaxEditableAgeHrs) > System.DateTimeOffset.Now;

	/// <summary>
	/// CreateCleaning gives new cleanings an empty Id, so an empty Id means the cleaning has not
	/// been saved yet; Title uses this as well.
	/// </summary>
	public bool CanDelete => Cleaning.Id != System.Guid.Empty;

	public string TruckConfiguration => FormatTruckConfiguration(TruckFleetNo, Trailer1FleetNo, Trailer2FleetNo);

	public string Title => CanDelete ? "Cleaning Details" : "New Cleaning";

	/// <summary>
	/// Yields, for example, "LobName • TypeName • ChemicalName". It falls back to the raw codes in
	/// the model when Type or Chemical cannot be resolved.
	/// </summary>
	public string Description => $"{LobName} • " + $"{TypeDetails} • " + $"{ChemicalDetails}";

	public System.Guid LobId => Cleaning.LobId;

	public string LobName => Cleaning.LobName;

	public string TypeDetails => Type?.Name ?? Cleaning.TypeCode;

	public string ChemicalDetails => Chemical?.Name ?? Cleaning.ChemicalCode;

	public string TruckFleetNo => Cleaning.TruckFleetNo;

	public System.Guid Trailer1Id => Cleaning.Trailer1Id;

	public string Trailer1FleetNo => Cleaning.Trailer1FleetNo;

	public System.Guid? Trailer2Id => Cleaning.Trailer2Id;

	public string Trailer2FleetNo => Cleaning.Trailer2FleetNo;

	/// <summary>
	/// The issue this cleaning recorded for the trailer, in whichever slot the trailer had.
	/// </summary>
	public NamedCode GetTrailerIssue(System.Guid trailerId) => Trailer1Id == trailerId ? Trailer1Issue : Trailer2Issue;

	public string DriverName => Cleaning.DriverName;

	public string LocationName => Cleaning.LocationName;

	/// <summary>
	/// Uses the issue border style from the application resources when either trailer has an issue;
	/// otherwise it returns null.
	/// </summary>
	public Style StackItemBorderStyle => Trailer1Issue != null || Trailer2Issue != null
		? (Style) Application.Current.Resources["cleaningWithIssueBorderStyle"]
		: null;

	public bool IsChemicalRequired => Type?.IsChemicalRequired == true;

	public bool IsTemperatureCRequired => Type?.IsTemperatureRequired == true;

	public int TemperatureCMaxValue => AppSettings.Instance.CleaningMaxTempC;

	public bool IsTitrationVisible => Truck?.IsPump == true;

	/// <summary>
	/// With no Lob, Performed plus a null age gives null and the comparison is false, so a cleaning
	/// without a line of business is never expired.
	/// </summary>
	public bool IsExpired => Performed + Lob?.CleaningMaxAge < System.DateTime.Now;

	public IEnumerable<LineOfBusiness> Lobs { get; private set; }

	public IEnumerable<TrailerLob> TrailerLobs { get; private set; }

	public IEnumerable<NamedCode> TrailerIssues => Cleaning.KnownTrailerIssues;

	public IEnumerable<Location> Locations { get; private set; }

	/// <summary>
	/// Both option lists are null until a Lob is chosen.
	/// </summary>
	public IEnumerable<CleaningType> Types => Lob?.CleaningTypes;

	public IEnumerable<CleaningChemical> Chemicals => Lob?.CleaningChemicals;

	public IEnumerable<double> Titrations => Cleaning.KnownTitrations;

	public ViewOrEditVmTemplateSelector TemplateSelector { get; } = new();

	public CleaningVm(Cleaning cleaning)
	{
		_thisArray = new[] { this };
		Cleaning = cleaning;
	}

	/// <summary>
	/// Builds a new, unsaved model from the current truck and user: it gets a fresh MireVelId and
	/// an empty Id. A missing Trailer1 becomes Guid.Empty. Type and chemical are preselected only
	/// when the line of business offers exactly one of each; with no lob the count check is false
	/// and they stay null.
	/// </summary>
	public static Cleaning CreateCleaning(LineOfBusiness lob) =>
		new()
		{
			MireVelId = System.Guid.NewGuid(),
			Id = System.Guid.Empty,
			LobId = lob?.Id ?? System.Guid.Empty,
			LobName = lob?.Name,
			TruckId = GlobalVm.Instance.Truck.Id,
			TruckFleetNo = GlobalVm.Instance.Truck.FleetNo,
			Trailer1Id = GlobalVm.Instance.Truck.Trailer1Id ?? System.Guid.Empty,
			Trailer1FleetNo = GlobalVm.Instance.Truck.Trailer1FleetNo,
			Trailer2Id = GlobalVm.Instance.Truck.Trailer2Id,
			Trailer2FleetNo = GlobalVm.Instance.Truck.Trailer2FleetNo,
			DriverId = GlobalVm.Instance.UserId,
			DriverName = GlobalVm.Instance.Username,
			TypeCode = lob?.CleaningTypes.Count() == 1 ? lob.CleaningTypes.Single().Code : null,
			ChemicalCode = lob?.CleaningChemicals.Count() == 1 ? lob.CleaningChemicals.Single().Code : null,
			Performed = System.DateTimeOffset.Now
		};

	public void ScheduleUpsert() => CleaningVmStore.Instance.ScheduleUpsert(this);

	public void ScheduleDelete() => CleaningVmStore.Instance.ScheduleDelete(this);

	public void OnDetailsBinding(CleaningDetailsPage page) => TemplateSelector.Page = page;

	private void InitFromModel()
	{
		// SetLobId runs first because it sets _lob, which type and chemical are resolved against.
		// Backing fields are written directly so that no setter callbacks, such as OnLobUpdated,
		// fire partway through. The empty property name at the end signals that every property
		// changed. DoCancelAsync also uses this method to discard edits.
		Log.Debug("CleaningVm.InitFromModel()");

		// populate collections

		SetLobId(Cleaning.LobId, Cleaning.Trailer1Id, Cleaning.Trailer2Id, Cleaning.LocationId);

		// Only lines of business with CanClean are offered.
		Lobs = LobStore.Items.Where(a => a.CanClean).ToArray();
		_truck = TruckStore.Items.SingleOrDefault(a => a.Id == Cleaning.TruckId);
		_trailer1Issue = Cleaning.KnownTrailerIssues.SingleOrDefault(a => a.Code == Cleaning.Trailer1IssueCode);
		_trailer2Issue = Cleaning.KnownTrailerIssues.SingleOrDefault(a => a.Code == Cleaning.Trailer2IssueCode);

		// IMPORTANT: set for DateTime.Kind == Local
		_performed = Cleaning.Performed.LocalDateTime;

		_temperatureC = Cleaning.TemperatureC;
		_titration = Cleaning.Titration;
		_bay = Cleaning.Bay;

		InvokePropertyChanged(string.Empty);
	}

	private void OnLobUpdated()
	{
		Log.Debug("CleaningVm.OnLobUpdated()");

		// Keeps the current trailer and location picks where possible and falls back to the
		// model's ids. SetLobId drops any pick that does not belong to the new line of business.
		// Type and chemical are re-resolved from the model's codes, not from the current picks.
		SetLobId(Lob?.Id, Trailer1Lob?.Id ?? Cleaning.Trailer1Id, Trailer2Lob?.Id ?? Cleaning.Trailer2Id, Location?.Id ?? Cleaning.LocationId);

		InvokePropertyChanged(string.Empty);
	}

	/// <summary>
	/// A trailer or location is kept only if both its id and its LobId match; otherwise it becomes
	/// null. The option lists include the line of business's items plus the current picks, and
	/// locations are limited to those marked IsCleaning.
	/// </summary>
	private void SetLobId(System.Guid? lobId, System.Guid? trailer1Id, System.Guid? trailer2Id, System.Guid? locationId)
	{
		// populate chosen values

		_lob = LobStore.Items.SingleOrDefault(a => a.Id == lobId);
		_trailer1Lob = TrailerLobStore.Items.SingleOrDefault(a => a.Id == trailer1Id && a.LobId == lobId);
		_trailer2Lob = TrailerLobStore.Items.SingleOrDefault(a => a.Id == trailer2Id && a.LobId == lobId);

		_location = LocationStore.Items.SingleOrDefault(a => a.Id == locationId && a.LobId == lobId);
		_type = _lob?.CleaningTypes.SingleOrDefault(a => a.Code == Cleaning.TypeCode);
		_chemical = _lob?.CleaningChemicals.SingleOrDefault(a => a.Code == Cleaning.ChemicalCode);

		// populate options

		TrailerLobs = TrailerLobStore.Items
			.Where(a => a.LobId == lobId || a == _trailer1Lob || a == _trailer2Lob)
			.ToArray();

		Locations = LocationStore.Items
			.Where(a => (a.LobId == lobId && a.IsCleaning) || a == _location)
			.ToArray();
	}

	/// <summary>
	/// Resolves the model's values the same way SetLobId does and compares them by reference. It
	/// therefore depends on the stores returning the same instances. Type and chemical are checked
	/// against the current Lob, not the model's.
	/// </summary>
	private bool HasChanges()
	{
		return
			Lob != LobStore.Items.SingleOrDefault(a => a.Id == Cleaning.LobId) ||
			Trailer1Lob != TrailerLobStore.Items.SingleOrDefault(a =>
				a.Id == Cleaning.Trailer1Id && a.LobId == Cleaning.LobId) ||
			Trailer2Lob != TrailerLobStore.Items.SingleOrDefault(a =>
				a.Id == Cleaning.Trailer2Id && a.LobId == Cleaning.LobId) ||
			Location != LocationStore.Items.SingleOrDefault(a =>
				a.Id == Cleaning.LocationId && a.LobId == Cleaning.LobId) ||
			Trailer1Issue != Cleaning.KnownTrailerIssues.SingleOrDefault(a => a.Code == Cleaning.Trailer1IssueCode) ||
			Trailer2Issue != Cleaning.KnownTrailerIssues.SingleOrDefault(a => a.Code == Cleaning.Trailer2IssueCode) ||
			Type != Lob?.CleaningTypes.SingleOrDefault(a => a.Code == Cleaning.TypeCode) ||
			Chemical != Lob?.CleaningChemicals.SingleOrDefault(a => a.Code == Cleaning.ChemicalCode) ||
			Performed != Cleaning.Performed.LocalDateTime ||
			TemperatureC != Cleaning.TemperatureC ||
			Titration != Cleaning.Titration ||
			Bay != Cleaning.Bay;
	}

	/// <summary>
	/// Empty picks for Lob, Trailer1 and Location are stored as Guid.Empty, while Trailer2 stays
	/// null. The cast truncates the temperature, so 71.8 is stored as 71. Bay is trimmed before
	/// DyToNull. UpdateTrailers then refreshes the trailer flags, with this instance as the current
	/// cleaning.
	/// </summary>
	public void UpdateModel()
	{
		Cleaning.LobId = Lob?.Id ?? System.Guid.Empty;
		Cleaning.LobName = Lob?.Name;
		Cleaning.Trailer1Id = Trailer1Lob?.Id ?? System.Guid.Empty;
		Cleaning.Trailer1FleetNo = Trailer1Lob?.FleetNo;
		Cleaning.Trailer2Id = Trailer2Lob?.Id;
		Cleaning.Trailer2FleetNo = Trailer2Lob?.FleetNo;
		Cleaning.LocationId = Location?.Id ?? System.Guid.Empty;
		Cleaning.LocationName = Location?.Name;
		Cleaning.Trailer1IssueCode = Trailer1Issue?.Code;
		Cleaning.Trailer2IssueCode = Trailer2Issue?.Code;
		Cleaning.TypeCode = Type?.Code;
		Cleaning.ChemicalCode = Chemical?.Code;

		// IMPORTANT: set for DateTime.Kind == Local
		Cleaning.Performed = Performed;

		Cleaning.TemperatureC = (int?) TemperatureC;
		Cleaning.Titration = Titration?.DyToNull();
		Cleaning.Bay = Bay?.Trim().DyToNull();

		UpdateTrailers(Trailer1Lob, Trailer2Lob, this);
	}

	/// <summary>
	/// The second trailer is skipped when it is null, because single-trailer cleanings leave it
	/// empty.
	/// </summary>
	public static void UpdateTrailers(TrailerLob trailer1Lob, TrailerLob trailer2Lob, CleaningVm currCleaning = null)
	{
		UpdateTrailer(trailer1Lob, currCleaning);

		if (trailer2Lob != null)
		{
			UpdateTrailer(trailer2Lob, currCleaning);
		}
	}

	/// <summary>
	/// Finds the newest stored cleaning that names this trailer in either slot, excluding
	/// currCleaning, whose stored entry may still hold old values. The trailer requires cleaning
	/// when it has no cleaning, when that cleaning recorded an issue for it, or when an inspection
	/// is at or after it. For example, a cleaning at 09:00 with an inspection at 10:00 gives true,
	/// and an inspection at 08:00 gives false.
	/// </summary>
	private static void UpdateTrailer(TrailerLob trailerLob, CleaningVm currCleaning)
	{
		// get latest cleaning

		var trailerCleaning = CleaningVmStore.Vms
			.Where(a => a != currCleaning && (a.Trailer1Id == trailerLob.Id || a.Trailer2Id == trailerLob.Id))
			.OrderByDescending(a => a.Performed)
			.FirstOrDefault();

		// default to current cleaning if it's more recent than any stored cleaning

		if (trailerCleaning == null || trailerCleaning.Performed < currCleaning?.Performed)
		{
			trailerCleaning = currCleaning;
		}

		// get latest inspection

		var trailerInspection = InspectionVmStore.Vms
			.Where(a => a.Trailer1Id == trailerLob.Id || a.Trailer2Id == trailerLob.Id)
			.OrderByDescending(a => a.Performed)
			.FirstOrDefault();

		// update object

		trailerLob.RequiresClean = trailerCleaning == null || trailerCleaning.GetTrailerIssue(trailerLob.Id) != null || trailerInspection?.Performed >= trailerCleaning.Performed;
	}

	public void OnCleaningsAppearing()
	{
		// wire up clicked commands

		EditCommand = new DebouncedCommand(() => PushAsync(CleaningDetailsPage.Show(this)));
	}

	public void OnCleaningsDisappearing()
	{
		// clear clicked commands

		EditCommand = null;
	}

	public void OnDetailsAppearing()
	{
		// Each subscription here is undone in OnDetailsDisappearing; skipping that would leave the
		// handlers attached to the shared store and shell.
		StartValidating();
		TemplateSelector.OnAppearing();

		CleaningVmStore.Instance.PropertyChanged += OnCleaningVmStorePropertyChanged;

		// wire up clicked commands

		BeginSaveCommand = new DebouncedCommand(DoBeginSaveAsync);
		CommitSaveAndCloseCommand = new DebouncedCommand(DoCommitSaveAndCloseAsync);
		CancelSaveCommand = new DebouncedCommand(() => IsTrailerIssuesPopupVisible = false);

		CancelCommand = new DebouncedCommand(DoCancelAsync);
		DeleteCommand = new DebouncedCommand(DoDeleteAsync);
	}

	public void OnDetailsDisappearing()
	{
		IsTrailerIssuesPopupVisible = false;

		StopValidating();
		TemplateSelector.OnDisappearing();

		CleaningVmStore.Instance.PropertyChanged -= OnCleaningVmStorePropertyChanged;

		// unwire clicked commands

		BeginSaveCommand = null;
		CommitSaveAndCloseCommand = null;
		CancelSaveCommand = null;

		CancelCommand = null;
		DeleteCommand = null;
	}

	public void StartValidating()
	{
		AppShell.Instance.Navigating += OnShellNavigating;
	}

	public void StopValidating()
	{
		AppShell.Instance.Navigating -= OnShellNavigating;
	}

	private void OnCleaningVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// ignore if invalid session

		if (!GlobalVm.Instance.IsLoggedIn)
		{
			return;
		}

		if (e.PropertyName.DyIsEmptyOrEquals(nameof(CleaningVmStore.VmCollection)))
		{
			// Runs on the main thread. It does nothing while this cleaning is being deleted here,
			// when it was never saved, or when it is still in the store.
			App.BeginInvokeOnMainThread(async () =>
			{
				if (_ignoreRemoval || Cleaning.Id == System.Guid.Empty || CleaningVmStore.Vms.Contains(this))
				{
					return;
				}

				// Validation is stopped before popping so that OnShellNavigating does not cancel
				// this navigation because of unsaved edits.
				StopValidating();
				await DisplayAlertAsync("Warning", "This Cleaning has been removed.", "Ok");
				await (IsPageModal ? PopModalAsync() : PopAsync());
			});
		}
	}

	private void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
	{
		// ignore if invalid session

		if (!GlobalVm.Instance.IsLoggedIn)
		{
			return;
		}

		// if changes, cancel and save first

		if (HasChanges())
		{
			App.BeginInvokeOnMainThread(DoBeginSaveAsync);
			e.Cancel();
		}
	}

	public bool Validate(out string[] errors)
	{
		// Collects every failing rule instead of stopping at the first. The temperature range
		// checks are false for a null value, so a missing temperature is reported only when it is
		// required. The duplicate-trailer rule is skipped when Trailer1 is empty.
		var errs = new List<string>();

		errs.DyAddIf(Performed > System.DateTime.Now, "Please select a Performed date that is not in the future");
		errs.DyAddIf(Lob == null, "Please select a Work Type");
		errs.DyAddIf(Trailer1Lob == null, "Please select Trailer 1");
		errs.DyAddIf(Trailer1Lob != null && Trailer2Lob == Trailer1Lob, "Trailer 2 must be different from Trailer 1");
		errs.DyAddIf(Trailer2Lob == null && Trailer2Issue != null, "Trailer 2 has an Issue but there's only one Trailer");
		errs.DyAddIf(Type == null, "Please select a Type");
		errs.DyAddIf(IsChemicalRequired && Chemical == null, "Please select a Chemical");
		errs.DyAddIf(IsTemperatureCRequired && !TemperatureC.HasValue, "Please specify a Temperature");
		errs.DyAddIf(TemperatureC < AppSettings.Instance.CleaningMinTempC, "Source temperature is too low. Please contact your dispatcher");
		errs.DyAddIf(TemperatureC > AppSettings.Instance.CleaningMaxTempC, "Source temperature is too high. Please contact your dispatcher");
		errs.DyAddIf(IsTitrationVisible && !Titration.HasValue, "Please specify a Titration");
		errs.DyAddIf(string.IsNullOrWhiteSpace(Bay), "Please specify a Bay");
		errs.DyAddIf(Location == null, "Please select a Location");

		errors = errs.ToArray();
		return errors.Length == 0;
	}

	/// <summary>
	/// Negating CompareTo sorts the newest model Performed first.
	/// </summary>
	public static System.Comparison<CleaningVm> SortComparison { get; } =
		(a, b) => -a.Cleaning.Performed.CompareTo(b.Cleaning.Performed);

	private System.Threading.Tasks.Task CloseAsync()
	{
		// Stops validation first so that the shell navigation handler does not intercept this
		// page's own pop.
		StopValidating();
		return IsPageModal ? PopModalAsync() : PopAsync();
	}

	/// <summary>
	/// Only validates and opens the trailer-issues popup; nothing is written until the popup is
	/// committed.
	/// </summary>
	private async System.Threading.Tasks.Task DoBeginSaveAsync()
	{
		if (!Validate(out var errors))
		{
			await DisplayAlertAsync("Problem With Cleaning", string.Join(System.Environment.NewLine, errors), "Go Back");
			return;
		}

		IsTrailerIssuesPopupVisible = true;
	}

	private async System.Threading.Tasks.Task DoCommitSaveAndCloseAsync()
	{
		// Validates again because the popup can change the trailer issues, which the Trailer 2
		// rule checks.
		if (!Validate(out var errors))
		{
			await Application.Current.MainPage.DisplayAlert("Problem With Cleaning", string.Join(System.Environment.NewLine, errors), "Go Back");
			return;
		}

		// show warning if issue

		if (Trailer1Issue != null || Trailer2Issue != null)
		{
			await Application.Current.MainPage.DisplayAlert("Warning!", "You MUST complete another Cleaning to resolve this Issue!", "Ok");
		}

		// UpdateModel must run before ScheduleUpsert so that the store receives the edited values.
		UpdateModel();
		ScheduleUpsert();
		await CloseAsync();
	}

	private async System.Threading.Tasks.Task DoCancelAsync()
	{
		if (!HasChanges())
		{
			await CloseAsync();
			return;
		}

		if (!await DisplayAlertAsync("Confirm", "You have unsaved changes. Do you want to abandon them?", "Yes", "No"))
		{
			return;
		}

		// Reverts the fields to the model's values before closing, so this instance no longer
		// holds the abandoned edits.
		InitFromModel();
		await CloseAsync();
	}

	private async System.Threading.Tasks.Task DoDeleteAsync()
	{
		if (!await DisplayAlertAsync("Confirm", "Are you sure you want to delete this Cleaning?", "Yes", "No"))
		{
			return;
		}

		// Set before ScheduleDelete so that the store-change handler ignores this removal while
		// the page closes normally.
		_ignoreRemoval = true;
		ScheduleDelete();
		await CloseAsync();
	}
}
