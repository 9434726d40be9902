using AlertDialog = Android.App.AlertDialog;
using AndroidLauncher;
using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;

namespace MireVel.Tests;

/// <summary>Reads and acts on the running app's pages on its main thread, as a user would.</summary>
public static class UI
{
	public static Task<T> OnMain<T>(Func<T> func) => AndroidHost.OnMain(func);

	public static Task OnMain(Action action) => AndroidHost.OnMain(action);

	/// <summary>The page the user sees: a modal on top, else the top of the log-in navigation or of the shell.</summary>
	public static Page Current
	{
		get
		{
			var main = Application.Current.MainPage;
			return main.Navigation.ModalStack.LastOrDefault() ?? (main is NavigationPage nav ? nav.CurrentPage : AppShell.CurrentPage);
		}
	}

	/// <summary>Waits until the condition holds on the main thread.</summary>
	public static async Task Until(Func<bool> condition, string what, int seconds = 20)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!await OnMain(condition))
		{
			Assert.True(DateTime.UtcNow < end, $"Timed out waiting for {what}; the page is {await OnMain(() => Current?.GetType().Name)}, dialogs: {string.Join("; ", AlertDialog.Open.Select(a => a.Title + ": " + a.Message))}");
			await Task.Delay(50);
		}
	}

	public static async Task<T> UntilPage<T>(int seconds = 20) where T : Page
	{
		await Until(() => Current is T, typeof(T).Name, seconds);
		return (T)await OnMain(() => Current);
	}

	/// <summary>The view model of the page the user sees, once that page is a T.</summary>
	public static async Task<TVm> Vm<T, TVm>() where T : Page => (TVm)(await UntilPage<T>()).BindingContext;

	/// <summary>Waits for a dialog whose title or message holds the text.</summary>
	public static async Task<AlertDialog> Dialog(string text, int seconds = 20)
	{
		await Until(() => AlertDialog.Open.Any(a => $"{a.Title} {a.Message}".Contains(text)), $"a dialog with '{text}'", seconds);
		return AlertDialog.Open.First(a => $"{a.Title} {a.Message}".Contains(text));
	}

	public static async Task Answer(string text, string button) => (await Dialog(text)).Answer(button);

	public static Task Run(Func<System.Windows.Input.ICommand> command) => OnMain(() => command().Execute(null));

	static readonly System.Reflection.FieldInfo _executing = typeof(DebouncedCommand).GetField("_executing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

	/// <summary>Waits until the command takes taps again: a DebouncedCommand ignores them while it runs and for its cooldown after.</summary>
	public static Task Ready(Func<System.Windows.Input.ICommand> command) =>
		Until(() => command() is not DebouncedCommand a || !(bool)_executing.GetValue(a), "the command's cooldown", 30);

	/// <summary>Taps the command again once it takes taps.</summary>
	public static async Task Again(Func<System.Windows.Input.ICommand> command)
	{
		await Ready(command);
		await Run(command);
	}

	/// <summary>Logs out, then logs in through a new log-in form; returns the page it lands on.</summary>
	public static async Task<Page> LogIn(string username, string password, string tenant = "lordatro")
	{
		// A new form each time: an earlier attempt's button cooldown would swallow this one.
		await OnMain(() => GlobalVm.Instance.LogOutAndShowLogInPageAsync("Test logs in again"));
		var vm = await Vm<LogInPage, LogInVm>();
		await Until(() => vm.LogInCommand != null, "the log-in form");
		var welcome = await OnMain(() => vm.MessageLabelText);
		await OnMain(() =>
		{
			if (SecureSettingsVm.Instance.CanSetTenantCode)
				SecureSettingsVm.Instance.TenantCode = tenant;
			SecureSettingsVm.Instance.UsernameAndClusterAlias = username;
			vm.Password = password;
			vm.LogInCommand.Execute(null);
		});
		await Until(() => Current is not LogInPage || AlertDialog.Open.Length > 0 || (!vm.IsBusyAtAll && vm.MessageLabelText != welcome), "the log-in to end");
		return await OnMain(() => Current);
	}

	/// <summary>Logs in as the driver and picks the truck if the app asks for one, or in Settings if it kept another; ends on current work.</summary>
	public static async Task<CurrentWorkPage> LogInWithTruck(string fleetNo = "T101", string username = "driver", string password = "Driver123")
	{
		var asked = await LogIn(username, password) is SettingsPage;
		if (!asked && await OnMain(() => GlobalVm.Instance.Truck?.FleetNo) != fleetNo)
			await OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		if (asked || await OnMain(() => GlobalVm.Instance.Truck?.FleetNo) != fleetNo)
			await PickTruck(fleetNo);
		return await UntilPage<CurrentWorkPage>();
	}

	/// <summary>On Settings: picks the truck and saves.</summary>
	public static async Task PickTruck(string fleetNo)
	{
		var vm = await Vm<SettingsPage, SettingsVm>();
		await Until(() => vm.SaveAndCloseCommand != null && vm.Trucks != null, "the settings form");
		await OnMain(() =>
		{
			vm.Truck = vm.Trucks.Single(a => a.FleetNo == fleetNo);
			vm.SaveAndCloseCommand.Execute(null);
		});
		await UntilPage<CurrentWorkPage>();
	}
}
