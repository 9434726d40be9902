using System.Diagnostics;
using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class StartTests
{
	[Fact]
	public async Task J1_AppStartsOnTheLogInPage()
	{
		var page = Assert.IsType<LogInPage>(AppFixture.PageAtStart);
		Assert.IsType<LogInVm>(await UI.OnMain(() => page.BindingContext));
	}

	/// <summary>
	/// A new process of the app (the launcher as a child, with this app's HOME) while this one's
	/// session and heartbeat are fresh. The app logs no page, so its log shows the way it takes.
	/// </summary>
	[Fact]
	public async Task J1_ANewProcessWithAFreshSavedSessionResumesStraightToCurrentWork()
	{
		await UI.LogInWithTruck();
		await UI.Until(() => DateTimeOffset.Now - SecureSettingsVm.Instance.LastHeartbeat < TimeSpan.FromMinutes(1), "a fresh heartbeat");
		var bin = new DirectoryInfo(AppContext.BaseDirectory);
		var launcher = Path.Combine(bin.FullName, "../../../../../stubs/AndroidLauncher/bin", bin.Parent.Name, "net10.0/AndroidLauncher.dll");
		using var app = Process.Start(new ProcessStartInfo("dotnet", launcher) { RedirectStandardInput = true, RedirectStandardError = true });
		var log = new List<string>();
		app.ErrorDataReceived += (_, e) => { lock (log) log.Add(e.Data); };
		app.BeginErrorReadLine();
		try
		{
			await UI.Until(() => { lock (log) return log.Any(a => a?.Contains("GlobalVm.LoadTruckDataAsync() loading truck data") == true); }, "the new process to load the truck's data", 40);
		}
		finally
		{
			app.StandardInput.WriteLine("quit");
			await app.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
		}
		Assert.Contains(log, a => a?.Contains("GlobalVm.TryBeginResumeSession()") == true);
		Assert.Contains(log, a => a?.Contains("GlobalVm.CompleteResumeSessionAsync()") == true);
		Assert.DoesNotContain(log, a => a?.Contains("LogInAsync()") == true);
	}
}
