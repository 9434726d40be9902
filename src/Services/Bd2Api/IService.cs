/*
 * Declares result codes and the asynchronous contract for the remote service. It covers login, a
 * three-step password reset (begin, continue, commit), credential and token changes, truck data
 * reads and per-type updates. Upsert and delete outcomes come back through settable callbacks
 * rather than return values. Online state changes are signalled through OnIsOnlineChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MireVel.Models.Bd2Api;
using MireVel.Models.ServiceResults;

namespace MireVel.Services.Bd2Api {
	/// <summary>
	/// Each result enum here lists OK first, so its default value, zero, is OK.
	/// </summary>
	public enum ResultCodes {
		OK,
		UNAUTHORIZED,
		BAD_REQUEST
	}

	public enum BeginResetPasswordResultCodes {
		OK,
		FAILED_OBSOLETE,
		FAILED_OS_OBSOLETE,
		FAILED,
	}

	public enum LogInResultCodes {
		OK,
		FAILED_EXPIRED,
		FAILED_OBSOLETE,
		FAILED_OS_OBSOLETE,
		FAILED
	}

	/// <summary>
	/// NONE is 0 and PRELIMINARY is 1, so a value can be tested with HasFlag(PRELIMINARY); testing
	/// for NONE that way is always true.
	/// </summary>
	[Flags]
	public enum UpdateOptions {
		NONE,
		PRELIMINARY,
	}

	public interface IService {
		bool IsOnline { get; }

		Action OnIsOnlineChanged { get; set; }

		/// <summary>
		/// Each upsert callback receives two items of its type plus the options. Each is a single
		/// settable delegate, so assigning with = replaces any earlier handler.
		/// </summary>
		Action<Run, Run, UpdateOptions> OnRunUpsertComplete { get; set; }
		Action<Docket, Docket, UpdateOptions> OnDocketUpsertComplete { get; set; }
		Action<Cleaning, Cleaning, UpdateOptions> OnCleaningUpsertComplete { get; set; }
		Action<Inspection, Inspection, UpdateOptions> OnInspectionUpsertComplete { get; set; }

		/// <summary>
		/// Delete callbacks receive a string rather than the item.
		/// </summary>
		Action<string, UpdateOptions> OnDocketDeleteComplete { get; set; }
		Action<string, UpdateOptions> OnCleaningDeleteComplete { get; set; }
		Action<string, UpdateOptions> OnInspectionDeleteComplete { get; set; }

		void Init(string tenantCode, string usernameAndClusterAlias);
		Task<LogInResultCodes> LogInAsync(Login login);
		Task<BeginResetPasswordResultCodes> BeginResetPasswordAsync(ResetPasswordBegin value);
		Task<ContinueResetPasswordResult> ContinueResetPasswordAsync(ResetPasswordContinue value);
		Task<CommitResetPasswordResult> CommitResetPasswordAsync(ResetPasswordCommit value);
		Task GoOnlineAsync();
		void Purge();

		Task<ResultCodes> SetTagIdAsync(CredentialChange value);
		Task<ValidateUserCredentialResult> ValidateUserCredential(UserCredential value);
		Task<SetPasswordResult> SetPasswordAsync(CredentialChange value);
		Task SetNotificationTokenAsync(string token, Guid? truckId);
		Task SendDiagnosticsEmailAsync(DiagnosticsEmail email);
		Task<TrucksData> ReadTrucksDataAsync();
		Task<TruckData> ReadTruckDataAsync(Guid truckId);
		Task<TruckUpdateData> ReadTruckUpdateDataAsync(Guid truckId, IEnumerable<Run> knownRuns, IEnumerable<Docket> knownDockets, IEnumerable<Cleaning> knownCleanings, IEnumerable<Inspection> knownInspections);
		Task UpdateAsync(Run item, UpdateOptions opts = UpdateOptions.NONE);
		Task UpdateAsync(Docket item, UpdateOptions opts = UpdateOptions.NONE);
		Task UpdateAsync(Cleaning item, UpdateOptions opts = UpdateOptions.NONE);
		Task UpdateAsync(Inspection item, UpdateOptions opts = UpdateOptions.NONE);
	}
}
