/*
 * Drives the cleaning screens through the running app as a user would. The UI helpers run
 * commands, answer alerts and wait. The Form helpers log in, open pages, and fill pickers and
 * entries found by their labels in the page's visual tree. Each test logs in with a truck first,
 * since the cleanings offered depend on it. The first test takes one cleaning through add, edit
 * and delete, checking the list and the trailers' RequiresClean flags after each step. Form's
 * picks and typing touch controls, so the tests run them inside UI.OnMain.
 */
using System.Windows.Input;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using MireVel.ViewModels;
using MireVel.Views;
using Xunit;

namespace MireVel.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, so these tests take turns with the others
/// in "app" on the one running app.
/// </summary>
[Collection("app")]
public class CleaningTests
{
	static readonly Guid Tr303 = Guid.Parse("30000000-0000-0000-0000-000000000003"), Tr304 = Guid.Parse("30000000-0000-0000-0000-000000000004"), CalleriaMilk = Guid.Parse("71a964b4-162b-43c8-8ac1-dee895632a06");

	/// <summary>
	/// Single throws unless exactly one trailer record has this id under the Calleria Milk work
	/// type.
	/// </summary>
	static TrailerLob Trailer(Guid id) => TrailerLobStore.Items.Single(a => a.Id == id && a.LobId == CalleriaMilk);

	[Fact]
	public async Task J15_CleaningAddedWithTrailerIssueEditedAndDeleted()
	{
		await Form.LogIn("T102");
		var list = await Form.Show<CleaningsPage, CleaningsVm>("//cleanings", a => a.AddCommand);
		await UI.Run(() => list.AddCommand);
		// Details waits for BeginSaveCommand, so the form's commands are set before any field is
		// filled.
		var (page, vm) = await Form.Details<CleaningDetailsPage, CleaningVm>(a => a.BeginSaveCommand);
		await UI.OnMain(() =>
		{
			Form.Pick(page, "Work Type", "Calleria Milk");
			Form.Pick(page, "Cleaning Type", "Clean In Place");
			Form.Pick(page, "Trailer 1", "TR304");
			Form.Pick(page, "Trailer 2", "TR303");
			Form.Pick(page, "Chemical", "Caustic");
			Form.Pick(page, "Titration", "0.5");
			Form.Pick(page, "Location", "Plant Wash Bay");
			Form.Type(page, "Bay", "2");
			// -5 is kept so the first save is refused; Go Back then leaves the filled form open
			// for the corrected temperature.
			Form.Type(page, "Temperature (°C)", "-5");
		});
		await UI.Run(() => vm.BeginSaveCommand);
		await UI.Answer("Source temperature is too low", "Go Back");

		await UI.OnMain(() => Form.Type(page, "Temperature (°C)", "70"));
		await UI.Again(() => vm.BeginSaveCommand);
		// A save that passes the checks still stops at the trailer issues popup;
		// CommitSaveAndCloseCommand finishes it.
		await UI.Until(() => vm.IsTrailerIssuesPopupVisible, "the trailer issues popup");
		await UI.OnMain(() => Form.Pick(page, "Trailer 1 Issue", "Valve Leak"));
		await UI.Run(() => vm.CommitSaveAndCloseCommand);
		// Giving Trailer 1 an issue makes the app demand another cleaning before the list comes
		// back.
		await UI.Answer("You MUST complete another Cleaning", "Ok");
		await UI.UntilPage<CleaningsPage>();
		// The list mixes a year header, 1 January of this year, with cleanings; the new cleaning
		// must come right after that header.
		Assert.Equal(new object[] { new DateTime(DateTime.Now.Year, 1, 1), vm }, await UI.OnMain(() => list.Items.Take(2).ToArray()));
		Assert.Equal("Calleria Milk • Clean In Place • Caustic", await UI.OnMain(() => vm.Description));
		// TR304 was picked as Trailer 1, so the Valve Leak issue is expected to mark it as needing
		// a clean.
		Assert.True(await UI.OnMain(() => vm.StackItemBorderStyle != null && Trailer(Tr304).RequiresClean));
		// The Id stays empty until the saved cleaning comes back, so a non-empty Id stands for the
		// upload having finished.
		await UI.Until(() => vm.Cleaning.Id != Guid.Empty, "the server's copy", 30);

		await UI.Run(() => vm.EditCommand);
		// Only the page is taken: the list keeps the same view model, and the test goes on using
		// vm.
		page = (await Form.Details<CleaningDetailsPage, CleaningVm>(a => a.BeginSaveCommand)).Item1;
		await UI.OnMain(() =>
		{
			Form.Pick(page, "Cleaning Type", "Drain and Rinse");
			// Clearing Trailer 1's issue is what the assertion at the next RequiresClean check
			// expects to lift TR304's flag.
			Form.Pick(page, "Trailer 1 Issue", "(none)");
		});
		await UI.Run(() => vm.BeginSaveCommand);
		await UI.Until(() => vm.IsTrailerIssuesPopupVisible, "the trailer issues popup");
		await UI.Run(() => vm.CommitSaveAndCloseCommand);
		await UI.UntilPage<CleaningsPage>();
		Assert.False(await UI.OnMain(() => Trailer(Tr304).RequiresClean));
		// The server's reply replaces the model sent: it got the edited type.
		var sent = await UI.OnMain(() => vm.Cleaning);
		await UI.Until(() => vm.Cleaning != sent && vm.Cleaning.TypeCode == "DRAIN", "the server's copy", 30);

		await UI.Run(() => vm.EditCommand);
		// The result is dropped; the wait only makes sure DeleteCommand is set before it runs.
		await Form.Details<CleaningDetailsPage, CleaningVm>(a => a.DeleteCommand);
		await UI.Run(() => vm.DeleteCommand);
		await UI.Answer("delete this Cleaning", "Yes");
		await UI.UntilPage<CleaningsPage>();
		Assert.DoesNotContain(vm, await UI.OnMain(() => list.Items));
		// The trailers' last cleaning is the seeded one again: its issue is TR303's, first there.
		Assert.Equal((true, false), await UI.OnMain(() => (Trailer(Tr303).RequiresClean, Trailer(Tr304).RequiresClean)));
		// The server's log line is the only proof that the delete reached it, hence the longer
		// wait.
		await UI.Until(() => AppFixture.ServerLines().Contains($"cleaning {vm.Cleaning.Id} deleted"), "the server's delete", 30);
	}

