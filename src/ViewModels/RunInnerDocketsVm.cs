/*
 * Lists a run's docket view models from DocketVmStore and drives adding, reviewing and photo
 * submission. While the run details page shows, it listens to the store, reloads on collection
 * changes and holds the commands. Before shell navigation it validates each docket against the run
 * status and reports the errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Pages;

namespace MireVel.ViewModels
{
	public class RunInnerDocketsVm : RunInnerVmBase, IViewOrEditVm
	{
		public ICommand AddCommand
		{
			get => _addCommand;
			private set => SetProperty(ref _addCommand, value);
		}
		
		public ICommand BeginReviewCommand
		{
			get => _beginReviewCommand;
			private set => SetProperty(ref _beginReviewCommand, value);
		}
		
		public ICommand CloseReviewCommand
		{
			get => _closeReviewCommand;
			private set => SetProperty(ref _closeReviewCommand, value);
		}
		
		public ICommand SubmitPhotosCommand
		{
			get => _submitPhotosCommand;
			private set => SetProperty(ref _submitPhotosCommand, value);
		}

		
		public RunInnerDocketsVm[] ThisArray => _thisArray;

		public DocketVm[] DocketVms
		{
			get => _docketVms;
			private set => SetProperty(ref _docketVms, value, onUpdated:
				() =>
				{
					// Update dependent properties when DocketVms is set
					InvokePropertyChanged(nameof(IsAddButtonVisible));
					InvokePropertyChanged(nameof(IsReviewButtonVisible));
					InvokePropertyChanged(nameof(IsSubmitPhotosButtonVisible));
				});
		}

		/// <summary>
		/// Hidden when there is no product, after photos are submitted, or once the count reaches
		/// the region's maximum. With no status region the maximum is 0, so the button is never
		/// shown.
		/// </summary>
		public bool IsAddButtonVisible => 
			Run.ProductId.HasValue && 
			!Run.PhotosSubmitted &&
			Count < (RunVm.StatusVm.StatusRegion?.MaxDocketCount ?? 0);

		public bool IsReviewButtonVisible =>
			Count > 0 &&
			Run.LobId != LineOfBusiness.KnownIds.LordatroMilk &&
			Run.LobId != LineOfBusiness.KnownIds.LordatroOils &&
			Run.LobId != LineOfBusiness.KnownIds.LordatroWine &&  
			Run.LobId != LineOfBusiness.KnownIds.CalleriaMilk; 
		
		public bool IsSubmitPhotosButtonVisible
		{
			get
			{
				if (Run.PhotosSubmitted || Count <= 0)
					return false;
				
				// Every docket must show some thumbnail and have its first cargo photo and paper
				// photo wherever those are required. For example, one docket that requires a paper
				// photo but has a null PaperThumb hides the button.
				return DocketVms.All(
					_ => _.IsAnyThumbVisible &&
					     (!_.RequireCargoPhotos || _.CargoThumbs[0] != null) &&
					     (!_.RequirePaperPhoto || _.PaperThumb != null));
			}
		}
		
		public int Count => DocketVms.Count();

		public bool CanEdit => false;

		public ViewOrEditVmTemplateSelector ReviewTemplateSelector { get; } = new ();

		DocketVm[] _docketVms = Array.Empty<DocketVm>();
		
		private ICommand _addCommand;
		private ICommand _beginReviewCommand;
		private ICommand _closeReviewCommand;
		private ICommand _submitPhotosCommand;
		private readonly RunInnerDocketsVm[] _thisArray;
		/// <summary>
		/// Counts appearances minus disappearances, floored at zero; it is used only in the debug
		/// log.
		/// </summary>
		private int _rdCount;
		
		public RunInnerDocketsVm(RunVm runVm)
			: base(runVm)
		{
			_thisArray = new[] { this };
		}

		public override void OnRunDetailsAppearing()
		{
			_rdCount++;
			Log.Debug($"<!> RunInnerDocketsVm.OnRunDetailsAppearing() count={_rdCount}");
			
			UpdateItems();
			
			// The handler is removed in OnRunDetailsDisappearing, so appear and disappear calls
			// must come in pairs or the handler gets added more than once.
			DocketVmStore.Instance.PropertyChanged += OnDocketVmStorePropertyChanged;
			{
				AddCommand = new DebouncedCommand(() => DoAddAsync());
				BeginReviewCommand = new DebouncedCommand(() => PushModalAsync(RunDocketsReviewPage.Show(this)));
				SubmitPhotosCommand = new DebouncedCommand(() => DoSubmitPhotosAsync());
			}
		}
		
		public override void OnRunDetailsDisappearing()
		{
			_rdCount = Math.Max(_rdCount - 1, 0);
			Log.Debug($"<!> RunInnerDocketsVm.OnRunDetailsDisappearing() count={_rdCount}");
			
			DocketVmStore.Instance.PropertyChanged -= OnDocketVmStorePropertyChanged;
			{
				AddCommand = null;
				BeginReviewCommand = null;
				SubmitPhotosCommand = null;
			}
			DocketVms.ForEach(_ => _.OnRunDetailsDisappearing());
		}

		public void OnRunDocketsReviewAppearing()
		{
			ReviewTemplateSelector.OnAppearing();
			CloseReviewCommand = new DebouncedCommand(() => PopModalAsync());
		}

		public void OnRunDocketsReviewDisappearing()
		{
			ReviewTemplateSelector.OnDisappearing();
			CloseReviewCommand = null;
		}
		
		public override async Task<bool> OnShellNavigatingAsync()
		{
			var errorList = new List<string>();
			DocketVms.ForEach(_ =>
			{
				// Collects every error from every docket, each prefixed with the docket number,
				// such as "Docket 2: " followed by the message. The second out value is discarded.
				if (!_.Validate(RunVm.StatusVm.Status, out var errors, out var _))
					errorList.AddRange(errors.Select(__ => $"Docket {_.Number}: {__}"));
			});
			
			if (errorList.Count > 0)
			{
				var error = string.Join(Environment.NewLine, errorList);
				
				await DisplayAlertAsync("Problem With Run", error, "Go Back");
				return false;
			}

			return true;
		}
		
		public void OnRunDocketsReviewBinding(RunDocketsReviewPage page)
		{
			ReviewTemplateSelector.Page = page;
		}
		
		public override void InitFromModel()
		{
			Log.Debug("RunDocketsVm.InitFromModel()");
			
			UpdateItems();
		}

		public void LinkToDockets()
		{
			var newVms = DocketVmStore.GetDocketVms(Run).ToArray();
			// Reloads only when the store's list differs from the held one in length or in the
			// identity of any element at the same index.
			bool isChanged = (newVms.Length != DocketVms.Length);
			if (!isChanged)
			{
				for (int i = 0; i < newVms.Length; i++)
				{
					if (ReferenceEquals(newVms[i], DocketVms[i])) continue;
					isChanged = true;
					break;
				}
			}
			if (isChanged) InitFromModel();
		}
		
		private void OnDocketVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_string.DyIsEmptyOrEquals(e.PropertyName, nameof(DocketVmStore.VmCollection))) UpdateItems();
		}

		void UpdateItems()
		{
			// The old dockets are told they disappear before the array is replaced, and the new
			// ones are told they appear afterwards.
			DocketVms.ForEach(_ => _.OnRunDetailsDisappearing());
			DocketVms = DocketVmStore.GetDocketVms(Run).ToArray();
			DocketVms.ForEach(_ => _.OnRunDetailsAppearing());
		}

		Task DoAddAsync()
		{
			// Builds the docket from the run and the last docket's model, or from null when there
			// are none. The new view model is pushed for editing but is not added to DocketVms
			// here.
			var docketVm = new DocketVm(RunVm, DocketVm.CreateDocket(Run, _docketVms.LastOrDefault()?.Docket));
			return PushAsync(DocketDetailsPage.Show(docketVm));
		}
		
		async Task DoSubmitPhotosAsync()
		{
			var confirmed = await DisplayAlertAsync(
				"Confirm",
				"Are you sure you want to submit these photos? You will not be able to change, add, or delete any dockets or photos afterwards!",
				"Ok",
				"Cancel");
			
			if (confirmed)
			{
				// Marking the run submitted makes both flags false, hiding the add and submit
				// buttons, before the upsert is scheduled.
				Run.PhotosSubmitted = true;
				InvokePropertyChanged(nameof(IsAddButtonVisible));
				InvokePropertyChanged(nameof(IsSubmitPhotosButtonVisible));
				RunVm.ScheduleUpsert();
			}
		}
	}
}
