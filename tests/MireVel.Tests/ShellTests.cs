/*
 * Tests the app's shell through the settings page's more menu, the diagnostics page, the flyout
 * and the window theme, and checks what each action leaves behind in dialogs, the server log, the
 * clipboard, the cache file and started activities. MoreMenu goes to settings, runs the menu
 * command and hands off to Sheet, which answers the open action sheet; Diagnostics builds on
 * MoreMenu to open the log page. Every test starts with its own log-in, and the shared "app"
 * collection makes them run one after another against one app and one server.
 */
using AndroidLauncher;
using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;
using AlertDialog = Android.App.AlertDialog;

namespace MireVel.Tests;

[Collection("app")]
public class ShellTests
{
	/// <summary>Opens Settings' more menu, waits for the sheet and answers it; returns its buttons.</summary>
	static async Task<string[]> MoreMenu(string button)
	{
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		var vm = await UI.Vm<SettingsPage, SettingsVm>();
		// The command can still be null just after the page opens, so the helper waits for it
		// before running it.
		await UI.Until(() => vm.ShowMoreMenuCommand != null, "the more menu");
		await UI.Run(() => vm.ShowMoreMenuCommand);
		return await Sheet(button);
	}

	static async Task<string[]> Sheet(string button)
	{
		// An action sheet is recognised only by offering a Cancel button, and the first such open
		// dialog is the one answered.
		await UI.Until(() => AlertDialog.Open.Any(a => a.Buttons.Contains("Cancel")), "an action sheet");
		var sheet = AlertDialog.Open.First(a => a.Buttons.Contains("Cancel"));
		sheet.Answer(button);
		// The buttons are returned so that a caller can check what was offered, as the admin test
		// does with Cancel.
		return sheet.Buttons;
	}

	static async Task<DiagnosticsVm> Diagnostics()
	{
		await MoreMenu("Show Diagnostics");
		var vm = await UI.Vm<DiagnosticsPage, DiagnosticsVm>();
		// Both the log text and the send command must be ready, because callers read Text and run
		// SendCommand at once.
		await UI.Until(() => vm.Text != null && vm.SendCommand != null, "the log");
		return vm;
	}

	/// <summary>
	/// Compares the shell's current Style with the resource object stored under the key.
	/// </summary>
	static bool IsShellStyle(string key) => AppShell.Instance.Style == Application.Current.Resources[key];

	[Fact]
	public async Task J19_DiagnosticsShownRefreshedSentCopiedAndCleared()
	{
		await UI.LogInWithTruck("T101");
		var vm = await Diagnostics();
		// The entry is written after the page is open, so it can appear only through a refresh of
		// the page.
		Log.Info("Shown on the next tick");
		await UI.Until(() => vm.Text.Contains("Shown on the next tick"), "the refresh");

		await UI.Run(() => vm.SendCommand);
		await UI.Answer("send diagnostics", "Yes");
		await UI.Answer("sent successfully", "Ok");
		// Each matching server line ends with a file path. IndexOf finds " kept in " and adding 9
		// skips its nine characters, so the slice is the path that follows. The mail read from
		// that file must say "Auto: False" for a send from the button and must contain the new log
		// entry.
		await UI.Until(() => AppFixture.ServerLines().Where(a => a?.StartsWith("Diagnostics e-mail from driver") == true)
			.Any(a => File.ReadAllText(a[(a.IndexOf(" kept in ") + 9)..]) is var mail && mail.Contains("Auto: False") && mail.Contains("Shown on the next tick")), "the mail");

		await UI.Run(() => vm.ShowMoreMenuCommand);
		await Sheet("Copy");
		await UI.Answer("copied", "Ok");
		// OnMain returns the task of GetTextAsync, so the first await yields that task and the
		// second yields the clipboard text.
		Assert.Contains("Shown on the next tick", await await UI.OnMain(() => Clipboard.Default.GetTextAsync()));

		await UI.Again(() => vm.ShowMoreMenuCommand);
		await Sheet("Clear");
		await UI.Answer("clear all diagnostics", "Yes");
		// A cleared log must hold the note about the manual clear and none of the earlier entries.
		await UI.Until(() => vm.Text.Contains("Log manually cleared") && !vm.Text.Contains("Shown on the next tick"), "the cleared log");
		await UI.Run(() => vm.CloseCommand);
	}

	[Fact]
	public async Task J19_PurgeOfflineDataLogsOutAndDeletesTheCache()
	{
		await UI.LogInWithTruck("T101");
		await MoreMenu("Purge Offline Data");
		await UI.Answer("purge offline data", "Yes");
		await UI.Answer("Offline Data Purged", "Ok");
		await UI.UntilPage<LogInPage>();
		// The purge must also delete the cache file from the app's home folder, not only log the
		// driver out.
		Assert.False(File.Exists(Path.Combine(AppFixture.Home, "bd2api-cache.json")));
	}