	[Fact]
	public async Task CleaningsLoadedAtLogInShowTheirPumpTrucksTitration()
	{
		await Form.LogIn("T102");
		// Logging in again with the truck kept loads its cleanings during the log-in.
		await UI.LogIn("driver", "Driver123");
		var list = await Form.Show<CleaningsPage, CleaningsVm>("//cleanings", a => a.AddCommand);
		// Single throws unless the seeded cleaning with this id was loaded exactly once.
		var seeded = await UI.OnMain(() => list.Items.OfType<CleaningVm>().Single(a => a.Cleaning.Id == Guid.Parse("80000000-0000-0000-0000-000000000003")));
		await UI.Run(() => seeded.EditCommand);
		// The test only leaves this form, so it waits for CancelCommand rather than
		// BeginSaveCommand.
		var (page, _) = await Form.Details<CleaningDetailsPage, CleaningVm>(a => a.CancelCommand);
		// Performed two days ago: shown, not edited.
		var titration = await UI.OnMain(() => page.GetVisualTreeDescendants().OfType<LabeledTextView>().Single(a => a.Label == "Titration"));
		// The titration must appear as visible read-only text, "0.4", rather than as a picker.
		Assert.True(await UI.OnMain(() => titration.IsVisible && titration.Text == "0.4"));
		await UI.Run(() => seeded.CancelCommand);
		await UI.UntilPage<CleaningsPage>();
	}

