/*
 * Runs the run status picker and saves each choice to the run straight away. Main statuses and
 * substatuses (codes prefixed "_SUB_") are merged into one list, filtered to the targets allowed
 * from the current status. A pick set through CombinedStatusWithAutosave is deferred to the main
 * thread, then validated, questioned and confirmed before it is applied. Queue statuses first wait
 * for a queue reason in a popup, and the CLEAN substatus waits for a cleaning page to return. When
 * a change is refused or cancelled, the property is raised again so the picker shows the saved
 * value.
 */
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MireVel.ViewModels;

public class RunInnerStatusVm(RunVm runVm) : RunInnerVmBase(runVm)
{
	#region Lifecycle

	/// <summary>
	/// Runs each time the details page shows, including when a cleaning modal pushed by this class
	/// closes. A pending cleaning is therefore settled first.
	/// </summary>
	public override void OnRunDetailsAppearing()
	{
		Log.Debug("RunInnerStatusVm.OnRunDetailsAppearing()");

		TryCompleteCleaningStatusChange();

		// A queue request left over from an earlier visit must not be committed by the new
		// commands.
		_requestedQueueCombinedStatus = null;

		// Both commands are rebuilt here and nulled on disappearing, so bound buttons only have a
		// command while the page is visible.
		CommitQueueStatusChangeCommand = new DebouncedCommand(
			() => DoCommitQueueStatusChangeAsync());
		CancelQueueStatusChangeCommand = new DebouncedCommand(
			() => DoCancelQueueStatusChange());
	}

	public override void OnRunDetailsDisappearing()
	{
		// Closes the queue popup so it is not still open when the page shows again; the pending
		// queue request itself is cleared on appearing.
		HidePopups();

		CommitQueueStatusChangeCommand = null;
		CancelQueueStatusChangeCommand = null;
	}

	#endregion //Lifecycle
	#region Binding

	public ICommand CommitQueueStatusChangeCommand
	{
		get => _commitQueueStatusChangeCommand;
		private set => SetProperty(ref _commitQueueStatusChangeCommand, value);
	}
	private ICommand _commitQueueStatusChangeCommand;

	public ICommand CancelQueueStatusChangeCommand
	{
		get => _cancelQueueStatusChangeCommand;
		private set => SetProperty(ref _cancelQueueStatusChangeCommand, value);
	}
	private ICommand _cancelQueueStatusChangeCommand;

	#endregion //Binding

	#region Popups

	/// <summary>
	/// Shown when a queue status is picked; the commit and cancel commands close it again.
	/// </summary>
	public bool IsQueueStatusDetailsPopupVisible
	{
		get { return _isQueueStatusDetailsPopupVisible; }
		set { SetProperty(ref _isQueueStatusDetailsPopupVisible, value); }
	}
	private bool _isQueueStatusDetailsPopupVisible;

	#endregion //Popups
	#region Properties

	/// <summary>
	/// Main statuses for the run's job type and line of business, as filled by InitFromModel.
	/// </summary>
	public IEnumerable<RunStatus> Statuses { get; private set; }

	/// <summary>
	/// Subset of _allCombinedStatuses that CanTransition allows from the current main status. It is
	/// refiltered whenever Status is set.
	/// </summary>
	public IEnumerable<RunStatus> CombinedStatuses
	{
		get => _combinedStatuses;
		private set => SetProperty(ref _combinedStatuses, value);
	}
	private IEnumerable<RunStatus> _combinedStatuses;
	/// <summary>
	/// Every main status plus every non-queue-reason substatus for this run, sorted by Order.
	/// Substatus codes carry the "_SUB_" prefix.
	/// </summary>
	private IEnumerable<RunStatus> _allCombinedStatuses;

	/// <summary>
	/// Substatuses offered as queue reasons in the popup; they never appear in the combined list.
	/// </summary>
	public IEnumerable<RunStatus> QueueReasonSubStatuses { get; private set; }

	/// <summary>
	/// Setting this only schedules the change, so the getter keeps returning the old value until
	/// DoSetCombinedStatusWithAutosaveProperty stores the new one. The same instance is ignored at
	/// once.
	/// </summary>
	public RunStatus CombinedStatusWithAutosave
	{
		get => _combinedStatus;
		set
		{
			if (ReferenceEquals(value, _combinedStatus))
			{
				return;
			}

			// The counter is static and only tags log lines, so the set and the deferred run can
			// be paired up in the log.
			int seq = Interlocked.Increment(ref _seq_UNSAFE);
			Log.Debug($"CombinedStatusWithAutosave.Set() seq={seq} updating from ({_combinedStatus}, hashCode={_combinedStatus?.GetHashCode()}) to ({value}, hashCode={value.GetHashCode()})");

			// The async task is not awaited, so the setter returns before any question or alert is
			// shown.
			App.BeginInvokeOnMainThread(() => SetCombinedStatusWithAutosaveAsync(seq, value));
		}
	}
	private static int _seq_UNSAFE = 0;
	private RunStatus _combinedStatus;

