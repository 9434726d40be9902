// Stand-in for what Android does to start the app (see README): it creates the application,
// starts the main-launcher activity on the main thread's loop, and hands the app what the device
// would. As a program it reads those host events from standard input, one a line:
//   tag HEX | push {json} | tap | restrictions {json} | background | foreground | dark | light
//   | landscape | portrait | photo FILE.jpg | scan FILE.jpg | quit (or end of input)
using System.Reflection;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Nfc;
using Android.OS;
using Android.Runtime;
using Firebase.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using MireVel;

namespace AndroidLauncher;

public static class AndroidHost
{
    static readonly Instrumentation _system = new();
    static TaskCompletionSource _ended = new();

    public static MainApplication Application { get; private set; }
    public static Activity Activity { get; private set; }

    /// <summary>Completes when the main loop ends: after Stop, or faulted when the app dies.</summary>
    public static Task Ended => _ended.Task;

    /// <summary>Starts the app on a new main thread; completes once its activity has resumed.</summary>
    public static Task Start()
    {
        _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = OnMain(() =>
        {
            Application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            _system.CallApplicationOnCreate(Application);
            var main = typeof(MainApplication).Assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Activity = (Activity)Activator.CreateInstance(main);
            _system.CallActivityOnCreate(Activity, null);
            _system.CallActivityOnStart(Activity);
            _system.CallActivityOnResume(Activity);
        });
        new Thread(() =>
        {
            try
            {
                Looper.MainLooper.Loop();
                _ended.SetResult();
            }
            catch (Exception e)
            {
                _ended.SetException(e);
            }
        }) { Name = "main" }.Start();
        return started;
    }

    /// <summary>Pauses and stops the activity, then ends the main loop.</summary>
    public static async Task Stop()
    {
        await Background();
        Looper.MainLooper.Quit();
        await Ended;
    }

    /// <summary>Runs the function on the main thread and hands back its result.</summary>
    public static Task<T> OnMain<T>(Func<Task<T>> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Looper.MainLooper.Dispatch(async () =>
        {
            try
            {
                done.SetResult(await func());
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });
        return done.Task;
    }

    public static Task<T> OnMain<T>(Func<T> func) => OnMain(() => Task.FromResult(func()));
    public static Task OnMain(Func<Task> func) => OnMain(async () => { await func(); return true; });
    public static Task OnMain(Action action) => OnMain(() => { action(); return true; });

    /// <summary>An NFC tag comes near the phone (delivered on a binder thread); false when no reader listens.</summary>
    public static Task<bool> Tag(byte[] id) => Task.Run(() => NfcAdapter.GetDefaultAdapter(Application).Discover(new Tag(id)));

    /// <summary>A push message arrives: the messaging service gets it on a background thread.</summary>
    public static Task Push(IDictionary<string, string> data)
    {
        var service = typeof(MainApplication).Assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(FirebaseMessagingService)));
        return Task.Run(() => ((FirebaseMessagingService)Activator.CreateInstance(service)).OnMessageReceived(new RemoteMessage(data)));
    }

    /// <summary>The user taps the notification shown last; false when none is shown.</summary>
    public static bool TapNotification()
    {
        var shown = ((NotificationManager)Application.GetSystemService(Context.NotificationService)).Shown;
        lock (shown)
        {
            if (shown.Count == 0) return false;
            var (id, notification) = shown.Last();
            if (notification.AutoCancel) shown.Remove(id);
            notification.ContentIntent?.Send();
            return true;
        }
    }

    /// <summary>An administrator sets the app's managed configuration (empty: cleared).</summary>
    public static Task Restrictions(IDictionary<string, string> values) => OnMain(() =>
    {
        var bundle = new Bundle();
        foreach (var (key, value) in values) bundle.PutString(key, value);
        ((RestrictionsManager)Application.GetSystemService(Context.RestrictionsService)).ApplicationRestrictions = bundle;
        Application.SendBroadcast(new Intent(Intent.ActionApplicationRestrictionsChanged));
    });

    public static Task Background() => OnMain(() =>
    {
        _system.CallActivityOnPause(Activity);
        _system.CallActivityOnStop(Activity);
    });

    public static Task Foreground() => OnMain(() =>
    {
        _system.CallActivityOnRestart(Activity);
        _system.CallActivityOnStart(Activity);
        _system.CallActivityOnResume(Activity);
    });

    /// <summary>The user switches the phone to dark or light mode.</summary>
    public static Task Theme(bool dark) => OnMain(() =>
    {
        var resources = Activity.Resources;
        resources.Configuration = new Configuration { IsNightModeActive = dark, FontScale = resources.Configuration.FontScale };
        Activity.OnConfigurationChanged(resources.Configuration);
    });

    /// <summary>The user turns the phone sideways (landscape) or upright: the display changes, then the activity's configuration.</summary>
    public static Task Turn(bool landscape) => OnMain(() =>
    {
        ((AndroidDeviceDisplay)DeviceDisplay.Current).Turn(landscape);
        Activity.OnConfigurationChanged(Activity.Resources.Configuration);
    });

    /// <summary>The JPEG file the camera takes next.</summary>
    public static void NextPhoto(string path) => AndroidMediaPicker.NextPhoto = path;

    /// <summary>The camera sees the image (on its own thread); false when no barcode reader shows a barcode in it.</summary>
    public static Task<bool> Scan(string path) => Task.Run(() => ZXing.Net.Maui.Controls.CameraBarcodeReaderView.Show(path));

    public static async Task Main()
    {
        await Start();
        Task<string> next;
        while (await Task.WhenAny(next = Console.In.ReadLineAsync(), Ended) == next && next.Result is { } line && line != "quit")
        {
            var parts = line.Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1] : null;
            switch (parts[0])
            {
                case "tag": await Tag(Convert.FromHexString(arg)); break;
                case "push": await Push(JsonSerializer.Deserialize<Dictionary<string, string>>(arg)); break;
                case "tap": TapNotification(); break;
                case "restrictions": await Restrictions(JsonSerializer.Deserialize<Dictionary<string, string>>(arg)); break;
                case "background": await Background(); break;
                case "foreground": await Foreground(); break;
                case "dark": case "light": await Theme(parts[0] == "dark"); break;
                case "landscape": case "portrait": await Turn(parts[0] == "landscape"); break;
                case "photo": NextPhoto(arg); break;
                case "scan": await Scan(arg); break;
                default: Console.Error.WriteLine($"Unknown host event '{line}'"); break;
            }
        }
        if (Ended.IsCompleted)
            await Ended;
        else
            await Stop();
    }
}
