/*
 * Loads one shared settings object by deserializing a JSON resource embedded in the executing
 * assembly, then optionally overwrites single properties from a name-to-value dictionary. The
 * static constructor calls Init with no overrides, so Instance is filled before any member is
 * first used. Each later Init call builds a fresh object from the resource, so overrides from an
 * earlier call are not kept. An unknown key or a value that fails to convert is logged and
 * skipped, and the remaining overrides are still applied.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MireVel
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Explicitly named to match JSON property names")]
    public class AppSettings
	{
		/// <summary>
		/// Replaced by a new object on every Init call, so code that kept an earlier reference
		/// still sees the old values.
		/// </summary>
		public static AppSettings Instance { get; private set; }

		static AppSettings()
		{
			Init();
		}

		public static void Init(Dictionary<string,object> overrides = null)
		{
			// Must match the manifest resource name, which is the assembly's default namespace
			// followed by the file name.
			const string embeddedResourcePath = "MireVel.appsettings.release.json";
			using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedResourcePath))
			using (StreamReader sr = new StreamReader(stm))
				Instance = JsonConvert.DeserializeObject<AppSettings>(sr.ReadToEnd());

			if (overrides != null)
			{
				// Fetched once and reused for every override key.
				var properties = Instance.GetType().GetProperties();
				foreach (var kvp in overrides)
				{
					try
					{
						// Matching is exact and case-sensitive, so a key such as "pollintervalsec"
						// is ignored rather than applied to PollIntervalSec.
						var property = properties.SingleOrDefault(a => a.Name == kvp.Key);
						if (property != null)
						{
							Log.Debug($"Applying override setting '{kvp.Key}'");
							// JObject values, which come from nested JSON, go through ToObject so
							// that dictionary-typed properties can be set. Other values go through
							// Convert.ChangeType, so a JSON integer read as long 30 becomes int 30
							// for an int property.
							object newValue = kvp.Value is JObject jobj
								? jobj.ToObject(property.PropertyType)
								: Convert.ChangeType(kvp.Value, property.PropertyType);
							property.SetValue(Instance, newValue);
						}
						else
						{
							Log.Debug($"Ignoring override setting '{kvp.Key}'");
						}
					}
					catch (Exception ex)
					{
						// The exception is caught per key, so one bad value does not stop the
						// loop.
						Log.Warn(ex, $"Failed to apply override setting '{kvp.Key}'");
					}
				}
			}
		}

		/// <summary>
		/// Private, so that outside code cannot construct its own copy. Json.NET falls back to a
		/// non-public parameterless constructor when no public one exists.
		/// </summary>
		private AppSettings()
		{ }

		public string ProvisionedSettingsFilepath { get; set; }

		public string Bd2ApiServiceType { get; set; }

		public Dictionary<string,string> Bd2ApiBaseUrlFormatStrsByClusterAliasUpper { get; set; }

		public int Bd2ApiTimeoutSec { get; set; }

		public string Bd2ApiCacheFilename { get; set; }

		public int Bd2ApiReconnectCooldownSec { get; set; }

		public int Bd2ApiLogOutHeartbeatAgeMins { get; set; }

		public string BlueConnectUrlFormatStr { get; set; }

		public int UpdateCooldownSec { get; set; }

		public int PollIntervalSec { get; set; }

		public int DocketMinQty { get; set; }

		public int DocketMaxQty { get; set; }

		public int DocketMinKg { get; set; }

		public int DocketMaxKg { get; set; }

		public int DocketMinSrcTempC { get; set; }

		public int DocketMaxSrcTempC { get; set; }

		public int BannerUpdateIntervalSec { get; set; }

		public int CleaningMaxEditableAgeHrs { get; set; }

		public int CleaningDueMaxLookaheadHrs { get; set; }

		public int CleaningMinTempC { get; set; }

		public int CleaningMaxTempC { get; set; }

		public int InspectionMaxAgeDays { get; set; }

		public int InspectionMaxEditableAgeHrs { get; set; }

		public int InspectionDueMaxLookaheadHrs { get; set; }

		public int ThumbnailMaxDimensionPx { get; set; }

		public int PhotoMaxDimensionPx { get; set; }

		public int PhotoQualityPct { get; set; }

		public bool UseSmallTemplatesOnVerticalTablets { get; set; }

		public string LastCriticalErrorDetailsFilename { get; set; }

		public string LastCriticalErrorDetailsFormatStr { get; set; }

		public bool LastCriticalErrorMailEnabled { get; set; }

		public string LastCriticalErrorMailSubjectFormatStr { get; set; }

		public string LastCriticalErrorMailBodyFormatStr { get; set; }

		public string LastCheckpointDetailsFilename { get; set; }

		public string LastCheckpointDetailsFormatStr { get; set; }

		public bool LastCheckpointMailEnabled { get; set; }

		public string LastCheckpointMailSubjectFormatStr { get; set; }

		public string LastCheckpointMailBodyFormatStr { get; set; }

		public int DiagnosticsAutoMailCooldownSec { get; set; }

		public string DiagnosticsMailRecipent { get; set; }

		public string DiagnosticsMailSender { get; set; }

		public string DiagnosticsMailSubjectFormatStr { get; set; }

		public string DiagnosticsMailBodyFormatStr { get; set; }

		public int NotificationId { get; set; }

		public string ChannelId { get; set; }

		public string ChannelName { get; set; }

		public int RunWarningMinutes { get; set; }

		public int MaxLogMessageCount { get; set; }

		public bool DisableFirebaseNotificationService { get; set; }

		public bool RunGcOnPageAppearing { get; set; }
	}
}
