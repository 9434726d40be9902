// Stand-in for the Android host (see README): contexts, intents, broadcasts, settings, resources
// and the system services the app asks for. The device's state is kept here, in plain objects,
// and the launcher changes it as the device would.
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Application = Android.App.Application;

namespace Android.Content
{
    public class Context
    {
        public const string ActivityService = "activity";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string RestrictionsService = "restrictions";

        static readonly Dictionary<string, object> _services = new()
        {
            [ActivityService] = new ActivityManager(),
            [NotificationService] = new NotificationManager(),
            [PowerService] = new PowerManager(),
            [RestrictionsService] = new RestrictionsManager(),
        };
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> _receivers = new();

        /// <summary>Intents the app asked the system to start (store page, settings screens).</summary>
        public static List<Intent> StartedActivities { get; } = new();

        public Context ApplicationContext => Application.Context;
        /// <summary>
        /// Taken from the app assembly's name in lower case, where Android reads it from the
        /// manifest.
        /// </summary>
        public string PackageName => Application.Context.GetType().Assembly.GetName().Name.ToLowerInvariant();
        public PackageManager PackageManager => PackageManager.Device;
        public ContentResolver ContentResolver => ContentResolver.Device;
        public Resources Resources => Resources.Device;

        public object GetSystemService(string name) => _services.GetValueOrDefault(name);
        /// <summary>
        /// Only records the intent; Android would start the activity, and would throw when no
        /// activity handles the intent or when a non-activity context calls without NewTask.
        /// </summary>
        public void StartActivity(Intent intent) => StartedActivities.Add(intent);

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers) _receivers.Add((receiver, filter));
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (_receivers) _receivers.RemoveAll(a => a.Receiver == receiver);
        }

        /// <summary>Delivers the intent to each registered receiver whose filter has its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            (BroadcastReceiver Receiver, IntentFilter Filter)[] receivers;
            lock (_receivers) receivers = _receivers.ToArray();
            // Receivers run at once on the sending thread and are matched by action only, while
            // Android delivers broadcasts later, on the main thread.
            foreach (var (receiver, filter) in receivers)
                if (filter.Actions.Contains(intent.Action))
                    receiver.OnReceive(this, intent);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionApplicationRestrictionsChanged = "android.intent.action.APPLICATION_RESTRICTIONS_CHANGED";

        public Intent(string action) => Action = action;
        public Intent(Context context, Type type) => Component = type;

        public string Action { get; private set; }
        public Type Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Package { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Bundle Extras { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetPackage(string package) { Package = package; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string value) { (Extras ??= new()).PutString(name, value); return this; }
    }

    public class IntentFilter
    {
        public IntentFilter(string action) => Actions.Add(action);
        public List<string> Actions { get; } = new();
    }

    /// <summary>Settings rows, as the device holds them.</summary>
    public class ContentResolver
    {
        public static ContentResolver Device { get; } = new();
        public Dictionary<string, int> GlobalSettings { get; } = new() { ["airplane_mode_on"] = 0, ["wifi_on"] = 1 };
    }

    /// <summary>The managed configuration an administrator set for this app.</summary>
    public class RestrictionsManager
    {
        public Bundle ApplicationRestrictions { get; set; } = new();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }

    public class PackageManager
    {
        public static PackageManager Device { get; } = new();

        /// <summary>Package of the store that installed this app; null when it was side-loaded.</summary>
        public string InstallerPackageName { get; set; }

        public string GetInstallerPackageName(string packageName) =>
            packageName == Application.Context.PackageName ? InstallerPackageName : throw new ArgumentException(packageName);
    }
}

namespace Android.Content.Res
{
    public class Configuration
    {
        public bool IsNightModeActive { get; set; }
        public float FontScale { get; set; } = 1;
    }

    public class Resources
    {
        public static Resources Device { get; } = new();

        public Configuration Configuration { get; set; } = new();

        /// <summary>
        /// Looks the id up in the app's generated Resource.Color and reads that colour from its
        /// values/colors.xml (embedded in the app assembly).
        /// </summary>
        public Android.Graphics.Color GetColor(int id, Theme theme)
        {
            var app = Application.Context.GetType().Assembly;
            // The theme and configuration qualifiers such as night mode are ignored, and an
            // unknown id or colour throws InvalidOperationException from First, where Android
            // throws Resources.NotFoundException.
            var name = app.GetTypes().First(t => t.IsSubclassOf(typeof(_Microsoft.Android.Resource.Designer.ResourceConstant)))
                .GetNestedType("Color").GetFields().First(f => (int)f.GetValue(null) == id).Name;
            using var xml = app.GetManifestResourceStream(app.GetManifestResourceNames().First(n => n.EndsWith("values.colors.xml")));
            return Android.Graphics.Color.ParseColor(XDocument.Load(xml).Root.Elements("color").First(e => (string)e.Attribute("name") == name).Value);
        }

        public class Theme { }
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        readonly string _uri;
        Uri(string uri) => _uri = uri;
        public static Uri Parse(string uri) => new(uri);
        public override string ToString() => _uri;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";

        public static class Global
        {
            public const string AirplaneModeOn = "airplane_mode_on";
            public const string WifiOn = "wifi_on";

            public static int GetInt(Android.Content.ContentResolver resolver, string name) =>
                resolver.GlobalSettings.TryGetValue(name, out var value) ? value : throw new SettingNotFoundException(name);
        }

        public class SettingNotFoundException : Exception
        {
            public SettingNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Views
{
    public class View { }

    [Flags]
    public enum WindowInsetsControllerAppearance { LightStatusBars = 8 }

    public interface IWindowInsetsController
    {
        void SetSystemBarsAppearance(int appearance, int mask);
    }

    /// <summary>The activity's window: keeps the status bar's colour and appearance flags.</summary>
    public class Window : IWindowInsetsController
    {
        public Android.Graphics.Color StatusBarColor { get; private set; }
        public int SystemBarsAppearance { get; private set; }
        public IWindowInsetsController InsetsController => this;

        public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;
        public void SetSystemBarsAppearance(int appearance, int mask) => SystemBarsAppearance = (SystemBarsAppearance & ~mask) | (appearance & mask);
    }
}