	public RunStatus NextStatus
	{
		get => _nextStatus;
		set => SetProperty(ref _nextStatus, value);
	}
	private RunStatus _nextStatus;

	/// <summary>
	/// Setting Status refilters CombinedStatuses against the new code. Example: moving to PKUP
	/// drops "_SUB_FERRY", which CanTransition allows only from TPKUP, TDOFF or RTRN.
	/// </summary>
	public RunStatus Status
	{
		get => _status;
		set => SetProperty(ref _status, value, () =>
		{
			CombinedStatuses = FilterAllCombinedStatuses(_status?.Code);
		});
	}
	private RunStatus _status;

	public RunStatus SubStatus
	{
		get => _subStatus;
		set => SetProperty(ref _subStatus, value);
	}
	private RunStatus _subStatus;

	public string StatusComment
	{
		get => _statusComment;
		set => SetProperty(ref _statusComment, value);
	}
	private string _statusComment;

	/// <summary>
	/// Region of the current main status; its MinStatusOrder drives the forward-only warning in
	/// ValidateCombinedStatusChange.
	/// </summary>
	public RunStatusRegion StatusRegion { get; private set; }

	#endregion //Properties

	#region Questions

	/// <summary>
	/// Question flow for the safety checks. Each question id leads to another question or returns
	/// "_ACCEPT_" or "_CANCEL_". Every "No" answer loops back to its check until the driver accepts
	/// or cancels. For the SetCombinedStatusWithAutosave event, only LordatroOils runs moving to
	/// TPKUP, PKUP or DOFF get questions. Every other target is accepted straight away.
	/// </summary>
	private readonly QuestionSet<RunInnerStatusVm> _questions = new(
		new Question[]
		{
			new()
			{
				Id = "OilsCleanCheck",
				Title = "Check Trailers",
				Message = "Are the tanks, valves, fittings, and rubber seals clean and odour free?",
				Accept = Question.CreateGoToQuestionResponse("Yes", "OilsSealsCheck"),
				Cancel = Question.CreateGoToQuestionResponse("No", "OilsCleanCheckNo")
			},
			new()
			{
				Id = "OilsCleanCheckNo",
				Title = "IMPORTANT!",
				Message = "CIP the units until they are clean and odour free before proceeding.",
				Accept = Question.CreateGoToQuestionResponse("Ok", "OilsCleanCheck"),
				Cancel = Question.CreateReturnResultResponse("Cancel", "_CANCEL_")
			},
			new()
			{
				Id = "OilsSealsCheck",
				Title = "Check Trailers",
				Message = "Are the rubber seals fitted to the hatch and are the CIP valves closed?",
				Accept = Question.CreateReturnResultResponse("Yes", "_ACCEPT_"),
				Cancel = Question.CreateGoToQuestionResponse("No", "OilsSealsCheckNo")
			},
			new()
			{
				Id = "OilsSealsCheckNo",
				Title = "IMPORTANT!",
				Message = "Fit the seals correctly and close the CIP valves before proceeding.",
				Accept = Question.CreateGoToQuestionResponse("Ok", "OilsSealsCheck"),
				Cancel = Question.CreateReturnResultResponse("Cancel", "_CANCEL_")
			},
			new()
			{
				Id = "OilsLoadingCheck",
				Title = "Verify With Site Operator",
				Message = "Does the loading site operator accept the vehicle and Cleaning Certificate?",
				Accept = Question.CreateReturnResultResponse("Yes", "_ACCEPT_"),
				Cancel = Question.CreateGoToQuestionResponse("No", "OilsLoadingCheckNo")
			},
			new()
			{
				Id = "OilsLoadingCheckNo",
				Title = "Unable to Load",
				Message = "Please contact your dispatcher for instructions.",
				Accept = Question.CreateGoToQuestionResponse("Ok", "OilsLoadingCheck"),
				Cancel = Question.CreateReturnResultResponse("Cancel", "_CANCEL_")
			},
			new()
			{
				Id = "OilsUnloadingCheck",
				Title = "Verify With Site Operator",
				Message = "Does the receiving site operator accept the vehicle and Cleaning Certificate?",
				Accept = Question.CreateReturnResultResponse("Yes", "_ACCEPT_"),
				Cancel = Question.CreateGoToQuestionResponse("No", "OilsUnloadingCheckNo")
			},
			new()
			{
				Id = "OilsUnloadingCheckNo",
				Title = "Unable to Unload",
				Message = "Please contact your dispatcher for instructions.",
				Accept = Question.CreateGoToQuestionResponse("Ok", "OilsUnloadingCheck"),
				Cancel = Question.CreateReturnResultResponse("Cancel", "_CANCEL_")
			}
		},
		(vm, event_, arg) =>
			event_ switch
			{
				"SetCombinedStatusWithAutosave" => ((RunStatus)arg) switch
				{
					var a when a.LobId == LineOfBusiness.KnownIds.LordatroOils => a.Code switch
					{
						"TPKUP" => new Question.GoToQuestionAction(){QuestionId = "OilsCleanCheck"},
						"PKUP" => new Question.GoToQuestionAction(){QuestionId = "OilsLoadingCheck"},
						"DOFF" => new Question.GoToQuestionAction(){QuestionId = "OilsUnloadingCheck"},
						_ => new Question.ReturnResultAction() { Result = "_ACCEPT_" }
					},
					_ => new Question.ReturnResultAction() { Result = "_ACCEPT_" }
				},
				_ => null
			}
	);

