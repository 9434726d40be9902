using AndroidLauncher;
using Xunit;

namespace MireVel.Tests;

/// <summary>Reads and acts on the running app's pages on its main thread.</summary>
public static class UI
{
	public static Task<T> OnMain<T>(Func<T> func) => AndroidHost.OnMain(func);

	public static Task OnMain(Action action) => AndroidHost.OnMain(action);

	/// <summary>The page the user sees: the top of the log-in navigation, else the shell's.</summary>
	public static Task<Page> CurrentPage() => OnMain(() =>
		Application.Current.MainPage is NavigationPage nav ? nav.CurrentPage : AppShell.CurrentPage);

	/// <summary>Waits until the condition holds on the main thread.</summary>
	public static async Task Until(Func<bool> condition, string what, int seconds = 20)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!await OnMain(condition))
		{
			Assert.True(DateTime.UtcNow < end, $"Timed out waiting for {what}");
			await Task.Delay(50);
		}
	}

	public static async Task<T> UntilPage<T>(int seconds = 20) where T : Page
	{
		await Until(() => (Application.Current.MainPage is NavigationPage nav ? nav.CurrentPage : AppShell.CurrentPage) is T, typeof(T).Name, seconds);
		return (T)await CurrentPage();
	}
}