	[Fact]
	public async Task UnsavedCleaningStopsNavigationAndIsAbandonedOnlyWhenConfirmed()
	{
		await Form.LogIn("T101");
		var list = await Form.Show<CleaningsPage, CleaningsVm>("//cleanings", a => a.AddCommand);
		await UI.Run(() => list.AddCommand);
		var (page, vm) = await Form.Details<CleaningDetailsPage, CleaningVm>(a => a.CancelCommand);
		// Only the work type is picked, so the form is both changed and incomplete.
		await UI.OnMain(() => Form.Pick(page, "Work Type", "Lordatro Grapes"));

		await UI.OnMain(() => AppShell.Instance.GoToAsync("//currentwork"));
		// Leaving for another flyout page is held back by the form's validation; Go Back keeps the
		// cleaning page current.
		await UI.Answer("Please select a Type", "Go Back");
		Assert.Same(page, await UI.OnMain(() => UI.Current));

		await UI.Run(() => vm.CancelCommand);
		// "No" keeps the form; only the second cancel, answered "Yes", leaves it.
		await UI.Answer("You have unsaved changes", "No");
		await UI.Again(() => vm.CancelCommand);
		await UI.Answer("You have unsaved changes", "Yes");
		await UI.UntilPage<CleaningsPage>();
		// Abandoning a new cleaning clears its Lob and keeps it out of the list.
		Assert.Null(await UI.OnMain(() => vm.Lob));
		Assert.DoesNotContain(vm, await UI.OnMain(() => list.Items));
	}
}

/// <summary>The cleaning and inspection forms, as a user fills them.</summary>
static class Form
{
	/// <summary>Logs in with the truck, picked in Settings if another is kept.</summary>
	public static async Task LogIn(string fleetNo)
	{
		await UI.LogInWithTruck(fleetNo);
		// LogInWithTruck may keep a truck chosen before; only when its fleet number differs is the
		// truck changed in Settings.
		if (await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo) != fleetNo)
		{
			await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
			await UI.PickTruck(fleetNo);
		}
	}

	/// <summary>Opens a flyout item's page.</summary>
	public static async Task<TVm> Show<TPage, TVm>(string route, Func<TVm, ICommand> ready) where TPage : Page
	{
		await UI.OnMain(() => AppShell.Instance.GoToAsync(route));
		var vm = await UI.Vm<TPage, TVm>();
		// A view model's commands are set once it has loaded, so the chosen command turning
		// non-null marks the page as ready; the page type's name labels the wait.
		await UI.Until(() => ready(vm) != null, typeof(TPage).Name);
		return vm;
	}

	public static async Task<(TPage, TVm)> Details<TPage, TVm>(Func<TVm, ICommand> ready) where TPage : Page
	{
		var page = await UI.UntilPage<TPage>();
		// The cast throws if the page is bound to another view model type.
		var vm = (TVm)await UI.OnMain(() => page.BindingContext);
		await UI.Until(() => ready(vm) != null, typeof(TPage).Name);
		return (page, vm);
	}

	/// <summary>Picks the item shown as text in the picker with that label.</summary>
	public static void Pick(Page page, string label, string text)
	{
		// First takes the first picker view with that label. Single then throws unless it holds
		// exactly one Picker.
		var picker = page.GetVisualTreeDescendants().OfType<LabeledPickerView>().First(a => a.Label == label)
			.GetVisualTreeDescendants().OfType<Picker>().Single();
		// Items are matched by their ToString text. Single throws if no item shows that text, or
		// if two do.
		picker.SelectedItem = picker.ItemsSource.Cast<object>().Single(a => a.ToString() == text);
	}

	/// <summary>
	/// Unlike Pick, the labelled entry view must be unique on the page, or Single throws.
	/// </summary>
	public static void Type(Page page, string label, string text) =>
		page.GetVisualTreeDescendants().OfType<LabeledEntryView>().Single(a => a.Label == label)
			.GetVisualTreeDescendants().OfType<Entry>().Single().Text = text;
}
