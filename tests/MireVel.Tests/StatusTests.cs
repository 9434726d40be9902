/*
 * Drives status changes on truck T104's seeded runs as a driver would, using the Runs helpers.
 * Open logs in and opens a run's details, Pick sets the status picker, Answer works through
 * dialogs given as title and button pairs, Uploaded waits for the sync to send, and Server reads
 * the server's copy in a separate HTTP session. Each test picks a status, checks the local run
 * and, where it waits for the upload, then checks the server's fields. The tests run one at a time
 * in the shared "app" collection.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using MireVel.ViewModels;
using MireVel.Views;
using Xunit;
using AlertDialog = Android.App.AlertDialog;

namespace MireVel.Tests;

/// <summary>The runs of truck T104 in the seed (ids ...11 to ...16), driven as the driver does.</summary>
public static class Runs
{
	/// <summary>
	/// The number is appended to a fixed prefix, so Id(11) yields a GUID ending in 11. The number
	/// must have exactly two digits to fill the last twelve-digit group, or Guid.Parse throws.
	/// </summary>
	public static Guid Id(int n) => Guid.Parse($"60000000-0000-0000-0000-0000000000{n}");

	/// <summary>
	/// Follows the same two-digit rule as Id, under a different prefix.
	/// </summary>
	public static Guid Docket(int n) => Guid.Parse($"70000000-0000-0000-0000-0000000000{n}");

	/// <summary>Logs in on T104 (unless told not to) and opens the run's details from current work, past the start-of-work caution.</summary>
	public static async Task<RunVm> Open(int n, bool logIn = true)
	{
		if (logIn)
			await UI.LogInWithTruck("T104");
		// The run's view model must already be in the store; Single throws if no run, or more than
		// one, has the id.
		var run = await UI.OnMain(() => RunVmStore.AllVms.Single(a => a.Run.Id == Id(n)));
		await UI.Until(() => run.EditCommand != null, "the run on current work");
		await UI.Run(() => run.EditCommand);
		await UI.UntilPage<RunDetailsPage>();
		await UI.Until(() => run.CloseCommand != null, "the run details");
		// Closes every open Caution dialog with Ok, and does nothing when none is open.
		await UI.OnMain(() => AlertDialog.Open.Where(a => a.Title == "Caution").ToList().ForEach(a => a.Answer("Ok")));
		return run;
	}

	/// <summary>Picks the status in the status picker of the page shown.</summary>
	public static Task Pick(string code) => UI.OnMain(() =>
	{
		// The shown page must hold exactly one status view with exactly one picker inside it;
		// otherwise Single throws.
		var picker = UI.Current.GetVisualTreeDescendants().OfType<RunInnerStatusViewBase>().Single().GetVisualTreeDescendants().OfType<Picker>().Single();
		// Selecting the matching RunStatus from the picker's own items sets the status the way a
		// driver's pick would.
		picker.SelectedItem = picker.ItemsSource.Cast<RunStatus>().Single(a => a.Code == code);
	});

	public static async Task Answer(params string[] titlesAndButtons)
	{
		// Arguments come in pairs: an even index holds a title and the next index holds its
		// button. ("A", "Yes", "B", "Ok") answers A with Yes, then B with Ok, in that order.
		for (var i = 0; i < titlesAndButtons.Length; i += 2)
			await UI.Answer(titlesAndButtons[i], titlesAndButtons[i + 1]);
	}

	/// <summary>An item of T104 as the server holds it, read in a session of the test's own.</summary>
	public static async Task<JsonObject> Server(string kind, Guid id)
	{
		// Each call logs in with a new client of its own, separate from the app's session.
		using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/lordatro/") };
		(await http.PostAsJsonAsync("login", new { Username = "driver", Password = "Driver123", Client = "tests|9.9|Android|14.0" }, System.Text.Json.JsonSerializerOptions.Default)).EnsureSuccessStatusCode();
		var items = JsonNode.Parse(await http.GetStringAsync($"{kind}/truck/20000000-0000-0000-0000-000000000004"))!.AsArray();
		// Returns null when no item of that kind has the id, and throws when more than one does.
		return items.Select(a => a!.AsObject()).SingleOrDefault(a => (Guid?)a["Id"] == id);
	}

	/// <summary>Waits until the item's upload is done (the sync sends it after its cooldown).</summary>
	public static Task Uploaded(Func<IUpdateable> item) =>
		UI.Until(() => item().PendingRemoteAction == null && item().Id != Guid.Empty, "the upload", 30);
}

[Collection("app")]
public class StatusTests
{
	[Fact]
	public async Task J12_StatusChangeAsksItsQuestionsAndIsSavedWithItsHistory()
	{
		var run = await Runs.Open(11);
		await Runs.Pick("TPKUP");
		// Picking TPKUP asks two yes-or-no questions and then shows a notice, answered in that
		// order.
		await Runs.Answer("tanks, valves", "Yes", "rubber seals fitted", "Yes", "required before loading", "Ok");
		await UI.Until(() => run.Run.StatusCode == "TPKUP" && run.Run.StatusChanges?.Count == 1, "the status change");
		await Runs.Uploaded(() => run.Run);
		// After the upload the run keeps no status change history locally, while the server holds
		// the new code.
		Assert.Null(await UI.OnMain(() => run.Run.StatusChanges));
		Assert.Equal("TPKUP", (string)(await Runs.Server("run", Runs.Id(11)))["StatusCode"]);
	}

	[Fact]
	public async Task QueuedStatusIsSavedOnlyWithAReasonFromItsPopup()
	{
		var run = await Runs.Open(12);
		// Picking "_SUB_WEIGH" sets the sub status to "WEIGH" on the run itself, without the
		// picker's prefix.
		await Runs.Pick("_SUB_WEIGH");
		await UI.Until(() => run.Run.SubStatusCode == "WEIGH", "the WEIGH status");
		await Runs.Uploaded(() => run.Run);
		// Opened again after a log-in, the run in its substatus offers its main status next.
		run = await Runs.Open(12);
		Assert.Equal("PKUP", await UI.OnMain(() => run.StatusVm.NextStatus?.Code));

		// The substatus it is in is no queue reason.
		await Runs.Pick("PKUPQ");
		await UI.Until(() => run.StatusVm.IsQueueStatusDetailsPopupVisible, "the queue popup");
		await UI.Run(() => run.StatusVm.CommitQueueStatusChangeCommand);
		// Committing with no reason chosen brings a prompt, and Go Back leaves the run in its
		// previous substatus.
		await UI.Answer("Please select a Queue Reason", "Go Back");
		await UI.Until(() => !run.StatusVm.IsQueueStatusDetailsPopupVisible, "the popup to close");
		Assert.Equal("_SUB_WEIGH", await UI.OnMain(() => run.StatusVm.CombinedStatusWithAutosave.Code));

		await Runs.Pick("PKUPQ");
		await UI.Until(() => run.StatusVm.IsQueueStatusDetailsPopupVisible, "the queue popup");
		// NOOP is chosen from the popup's own queue reasons before the commit is run again, and
		// the server must end up with it.
		await UI.OnMain(() => run.StatusVm.SubStatus = run.StatusVm.QueueReasonSubStatuses.Single(a => a.Code == "NOOP"));
		await UI.Again(() => run.StatusVm.CommitQueueStatusChangeCommand);
		await UI.Until(() => run.Run.StatusCode == "PKUPQ" && !run.StatusVm.IsQueueStatusDetailsPopupVisible, "the queued status");
		await Runs.Uploaded(() => run.Run);
		Assert.Equal("NOOP", (string)(await Runs.Server("run", Runs.Id(12)))["SubStatusCode"]);
	}

	[Fact]
	public async Task CleanStatusIsSetOnceItsCleaningIsSavedAndThePreviousStatusCanBePickedAgain()
	{
		var run = await Runs.Open(13);
		// Picking this status opens a cleaning form, and the run is set to CLEAN only after that
		// cleaning is saved.
		await Runs.Pick("_SUB_CLEAN");
		var cleaning = await UI.Vm<CleaningDetailsPage, CleaningVm>();
		await UI.Until(() => cleaning.BeginSaveCommand != null, "the cleaning form");
		await UI.OnMain(() => { cleaning.Bay = "2"; cleaning.Location = cleaning.Locations.First(); });
		await UI.Run(() => cleaning.BeginSaveCommand);
		await UI.Until(() => cleaning.IsTrailerIssuesPopupVisible, "the trailer issues popup");
		// The save passes through the trailer issues popup before it closes back to the run.
		await UI.Run(() => cleaning.CommitSaveAndCloseCommand);
		await UI.UntilPage<RunDetailsPage>();
		await UI.Until(() => run.Run.SubStatusCode == "CLEAN", "the CLEAN status");

		await Runs.Pick("PKUP");
		await UI.Until(() => run.Run.SubStatusCode == null, "the status picked again");
		// Two changes are recorded, one to CLEAN and one back to PKUP.
		Assert.Equal(2, await UI.OnMain(() => run.Run.StatusChanges.Count));
	}

	[Fact]
	public async Task CompletedRunClosesAndOtherRunsDocketsStayWithTheirRun()
	{
		var run = await Runs.Open(14);
		await Runs.Pick("CPLT");
		// Completing warns that the step is final, then closes the run back to current work as
		// read-only.
		await UI.Answer("won't be able to go back", "Ok");
		await UI.UntilPage<CurrentWorkPage>();
		var completed = await UI.OnMain(() => RunVmStore.AllVms.Single(a => a.Run.Id == Runs.Id(14)));
		Assert.True(await UI.OnMain(() => completed.IsReadOnly));

		// The session from the first Open is kept, so no second log-in resets the state.
		var other = await Runs.Open(15, logIn: false);
		var docket = await UI.OnMain(() => other.DocketsVm.DocketVms.First());
		await UI.Run(() => docket.EditCommand);
		await UI.UntilPage<DocketDetailsPage>();
		await Runs.Uploaded(() => completed.Run);
		// The pause gives a stray dialog time to appear once the completed run's upload lands.
		// None must open, and the docket page must stay shown.
		await Task.Delay(500);
		Assert.Empty(AlertDialog.Open);
		Assert.IsType<DocketDetailsPage>(await UI.OnMain(() => UI.Current));
		await UI.Run(() => docket.CancelCommand);
		await UI.UntilPage<RunDetailsPage>();
	}
}
