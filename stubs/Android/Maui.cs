// Stand-in for MAUI's Android layer (see README), which exists only in MAUI's Android build:
// the application and activity base classes that build the MauiApp, create its Application and
// Window and raise its lifecycle, and the platform services MAUI Essentials gets from Android.
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        public override void OnCreate()
        {
            AndroidPlatform.Init();
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
            new HostHandler<IApplication>(this).Attach(Application, new MauiContext(Services));
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        IMauiContext _context;
        IWindow _window;

        protected internal override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            AndroidPlatform.CurrentActivity = this;
            var app = IPlatformApplication.Current.Application;
            _context = new MauiContext(new AlertDialog.Services(IPlatformApplication.Current.Services));
            ((Controls.Application)app).PageAppearing += OnPageAppearing;
            _window = app.CreateWindow(new ActivationState(_context));
            new HostHandler<IWindow>(this).Attach(_window, _context);
            TakeDialogs();
            ((Controls.Window)_window).PropertyChanged += OnWindowPropertyChanged;
            _window.Created();
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            AndroidPlatform.CurrentActivity = this;
            _window.Activated();
        }

        protected internal override void OnPause()
        {
            base.OnPause();
            _window.Deactivated();
        }

        protected internal override void OnStop()
        {
            base.OnStop();
            _window.Stopped();
        }

        protected internal override void OnRestart()
        {
            base.OnRestart();
            _window.Resumed();
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            IPlatformApplication.Current.Application.ThemeChanged();
        }

        /// <summary>
        /// A shell's pages are made from their templates when Android shows them: here, on the
        /// main loop's next turn after the shell becomes the window's page or goes to another place.
        /// </summary>
        void OnWindowPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Controls.Window.Page))
                return;
            var page = ((Controls.Window)sender).Page;
            ShowOnScreen(page);
            if (page is Controls.Shell shell)
            {
                shell.PropertyChanged -= OnShellPropertyChanged;
                shell.PropertyChanged += OnShellPropertyChanged;
                OnShellPropertyChanged(shell, new(nameof(Controls.Shell.CurrentState)));
            }
        }

        static void OnShellPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Controls.Shell.CurrentState))
                Looper.MainLooper.Dispatch(() =>
                    ((Controls.IShellContentController)((Controls.Shell)sender).CurrentItem?.CurrentItem?.CurrentItem)?.GetOrCreateContent());
        }

        /// <summary>
        /// A page that appears is on screen: it and the pages holding it are platform-enabled and
        /// take the window's dialogs. Nothing is drawn here, so only the views whose handlers make
        /// an Android view get their handlers (and so their platform views).
        /// </summary>
        void OnPageAppearing(object sender, Controls.Page page)
        {
            if (_window != null)
                TakeDialogs();
            for (var shown = page; shown != null; shown = shown.Parent as Controls.Page)
                ShowOnScreen(shown);
            foreach (var view in page.GetVisualTreeDescendants().OfType<IView>())
                if (view.Handler == null && MakesAndroidView(_context.Handlers.GetHandlerType(view.GetType())))
                    view.ToHandler(_context);
        }

        /// <summary>
        /// As MAUI's Android window does once its page is shown: dialogs go to the activity. The
        /// window drops them when its page is replaced, so a page that appears takes them again.
        /// </summary>
        void TakeDialogs()
        {
            var alerts = typeof(Controls.Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_window);
            if (alerts.GetType().GetProperty("Subscription").GetValue(alerts) == null)
                alerts.GetType().GetMethod("Subscribe").Invoke(alerts, null);
        }

        /// <summary>A page Android shows is platform-enabled: its dialogs and pending work go ahead.</summary>
        static void ShowOnScreen(Controls.Page page) =>
            typeof(Controls.VisualElement).GetProperty("IsPlatformEnabled").SetValue(page, true);

        static bool MakesAndroidView(Type handler)
        {
            for (; handler != null; handler = handler.BaseType)
                if (handler.IsGenericType && handler.GetGenericTypeDefinition() == typeof(Handlers.ViewHandler<,>))
                    return typeof(Android.Views.View).IsAssignableFrom(handler.GetGenericArguments()[1]);
            return false;
        }
    }
}

