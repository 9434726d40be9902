/*
 * Hosts the app and ties Android lifecycle events to the logger and GlobalVm. When
 * App.RegisterExceptionHandlers returns true, it routes unhandled Android exceptions to
 * Log.CriticalError. On each resume it reads managed app restrictions into SecureSettingsVm and
 * registers the restrictions receiver, and it unregisters the receiver on pause. A broadcast
 * received in between re-reads the restrictions and notifies GlobalVm. New intents carrying
 * messaging extras become notifications.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using MireVel.Models.Notifications;
using MireVel.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Build = Android.OS.Build;

namespace MireVel;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, LaunchMode = LaunchMode.SingleTask)]
public class MainActivity : MauiAppCompatActivity
{
	protected override void OnCreate(Bundle? savedInstanceState)
	{
		Log.Info("MainActivity.OnCreate()");

		if (App.RegisterExceptionHandlers())
		{
			// Added before base.OnCreate so exceptions raised during startup are already captured.
			// The empty catch keeps a failure in logging from throwing inside the handler.
			AndroidEnvironment.UnhandledExceptionRaiser += (s, a) =>
			{
				try
				{
					Log.CriticalError(a?.Exception, "AndroidEnvironment unhandled exception");
				}
				catch
				{
				}
			};
		}

		base.OnCreate(savedInstanceState);
	}

	protected override void OnStart()
	{
		Log.Info("MainActivity.OnStart()");
		base.OnStart();
	}

	protected override void OnResume()
	{
		Log.Info("MainActivity.OnResume()");
		
		// Reads the restrictions before registering, so changes made while paused, when no
		// receiver was registered, are still picked up. The override is also set before
		// GlobalVm.Instance.OnResume runs.
		ApplyRestrictions();
		_restrictionsReceiver.Register(this);
		
		GlobalVm.Instance.OnResume();

		base.OnResume();
	}

	protected override void OnPause()
	{
		Log.Info("MainActivity.OnPause()");
		// Paired with the Register in OnResume, so the receiver is registered only while the
		// activity is in the foreground.
		_restrictionsReceiver.Unregister();
		base.OnPause();
	}

	protected override void OnStop()
	{
		Log.Info("MainActivity.OnStop()");
		base.OnStop();
	}

	public override void OnConfigurationChanged(Configuration newConfig)
	{
		base.OnConfigurationChanged(newConfig);
		if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
		{
			// Theme colors do not apply to the native barcode scanner activity because it is
			// handled via an intent to a different activity, so the status bar color is set
			// here to match the theme color when dark mode is enabled or disabled.
			Window?.SetStatusBarColor(Resources!.GetColor(Resource.Color.colorPrimary, null));
			// The second argument is the mask, so only LightStatusBars changes: passing 0 clears
			// it and gives light icons in night mode, and passing the flag sets it and gives dark
			// icons otherwise.
			if (newConfig.IsNightModeActive)
			{
				Window?.InsetsController?.SetSystemBarsAppearance(0,
					(int)WindowInsetsControllerAppearance.LightStatusBars);
			}
			else
			{
				Window?.InsetsController?.SetSystemBarsAppearance((int)WindowInsetsControllerAppearance.LightStatusBars,
					(int)WindowInsetsControllerAppearance.LightStatusBars);
			}
		}
	}

	protected override void OnNewIntent(Intent? intent)
	{
		Log.Info($"MainActivity.OnNewIntent() Action='{intent?.Action}'");

		base.OnNewIntent(intent);

		// With SingleTask launch mode, relaunching the running activity delivers the intent here
		// rather than to OnCreate.
		if (intent is { Action: "com.google.firebase.MESSAGING_EVENT", Extras: not null })
		{
			// Each extra is read with GetString, so extras that are not strings become null values
			// in the dictionary.
			Dictionary<string, string?> data = intent.Extras.KeySet()!.ToDictionary(a => a, a => intent.Extras.GetString(a));
			GlobalVm.Instance.OnNotificationReceived(new Notification(data!));
		}
	}

	public void OnActionApplicationRestrictionsChanged()
	{
		Log.Info("MainActivity.OnActionApplicationRestrictionsChanged()");
		ApplyRestrictions();
		GlobalVm.Instance.OnAppRestrictionsChanged();
	}

	private void ApplyRestrictions()
	{
		var restrictionsManager = GetSystemService(RestrictionsService) as RestrictionsManager;
		var appRestrictions = restrictionsManager?.ApplicationRestrictions;

		// A missing key, or a missing restrictions manager, sets the override to null and clears
		// any earlier value.
		SecureSettingsVm.Instance.OverrideTenantCode = appRestrictions?.GetString("overrideTenantCode");
	}

	readonly ApplicationRestrictionsReceiver _restrictionsReceiver = new();
}
