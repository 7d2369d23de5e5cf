// Stands in for the MAUI maps library (Microsoft.Maui.Maps and Microsoft.Maui.Controls.Maps):
// Map, Pin, PinType, PinClickedEventArgs, MapType, MapSpan, Distance, IMap, IMapHandler and
// MapHandler. The map is a plain control: it keeps its pins, type and visible region and draws
// nothing; its handler, as Android's, puts a native Google MapView behind it and moves its camera.
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Maps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    /// <summary>A distance on the ground.</summary>
    public readonly struct Distance
    {
        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double Kilometers => Meters / 1000;

        public static Distance FromMeters(double meters) => new Distance(meters);
    }

    /// <summary>A region of the map: its centre and its height and width in degrees.</summary>
    public class MapSpan
    {
        private const double EarthCircumferenceKm = 6371 * 2 * Math.PI;

        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Location Center { get; }

        public double LatitudeDegrees { get; }

        public double LongitudeDegrees { get; }

        /// <summary>The region that reaches the radius from the centre in every direction.</summary>
        public static MapSpan FromCenterAndRadius(Location center, Distance radius)
        {
            double latitudeCircumferenceKm = EarthCircumferenceKm * Math.Cos(center.Latitude * Math.PI / 180.0);
            return new MapSpan(center, 2 * radius.Kilometers / EarthCircumferenceKm * 360,
                2 * radius.Kilometers / latitudeCircumferenceKm * 360);
        }
    }

    public interface IMap : IView
    {
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    public interface IMapHandler : IViewHandler
    {
    }

    /// <summary>The platform's map handler: a native MapView behind the map, its camera on the map's region.</summary>
    public class MapHandler : Microsoft.Maui.Handlers.ViewHandler<IMap, Android.Gms.Maps.MapView>, IMapHandler
    {
        /// <summary>The property mapper that a platform's map handler runs for every map.</summary>
        public static IPropertyMapper<IMap, IMapHandler> Mapper = new PropertyMapper<IMap, IMapHandler>(Microsoft.Maui.Handlers.ViewHandler.ViewMapper);

        public static CommandMapper<IMap, IMapHandler> CommandMapper = new(Microsoft.Maui.Handlers.ViewHandler.ViewCommandMapper)
        {
            ["MoveToRegion"] = (handler, map, arg) => ((MapHandler)handler).MoveCamera((MapSpan)arg),
        };

        public MapHandler() : base(Mapper, CommandMapper)
        {
        }

        protected override Android.Gms.Maps.MapView CreatePlatformView() => new Android.Gms.Maps.MapView(Android.App.Application.Context);

        protected override void ConnectHandler(Android.Gms.Maps.MapView platformView)
        {
            base.ConnectHandler(platformView);
            MoveCamera(((Microsoft.Maui.Controls.Maps.Map)VirtualView).VisibleRegion);
        }

        /// <summary>Moves the native camera; once it stops, the map is told the region it shows.</summary>
        private void MoveCamera(MapSpan span)
        {
            PlatformView.Map.MoveCamera(span.Center.Latitude, span.Center.Longitude, span.LatitudeDegrees, span.LongitudeDegrees);
            ((Microsoft.Maui.Controls.Maps.Map)VirtualView).SetVisibleRegion(span);
        }
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public enum PinType
    {
        Generic,
        Place,
        SavedPin,
        SearchResult
    }

    public class PinClickedEventArgs : EventArgs
    {
        public bool HideInfoWindow { get; set; }
    }

    /// <summary>A marker on the map.</summary>
    public class Pin : Element
    {
        public string Label { get; set; }

        public Location Location { get; set; }

        public PinType Type { get; set; }

        public event EventHandler<PinClickedEventArgs> MarkerClicked;

        /// <summary>A tap on the marker; returns whether the info window is to stay hidden.</summary>
        public bool SendMarkerClick()
        {
            var args = new PinClickedEventArgs();
            MarkerClicked?.Invoke(this, args);
            return args.HideInfoWindow;
        }
    }

    /// <summary>The map control: keeps its pins, its type and the region it shows; draws nothing.</summary>
    public class Map : View, Microsoft.Maui.Maps.IMap
    {
        public static readonly BindableProperty MapTypeProperty =
            BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

        public static readonly BindableProperty IsShowingUserProperty =
            BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

        public Map(MapSpan region)
        {
            MoveToRegion(region);
        }

        public MapType MapType
        {
            get => (MapType)GetValue(MapTypeProperty);
            set => SetValue(MapTypeProperty, value);
        }

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        /// <summary>The region the map shows.</summary>
        public MapSpan VisibleRegion { get; private set; }

        /// <summary>Moves the map to the region: through the native map once the map has a handler.</summary>
        public void MoveToRegion(MapSpan mapSpan)
        {
            if (Handler != null)
                Handler.Invoke(nameof(MoveToRegion), mapSpan);
            else
                SetVisibleRegion(mapSpan);
        }

        internal void SetVisibleRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
            OnPropertyChanged(nameof(VisibleRegion));
        }
    }
}
