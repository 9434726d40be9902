/*
 * Decides whether the small template is preferred, from the system font scale, the device idiom
 * and the orientation.
 */
using Android.App;
using MireVel.DataTemplateSelectors;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace MireVel.Droid.DependencyImpls;

public class PlatformSpecifics : IPlatformSpecifics
{
    public bool IsSmallTemplatePreferred(DeviceIdiom idiom, StackOrientation orientation)
    {
        var fontScale = Android.App.Application.Context.Resources!.Configuration!.FontScale;

        // Example: a horizontal phone at scale 1.3 returns true. Vertical phones and idioms other
        // than phone and tablet always return false. Tablets need 1.4 horizontally and 1.2
        // vertically.
        if (idiom == DeviceIdiom.Phone && orientation == StackOrientation.Horizontal)
            return fontScale >= 1.2;

        if (idiom == DeviceIdiom.Tablet)
            return fontScale >= (orientation == StackOrientation.Horizontal ? 1.4 : 1.2);

        return false;
    }
}
