/*
 * Tests sync with the server: uploads after a cooldown, polls, flushing on going to the
 * background, heartbeat expiry, and caching while offline. EditRun makes a pending run edit and
 * SaveInspection saves an inspection through its form. PollEverySecond shortens the poll interval
 * and starts polling with a reload, and Polls counts the server's poll requests. Evidence comes
 * from the server's log lines, counted from an index taken before the action so earlier tests'
 * lines are ignored. Any test that changes settings calls RestoreSettings in a finally block, and
 * any test that stops the server restarts it the same way.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AndroidLauncher;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using MireVel.Services.Bd2Api;
using MireVel.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace MireVel.Tests;

/// <summary>
/// J21: uploads, polls, offline work and sleep. Where a wait would be long, the settings are
/// shortened as a tenant's session overrides do (AppSettings.Init), until the test ends.
/// </summary>
[Collection("app")]
public class SyncTests
{
	[Fact]
	public async Task J21_AnEditIsUploadedAfterItsCooldownAndTheServerCopyReplacesTheLocal()
	{
		await UI.LogInWithTruck();
		var (vm, before) = await EditRun();
		// The three checks show that the server stored the run, that nothing is pending, and that
		// the later UpdatedOn came from the server's copy replacing the local one.
		await UI.Until(() => AppFixture.ServerLines().Contains($"run {vm.Run.Id} stored") && vm.Run.PendingRemoteAction == null && vm.Run.UpdatedOn > before, "the upload and the server's copy");
	}

	[Fact]
	public async Task J21_GoingToTheBackgroundFlushesEditsInUploadOrderAndStopsTheTimer_ComingBackResumes()
	{
		var page = await UI.LogInWithTruck();
		try
		{
			// A 60-second cooldown keeps both edits queued, so only going to the background can
			// send them within the test.
			await PollEverySecond(page, new() { ["UpdateCooldownSec"] = 60 });
			var (run, before) = await EditRun();
			var inspection = await SaveInspection();
			var from = AppFixture.ServerLines().Length;
			// Only lines logged after the edits are counted, so PUTs from earlier tests do not
			// count.
			string[] Puts() => AppFixture.ServerLines()[from..].Where(a => a?.StartsWith("PUT") == true).ToArray();
			int polls, pollsInBackground;
			await AndroidHost.Background();
			try
			{
				await UI.Until(() => Puts().Length == 2, "the flush");
				polls = Polls();
				// With polls set to every second, three seconds in the background would show about
				// three polls if the timer were still running.
				await Task.Delay(3000);
				pollsInBackground = Polls() - polls;
			}
			finally
			{
				await AndroidHost.Foreground();
			}
			// The inspection, saved after the run, must be sent first, and both requests must
			// succeed.
			Assert.Equal(new[] { "PUT /lordatro/inspection -> 200", "PUT /lordatro/run -> 200" }, Puts());
			Assert.Equal(0, pollsInBackground);
			await UI.Until(() => Polls() > polls, "a poll after coming back");
			await UI.Until(() => run.Run.PendingRemoteAction == null && run.Run.UpdatedOn > before && inspection.Inspection.PendingRemoteAction == null, "the server's copies");
			Assert.IsType<InspectionsPage>(await UI.OnMain(() => UI.Current));
		}
		finally
		{
			await RestoreSettings();
		}
	}

	[Fact]
	public async Task J20_J21_AStaleHeartbeatEndsTheSessionOnComingBack()
	{
		await UI.LogInWithTruck();
		await AndroidHost.Background();
		// The heartbeat is set one minute past the log-out age, so an age of 60 gives a heartbeat
		// 61 minutes old.
		await UI.OnMain(() => SecureSettingsVm.Instance.LastHeartbeat = DateTimeOffset.Now.AddMinutes(-AppSettings.Instance.Bd2ApiLogOutHeartbeatAgeMins - 1));
		await AndroidHost.Foreground();
		await UI.Answer("Session Ended", "Ok");
		await UI.UntilPage<LogInPage>();
		Assert.False(GlobalVm.Instance.IsLoggedIn);
		// No dialog may remain after the Session Ended notice is answered.
		Assert.Empty(Android.App.AlertDialog.Open);
	}

	[Fact]
	public async Task J21_ThePollBringsAnotherDevicesChangeAndDeletionAndRefreshesTheMarkers()
	{
		var page = await UI.LogInWithTruck();
		try
		{
			await PollEverySecond(page);
			var markers = await UI.OnMain(() => TruckMarkerVmStore.Vms.ToArray());
			using var device = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/lordatro/") };
			(await device.PostAsJsonAsync("login", new JsonObject { ["Username"] = "driver", ["Password"] = "Driver123", ["Client"] = "MireVel|1.0|Android|14|X|Y|Z" })).EnsureSuccessStatusCode();
			var inspection = (await device.GetFromJsonAsync<JsonArray>($"inspection/truck/{GlobalVm.Instance.Truck.Id}"))[0];
			// Clearing Id and giving a new MireVelId makes the server store a copy of the first
			// inspection as a new item. The reply carries the Id the server assigned.
			inspection["Id"] = Guid.Empty.ToString();
			inspection["MireVelId"] = Guid.NewGuid().ToString();
			var added = await (await device.PutAsJsonAsync("inspection", inspection)).Content.ReadFromJsonAsync<JsonObject>();
			var id = Guid.Parse((string)added["Id"]);

			await UI.Until(() => InspectionVmStore.Vms.Any(a => a.Inspection.Id == id), "the other device's inspection");
			// The poll must have replaced every marker view model, so none from before remains in
			// the store.
			Assert.DoesNotContain(await UI.OnMain(() => TruckMarkerVmStore.Vms.ToArray()), a => markers.Contains(a));
			(await device.DeleteAsync($"inspection/{added["LobId"]}/{id}")).EnsureSuccessStatusCode();
			await UI.Until(() => !InspectionVmStore.Vms.Any(a => a.Inspection.Id == id), "the deletion");
		}
		finally
		{
			await RestoreSettings();
		}
	}

	[Fact]
	public async Task J21_OfflineEditsAreCachedAndReplayedOnceWhenTheServerIsBack()
	{
		await UI.LogInWithTruck();
		var offline = await UI.OnMain(() => Application.Current.Resources["offlineShellStyle"]);
		var online = await UI.OnMain(() => Application.Current.Resources["onlineShellStyle"]);
		int from;
		RunVm vm;
		try
		{
			// A reconnect cooldown of one second makes the app retry soon after the server
			// returns.
			await UI.OnMain(() => AppSettings.Init(new() { ["Bd2ApiReconnectCooldownSec"] = 1 }));
			AppFixture.StopServer();
			(vm, _) = await EditRun();
			await UI.Until(() => AppShell.Instance.Style == offline, "the offline style");
			// The edit must be written to the cache file on disk with its Upsert still pending
			// under the user's data.
			var cache = JsonConvert.DeserializeObject<CachedServiceData>(File.ReadAllText(Path.Combine(AppFixture.Home, AppSettings.Instance.Bd2ApiCacheFilename)));
			Assert.Equal(RemoteActions.Upsert, cache.GetUserData("driver").TruckData.Runs.Single(a => a.Id == vm.Run.Id).PendingRemoteAction);
		}
		finally
		{
			// The index is taken before the restart, so the replay's lines fall after it.
			from = AppFixture.ServerLines().Length;
			await AppFixture.StartServerAsync();
		}
		try
		{
			await UI.Until(() => AppShell.Instance.Style == online && vm.Run.PendingRemoteAction == null && AppFixture.ServerLines()[from..].Contains("PUT /lordatro/run -> 200"), "the replay", 30);
			// The replay must send exactly one run PUT, not one for each retry.
			Assert.Single(AppFixture.ServerLines()[from..], a => a == "PUT /lordatro/run -> 200");
		}
		finally
		{
			await RestoreSettings();
		}
	}

	[Fact]
	public async Task J21_AnOfflineEditIsStillSentAfterAnotherTruckIsOpenedOffline()
	{
		await UI.LogInWithTruck();
		var offline = await UI.OnMain(() => Application.Current.Resources["offlineShellStyle"]);
		int from;
		RunVm vm;
		try
		{
			// With no update cooldown the edit is tried at once, fails against the stopped server,
			// and is cached.
			await UI.OnMain(() => AppSettings.Init(new() { ["Bd2ApiReconnectCooldownSec"] = 1, ["UpdateCooldownSec"] = 0 }));
			AppFixture.StopServer();
			(vm, _) = await EditRun();
			await UI.Until(() => AppShell.Instance.Style == offline && !GlobalVm.Instance.HasPendingUpdate(), "the edit cached offline");
			await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
			// Opening another truck while offline must not drop the cached edit of the first
			// truck's run.
			await UI.PickTruck("T102");
		}
		finally
		{
			from = AppFixture.ServerLines().Length;
			await AppFixture.StartServerAsync();
		}
		try
		{
			await UI.Until(() => AppFixture.ServerLines()[from..].Contains($"run {vm.Run.Id} stored"), "the edit sent", 30);
		}
		finally
		{
			await RestoreSettings();
		}
	}

	/// <summary>A status comment saved on an open run, as the run's status panel saves one.</summary>
	static Task<(RunVm, DateTimeOffset?)> EditRun() => UI.OnMain(() =>
	{
		// Takes the first run that is not read-only, and keeps its UpdatedOn so callers can tell
		// when the server's copy arrives.
		var vm = RunVmStore.AllVms.First(a => !a.IsReadOnly);
		var before = vm.Run.UpdatedOn;
		// The ticks give each call a different comment, so every edit is a real change.
		vm.Run.StatusComment = "sync test " + DateTime.Now.Ticks;
		vm.Run.AddStatusChange();
		vm.ScheduleUpsert();
		return (vm, before);
	});

	/// <summary>Opens the first inspection and saves it as the driver would.</summary>
	static async Task<InspectionVm> SaveInspection()
	{
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//inspections"));
		await UI.UntilPage<InspectionsPage>();
		var vm = await UI.OnMain(() => InspectionVmStore.Vms.First());
		await UI.Until(() => vm.EditCommand != null, "the inspections");
		await UI.Run(() => vm.EditCommand);
		await UI.UntilPage<InspectionDetailsPage>();
		await UI.Until(() => vm.SaveAndCloseCommand != null, "the inspection form");
		await UI.Run(() => vm.SaveAndCloseCommand);
		// Saving this inspection without a cleaning brings a notice, and Ok still saves it and
		// closes the form.
		await UI.Answer("You MUST complete a Cleaning", "Ok");
		await UI.UntilPage<InspectionsPage>();
		return vm;
	}

	/// <summary>Polls every second (and applies more settings), from a reload of current work on.</summary>
	static async Task PollEverySecond(CurrentWorkPage page, Dictionary<string, object> more = null)
	{
		// Copies the extra settings, or starts empty when none are given, and then sets the poll
		// interval, which wins over any PollIntervalSec among the extra settings.
		var settings = new Dictionary<string, object>(more ?? []) { ["PollIntervalSec"] = 1 };
		await UI.OnMain(() => AppSettings.Init(settings));
		var vm = (CurrentWorkVm)page.BindingContext;
		await UI.Until(() => vm.ReloadCommand?.CanExecute(null) == true, "the reload");
		var polls = Polls();
		// The reload starts polling under the new interval, and the first poll after it shows that
		// the interval is in use.
		await UI.Run(() => vm.ReloadCommand);
		await UI.Until(() => Polls() > polls, "a poll");
	}

	/// <summary>
	/// Counts the truck update POSTs in the server log, which are the app's polls.
	/// </summary>
	static int Polls() => AppFixture.ServerLines().Count(a => a?.StartsWith("POST /lordatro/run/truckupdates/") == true);

	/// <summary>Back to the session's own settings, as a log-in leaves them.</summary>
	static Task RestoreSettings() => UI.OnMain(() => AppSettings.Init(SecureSettingsVm.Instance.Session?.OverrideSettings));
}