	#endregion //Questions
	#region Initializing

	/// <summary>
	/// Backing fields are set directly instead of through the setters, so no autosave runs and
	/// Status does not refilter. A single change notification with an empty name then refreshes
	/// every binding.
	/// </summary>
	public override void InitFromModel()
	{
		Log.Debug($"RunInnerStatusVm.InitFromModel()");

		Statuses =
			RunStatusStore.Items
				.Where(a => (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId))
				.ToArray();

		// Each substatus is copied into a new RunStatus under its prefixed code, keeping
		// Description and Order, so both kinds sort together by Order.
		_allCombinedStatuses =
			RunSubStatusStore.Items
				.Where(a => (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId) && !RunStatus.QueueReasonSubCodes.Contains(a.Code))
				.Select(a => new RunStatus()
				{
					Code = ToCombinedStatusCode(a.Code),
					JobTypeCode = a.JobTypeCode,
					LobId = a.LobId,
					Description = a.Description,
					Order = a.Order
				})
				.Union(Statuses)
				.OrderBy(a => a.Order)
				.ToArray();

		// Filtered from the run's stored main status code, because _status is not set yet at this
		// point.
		_combinedStatuses = FilterAllCombinedStatuses(Run.StatusCode);

		QueueReasonSubStatuses =
			RunSubStatusStore.Items
				.Where(a => (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId) && RunStatus.QueueReasonSubCodes.Contains(a.Code))
				.ToArray();

		// The run's substatus wins when it is in the filtered list; otherwise the main status is
		// shown. Example: a run in NSTD with substatus WEIGH shows NSTD, since no substatus is
		// allowed from NSTD.
		var subStatusCode = !string.IsNullOrWhiteSpace(Run.SubStatusCode) ? ToCombinedStatusCode(Run.SubStatusCode) : null;
		var combinedStatus =
			_combinedStatuses.SingleOrDefault(a => (a.Code == subStatusCode)) ??
			_combinedStatuses.SingleOrDefault(a => (a.Code == Run.StatusCode));
		Log.Debug($"RunInnerStatusVm.InitFromModel() setting _combinedStatus '{_combinedStatus}' => '{combinedStatus}'");
		_combinedStatus = combinedStatus;
		Log.Debug($"RunInnerStatusVm.InitFromModel() set _combinedStatus");

		_status = RunStatusStore.Items
			.SingleOrDefault(a => ((a.Code == Run.StatusCode) && (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId)));
		// After _status, because GetNextStatus returns Status for a substatus code: leaving the
		// substatus returns to the run's main status.
		_nextStatus = GetNextStatus(combinedStatus?.Code, _combinedStatuses);
		_subStatus = RunSubStatusStore.Items
			.SingleOrDefault(a => ((a.Code == Run.SubStatusCode) && (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId)));
		_statusComment = Run.StatusComment;

		StatusRegion = Run.GetStatusRegion(_status);

		InvokePropertyChanged(string.Empty);
	}

	/// <summary>
	/// The current status always stays in the list because CanTransition returns true when both
	/// codes match.
	/// </summary>
	private RunStatus[] FilterAllCombinedStatuses(string statusCode) =>
		_allCombinedStatuses.Where(a => CanTransition(statusCode, a.Code)).ToArray();

