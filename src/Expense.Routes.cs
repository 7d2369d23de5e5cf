/*
 * Builds and edits the alternative routes of a mileage expense by querying the Google Directions
 * XML API and turning each returned route into a RouteDetail in routeDetailList. CreateRoutes
 * deletes old routes and route images, fetches routes for the chosen mode, and when certain named
 * ferry crossings appear in the response, calls CalculateDirections with fixed via points to
 * append more alternatives. ModifyRoute later rewrites one entry from user via points, or restores
 * its stored original values, and sets AlternativeRoutesNeedValidate to 3, which CreateRoutes
 * keeps. The other methods clear route data and images and keep allocationList ordered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// Appends extra alternatives to routeDetailList without clearing it; CreateRoutes calls it
        /// after its own routes are stored, so these entries always come after the primary ones.
        /// </summary>
        async System.Threading.Tasks.Task CalculateDirections(string fromAddress, string toAddress, string[] viaGeoCoordinates)
        {
            string viaString = string.Empty;
            if ((viaGeoCoordinates != null) && (viaGeoCoordinates.Count() > 0))//calculate new route not using viapoints to avoid ferry routes
            {
                string viaGeoCoordinatesString = "";
                foreach (string st in viaGeoCoordinates)
                {
                    // Each point gets the "via:" prefix, so the route passes through it without
                    // stopping there; every caller here passes one point, e.g.
                    // {"56.1604784,10.2238543"} gives "&waypoints=via:56.1604784,10.2238543".
                    viaGeoCoordinatesString += "via:" + st;
                }
                viaString = "&waypoints=" + viaGeoCoordinatesString;
            }

            try
            {
                string companyLangName = DataStructure.GetcompanyLanguageNameShort();

                // Addresses go into the query exactly as the caller passes them, and
                // alternatives=true asks for several routes in one response.
                string url = "https://maps.googleapis.com/maps/api/directions/xml?origin=" + fromAddress + "&destination=" + toAddress + viaString
                + "&alternatives=true&language=" + companyLangName + "&key=" + DataStructure.GoogleApiKey;

                var response = await Interface.WebServiceHelper.GoogleServiceRequestAsync(null, url, System.Threading.CancellationToken.None);
                if (!string.IsNullOrEmpty(response))
                {
                    var doc = System.Xml.Linq.XElement.Parse(response);
                    // A response is used only when its root is DirectionsResponse and its status
                    // is OK; anything else adds nothing and ends quietly.
                    if (doc.Name.LocalName == "DirectionsResponse")
                    {
                        var stat = doc.Element("status");
                        if ((stat != null) && (stat.Value == "OK"))
                        {
                            foreach (var route in doc.Elements("route"))
                            {
                                var overview_polyline = route.Element("overview_polyline");
                                var PolyLineData = overview_polyline != null ? overview_polyline.Element("points").Value : string.Empty;
                                // Only the first leg is read, unlike the two parsers below that
                                // sum every leg; a via point adds no stopover, so these routes
                                // carry a single leg.
                                var leg = route.Element("leg");
                                double ferryDistance = 0.0;
                                double length = GeoStructure.GetLengthFromSteps(leg, out ferryDistance);
                                // Distance and ferry distance are stored as invariant-culture
                                // strings, so AlternativeRoutesNeedValidation can parse them back
                                // the same way on any locale.
                                routeDetailList.Add(new RouteDetail(PolyLineData, length.ToString(CultureInfo.InvariantCulture), String.Empty, null) { FerryDistance = ferryDistance.ToString(CultureInfo.InvariantCulture), FerryDistanceOrg = ferryDistance.ToString(CultureInfo.InvariantCulture) });
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the entry at index from the user's via points, or restores that entry's
        /// stored original values when no via points are given. Any exception, including a failed
        /// request or unparsable XML, is swallowed and the entry stays as it was.
        /// </summary>
        public async System.Threading.Tasks.Task ModifyRoute(int index, IList<String> routeViapoints)
        {
            try
            {
                // Both address texts must be present and index must be inside the list; otherwise
                // nothing changes, not even AttachmentsIsChanged.
                if (!string.IsNullOrEmpty(AddressFrom.AddressDetails) && !string.IsNullOrEmpty(AddressTo.AddressDetails) && index < routeDetailList.Count())
                {
                    AttachmentsIsChanged = true;
                    bool expenseHasViaPoints = routeViapoints != null && routeViapoints.Any();
                    string viaString = string.Empty;
                    if (expenseHasViaPoints)
                    {
                        string viaGeoCoordinatesString = "";
                        string pipesDelimiter = "";
                        foreach (string st in routeViapoints)
                        {
                            // Points are joined with pipes and no leading pipe, e.g. ["a","b"]
                            // gives "a|b".
                            viaGeoCoordinatesString += pipesDelimiter + st;
                            pipesDelimiter = "|";
                        }

                        // A stored location is used as is; without one, the address text is
                        // escaped so its spaces and commas survive in the query.
                        var AddressFromLocation = string.IsNullOrEmpty(AddressFrom.AddressLocation) ? Uri.EscapeDataString(AddressFrom.AddressDetails) : AddressFrom.AddressLocation;
                        var AddressToLocation = string.IsNullOrEmpty(AddressTo.AddressLocation) ? Uri.EscapeDataString(AddressTo.AddressDetails) : AddressTo.AddressLocation;
                        // optimize:true lets the service reorder these stopover points, and each
                        // stopover splits the route into separate legs.
                        viaString = "&waypoints=optimize:true|" + viaGeoCoordinatesString;
                        string companyLangName = DataStructure.GetcompanyLanguageNameShort();

                        string url = "https://maps.googleapis.com/maps/api/directions/xml?origin=" + AddressFromLocation + "&destination=" + AddressToLocation + viaString
                        + "&alternatives=true&language=" + companyLangName + "&key=" + DataStructure.GoogleApiKey;

                        var response = await Interface.WebServiceHelper.GoogleServiceRequestAsync(null, url, System.Threading.CancellationToken.None);
                        if (!string.IsNullOrEmpty(response))
                        {
                            var doc = System.Xml.Linq.XElement.Parse(response);
                            if (doc.Name.LocalName == "DirectionsResponse")
                            {
                                var stat = doc.Element("status");
                                if ((stat != null) && (stat.Value == "OK"))
                                {
                                    foreach (var route in doc.Elements("route"))
                                    {
                                        var overview_polyline = route.Element("overview_polyline");
                                        var PolyLineData = overview_polyline != null ? overview_polyline.Element("points").Value : string.Empty;

                                        double totalLength = 0.0;
                                        double totalFerryLength = 0.0;
                                        // Stopover waypoints produce one leg per segment, so the
                                        // leg distances are summed; e.g. legs of 12.4 and 7.1 give
                                        // a distance of 19.5.
                                        foreach (var leg in route.Elements("leg"))
                                        {
                                            double ferryDistance = 0.0;
                                            double length = GeoStructure.GetLengthFromSteps(leg, out ferryDistance);
                                            totalLength += length; //km
                                            totalFerryLength += ferryDistance; //km
                                        }

                                        routeDetailList[index].PolyLineData = PolyLineData;
                                        routeDetailList[index].Distance = totalLength.ToString(CultureInfo.InvariantCulture);
                                        routeDetailList[index].ViaPoints = routeViapoints.ToList();
                                        // A ferry total of zero is stored as an empty string here,
                                        // whereas CreateRoutes and CalculateDirections store "0".
                                        routeDetailList[index].FerryDistance = totalFerryLength > 0 ? totalFerryLength.ToString(CultureInfo.InvariantCulture) : string.Empty;
                                    }
                                    // The first entry supplies the mileage polyline, and the value
                                    // 3 marks the routes as edited; CreateRoutes keeps a 3 instead
                                    // of recalculating it.
                                    if (routeDetailList.Any())
                                    {
                                        mileagePolylineData = routeDetailList[0].PolyLineData;
                                        AlternativeRoutesNeedValidate = 3;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Restores the values kept in the Org fields, which undoes earlier
                        // via-point edits on this entry.
                        routeDetailList[index].PolyLineData = routeDetailList[index].PolyLineDataOrg;
                        routeDetailList[index].Distance = routeDetailList[index].DistanceOrg;
                        routeDetailList[index].FerryDistance = routeDetailList[index].FerryDistanceOrg;
                        routeDetailList[index].ClearViaPoints();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empties routeDetailList and deletes only the images IsMileageRouteImage accepts, leaving
        /// every other attachment in place.
        /// </summary>
        public async System.Threading.Tasks.Task ClearExistingRouteDetails()
        {
            routeDetailList.Clear();
            int count = imageList.Count;
            // Walking backwards keeps RemoveAt from shifting entries that have not been checked
            // yet; each file is deleted before its entry is removed.
            for (int i = count - 1; i >= 0; i--)
            {
                if (IsMileageRouteImage(imageList[i]))
                {
                    await DataStructure.DeleteAttachmentFileAsync(imageList[i]);
                    imageList.RemoveAt(i);
                }
            }
        }

        // addressType=0 "Car" or addressType=1 "pedestrian" or addressType=2 "Bike" or addressType=3 "Train"
        public async System.Threading.Tasks.Task<string> CreateRoutes(bool testAddressExists, int addressType = 0)
        {
            try
            {
                // With testAddressExists the address texts are checked, otherwise the stored
                // locations are; a failed check returns "-1" or "-2" below.
                if (testAddressExists ? (!string.IsNullOrEmpty(AddressFrom.AddressDetails) && !string.IsNullOrEmpty(AddressTo.AddressDetails)) : (!string.IsNullOrEmpty(AddressFrom.AddressLocation) && !string.IsNullOrEmpty(AddressTo.AddressLocation)))
                {
                    AttachmentsIsChanged = true;
                    string viaString = String.Empty;
                    string companyLangName = DataStructure.GetcompanyLanguageNameShort();

                    string AddressFromLocation = string.IsNullOrEmpty(AddressFrom.AddressLocation) ? Uri.EscapeDataString(AddressFrom.AddressDetails) : AddressFrom.AddressLocation;
                    string AddressToLocation = string.IsNullOrEmpty(AddressTo.AddressLocation) ? Uri.EscapeDataString(AddressTo.AddressDetails) : AddressTo.AddressLocation;

                    string mode = addressType == 0 ? "&mode=driving" : "&mode=walking";
                    // This switch replaces the value set on the line above: 0 and every other
                    // value except 3 request driving, and 3 requests train or subway transit.
                    mode = addressType switch
                    {
                        0 => "&mode=driving",
                        3 => "&mode=transit&transit_mode=train|subway",
                        _ => "&mode=driving",
                    };
                    string url = "https://maps.googleapis.com/maps/api/directions/xml?origin=" + AddressFromLocation + "&destination=" + AddressToLocation + viaString + mode
                        + "&alternatives=true&language=" + companyLangName + "&key=" + DataStructure.GoogleApiKey;

                    var response = await Interface.WebServiceHelper.GoogleServiceRequestAsync(null, url, System.Threading.CancellationToken.None);
                    bool oddenEbletoft = false;
                    bool oddenAarhus = false;
                    bool roedbyPuttgarden = false;
                    bool gedserRostock = false;
                    // Old routes and route images are cleared only once the request has returned,
                    // so an exception from the request leaves them in place; an empty response
                    // still clears them.
                    await ClearExistingRouteDetails();//prepare for adding new routes
                    if (!string.IsNullOrEmpty(response))
                    {
                        var doc = System.Xml.Linq.XElement.Parse(response);
                        if (doc.Name.LocalName == "DirectionsResponse")
                        {
                            var stat = doc.Element("status");
                            if ((stat != null) && (stat.Value == "OK"))
                            {
                                foreach (var route in doc.Elements("route"))//iterate through all routes
                                {
                                    // Each flag is set once when its crossing name appears
                                    // anywhere in a route's XML; the flags decide which extra
                                    // alternatives are fetched after the loop.
                                    if (!oddenEbletoft & route.ToString().Contains("Ebletoft - Sjællands Odde"))//rute 2 - ferry 16 - 20 min - EBELTOFT-SJÆLLAND
                                    {
                                        oddenEbletoft = true;
                                    }

                                    if (!oddenAarhus & route.ToString().Contains("Aarhus - Sjællands Odde"))//rute 3 - ferry 18 - 20 min - Århus-Sjælland
                                    {
                                        oddenAarhus = true;
                                    }

                                    if (!roedbyPuttgarden & route.ToString().Contains("Rødby, DK - Puttgarden, DE"))
                                    {
                                        roedbyPuttgarden = true;
                                    }

                                    if (!gedserRostock & route.ToString().Contains("Gedser, DK - Rostock, DE"))
                                    {
                                        gedserRostock = true;
                                    }

                                    var overview_polyline = route.Element("overview_polyline");
                                    var PolyLineData = overview_polyline != null ? overview_polyline.Element("points").Value : string.Empty;

                                    double totalLength = 0.0;
                                    double totalFerryLength = 0.0;
                                    foreach (var leg in route.Elements("leg"))
                                    {
                                        double ferryDistance = 0.0;
                                        double length = GeoStructure.GetLengthFromSteps(leg, out ferryDistance);
                                        totalLength += length; //km
                                        totalFerryLength += ferryDistance; //km
                                    }

                                    // The summed distance and ferry distance go in as invariant
                                    // strings, and FerryDistanceOrg receives the same value as
                                    // FerryDistance.
                                    routeDetailList.Add(new RouteDetail(PolyLineData, totalLength.ToString(CultureInfo.InvariantCulture), String.Empty, null) { FerryDistance = totalFerryLength.ToString(CultureInfo.InvariantCulture), FerryDistanceOrg = totalFerryLength.ToString(CultureInfo.InvariantCulture) });
                                }
                                // Only one of the two Sjællands Odde crossings seen triggers one
                                // extra route; seeing both falls through to the next check
                                // instead.
                                if (oddenEbletoft && !oddenAarhus)
                                {
                                    string[] viaGeoCoordinates = { "56.1604784,10.2238543" };//manipulate route and add alternative routes
                                    await CalculateDirections(AddressFrom.AddressDetails, AddressTo.AddressDetails, viaGeoCoordinates);
                                }
                                else if (!oddenEbletoft & oddenAarhus)
                                {
                                    string[] viaGeoCoordinates = { "56.1553246,10.6671207" };//from Aarhus
                                    await CalculateDirections(AddressFrom.AddressDetails, AddressTo.AddressDetails, viaGeoCoordinates);
                                }
                                else if (roedbyPuttgarden || gedserRostock)//do not use for example route from Copenhagen to Hamburg different routes if via car will not work for ferries
                                {
                                    string[] viaGeoCoordinates = { "55.5401170,9.6668410" };//Example Billund as viapoint -> this specific point does not affect the route
                                    await CalculateDirections(AddressFrom.AddressDetails, AddressTo.AddressDetails, viaGeoCoordinates);
                                    // Each crossing that was not in the first response gets its
                                    // own extra request, e.g. only Rødby seen gives the fixed via
                                    // point request plus one more for the Gedser point, two
                                    // appended route sets in total.
                                    if (!roedbyPuttgarden)
                                    {
                                        string[] viaGeoCoordinatesA = { "54.5026312,11.2280723" };//route 3 to avoid ferry and force new ferry routes to be added
                                        await CalculateDirections(AddressFrom.AddressDetails, AddressTo.AddressDetails, viaGeoCoordinatesA);
                                    }
                                    if (!gedserRostock)
                                    {
                                        string[] viaGeoCoordinatesA = { "54.15066,12.09914" };//route 4 to avoid ferry and force new ferry routes to be added
                                        await CalculateDirections(AddressFrom.AddressDetails, AddressTo.AddressDetails, viaGeoCoordinatesA);
                                    }
                                }
                                if (routeDetailList.Any())
                                {
                                    if (addressType == 0)
                                    {
                                        mileagePolylineData = routeDetailList[0].PolyLineData;
                                        var mileageDistance = routeDetailList[0].Distance;
                                        // A 3 left by ModifyRoute is kept; otherwise the flag
                                        // becomes 1 or 0 from the spread of route distances.
                                        AlternativeRoutesNeedValidate = AlternativeRoutesNeedValidate == 3 ? AlternativeRoutesNeedValidate : AlternativeRoutesNeedValidation();
                                        // For driving, the first route's distance is returned
                                        // after conversion by GetDistanceInLocalUnit.
                                        return GetDistanceInLocalUnit(mileageDistance);
                                    }
                                    else if (addressType == 2)
                                    {
                                        // For type 2, the first route with a non-empty
                                        // FerryDistanceOrg supplies the returned value.
                                        foreach (RouteDetail routeDetail in routeDetailList)
                                        {
                                            if (!string.IsNullOrEmpty(routeDetail.FerryDistanceOrg))
                                            {
                                                return GetDistanceInLocalUnit(routeDetail.FerryDistanceOrg);
                                            }
                                        }
                                    }
                                    else if (addressType == 3)
                                    {
                                        // Find route without transit
                                        foreach (RouteDetail routeDetail in routeDetailList)
                                        {
                                            // "0" matches what
                                            // 0.0.ToString(CultureInfo.InvariantCulture) writes,
                                            // so routes built above with no ferry distance are
                                            // selected.
                                            if (string.IsNullOrEmpty(routeDetail.FerryDistanceOrg) || routeDetail.FerryDistanceOrg == ("0"))
                                            {
                                                return GetDistanceInLocalUnit(routeDetail.Distance);
                                            }
                                        }
                                    }
                                }
                                // Type 1, no routes, or no matching route gives an empty string.
                                return String.Empty;
                            }
                            return String.Empty;
                        }
                        return String.Empty;
                    }
                }
                else
                {
                    // "-1" means the start has no stored location and "-2" means it has one, e.g.
                    // a missing destination location with testAddressExists false gives "-2".
                    return string.IsNullOrEmpty(AddressFrom.AddressLocation) ? "-1" : "-2";
                }
            }
            catch
            {
            }
            // Reached when an exception was swallowed, or when the address check passed but the
            // response was empty.
            return String.Empty;
        }

        /// <summary>
        /// Returns 1 when the longest and shortest route distances differ by more than
        /// DataStructure.DistanceDiff, otherwise 0; e.g. 12.5, 15 and 13 give a spread of 2.5.
        /// </summary>
        public int AlternativeRoutesNeedValidation()
        {
            double maxDistance = 0;
            double minDistance = 0;
            bool first = true;
            foreach (RouteDetail route in routeDetailList)
            {
                // Distances are parsed with the invariant culture they were written with, so
                // "12.5" reads as twelve and a half on every locale.
                var currentDistance = Convert.ToDouble(route.Distance, CultureInfo.InvariantCulture);
                if (first)
                {
                    maxDistance = currentDistance;
                    minDistance = currentDistance;
                    first = false;
                }
                else
                {
                    maxDistance = currentDistance > maxDistance ? currentDistance : maxDistance;
                    minDistance = currentDistance < minDistance ? currentDistance : minDistance;
                }
            }
            // An empty list gives a spread of 0, so the result is 0 unless DistanceDiff is
            // negative.
            return maxDistance - minDistance > DataStructure.DistanceDiff ? 1 : 0;
        }

        /// <summary>
        /// Deletes the file behind every image entry, mileage or not, and only then empties the
        /// list.
        /// </summary>
        public async System.Threading.Tasks.Task ClearImageList()
        {
            foreach (string imageUri in imageList)
            {
                await DataStructure.DeleteAttachmentFileAsync(imageUri);               
            }
            imageList.Clear();
        }
        /// <summary>
        /// Passing false keeps all images and drops only the route data.
        /// </summary>
        public async System.Threading.Tasks.Task ClearMileageDetails(bool clearImageList = true)
        {
            routeDetailList.Clear();
            if (clearImageList)
            {
                await ClearImageList();
            }
        }

        /// <summary>
        /// Keeps allocationList in ascending AllocationId order by comparing allocationIndex, not a
        /// field of allocationExpense, against each stored AllocationId.
        /// </summary>
        void InsertAllocation(Expense allocationExpense, int allocationIndex)
        {
            int count = allocationList.Count;
            if (count == 0)
            {
                allocationList.Add(allocationExpense);
                return;
            }
            bool allocationPreviouslyAdded = false;
            for (int i = 0; i < count; i++)
            {
                // The new entry goes before the first larger id, so equal ids keep insertion
                // order; e.g. ids [1,3,5] with allocationIndex 3 stop at 5 and give [1,3,new,5].
                if (allocationIndex < allocationList[i].AllocationId)
                {
                    allocationList.Insert(i, allocationExpense);
                    allocationPreviouslyAdded = true;
                    break;
                }
            }

            // No larger id was found, so the entry belongs at the end.
            if (!allocationPreviouslyAdded)
            {
                allocationList.Add(allocationExpense);
            }
        }
    }
}
