/*
 * View model for one run, shown both in the current-work list and on its details page. It owns
 * three panel view models, held in InnerVms, and setting Run hands that same Run to each panel and
 * raises a change for every property. While the details page is shown it listens to the store and
 * to Shell navigation: a run that disappears from the store closes the page with a warning, and a
 * back navigation is held until every panel agrees. Saving and deleting go through the store's
 * scheduled operations.
 */
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using MireVel.DataTemplateSelectors;

namespace MireVel.ViewModels
{
	public class RunVm : VmBase, CurrentWorkVm.IInnerVm, IUpdateableVm
	{
		private ICommand _editCommand;
		private ICommand _closeCommand;
		private Run _run;
		/// <summary>
		/// Set only when the page is opened from the list through EditCommand, and consumed by the
		/// next OnDetailsAppearingAsync, so the start warnings show once per opening.
		/// </summary>
		private bool _checkWarningsOnNextAppearance = false;
		/// <summary>
		/// Appearances minus disappearances, floored at zero; it is used only in the debug log.
		/// </summary>
		private int _dCount = 0;

		public ICommand EditCommand
		{
			get => _editCommand;
			private set => SetProperty(ref _editCommand, value);
		}
		public ICommand CloseCommand
		{
			get => _closeCommand;
			private set => SetProperty(ref _closeCommand, value);
		}

		public RunInnerDetailsVm DetailsVm { get; }
		public RunInnerStatusVm StatusVm { get; }
		public RunInnerDocketsVm DocketsVm { get; }

		public Run Run
		{
			get => _run;
			set => SetProperty(ref _run, value, InitFromModel);
		}

		public IUpdateable Item => Run;

		/// <summary>
		/// A completed run is read-only, and so is any run whose model gives a non-blank
		/// ReadOnlyMessage.
		/// </summary>
		public bool IsReadOnly => Run.StatusCode == "CPLT" || !string.IsNullOrWhiteSpace(ReadOnlyMessage);

		public string ReadOnlyMessage => Run.StatusCode == "CPLT"
			? "This Run has been completed."
			: Run.ReadOnlyMessage;

		public string TruckConfiguration => DetailsVm.TruckConfiguration;

		public bool IsCrewVisible => !string.IsNullOrWhiteSpace(CrewName);

		public string CrewName => Run.CrewName;

		/// <summary>
		/// A cartage run from "Depot" to "Mill" is titled "Depot → Mill"; every other job type
		/// shows only the dropoff name.
		/// </summary>
		public string Title => Run.JobTypeCode == "CARTAGE"
			? $"{DetailsVm.PickupName} → {DetailsVm.DropoffName}"
			: $"Service at {DetailsVm.DropoffName}";

		public RunInnerVmTemplateSelector InnerTemplateSelector { get; } = new();
		public ObservableCollection<RunInnerVmBase> InnerVms { get; } = [];

		public RunVm(Run run)
		{
			DetailsVm = new RunInnerDetailsVm(this);
			StatusVm = new RunInnerStatusVm(this);
			DocketsVm = new RunInnerDocketsVm(this);
			InnerVms.Add(DetailsVm);
			InnerVms.Add(StatusVm);
			InnerVms.Add(DocketsVm);
			// Assigned after the three panels are added, so that InitFromModel can pass the Run to
			// each of them.
			Run = run;
			StatusVm.PropertyChanged += OnStatusVmPropertyChanged;
			// The selector uses the status panel to pick templates, and it is rebound when
			// CombinedStatusWithAutosave changes.
			InnerTemplateSelector.StatusVm = StatusVm;
		}

		public void ScheduleUpsert()
		{
			RunVmStore.Instance.ScheduleUpsert(this);
		}

		public void ScheduleDelete()
		{
			RunVmStore.Instance.ScheduleDelete(this);
		}

		public void OnDetailsBinding(RunDetailsPage page)
		{
			InnerTemplateSelector.Page = page;
		}

		public void OnCurrentWorkAppearing()
		{
			EditCommand = new DebouncedCommand(() =>
			{
				_checkWarningsOnNextAppearance = true;
				return PushAsync(RunDetailsPage.Show(this));
			});
		}

		public void OnCurrentWorkDisappearing()
		{
			EditCommand = null;
		}

