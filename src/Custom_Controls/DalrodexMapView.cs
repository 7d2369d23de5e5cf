/*
 * Wraps the MAUI Map on Android and reaches the native Google map to draw a route polyline and
 * markers, while forwarding address and via-point actions to the owning MapPage. A handler mapping
 * captures the native MapView. The first property change builds a ready callback, and a later
 * change calls GetMapAsync with it, which yields the GoogleMap and draws the page's geopoints.
 * After that, AddMarker, RemoveMarker and HandleRouteCalculate raise events that this same
 * instance handles to draw. Every property change also sends the visible map centre to the page,
 * and marker clicks ask the page to delete a via point.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using ZennoRa.Pages;
using Android;
using Android.Gms.Maps.Model;
using Android.Gms.Maps;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Maps.Handlers;

namespace ZennoRa.Custom_Controls
{
    public class DalrodexMapView : Microsoft.Maui.Controls.Maps.Map
    {
        /// <summary>
        /// Native markers for via points, appended by SetViaPoint and searched by position on
        /// removal. A non-zero count enables marker-click deletion.
        /// </summary>
        private List<Marker> routeViaPoints = new List<Marker>();
        /// <summary>
        /// Makes sure the ready callback is built only on the first property change.
        /// </summary>
        private bool callOnlyOnce = true;
        /// <summary>
        /// Static, so it is shared by all instances and the global mapping is appended once per
        /// process.
        /// </summary>
        private static bool mapMapperAdded;

        public event EventHandler<RouteCalculationEventArgs> RouteCalculateHandler;
        public event EventHandler<MapMarkerEventArgs> RemoveMapMarker;
        public event EventHandler<MapMarkerEventArgs> AddMapMarker;

        /// <summary>
        /// Set by the handler mapping. GetMapAsync cannot run until this is non-null.
        /// </summary>
        private MapView mapView;
        /// <summary>
        /// Null until the ready callback runs. Every drawing path and StoppedDragging check it or
        /// depend on it.
        /// </summary>
        private GoogleMap googleMap;
        /// <summary>
        /// Non-null only between its creation and the GetMapAsync call, which keeps the map request
        /// to a single call.
        /// </summary>
        private OnMapReadyClass mapReadyCallback;
        /// <summary>
        /// The route line currently on the map. CreatePolyline removes it before adding a new one.
        /// </summary>
        private Polyline polylineHandler = null;
        /// <summary>
        /// The single non-via pin, replaced each time a non-via marker is added.
        /// </summary>
        private Marker currentMarker;
        private bool isDisposing;
        MapPage mapPage;

        /// <summary>
        /// The initial span is a circle of dist metres around (lat, lng). For example, dist 1000
        /// shows about a 1 km radius.
        /// </summary>
        public DalrodexMapView(MapPage mapPage, double lat, double lng, double dist) : base(MapSpan.FromCenterAndRadius(new Location(lat, lng), Distance.FromMeters(dist)))
        {
            base.AutomationId = "DalrodexMapView";
            this.mapPage = mapPage;

            // Copied once here. Later changes on the page or on this view are not mirrored.
            TabIsViaPoint = this.mapPage.TabIsViaPoint;

            base.PropertyChanged += DalrodexMapView_PropertyChanged;
            // The view subscribes to its own events, so the public raise methods end up drawing on
            // this map as well as notifying any outside subscribers.
            RouteCalculateHandler += dalrodexMap_RouteCalculateHandler;
            RemoveMapMarker += dalrodexMap_RemoveMapMarker;
            AddMapMarker += dalrodexMap_AddMapMarker;

            // The mapping is appended once to the global MapHandler.Mapper, so it runs for every
            // map; the type and AutomationId checks hand each DalrodexMapView its own MapView.
            if (!mapMapperAdded)
            Microsoft.Maui.Maps.Handlers.MapHandler.Mapper.AppendToMapping("MyMappingHandler", (handler, view) => {
                if ((view is DalrodexMapView dalrodexMap) && (view.AutomationId == "DalrodexMapView"))
                {
                    if ((handler.PlatformView != null) && (handler.PlatformView is MapView))
                    {
                        dalrodexMap.mapView = (MapView) handler.PlatformView;
                    }
                }
            });
            // Set after the first append, so later instances reuse the same mapping.
            mapMapperAdded = true;
        }

        private void SetMapViewFromHandler(IMapHandler handler, Microsoft.Maui.Maps.IMap view)
        {
            if (base.AutomationId == view.AutomationId)
            {
                if ((handler.PlatformView != null) && (handler.PlatformView is MapView))
                {
                    mapView = (MapView) handler.PlatformView;
                }
            }
        }

        /// <summary>
        /// Raises AddMapMarker with this view as sender. The null check only matters after the
        /// finalizer has cleared the subscribers.
        /// </summary>
        public void AddMarker(object sender, MapMarkerEventArgs e)
        {
            if (AddMapMarker != null)
            {
                AddMapMarker(this, e);
            }
        }

        /// <summary>
        /// Same pattern as AddMarker. dalrodexMap_RemoveMapMarker only acts when the sender is a
        /// DalrodexMapView, which it is here.
        /// </summary>
        public void RemoveMarker(object sender, MapMarkerEventArgs e)
        {
            if (RemoveMapMarker != null)
            {
                RemoveMapMarker(this, e);
            }
        }

        public void HandleRouteCalculate(object sender, RouteCalculationEventArgs e)
        {
            if (RouteCalculateHandler != null)
            {
                RouteCalculateHandler(this, e);
            }
        }


        /// <summary>
        /// Runs on every property change of the map, not only on drag. This makes it the trigger
        /// for both address updates and map initialisation.
        /// </summary>
        private void DalrodexMapView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Does nothing until googleMap is set, so early property changes only reach the setup
            // below.
            StoppedDragging();

            if (callOnlyOnce)
            {
                callOnlyOnce = false;
                mapReadyCallback = new OnMapReadyClass();
                // Runs once the native map is ready. It stores the map, hooks marker clicks and
                // draws the page's current geopoints as the initial route.
                mapReadyCallback.MapReadyAction += (googleMap) => {
                    if (googleMap != null)
                    {
                        this.googleMap = googleMap;
                        this.googleMap.MarkerClick += googleMap_MarkerClick;

                        IList<String> geoPoints = GetGeopoints();
                        PolylineOptions polylineOptions = new PolylineOptions();
                        // Color in ARGB format: semi-transparent blue
                        polylineOptions.InvokeColor(0x7F0000FF);
                        // This is your own width value
                        polylineOptions.InvokeWidth(13);
                        foreach (String geoPoint in geoPoints)
                        {
                            // Each point is expected as "lat,lng". For example, "48.1,11.5"
                            // becomes LatLng(48.1, 11.5). A point without a comma or with a
                            // non-numeric part throws, and that point is skipped.
                            string[] arrayPoint = geoPoint.Split(',');
                            if (arrayPoint != null)
                            {
                                try
                                {
                                    double latitude = Convert.ToDouble(arrayPoint[0], CultureInfo.InvariantCulture);
                                    double longitude = Convert.ToDouble(arrayPoint[1], CultureInfo.InvariantCulture);
                                    polylineOptions.Add(new LatLng(latitude, longitude));
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                        polylineHandler = this.googleMap.AddPolyline(polylineOptions);
                    }
                };
            }

            // Can fire on any later property change once the handler has supplied mapView.
            // Clearing mapReadyCallback afterwards stops a second request.
            if ((googleMap == null) && (mapView != null) && (mapReadyCallback != null))
            {
                mapView.GetMapAsync(mapReadyCallback);
                mapReadyCallback = null;
            }
        }

        /// <summary>
        /// The finalizer drops all event subscribers.
        /// </summary>
        ~DalrodexMapView()
        {
            RouteCalculateHandler = null;
            RemoveMapMarker = null;
            AddMapMarker = null;
        }

        public bool TabIsViaPoint { get; set; }

        /// <summary>
        /// Reads and writes the page's state directly; nothing is stored on the view.
        /// </summary>
        public bool ShowAddressStatus { get => mapPage.ShowAddressStatus; set => mapPage.ShowAddressStatus = value; }

        public bool PinIsTabbed { get => mapPage.PinIsTabbed; set => mapPage.PinIsTabbed = value; }

        public async Task ShowAddress(string geoCoordinate)
        {
            // Takes the first element of the lookup result as the address, so the lookup must
            // return at least one entry.
            IList<String> llAndAddress = await GeoStructure.GetLocationAddressAndGeoCoordinates(geoCoordinate, true);
            string address = llAndAddress[0];
            mapPage.ShowAddress(address);
        }

        /// <summary>
        /// These async methods contain no await, so they complete synchronously and just forward to
        /// the page.
        /// </summary>
        public async Task MoveAddress(string geoCoordinate)
        {
            mapPage.MoveAddress(geoCoordinate);
        }

        public async Task SetAddress(string geoCoordinate)
        {
            mapPage.SetAddress(geoCoordinate);
        }

        public async Task SetViapoint(string geoCoordinate)
        {
            mapPage.SetViapoint(geoCoordinate);
        }


        public async Task DeleteVia(string geoCoordinate)
        {
            mapPage.DeleteViaPoint(geoCoordinate);
        }

        /// <summary>
        /// Returns the page's list itself, which is the source for the initial route.
        /// </summary>
        public IList<String> GetGeopoints()
        {
            return mapPage.Geopoints;
        }

        /// <summary>
        /// A null or empty list leaves the current line untouched. Otherwise a new line is built
        /// and the old one is removed and disposed first, so only one route is shown. googleMap
        /// must already be set.
        /// </summary>
        private void CreatePolyline(IList<string> geoPoints)
        {
            if ((geoPoints != null) && (geoPoints.Count > 0))
            {
                PolylineOptions polylineOptions = new PolylineOptions();
                // Color in ARGB format: semi-transparent blue
                polylineOptions.InvokeColor(0x7F0000FF);
                // This is your own width value
                polylineOptions.InvokeWidth(13);
                foreach (String geoPoint in geoPoints)
                {
                    string[] arrayPoint = geoPoint.Split(',');
                    if (arrayPoint != null)
                    {
                        try
                        {
                            double latitude = Convert.ToDouble(arrayPoint[0], CultureInfo.InvariantCulture);
                            double longitude = Convert.ToDouble(arrayPoint[1], CultureInfo.InvariantCulture);
                            polylineOptions.Add(new LatLng(latitude, longitude));
                         }
                        catch (Exception)
                        {

                        }
                    }
                }
                if (polylineHandler != null) {
                    polylineHandler.Remove();
                    polylineHandler.Dispose();
                    polylineHandler = null;
                }
                polylineHandler = googleMap.AddPolyline(polylineOptions);
            }
        }

        /// <summary>
        /// Markers are added only once the map is ready. Each one is kept in routeViaPoints, so
        /// several via points can coexist.
        /// </summary>
        private void SetViaPoint(double latitude, double longitude, string title)
        {
            LatLng geoPoint = new LatLng(latitude, longitude);
            if (googleMap != null)
            {
                MarkerOptions markerOption = new MarkerOptions();
                markerOption.SetPosition(geoPoint);
                markerOption.SetTitle(title);
                Marker marker = googleMap.AddMarker(markerOption);
                routeViaPoints.Add(marker);
            }
        }

        /// <summary>
        /// Removes any previous pin first, so at most one non-via pin stays on the map.
        /// </summary>
        private void SetPin(double latitude, double longitude, string title)
        {
            LatLng geoPoint = new LatLng(latitude, longitude);
            if (currentMarker != null)
            {
                currentMarker.Remove();
            }
            if (googleMap != null)
            {
                MarkerOptions markerOption = new MarkerOptions();
                markerOption.SetPosition(geoPoint);
                markerOption.SetTitle(title);
                currentMarker = googleMap.AddMarker(markerOption);
            }
        }

        private void RemovePin(Marker pin)
        {
            if (pin != null)
            {
                pin.Remove();
            }
        }

        /// <summary>
        /// Computes the centre of the visible region and passes it to the page as an address. async
        /// void, so nothing awaits it.
        /// </summary>
        private async void StoppedDragging()
        {
            if (googleMap != null)
            {
                var bottomLeft = googleMap.Projection.VisibleRegion.NearLeft;          
                var bottomRight = googleMap.Projection.VisibleRegion.NearRight;
                var topLeft = googleMap.Projection.VisibleRegion.FarLeft;
                var topRight = googleMap.Projection.VisibleRegion.FarRight;

                // Example: near-left (10, 20), far-left (12, 20) and far-right (12, 24) give
                // latitude 10 + (12 - 10)/2 = 11 and longitude 20 + (24 - 20)/2 = 22, sent as
                // "11.000000,22.000000".
                double middleW = bottomLeft.Latitude + ((topLeft.Latitude - bottomLeft.Latitude) / 2);
                double midleH = bottomLeft.Longitude + ((topRight.Longitude - topLeft.Longitude) / 2);

                var lat = middleW.ToString("0.000000", CultureInfo.InvariantCulture);
                var lng = midleH.ToString("0.000000", CultureInfo.InvariantCulture);

                var middelPosition = lat + "," + lng;
                SetAddress(middelPosition);
            }

        }

        /// <summary>
        /// Fires for any clicked marker while at least one via marker exists.
        /// </summary>
        private void googleMap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            //prevent the user to delete via using the yellow pin
            if (routeViaPoints.Count > 0)
            {
                var marker = e.Marker;
                var lat = marker.Position.Latitude;
                var lng = marker.Position.Longitude;
                // Uses seven decimals, unlike the six used by StoppedDragging. For example,
                // latitude 52.5 becomes "52.5000000".
                string geoPoint = lat.ToString("0.0000000", CultureInfo.InvariantCulture) + "," + lng.ToString("0.0000000", CultureInfo.InvariantCulture);
                DeleteVia(geoPoint);
            }
        }

        /// <summary>
        /// Redraws the route from the event's geopoints, using the same parsing rules as the
        /// initial draw.
        /// </summary>
        private void dalrodexMap_RouteCalculateHandler(object sender, RouteCalculationEventArgs e)
        {
            if ((sender is DalrodexMapView) && (e != null))
            {
                CreatePolyline(e.GeoPoints);
            }
        }

        private void dalrodexMap_AddMapMarker(object sender, MapMarkerEventArgs e)
        {
            if (e != null)
            {
                Microsoft.Maui.Controls.Maps.Pin contiPin = e.MapPin;
                var lat = contiPin.Location.Latitude;
                var lng = contiPin.Location.Longitude;
                LatLng geoPoint = new LatLng(lat, lng);
                // The flag chooses the path: via points accumulate, while any other marker
                // replaces the single current pin. The pin's Label becomes the marker title.
                if (e.RouteViaPoint)
                {
                    SetViaPoint(lat, lng, contiPin.Label);
                }
                else
                {
                    RemovePin(currentMarker);
                    SetPin(lat, lng, contiPin.Label);
                }
            }
        }

        /// <summary>
        /// Only via points are removed here. Non-via removals are ignored.
        /// </summary>
        private void dalrodexMap_RemoveMapMarker(object sender, MapMarkerEventArgs e)
        {
            if ((sender is DalrodexMapView)  && (e != null))
            {
                try
                {
                    if (e.RouteViaPoint)
                    {
                        int i = routeViaPoints.Count;
                        for (int z = 0; z < i; z++)
                        {
                            // Matches markers by exact latitude and longitude equality with the
                            // pin. Any exception in this block is caught and ignored.
                            if ((routeViaPoints[z].Position.Latitude == e.MapPin.Location.Latitude) && (routeViaPoints[z].Position.Longitude == e.MapPin.Location.Longitude))
                            {
                                routeViaPoints[z].Remove();
                                routeViaPoints.RemoveAt(z);
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }
    }

    /// <summary>
    /// Holds the route as "lat,lng" strings for CreatePolyline.
    /// </summary>
    public class RouteCalculationEventArgs : EventArgs
    {
        public IList<string> GeoPoints { get; set; }
    }

    /// <summary>
    /// RouteViaPoint picks between the via-marker path and the single-pin path.
    /// </summary>
    public class MapMarkerEventArgs : EventArgs
    {
        public Microsoft.Maui.Controls.Maps.Pin MapPin { get; set; }
        public bool RouteViaPoint { get; set; }
    }

    /// <summary>
    /// Derives from Java.Lang.Object so it can be passed to the Android GetMapAsync. It stores the
    /// map and then raises MapReadyAction.
    /// </summary>
    public class OnMapReadyClass : Java.Lang.Object, IOnMapReadyCallback
    {
        public GoogleMap Map { get; private set; }

        public event Action<GoogleMap> MapReadyAction;

        public void OnMapReady(GoogleMap googleMap)
        {
            Map = googleMap;

            if (MapReadyAction != null)
                MapReadyAction(Map);
        }
    }
}