	/// <summary>
	/// Answers whether the picker may offer toCombinedCode while the run is in main status
	/// fromCode. Substatus targets are checked against a fixed list per main status. Main targets
	/// must first pass the region check, then the edge table, where SERVICE runs get extra edges.
	/// </summary>
	private bool CanTransition(string fromCode, string toCombinedCode)
	{
		if (fromCode == toCombinedCode) { return true; }

		if (TryParseSubStatusCode(toCombinedCode, out var toSubStatusCode))
		{
			switch (fromCode)
			{
				// From queued status
				case "PKUPQ":
				case "DOFFQ":
				// From pickup active status
				case "PKUP":
				// From dropoff active status
				case "DOFF":
					// Substatuses allowed while queued, picking up or dropping off. FERRY is left
					// out of this list.
					return (toSubStatusCode == "CLEAN")
						|| (toSubStatusCode == "WEIGH")
						|| (toSubStatusCode == "DELAY")
						|| (toSubStatusCode == "REST")
						|| (toSubStatusCode == "ONITE")
						|| (toSubStatusCode == "OFFRD");

				// From transfer active status
				case "TPKUP":
				// From transfer return status
				case "TDOFF":
				// From return status
				case "RTRN":
					return (toSubStatusCode == "CLEAN")
						|| (toSubStatusCode == "WEIGH")
						|| (toSubStatusCode == "FERRY")
						|| (toSubStatusCode == "DELAY")
						|| (toSubStatusCode == "REST")
						|| (toSubStatusCode == "ONITE")
						|| (toSubStatusCode == "OFFRD");

				// From NSTD / CPLT status
				case "NSTD":
				case "CPLT":
					// Not started and completed runs take no substatus.
					return false;

				// Others
				default:
					Log.Warn($"CanTransition() encountered unexpected edge from {fromCode} to {toCombinedCode}. Returning true");
					return true;
			}
		}
		else
		{
			var fromStatus = RunStatusStore.Items
				.SingleOrDefault(a => ((a.Code == fromCode) && (a.LobId == Run.LobId) && (a.JobTypeCode == Run.JobTypeCode)));
			var toStatus = RunStatusStore.Items
				.SingleOrDefault(a => ((a.Code == toCombinedCode) && (a.LobId == Run.LobId) && (a.JobTypeCode == Run.JobTypeCode)));

			// Region rules are checked before the edge table, so a forward-only status or region
			// blocks even edges the table lists.
			if (!CanChangeRegion(fromStatus, toStatus))
			{
				return false;
			}

			// SERVICE runs get extra edges: TPKUP to TDOFF, TDOFF to TPKUP or CPLT, and CPLT to
			// TDOFF.
			var isService = Run.JobTypeCode == "SERVICE";

			switch (fromCode)
			{
				// From Not Started/NSTD status
				case "NSTD":
					return toCombinedCode == "TPKUP";

				// From transfer active status
				case "TPKUP":
					return (toCombinedCode == "NSTD")
						|| (toCombinedCode == "PKUPQ") || (toCombinedCode == "PKUP")
						|| (isService && (toCombinedCode == "TDOFF"));

				// From Queued pickup status
				case "PKUPQ":
					return (toCombinedCode == "TPKUP") || (toCombinedCode == "PKUP");

				// From Active pickup status
				case "PKUP":
					return (toCombinedCode == "TPKUP") || (toCombinedCode == "PKUPQ") || (toCombinedCode == "TDOFF");

				// From transfer return status
				case "TDOFF":
					return ((isService && (toCombinedCode == "TPKUP"))
						|| (toCombinedCode == "PKUP") || (toCombinedCode == "DOFFQ") || (toCombinedCode == "DOFF")
						|| (isService && (toCombinedCode == "CPLT")));

				// From queued dropoff status
				case "DOFFQ":
					return (toCombinedCode == "TDOFF") || (toCombinedCode == "DOFF");

				// From Active dropoff status
				case "DOFF":
					return (toCombinedCode == "TDOFF") || (toCombinedCode == "DOFFQ") || (toCombinedCode == "RTRN") || (toCombinedCode == "CPLT");

				// From return status
				case "RTRN":
					return (toCombinedCode == "DOFF") || (toCombinedCode == "CPLT");

				// From completed status
				case "CPLT":
					return ((isService && (toCombinedCode == "TDOFF"))
						|| (toCombinedCode == "DOFF") || (toCombinedCode == "RTRN"));

				// Others
				default:
					Log.Warn($"CanTransition() encountered unexpected edge from {fromCode} to {toCombinedCode}. Returning true");
					return true;
			}
		}
	}

