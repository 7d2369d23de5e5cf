/*
 * Full-screen map page that works in one of several modes, chosen by the type of the object that
 * opened it: picking an address under a fixed centre pin, editing a route's via points, or showing
 * the location of a quick image. The constructor reads route polyline, distance and via points
 * from a RouteDetail into the shared GeoStructure.CurrentViapointList, centres the map and builds
 * the layout. SetAddress stores the latest coordinate and debounces reverse geocoding into the
 * address label, and the Done button hands that coordinate to SetAddressPin or SetViapoint. Via
 * pins are kept in viaPins in route order; each add or delete rebuilds the shared via-point list
 * from it and requests a new distance and polyline, which go to the distance label and the map
 * view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Maps;

namespace ZennoRa.Pages
{
    public class MapPage : ContentPage
    {
        #region protected and private declarations

        /// <summary>
        /// Backing list for Geopoints; the setter copies items into it, so this instance never
        /// changes even when a new list is assigned.
        /// </summary>
        private IList<string> geopnts = new List<string>();

        /// <summary>
        /// Decoded points of the route's original polyline, used by UpdatePins to restore the route
        /// once the last via point is removed; null when no RouteDetail was given.
        /// </summary>
        private IList <string> orgGeopoints;

        private bool isRoutePage;

        private bool isQuickImageLocationPage;

        private bool pinIsSet;

        /// <summary>
        /// Via pins in route order; SetRouteViaList turns this list into the shared via-point list,
        /// so the order here is the order sent to the route calculation.
        /// </summary>
        private List<Pin> viaPins = new List<Pin>();

        private static int countGoal;

        /// <summary>
        /// Original route distance, shown again together with orgGeopoints when no via points
        /// remain.
        /// </summary>
        private string orgDistanceStr = string.Empty;
        private string newDistanceValue = string.Empty;
        /// <summary>
        /// Raw distance last passed to UpdateDistance, shown again when a route request after
        /// adding a via point returns nothing.
        /// </summary>
        private string distanceBefore = string.Empty;

        private string address = string.Empty;

        private Label distanceValueLabel;

        private Label addressLabel;

        private string distanceStr = string.Empty;
        private bool firstStartup = true;
        private bool allowUpdateAddress = true;
        /// <summary>
        /// Latest coordinate passed to SetAddress, recorded before the debounce delay, so the Done
        /// button uses it even if the address lookup has not finished.
        /// </summary>
        private string currentLocationCoordinate = string.Empty;

        private Image mapTypeImage;
        private DalrodexMapView mapView;
        private Image mapPin;
        private AbsoluteLayout mapLayout;

        private Expense expense;

        /// <summary>
        /// Replaced on every SetAddress call; cancelling the old source ends the previous call's
        /// pending delay.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Location of the pin placed by UpdateAddressPin, used to find and remove that pin on the
        /// next call.
        /// </summary>
        private Location addressPosition;

        private StackLayout dataInfoStack;
        private StackLayout infoStack;
        private StackLayout contentStack;

        private AddressDetails addressDetailsPage;

        private AddressSearchPage addressSearchPage;

        private DocumentPageTopBar pageTopBar;

        private DocumentPageTemplate docPageTemplate;

        // Shows loading symbol while waiting for data
        ActivityIndicator indicator;

        #endregion

        /// <summary>
        /// Builds the whole page. parentObj decides the mode and where a chosen address is handed
        /// back; pin is a "latitude,longitude" string for the address; showMe is passed to the map
        /// view as IsShowingUser.
        /// </summary>
        public MapPage(object parentObj, Expense exp, RouteDetail routeDetail, string pin, string currentAddress = null, bool showMe = false)
        {
            Shell.SetNavBarIsVisible(this, false);

            if (parentObj != null)
            {
                // Only the first matching type sets a mode; any other parent type, or null, leaves
                // every mode flag false and both parent references null.
                if (parentObj is AddressDetails)
                {
                    addressDetailsPage = parentObj as AddressDetails;
                }
                else if (parentObj is AddressSearchPage)
                {
                    addressSearchPage = parentObj as AddressSearchPage;
                }
                else if (parentObj is RouteDetailLayout)
                {
                    isRoutePage = true;
                }
                else if (parentObj is BrowseQuickImagePage)
                {
                    isQuickImageLocationPage = true;
                }
            }

            // Show address in case page musst display busy symbol
            ShowAddressStatus = true;
            // Create page top bar

            if (isRoutePage || isQuickImageLocationPage)
            {
                // No right Button Action for this instance
                pageTopBar = new DocumentPageTopBar(DalrodexResources.ActionMenu_Map);
                // Route and quick image pages get only a back button, so nothing is handed back
                // from them through the top bar.
                pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
                pageTopBar.LeftButtonAction = async () =>
                {
                    await this.Navigation.PopAsync(true);
                };
            }
            else
            {
                pageTopBar = new DocumentPageTopBar(DalrodexResources.ActionMenu_Map);
                pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
                pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Done_Title;

                // Add event handler
                pageTopBar.LeftButtonAction = async () =>
                {
                    // Leave page
                    await this.Navigation.PopAsync(true);
                };

                // Done hands currentLocationCoordinate to the branch for the current parent.
                // SetAddressPin with updateParentPage true may pop this page, and IsProgressing is
                // reset afterwards in every case.
                pageTopBar.RightButtonAction = async () =>
                {
                    // Store map data and update address details
                    if (isRoutePage)
                    {
                        // Reset change address
                        await SetViapoint(currentLocationCoordinate);
                    }
                    else if (addressSearchPage != null)
                    {
                        // Show busy
                        docPageTemplate.IsProgressing = true;
                        // Reset change address
                        await SetAddressPin(currentLocationCoordinate, true);
                    }
                    else if (addressDetailsPage != null)
                    {
                        // Reset change address
                        await SetAddressPin(currentLocationCoordinate, true);
                    }
                    else if (isQuickImageLocationPage)
                    {
                        // Reset change address
                        await SetAddressPin(currentLocationCoordinate, true);
                    }
                    docPageTemplate.IsProgressing = false;
                };

            }

            // AddressPin also feeds the map centre below when there is no route, so it must be set
            // before that step.
            AddressPin = pin;

            expense = exp;

            // Starts false and becomes true only when the RouteDetail has a non-empty decoded
            // polyline.
            TabIsViaPoint = false;


            address = currentAddress == null ? string.Empty : currentAddress;

            double[] mapCenterCoordinate;

            IList<string> geoCoor = null;
            double dblDistance = 0;

            // Clear geo points
            GeoStructure.CurrentViapointList.Clear();

            // Get new route information
            if (routeDetail != null)
            {
                geoCoor = GeoStructure.DecodePolylineList(routeDetail.PolyLineData);
                orgGeopoints = GeoStructure.DecodePolylineList(routeDetail.PolyLineDataOrg);
                // Invariant culture makes a decimal point parse the same on any device locale. A
                // null Distance converts to 0, which later becomes the default 2000.
                dblDistance = Convert.ToDouble(routeDetail.Distance, CultureInfo.InvariantCulture);
                distanceStr = routeDetail.Distance;
                orgDistanceStr = routeDetail.DistanceOrg;
                // Via points are copied into the shared static list, which was cleared just above
                // so points from an earlier page are not kept.
                if (routeDetail.ViaPoints != null)
                {
                    foreach (string geoStr in routeDetail.ViaPoints)
                    {
                        GeoStructure.CurrentViapointList.Add(geoStr);
                    }
                }
            }


            if (geoCoor != null && geoCoor.Any())
            {
                // Save geoPoints
                Geopoints = geoCoor;
                // Clearing geoCoor afterwards leaves Geopoints intact because the setter copied
                // the items into its own list.
                TabIsViaPoint = true;
                // Clear geoCoor
                geoCoor.Clear();
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                Title = "       ";
            }


            mapCenterCoordinate = new double[2];

            // The map is centred on the middle route point; for 10 points count is 5, so the sixth
            // point is used.
            if (this.Geopoints.Any())
            {
                // Map position in the middle of route set above
                int count = this.Geopoints.Count() / 2;
                mapCenterCoordinate = DataStructure.GetLatitudLontitudFromString(this.Geopoints.Any() ? this.Geopoints[count] : DataStructure.GeoLocationCoordinate);
            }
            else
            {
                // Without a route the centre is the address pin, else the device's stored
                // location, else a fixed coordinate with a much larger distance value.
                string addr = !string.IsNullOrEmpty(AddressPin) ? AddressPin : DataStructure.GeoLocationCoordinate;
                if (string.IsNullOrEmpty(addr))
                {
                    addr = "49.178555,9.475729";
                    // 2000 * 1000 = 2,000,000, so the map view receives 1,000,000 as its last
                    // argument.
                    dblDistance = 2000 * 1000;
                }
                mapCenterCoordinate = DataStructure.GetLatitudLontitudFromString(addr);
            }

            CreateProgressIndicator();
            SetIndicator(false);

            // Tapping the map-type image flips between Street and Hybrid; any other current type
            // switches to Street.
            var mapType = new TapGestureRecognizer()
            {
                Command = new Command(async (o) => {
                    if (mapView.MapType == MapType.Street)
                    {
                        mapView.MapType = MapType.Hybrid;
                    }
                    else
                    {
                        mapView.MapType = MapType.Street;
                    }
                }),
                NumberOfTapsRequired = 1
            };

            addressLabel = new Label() { Text = address, FontSize = 14 };
            // Leaves 50 units of the page width for margins and the indicator; longer addresses
            // are cut at the end.
            addressLabel.WidthRequest = App.PageWidth - 50;
            addressLabel.LineBreakMode = LineBreakMode.TailTruncation;
            addressLabel.VerticalTextAlignment = TextAlignment.Center;
            addressLabel.TextColor = Colors.Black;
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                addressLabel.VerticalTextAlignment = TextAlignment.Center;
            }
            else
            {
                addressLabel.HeightRequest = 38;
            }

            var label1 = new Label() { Text = DalrodexResources.MapPage_DistanceLabel + ": ", VerticalTextAlignment = TextAlignment.Center };

            distanceValueLabel = new Label() { Text = string.Empty, VerticalTextAlignment = TextAlignment.Center }; // 500 km

            // Create image with toggle option for map type
            mapTypeImage = new Image() { Source = "world_map.png", HeightRequest = 35, WidthRequest = 35};

            var typeButton = new StackLayout
            {
                Padding = new Thickness(10, 5, 5, 8),
                Children = { mapTypeImage }
            };
            typeButton.GestureRecognizers.Add(mapType);

            // A route without a usable distance, or with Distance "0", falls back to 2000; the map
            // view receives half of this value.
            dblDistance = dblDistance == 0 ? 2000 : dblDistance;

            dataInfoStack = new StackLayout() {Spacing = 0, Orientation = StackOrientation.Horizontal };

            // Route pages show the distance label and its value; all other modes show the address
            // label instead. The indicator follows either.
            if (isRoutePage)
            {
                dataInfoStack.Children.Add(label1);
                dataInfoStack.Children.Add(distanceValueLabel);
                dataInfoStack.Children.Add(indicator);
            }
            else
            {
                addressLabel.Padding = DeviceInfo.Platform == DevicePlatform.Android ? new Thickness(0, 10, 0, 0) : new Thickness(5, 10, 0, 0);
                dataInfoStack.Children.Add(addressLabel);
                dataInfoStack.Children.Add(indicator);
            }

            var underLineStack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children = { new DalrodexUnderline(1, App.PageWidth) }
            };

            var labelStack = new StackLayout()
            {
                Margin = new Thickness(20, 1, 0, 0),
                WidthRequest = App.PageWidth - 60,
                Children = { dataInfoStack }
            };

            // The second column is fixed at 70 for the map-type button. As the only star column,
            // the first takes all remaining width whatever its star value.
            var gap = 70.0;
            var width = App.PageWidth - gap;

            var grd = new Grid
            {
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition() { Width = new GridLength(width, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(gap, GridUnitType.Absolute) },
                }
            };

            grd.Add(labelStack, 0, 0);
            grd.Add(typeButton, 1, 0);

            infoStack = new StackLayout()
            {
                Margin = new Thickness(5, 2, 0, 0),
                VerticalOptions = LayoutOptions.End,
                Children = { grd }
            };

            // Set page height
            double topBarGap = 0;
            // Notch phones lose another 60 units so the map fits under the top bar; mapHeight =
            // page height - top bar height - 60 - topBarGap.
            if (App.IsNotchPhone)
            {
                topBarGap = 60;
            }
            double mapHeight = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 60 - topBarGap;

            // Create map view
            this.mapView = new DalrodexMapView(this, mapCenterCoordinate[0], mapCenterCoordinate[1], dblDistance / 2)
            {

                IsShowingUser = showMe,

                HeightRequest = mapHeight,

                WidthRequest = App.PageWidth,
            };

            // Create map pin
            mapPin = new Image() {
                Source = ImageSource.FromFile("map_pin.png"),
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 60,
                WidthRequest = 38,
                IsVisible = !isRoutePage   // Only show in case of not route page 
            };
            // Create map layout
            this.mapLayout = new AbsoluteLayout()
            {
                WidthRequest = App.PageWidth,
                HeightRequest = mapHeight
            };

            this.mapLayout.Children.Add(mapView);

            // Position map item in the center of map layout
            var pinX = App.PageWidth / 2 - 19;
            // The pin image is 38 wide and 60 high, so these offsets put the bottom of the pin at
            // the map centre. With PageWidth 400, pinX is 181 and the image spans 181 to 219,
            // centred on 200.
            var pinY = mapHeight / 2 - 60;

            // Quick image pages get no fixed centre pin; their location is shown by the pin placed
            // below instead.
            if(!isQuickImageLocationPage)
            {
                AbsoluteLayout.SetLayoutBounds(mapPin, new Microsoft.Maui.Graphics.Rect(pinX, pinY, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                if (!this.mapLayout.Children.Contains(mapPin))
                {
                    this.mapLayout.Children.Add(mapPin);
                }
            }
            

            //In case of a route expisting plot pins 
            if (isRoutePage)
            {
                // Each stored via point gets a tappable pin, and the pins go into viaPins in the
                // same order as the shared list.
                foreach (string viaPoiint in GeoStructure.CurrentViapointList)
                {
                    SetViaPin(viaPoiint);
                }
            }
            //In case of a address pin expisting plot pins  
            if (isQuickImageLocationPage)
            {
                // With one argument C# picks the single-parameter overload over the one whose
                // optional parameter would be filled by default, so this adds a pin and sets the
                // label without handing anything back or leaving the page.
                SetAddressPin(AddressPin);
            }

            contentStack = new StackLayout()
            {
                Spacing = 0,
                Children = { mapLayout, underLineStack, infoStack }
            };

            // Create document page template from contents
            docPageTemplate = new DocumentPageTemplate(pageTopBar, contentStack, false, true);


            Content = docPageTemplate;
        }

        /// <summary>
        /// Replaces the single address pin. It first removes the map pin at the previously stored
        /// addressPosition, then places a new one with a short name taken from addressDetails.
        /// </summary>
        private async Task UpdateAddressPin(string addrPin, string addressDetails)
        {
            if (mapView != null && mapView.Pins != null && mapView.Pins.Any())
            {
                int pinCount = mapView.Pins.Count();
                for (int i = 0; i < pinCount; i++)
                {
                    if (mapView.Pins[i].Location == addressPosition)
                    {
                        mapView.Pins.RemoveAt(i);
                        break;
                    }
                }
            }

            // reset address pin if given
            if (!string.IsNullOrEmpty(addrPin))
            {
                AddressPin = addrPin;

                // Show pin
                double[] coordinateData = DataStructure.GetLatitudLontitudFromString(addrPin);
                // A coordinate with a latitude or longitude of exactly 0 is treated as missing,
                // and then no new pin is placed.
                if (coordinateData[0] != 0 && coordinateData[1] != 0)
                {
                    addressPosition = new Location(coordinateData[0], coordinateData[1]);
                    Pin from = new Pin()
                    {
                        Type = PinType.Place,
                        Location = addressPosition,
                        Label = ""
                    };

                    string name = GetAddressName(addressDetails);

                    from.Label = name;

                    mapView.Pins.Add(from);

                }
            }
        }

        /// <summary>
        /// Shortens an address to its first line. It cuts at the first "\r", else at the first
        /// comma, else at the first "\n"; "Main St 5, Town" becomes "Main St 5". A separator at
        /// index 0 or no separator leaves the text unchanged, and null input throws.
        /// </summary>
        private string GetAddressName(string addressDetail)
        {

            var res = addressDetail;

            var ind = res.IndexOf("\r");
            if (ind < 0)
            {
                ind = res.IndexOf(",");
            }

            if (ind < 0)
            {
                ind = res.IndexOf("\n");
            }

            if (ind > 0)
            {
                res = res.Substring(0, ind);
            }

            return res;
        }

        private void SetIndicator(bool busy)
        {
            indicator.IsVisible = busy;
            indicator.IsRunning = busy;
        }

        /// <summary>
        /// The indicator's visibility and running state are also bound to an "IsBusy" property of
        /// its binding context.
        /// </summary>
        private void CreateProgressIndicator()
        {
            // Create progress indicator
            indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,

            };

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                indicator.WidthRequest = 20;
                indicator.HeightRequest = 20;
            }

            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", mode: BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", mode: BindingMode.OneWay);
        }

        /// <summary>
        /// Does nothing without an expense or with an empty value. Otherwise it stores the raw
        /// value in distanceBefore, converts it to the expense's unit and shows it with the unit
        /// caption.
        /// </summary>
        private async void UpdateDistance(string newDistance)
        {
            if (expense != null && !string.IsNullOrEmpty(newDistance))
            {
                distanceBefore = newDistance;
                string distValue = expense.GetDistanceInLocalUnit(newDistance);
                newDistanceValue = distValue + " " + DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit);
                distanceValueLabel.Text = newDistanceValue;
            }
        }

        /// <summary>
        /// Reverse-geocodes the coordinate into the address label. With updateParentPage true it
        /// also hands the address and coordinate to the parent page and leaves this page. An empty
        /// coordinate or a response that is not LocationAddress_Ok clears the label and shows an
        /// error alert.
        /// </summary>
        private async Task SetAddressPin(string geoCoordinate, bool updateParentPage = false)
        {
            // Check that a coordinate is given
            if (string.IsNullOrEmpty(geoCoordinate))
            {
                // Delete old address
                addressLabel.Text = string.Empty;
                // No loaction found, response failure
                await DisplayAlert(DalrodexResources.ActionMenu_Map, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
            }
            else
            {
                string[] locationData = await GeoStructure.GetLocationAddressAndGeoCoordinates(geoCoordinate, true);

                // Check response if ok
                if (GeoStructure.LocationAddressResponse(locationData[0]) == GeoStructure.LocationAddress_Ok)
                {
                    // Swap address line (remove coordinates to show address if other address line 2 exists)
                    addressLabel.Text = locationData[0];

                    if (updateParentPage)
                    {
                        // pinIsSet is raised here and lowered by a background task one second
                        // later, whether or not it was already set.
                        if (!pinIsSet)
                        {
                            pinIsSet = true;
                        }

                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            pinIsSet = false;
                        });

                        // Set back data
                        if (addressDetailsPage != null)
                        {
                            // Handover
                            addressDetailsPage.SetChangedAddressDetails(locationData[0], geoCoordinate);
                            // Leave page
                            await this.Navigation.PopAsync(true);
                        }
                        else if (addressSearchPage != null)
                        {

                            // SetViapointInRouteDetails chooses whether the search page receives
                            // the result as a via point of the detail route or as its search field
                            // text.
                            if (SetViapointInRouteDetails)
                            {
                                // Handover
                                await addressSearchPage.SetViapointInDetailRoute(locationData[0], geoCoordinate);
                            }
                            else
                            {
                                // Handover
                                addressSearchPage.SetSearchField(locationData[0], geoCoordinate);
                            }
                            // Leave page
                            await this.Navigation.PopAsync(true);
                        }
                    }
                }
                else
                {
                    // Delete old address
                    addressLabel.Text = string.Empty;
                    // No loaction found, response failure
                    await DisplayAlert(DalrodexResources.ActionMenu_Map, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
                }
            }
        }

        async public void ShowAddress(string address)
        {
            addressLabel.Text = address;
        }

        /// <summary>
        /// Commits a moved address at once: the call does not wait for the lookup, and on success
        /// hands the result to the parent and leaves the page.
        /// </summary>
        async public void MoveAddress(string geoCoordinate)
        {
            SetAddressPin(geoCoordinate, true);
        }

        /// <summary>
        /// Asks for confirmation, then removes the marker through the map view and deletes the
        /// first via pin at the same location, which starts a route recalculation. Cancelling
        /// changes nothing except PinIsTabbed.
        /// </summary>
        public async void DeleteViaPoint(string geoCoordinate)
        {
            double[] coordinateData = DataStructure.GetLatitudLontitudFromString(geoCoordinate);
            PinIsTabbed = true;
            // A fresh pin carries only the location, used to match the via pin and passed to the
            // map view as the marker to remove.
            Pin viaToDelete = new Pin() { Location = new Location(coordinateData[0], coordinateData[1]) };
            bool deleteViaConformation = await DisplayAlert(DalrodexResources.MapPage_ViaConfirmTitel, DalrodexResources.MapPage_DeleteVia_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            if (deleteViaConformation)
            {
                MapMarkerEventArgs eventArgs = new MapMarkerEventArgs();
                eventArgs.MapPin = viaToDelete;
                eventArgs.RouteViaPoint = true;
                mapView.RemoveMarker(mapView, eventArgs);
                int pinCount = viaPins.Count();
                for (int i = 0; i < pinCount; i++)
                {
                    if (viaPins[i].Location == viaToDelete.Location)
                    {
                        DeletePin(i);
                        break;
                    }
                }
            }
        }

        private bool AllowUpdateAddress
        {
            get
            {
                int counter = 0;
                for (counter = 0; counter < 10; counter++)
                {
                    counter++;
                }
                return allowUpdateAddress;
            }
            set
            {
                allowUpdateAddress = value;
            }
        }

        private async Task<bool> AllowUpdateAddressAsync()
        {
            int counter = 0;
            for (counter = 0; counter < 10; counter++)
            {
                counter++;
            }
            return allowUpdateAddress;
        }


        /// <summary>
        /// Debounces lookups: each call cancels the previous call's one-second delay, so for calls
        /// at 0, 0.4 and 0.9 seconds only the last one reaches the lookup, at about 1.9 seconds.
        /// </summary>
        public async void SetAddress(string geoCoordinate)
        {
            currentLocationCoordinate = geoCoordinate;

            _cts.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;

            try
            {
                await Task.Delay(1000, token);
            }
            catch (TaskCanceledException)
            {
                // A cancelled call ends here without touching the label or the flag.
                return;
            }


            // slow GET SET
            allowUpdateAddress = true;

            // Quick image pages never have their label replaced here; their label comes from the
            // pin placed in the constructor.
            if (!string.IsNullOrEmpty(geoCoordinate) && !isQuickImageLocationPage)
            {
                // Check your current Address
                string[] locationData = await GeoStructure.GetLocationAddressAndGeoCoordinates(geoCoordinate, true);
                // The flag is read again after the lookup; if another call finished in between it
                // has reset the flag to false, and this result is not shown.
                if (allowUpdateAddress)
                {
                    addressLabel.Text = locationData[0];
                    // After a new address is shown, the content background fades from gray to
                    // transparent over 1000, via the lambda that sets BackgroundColor.
                    await contentStack.ColorTo(Colors.Gray, Colors.Transparent, (c) => contentStack.BackgroundColor = c, 1000);

                }
            }
            allowUpdateAddress = false;

        }

        /// <summary>
        /// Adds a via point at the geocoded position, then recalculates the route through the
        /// expense's from and to addresses and all via points in viaPins order.
        /// </summary>
        public async Task SetViapoint(string geoCoordinate)
        {
            // Check that a coordinate is given
            if (string.IsNullOrEmpty(geoCoordinate))
            {
                // Delete old address
                addressLabel.Text = string.Empty;
                // No loaction found, response failure
                await DisplayAlert(DalrodexResources.ActionMenu_Map, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
            }
            else
            {
                string[] locationData = await GeoStructure.GetLocationAddressAndGeoCoordinates(geoCoordinate, true);

                string addressMessage = locationData[0];
                string viaMessage = string.Format(DalrodexResources.MapPage_InsertViaPoint_Confirm, addressMessage);
                // Optimize via request so for the moment a direct insert

                // Set geo coordinate as route pin
                SetViaPin(locationData[1]);

                // Update expense
                if (expense != null)
                {
                    expense.mileageAddressIsChanged = true;
                    // Show busy
                    SetIndicator(true);

                    // Update via points
                    SetRouteViaList();
                    // Show new distance (empty system is busy)
                    distanceValueLabel.Text = string.Empty;

                    // Get new dstance from reference page
                    IList<string[]> distanceAndPolyLines = await GeoStructure.GetDistanceAndPolylines(expense.AddressFrom.AddressDetails, expense.AddressTo.AddressDetails, GeoStructure.CurrentViapointList);

                    // Element [0][0] is the distance and [0][1] the encoded polyline; when either
                    // is missing the previous distance is shown again and the drawn route is left
                    // as it was.
                    if (distanceAndPolyLines != null && distanceAndPolyLines.Any() && distanceAndPolyLines[0] != null && distanceAndPolyLines[0].Any())
                    {
                        IList<string> geoCoor = GeoStructure.DecodePolylineList(distanceAndPolyLines[0][1]);

                        // Set distance
                        UpdateDistance(distanceAndPolyLines[0][0]);

                        // Update route details
                        RouteCalculationEventArgs eventData = new RouteCalculationEventArgs();
                        eventData.GeoPoints = geoCoor;
                        mapView.HandleRouteCalculate(mapView, eventData);
                    }
                    else
                    {
                        UpdateDistance(distanceBefore);
                    }

                    // Show busy
                    SetIndicator(false);

                }
            }
        }

        /// <summary>
        /// Places a labelled pin at the coordinate and shows its looked-up address. The pin goes
        /// into viaPins with the same tap handler as via pins, so tapping it removes it.
        /// </summary>
        private async void SetAddressPin(string geoCoordinate)
        {
            double[] coordinateData = DataStructure.GetLatitudLontitudFromString(geoCoordinate);
            Location location = new Location(coordinateData[0], coordinateData[1]);

            int countRoute = viaPins.Count() + 1;
            string viaLabel = ViaLabel(countRoute);
            viaPins.Add(new Pin()
            {
                Type = PinType.Place,
                Location = location,
                Label = viaLabel
            });

            viaPins[countRoute - 1].MarkerClicked += MapPage_MarkerClicked;
            mapView.Pins.Add(viaPins[countRoute - 1]);

            // Swap address line (remove coordinates to show address if other address line 2 exists)
            string[] locationData = await GeoStructure.GetLocationAddressAndGeoCoordinates(geoCoordinate, true);
            addressLabel.Text = locationData[0];
        }

        /// <summary>
        /// Appends a tappable pin; the new pin always sits at index countRoute - 1. With 2 pins
        /// already stored, countRoute is 3 and the new pin is at index 2.
        /// </summary>
        private void SetViaPin(string geoCoordinate)
        {
            double[] coordinateData = DataStructure.GetLatitudLontitudFromString(geoCoordinate);
            Location location = new Location(coordinateData[0], coordinateData[1]);

            int countRoute = viaPins.Count() + 1;
            string viaLabel = ViaLabel(countRoute);
            viaPins.Add(new Pin()
            {
                Type = PinType.Place,
                Location = location,
                Label = viaLabel
            });

            viaPins[countRoute - 1].MarkerClicked += MapPage_MarkerClicked;
            mapView.Pins.Add(viaPins[countRoute - 1]);
        }

        /// <summary>
        /// Rebuilds the shared static via-point list from viaPins, keeping their order.
        /// </summary>
        private void SetRouteViaList()
        {
            // Clear route points
            GeoStructure.CurrentViapointList.Clear();
            // Get new routes
            foreach (Pin viaPin in viaPins)
            {
                // Invariant culture keeps a decimal point, so "48.1,11.5" stays splittable on the
                // comma; a comma-decimal locale would give "48,1,11,5".
                GeoStructure.CurrentViapointList.Add(viaPin.Location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + viaPin.Location.Longitude.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the via pin at index after a 200 ms wait, starts a recalculation without waiting
        /// for it, and marks the expense's mileage address as changed.
        /// </summary>
        private async Task DeletePin(int index)
        {
            await Task.Delay(200);
            viaPins.RemoveAt(index);
            // Update route
            UpdatePins();
            // embed in route (changed)

            if (expense != null)
            {

                expense.mileageAddressIsChanged = true;

            }

        }

        /// <summary>
        /// Recalculates the route after a via pin is removed. While via points remain it requests a
        /// new route; otherwise, or without an expense, it restores the original polyline and
        /// distance.
        /// </summary>
        private async Task UpdatePins()
        {
            // Update via points
            SetRouteViaList();
            IList<string> geoCoor = null;
            string dist = string.Empty;

            // Show new distance (empty system is busy)
            distanceValueLabel.Text = string.Empty;

            // Show busy
            SetIndicator(true);

            if (expense != null && GeoStructure.CurrentViapointList.Any())
            {

                // Get new distance from reference page
                IList<string[]> distanceAndPolyLines = await GeoStructure.GetDistanceAndPolylines(expense.AddressFrom.AddressDetails, expense.AddressTo.AddressDetails, GeoStructure.CurrentViapointList);

                if (distanceAndPolyLines != null && distanceAndPolyLines.Any() && distanceAndPolyLines[0] != null && distanceAndPolyLines[0].Any())
                {
                    geoCoor = GeoStructure.DecodePolylineList(distanceAndPolyLines[0][1]);

                    dist = distanceAndPolyLines[0][0];
                }
            }
            else
            {
                geoCoor = orgGeopoints;
                dist = orgDistanceStr;
            }

            // Get new geo coordinates
            geoCoor = (geoCoor == null) ? this.Geopoints : geoCoor;

            // Show busy
            SetIndicator(false);

            // Update distances
            UpdateDistance(dist);

            // Update route details
            RouteCalculationEventArgs eventData = new RouteCalculationEventArgs();
            eventData.GeoPoints = geoCoor;
            mapView.HandleRouteCalculate(mapView, eventData);


        }

        private string ViaLabel(int viaIndex)
        {
            return Device.RuntimePlatform == Device.iOS ? DalrodexResources.MapPage_DeleteViaLabel : DalrodexResources.MapPage_DeleteViaLabel;
        }


        /// <summary>
        /// Tapping a via pin deletes it without confirmation: the first map pin at the same
        /// location is removed, then the matching entry in viaPins, which triggers the
        /// recalculation.
        /// </summary>
        private void MapPage_MarkerClicked(object sender, PinClickedEventArgs e)
        {
            PinIsTabbed = true;
            // Handle setting via point
            Pin pin = (Pin)sender;

            int mapPinCount = mapView.Pins.Count();
            for (int j = 0; j < mapPinCount; j++)
            {
                if (mapView.Pins[j].Location == pin.Location)
                {
                    mapView.Pins.RemoveAt(j);
                    break;
                }
            }

            mapPinCount = viaPins.Count();

            for (int i = 0; i < mapPinCount; i++)
            {
                if (viaPins[i].Location == pin.Location)
                {
                    DeletePin(i);
                    break;
                }
            }
        }

        private async void MapPage_Clicked(object sender, EventArgs e)
        {
        }



        protected override void OnAppearing()
        {
            // The initial route distance is shown only on the first appearance, so returning to
            // this page does not overwrite a distance that was recalculated since.
            if (firstStartup)
            {
                UpdateDistance(distanceStr);
            }
            firstStartup = false;
            base.OnAppearing();
        }
        #region public properties

        /// <summary>
        /// True when the RouteDetail supplied a non-empty polyline.
        /// </summary>
        public bool TabIsViaPoint { get; set; } = false;

        public bool SetViapointInRouteDetails { get; set; } = false;


        /// <summary>
        /// Show current address on page
        /// </summary>
        public bool ShowAddressStatus { get; set; }

        /// <summary>
        /// Set true whenever a via pin is tapped or a via point deletion is started.
        /// </summary>
        public bool PinIsTabbed { get; set; }

        /// <summary>
        /// Setting replaces the contents of the existing list with copies of the given items; a
        /// null value throws when it is enumerated.
        /// </summary>
        public IList<string> Geopoints
        {
            get { return geopnts; }
            set
            {
                geopnts.Clear();
                foreach (string geo in value)
                {
                    geopnts.Add(geo);
                }
            }
        }



        /// <summary>
        /// Address as a "latitude,longitude" string; used for the map centre and the quick image
        /// pin, and replaced by UpdateAddressPin.
        /// </summary>
        public string AddressPin { get; set; }

        #endregion

    }

}
