/*
 * Tests the truck and run screens: choosing and saving a truck in Settings, the grouped
 * current-work list and its due banners, doing a recurring run again or finishing it, and run
 * details with their maps, screen sizes and checks on close. OnTruck is the common start. It logs
 * in with a truck and switches the truck through Settings if another one is set. It then waits
 * until every listed run, including those inside recurrence groups, belongs to that truck and can
 * be opened. Tests that switch to T102 or T103 return to T101 in finally, so later tests start
 * from the same truck.
 */
using Android.Content;
using MireVel.Pages;
using MireVel.ViewModels;
using MireVel.Views;
using Xunit;

namespace MireVel.Tests;

/// <summary>Trucks in Settings, current work, recurrences and run details (J8-J11).</summary>
[Collection("app")]
public class RunTests
{
	/// <summary>
	/// Run1 heads T101's recurrence group, Run7 heads T103's group, and Run8 is a T103 run whose
	/// docket lacks a quantity.
	/// </summary>
	const string Run1 = "60000000-0000-0000-0000-000000000001", Run7 = "60000000-0000-0000-0000-000000000007", Run8 = "60000000-0000-0000-0000-000000000008";

	/// <summary>Logged in as the driver on current work with the truck, its runs listed.</summary>
	static async Task<CurrentWorkVm> OnTruck(string fleetNo)
	{
		await UI.LogInWithTruck(fleetNo);
		// When the logged-in truck differs from the one asked for, it is changed through Settings.
		if (await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo) != fleetNo)
		{
			await OpenSettings();
			await UI.PickTruck(fleetNo);
		}
		var vm = await UI.Vm<CurrentWorkPage, CurrentWorkVm>();
		// The wait also needs the list to be non-empty, since All is true for an empty sequence.
		await UI.Until(() => vm.ReloadCommand != null && vm.Items.OfType<RunVm>().Concat(vm.Items.OfType<RunRecurrenceVm>().SelectMany(a => a.Items)).All(a => a.Run.TruckFleetNo == fleetNo && a.EditCommand != null) && vm.Items.Any(), "the truck's runs");
		return vm;
	}

	static async Task<SettingsVm> OpenSettings()
	{
		await UI.OnMain(() => Shell.Current.GoToAsync("//settings"));
		var vm = await UI.Vm<SettingsPage, SettingsVm>();
		// The form counts as loaded once both CancelCommand and Trucks are set.
		await UI.Until(() => vm.CancelCommand != null && vm.Trucks != null, "the settings form");
		return vm;
	}

	static Task BackToT101() => OnTruck("T101");

	/// <summary>
	/// RunVmStore.AllVms must hold exactly one view model with the id, or Single throws.
	/// </summary>
	static Task<RunVm> Run(string id) => UI.OnMain(() => RunVmStore.AllVms.Single(a => a.Run.Id == Guid.Parse(id)));

	/// <summary>Opens the run's details as a tap on it does; they are shown once their close command is there.</summary>
	static async Task<RunDetailsPage> Open(RunVm run)
	{
		await UI.Run(() => run.EditCommand);
		var page = await UI.UntilPage<RunDetailsPage>();
		await UI.Until(() => run.CloseCommand != null, "the run details");
		return page;
	}

	static Task<T[]> Views<T>(Page page) => UI.OnMain(() => page.GetVisualTreeDescendants().OfType<T>().ToArray());

	[Fact]
	public async Task J8_SettingsListsReloadsAndSavesTheTruck()
	{
		await OnTruck("T101");
		try
		{
			var vm = await OpenSettings();
			await UI.Run(() => vm.ReloadCommand);
			await UI.Until(() => !GlobalVm.Instance.IsBusy && vm.Trucks.Any(), "the trucks reloaded");
			// After a reload the list holds T101 to T104 in that order, and the current truck
			// stays selected.
			Assert.Equal(new[] { "T101", "T102", "T103", "T104" }, await UI.OnMain(() => vm.Trucks.Select(a => a.FleetNo).ToArray()));
			Assert.Equal("T101", await UI.OnMain(() => vm.Truck.FleetNo));
			await UI.PickTruck("T102");
			Assert.Equal("T102", await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo));
			// Saving T102 reloads the runs, so the store then holds only T102's two runs.
			Assert.Equal(new[] { "60000000-0000-0000-0000-000000000005", "60000000-0000-0000-0000-000000000006" },
				await UI.OnMain(() => RunVmStore.AllVms.Select(a => a.Run.Id.ToString()).ToArray()));
		}
		finally { await BackToT101(); }
	}

	[Fact]
	public async Task J8_CancelAsksBeforeDroppingAnUnsavedTruck()
	{
		await OnTruck("T101");
		var vm = await OpenSettings();
		// The truck is changed and Cancel is run in one step, so the change is still unsaved when
		// Cancel asks.
		await UI.OnMain(() => { vm.Truck = vm.Trucks.Single(a => a.FleetNo == "T102"); vm.CancelCommand.Execute(null); });
		await UI.Answer("unsaved changes", "No");
		// After "No" the command must become ready again, and Settings stays open.
		await UI.Ready(() => vm.CancelCommand);
		Assert.IsType<SettingsPage>(await UI.OnMain(() => UI.Current));
		await UI.Run(() => vm.CancelCommand);
		await UI.Answer("unsaved changes", "Yes");
		await UI.UntilPage<CurrentWorkPage>();
		Assert.Equal("T101", await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo));
	}

	[Fact]
	public async Task J8_FailedReloadHintsAtFlightModeOrCoverage()
	{
		await OnTruck("T101");
		var vm = await OpenSettings();
		// The app reads airplane_mode_on from these device settings: with 1, a failed reload
		// blames flight mode and opens its settings page; with 0, it blames coverage.
		var settings = ContentResolver.Device.GlobalSettings;
		AppFixture.StopServer();
		try
		{
			settings["airplane_mode_on"] = 1;
			await UI.Run(() => vm.ReloadCommand);
			await UI.Answer("Please turn Flight Mode off", "Ok");
			await UI.Until(() => Context.StartedActivities.Any(a => a.Action == "android.settings.AIRPLANE_MODE_SETTINGS"), "the flight mode settings");
			settings["airplane_mode_on"] = 0;
			await UI.Again(() => vm.ReloadCommand);
			await UI.Answer("Please check that you have cell coverage", "Ok");
			Assert.Equal("T101", await UI.OnMain(() => vm.Truck.FleetNo));
		}
		finally
		{
			settings["airplane_mode_on"] = 0;
			await AppFixture.StartServerAsync();
			await UI.LogIn("driver", "Driver123"); // the new server knows no session
		}
	}

	[Fact]
	public async Task J9_CurrentWorkListsRunsByDayAndRecurrenceGroupsAndReloads()
	{
		var vm = await OnTruck("T101");
		var today = DateTime.Today;
		// The expected list is today's heading, Run1's recurrence group, the runs ending in 2 and
		// 3 (items[2..4] covers indices 2 and 3), tomorrow's heading, and then a SERVICE run.
		void AssertItems(object[] items)
		{
			Assert.Equal(today, items[0]);
			Assert.Equal(Run1, Assert.IsType<RunRecurrenceVm>(items[1]).RootRunVm.Run.Id.ToString());
			Assert.Equal(new[] { "2", "3" }, items[2..4].Select(a => ((RunVm)a).Run.Id.ToString()[^1..]));
			Assert.Equal(today.AddDays(1), items[4]);
			Assert.Equal("SERVICE", ((RunVm)items[5]).Run.JobTypeCode);
		}
		var before = await UI.OnMain(() => vm.Items.ToArray());
		AssertItems(before);
		var page = await UI.UntilPage<CurrentWorkPage>();
		// Four run rows are drawn, today's heading uses the "d MMMM" format, and no label starts
		// with Dropoff.
		Assert.Equal(4, (await Views<RunStackItemView>(page)).Length);
		Assert.Contains(await Views<Label>(page), a => a.Text == today.ToString("d MMMM"));
		Assert.DoesNotContain(await Views<Label>(page), a => a.Text?.StartsWith("Dropoff") == true);

		// T101's banner names its last clean and no inspection banner shows; T103, in the next
		// test, shows both.
		Assert.StartsWith("Clean In Place Due (Last Clean: ", await UI.OnMain(() => vm.CleaningDueButtonText));
		Assert.False(await UI.OnMain(() => vm.IsInspectionDueButtonVisible));
		await UI.Run(() => vm.CleaningDueButtonCommand);
		await UI.UntilPage<CleaningsPage>();
		await UI.OnMain(() => Shell.Current.Navigation.PopAsync());
		await UI.Until(() => vm.ReloadCommand != null, "current work");

		await UI.Run(() => vm.ReloadCommand);
		// The reload counts as done only when the list has the same length, starts with a date,
		// and its group item is not equal to the old one, so the assertions run on newly built
		// items.
		await UI.Until(() => !GlobalVm.Instance.IsBusy && vm.Items.Count() == before.Length && vm.Items.First() is DateTime && !vm.Items.Skip(1).First().Equals(before[1]), "the reloaded runs");
		AssertItems(await UI.OnMain(() => vm.Items.ToArray()));
	}

	[Fact]
	public async Task J9_UninspectedTrailerShowsBothDueBanners()
	{
		var vm = await OnTruck("T103");
		try
		{
			Assert.Equal("Cleaning Due", await UI.OnMain(() => vm.CleaningDueButtonText));
			Assert.True(await UI.OnMain(() => vm.IsInspectionDueButtonVisible));
			await UI.Run(() => vm.InspectionDueButtonCommand);
			await UI.UntilPage<InspectionsPage>();
		}
		finally { await BackToT101(); }
	}

	[Fact]
	public async Task J10_DoAgainSavesANewRecurrenceAndOpensIt()
	{
		var vm = await OnTruck("T103");
		try
		{
			// Exactly one group on T103 shows its buttons, and it must be Run7's.
			var group = await UI.OnMain(() => vm.Items.OfType<RunRecurrenceVm>().Single(a => a.AreButtonsVisible));
			Assert.Equal(Run7, group.RootRunVm.Run.Id.ToString());
			await UI.Run(() => group.AddRecurrenceCommand);
			await UI.Answer("do this run again", "Yes");
			var run = (RunVm)(await UI.UntilPage<RunDetailsPage>()).BindingContext;
			// The new run records Run7 as its RecurrenceOf and starts with status NSTD; its Id
			// stays empty until the server has stored it.
			Assert.Equal(Run7, run.Run.RecurrenceOf.ToString());
			Assert.Equal("NSTD", run.Run.StatusCode);
			await UI.Until(() => run.Run.Id != Guid.Empty && AppFixture.ServerLines().Contains($"run {run.Run.Id} stored"), "the run saved");

			await UI.Until(() => run.CloseCommand != null, "the run details");
			await UI.Run(() => run.CloseCommand);
			await UI.UntilPage<CurrentWorkPage>();
			await UI.Until(() => vm.Items.OfType<RunRecurrenceVm>().Any(a => a.Items.Any(b => b.Run.Id == run.Run.Id)) && vm.ReloadCommand != null, "the new run in its group");
			// Once the new run has joined the group, the group marked as the last recurrence must
			// refuse both doing the run again and finishing.
			var last = await UI.OnMain(() => vm.Items.OfType<RunRecurrenceVm>().Single(a => a.IsLastRecurrenceOfRootRun));
			Assert.False(await UI.OnMain(() => last.AddRecurrenceCommand.CanExecute(null) || last.CompleteRecurrencesCommand.CanExecute(null)));
		}
		finally { await BackToT101(); }
	}

	[Fact]
	public async Task J10_FinishAsksThenEndsTheRecurrence()
	{
		var vm = await OnTruck("T101");
		var group = await UI.OnMain(() => vm.Items.OfType<RunRecurrenceVm>().Single(a => a.RootRunVm.Run.Id == Guid.Parse(Run1)));
		await UI.Run(() => group.CompleteRecurrencesCommand);
		await UI.Answer("don't want to do this run any more", "No");
		Assert.True(await UI.OnMain(() => group.AreButtonsVisible));
		await UI.Ready(() => group.CompleteRecurrencesCommand);
		// The stored-line count is taken just before the confirmed finish, so the wait below sees
		// only a new store of Run1.
		var stored = AppFixture.ServerLines().Count(a => a == $"run {Run1} stored");
		await UI.Run(() => group.CompleteRecurrencesCommand);
		await UI.Answer("don't want to do this run any more", "Yes");
		Assert.False(await UI.OnMain(() => group.AreButtonsVisible));
		await UI.Until(() => AppFixture.ServerLines().Count(a => a == $"run {Run1} stored") > stored, "the run saved");
	}

	[Fact]
	public async Task J11_RunDetailsShowTheRunItsMapsAndClose()
	{
		await OnTruck("T101");
		var run = await Run(Run1);
		var page = await Open(run);
		Assert.Single(await Views<RunInnerCartageDetailsViewS>(page));
		Assert.Single(await Views<RunInnerStatusViewS>(page));
		Assert.Single(await Views<RunInnerCartageDocketsViewS>(page));
		Assert.Empty(Android.App.AlertDialog.Open); // a completed run warns of nothing

		// The pickup map shows two pins, the truck and then the pickup site, each compared by the
		// label text before the first comma.
		await UI.Run(() => run.DetailsVm.OpenPickupMapCommand);
		var map = await UI.UntilPage<MapPage>();
		Assert.Equal(new[] { "T101", "Hillside Farm" }, await UI.OnMain(() => map.Map.Pins.Select(a => a.Label.Split(',')[0]).ToArray()));
		await UI.OnMain(() => Shell.Current.Navigation.PopAsync());
		// Back on the details page, the close command must be present again before the run is
		// closed.
		await UI.Until(() => UI.Current == page && run.CloseCommand != null, "the run details");

		await UI.Run(() => run.CloseCommand);
		await UI.UntilPage<CurrentWorkPage>();
	}

	[Fact]
	public async Task J11_TurningThePhoneSwitchesTheRunToItsMediumViewsAndBack()
	{
		await OnTruck("T101");
		var run = await Run(Run1);
		var page = await Open(run);
		try
		{
			// In landscape the small (S) views give way to medium (M) ones; turning back is in
			// finally, so the device is always left in portrait.
			await AndroidLauncher.AndroidHost.Turn(landscape: true);
			await UI.Until(() => page.GetVisualTreeDescendants().OfType<RunInnerCartageDetailsViewM>().Any()
				&& page.GetVisualTreeDescendants().OfType<RunInnerStatusViewM>().Any()
				&& page.GetVisualTreeDescendants().OfType<RunInnerCartageDocketsViewM>().Any(), "the medium views");
			Assert.Empty(await Views<RunInnerCartageDetailsViewS>(page));
		}
		finally { await AndroidLauncher.AndroidHost.Turn(landscape: false); }
		await UI.Until(() => page.GetVisualTreeDescendants().OfType<RunInnerCartageDocketsViewS>().Any(), "the small views");
		Assert.Empty(await Views<RunInnerCartageDocketsViewM>(page));
		await UI.Run(() => run.CloseCommand);
		await UI.UntilPage<CurrentWorkPage>();
	}

	[Fact]
	public async Task J11_AnotherThanTheCurrentRunWarnsAndGoBackLeaves()
	{
		await OnTruck("T101");
		// The last visible run that is not CPLT is opened as a run other than the current one. The
		// assert accepts either job type's details view, matching CARTAGE to "Cartage" and any
		// other type to "Service".
		var other = await UI.OnMain(() => RunVmStore.VisibleVms.Last(a => a.Run.StatusCode != "CPLT"));
		var page = await Open(other);
		Assert.Single(await Views<View>(page), a => a is RunInnerCartageDetailsViewS or RunInnerServiceDetailsViewS
			&& a.GetType().Name.Contains(other.Run.JobTypeCode == "CARTAGE" ? "Cartage" : "Service"));
		await UI.Answer("This is not the current Run on your list.", "Go Back");
		await UI.UntilPage<CurrentWorkPage>();
	}

	[Fact]
	public async Task J11_CloseIsHeldWhileADocketIsInvalid()
	{
		await OnTruck("T103");
		try
		{
			var run = await Run(Run8);
			var page = await Open(run);
			await UI.Run(() => run.CloseCommand);
			// Close is refused because of the docket's missing quantity, and after Go Back the
			// same details page must still be current half a second later.
			Assert.Equal("Docket #B2001: Please specify a Quantity", (await UI.Dialog("Problem With Run")).Message);
			await UI.Answer("Problem With Run", "Go Back");
			await Task.Delay(500);
			Assert.Same(page, await UI.OnMain(() => UI.Current));
		}
		finally { await BackToT101(); }
	}
}
