/*
 * Keeps a size-capped, in-memory queue of timestamped log lines, copies each line to an optional
 * platform logger, and mails diagnostics. A line logged with an exception marks an optional
 * auto-mail as pending, and callers can mark a required one. ProcessDiagnosticsAutoMailAsync then
 * mails the whole queue once the pending status allows it and the cooldown has passed. Critical
 * errors and checkpoints are also written to files that outlive the process; the Log and Send
 * methods later log them, mail them and delete them. All mutable shared state is read and written
 * under _SyncRoot.
 */
using System.Text;
using MireVel.Memory;
using MireVel.ViewModels;

namespace MireVel
{
	public static class Log
	{
		# region Single-line logging

		public enum Levels
		{
			Debug,
			Info,
			Warn,
			Error
		}

		/// <summary>
		/// Only gates a pending status of Optional; a Required status is mailed whatever this
		/// holds.
		/// </summary>
		public static bool OptionalDiagnosticsAutoMailEnabled
		{
			get;
			set;
		}

		public static void Debug(string s)
		{
			Message(Levels.Debug, null, s);
		}

		public static void Info(string s)
		{
			Message(Levels.Info, null, s);
		}

		public static void Warn(string s)
		{
			Message(Levels.Warn, null, s);
		}

		public static void Warn(Exception ex, string s)
		{
			Message(Levels.Warn, ex, s);
		}

		public static void Error(string s)
		{
			Message(Levels.Error, null, s);
		}

		public static void Error(Exception ex, string s)
		{
			Message(Levels.Error, ex, s);
		}

		/// <summary>
		/// This overload passes no exception, so Message sets no pending status here and the flush
		/// inside SaveLastCriticalError sends only if a status was already pending.
		/// </summary>
		public static void CriticalError(string s)
		{
			Message(Levels.Error, null, s);
			SaveLastCriticalError(null, s);
		}

		public static void CriticalError(Exception ex, string s)
		{
			Message(Levels.Error, ex, s);
			SaveLastCriticalError(ex, s);
		}

		private static void SaveLastCriticalError(Exception ex, string s)
		{
			// Overwrites any earlier details file, so only the latest critical error is kept.
			// Format arguments are {0} time, {1} tenant, {2} user, {3} truck, {4} client, {5} API,
			// {6} message and {7} exception text (null when there is none).
			string filePath = GetLastCriticalErrorDetailsFilePath();
			Info($"Writing '{filePath}'");
			File.WriteAllText(filePath,
				string.Format(AppSettings.Instance.LastCriticalErrorDetailsFormatStr,
							  DateTimeOffset.Now,
							  GlobalVm.Instance.TenantName,
							  GlobalVm.Instance.Username,
							  GlobalVm.Instance.TruckDetails,
							  SecureSettingsVm.Instance.ClientDetails,
							  GlobalVm.Instance.ApiDetails,
							  s,
							  ex?.ToString()));

			// Flush skips the cooldown but still needs a pending status, and nothing is sent when
			// the cooldown setting is zero or less. The send runs on the thread pool, so its awaits
			// never need the caller's thread, which Wait blocks (the UI thread, say).
			Task.Run(() => ProcessDiagnosticsAutoMailAsync(flush: true)).Wait();
		}

		public static void LogLastCriticalError()
		{
			string filePath = GetLastCriticalErrorDetailsFilePath();
			if (File.Exists(filePath))
			{
				Warn($"'{filePath}' exists. Contents follow");
				Info(File.ReadAllText(filePath));
			}
			else
			{
				Debug($"'{filePath}' not found");
			}
		}

