/*
 * Follows push notifications from the app's Firebase registration through to its notification
 * list. After log-in, the truck's token and the cluster's topic must be registered. A pushed
 * message must be shown and stored, a tap must open the list, and Clear must empty both the list
 * and NotificationStore. The second test shows that a push without TimeSent is neither stored nor
 * shown, and that a tap after log-out leaves the log-in page in place.
 */
using Android.App;
using AndroidLauncher;
using Firebase.Messaging;
using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class NotificationTests
{
	/// <summary>
	/// Message builds the data payload with Title, Body and TimeSent keys; passing null for
	/// timeSent gives the incomplete push the second test needs.
	/// </summary>
	static Dictionary<string, string> Message(string title, string timeSent = "2026-01-02T03:04:05+13:00") =>
		new() { ["Title"] = title, ["Body"] = "Call the depot", ["TimeSent"] = timeSent };

	static NotificationManager Manager => (NotificationManager)AndroidHost.Application.GetSystemService(Android.Content.Context.NotificationService);
	static Dictionary<int, AndroidX.Core.App.NotificationCompat.Builder> Shown => Manager.Shown;

	[Fact]
	public async Task J17_TokenSentPushStoredTapOpensTheListAndClearEmptiesIt()
	{
		await UI.LogInWithTruck("T101");
		Assert.Contains($"Notification token of truck 20000000-0000-0000-0000-000000000001: {FirebaseMessaging.Instance.Token}", AppFixture.ServerLines());
		Assert.Contains("ALL_" + await UI.OnMain(() => GlobalVm.Instance.ClusterName), FirebaseMessaging.Instance.Topics);
		Assert.Contains("mirevel", Manager.Channels.Keys);

		await AndroidHost.Push(Message("Road closed"));
		Assert.True(AndroidHost.TapNotification());
		var vm = await UI.Vm<NotificationsPage, NotificationsVm>();
		Assert.Equal("Road closed", await UI.OnMain(() => vm.Items.First().Title));

		await UI.Until(() => vm.ClearCommand != null, "the clear command");
		await UI.Run(() => vm.ClearCommand);
		await UI.Answer("clear all notifications", "Yes");
		await UI.Until(() => !vm.Items.Any() && NotificationStore.Items.Count == 0, "the list to empty");
	}

	[Fact]
	public async Task J17_IncompletePushIsDroppedAndATapAfterLogOutOpensNothing()
	{
		await UI.LogInWithTruck("T101");
		// Shown is cleared under its own lock, so the next TapNotification can only find a
		// notification from the incomplete push, of which there must be none.
		lock (Shown) Shown.Clear();
		var stored = await UI.OnMain(() => NotificationStore.Items.Count);
		await AndroidHost.Push(Message("No time", timeSent: null));
		Assert.Equal(stored, await UI.OnMain(() => NotificationStore.Items.Count));
		Assert.False(AndroidHost.TapNotification());

		await AndroidHost.Push(Message("Late"));
		await UI.OnMain(() => GlobalVm.Instance.LogOutAndShowLogInPageAsync("Test logs out"));
		await UI.UntilPage<LogInPage>();
		Assert.True(AndroidHost.TapNotification());
		// The pause gives any navigation caused by the tap time to happen before the page is
		// checked.
		await Task.Delay(300);
		Assert.IsType<LogInPage>(await UI.OnMain(() => UI.Current));
	}
}
