/*
 * Covers the log-in journeys against the app and its stub server: password, tag and scanned-code
 * log-ins, offline log-in from the cache, password reset and forced or voluntary changes, and tag
 * set-up. It also covers log-out, a session ending on the server, a managed tenant override, and
 * the mailing of a crash left from an earlier run. Most tests start from LogInForm, which logs out
 * first so that no earlier attempt's state carries over. Tests that stop, restart or reconfigure
 * the server, or that change device settings, put them back in finally blocks, because every test
 * in the "app" collection shares one app and one server.
 */
using AndroidLauncher;
using MireVel.Pages;
using MireVel.ViewModels;
using SkiaSharp;
using Xunit;
using AlertDialog = Android.App.AlertDialog;
using Context = Android.Content.Context;
using PackageManager = Android.Content.PM.PackageManager;

namespace MireVel.Tests;

[Collection("app")]
public class LogInTests
{
	[Fact]
	public async Task J2_LogInWithPasswordLandsOnSettingsThenCurrentWork()
	{
		await UI.LogInWithTruck("T101");
		Assert.Equal("driver", await UI.OnMain(() => GlobalVm.Instance.Username));
		Assert.Equal("T101", await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo));
	}

	[Fact]
	public async Task J2_WrongExpiredOrEmptyPasswordGivesTheFormsMessage()
	{
		// Each case builds a fresh form through Failed, so the three messages come from
		// independent attempts; StartsWith lets a form add text after the fixed opening.
		Assert.StartsWith("Incorrect tenant code, username or password.", await Failed("driver", "Wrong123"));
		Assert.StartsWith("Your password has expired.", await Failed("expired", "Expired123"));
		Assert.StartsWith("Please enter your password", await Failed("driver", ""));
	}

	[Fact]
	public async Task J2_ObsoleteAppLinksToTheStoreWhenInstalledFromIt_ObsoleteOsIsRefused()
	{
		try
		{
			// RestartServer sets the named minimum to 99, so the device is always below it; the OS
			// check is tried alone first, then the app-version check alone.
			await RestartServer("MinOsVersions__Android");
			Assert.Equal("This device is not supported.", await Failed("driver", "Driver123"));
			await RestartServer("MinAppVersion");
			Assert.Equal("This app is out-of-date.", await Failed("driver", "Driver123"));
			await UI.Answer("contact your dispatcher", "Ok");
			// With this installer name the app counts as installed from the store, which turns the
			// out-of-date dialog from "contact your dispatcher" into an "Update Now" choice.
			PackageManager.Device.InstallerPackageName = "com.android.vending";
			Assert.Equal("This app is out-of-date.", await Failed("driver", "Driver123"));
			await UI.Answer("go to the app store", "Update Now");
			await UI.Until(() => Context.StartedActivities.Any(a => a.Package == "com.android.vending" && a.Data.ToString().Contains("play.google.com")), "the store page");
		}
		finally
		{
			// The installer name and the server's minimums are reset even when an assert fails,
			// since later tests run on the same device and server.
			PackageManager.Device.InstallerPackageName = null;
			await RestartServer();
		}
	}

	[Fact]
	public async Task J2_OfflineLogInFromTheCacheAfterTheFirstOnlineLogIn()
	{
		// The purge clears what was stored, so the online log-in that follows is the one whose
		// cache the offline attempts below rely on.
		await LogInForm();
		await UI.OnMain(() => GlobalVm.Instance.PurgeAndLogOut());
		await UI.LogInWithTruck("T101");
		AppFixture.StopServer();
		try
		{
			// With the server stopped, the right password must still reach current work with
			// IsOnline false, and a wrong password must be refused from the cache alone.
			Assert.IsType<CurrentWorkPage>(await UI.LogIn("driver", "Driver123"));
			Assert.False(await UI.OnMain(() => GlobalVm.Instance.IsOnline));
			Assert.IsType<LogInPage>(await UI.LogIn("driver", "Wrong123"));
		}
		finally
		{
			await AppFixture.StartServerAsync();
		}
	}

	[Fact]
	public async Task J3_LogInWithTag()
	{
		var vm = await LogInForm("driver");
		// The first tag is not known to the server, so its message must appear before the
		// registered tag is tried; Tap keeps retrying until a reader is listening.
		await Tap("0102030405");
		await UI.Until(() => vm.MessageLabelText.StartsWith("Incorrect tenant code, username or tag."), "the wrong tag's message");
		await Tap("04A1B2C3D4");
		await UI.Until(() => UI.Current is SettingsPage or CurrentWorkPage, "the log-in by tag");
		await UI.Until(() => AppFixture.ServerLines().Contains("driver logged in by tag"), "the server's log-in by tag");
	}

	[Fact]
	public async Task J4_LogInWithScannedCode()
	{
		var vm = await LogInForm("driver");
		await OpenScanner();
		// Cancelling once and reopening checks that a cancelled scan returns to the log-in page
		// before a real code is scanned.
		await UI.Run(() => vm.CancelScanPasswordCommand);
		await UI.UntilPage<LogInPage>();
		await OpenScanner();
		var code = Path.Combine(AppFixture.Home, "code.png");
		// The QR code holds the password text and is rendered at 200 by 200 pixels; it is then
		// written as a PNG file for AndroidHost.Scan to read.
		var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200 } }.Write("Driver123");
		using (var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888)))
		using (var file = File.Create(code))
		{
			// ZXing's pixel data has four bytes per pixel, matching Bgra8888, so the whole array
			// fits the bitmap's buffer exactly.
			System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
			bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
		}
		Assert.True(await AndroidHost.Scan(code));
		await UI.Until(() => UI.Current is SettingsPage or CurrentWorkPage, "the log-in by scanned code");
		Assert.Equal("driver", await UI.OnMain(() => GlobalVm.Instance.Username));
	}

	[Fact]
	public async Task J5_ResetPasswordWithTheCode_WrongCodeAndWeakPasswordAreShown()
	{
		var vm = await LogInForm("reset");
		await UI.Run(() => vm.BeginResetPasswordCommand);
		await UI.Answer("reset your Blue Direct password", "Yes");
		var cp = await UI.Vm<ChangePasswordPage, ChangePasswordVm>();
		string code = null;
		// The reset code is the last space-separated word of the newest server line starting "[SMS
		// to reset]"; the ?. skips null lines, and the wait also needs the continue command to
		// exist.
		await UI.Until(() => (code = AppFixture.ServerLines().LastOrDefault(a => a?.StartsWith("[SMS to reset]") == true)?.Split(' ')[^1]) != null && cp.ContinueSetPasswordCommand != null, "the code");
		await UI.OnMain(() => { cp.OneTimePassword = "000000"; cp.ContinueSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.SetPasswordContinueMessageLabelText == "Password reset code is incorrect.\nPlease try again.", "the wrong code's message");
		await UI.Ready(() => cp.ContinueSetPasswordCommand);
		await UI.OnMain(() => { cp.OneTimePassword = code; cp.ContinueSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.IsSetPasswordCommitPopupVisible, "the new password");
		await UI.OnMain(() => { cp.NewPassword = cp.ConfirmNewPassword = "lowercase1"; });
		// "lowercase1" has a lower-case letter and a digit but no capital, and both fields match,
		// so only the upper-case rule shows ✗.
		Assert.Equal("1 lower case letter ✓, 1 upper case letter ✗, 1 number ✓, Confirm password must match ✓",
			await UI.OnMain(() => string.Join(", ", cp.Items.Select(a => a.Description + (a.IsMet ? " ✓" : " ✗")))));
		await UI.Run(() => cp.CommitSetPasswordCommand);
		await UI.Until(() => cp.SetPasswordCommitMessageLabelText == "New password does not meet the requirements", "the rules' message");
		await UI.Ready(() => cp.CommitSetPasswordCommand);
		// The password is made unique from the time of day, so a rerun never repeats the current
		// password; its "R", "eset" and digits meet all the rules.
		var password = $"Reset{DateTime.Now:HHmmssff}";
		await UI.OnMain(() => { cp.NewPassword = cp.ConfirmNewPassword = password; cp.CommitSetPasswordCommand.Execute(null); });
		await UI.Answer("reset successfully", "Ok");
		await UI.UntilPage<LogInPage>();
		Assert.IsNotType<LogInPage>(await UI.LogIn("reset", password));
	}

	[Fact]
	public async Task J6_ForcedChangeAfterAWeakPasswordLogIn()
	{
		// A fresh server start restores the "forced" user's weak password, which an earlier run of
		// this test changed to Forced123.
		await RestartServer();
		await UI.LogIn("forced", "forced");
		await UI.Answer("isn't strong enough. Please change it now.", "Ok");
		var cp = await UI.Vm<ChangePasswordPage, ChangePasswordVm>();
		await UI.Until(() => cp.ContinueSetPasswordCommand != null, "the current password");
		await UI.OnMain(() => { cp.CurrentPassword = "forced"; cp.ContinueSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.IsSetPasswordCommitPopupVisible, "the new password");
		await UI.OnMain(() => { cp.NewPassword = cp.ConfirmNewPassword = "Forced123"; cp.CommitSetPasswordCommand.Execute(null); });
		await UI.Answer("changed successfully", "Ok");
		await UI.UntilPage<LogInPage>();
		Assert.IsNotType<LogInPage>(await UI.LogIn("forced", "Forced123"));
		// No alert may be left open once the forced change and the new log-in are done.
		Assert.Empty(AlertDialog.Open);
	}

	[Fact]
	public async Task J6_ChangeFromSettings_WrongCurrentPasswordAndServerRuleAreShown()
	{
		await UI.LogInWithTruck();
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		var settings = await UI.Vm<SettingsPage, SettingsVm>();
		await UI.Until(() => settings.SaveAndCloseCommand != null, "the settings form");
		await UI.Run(() => settings.BeginChangePasswordCommand);
		var cp = await UI.Vm<ChangePasswordPage, ChangePasswordVm>();
		await UI.Until(() => cp.ContinueSetPasswordCommand != null, "the current password");
		await UI.OnMain(() => { cp.CurrentPassword = "Wrong123"; cp.ContinueSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.SetPasswordContinueMessageLabelText == "Your current password was incorrect.\nPlease try again.", "the wrong password's message");
		await UI.Ready(() => cp.ContinueSetPasswordCommand);
		await UI.OnMain(() => { cp.CurrentPassword = "Driver123"; cp.ContinueSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.IsSetPasswordCommitPopupVisible, "the new password");
		// Reusing the current password passes the rules checked on the form, so the refusal shown
		// here comes from the server.
		await UI.OnMain(() => { cp.NewPassword = cp.ConfirmNewPassword = "Driver123"; cp.CommitSetPasswordCommand.Execute(null); });
		await UI.Until(() => cp.SetPasswordCommitMessageLabelText == "New password must differ from the current password.\nPlease try again.", "the server's rule");
		await UI.Run(() => cp.CancelSetPasswordCommand);
		await UI.UntilPage<SettingsPage>();
	}

	[Fact]
	public async Task J7_SetUpAndClearTheTag_TagOfAnotherUserIsRefused()
	{
		// The "tagger" user first taps a tag that already belongs to another user and is refused,
		// then taps a free tag that is accepted; the wait allows 30 seconds for the server's
		// answer.
		await UI.LogInWithTruck(username: "tagger", password: "Tagger123");
		var settings = await TagPopup();
		await Tap("04A1B2C3D4");
		await UI.Until(() => settings.SetUpTagMessageLabelText == "The tag you tapped is already in use.\nPlease try a different tag.", "the tag in use", 30);
		await Tap("0A0B0C0D");
		await UI.Answer("tag was set up successfully", "Ok");
		// Logging in with the new tag proves it was stored; it is then cleared and checked in the
		// server log, so a rerun finds the tag free again.
		await LogInForm("tagger");
		await Tap("0A0B0C0D");
		await UI.UntilPage<CurrentWorkPage>();
		settings = await TagPopup();
		await UI.Run(() => settings.ClearTagCommand);
		await UI.Answer("tag was cleared successfully", "Ok");
		await UI.Until(() => AppFixture.ServerLines().Contains("Tag of tagger set to (none)"), "the server's cleared tag");
	}

	[Fact]
	public async Task J20_LogOutFromTheMenuAfterConfirming()
	{
		await UI.LogInWithTruck();
		await LogOutMenu("No");
		// After "No" the log-out command must become usable again, and the app must still be on
		// current work.
		await UI.Ready(() => GlobalVm.Instance.LogOutCommand);
		Assert.IsType<CurrentWorkPage>(await UI.OnMain(() => UI.Current));
		await LogOutMenu("Yes");
		await UI.UntilPage<LogInPage>();
		Assert.False(await UI.OnMain(() => GlobalVm.Instance.IsLoggedIn));
	}

	[Fact]
	public async Task J20_Unauthorized401EndsTheSession()
	{
		var work = await UI.LogInWithTruck();
		// The service drops its sessions (as when they expire on its side): it restarts without its session file.
		var bin = new DirectoryInfo(AppContext.BaseDirectory);
		AppFixture.StopServer();
		// The session file lies in the stub server's build folder, which is found by walking up
		// from the test binaries and reusing their configuration folder name, bin.Parent.Name;
		// deleting it while the server is stopped makes the next start forget every session.
		File.Delete(Path.Combine(bin.FullName, "../../../../../stubs/Bd2ApiServer/bin", bin.Parent.Name, "net10.0/sessions.txt"));
		await AppFixture.StartServerAsync();
		// With no session left, the reload's request is refused, so it must end with the
		// session-ended message and the log-in page.
		await UI.Run(() => ((CurrentWorkVm)work.BindingContext).ReloadCommand);
		await UI.Answer("Your session has ended", "Ok");
		await UI.UntilPage<LogInPage>();
	}

	[Fact]
	public async Task J22_OverrideTenantCodeSetsAndLocksTheTenant()
	{
		await LogInForm();
		await UI.OnMain(() => SecureSettingsVm.Instance.TenantCode = "other");
		try
		{
			// The override arrives as a managed app restriction. It must replace the tenant typed
			// earlier ("other") and hide the tenant entry. A log-in that names "other" still
			// succeeds because the locked tenant wins.
			await AndroidHost.Restrictions(new Dictionary<string, string> { ["overrideTenantCode"] = "lordatro" });
			Assert.Equal("lordatro", await UI.OnMain(() => SecureSettingsVm.Instance.TenantCode));
			Assert.False(await UI.OnMain(() => ((LogInPage)UI.Current).FindByName<View>("_tenantCodeEntry").IsVisible));
			Assert.IsNotType<LogInPage>(await UI.LogIn("driver", "Driver123", tenant: "other"));
			await LogInForm();
		}
		finally
		{
			// Clearing the restrictions must hand the tenant choice back, which is checked through
			// CanSetTenantCode after the finally.
			await AndroidHost.Restrictions(new Dictionary<string, string>());
		}
		Assert.True(await UI.OnMain(() => SecureSettingsVm.Instance.CanSetTenantCode));
	}

	[Fact]
	public async Task J24_LastCriticalErrorAndCheckpointAreMailedAfterLogIn()
	{
		await LogInForm();
		// The first collection clears any earlier unobserved task fault before the checkpoint is
		// set; the second surfaces the fault left on purpose, which reaches the app's handler only
		// when the faulted task is finalized.
		GC.Collect();
		GC.WaitForPendingFinalizers();
		await UI.OnMain(() => Log.SetCheckpoint("Left from the last run"));
		LeaveAnUnobservedFault();
		GC.Collect();
		GC.WaitForPendingFinalizers();
		// The critical-error file must carry the checkpoint text, which the next log-in is
		// expected to mail.
		Assert.Contains("Left from the last run", File.ReadAllText(Path.Combine(AppFixture.Home, "last-critical-error.txt")));

		var before = AppFixture.ServerLines().Length;
		await UI.LogIn("driver", "Driver123");
		// Each matching server line ends with " kept in " and a file path; the 9 characters of
		// that marker are skipped to read the file, and exactly two mails must contain the
		// checkpoint.
		await UI.Until(() => AppFixture.ServerLines().Skip(before).Where(a => a?.StartsWith("Diagnostics e-mail") == true)
			.Count(a => File.ReadAllText(a[(a.IndexOf(" kept in ") + 9)..]).Contains("Left from the last run")) == 2, "the two mails");

		// A critical error on the UI thread sends the pending auto mail there and then.
		before = AppFixture.ServerLines().Length;
		// The 20-second limit turns a hang on the UI thread into a failure instead of a stuck
		// test.
		await UI.OnMain(() => { Log.SetDiagnosticsAutoMailPending(); Log.CriticalError("Critical on the UI thread"); }).WaitAsync(TimeSpan.FromSeconds(20));
		await UI.Until(() => AppFixture.ServerLines().Skip(before).Any(a => a?.StartsWith("Diagnostics e-mail") == true), "the auto mail");
	}

	/// <summary>A crash the app's own handlers catch: a task's exception that nobody observed.</summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static void LeaveAnUnobservedFault() =>
		((IAsyncResult)Task.Run(() => throw new InvalidOperationException("Left from the last run"))).AsyncWaitHandle.WaitOne();

	/// <summary>
	/// A new log-in form (logged out), so no earlier attempt's button cooldown is left, with the
	/// tenant and the user name typed.
	/// </summary>
	static async Task<LogInVm> LogInForm(string username = null)
	{
		await UI.OnMain(() => GlobalVm.Instance.LogOutAndShowLogInPageAsync("Test logs in again"));
		var vm = await UI.Vm<LogInPage, LogInVm>();
		// The form counts as ready once LogInCommand is non-null.
		await UI.Until(() => vm.LogInCommand != null, "the log-in form");
		if (username != null)
			await UI.OnMain(() => (SecureSettingsVm.Instance.TenantCode, SecureSettingsVm.Instance.UsernameAndClusterAlias) = ("lordatro", username));
		return vm;
	}

	/// <summary>A log-in on a new form that stays on the form; its message.</summary>
	static async Task<string> Failed(string username, string password)
	{
		await LogInForm();
		Assert.IsType<LogInPage>(await UI.LogIn(username, password));
		// The message is read from whatever page is current, which the IsType assert above has
		// just proven is the log-in page.
		return await UI.OnMain(() => ((LogInVm)UI.Current.BindingContext).MessageLabelText);
	}

	/// <summary>Restarts the server replacement from its seed, with the named minimum version (if any) out of reach.</summary>
	static async Task RestartServer(string minimum = null)
	{
		await LogInForm();
		AppFixture.StopServer();
		// Both minimums are cleared before the optional one is set, so a restart never keeps a
		// minimum from an earlier call.
		Environment.SetEnvironmentVariable("MinAppVersion", null);
		Environment.SetEnvironmentVariable("MinOsVersions__Android", null);
		if (minimum != null)
			Environment.SetEnvironmentVariable(minimum, "99");
		await AppFixture.StartServerAsync();
	}

	static async Task OpenScanner()
	{
		// Scan Password must be the only button with that text, and it is clicked through
		// IButtonController.SendClicked.
		await UI.OnMain(() => ((IButtonController)UI.Current.GetVisualTreeDescendants().OfType<Button>().Single(a => a.Text == "Scan Password")).SendClicked());
		var vm = await UI.Vm<ScanPasswordPage, LogInVm>();
		await UI.Until(() => vm.CommitScanPasswordCommand != null, "the scanner");
	}

	/// <summary>Settings, Set Up Tag, the password: the popup waiting for a tag.</summary>
	static async Task<SettingsVm> TagPopup()
	{
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//settings"));
		var settings = await UI.Vm<SettingsPage, SettingsVm>();
		await UI.Until(() => settings.BeginSetUpTagCommand != null, "the settings form");
		await UI.Run(() => settings.BeginSetUpTagCommand);
		await UI.Until(() => settings.IsEnterPasswordPopupVisible, "the password popup");
		// The tag set-up asks for the password first; Tagger123 is the password J7 logs in with.
		await UI.OnMain(() => { settings.Password = "Tagger123"; settings.CommitEnterPasswordCommand.Execute(null); });
		await UI.Until(() => settings.IsSetUpTagPopupVisible, "the tag popup");
		return settings;
	}

	/// <summary>A tag comes near the phone once a reader listens for it.</summary>
	static async Task Tap(string hex)
	{
		// AndroidHost.Tag returns false while no reader is listening, so the loop polls every 50
		// ms with no limit of its own.
		while (!await AndroidHost.Tag(Convert.FromHexString(hex)))
			await Task.Delay(50);
	}

	static async Task LogOutMenu(string answer)
	{
		// The Log Out shell item is activated through IMenuItemController, and its confirmation is
		// answered with the given choice.
		await UI.OnMain(() => ((IMenuItemController)AppShell.Instance.Items.Single(a => a.Title == "Log Out")).Activate());
		await UI.Answer("Are you sure you want to log out?", answer);
	}
}
