// Replacement for the Microsoft.Maui.Controls.Maps package, which is not served here (see README):
// the map control, its pins and regions, and the Android map handlers that the app's
// CustomMapHandler builds on. Called members only.
using System.Collections;
using System.Collections.ObjectModel;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Maps.Handlers;
using IMap = Microsoft.Maui.Maps.IMap;

namespace Microsoft.Maui.Maps
{
    public readonly struct Distance
    {
        public Distance(double meters) => Meters = meters;
        public double Meters { get; }
    }

    public sealed class MapSpan
    {
        const double EarthRadiusMeters = 6371000;

        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(latitudeDegrees, 90);
            LongitudeDegrees = Math.Min(longitudeDegrees, 180);
        }

        public Location Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        /// <summary>The span reaching the radius north, south, east and west of the centre.</summary>
        public static MapSpan FromCenterAndRadius(Location center, Distance radius)
        {
            var latitudeDegrees = radius.Meters / EarthRadiusMeters * 180 / Math.PI;
            var longitudeDegrees = latitudeDegrees / Math.Cos(center.Latitude * Math.PI / 180);
            return new(center, 2 * latitudeDegrees, 2 * longitudeDegrees);
        }
    }

    public interface IMapPin : IElement
    {
        Location Location { get; }
        string Label { get; }
        string Address { get; }
        object MarkerId { get; set; }
    }

    public interface IMap : IView
    {
        IList<IMapPin> Pins { get; }
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    public interface IMapHandler : IViewHandler
    {
        new IMap VirtualView { get; }
        new MapView PlatformView { get; }
        GoogleMap Map { get; }
    }

    public interface IMapPinHandler : IElementHandler
    {
        new IMapPin VirtualView { get; }
        new MarkerOptions PlatformView { get; }
    }

    public class MapHandler : ViewHandler<IMap, MapView>, IMapHandler
    {
        public static IPropertyMapper<IMap, IMapHandler> Mapper = new PropertyMapper<IMap, IMapHandler>(ViewMapper);
        public static CommandMapper<IMap, IMapHandler> CommandMapper = new(ViewCommandMapper);

        public MapHandler() : this(null, null) { }

        public MapHandler(IPropertyMapper mapper, CommandMapper commandMapper) : base(mapper ?? Mapper, commandMapper ?? CommandMapper) { }

        public GoogleMap Map { get; private set; }

        protected override MapView CreatePlatformView() => new();

        protected override void ConnectHandler(MapView platformView)
        {
            base.ConnectHandler(platformView);
            platformView.GetMapAsync(new MapReady(this));
        }

        sealed class MapReady : Java.Lang.Object, IOnMapReadyCallback
        {
            readonly MapHandler _handler;
            public MapReady(MapHandler handler) => _handler = handler;
            public void OnMapReady(GoogleMap googleMap) => _handler.Map = googleMap;
        }
    }

    /// <summary>A pin's platform view is the marker options its marker is added with.</summary>
    public class MapPinHandler : ElementHandler<IMapPin, MarkerOptions>, IMapPinHandler
    {
        public static IPropertyMapper<IMapPin, IMapPinHandler> Mapper = new PropertyMapper<IMapPin, IMapPinHandler>(ElementMapper)
        {
            [nameof(IMapPin.Location)] = (h, p) => h.PlatformView.SetPosition(p.Location is { } l ? new(l.Latitude, l.Longitude) : default),
            [nameof(IMapPin.Label)] = (h, p) => h.PlatformView.SetTitle(p.Label),
            [nameof(IMapPin.Address)] = (h, p) => h.PlatformView.SetSnippet(p.Address),
        };

        public MapPinHandler() : base(Mapper) { }

        protected override MarkerOptions CreatePlatformElement() => new();
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public class Pin : Element, IMapPin
    {
        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin));
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin));
        public static readonly BindableProperty LocationProperty = BindableProperty.Create(nameof(Location), typeof(Location), typeof(Pin));

        public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public Location Location { get => (Location)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
        public object MarkerId { get; set; }
    }

    public class Map : View, IMap
    {
        /// <summary>
        /// Pins are rebuilt only when ItemsSource or ItemTemplate itself is set. MAUI's Map also
        /// follows changes inside an ItemsSource that raises collection-changed events. Here,
        /// adding to or removing from the bound collection leaves the pins as they were.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(Map), propertyChanged: (b, o, n) => ((Map)b).CreatePins());
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(Map), propertyChanged: (b, o, n) => ((Map)b).CreatePins());

        readonly ObservableCollection<Pin> _pins = new();

        public Map() => _pins.CollectionChanged += (s, e) => Handler?.UpdateValue(nameof(IMap.Pins));

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public IList<Pin> Pins => _pins;
        IList<IMapPin> IMap.Pins => _pins.Cast<IMapPin>().ToList();

        /// <summary>The region shown: nothing animates here, so a move shows it at once.</summary>
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;

        /// <summary>One pin from the item template for each item, bound to the item.</summary>
        void CreatePins()
        {
            _pins.Clear();
            if (ItemsSource == null || ItemTemplate == null) return;
            foreach (var item in ItemsSource)
            {
                var pin = (Pin)ItemTemplate.CreateContent();
                pin.BindingContext = item;
                _pins.Add(pin);
            }
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class MapsHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiMaps(this MauiAppBuilder builder) => builder.ConfigureMauiHandlers(h =>
        {
            h.AddHandler<Microsoft.Maui.Controls.Maps.Map, MapHandler>();
            h.AddHandler<Microsoft.Maui.Controls.Maps.Pin, MapPinHandler>();
        });
    }
}