		public static async Task SendLastCriticalErrorAsync()
		{
			string filePath = GetLastCriticalErrorDetailsFilePath();
			if (File.Exists(filePath))
			{
				bool bSuccess = true;
				// With mailing disabled, bSuccess stays true and the file is deleted unsent. A
				// send skipped while offline or logged out returns false, and so does a failed
				// send; in both cases the file is kept for the next call.
				if (AppSettings.Instance.LastCriticalErrorMailEnabled)
				{
					Debug($"Loading '{filePath}' and sending mail");
					// isAuto is null here, so a {6} placeholder in the body format becomes empty.
					bSuccess = await SendDiagnosticsEmailAsync(FormatDiagnosticsMailSubject(AppSettings.Instance.LastCriticalErrorMailSubjectFormatStr),
															   FormatDiagnosticsMailBody(AppSettings.Instance.LastCriticalErrorMailBodyFormatStr,
																						 isAuto: null,
																						 text: File.ReadAllText(filePath)));
				}

				if (bSuccess)
				{
					Debug($"Deleting '{filePath}'");
					File.Delete(filePath);
				}
			}
			else
			{
				Debug($"'{filePath}' not found");
			}
		}

		private static string GetLastCriticalErrorDetailsFilePath()
		{
			return App.GetFilePath(AppSettings.Instance.LastCriticalErrorDetailsFilename);
		}

		public static void SetCheckpoint(string s)
		{
			string filePath = GetLastCheckpointDetailsFilePath();
			// A non-null s overwrites the checkpoint file with the same context fields as a
			// critical error; null deletes the file.
			if (s != null)
			{
				Info($"Writing '{s}' to '{filePath}'");
				File.WriteAllText(filePath,
					string.Format(AppSettings.Instance.LastCheckpointDetailsFormatStr,
								  DateTimeOffset.Now,
								  GlobalVm.Instance.TenantName,
								  GlobalVm.Instance.Username,
								  GlobalVm.Instance.TruckDetails,
								  SecureSettingsVm.Instance.ClientDetails,
								  GlobalVm.Instance.ApiDetails,
								  s));
			}
			else if (File.Exists(filePath))
			{
				Debug($"Deleting '{filePath}'");
				File.Delete(filePath);
			}
			else
			{
				Debug($"'{filePath}' not found");
			}
		}

		public static void LogLastCheckpoint()
		{
			string filePath = GetLastCheckpointDetailsFilePath();
			if (File.Exists(filePath))
			{
				Warn($"'{filePath}' exists. Contents follow");
				Info(File.ReadAllText(filePath));
			}
			else
			{
				Debug($"'{filePath}' not found");
			}
		}

		public static async Task SendLastCheckpointAsync()
		{
			string filePath = GetLastCheckpointDetailsFilePath();
			if (File.Exists(filePath))
			{
				bool bSuccess = true;
				if (AppSettings.Instance.LastCheckpointMailEnabled)
				{
					Debug($"Loading '{filePath}' and sending mail");
					bSuccess = await SendDiagnosticsEmailAsync(FormatDiagnosticsMailSubject(AppSettings.Instance.LastCheckpointMailSubjectFormatStr),
															   FormatDiagnosticsMailBody(AppSettings.Instance.LastCheckpointMailBodyFormatStr,
																						 isAuto: null,
																						 text: File.ReadAllText(filePath)));
				}

				if (bSuccess)
				{
					Debug($"Deleting '{filePath}'");
					File.Delete(filePath);
				}
			}
			else
			{
				Debug($"'{filePath}' not found");
			}
		}

		private static string GetLastCheckpointDetailsFilePath()
		{
			return App.GetFilePath(AppSettings.Instance.LastCheckpointDetailsFilename);
		}

		public static void LogMemoryInfo()
		{
			var memoryInfoGetter = DependencyService.Get<IMemoryInfoGetter>();
			MemoryInfo memoryInfo = memoryInfoGetter?.GetMemoryInfo();
			if (memoryInfo != null)
			{
				var s = $"Device MiB Available={memoryInfo.DeviceAvailableMib:.00}, Total={memoryInfo.DeviceTotalMib:.00}, LowThreshold={memoryInfo.DeviceLowThresholdMib:.00}";
				// Warns only when available memory is strictly below the device's low threshold; a
				// missing memory service logs nothing.
				if (memoryInfo.DeviceAvailableMib < memoryInfo.DeviceLowThresholdMib)
				{
					Warn("LOW MEMORY: " + s);
				}
				else
				{
					Info(s);
				}
			}
		}