namespace Microsoft.Maui
{
    /// <summary>
    /// The handler MAUI's Android layer gives the application and its window: it joins them to
    /// their Android objects and hands their MAUI context down to the pages they hold.
    /// </summary>
    sealed class HostHandler<T>(object platform) : Handlers.ElementHandler<T, object>(new PropertyMapper<T, Handlers.ElementHandler<T, object>>())
        where T : class, IElement
    {
        protected override object CreatePlatformElement() => platform;

        public void Attach(T element, IMauiContext context)
        {
            SetMauiContext(context);
            SetVirtualView(element);
        }
    }
}

namespace Android.App
{
    /// <summary>
    /// The dialogs the app has open, as Android shows them over the activity. Nothing is drawn:
    /// each waits in Open until the user answers it with one of its buttons (a prompt's text).
    /// </summary>
    public sealed class AlertDialog
    {
        static readonly List<AlertDialog> _open = new();
        readonly TaskCompletionSource<string> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        AlertDialog(string title, string message, string[] buttons)
        {
            Title = title;
            Message = message;
            Buttons = buttons.Where(a => a != null).ToArray();
        }

        public string Title { get; }
        public string Message { get; }
        public string[] Buttons { get; }

        public static AlertDialog[] Open
        {
            get { lock (_open) return _open.ToArray(); }
        }

        public void Answer(string button)
        {
            lock (_open) _open.Remove(this);
            Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "AlertDialog", $"'{Title}' answered '{button}'");
            _answer.SetResult(button);
        }