	/// <summary>
	/// Returns false when the from status is ForwardOnly, or when its region is ForwardOnly and the
	/// target's Order is below the region's MinStatusOrder. Example: region MinStatusOrder 300
	/// blocks a target of Order 200 but allows 300. A null target or region gives a lifted
	/// comparison of false, so the change is allowed.
	/// </summary>
	private bool CanChangeRegion(RunStatus fromStatus, RunStatus toStatus)
	{
		var fromRegion = Run.GetStatusRegion(fromStatus);

		return ((fromStatus?.ForwardOnly == true)
				|| ((fromRegion?.ForwardOnly == true)
						&& (((toStatus?.Order < fromRegion?.MinStatusOrder)
							)
					)
				)
			) switch
		{
			true => false,
			false => true
		};
	}

	/// <summary>
	/// Works out the status suggested as the next step. Service and non-service runs take different
	/// paths, and only statuses in the given list can be returned, so a filtered-out target gives
	/// null.
	/// </summary>
	private RunStatus GetNextStatus(string fromCombinedCode, IEnumerable<RunStatus> combinedStatuses)
	{
		if (fromCombinedCode == null) { return null; }

		if (TryParseSubStatusCode(fromCombinedCode, out var _))
		{
			// Uses the Status property, so callers must have set _status or Status before calling
			// this.
			return Status;
		}
		else
		{
			var isService = Run.JobTypeCode == "SERVICE";

			switch (fromCombinedCode)
			{
				// From Not Started/NSTD status
				case "NSTD":
					return combinedStatuses.SingleOrDefault(a => (a.Code == "TPKUP"));

				// From active/queued transfer status
				case "TPKUP":
				case "PKUPQ":
					// Non-service runs go on to PKUP; SERVICE runs skip pickup and go to TDOFF.
					return !isService switch
					{
						true => combinedStatuses.SingleOrDefault(a => (a.Code == "PKUP")),
						false => combinedStatuses.SingleOrDefault(a => (a.Code == "TDOFF")),
					};

				// From Active pickup status
				case "PKUP":
					return combinedStatuses.SingleOrDefault(a => (a.Code == "TDOFF"));

				// From active/queued transfer return status
				case "TDOFF":
				case "DOFFQ":
					// Non-service runs go to DOFF; SERVICE runs go straight to CPLT.
					return !isService switch
					{
						true => combinedStatuses.SingleOrDefault(a => (a.Code == "DOFF")),
						false => combinedStatuses.SingleOrDefault(a => (a.Code == "CPLT")),
					};

				// From Active dropoff status
				case "DOFF":
					// FirstOrDefault with the sorted list means RTRN wins over CPLT when both are
					// present and RTRN has the lower Order.
					return combinedStatuses.FirstOrDefault(a => (a.Code == "RTRN") || (a.Code == "CPLT"));

				// From return status
				case "RTRN":
					return combinedStatuses.SingleOrDefault(a => (a.Code == "CPLT"));

				// From completed status
				case "CPLT":
					return null;

				// Others
				default:
					Log.Warn($"GetNextStatus() encountered unexpected code {fromCombinedCode}. Returning null");
					return null;
			}
		}
	}

	#endregion //Initializing

	#region RunStatus

	/// <summary>
	/// Runs on the main thread after the setter. The steps run in a fixed order: validate, show an
	/// error alert and stop on any error, ask the questions, confirm warnings, then apply or hand
	/// off through OnCombinedStatusWithAutosaveChangingAsync. Every path that does not return early
	/// ends by raising the property so the picker reverts.
	/// </summary>
	private async Task SetCombinedStatusWithAutosaveAsync(int seq, RunStatus newCombinedStatus)
	{
		// Checked again because another pick may have been applied between scheduling and this
		// run.
		if (ReferenceEquals(newCombinedStatus, _combinedStatus)) { return; }
		Log.Debug($"RunInnerStatusVm.SetCombinedStatusWithAutosaveAsync() seq={seq} updating from ({_combinedStatus}, hashCode={_combinedStatus?.GetHashCode()}) to ({newCombinedStatus}, hashCode={newCombinedStatus.GetHashCode()})");

		ValidateCombinedStatusChange(newCombinedStatus, out var errors, out var warnings);

		if (errors.Length == 0)
		{
			// Show any questions first
			var proceedAction = await _questions.HandleEventAsync(this, "SetCombinedStatusWithAutosave", newCombinedStatus);
			// Any result other than "_ACCEPT_", including null for an event with no question
			// handler, stops the change.
			var shouldProceed = proceedAction == "_ACCEPT_";

			// Show any warnings last
			if (shouldProceed)
			{
				// Proceeds only when the alert returns true; with no warnings no alert is shown.
				shouldProceed = (warnings.Length == 0)
					|| await DisplayAlertAsync("Attention", string.Join(Environment.NewLine, warnings), "Ok", "Go Back");
			}

			// Update status
			if (shouldProceed)
			{
				// A false result means the change was handed off to the queue popup or the
				// cleaning page, or refused, and it is not applied here.
				if (await OnCombinedStatusWithAutosaveChangingAsync(newCombinedStatus))
				{
					// _combinedStatus can change during the awaits above, so it is compared again.
					// SubStatus and StatusComment are cleared first so a stale queue reason or
					// comment is not saved with the new status.
					if (newCombinedStatus != _combinedStatus)
					{
						SubStatus = null;
						StatusComment = null;

						DoSetCombinedStatusWithAutosaveProperty(newCombinedStatus);
					}

					// Post-step because we bypassed normal procedure
					if (newCombinedStatus.Code == "CPLT")
					{
						// Validation stops first, or OnShellNavigating would hold the pop until after ReInit.
						RunVm.StopValidating();
						await RunVm.PopAsync();
						RunVmStore.Instance.ReInit();
					}
				}

				// Returning here skips the revert below, even when the change was handed off;
				// those paths restore the value later themselves.
				return;
			}
		}
		else
		{
			await DisplayAlertAsync("Problem With Run", string.Join(Environment.NewLine, errors), "Ok");
		}

		// Restore UI value when combined status not set
		InvokePropertyChanged(nameof(CombinedStatusWithAutosave));
	}