		public async Task OnDetailsAppearingAsync()
		{
			_dCount++;
			Log.Debug($"<!> RunVm.OnDetailsAppearing() count={_dCount}");
			_IEnumerable.ForEach(InnerVms, a => a.OnRunDetailsAppearing());
			StartValidating();
			InnerTemplateSelector.OnAppearing();
			// This handler is added on each appearance and removed on each disappearance, so the
			// two have to come in pairs to keep a single subscription.
			RunVmStore.Instance.PropertyChanged += OnRunVmStorePropertyChanged;
			CloseCommand = new DebouncedCommand(() => PopAsync());
			if (_checkWarningsOnNextAppearance)
			{
				if (!IsReadOnly)
				{
					// Warn if another Run is the current one on the list.
					//
					RunVm currentWorkVm = RunVmStore.VisibleVms.FirstOrDefault(a => a.Run.StatusCode != "CPLT");
					if (currentWorkVm != null)
					{
						if (currentWorkVm == this)
						{
							// Warn if this Run is not likely to start soon
							// and it's 'Not Started'.
							//
							if (currentWorkVm.DetailsVm.Start > DateTimeOffset.Now.AddMinutes(AppSettings.Instance.RunWarningMinutes)
								&&
								currentWorkVm.StatusVm.Status.Code == "NSTD")
							{
								// The alert runs on the main thread, and a false answer pops the
								// page.
								if (!await App.InvokeOnMainThreadAsync(() => DisplayAlertAsync(
									"Caution",
									$"Check the selected Truck and Run before starting. This Run is scheduled to start in more than {AppSettings.Instance.RunWarningMinutes} minutes.",
									"Ok",
									"Go Back")))
								{
									await PopAsync();
								}
							}
						}
						else
						{
							if (!await App.InvokeOnMainThreadAsync(() => DisplayAlertAsync(
									"Caution",
									"This is not the current Run on your list.",
									"Ok",
									"Go Back")))
							{
								await PopAsync();
							}
						}
					}
				}
				// Cleared whether or not a warning was shown, including for read-only runs.
				_checkWarningsOnNextAppearance = false;
			}
		}

		public void OnDetailsDisappearing()
		{
			_dCount = Math.Max(_dCount - 1, 0);
			Log.Debug($"<!> RunVm.OnDetailsDisappearing() count={_dCount}");
			StopValidating();
			InnerTemplateSelector.OnDisappearing();
			RunVmStore.Instance.PropertyChanged -= OnRunVmStorePropertyChanged;
			CloseCommand = null;
			_IEnumerable.ForEach(InnerVms, a => a.OnRunDetailsDisappearing());
		}

		public void StartValidating()
		{
			AppShell.Instance.Navigating += OnShellNavigating;
		}

		public void StopValidating()
		{
			AppShell.Instance.Navigating -= OnShellNavigating;
		}

		public void LinkToDockets()
		{
			DocketsVm.LinkToDockets();
		}

		private void InitFromModel()
		{
			Log.Debug("RunVm.InitFromModel()");
			// Every panel gets the same Run object, which triggers its InitFromModel; the empty
			// property name then tells bindings that all properties changed.
			_IEnumerable.ForEach(InnerVms, a => a.Run = Run);
			InvokePropertyChanged(string.Empty);
		}

		private void OnRunVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Store and navigation events are ignored while logged out.
			if (!GlobalVm.Instance.IsLoggedIn)
			{
				return;
			}
			if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(RunVmStore.VmCollection)))
			{
				App.BeginInvokeOnMainThread(async () =>
				{
					// A run with an empty Id, which is not yet on the server, leaves its page
					// open.
					if (Run.Id != Guid.Empty
						&& !RunVmStore.VisibleVms.Contains(this))
					{
						// Unsubscribing first keeps OnShellNavigating from cancelling the PopAsync
						// below.
						StopValidating();
						await DisplayAlertAsync("Warning", "This Run has been removed.", "Ok");
						await PopAsync();
					}
				});
			}
		}

		private void OnShellNavigating(object sender, ShellNavigatingEventArgs e)
		{
			if (!GlobalVm.Instance.IsLoggedIn)
			{
				return;
			}
			// A back navigation is always cancelled here and redone once every panel agrees; any
			// panel returning false keeps the page open. Going back to the list is a PopToRoot.
			if (e.Source is ShellNavigationSource.Pop or ShellNavigationSource.PopToRoot)
			{
				App.BeginInvokeOnMainThread(async () =>
				{
					foreach (RunInnerVmBase a in InnerVms)
					{
						if (!await a.OnShellNavigatingAsync())
						{
							return;
						}
					}
					// Unsubscribing before popping lets the repeated pop go through instead of
					// being cancelled again.
					StopValidating();
					await PopAsync();
				});

				// Cancel runs before the queued work, so the original navigation never completes,
				// and only PopAsync above can close the page.
				e.Cancel();
			}
		}

		private void OnStatusVmPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(RunInnerStatusVm.CombinedStatusWithAutosave)))
			{
				Log.Debug($"RunVm.OnStatusVmPropertyChanged() rebinding (e.PropertyName='{e.PropertyName}')");
				InnerTemplateSelector.Rebind();
			}
		}

		public static IEnumerable<RunVm> GetRunVmsForTrailer(IEnumerable<RunVm> runVms, Guid trailerId)
		{
			// A run matches if the trailer is in either trailer slot.
			return runVms.Where(a => a.Run.Trailer1Id == trailerId || a.Run.Trailer2Id == trailerId);
		}

		/// <summary>
		/// Orders runs by pickup time, earliest first.
		/// </summary>
		public static Comparison<RunVm> SortComparison { get; } = new(
			(a, b) => a.Run.Pickup.CompareTo(b.Run.Pickup));
	}
}
