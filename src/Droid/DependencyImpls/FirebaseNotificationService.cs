/*
 * Receives Firebase Cloud Messaging messages, turns each one's data into an app Notification and
 * posts it as a system notification whose tap opens MainActivity with the same data. CreateChannel
 * must run first: it records the notification id and channel id, and until then every incoming
 * message is dropped. The app can reject a message through the NotificationReceived callback. The
 * fields are static, so the service instance the system creates for incoming messages sees values
 * set through another instance. Token retrieval bridges the Play services Task to a .NET Task, and
 * topic subscription passes straight through.
 */
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.Gms.Tasks;
using Android.OS;
using MireVel.ViewModels;
using Firebase.Messaging;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using IFirebaseService = MireVel.Notifications.IFirebaseService;
using INotificationService = MireVel.Notifications.INotificationService;
using Notification = MireVel.Models.Notifications.Notification;
using VmNotification = MireVel.ViewModels.NotificationVm;
using Application = Android.App.Application;

namespace MireVel.Droid.DependencyImpls;

/// <summary>
/// Exporting the service with the messaging event filter is what lets Firebase deliver messages to
/// it.
/// </summary>
[Service(Name = "nz.co.ixmeria.mirevel.FirebaseNotificationService", Exported = true), IntentFilter(new[] { Intent })]
public class FirebaseNotificationService : FirebaseMessagingService, INotificationService, IFirebaseService
{
    public const string Intent = "com.google.firebase.MESSAGING_EVENT";

    // -1 means no channel yet. Every notification is posted with this one id and uses it as the
    // pending intent request code, so a new message replaces the previous one on screen.
    private static int _notificationId = -1;
    private static Func<Notification, bool>? _notificationReceived;
    private static string _channelId = default!;

    public Func<Notification, bool>? NotificationReceived
    {
        set => _notificationReceived = value;
        get => _notificationReceived;
    }

    public override void OnMessageReceived(RemoteMessage? remoteMessage)
    {
        try
        {
            Log.Info($"Processing firebase notification");

            if (AppSettings.Instance.DisableFirebaseNotificationService)
            {
                Log.Info($"FirebaseNotificationService disabled via appsettings. Dropping remote message");
                return;
            }

            // If any line of business carries the disabling feature flag, messages are dropped for
            // all of them.
            if (LobStore.Items.Any(a => a.FeatureFlags?.Contains(Models.Bd2Api.LineOfBusiness.KnownFeatureFlags.DisableFirebaseNotificationService) ?? false))
            {
                Log.Info($"FirebaseNotificationService disabled via feature flag. Dropping remote message");
                return;
            }

            if (_notificationId == -1)
            {
                Log.Warn($"Channel not created. Dropping remote message");
                return;
            }

            var data = remoteMessage!.Data;
            var notification = new Notification(data);

            // A message is shown only if it is valid and the callback returns true. With no
            // callback set, the null result is not true, so the message is dropped.
            if (!VmNotification.IsValid(notification) ||
                NotificationReceived?.Invoke(notification) != true)
            {
                Log.Warn($"Received message was invalid or not accepted. Dropping remote message");
                return;
            }

            var intent = new Intent(this, typeof(MainActivity));
            intent.SetAction(Intent);

            // Every data entry is copied into the extras, so MainActivity can rebuild the message
            // from the tap.
            foreach (var key in data.Keys)
                intent.PutExtra(key, data[key]);

            // Immutable is required for pending intents on recent Android versions. OneShot makes
            // the tap usable only once. UpdateCurrent gives an untapped pending intent this
            // message's extras, so the tap opens the latest message.
            const PendingIntentFlags flags =
                PendingIntentFlags.OneShot |
                PendingIntentFlags.Immutable |
                PendingIntentFlags.UpdateCurrent;

            var pendingIntent = PendingIntent.GetActivity(this, _notificationId, intent, flags);

            var builder =
                new NotificationCompat.Builder(this, _channelId)
                        .SetSmallIcon(Resource.Drawable.alien)
                        .SetContentTitle(notification.Title)
                        .SetContentText(notification.Body)
                        .SetAutoCancel(true)
                        .SetContentIntent(pendingIntent)
                        .SetPriority(NotificationCompat.PriorityMax);

            // The screen wake blocks this thread for about a second before the notification is
            // posted.
            WakePhone(notification.Body);

            var managerCompat = NotificationManagerCompat.From(this);

            managerCompat.Notify(_notificationId, builder.Build());
        }
        catch (Exception exc)
        {
            Log.Error(exc, "Failed to process firebase notification");
        }
    }

    private void WakePhone(string tag)
    {
        var powerManager = (PowerManager)this.GetSystemService(PowerService)!;

        const WakeLockFlags FLAGS =
            WakeLockFlags.ScreenDim |
            WakeLockFlags.AcquireCausesWakeup;

        var wakeLock = powerManager.NewWakeLock(FLAGS, tag);

        wakeLock.Acquire();
        // The screen is held dimly on for one second on the calling thread, then released. The
        // notification body is used as the wake lock tag.
        Thread.Sleep(1000);

        wakeLock.Release();
    }

    // Completes the wrapped TaskCompletionSource with the Play services task's outcome: cancelled,
    // its result, or its exception.
    private class TaskCompleteListener : Java.Lang.Object, IOnCompleteListener
    {
        private readonly TaskCompletionSource<Java.Lang.Object> _taskCompletionSource;

        public TaskCompleteListener(TaskCompletionSource<Java.Lang.Object> taskCompletionSource)
        {
            _taskCompletionSource = taskCompletionSource;
        }

        public void OnComplete(Android.Gms.Tasks.Task task)
        {
            if (task.IsCanceled)
                _taskCompletionSource.SetCanceled();
            else if (task.IsSuccessful)
                _taskCompletionSource.SetResult(task.Result);
            else
                _taskCompletionSource.SetException(task.Exception!);
        }
    }

    public async Task<string> GetTokenAsync()
    {
        var token = await ToAwaitableTask(FirebaseMessaging.Instance.GetToken());

        // The token arrives as a Java object, and its string form is the token text.
        return token.ToString()!;
    }

    public void SubscribeToTopic(string topic)
    {
        Log.Info($"Subscribing to firebase notification topic '{topic}'");

        FirebaseMessaging.Instance.SubscribeToTopic(topic);
    }

    public void CreateChannel(int notificationId, string channelId, string channelName)
    {
        // Below API 26 notification channels do not exist. The method returns without recording
        // the ids, so _notificationId stays -1 and OnMessageReceived drops every message.
        if ((int)Build.VERSION.SdkInt < 26)
            return;

        // Only the first call takes effect. Later calls with other ids or names are ignored.
        if (_notificationId != -1)
            return;

        _notificationId = notificationId;
        _channelId = channelId;

        var channel =
            new NotificationChannel(channelId, channelName, NotificationImportance.Max)
            {
                Description = "Messages from IxmeRia appear in this channel"
            };

        var manager = (NotificationManager)Application.Context.GetSystemService(NotificationService)!;

        manager.CreateNotificationChannel(channel);
    }

    // The returned task finishes when the Play services task completes, through
    // TaskCompleteListener.
    private static Task<Java.Lang.Object> ToAwaitableTask(Android.Gms.Tasks.Task task)
    {
        var taskCompletionSource = new TaskCompletionSource<Java.Lang.Object>();

        task.AddOnCompleteListener(new TaskCompleteListener(taskCompletionSource));

        return taskCompletionSource.Task;
    }
}
