/*
 * Lists the runs that repeat a root run and offers two confirmed actions on that root: add another
 * repetition, or stop repeating. Both commands exist only while the current-work view is shown,
 * being built in OnCurrentWorkAppearing and cleared in OnCurrentWorkDisappearing, and both need
 * the last listed run to have status "CPLT". A new repetition is a JSON copy of the root, moved to
 * start at the latest of its repetitions' ends, the root's end and now, with its other times taken
 * from the root's recurrence offsets. It is then scheduled for upsert and opened on the details
 * page.
 */
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using Microsoft.Maui.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace MireVel.ViewModels
{
	public class RunRecurrenceVm : VmBase, CurrentWorkVm.IInnerVm
	{
		private RunVm[] _items = [];
		private ICommand _addRecurrenceCommand;
		private ICommand _completeRecurrencesCommand;
		private bool _isLastRecurrenceOfRootRun;

		public ICommand AddRecurrenceCommand
		{
			get => _addRecurrenceCommand;
			private set => SetProperty(ref _addRecurrenceCommand, value);
		}
		public ICommand CompleteRecurrencesCommand
		{
			get => _completeRecurrencesCommand;
			private set => SetProperty(ref _completeRecurrencesCommand, value);
		}
		public RunVm[] Items
		{
			get => _items;
			// Both commands read the last item, so a new array makes them re-check CanExecute; the
			// null-conditional covers the time when the commands are cleared.
			set => SetProperty(ref _items, value, () =>
			{
				InvokePropertyChanged(nameof(AreButtonsVisible));
				((DebouncedCommand)AddRecurrenceCommand)?.ChangeCanExecute();
				((DebouncedCommand)CompleteRecurrencesCommand)?.ChangeCanExecute();
			});
		}
		public bool IsLastRecurrenceOfRootRun
		{
			get => _isLastRecurrenceOfRootRun;
			set => SetProperty(ref _isLastRecurrenceOfRootRun, value, () => InvokePropertyChanged(nameof(AreButtonsVisible)));
		}
		/// <summary>
		/// The buttons show only on the last repetition of the root run, and only until the root is
		/// marked completed.
		/// </summary>
		public bool AreButtonsVisible => IsLastRecurrenceOfRootRun && !RootRunVm.Run.RecursCompleted;
		/// <summary>
		/// Null when Items is empty, which keeps both commands from executing.
		/// </summary>
		private Run LastRun => Items.LastOrDefault()?.Run;
		public RunVm RootRunVm { get; }
		public StackItemTemplateSelector TemplateSelector { get; }

		public RunRecurrenceVm(RunVm rootRunVm, StackItemTemplateSelector templateSelector)
		{
			RootRunVm = rootRunVm;
			TemplateSelector = templateSelector;
		}

		public void OnCurrentWorkAppearing()
		{
			// Each item is taken through disappear and then appear, so its EditCommand is dropped
			// and rebuilt.
			_IEnumerable.ForEach(Items, a =>
			{
				a.OnCurrentWorkDisappearing();
				a.OnCurrentWorkAppearing();
			});

			// Adding also needs RecursUntil to be later than the next start; a null RecursUntil
			// makes the comparison false. For example, with the latest end at 10:00 and
			// RecursUntil at 10:00, no more can be added.
			AddRecurrenceCommand = new DebouncedCommand(() => DoAddRecurrenceAsync(), () => LastRun?.StatusCode == "CPLT"
				&& RootRunVm.Run.RecursUntil > GetNextRecurrenceStart());
			CompleteRecurrencesCommand = new DebouncedCommand(() => DoCompleteRecurrencesAsync(), () => LastRun?.StatusCode == "CPLT");
		}

		public void OnCurrentWorkDisappearing()
		{
			AddRecurrenceCommand = null;
			CompleteRecurrencesCommand = null;
			_IEnumerable.ForEach(Items, a => a.OnCurrentWorkDisappearing());
		}

		private async Task DoAddRecurrenceAsync()
		{
			if (await DisplayAlertAsync("Confirm", "Are you sure you want to do this run again?", "Yes", "No"))
			{
				RunVm runVm = new(CreateRecurrence());
				runVm.ScheduleUpsert();
				await PushAsync(RunDetailsPage.Show(runVm));
			}
		}

		private async Task DoCompleteRecurrencesAsync()
		{
			if (await DisplayAlertAsync("Confirm", "Are you sure you don't want to do this run any more?", "Yes", "No"))
			{
				// AreButtonsVisible reads this flag from the root, so setting it hides the
				// buttons; the root is then scheduled for upsert.
				RootRunVm.Run.RecursCompleted = true;
				RootRunVm.ScheduleUpsert();
				InvokePropertyChanged(nameof(AreButtonsVisible));
			}
		}

		private Run CreateRecurrence()
		{
			// The serialize and deserialize round trip gives a separate Run, so the edits below
			// leave the root's Run untouched.
			Run run = JsonConvert.DeserializeObject<Run>(JsonConvert.SerializeObject(RootRunVm.Run));
			DateTimeOffset start = GetNextRecurrenceStart();
			run.MireVelId = Guid.NewGuid();
			// An empty Id together with a fresh MireVelId marks the copy as not yet on the
			// server.
			run.Id = Guid.Empty;
			run.Start = start;
			// Times chain from the start, and a missing offset counts as zero. For example, a
			// 09:00 start with offsets of 15, 30, 10 and 5 minutes gives pickup 09:15, dropoff
			// start 09:45, dropoff 09:55 and end 10:00.
			run.Pickup = start.AddMinutes(RootRunVm.Run.RecurrenceStartToPickupMins.GetValueOrDefault());
			run.DropoffStart = run.Pickup.AddMinutes(RootRunVm.Run.RecurrencePickupToDropoffStartMins.GetValueOrDefault());
			run.Dropoff = run.DropoffStart.Value.AddMinutes(RootRunVm.Run.RecurrenceDropoffStartToDropoffMins.GetValueOrDefault());
			run.End = run.Dropoff.AddMinutes(RootRunVm.Run.RecurrenceDropoffToEndMins.GetValueOrDefault());
			// Recurrence settings are cleared so the copy does not act as a root itself;
			// RecurrenceOf links it back to the root's Id.
			run.RecursUntil = null;
			run.RecurrenceStartToPickupMins = null;
			run.RecurrencePickupToDropoffStartMins = null;
			run.RecurrenceDropoffStartToDropoffMins = null;
			run.RecurrenceDropoffToEndMins = null;
			run.RecursCompleted = false;
			run.RecurrenceOf = RootRunVm.Run.Id;
			run.StatusCode = "NSTD";
			run.SubStatusCode = null;
			run.StatusComment = null;
			run.StatusChanges = null;
			return run;
		}

		private DateTimeOffset GetNextRecurrenceStart()
		{
			// Union also drops duplicate values, and null ends are filtered out. Because the
			// current time is always included, the set is never empty and a new repetition never
			// starts in the past.
			IEnumerable<DateTimeOffset?> ends = RunVmStore.AllVms
				.Where(a => a.Run.RecurrenceOf == RootRunVm.Run.Id)
				.Select(a => (DateTimeOffset?)a.Run.End)
				.Union([RootRunVm.Run.End, DateTimeOffset.Now])
				.Where(a => a.HasValue);
			return ends.Max().Value;
		}
	}
}
