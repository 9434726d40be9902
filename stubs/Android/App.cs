// Stand-in for the Android host (see README): the application and activity classes, their
// manifest attributes, the system services the app uses (activity, notification, restrictions),
// push messaging, Play services tasks and the NFC adapter. Devices and services that can't be
// had here keep what the app gives them; the launcher delivers what the device would.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }

    public class Application : Context
    {
        /// <summary>The running application.</summary>
        public static Context Context { get; private set; }

        public Application(IntPtr handle, JniHandleOwnership transfer) => Context = this;

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnRestart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
    }

    public class Service : Context { }

    /// <summary>How the system drives an application and its activities.</summary>
    public class Instrumentation
    {
        public void CallApplicationOnCreate(Application app) => app.OnCreate();
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => activity.OnCreate(icicle);
        public void CallActivityOnStart(Activity activity) => activity.OnStart();
        public void CallActivityOnRestart(Activity activity) => activity.OnRestart();
        public void CallActivityOnResume(Activity activity) => activity.OnResume();
        public void CallActivityOnPause(Activity activity) => activity.OnPause();
        public void CallActivityOnStop(Activity activity) => activity.OnStop();
        public void CallActivityOnNewIntent(Activity activity, Intent intent) => activity.OnNewIntent(intent);
    }

    public class ActivityManager
    {
        /// <summary>Fills in this machine's memory (the kernel's figures); low is where .NET's GC sees high load.</summary>
        public void GetMemoryInfo(MemoryInfo info)
        {
            // Reads the host's /proc/meminfo, whose figures are in kB, hence the multiply by 1024;
            // Threshold is total memory less the GC's high-load mark, not Android's own low-memory
            // level, and there is no LowMemory flag.
            var bytes = File.ReadLines("/proc/meminfo").Select(a => a.Split(':')).ToDictionary(a => a[0], a => long.Parse(a[1].Trim().Split(' ')[0]) * 1024);
            info.TotalMem = bytes["MemTotal"];
            info.AvailMem = bytes["MemAvailable"];
            info.Threshold = info.TotalMem - GC.GetGCMemoryInfo().HighMemoryLoadThresholdBytes;
        }

        public class MemoryInfo
        {
            public long TotalMem { get; set; }
            public long AvailMem { get; set; }
            public long Threshold { get; set; }
        }
    }

    public enum NotificationImportance { Max = 5 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) => (Id, Name, Importance) = (id, name, importance);
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    /// <summary>The status bar's notifications: the channels made and the notifications shown.</summary>
    public class NotificationManager
    {
        public Dictionary<string, NotificationChannel> Channels { get; } = new();
        public Dictionary<int, AndroidX.Core.App.NotificationCompat.Builder> Shown { get; } = new();
        public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000, OneShot = 0x40000000 }

    public class PendingIntent
    {
        PendingIntent(Intent intent) => Intent = intent;
        public Intent Intent { get; }

        /// <summary>
        /// The requestCode and flags are ignored, and each call makes a new PendingIntent; Android
        /// instead matches an existing one by request code and intent, and honours flags such as
        /// UpdateCurrent and OneShot.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent);

        /// <summary>Starts the intent's activity: the running single-task activity gets it as a new intent.</summary>
        public void Send() => Looper.MainLooper.Dispatch(() =>
        {
            // Nothing is delivered when no current activity has the intent's component type,
            // whereas Android would launch the activity.
            if (Microsoft.Maui.ApplicationModel.AndroidPlatform.CurrentActivity is { } activity && activity.GetType() == Intent.Component)
                activity.OnNewIntent(Intent);
        });
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public static class NotificationCompat
    {
        public const int PriorityMax = 2;

        /// <summary>Keeps what the notification shows; Build hands the finished notification on.</summary>
        public class Builder
        {
            public Builder(Context context, string channelId) => ChannelId = channelId;
            public string ChannelId { get; }
            public int SmallIcon { get; private set; }
            public string Title { get; private set; }
            public string Text { get; private set; }
            public bool AutoCancel { get; private set; }
            public PendingIntent ContentIntent { get; private set; }
            public int Priority { get; private set; }

            public Builder SetSmallIcon(int icon) { SmallIcon = icon; return this; }
            public Builder SetContentTitle(string title) { Title = title; return this; }
            public Builder SetContentText(string text) { Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { AutoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { ContentIntent = intent; return this; }
            public Builder SetPriority(int priority) { Priority = priority; return this; }
            /// <summary>
            /// Returns the builder itself, where Android's Build gives a Notification.
            /// </summary>
            public Builder Build() => this;
        }
    }

    public class NotificationManagerCompat
    {
        readonly NotificationManager _manager;
        NotificationManagerCompat(NotificationManager manager) => _manager = manager;

        public static NotificationManagerCompat From(Context context) => new((NotificationManager)context.GetSystemService(Context.NotificationService));

        public void Notify(int id, NotificationCompat.Builder notification)
        {
            // The channel id is not checked, while Android posts nothing for a channel that was
            // never created.
            lock (_manager.Shown) _manager.Shown[id] = notification;
        }
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnCompleteListener
    {
        void OnComplete(Task task);
    }

    /// <summary>A finished Play services task.</summary>
    public class Task
    {
        public Task(Java.Lang.Object result, Exception exception = null) => (Result, Exception) = (result, exception);
        public bool IsCanceled => false;
        public bool IsSuccessful => Exception == null;
        public Java.Lang.Object Result { get; }
        public Exception Exception { get; }

        /// <summary>
        /// The listener runs at once on the calling thread, while Play services calls it on the
        /// main thread.
        /// </summary>
        public Task AddOnCompleteListener(IOnCompleteListener listener)
        {
            listener.OnComplete(this);
            return this;
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage
    {
        public RemoteMessage(IDictionary<string, string> data) => Data = data;
        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    /// <summary>This install's registration token and the topics the app subscribed to.</summary>
    public class FirebaseMessaging
    {
        public static FirebaseMessaging Instance { get; } = new();
        /// <summary>
        /// A new token is made on each process start, while Android keeps the same token across
        /// launches.
        /// </summary>
        public string Token { get; } = Guid.NewGuid().ToString("N");
        public List<string> Topics { get; } = new();

        public Android.Gms.Tasks.Task GetToken() => new(new Java.Lang.String(Token));

        public Android.Gms.Tasks.Task SubscribeToTopic(string topic)
        {
            lock (Topics) Topics.Add(topic);
            return new(null);
        }
    }
}

namespace Android.Nfc
{
    [Flags]
    public enum NfcReaderFlags { NfcA = 1, SkipNdefCheck = 0x80 }

    public class Tag
    {
        readonly byte[] _id;
        public Tag(byte[] id) => _id = id;
        public byte[] GetId() => _id;
    }

    /// <summary>The phone's NFC adapter: in reader mode it hands each tag brought near to the callback.</summary>
    public class NfcAdapter
    {
        static readonly NfcAdapter _default = new();
        IReaderCallback _callback;

        /// <summary>
        /// Always gives the one adapter, where Android gives null on a device without NFC.
        /// </summary>
        public static NfcAdapter GetDefaultAdapter(Context context) => _default;

        public bool IsEnabled { get; set; } = true;

        public void EnableReaderMode(Android.App.Activity activity, IReaderCallback callback, NfcReaderFlags flags, Bundle extras) => _callback = callback;
        public void DisableReaderMode(Android.App.Activity activity) => _callback = null;

        /// <summary>A tag comes near the phone; returns false when no reader is listening.</summary>
        public bool Discover(Tag tag)
        {
            var callback = IsEnabled ? _callback : null;
            callback?.OnTagDiscovered(tag);
            return callback != null;
        }

        public interface IReaderCallback
        {
            void OnTagDiscovered(Tag tag);
        }
    }
}
