/*
 * Builds the map's marker list and frames the visible region around it. MapVm combines truck
 * markers from TruckMarkerVmStore, either all trucks or only the current truck, with a fixed set
 * of other markers. It drops any marker without a position and then fits the map span to the rest.
 * The store subscription made in OnAppearing must be undone in OnDisappearing, and it rebuilds the
 * items whenever the store's collection changes.
 */
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.Pages;
using MireVel.Services.Bd2Api;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace MireVel.ViewModels;

public class MapMarkerVm
{
    public Location Position { get; }

    public string Address { get; }

    public string Label { get; }

    public Image Image { get; }

    public Guid? Id { get; }



    public MapMarkerVm(TruckMarker marker)
    {
        Id = marker.Id;
        // Position is null unless both latitude and longitude are present; UpdateItems filters
        // such markers out.
        Position = (marker.Lat.HasValue && marker.Lon.HasValue) ? new Location(marker.Lat!.Value, marker.Lon!.Value) : null;
        Address = marker.Address;
        Label = marker.FleetNo + ", " + ToAgeStr(marker.Generated);
        // Truck markers always use the truck pin; only truck markers get an Id.
        Image = new Image() { Source = "truck_pin.png" };
    }

    public MapMarkerVm(OtherMarker marker)
    {
        Position = (marker.Lat.HasValue && marker.Lon.HasValue) ? new Location(marker.Lat!.Value, marker.Lon!.Value) : null;
        Address = marker.Address;
        Label = marker.Name;
        Image = new Image() { Source = (marker.Icon == OtherMarker.Icons.RED_PIN) ? "red_pin.png" : "orange_pin.png" };
    }

    /// <summary>
    /// Weeks and days are counted on calendar dates, while minutes and hours come from the exact
    /// elapsed time. For example, 15 days gives "2 weeks ago", 10 days gives "last week", 130
    /// minutes on the same date gives "2 hours ago", and 0 or 1 minutes gives "just now".
    /// </summary>
    private string ToAgeStr(DateTimeOffset? dto)
    {
        if (!dto.HasValue) { return "an unknown time ago"; }
        var days = (int)(DateTime.Now.Date - dto.Value.LocalDateTime.Date).TotalDays;
        var weeks = days / 7;
        if (weeks > 1) { return $"{weeks} weeks ago"; }
        if (weeks == 1) { return $"last week"; }
        if (days > 1) { return $"{days} days ago"; }
        if (days == 1) { return $"yesterday"; }
        var minutes = (int)(DateTime.Now - dto.Value.LocalDateTime).TotalMinutes;
        var hours = minutes / 60;
        if (hours > 1) { return $"{hours} hours ago"; }
        if (hours == 1) { return $"an hour ago"; }
        if (minutes <= 1) { return $"just now"; }
        return $"{minutes} minutes ago";
    }
}

public class MapVm : VmBase
{
    private static readonly Location _Nelson = new Location(-41.270833, 173.283889);
    /// <summary>
    /// Far span used when there are no markers; the near span is used when the markers have no
    /// extent to fit.
    /// </summary>
    private static readonly Distance _DefaultFarDistance = new Distance(1000000); // 1000km
    private static readonly Distance _DefaultNearDistance = new Distance(10000); // 10km

    private readonly bool _allTrucks;
    private readonly IEnumerable<OtherMarker> _otherMarkers;
    private IEnumerable<MapMarkerVm> _items;
    private string _title;
    private readonly WeakReference<MapPage> _pageRef = new(null);
    private MapPage Page { get => _pageRef.TryGetTarget(out var v) ? v : null; set => _pageRef.SetTarget(value); }

    public IEnumerable<MapMarkerVm> Items
    {
        get => _items;
        private set => SetProperty(ref _items, value);
    }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public MapVm(MapPage page, string title, bool allTrucks, IEnumerable<OtherMarker> otherMarkers = null)
    {
        Page = page;
        Title = title;
        _allTrucks = allTrucks;
        _otherMarkers = otherMarkers ?? Array.Empty<OtherMarker>();
    }

    public void OnAppearing()
    {
        UpdateItems();
        MoveToRegion();
        TruckMarkerVmStore.Instance.PropertyChanged += OnTruckMarkerVmStorePropertyChanged;
    }

    public void OnDisappearing()
    {
        TruckMarkerVmStore.Instance.PropertyChanged -= OnTruckMarkerVmStorePropertyChanged;
    }

    private void MoveToRegion()
    {
        // With no items, the map shows a wide area around _Nelson.
        var span = MapSpan.FromCenterAndRadius(_Nelson, _DefaultFarDistance);
        if (Items.Any())
        {
            var minLat = Items.Min(a => a.Position.Latitude);
            var maxLat = Items.Max(a => a.Position.Latitude);
            var minLon = Items.Min(a => a.Position.Longitude);
            var maxLon = Items.Max(a => a.Position.Longitude);
            // Example: latitudes -41 and -43 with longitudes 172 and 174 give center (-42, 173)
            // and a 2.1 by 2.1 degree span, because 0.1 degree padding keeps edge pins visible.
            var center = new Location((minLat + maxLat) / 2, (minLon + maxLon) / 2);
            // If all markers share a latitude or a longitude, the box has zero width, so a
            // fixed-radius span around the center is used instead.
            span = ((maxLat > minLat) && (maxLon > minLon)) ? new MapSpan(center, maxLat - minLat + 0.1, maxLon - minLon + 0.1) : MapSpan.FromCenterAndRadius(center, _DefaultNearDistance);
        }
        Page?.Map.MoveToRegion(span);
    }

    private void OnTruckMarkerVmStorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.DyIsEmptyOrEquals(nameof(TruckMarkerVmStore.VmCollection)))
        {
            UpdateItems();
        }
    }

    private void UpdateItems()
    {
        var markers = new List<MapMarkerVm>();
        // When not showing all trucks, only markers whose Id equals the current truck's Id are
        // kept.
        markers.AddRange(_allTrucks
            ? TruckMarkerVmStore.Vms
            : TruckMarkerVmStore.Vms.Where(a => a.Id == GlobalVm.Instance.Truck?.Id));

        markers.AddRange(_otherMarkers?.Select(a => new MapMarkerVm(a)));

        // Filtering on Position here lets MoveToRegion read Position without null checks.
        Items = markers.Where(a => a.Position != null).ToArray();
    }
}