		/// <summary>
		/// Claims the work under the lock, sends outside it, then records the outcome under the
		/// lock again. With a 300 s cooldown and a last send at 10:00:00, a call at 10:03:00
		/// returns because notBefore is 10:05:00. Before any send the stored time is null, null
		/// plus a timespan is null, and null &gt; Now is false, so the first send is not delayed.
		/// </summary>
		public static async Task ProcessDiagnosticsAutoMailAsync(bool flush = false)
		{
			int nCooldownSec = AppSettings.Instance.DiagnosticsAutoMailCooldownSec;
			if (nCooldownSec <= 0)
			{
				return;
			}

			DiagnosticsAutoMailPendingStatuses prevDiagnosticsAutoMailPendingStatus = DiagnosticsAutoMailPendingStatuses.None;
			lock (_SyncRoot)
			{
				if (_DiagnosticsAutoMailSendingUnderway_UNSAFE ||
					_DiagnosticsAutoMailPendingStatus_UNSAFE == DiagnosticsAutoMailPendingStatuses.None ||
					_DiagnosticsAutoMailPendingStatus_UNSAFE == DiagnosticsAutoMailPendingStatuses.Optional && !OptionalDiagnosticsAutoMailEnabled)
				{
					return;
				}

				if (!flush)
				{
					DateTimeOffset? notBefore = _LastDiagnosticsAutoMailSent_UNSAFE + TimeSpan.FromSeconds(nCooldownSec);
					if (notBefore > DateTimeOffset.Now)
					{
						return;
					}
				}

				// Clearing the status and setting the underway flag before leaving the lock makes
				// concurrent calls return early, and lets statuses raised during the send
				// accumulate afresh.
				prevDiagnosticsAutoMailPendingStatus = _DiagnosticsAutoMailPendingStatus_UNSAFE;
				_DiagnosticsAutoMailPendingStatus_UNSAFE = DiagnosticsAutoMailPendingStatuses.None;
				_DiagnosticsAutoMailSendingUnderway_UNSAFE = true;
			}

			bool bSent = false;
			try
			{
				bSent = await SendDiagnosticsMailAsync(isAuto: true);
			}
			catch (Exception exception)
			{
				Warn($"ProcessDiagnosticsAutoMailAsync() failed ('{exception.Message}')");
			}

			lock (_SyncRoot)
			{
				// The time is stamped even when the send fails, so a failure also starts a
				// cooldown. The restore can only raise the status, so a higher status set during
				// the send is kept.
				_LastDiagnosticsAutoMailSent_UNSAFE = DateTimeOffset.Now;
				_DiagnosticsAutoMailSendingUnderway_UNSAFE = false;
				if (!bSent)
				{
					SetDiagnosticsAutoMailPendingStatus(prevDiagnosticsAutoMailPendingStatus);
				}
			}
		}

		public static async Task<bool> SendDiagnosticsMailAsync(bool isAuto = false)
		{
			return await SendDiagnosticsEmailAsync(FormatDiagnosticsMailSubject(AppSettings.Instance.DiagnosticsMailSubjectFormatStr),
												   FormatDiagnosticsMailBody(AppSettings.Instance.DiagnosticsMailBodyFormatStr,
																			  isAuto,
																			  GetText()));
		}

		private static string FormatDiagnosticsMailSubject(string formatStr)
		{
			return string.Format(formatStr,
				GlobalVm.Instance.TenantName,
				GlobalVm.Instance.Username,
				GlobalVm.Instance.TruckDetails);
		}

		private static string FormatDiagnosticsMailBody(string formatStr, bool? isAuto, string text)
		{
			return string.Format(formatStr,
				DateTimeOffset.Now,
				GlobalVm.Instance.TenantName,
				GlobalVm.Instance.Username,
				GlobalVm.Instance.TruckDetails,
				SecureSettingsVm.Instance.ClientDetails,
				GlobalVm.Instance.ApiDetails,
				isAuto,
				text);
		}

