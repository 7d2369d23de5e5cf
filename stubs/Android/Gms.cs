// Stands in for Google Play services as the app calls them: Android.Gms.Tasks (Task,
// IOnSuccessListener), Android.Gms.Common (GoogleApiAvailability) and Android.Gms.Maps (MapView,
// GoogleMap, markers and polylines; it keeps what is put on the map and draws nothing).
using Android.Content;

namespace Android.Gms.Tasks
{
    /// <summary>Called with the result of a task that succeeded.</summary>
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    /// <summary>A finished or pending asynchronous result.</summary>
    public class Task : Java.Lang.Object
    {
        private readonly List<IOnSuccessListener> listeners = new();
        private Java.Lang.Object result;
        private bool successful;

        public bool IsComplete { get; private set; }

        public bool IsSuccessful => successful;

        public Java.Lang.Object Result => result;

        /// <summary>Calls the listener with the result once the task has succeeded.</summary>
        public Task AddOnSuccessListener(IOnSuccessListener listener)
        {
            lock (listeners)
            {
                if (!IsComplete)
                {
                    listeners.Add(listener);
                    return this;
                }
            }
            if (successful)
                listener.OnSuccess(result);
            return this;
        }

        internal void SetResult(Java.Lang.Object value)
        {
            IOnSuccessListener[] waiting;
            lock (listeners)
            {
                result = value;
                successful = true;
                IsComplete = true;
                waiting = listeners.ToArray();
                listeners.Clear();
            }
            foreach (var listener in waiting)
                listener.OnSuccess(value);
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    /// <summary>Whether Google Play services are on the phone: they are.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
    }
}

namespace Android.Gms.Maps.Model
{
    /// <summary>A latitude and longitude in degrees.</summary>
    public class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }

        public string Title { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }
    }

    /// <summary>A marker on the map.</summary>
    public class Marker : Java.Lang.Object
    {
        private readonly Android.Gms.Maps.GoogleMap map;

        internal Marker(Android.Gms.Maps.GoogleMap map, MarkerOptions options)
        {
            this.map = map;
            Position = options.Position;
            Title = options.Title;
        }

        public LatLng Position { get; }

        public string Title { get; }

        public void Remove() => map.Markers.Remove(this);
    }

    public class PolylineOptions : Java.Lang.Object
    {
        public List<LatLng> Points { get; } = new();

        public int Color { get; private set; }

        public float Width { get; private set; }

        public PolylineOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }

        public PolylineOptions InvokeColor(int color)
        {
            Color = color;
            return this;
        }

        public PolylineOptions InvokeWidth(float width)
        {
            Width = width;
            return this;
        }
    }

    /// <summary>A line on the map.</summary>
    public class Polyline : Java.Lang.Object
    {
        private readonly Android.Gms.Maps.GoogleMap map;

        internal Polyline(Android.Gms.Maps.GoogleMap map, PolylineOptions options)
        {
            this.map = map;
            Points = options.Points.ToList();
        }

        public IList<LatLng> Points { get; }

        public void Remove() => map.Polylines.Remove(this);
    }

    /// <summary>The four corners of the part of the map on screen.</summary>
    public class VisibleRegion : Java.Lang.Object
    {
        internal VisibleRegion(LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight)
        {
            NearLeft = nearLeft;
            NearRight = nearRight;
            FarLeft = farLeft;
            FarRight = farRight;
        }

        public LatLng NearLeft { get; }
        public LatLng NearRight { get; }
        public LatLng FarLeft { get; }
        public LatLng FarRight { get; }
    }
}

namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    /// <summary>Called when the map behind a MapView is ready.</summary>
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    /// <summary>The view that shows a Google map.</summary>
    public class MapView : Android.Views.View
    {
        private GoogleMap map;

        public MapView(Context context) : base(context)
        {
        }

        /// <summary>The map this view shows, made on first use.</summary>
        internal GoogleMap Map => map ??= new GoogleMap();

        public void GetMapAsync(IOnMapReadyCallback callback) => callback.OnMapReady(Map);
    }

    /// <summary>Maps screen points to places: here the visible region around the camera.</summary>
    public class Projection : Java.Lang.Object
    {
        internal Projection(VisibleRegion visibleRegion)
        {
            VisibleRegion = visibleRegion;
        }

        public VisibleRegion VisibleRegion { get; }
    }

    /// <summary>The map: its markers and polylines, and its camera.</summary>
    public class GoogleMap : Java.Lang.Object
    {
        internal readonly List<Marker> Markers = new();
        internal readonly List<Polyline> Polylines = new();

        // The camera: the centre and the height and width shown, in degrees.
        private double centerLatitude = 0;
        private double centerLongitude = 0;
        private double spanLatitude = 0.01;
        private double spanLongitude = 0.01;

        /// <summary>Moves the camera: the centre and the height and width shown, in degrees.</summary>
        internal void MoveCamera(double latitude, double longitude, double latitudeDegrees, double longitudeDegrees)
        {
            centerLatitude = latitude;
            centerLongitude = longitude;
            spanLatitude = latitudeDegrees;
            spanLongitude = longitudeDegrees;
        }

        public event EventHandler<MarkerClickEventArgs> MarkerClick;

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            Markers.Add(marker);
            return marker;
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var polyline = new Polyline(this, options);
            Polylines.Add(polyline);
            return polyline;
        }

        public Projection Projection
        {
            get
            {
                double south = centerLatitude - spanLatitude / 2, north = centerLatitude + spanLatitude / 2;
                double west = centerLongitude - spanLongitude / 2, east = centerLongitude + spanLongitude / 2;
                return new Projection(new VisibleRegion(new LatLng(south, west), new LatLng(south, east), new LatLng(north, west), new LatLng(north, east)));
            }
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public MarkerClickEventArgs(bool handled, Marker marker)
            {
                Handled = handled;
                Marker = marker;
            }

            public bool Handled { get; set; }

            public Marker Marker { get; }
        }
    }
}
