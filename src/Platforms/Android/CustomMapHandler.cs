/*
 * Replaces the MAUI Maps pin mapping on Android so that CustomPin pins show scaled custom images,
 * and styles the map dark or default to follow the app theme. The handler owns the markers it
 * added. Each pin mapping removes and forgets them, then adds markers for the current pins.
 * CustomMapCallbackHandler receives the map-ready callback, applies the theme and re-runs the pin
 * mapping, because pins mapped before the map exists are skipped.
 */
using Android.Gms.Maps;
using Android.Runtime;
using MireVel.Views;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Maps.Handlers;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using AMap = Android.Gms.Maps.GoogleMap;
using AMapMarker = Android.Gms.Maps.Model.Marker;
using AMapMarkerOptions = Android.Gms.Maps.Model.MarkerOptions;
using AMapStyleOptions = Android.Gms.Maps.Model.MapStyleOptions;
using ABitmapDescriptorFactory = Android.Gms.Maps.Model.BitmapDescriptorFactory;
using IMap = Microsoft.Maui.Maps.IMap;

namespace MireVel.Platforms.Android;

public class CustomMapCallbackHandler : Java.Lang.Object, IOnMapReadyCallback
{
    private readonly IMapHandler _mapHandler;

    public CustomMapCallbackHandler(IMapHandler mapHandler)
    {
        _mapHandler = mapHandler;
    }

    public void OnMapReady(AMap? googleMap)
    {
        UpdateTheme();
        // Earlier pin mappings returned early while Map was null, so running the mapping now adds
        // those pins.
        _mapHandler.UpdateValue("Pins");
    }

    /// <summary>
    /// Does nothing while the map is not ready; OnMapReady styles it then.
    /// </summary>
    public void UpdateTheme()
    {
        if (Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark)
        {
            // The dark style is an embedded JSON resource read on each dark-theme update.
            using (var streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("MireVel.Platforms.Android.dark-map-style.json")!))
            {
                _mapHandler.Map?.SetMapStyle(new AMapStyleOptions(streamReader.ReadToEnd()));
            }
        }
        else
        {
            // An empty style array returns the map to its default look.
            _mapHandler.Map?.SetMapStyle(new AMapStyleOptions("[]"));
        }
    }
}

public class CustomMapHandler : MapHandler
{
    /// <summary>
    /// The mapper starts from the base mapper and overrides only Pins.
    /// </summary>
    public static readonly IPropertyMapper<IMap, IMapHandler> CustomMapper = new PropertyMapper<IMap, IMapHandler>(Mapper)
    {
        [nameof(IMap.Pins)] = MapPins
    };

    private readonly CustomMapCallbackHandler _mapCallbackHandler;

    /// <summary>
    /// These are the platform markers currently on the map that this handler added, used to remove
    /// them on the next pin mapping.
    /// </summary>
    public List<AMapMarker> Markers { get; } = new List<AMapMarker>();

    public CustomMapHandler()
        : base(CustomMapper, CommandMapper)
    {
        _mapCallbackHandler = new CustomMapCallbackHandler(this);
    }

    /// <summary>
    /// The theme is followed while connected; disconnecting lets the static Application release
    /// this handler.
    /// </summary>
    protected override void ConnectHandler(MapView platformView)
    {
        base.ConnectHandler(platformView);
        // Subscribing here and unsubscribing in DisconnectHandler keeps the static Application
        // from holding this handler after disconnect.
        Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged += OnThemeChanged;
        // The map arrives later through OnMapReady, not from this call.
        platformView.GetMapAsync(_mapCallbackHandler);
    }

    protected override void DisconnectHandler(MapView platformView)
    {
        Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged -= OnThemeChanged;
        base.DisconnectHandler(platformView);
    }

    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        _mapCallbackHandler.UpdateTheme();
    }

    static void MapPins(IMapHandler handler, IMap map)
    {
        if (handler is CustomMapHandler customMapHandler)
        {
            // Markers are removed from the map before the list is cleared, so no marker from a
            // previous mapping stays visible.
            foreach (var marker in customMapHandler.Markers)
            {
                marker.Remove();
            }
            customMapHandler.Markers.Clear();

            customMapHandler.AddPins(map.Pins);
        }
    }

    void AddPins(IEnumerable<IMapPin> mapPins)
    {
        if (Map is null || MauiContext is null)
        {
            return;
        }

        foreach (var pin in mapPins)
        {
            if (pin.ToHandler(MauiContext) is IMapPinHandler handler)
            {
                var markerOption = handler.PlatformView;

                if (pin is CustomPin customPin)
                {
                    var image = customPin.Image;

                    // LoadImage can call back later, so a custom pin's marker may be added after
                    // plain pins. It is added even when the image fails to load, and then keeps
                    // the default icon.
                    image.Source.LoadImage(MauiContext, result =>
                    {
                        var drawable = result?.Value as global::Android.Graphics.Drawables.BitmapDrawable;

                        if (drawable is not null)
                        {
                            // Example: Scale 0.5 with an 80x120 drawable gives a 40x60 icon. The
                            // cast truncates fractions.
                            var resizedBitmap = global::Android.Graphics.Bitmap.CreateScaledBitmap(
                                drawable.Bitmap,
                                (int)(image.Scale * drawable.IntrinsicWidth),
                                (int)(image.Scale * drawable.IntrinsicHeight),
                                true);

                            markerOption.SetIcon(ABitmapDescriptorFactory.FromBitmap(resizedBitmap));
                        }

                        AddMarker(Map, pin, Markers, markerOption);
                    });
                }
                else
                {
                    AddMarker(Map, pin, Markers, markerOption);
                }
            }
        }
    }

    static void AddMarker(AMap map, IMapPin pin, List<AMapMarker> markers, AMapMarkerOptions markerOption)
    {
        var aMarker = map.AddMarker(markerOption)!;
        // Storing the platform marker id on the pin links the two.
        pin.MarkerId = aMarker.Id;
        markers.Add(aMarker);
    }
}