	/// <summary>
	/// Saves to the run before storing the field, so the new value is in place before the change
	/// notification updates the picker.
	/// </summary>
	private void DoSetCombinedStatusWithAutosaveProperty(RunStatus newCombinedStatus)
	{
		ApplyCombinedStatusAndSave(newCombinedStatus);
		_combinedStatus = newCombinedStatus;
		InvokePropertyChanged(nameof(CombinedStatusWithAutosave));
	}

	/// <summary>
	/// Returns true when the caller should apply the status now. PKUP applies at once and marks the
	/// truck's trailers as needing a clean if the run's product requires one. PKUPQ and DOFFQ open
	/// the queue popup and return false. The CLEAN substatus opens a modal cleaning page and
	/// returns false. Every other status returns true.
	/// </summary>
	private async Task<bool> OnCombinedStatusWithAutosaveChangingAsync(RunStatus newCombinedStatus)
	{
		Log.Debug($"RunInnerStatusVm.OnCombinedStatusWithAutosaveChangingAsync() newCombinedStatus={newCombinedStatus} (hashCode={newCombinedStatus.GetHashCode()})");

		if (newCombinedStatus.Code == "PKUP")
		{
			var product = Run.Products.SingleOrDefault(a => a.Id == Run.ProductId);

			if (product?.RequiresClean == true)
			{
				var truck = GlobalVm.Instance.Truck;
				TrailerLobStore.Items
					.Where(a => (a.Id == truck.Trailer1Id) || (a.Id == truck.Trailer2Id))
					.ForEach(a => a.RequiresClean = true);
			}

			return true;
		}
		else if (newCombinedStatus.Code == "PKUPQ" || newCombinedStatus.Code == "DOFFQ")
		{
			IsQueueStatusDetailsPopupVisible = true;
			// Kept until DoCommitQueueStatusChangeAsync applies it or DoCancelQueueStatusChange
			// drops it.
			_requestedQueueCombinedStatus = newCombinedStatus;
		}
		else if (TryParseSubStatusCode(newCombinedStatus.Code, out var subStatusCode) && (subStatusCode == "CLEAN"))
		{
			var lob = LobStore.Items.SingleOrDefault(a => a.Id == RunVm.Run.LobId);
			// Read back by TryCompleteCleaningStatusChange when the page reappears after the modal
			// closes.
			_requestedCleaningVm = new CleaningVm(CleaningVm.CreateCleaning(lob))
			{
				IsPageModal = true
			};
			await PushModalAsync(CleaningDetailsPage.Show(_requestedCleaningVm));
		}
		else
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Applies the queued status stashed by OnCombinedStatusWithAutosaveChangingAsync. SubStatus,
	/// chosen in the popup, is saved with it as the run's substatus. A failed check shows the error
	/// and then cancels the whole request rather than leaving the popup open.
	/// </summary>
	private async Task DoCommitQueueStatusChangeAsync()
	{
		Log.Debug("RunInnerStatusVm.DoCommitQueueStatusChangeAsync()");
		if (_requestedQueueCombinedStatus == null)
		{
			Log.Warn($"RunInnerStatusVm.DoCommitQueueStatusChangeAsync(): _requestedQueueCombinedStatus is unexpectedly null, cancelling instead");
			DoCancelQueueStatusChange();
			return;
		}

		if (!ValidateQueueStatusDetails(out var errors))
		{
			await DisplayAlertAsync("Problem With Run", string.Join(Environment.NewLine, errors), "Go Back");
			DoCancelQueueStatusChange();
			return;
		}

		HidePopups();
		DoSetCombinedStatusWithAutosaveProperty(_requestedQueueCombinedStatus);
		_requestedQueueCombinedStatus = null;
	}

	/// <summary>
	/// Drops the pending queue request and makes the picker show the stored status again.
	/// </summary>
	private void DoCancelQueueStatusChange()
	{
		Log.Debug("RunInnerStatusVm.DoCancelQueueStatusChange()");

		_requestedQueueCombinedStatus = null;
		HidePopups();

		// Restore UI value when update cancelled
		InvokePropertyChanged(nameof(CombinedStatusWithAutosave));
	}

	/// <summary>
	/// Completes a CLEAN pick once the cleaning page closes. A cleaning marked for upsert counts as
	/// added and sets the "_SUB_CLEAN" status; otherwise the picker reverts. The request is cleared
	/// either way, so this acts only once.
	/// </summary>
	private void TryCompleteCleaningStatusChange()
	{
		if (_requestedCleaningVm == null) { return; }

		if (_requestedCleaningVm.Cleaning.PendingRemoteAction == RemoteActions.Upsert)
		{
			var combinedStatusCode = ToCombinedStatusCode("CLEAN");
			// Looked up in the unfiltered list, so CLEAN can be applied even when the filtered
			// list no longer holds it.
			var cleanStatus = _allCombinedStatuses.SingleOrDefault(a => a.Code == combinedStatusCode);
			if (cleanStatus != null)
			{
				DoSetCombinedStatusWithAutosaveProperty(cleanStatus);
			}
			else
			{
				Log.CriticalError("RunInnerStatusVm failed to update status after adding cleaning");
			}
		}
		else
		{
			// Restore UI value when cleaning not directly connected
			InvokePropertyChanged(nameof(CombinedStatusWithAutosave));
		}

		_requestedCleaningVm = null;
	}

	/// <summary>
	/// Writes a combined status onto the run and schedules an upsert only when something changed. A
	/// main status replaces the status code, substatus and comment from the current SubStatus and
	/// StatusComment. A substatus changes only the substatus code and comment and keeps the main
	/// status.
	/// </summary>
	private void ApplyCombinedStatusAndSave(RunStatus combinedStatus)
	{
		Log.Debug("RunInnerStatusVm.ApplyCombinedStatusAndSave()");

		if (!TryParseSubStatusCode(combinedStatus.Code, out var subStatusCode))
		{
			if ((Run.StatusCode != combinedStatus.Code) || ((Run.SubStatusCode != SubStatus?.Code) || (Run.StatusComment != StatusComment)))
			{
				StatusRegion = Run.GetStatusRegion(combinedStatus);
				// Setting Status refilters CombinedStatuses, and that is why NextStatus at the end
				// is worked out from the new list.
				Status = combinedStatus;
				Log.Debug($"RunInnerStatusVm.ApplyCombinedStatusAndSave updating Run='{Run.GetDebugId()}' from ({Run.StatusCode}, {Run.SubStatusCode}, '{Run.StatusComment}') to ({combinedStatus.Code}, {SubStatus?.Code}, '{StatusComment}')");
				Run.StatusCode = combinedStatus.Code;
				Run.SubStatusCode = SubStatus?.Code;
				Run.StatusComment = StatusComment;
				// Records the change before the upsert is scheduled, so the saved run carries it.
				Run.AddStatusChange();
				RunVm.ScheduleUpsert();
			}
		}
		else if ((Run.SubStatusCode != subStatusCode) || (Run.StatusComment != StatusComment))
		{
			// Kept in step so the view shows the substatus now on the run.
			SubStatus = RunSubStatusStore.Items
				.SingleOrDefault(a => ((a.Code == subStatusCode) && (a.JobTypeCode == Run.JobTypeCode) && (a.LobId == Run.LobId)));

			Log.Debug($"RunInnerStatusVm.ApplyCombinedStatusAndSave updating Run='{Run.GetDebugId()}' from ({Run.SubStatusCode}, '{Run.StatusComment}') to ({subStatusCode}, '{StatusComment}')");
			Run.SubStatusCode = subStatusCode;
			Run.StatusComment = StatusComment;
			Run.AddStatusChange();
			RunVm.ScheduleUpsert();
		}

		NextStatus = GetNextStatus(combinedStatus.Code, CombinedStatuses);
	}

	private void HidePopups()
	{
		IsQueueStatusDetailsPopupVisible = false;
	}

	/// <summary>
	/// Gathers errors that block the change and warnings the driver may accept. Docket count and
	/// photo rules come from the target's region, and each docket's own messages are prefixed with
	/// its number.
	/// </summary>
	private void ValidateCombinedStatusChange(RunStatus newCombinedStatus, out string[] errors, out string[] warnings)
	{
		var errorList = new List<string>();
		var warningList = new List<string>();
		// Region rules apply only to main statuses. For a substatus newStatus is null, and so is
		// the region, so the region-based checks are skipped.
		var newStatus = TryParseSubStatusCode(newCombinedStatus.Code, out var _) ? null : newCombinedStatus;
		var newStatusRegion = Run.GetStatusRegion(newStatus);
		var docketCount = RunVm.DocketsVm.Count;
		var hasProductDocket = Run.Products.SingleOrDefault(a => a.Id == Run.ProductId)?.RequiresDocket == true;

		// Cleaning check only for CARTAGE runs moving to a main status with Order 200 to 400. It
		// is an error when the line of business forces due cleanings, and a warning otherwise.
		if ((newStatus?.Order >= 200) && (newStatus?.Order <= 400)
				&& (RunVm.Run.JobTypeCode == "CARTAGE")
				&& CleaningsVm.CalcIsCleaningDue(RunVm, out var cleaningType))
		{
			(LobStore.Items.SingleOrDefault(a => a.Id == RunVm.Run.LobId)?.ForceDueCleanings == true
					? errorList
					: warningList
			).Add("A " + (cleaningType?.Name ?? "cleaning") + " is required before loading");
		}

		// When the region is null the lifted comparisons are false, so neither docket count rule
		// adds an error.
		errorList.DyAddIf((hasProductDocket && (docketCount < newStatusRegion?.MinDocketCount)),
			$"Run must have at least {newStatusRegion?.MinDocketCount} docket(s)");
		errorList.DyAddIf((docketCount > newStatusRegion?.MaxDocketCount),
			$"Run must have at most {newStatusRegion?.MaxDocketCount} docket(s)");
		errorList.DyAddIf((RunVm.DocketsVm.DocketVms.Any(a => (a.RequirePaperPhoto || a.RequireCargoPhotos))
				&& !Run.PhotosSubmitted && (newStatusRegion?.RequirePhotosSubmitted == true)),
			"Photos have not been submitted");
		// Warns that going back will not be possible when the target is ForwardOnly, or its region
		// is ForwardOnly and starts later than the current region.
		warningList.DyAddIf((newStatus?.ForwardOnly == true) || (((newStatusRegion?.ForwardOnly == true))
						&& (newStatusRegion?.MinStatusOrder > StatusRegion?.MinStatusOrder)),
			"Are you sure you want to move to '" + newStatus?.Description + "' status? You won't be able to go back.");

		// Each docket validates against the target main status, or null for a substatus.
		RunVm.DocketsVm.DocketVms.ForEach(_ =>
		{
			if (!_.Validate(newStatus, out var childErrors, out var childWarnings))
			{
				errorList.AddRange(childErrors.Select(__ => "Docket " + _.Number + ": " + __));
				warningList.AddRange(childWarnings.Select(__ => "Docket " + _.Number + ": " + __));
			}
		});

		errors = errorList.ToArray();
		warnings = warningList.ToArray();
	}

	private bool ValidateQueueStatusDetails(out string[] errors)
	{
		var errorList = new List<string>();
		// A substatus the run was in before (WEIGH, say) is no queue reason.
		errorList.DyAddIf((SubStatus == null) || !QueueReasonSubStatuses.Contains(SubStatus), "Please select a Queue Reason");
		errors = errorList.ToArray();
		return errors.Length == 0;
	}

	/// <summary>
	/// Marks a combined code as a substatus. ToCombinedStatusCode and TryParseSubStatusCode add and
	/// strip it, e.g. "WEIGH" becomes "_SUB_WEIGH" and back.
	/// </summary>
	private const string _SubStatusPrefix = "_SUB_";
	private RunStatus _requestedQueueCombinedStatus;
	private CleaningVm _requestedCleaningVm;

	private string ToCombinedStatusCode(string subStatusCode) => _SubStatusPrefix + subStatusCode;

	/// <summary>
	/// Returns true and the bare substatus code for a prefixed code, and false with null for a main
	/// status code.
	/// </summary>
	private bool TryParseSubStatusCode(string combinedStatusCode, out string subStatusCode)
	{
		if (!combinedStatusCode.StartsWith(_SubStatusPrefix))
		{
			subStatusCode = null;
			return false;
		}

		subStatusCode = combinedStatusCode.Substring(_SubStatusPrefix.Length);
		return true;
	}

	#endregion //RunStatus
}
