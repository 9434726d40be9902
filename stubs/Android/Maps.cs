// Stand-in for the Android host (see README): the Google map view. Nothing is drawn here; the map
// keeps its style and the markers the app adds.
using System.Text.Json;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapView : Android.Views.View
    {
        readonly GoogleMap _map = new();

        /// <summary>The map is ready at once; the callback runs on the main thread, as on a device.</summary>
        public void GetMapAsync(IOnMapReadyCallback callback) => Android.OS.Looper.MainLooper.Dispatch(() => callback.OnMapReady(_map));
    }

    public class GoogleMap
    {
        int _nextId;
        public List<Marker> Markers { get; } = new();
        public string Style { get; private set; }

        /// <summary>Applies a JSON style array; false (style kept) when it is not one.</summary>
        public bool SetMapStyle(MapStyleOptions style)
        {
            try
            {
                if (JsonDocument.Parse(style.Json).RootElement.ValueKind != JsonValueKind.Array) return false;
            }
            catch (JsonException)
            {
                return false;
            }
            Style = style.Json;
            return true;
        }

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, "m" + _nextId++, options);
            Markers.Add(marker);
            return marker;
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public readonly record struct LatLng(double Latitude, double Longitude);

    public class BitmapDescriptor
    {
        internal BitmapDescriptor(Android.Graphics.Bitmap bitmap) => Bitmap = bitmap;
        public Android.Graphics.Bitmap Bitmap { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBitmap(Android.Graphics.Bitmap bitmap) => new(bitmap);
    }

    public class MapStyleOptions
    {
        public MapStyleOptions(string json) => Json = json;
        public string Json { get; }
    }

    public class MarkerOptions
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public class Marker
    {
        readonly GoogleMap _map;
        /// <summary>
        /// Position, title, snippet and icon stay as they were made, while Android's Marker can
        /// change them later through setters.
        /// </summary>
        internal Marker(GoogleMap map, string id, MarkerOptions options) => (_map, Id, Position, Title, Snippet, Icon) = (map, id, options.Position, options.Title, options.Snippet, options.Icon);

        public string Id { get; }
        public LatLng Position { get; }
        public string Title { get; }
        public string Snippet { get; }
        public BitmapDescriptor Icon { get; }

        public void Remove() => _map.Markers.Remove(this);
    }
}