		/// <summary>
		/// Returns false instead of throwing when logged out, offline or when sending fails.
		/// </summary>
		private static async Task<bool> SendDiagnosticsEmailAsync(string subject, string body)
		{
			try
			{
				if (!GlobalVm.Instance.IsLoggedIn ||
					!GlobalVm.Instance.IsOnline)
				{
					Debug($"Unable to send diagnostics email with subject '{subject}' (not logged in or not online)");
					return false;
				}

				Debug($"Sending diagnostics email with subject '{subject}'...");
				await GlobalVm.Instance.SendDiagnosticsEmailAsync(subject, body);
				Debug("...Mail sent");
				return true;
			}
			catch (Exception exception)
			{
				Warn($"...Failed to send diagnostics email ('{exception.Message}')");
			}

			return false;
		}

		private static void Message(Levels level, Exception ex, string s)
		{
			// Lines look like "** <date> <time to hundredths> [thread id left-padded to 5] LEVEL:
			// text", with the level upper-cased and padded to 5.
			string timestamp = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ff}";

			string formattedMessage = $"** {timestamp} [{Environment.CurrentManagedThreadId,-5}] {level.ToString().ToUpper(),-5}: {s}";

			// Platform-logger failures are swallowed so the in-memory queue still receives the
			// line.
			try
			{
				var message = ex != null ? formattedMessage + $"\n{ex}" : formattedMessage;
				var platformLogger = DependencyService.Get<IPlatformLogger>();
				platformLogger?.Message(level, message);
			}
			catch
			{
			}

			Message(formattedMessage);
			// An exception adds its full text as a second queue entry and raises the pending
			// status to at least Optional.
			if (ex != null)
			{
				Message(ex.ToString());
				SetDiagnosticsAutoMailPending(isOptional: true);
			}
		}

		public static void SetDiagnosticsAutoMailPending(bool isOptional = false)
		{
			SetDiagnosticsAutoMailPendingStatus(isOptional
				? DiagnosticsAutoMailPendingStatuses.Optional
				: DiagnosticsAutoMailPendingStatuses.Required);
		}

		private static void SetDiagnosticsAutoMailPendingStatus(DiagnosticsAutoMailPendingStatuses status)
		{
			lock (_SyncRoot)
			{
				// Only ever raises the status (None < Optional < Required by declaration order),
				// so a later exception log cannot lower Required to Optional.
				if (status > _DiagnosticsAutoMailPendingStatus_UNSAFE)
				{
					_DiagnosticsAutoMailPendingStatus_UNSAFE = status;
				}
			}
		}

		private static void Message(string s)
		{
			lock (_SyncRoot)
			{
				_Messages_UNSAFE.Enqueue(s);

				// Removes at most one oldest line per enqueue. With a cap of 500, the 501st line
				// evicts the first and 500 remain. With a cap of zero or less, the queue is empty
				// after each call.
				if (_Messages_UNSAFE.Count > AppSettings.Instance.MaxLogMessageCount)
				{
					_Messages_UNSAFE.Dequeue();
				}
			}
		}

		public static string GetText()
		{
			StringBuilder sb = new StringBuilder();

			// Copies under the lock, so the returned text is a snapshot that later logging does
			// not change.
			lock (_SyncRoot)
			{
				foreach (string message in _Messages_UNSAFE)
				{
					sb.AppendLine(message);
				}
			}

			return sb.ToString();
		}

		public static void Clear()
		{
			lock (_SyncRoot)
			{
				_Messages_UNSAFE.Clear();
			}
		}

		/// <summary>
		/// Member order matters: SetDiagnosticsAutoMailPendingStatus compares these values
		/// numerically.
		/// </summary>
		private enum DiagnosticsAutoMailPendingStatuses
		{
			None,
			// Is sent only if OptionalDiagnosticsAutoMailEnabled
			Optional,
			Required
		}

		# endregion

		#region Fields

		private static readonly object _SyncRoot = new object();
		private static readonly Queue<string> _Messages_UNSAFE = new Queue<string>();
		/// <summary>
		/// Stays null until the first auto-mail attempt finishes, whether or not it succeeded.
		/// </summary>
		private static DateTimeOffset? _LastDiagnosticsAutoMailSent_UNSAFE;
		private static DiagnosticsAutoMailPendingStatuses _DiagnosticsAutoMailPendingStatus_UNSAFE = DiagnosticsAutoMailPendingStatuses.None;
		private static bool _DiagnosticsAutoMailSendingUnderway_UNSAFE = false;

		#endregion
	}
}
