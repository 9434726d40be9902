/*
 * Reports whether the app was installed by the Play Store and opens the app's store listing. Both
 * methods read the current activity: with none, IsFromAppStore returns false and GoToAppStore does
 * nothing.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Microsoft.Maui.ApplicationModel;
using Platform = Microsoft.Maui.ApplicationModel.AndroidPlatform;
using Uri = Android.Net.Uri;

namespace MireVel.Droid.DependencyImpls;

public class AppStoreLinker : AppStore.IAppStoreLinker
{
    private const string _PlayStoreUrl = "https://play.google.com/store/apps/details?id=nz.co.ixmeria.mirevel";
    private const string _PlayStoreInstallerPackageName = "com.android.vending";

    public bool IsFromAppStore()
    {
        // With no current activity the context is null, so the comparison below sees null and
        // returns false instead of throwing.
        var context = Platform.CurrentActivity?.ApplicationContext;
        return context?.PackageManager.GetInstallerPackageName(context?.PackageName) == _PlayStoreInstallerPackageName;
    }

    public void GoToAppStore()
    {
        if (Platform.CurrentActivity is { } activity)
        {
            var intent = new Intent(Intent.ActionView);

            intent.SetData(Uri.Parse(_PlayStoreUrl));
            // Restricting the view intent to the store's package opens the listing in the store
            // app rather than offering a browser.
            intent.SetPackage(_PlayStoreInstallerPackageName);

            activity.StartActivity(intent);
        }
    }
}