	[Fact]
	public async Task J19_TestingItemOnlyForAdmins()
	{
		await UI.LogIn("plain", "Plain123");
		// The plain account's menu lacks the Testing item, and the sheet is closed with Cancel.
		Assert.DoesNotContain("[ Testing ]", await MoreMenu("Cancel"));

		await UI.LogInWithTruck("T101");
		await MoreMenu("[ Testing ]");
		await Sheet("Trigger Diagnostics Auto Mail");
		await UI.Answer("Auto Mail Triggered", "Ok");
	}

	[Fact]
	public async Task J19_J23_WithoutTheServerSendFailsThenTheShellGoesOfflineAndSendIsRefused()
	{
		await UI.LogInWithTruck("T101");
		Assert.True(await UI.OnMain(() => IsShellStyle("onlineShellStyle")));
		var vm = await Diagnostics();
		// The server is restarted in the finally block, so later tests in the collection have it
		// even when an assertion here fails.
		AppFixture.StopServer();
		try
		{
			// With the server stopped the send is attempted and fails, but the shell has not yet
			// switched to the offline style.
			await UI.Run(() => vm.SendCommand);
			await UI.Answer("send diagnostics", "Yes");
			await UI.Answer("could not be sent", "Ok");
			await UI.Run(() => vm.CloseCommand);

			var settings = await UI.Vm<SettingsPage, SettingsVm>();
			await UI.Run(() => settings.ReloadCommand);
			await UI.Answer("Unable To Reload", "Ok");
			// Only the failed reload switches the shell to the offline style. After that, Send is
			// refused with its own message and no attempt is made.
			Assert.True(await UI.OnMain(() => IsShellStyle("offlineShellStyle")));
			vm = await Diagnostics();
			await UI.Run(() => vm.SendCommand);
			await UI.Answer("cannot be sent right now", "Ok");
		}
		finally
		{
			await AppFixture.StartServerAsync();
		}
		// A fresh log-in with the server back must return the shell to the online style.
		await UI.LogInWithTruck("T101");
		Assert.True(await UI.OnMain(() => IsShellStyle("onlineShellStyle")));
	}

	[Fact]
	public async Task J23_FlyoutShowsCleaningsAndInspectionsByLinesOfBusinessAndTheLinkOpens()
	{
		// Returns the visibility of the two flyout items in a fixed order, Cleanings first and
		// Inspections second.
		static Task<bool[]> Shown() => UI.OnMain(() => new[] { "Cleanings", "Inspections" }.Select(t => AppShell.Instance.Items.Single(a => a.Title == t).IsVisible).ToArray());

		await UI.LogInWithTruck("T101");
		Assert.Equal(new[] { true, true }, await Shown());
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		await UI.PickTruck("T102");
		// T101 shows both items, giving [true, true], while T102 hides Inspections, giving [true,
		// false].
		Assert.Equal(new[] { true, false }, await Shown());
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		await UI.PickTruck("T101");

		// The menu item is activated through IMenuItemController, which is how a tap is replayed
		// here.
		await UI.OnMain(() => ((IMenuItemController)AppShell.Instance.Items.Single(a => a.Title == "Blue Connect")).Activate());
		await UI.Until(() => Android.Content.Context.StartedActivities.LastOrDefault()?.Data?.ToString() == "http://127.0.0.1:5080/lordatro/", "the link's view intent");
		// The last started activity must be a view intent carrying the server's base path.
		Assert.Equal(Android.Content.Intent.ActionView, Android.Content.Context.StartedActivities.Last().Action);
	}

	[Fact]
	public async Task ReloadingTruckDataKeepsTheFlyoutPageShown()
	{
		await UI.LogInWithTruck("T101");
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//cleanings"));
		var vm = await UI.Vm<CleaningsPage, CleaningsVm>();
		await UI.Until(() => vm.ReloadCommand != null, "the cleanings");
		// Counts the truck marker GETs in the server log, so a rise shows that the reload actually
		// fetched data.
		static int Loads() => AppFixture.ServerLines().Count(a => a?.StartsWith("GET /lordatro/truckmarker/") == true);
		var loads = Loads();
		await UI.Run(() => vm.ReloadCommand);
		// The reload counts as finished only once the fetch is logged and loading has ended. Only
		// then is the shown page checked.
		await UI.Until(() => Loads() > loads && !GlobalVm.Instance.IsLoading, "the reload");
		Assert.IsType<CleaningsPage>(await UI.OnMain(() => UI.Current));
	}

	[Fact]
	public async Task J25_DarkAndLightModeSetTheStatusBar()
	{
		var window = AndroidHost.Activity.Window;
		await AndroidHost.Theme(dark: true);
		// The colour and the flags are compared as one tuple, so a single failure reports both
		// values.
		Assert.Equal((unchecked((int)0xFF1565C0), 0), (window.StatusBarColor.ToArgb(), window.SystemBarsAppearance));
		await AndroidHost.Theme(dark: false);
		Assert.Equal(8, window.SystemBarsAppearance); // light status bar icons
	}
}