        static Task<string> Show(string title, string message, params string[] buttons)
        {
            var dialog = new AlertDialog(title, message, buttons);
            Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "AlertDialog", $"'{title}': '{message}' [{string.Join(" | ", dialog.Buttons)}]");
            lock (_open) _open.Add(dialog);
            return dialog._answer.Task;
        }

        /// <summary>The window's services, with the dialogs MAUI's Android layer shows for DisplayAlert and the like.</summary>
        internal sealed class Services(IServiceProvider services) : IKeyedServiceProvider
        {
            public object GetService(Type serviceType) => services.GetService(serviceType);

            public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
                GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} '{serviceKey}'");

            public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
            {
                "Microsoft.Maui.Controls.DisplayAlert" => new Func<Microsoft.Maui.Controls.Page, Microsoft.Maui.Controls.Internals.AlertArguments, Task<bool>>(async (_, a) =>
                    await Show(a.Title, a.Message, a.Accept, a.Cancel) == a.Accept && a.Accept != null),
                "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Microsoft.Maui.Controls.Page, Microsoft.Maui.Controls.Internals.ActionSheetArguments, Task<string>>((_, a) =>
                    Show(a.Title, null, a.Buttons.Prepend(a.Destruction).Append(a.Cancel).ToArray())),
                _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
            };
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatform
    {
        public static Activity CurrentActivity { get; internal set; }

        /// <summary>Installs the Android implementations of the Essentials services the app uses.</summary>
        internal static void Init()
        {
            Install(typeof(SecureStorage), "SetDefault", new FileSecureStorage());
            Install(typeof(DeviceInfo), "SetCurrent", new AndroidDeviceInfo());
            Install(typeof(DeviceDisplay), "SetCurrent", new AndroidDeviceDisplay());
            Install(typeof(Clipboard), "SetDefault", new AndroidClipboard());
            Install(typeof(MediaPicker), "SetDefault", new AndroidMediaPicker());
            Install(typeof(AppInfo), "SetCurrent", new AndroidAppInfo());
            Install(typeof(Launcher), "SetDefault", new AndroidLauncher());
            Controls.DependencyService.Register<Controls.Internals.IFontNamedSizeService, AndroidFontNamedSizes>();
            DispatcherProvider.SetCurrent(Looper.MainLooper);
        }

        static void Install(Type api, string setter, object service) =>
            api.GetMethod(setter, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new[] { service });
    }

    /// <summary>Kept in a file in the app's data folder (the user profile), so it outlives the app.</summary>
    sealed class FileSecureStorage : ISecureStorage
    {
        /// <summary>
        /// Values go as plain JSON to SecureStorage.json in the user profile folder, whereas MAUI's
        /// Android SecureStorage keeps them encrypted in shared preferences.
        /// </summary>
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SecureStorage.json");

        static Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new();

        static T Change<T>(Func<Dictionary<string, string>, T> change)
        {
            lock (typeof(FileSecureStorage))
            {
                var values = Load();
                var result = change(values);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return result;
            }
        }

        public Task<string> GetAsync(string key)
        {
            lock (typeof(FileSecureStorage)) return Task.FromResult(Load().GetValueOrDefault(key));
        }

        public Task SetAsync(string key, string value) => Task.FromResult(Change(a => a[key] = value));
        public bool Remove(string key) => Change(a => a.Remove(key));
        public void RemoveAll() => Change(a => { a.Clear(); return 0; });
    }

    sealed class AndroidDeviceInfo : IDeviceInfo
    {
        public string Model => Build.Model;
        public string Manufacturer => Build.Manufacturer;
        public string Name => Environment.MachineName;
        public string VersionString => Build.VERSION.Release;
        public Version Version => Version.TryParse(VersionString.Contains('.') ? VersionString : VersionString + ".0", out var v) ? v : new();
        public DevicePlatform Platform => DevicePlatform.Android;
        /// <summary>
        /// Idiom is always Phone and DeviceType always Virtual here, whereas MAUI's Android
        /// DeviceInfo derives both from the device it runs on.
        /// </summary>
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    public sealed class AndroidDeviceDisplay : IDeviceDisplay
    {
        /// <summary>
        /// KeepScreenOn is only stored here, whereas MAUI's Android DeviceDisplay sets the window's
        /// keep-screen-on flag.
        /// </summary>
        public bool KeepScreenOn { get; set; }
        /// <summary>
        /// The display starts at a fixed 1080 by 2400 portrait and changes only through Turn,
        /// whereas MAUI's Android DeviceDisplay reads the real display.
        /// </summary>
        public DisplayInfo MainDisplayInfo { get; private set; } = new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;

        /// <summary>The phone is turned sideways or upright: the display's sides swap and the change is raised.</summary>
        public void Turn(bool landscape)
        {
            var info = MainDisplayInfo;
            var orientation = landscape ? DisplayOrientation.Landscape : DisplayOrientation.Portrait;
            if (info.Orientation == orientation)
                return;
            MainDisplayInfo = new(info.Height, info.Width, info.Density, orientation, landscape ? DisplayRotation.Rotation90 : DisplayRotation.Rotation0);
            MainDisplayInfoChanged?.Invoke(this, new(MainDisplayInfo));
        }
    }

    sealed class AndroidClipboard : IClipboard
    {
        /// <summary>
        /// The clipboard text lives only in this field, not in Android's clipboard service as in
        /// MAUI's Android Clipboard, so other apps never see it.
        /// </summary>
        string _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public Task<string> GetTextAsync() => Task.FromResult(_text);
        public event EventHandler<EventArgs> ClipboardContentChanged;

        public Task SetTextAsync(string text)
        {
            _text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    /// <summary>Opens a URI as Android does: a view intent the system starts.</summary>
    sealed class AndroidLauncher : ILauncher
    {
        /// <summary>
        /// CanOpenAsync answers true for any URI here, whereas MAUI's Android Launcher asks the
        /// package manager whether an activity can handle it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => TryOpenAsync(uri);
        /// <summary>
        /// Files are never opened here and this always returns false, whereas MAUI's Android
        /// Launcher starts an intent for the file.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);

        public Task<bool> TryOpenAsync(Uri uri)
        {
            Android.App.Application.Context.StartActivity(new Android.Content.Intent(Android.Content.Intent.ActionView).SetData(Android.Net.Uri.Parse(uri.ToString())));
            return Task.FromResult(true);
        }
    }

    /// <summary>Android's sizes for XAML's named font sizes.</summary>
    sealed class AndroidFontNamedSizes : Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            Controls.NamedSize.Micro => 10,
            Controls.NamedSize.Medium => 17,
            Controls.NamedSize.Large => 22,
            Controls.NamedSize.Body => 16,
            Controls.NamedSize.Caption => 12,
            Controls.NamedSize.Header => 14,
            Controls.NamedSize.Title => 24,
            Controls.NamedSize.Subtitle => 16,
            _ => 14,
        };
    }

    sealed class AndroidAppInfo : IAppInfo
    {
        static AssemblyName App => Android.App.Application.Context.GetType().Assembly.GetName();
        public string PackageName => Android.App.Application.Context.PackageName;
        /// <summary>
        /// Name, version and build come from the app's assembly here, whereas MAUI's Android
        /// AppInfo reads the package's label and version info.
        /// </summary>
        public string Name => App.Name;
        public string VersionString => App.Version?.ToString();
        public Version Version => App.Version;
        public string BuildString => App.Version?.Build.ToString();
        public void ShowSettingsUI() => Android.App.Application.Context.StartActivity(new("android.settings.APPLICATION_DETAILS_SETTINGS"));
        public AppTheme RequestedTheme => Resources.Device.Configuration.IsNightModeActive ? AppTheme.Dark : AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        /// <summary>
        /// Always left to right here, whereas MAUI's Android AppInfo takes the direction from the
        /// configuration's layout direction.
        /// </summary>
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}

namespace Microsoft.Maui.Media
{
    /// <summary>The camera: a capture returns the JPEG file given as the next photo, or null (backed out).</summary>
    public sealed class AndroidMediaPicker : IMediaPicker
    {
        static readonly Lazy<Type> _fileType = new(MakeFileType);

        public static string NextPhoto { get; set; }

        public bool IsCaptureSupported => true;

        public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options)
        {
            var photo = NextPhoto;
            NextPhoto = null;
            return Task.FromResult(photo == null ? null : (FileResult)Activator.CreateInstance(_fileType.Value, photo));
        }

        /// <summary>
        /// Picking photos or videos and capturing video return nothing here, as if the user backed
        /// out, whereas MAUI's Android MediaPicker opens the system picker or camera.
        /// </summary>
        public Task<FileResult> PickPhotoAsync(MediaPickerOptions options) => Task.FromResult<FileResult>(null);
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options) => Task.FromResult(new List<FileResult>());
        public Task<FileResult> PickVideoAsync(MediaPickerOptions options) => Task.FromResult<FileResult>(null);
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options) => Task.FromResult(new List<FileResult>());
        public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options) => Task.FromResult<FileResult>(null);

        public static Task<Stream> OpenRead(string path) => Task.FromResult<Stream>(File.OpenRead(path));

        /// <summary>
        /// Essentials' FileResult opens its file only through an internal override, which its
        /// Android build has and net10.0 lacks: a FileResult type with that override is made here.
        /// </summary>
        static Type MakeFileType()
        {
            var ignoreChecks = new CustomAttributeBuilder(typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) }),
                new object[] { typeof(FileResult).Assembly.GetName().Name });
            var type = AssemblyBuilder.DefineDynamicAssembly(new("AndroidFiles"), AssemblyBuilderAccess.Run, new[] { ignoreChecks })
                .DefineDynamicModule("AndroidFiles").DefineType("AndroidFileResult", TypeAttributes.Public, typeof(FileResult));
            var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) }).GetILGenerator();
            ctor.Emit(OpCodes.Ldarg_0);
            ctor.Emit(OpCodes.Ldarg_1);
            ctor.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(new[] { typeof(string) }));
            ctor.Emit(OpCodes.Ret);
            var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic);
            var open = type.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
            var il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath)).GetMethod);
            il.Emit(OpCodes.Call, typeof(AndroidMediaPicker).GetMethod(nameof(OpenRead)));
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, baseOpen);
            return type.CreateType();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
