/*
 * Backs a page that lists inspections grouped by year, with reload and add commands, and offers
 * static checks for whether a trailer inspection is due. OnAppearing rebuilds the list, subscribes
 * to the GlobalVm and InspectionVmStore change events and creates both commands. OnDisappearing
 * undoes each of those steps, so the two calls must stay paired. A store change to VmCollection
 * rebuilds the list, and an IsBusy change re-evaluates whether reload can run.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

using MireVel.DataTemplateSelectors;
using MireVel.Extensions;
using MireVel.Models.Bd2Api;
using MireVel.Pages;

namespace MireVel.ViewModels;

public class InspectionsVm : VmBase {
	#region Properties

	public ICommand ReloadCommand {
		get { return this._reloadCommand; }

		private set { this.SetProperty(ref this._reloadCommand, value); }
	}
	private ICommand _reloadCommand;

	public ICommand AddCommand {
		get { return this._addCommand; }

		private set { this.SetProperty(ref this._addCommand, value); }
	}
	private ICommand _addCommand;

	public IEnumerable<Object> Items {
		get { return this._items; }

		private set { this.SetProperty(ref this._items, value); }
	}
	private IEnumerable<Object> _items = Array.Empty<Object>();

	/// <summary>
	/// Computed, so its change notification is raised by hand when GlobalVm reports IsLoading.
	/// </summary>
	public Boolean IsAddButtonVisible => !GlobalVm.Instance.IsLoading;

	public StackItemTemplateSelector TemplateSelector { get; } = new();
	#endregion

	#region Constructor

	public InspectionsVm(InspectionsPage page) {
		this.TemplateSelector.Page = page;
	}
	#endregion

	#region Methods

	public void OnAppearing() {
		this.UpdateItems();

		this.TemplateSelector.OnAppearing();
		GlobalVm.Instance.PropertyChanged += this.OnGlobalVmPropertyChanged;
		InspectionVmStore.Instance.PropertyChanged += this.OnInspectionVmStorePropertyChanged;
		// Both commands are rebuilt on every appearance and cleared on disappearance; reload is
		// disabled while GlobalVm is busy.
		this.ReloadCommand = new DebouncedCommand(() => GlobalVm.Instance.ReloadTruckDataAsync(), () => !GlobalVm.Instance.IsBusy);
		this.AddCommand = new DebouncedCommand(() => this.DoAddAsync());
	}

	public void OnDisappearing() {
		this.TemplateSelector.OnDisappearing();
		GlobalVm.Instance.PropertyChanged -= this.OnGlobalVmPropertyChanged;
		InspectionVmStore.Instance.PropertyChanged -= this.OnInspectionVmStorePropertyChanged;
		this.ReloadCommand = null;
		this.AddCommand = null;

		this.Items.OfType<InspectionVm>().ForEach(a => a.OnInspectionsDisappearing());
	}

	public static Boolean CalcIsInspectionDue(RunVm runVm) {
		return InspectionsVm.CalcIsInspectionDue([runVm]);
	}
	public static Boolean CalcIsInspectionDue() {
		// Only runs picked up before now plus the lookahead count; with 12 hours at 08:00, pickups
		// before 20:00 are checked.
		DateTimeOffset maxPickup = DateTimeOffset.Now + TimeSpan.FromHours(AppSettings.Instance.InspectionDueMaxLookaheadHrs);
		return InspectionsVm.CalcIsInspectionDue(RunVmStore.AllVms.Where(a => a.Run.Pickup < maxPickup));
	}
	/// <summary>
	/// Checks each distinct LOB once and skips LOBs that are missing from LobStore or cannot be
	/// inspected, so an empty run list yields false.
	/// </summary>
	private static Boolean CalcIsInspectionDue(IEnumerable<RunVm> runVms) {
		Truck truck = GlobalVm.Instance.Truck;

		foreach (Guid lobId in runVms.Select(a => a.Run.LobId).Distinct()) {
			LineOfBusiness? lob = LobStore.Items.SingleOrDefault(a => a.Id == lobId);
			if (lob?.CanInspect != true) {
				continue;
			}
			if (InspectionsVm.CalcIsTrailerInspectionDue(truck.Trailer1Id, lob.Id)
				|| InspectionsVm.CalcIsTrailerInspectionDue(truck.Trailer2Id, lob.Id)
			) {
				return true;
			}
		}
		return false;
	}
	public static Boolean CalcIsTrailerInspectionDue(Guid? trailerId, Guid lobId) {
		// A trailer without an inspectable pairing for this LOB is never due.
		TrailerLob? tLob = TrailerLobStore.Items.SingleOrDefault(a => a.Id == trailerId && a.LobId == lobId);
		if (tLob?.CanInspect != true) {
			return false;
		}
		// Takes the latest inspection naming the trailer in either slot, whatever its LOB; the
		// trailer is due if there is none or that one has expired.
		InspectionVm? inspectionVm = InspectionVmStore.Vms
			.Where(a => ((a.Trailer1Id == trailerId) || (a.Trailer2Id == trailerId)))
			.OrderByDescending(a => a.Performed)
			.FirstOrDefault();
		return (inspectionVm == null) || inspectionVm.IsExpired;
	}

	private void OnGlobalVmPropertyChanged(Object sender, PropertyChangedEventArgs e) {
		if (_string.DyIsEmptyOrEquals(e.PropertyName, "IsLoading")) {
			this.InvokePropertyChanged("IsAddButtonVisible");
		}
		if (_string.DyIsEmptyOrEquals(e.PropertyName, "IsBusy")) {
			// The command is null after disappearing, hence the null check; CanExecute changes are
			// raised on the main thread.
			App.BeginInvokeOnMainThread(() => {
				((DebouncedCommand?) this.ReloadCommand)?.ChangeCanExecute();
			});
		}
	}

	private void OnInspectionVmStorePropertyChanged(Object sender, PropertyChangedEventArgs e) {
		if (_string.DyIsEmptyOrEquals(e.PropertyName, "VmCollection")) {
			this.UpdateItems();
		}
	}
	private void UpdateItems() {
		// Tells the old items they are leaving before they are replaced, so each item gets
		// matching appearing and disappearing calls.
		this.Items.OfType<InspectionVm>().ForEach(a => a.OnInspectionsDisappearing());

		List<Object> items = [];
		// Inserts a 1 January DateTime header before each local-time year group, e.g. [2023-01-01,
		// 2023 items…, 2024-01-01, 2024 items…].
		InspectionVmStore.Vms.GroupBy(a => a.Inspection.Performed.ToLocalTime().Year).ForEach(a => {
			items.Add(new DateTime(a.Key, 1, 1));
			items.AddRange(a);
		});
		this.Items = items.ToArray();
		this.Items.OfType<InspectionVm>().ForEach(a => a.OnInspectionsAppearing());
	}
	private async Task DoAddAsync() {
		// Without a truck the page is not shown; the error is only logged.
		if (GlobalVm.Instance.Truck == null) {
			Log.Error($"{nameof(InspectionsVm)}.{nameof(DoAddAsync)}() called with no truck selected");
			Log.SetDiagnosticsAutoMailPending(false);
			return;
		}
		LineOfBusiness?[] lobs = LobStore.Items
			.Where(a => a.CanInspect)
			.ToArray();

		// Add an inspection; assign the LOB if there is only one that can be inspected
		InspectionVm vm = new(InspectionVm.CreateInspection(lobs.Count() == 1 ? lobs.Single() : null));

		await this.PushAsync(InspectionDetailsPage.Show(vm));
	}
	#endregion
}
