/*
 * Reports whether Wi-Fi can be used, from two global settings, and opens the system settings
 * screen that matches the reported problem. Airplane mode is checked first, so a device in
 * airplane mode with Wi-Fi also off reports flight mode.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using MireVel.Wifi;
using Application = Android.App.Application;

namespace MireVel.Droid.DependencyImpls;

public class WifiConnector : IWifiConnector
{
    public WifiAvailability GetWifiAvailability()
    {
        // Each setting reads as 0 when off and non-zero when on.
        var airplaneMode = Settings.Global.GetInt(Application.Context.ContentResolver, Settings.Global.AirplaneModeOn);
        var wifiOn = Settings.Global.GetInt(Application.Context.ContentResolver, Settings.Global.WifiOn);

        if (airplaneMode != 0)
        {
            return WifiAvailability.UNAVAILABLE_FLIGHT_MODE_ON;
        }

        if (wifiOn == 0)
        {
            return WifiAvailability.UNAVAILABLE_WIFI_OFF;
        }

        return WifiAvailability.AVAILABLE;
    }

    public void ShowSettings(WifiAvailability availability)
    {
        Intent? intent = null;
        if (availability == WifiAvailability.UNAVAILABLE_FLIGHT_MODE_ON)
        {
            intent = new Intent("android.settings.AIRPLANE_MODE_SETTINGS");
        }
        else if (availability == WifiAvailability.UNAVAILABLE_WIFI_OFF)
        {
            intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
        }

        // AVAILABLE leaves the intent null, so nothing opens.
        if (intent != null)
        {
            // NewTask is required because the activity is started from the application context,
            // not from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }
    }
}
