/*
 * Wraps Google Maps web services (Places, Geocoding, Directions, Static Maps) and the device
 * geocoder to turn coordinates, free text and place references into addresses, currency and
 * country codes, route lengths and map images. Most methods build an XML request URL from keys and
 * language held in DataStructure, send it through WebServiceHelper.GoogleServiceRequestAsync,
 * check the root element name and an "OK" status, and then pick results in a fixed order of
 * preference. Failures are caught inside each method and turn into empty strings, empty arrays,
 * empty lists or null rather than exceptions. Shared static state includes the Places session
 * token, reused until regenerated, and a flag that stops the currency lookup from running twice at
 * once. Coordinates move between methods as "lat,lng" text with a dot as the decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace ZennoRa
{ 
    /// <summary>
    /// Static helper with no instance state; all shared values live in the static fields below or
    /// in DataStructure.
    /// </summary>
    static class GeoStructure
    {
        /// <summary>
        /// GeoLocation key - if in use for Reference and return value.
        /// Must be same for both Autocomplete/textsearch and details calls.
        /// https://developers.google.com/maps/documentation/places/web-service/session-tokens
        /// </summary>
        public static string GoogleSessionTokenKey { get { if (DataStructure.GoogleIsProduction) { if (string.IsNullOrEmpty(googleSessionToken)) GenerateNewGoogleSessionToken(); return "&sessiontoken=" + googleSessionToken; } else return string.Empty; } }

        /// <summary>
        /// GeoLocation fields - data to be returned
        /// </summary>
        public static string GooglePlaceFieldsKey { get { return "&fields=" + googlePlaceFields; } }

        /// <summary>
        /// Make sure most of the fields are cached before requesting the price:
        /// geometry,place_id,types
        /// </summary>
        internal static string googlePlaceFields = "address_component,adr_address,formatted_address,geometry,icon,name,place_id,plus_code,type,url,utc_offset,vicinity";


        /// <summary>
        /// GeoLocation key - if in use for Reference and return value.
        /// Must be same for both Autocomplete/textsearch and details calls.
        /// https://developers.google.com/maps/documentation/places/web-service/session-tokens
        /// </summary>
        internal static string googleSessionToken = string.Empty;

        /// <summary>
        /// Stores a new random token as 32 hex digits with no hyphens ("N" format).
        /// GoogleSessionTokenKey then returns it on every later read, so autocomplete and details
        /// calls share it until this is called again. It also runs lazily the first time the key is
        /// read in production while the token is still empty.
        /// </summary>
        public static void GenerateNewGoogleSessionToken() { googleSessionToken = Guid.NewGuid().ToString("N"); }

        internal static List<string> CurrentViapointList = new List<string>();


        /// <summary>
        /// Result codes for LocationAddressResponse: 0 when an address string is present, 1 when it
        /// is null or empty.
        /// </summary>
        internal static int LocationAddress_Ok = 0;
        internal static int LocationAddress_NoAddress = 1;

        public static int LocationAddressResponse(string locationAddress)
        {
            return string.IsNullOrEmpty(locationAddress) ? LocationAddress_NoAddress : LocationAddress_Ok;
        }


        /// <summary>
        /// Builds a static map request centred on geoLocation at zoom 16 and 1000x500 pixels, with
        /// a red marker on the same point, then signs the URL with the static map signing value.
        /// The image is only requested when geoLocation is non-empty; in that case a log entry is
        /// written first and an ImageSource for the signed URI is returned, otherwise null.
        /// </summary>
        public static async System.Threading.Tasks.Task<ImageSource> GetLocationImage(string geoLocation)
        {
            string googleUrl = "https://maps.googleapis.com/maps/api/staticmap?center={0}&zoom={1}&size={2}&markers=color:red%7C{3}{4}";

            double maxSize = App.PageWidth;
            double halfSize = App.PageWidth / 2;

            string size = "1000x500";

            // Position 0 and position 3 both take geoLocation, so the marker always sits at the
            // map centre.
            string googleReq = string.Format(googleUrl, new object[] { geoLocation, "16", size, geoLocation, "&key=" + DataStructure.GoogleApiKey });

            string signedUrl = ZennoRa.Interface.WebServiceHelper.Sign(googleReq, DataStructure.GoogleStaticMapSecret);
            if (!string.IsNullOrEmpty(geoLocation))
            {
                await UserActions.WriteLogStaticMap();
                return ImageSource.FromUri(new Uri(signedUrl));
            }

            return null;
        }



        //https://developers.google.com/places/web-service/search

        /// <param name="addressText"></param>
        /// <returns>Array: 0: address, 1: geolocation</returns>
        public static async System.Threading.Tasks.Task<string[]> GetLocationAddressFromFreeText(string addressText)
        {
            //https://maps.googleapis.com/maps/api/place/findplacefromtext/json?parameters
            //Required parameters:
            //input
            //inputtype

            try
            {
                // The free text is escaped so spaces, commas and '&' in the address cannot break
                // the query string.
                string encodedAddress = Uri.EscapeDataString(addressText); 
                string googleUrl = string.Format("https://maps.googleapis.com/maps/api/place/findplacefromtext/xml?input={0}&inputtype=textquery&language=en&fields=formatted_address,geometry{1}",
                    new object[] { encodedAddress, "&key=" + DataStructure.GoogleApiKey });

                // A null or empty response falls through to the else branch and yields two empty
                // strings, the same shape callers get on success.
                string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(null, googleUrl, System.Threading.CancellationToken.None);

                if (!string.IsNullOrEmpty(response))
                {
                    string address = string.Empty;
                    string geoLocation = string.Empty;

                    XElement doc = XElement.Parse(response);
                    if (doc.Name.LocalName == "FindPlaceFromTextResponse")
                    {
                        XElement xe = doc.Element("status");
                        if (xe != null && xe.Value == "OK")
                        {
                            // Only the first candidate is used; the loop breaks right after
                            // reading it. With no candidates, both values stay empty and two empty
                            // strings are returned.
                            foreach (var result in doc.Elements("candidates").ToList())
                            {
                                // A candidate without formatted_address throws here; the outer
                                // catch then returns two empty strings.
                                address = result.Element("formatted_address").Value;
                                geoLocation = GetGeoLocation(result);
                                break;
                            }
                        }
                    }

                    return new string[] { address, geoLocation };
                }
                else return new string[] { string.Empty, string.Empty };
            }
            catch { return new string[] { string.Empty, string.Empty }; }
        }


        /// <summary>
        /// Reverse geocodes with the device's own geocoder instead of a web request. The input must
        /// be exactly "lat,lng" using '.' decimals, for example "59.91,10.75". A value with comma
        /// decimals such as "59,91,10,75" splits into four parts and returns empty. The first
        /// placemark is formatted as "Thoroughfare SubThoroughfare, PostalCode SubLocality,
        /// CountryName"; missing parts leave blanks between the separators.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetLocationAddress2(string geoCoordinate)
        {
            try
            {
                var geoSplit = geoCoordinate.Split(',');

                if (geoSplit != null && geoSplit.Length == 2)
                {
                    string lat = geoSplit[0];
                    string lng = geoSplit[1];

                    var location = await Geocoding.GetPlacemarksAsync(Convert.ToDouble(lat, CultureInfo.InvariantCulture), Convert.ToDouble(lng, CultureInfo.InvariantCulture));
                    var placemark = location?.FirstOrDefault();
                    if (placemark != null)
                    {
                        return $"{placemark.Thoroughfare} {placemark.SubThoroughfare}, {placemark.PostalCode} {placemark.SubLocality}, {placemark.CountryName}";
                    }
                }
            }
            catch (Exception)
            {

            }

            return string.Empty;
        }



        /// <summary>
        /// Guard for GetCurrentCurrencyCodeFromLocation: it is set to false while a lookup runs and
        /// set back to true on every exit path of that method, so a second call during the lookup
        /// skips the request.
        /// </summary>
        static bool allowCallGeoCode = true;

        /// <summary>
        /// Returns only the address part of the reverse geocode and passes includePOI false, so
        /// only street_address results count; anything else gives an empty string.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetLocationAddress(string geoCoordinate)
        {
            var response = await GetLocationAddressAndGeoCoordinates(geoCoordinate, false);

            return (response != null && response.Length == 2) ? response[0] : string.Empty;
        }


        /// <param name="geoCoordinate"></param>
        /// <param name="includePOI"></param>
        /// <returns>Array: 0: address, 1: geolocation</returns>
        public static async System.Threading.Tasks.Task<string[]> GetLocationAddressAndGeoCoordinates(string geoCoordinate, bool includePOI = true)
        {
            // Returns [address, "lat,lng"] from the geocode service. The first result typed
            // street_address wins. Only when none exists and includePOI is true, a second pass
            // takes the first result typed bus_station, point_of_interest, establishment, route or
            // locality. Results are checked in response order. Any failure or non-OK status gives
            // two empty strings.
            try
            {
                // geoCoordinate goes into the URL as is, so it must already be "lat,lng" text; the
                // language comes from the company settings.
                string googleUrl = string.Format("https://maps.googleapis.com/maps/api/geocode/xml?latlng={0}&language={1}{2}",
                    new object[] { geoCoordinate, DataStructure.GetcompanyLanguageNameShort(), "&key=" + DataStructure.GoogleApiKey });

                string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(null, googleUrl, System.Threading.CancellationToken.None);

                if (!string.IsNullOrEmpty(response))
                {
                    string address = string.Empty;
                    string geoLocation = string.Empty;

                    XElement doc = XElement.Parse(response);
                    if (doc.Name.LocalName == "GeocodeResponse")
                    {
                        XElement xe = doc.Element("status");
                        if (xe != null && xe.Value == "OK")
                        {
                            // isStreet doubles as a "found" flag for both passes; the inner break
                            // only leaves the type loop, so the check after it is needed to stop
                            // the outer loop.
                            XElement results = doc.Element("result");
                            bool isStreet = false;
                            foreach (var result in doc.Elements("result").ToList())
                            {
                                foreach (var type in result.Elements("type"))
                                {
                                    if (type.Value == "street_address")
                                    {
                                        address = result.Element("formatted_address").Value;
                                        geoLocation = GetGeoLocation(result);
                                        isStreet = true;
                                        break;
                                    }
                                }
                                if (isStreet)
                                    break;
                            }

                            //If no street, find point of interest
                            if (!isStreet && includePOI)
                            {
                                foreach (var result in doc.Elements("result").ToList())
                                {
                                    foreach (var type in result.Elements("type"))
                                    {
                                        if (type.Value == "bus_station" || type.Value == "point_of_interest" || type.Value == "establishment" || type.Value == "route" || type.Value == "locality")
                                        {
                                            address = result.Element("formatted_address").Value;
                                            geoLocation = GetGeoLocation(result);
                                            isStreet = true;
                                            break;
                                        }
                                    }
                                    if (isStreet)
                                        break;
                                }
                            }
                        }
                    }

                    return new string[] { address, geoLocation };
                }
                else return new string[] { string.Empty, string.Empty };
            }
            catch { return new string[] { string.Empty, string.Empty }; }
        }


        /// <summary>
        /// Get the currency symbol for current country
        /// </summary>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task<string> GetCurrentCurrencyCodeFromLocation2()
        {
            // Refreshes the device location first, then reads the stored "lat,lng" from
            // DataStructure. The first placemark's two-letter country code goes through RegionInfo
            // to an ISO currency symbol, for example "NO" becomes "NOK". Any exception, such as an
            // unknown region code, ends in an empty string.
            try
            {
                await App.ExpensesFolder.GetCurrentGeolocation();
                string geoCoordinates = DataStructure.GeoLocationCoordinate;

                if (!string.IsNullOrEmpty(geoCoordinates))
                {
                    var geoSplit = geoCoordinates.Split(',');

                    if (geoSplit != null && geoSplit.Length == 2)
                    {
                        string lat = geoSplit[0];
                        string lng = geoSplit[1];

                        var location = await Geocoding.GetPlacemarksAsync(Convert.ToDouble(lat, CultureInfo.InvariantCulture), Convert.ToDouble(lng, CultureInfo.InvariantCulture));
                        var placemark = location?.FirstOrDefault();
                        if (placemark != null)
                        {
                            return new RegionInfo(placemark.CountryCode ?? "").ISOCurrencySymbol;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return string.Empty;
        }



        /// <summary>
        /// Get the currency symbol for current country
        /// </summary>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task<string> GetCurrentCurrencyCodeFromLocation()
        {
            // Runs only when the guard flag is set, the device is online and no currency code is
            // cached in DataStructure.localCurrencyCodeFromLocation; otherwise it returns an empty
            // string at once, even when a code is cached. The request uses the currency key rather
            // than the general API key.
            try
            {
                string geoCoordinates = null;

                if (allowCallGeoCode && DataStructure.IsConnected && string.IsNullOrEmpty(DataStructure.localCurrencyCodeFromLocation))
                {
                    // The flag is cleared before the first await so a call made while this one
                    // waits on the location or the network sees false and returns without sending
                    // a second request.
                    allowCallGeoCode = false;
                    //Make sure geolocation is ready (if available)
                    if (string.IsNullOrEmpty(geoCoordinates))
                    {
                         {
                            await App.ExpensesFolder.GetCurrentGeolocation();
                            geoCoordinates = DataStructure.GeoLocationCoordinate;
                        }
                    }

                    string googleUrl = string.Format("https://maps.googleapis.com/maps/api/geocode/xml?latlng={0}&language={1}{2}",
                        new object[] { geoCoordinates, DataStructure.GetcompanyLanguageNameShort(), "&key=" + DataStructure.GoogleCurrencyKey });

                    string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(null, googleUrl, System.Threading.CancellationToken.None);

                    if (!string.IsNullOrEmpty(response))
                    {
                        string currencyCode = string.Empty;

                        XElement doc = XElement.Parse(response);
                        if (doc.Name.LocalName == "GeocodeResponse")
                        {
                            XElement xe = doc.Element("status");
                            if (xe != null && xe.Value == "OK")
                            {
                                XElement results = doc.Element("result");
                                // Each result is tried in order, and both cached codes in
                                // DataStructure are overwritten each time, so an early result
                                // without a country can store empty values that a later result
                                // replaces. The loop stops at the first non-empty currency.
                                foreach (var result in doc.Elements("result").ToList())
                                {
                                    // The ISO currency from the country component is mapped
                                    // through the "CURRENCY" alias lookup to the code the app
                                    // uses; an unmapped or empty value leaves the loop running.
                                    currencyCode = DataStructure.GetLookupCodeFromAliasCode(GetCurrencyCode(result), "CURRENCY", true);
                                    DataStructure.localCurrencyCodeFromLocation = currencyCode;
                                    DataStructure.countryCodeFromLocation = GetCountryCode(result);
                                    if (!string.IsNullOrEmpty(currencyCode))
                                        break;
                                }
                            }
                        }

                        // The flag must be restored before each return; leaving it false would
                        // block all later lookups for the rest of the process.
                        allowCallGeoCode = true;

                        return currencyCode;
                    }
                }
                allowCallGeoCode = true;
                return string.Empty;
            }
            catch { allowCallGeoCode = true; return string.Empty; }
        }


        /// <summary>
        /// Get currency code from country
        /// </summary>
        /// <param name="result"></param>
        private static string GetCurrencyCode(XElement result)
        {
            // Finds the first address_component with a "country" type and reads its short_name, a
            // two-letter region code. RegionInfo turns it into the ISO currency, for example "SE"
            // gives "SEK". An empty name or a code RegionInfo rejects gives an empty string.
            string shortName = string.Empty;
            var foundCountry = false;
            try
            {
                var addressComponents = result.Elements("address_component").ToList();
                foreach (var item in addressComponents)
                {
                    foreach (var type in item.Elements("type"))
                    {
                        if (type.Value == "country")
                        {
                            shortName = item.Element("short_name").Value;
                            foundCountry = true;
                            // The inner break only leaves the type loop; foundCountry carries the
                            // match out so the outer loop stops at the first country component
                            // too.
                            break;
                        }
                    }
                    if (foundCountry)
                        break;
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(shortName))
            {
                try
                {
                    return new RegionInfo(shortName).ISOCurrencySymbol;
                }
                catch { return string.Empty; }
            }
            else
                return string.Empty;
        }


        /// <summary>
        /// Uses the same search as GetCurrencyCode but returns the raw short_name, or an empty
        /// string when no country component exists or parsing throws.
        /// </summary>
        private static string GetCountryCode(XElement result)
        {
            string shortName = string.Empty;
            var foundCountry = false;

            try
            {
                var addressComponents = result.Elements("address_component").ToList();
                foreach (var item in addressComponents)
                {
                    foreach (var type in item.Elements("type"))
                    {
                        if (type.Value == "country")
                        {
                            shortName = item.Element("short_name").Value;
                            foundCountry = true;
                            break;
                        }
                    }
                    if (foundCountry)
                        break;
                }
            }
            catch { }

            return shortName;
        }

        /// <summary>
        /// When geolocation is null or empty, the device location is refreshed and the stored
        /// coordinate is used. Returns an empty string when offline or on any exception.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetCurrentLocationAddress(string geolocation = null)
        {
            try
            {
                if (DataStructure.IsConnected)
                {
                    //Make sure geolocation is ready (if available)
                    if (string.IsNullOrEmpty(geolocation))
                    {
                        await App.ExpensesFolder.GetCurrentGeolocation();
                        geolocation = DataStructure.GeoLocationCoordinate;
                    }

                    string googleUrl = string.Format("https://maps.googleapis.com/maps/api/geocode/xml?latlng={0}&language={1}{2}",
                        new object[] { geolocation, DataStructure.GetcompanyLanguageNameShort(), "&key=" + DataStructure.GoogleApiKey });

                    string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(null, googleUrl, System.Threading.CancellationToken.None);

                    if (!string.IsNullOrEmpty(response))
                    {
                        string address = string.Empty;

                        XElement doc = XElement.Parse(response);
                        if (doc.Name.LocalName == "GeocodeResponse")
                        {
                            XElement xe = doc.Element("status");
                            if (xe != null && xe.Value == "OK")
                            {
                                // Three passes over the results, each only run if the ones before
                                // found nothing: first a "premise", then "street_address" or
                                // "route", then "bus_station", "point_of_interest" or
                                // "establishment". For example, a response with a route result and
                                // a premise result returns the premise even if the route comes
                                // first. With no match, an empty string is returned.
                                XElement results = doc.Element("result");
                                bool isFind = false;
                                var result0 = doc.Elements("result").ToList();
                                foreach (var result in result0)
                                {
                                    foreach (var type in result.Elements("type"))
                                    {
                                        if (type.Value == "premise")
                                        { 
                                            address = result.Element("formatted_address").Value;
                                            isFind = true;
                                            break;
                                        }
                                    }
                                    if (isFind)
                                        break;
                                }

                                if (!isFind)
                                {
                                    foreach (var result in result0)
                                    {
                                        foreach (var type in result.Elements("type"))
                                        {
                                            if (type.Value == "street_address" || type.Value == "route")
                                            { 
                                                address = result.Element("formatted_address").Value;
                                                isFind = true;
                                                break;
                                            }
                                        }
                                        if (isFind)
                                            break;
                                    }
                                }
                                  
                                if (!isFind)
                                {
                                    foreach (var result in doc.Elements("result").ToList())
                                    {
                                        foreach (var type in result.Elements("type"))
                                        {
                                            if (type.Value == "bus_station" || type.Value == "point_of_interest" || type.Value == "establishment")
                                            { 
                                                address = result.Element("formatted_address").Value;
                                                isFind = true;
                                                break;
                                            }
                                        }
                                        if (isFind)
                                            break;
                                    }
                                }
                            }
                        }
                        // Reached with an empty address when the root name or status does not
                        // match, so a non-OK response and an empty match look the same to callers.
                        return address;
                    }
                }
                else return string.Empty;
            }
            catch { return string.Empty; }

            return string.Empty;
        }


        /// <summary>
        /// Turns a chosen search entry into a MileageAddress. If the entry still carries a place
        /// reference, details are fetched and written back onto the entry as full text, map URL and
        /// geo location, and the reference is cleared. The entry is changed in place as well as
        /// copied into the result.
        /// </summary>
        public static async System.Threading.Tasks.Task<MileageAddress> GetFullMileageAddress(Pages.AddressSearchDescription valueSelected, bool isHomeAddress)
        {
 
            if (!string.IsNullOrEmpty(valueSelected.GoogleReferenceId))
            {
                var details = await GetAddressDetailsFromReferenceId(valueSelected.GoogleReferenceId, System.Threading.CancellationToken.None);
 
                // details is null when the lookup failed; then all three values become empty
                // strings.
                valueSelected.SearchDetails = (details != null) ? details[0] : string.Empty;
                valueSelected.GoogleReferenceId = string.Empty;
                valueSelected.MapUrl = (details?.Count() > 1) ? details[1] : string.Empty;
                valueSelected.GeoLocation = (details?.Count() > 2) ? details[2] : string.Empty;
            }

            string fullAddressTxt = valueSelected.SearchDetails;
            // The short name is the text before the first "\r", else before the first ",", else
            // before the first "\n". For example "Main St 5, 1234 Town" gives "Main St 5". A
            // separator at position 0 or no separator keeps the whole text.
            int index = fullAddressTxt.IndexOf("\r");
            if (index < 0)
                index = fullAddressTxt.IndexOf(",");
            if (index < 0)
                index = fullAddressTxt.IndexOf("\n");

            string addressTxt = (index > 0) ? fullAddressTxt.Substring(0, index) : fullAddressTxt;

            // A non-empty SearchHeader always replaces the short name cut from the details.
            addressTxt = string.IsNullOrEmpty(valueSelected.SearchHeader) ? addressTxt : valueSelected.SearchHeader;

            // The address gets a fresh Guid as its identity.
            return new MileageAddress(addressTxt, valueSelected.SearchDetails, isHomeAddress, Guid.NewGuid(), false, 0){ 
                AddressLocation = valueSelected.GeoLocation, 
                AddressUrl = valueSelected.MapUrl,
                AddressReferenceId = valueSelected.GoogleReferenceId
            };
        }

     

        //https://developers.google.com/places/web-service/search
        public static async System.Threading.Tasks.Task<string[]> GetAddressDetailsFromReferenceId(string referrence, System.Threading.CancellationToken ct)
        {
            // Fetches Places details for a reference using the configured field list and, in
            // production, the shared session token. It returns [address, map URL, "lat,lng"], or
            // null when the response is empty or an exception occurs. Index order matters:
            // GetFullMileageAddress reads the three items by position.
            try
            {
                string googleUrl = string.Format("https://maps.googleapis.com/maps/api/place/details/xml?reference={0}&language={1}{2}{3}{4}",
                    new object[] { referrence, DataStructure.GetcompanyLanguageNameShort(), GooglePlaceFieldsKey, "&key=" + DataStructure.GoogleApiKey, GoogleSessionTokenKey });

                string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(string.Empty, googleUrl, ct);

                if (!string.IsNullOrEmpty(response))
                {
                    // The details call is logged only when a non-empty response came back.
                    UserActions.WriteLogAddressDetail();

                    // Each helper parses the response again on its own and returns null on a bad
                    // or non-OK response, so the array items can be null even when an array is
                    // returned.
                    string address = GetAddressFromResponse(response);
                    string addressUrl = GetAddressUrlFromResponse(response);
                    string addressLocation = GetGeoLocationFromResponse(response);
                    int addressStrength = GetAddressDetailStrength(response);
                    var details = new string[3];
                    // A strength of 0 means fewer than 3 address components, so the formatted
                    // address is treated as weak. The location is then reverse geocoded, and that
                    // text is used when it is non-empty; otherwise the weak address is kept.
                    if (addressStrength > 0)
                    {
                        details[0] = address;
                    }
                    else
                    {
                        var addressLatLong= string.IsNullOrEmpty(addressLocation) ? string.Empty : await GetCurrentLocationAddress(addressLocation);
                        details[0] = string.IsNullOrEmpty(addressLatLong) ? address : addressLatLong;
                    }
                    
                    details[1] = addressUrl;
                    details[2] = addressLocation;
                    return details;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Rates a details response by how many address_component elements its result has: fewer
        /// than 3 gives 0, 3 or 4 gives 1, 5 or more gives 2. For example 4 components gives 1. A
        /// non-details root, a non-OK status or a parse error gives 0.
        /// </summary>
        static int GetAddressDetailStrength(string response)
        {
            try
            {
                XElement doc = XElement.Parse(response);
                if (doc.Name.LocalName == "PlaceDetailsResponse")
                {
                    XElement xe = doc.Element("status");
                    if (xe != null && xe.Value == "OK")
                    {
                        var addresses = doc.Element("result").Elements("address_component").Count();
                        if (addresses < 3)
                            return 0;
                        else if (addresses < 5)
                            return 1;
                        else
                            return 2;
                    }
                    else return 0;
                }
                else return 0;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Returns "lat,lng" from result/geometry/location, using the text exactly as it appears in
        /// the XML. Returns an empty string when location is missing and null for a non-details
        /// root or non-OK status. A missing result or geometry throws, and the catch also turns
        /// that into null.
        /// </summary>
        static string? GetGeoLocationFromResponse(string response)
        {
            try
            {
                XElement doc = XElement.Parse(response);
                if (doc.Name.LocalName == "PlaceDetailsResponse")
                {
                    XElement xe = doc.Element("status");
                    if (xe != null && xe.Value == "OK")
                    {
                        XElement xeLocation = doc.Element("result").Element("geometry").Element("location");
                        if (xeLocation != null)
                        {
                            var lat = xeLocation.Element("lat").Value;
                            var lng = xeLocation.Element("lng").Value;

                            return lat + "," + lng;
                        }
                        else return string.Empty;
                    }
                    else return null;
                }
                else return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the result's url text; an empty string when the result has no url; null for a
        /// non-details root, a non-OK status or a parse error.
        /// </summary>
        static string? GetAddressUrlFromResponse(string response)
        {
            try
            {
                XElement doc = XElement.Parse(response);
                if (doc.Name.LocalName == "PlaceDetailsResponse")
                {
                    XElement xe = doc.Element("status");
                    if (xe != null && xe.Value == "OK")
                    {
                        XElement xeLocation = doc.Element("result").Element("url");
                        if (xeLocation != null)
                        { 
                            return xeLocation.Value; 
                        }
                        else return string.Empty;
                    }
                    else return null;
                }
                else return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same null and empty rules as GetAddressUrlFromResponse, applied to the result's
        /// formatted_address.
        /// </summary>
        static string? GetAddressFromResponse(string response)
        {
            try
            {
                XElement doc = XElement.Parse(response);
                if (doc.Name.LocalName == "PlaceDetailsResponse")
                {
                    XElement xe = doc.Element("status");
                    if (xe != null && xe.Value == "OK")
                    {
                        XElement xeLocation = doc.Element("result").Element("formatted_address");
                        if (xeLocation != null)
                        {
                            return xeLocation.Value;
                        }
                        else return string.Empty;
                    }
                    else return null;
                }
                else return null;
            }
            catch
            {
                return null;
            }
        }



        /// <param name="addressFrom">same format as OriginMap</param>
        /// <param name="addressTo">same format as DestinationMap</param>
        /// <param name="viaPoints"></param>
        public static async System.Threading.Tasks.Task<IList<string[]>> GetDistanceAndPolylines(string addressFrom, string addressTo, IList<string> viaPoints)
        {
            // Requests driving directions with alternatives and returns one [length in metres as
            // invariant text, encoded overview polyline] pair per route, in response order. Any
            // failure gives an empty list rather than null.
            string fromRequest = Uri.EscapeDataString(addressFrom); 
            string toRequest = Uri.EscapeDataString(addressTo);
            List<string[]> routeList = new List<string[]>();

            try
            {
                if (!string.IsNullOrEmpty(fromRequest) && !string.IsNullOrEmpty(toRequest))
                {
                    //Add via points
                    string viaPointList = string.Empty;
                    // Via points are joined with "|" after "optimize:true", so ["A","B"] becomes
                    // "&waypoints=optimize:true|A|B". This lets the service reorder them, and the
                    // route lengths then follow that order.
                    if (viaPoints != null && viaPoints.Count() > 0)
                    {
                        string viaPointText = "";
                        string divider = "";
                        foreach (var viaPoint in viaPoints)
                        {
                            viaPointText += divider + viaPoint;
                            divider = "|";
                        }
                        viaPointList = "&waypoints=optimize:true|" + viaPointText;
                    }

                    string language = DataStructure.GetcompanyLanguageNameShort();
                    string googleUrl = "https://maps.googleapis.com/maps/api/directions/xml?origin=" + fromRequest +
                                                                                 "&destination=" + toRequest + viaPointList +
                                                                                 "&alternatives=true" +
                                                                                 "&language=" + language +
                                                                                 "&key=" + DataStructure.GoogleApiKey;
                    
                    string response = await ZennoRa.Interface.WebServiceHelper.GoogleServiceRequestAsync(null, googleUrl, System.Threading.CancellationToken.None);

                    if (!string.IsNullOrEmpty(response))
                    {
                        XElement doc = XElement.Parse(response);
                        if (doc.Name.LocalName == "DirectionsResponse")
                        {
                            XElement xe = doc.Element("status");
                            if (xe != null && xe.Value == "OK")
                            {
                                // Each route's length is the sum over its legs of non-ferry step
                                // distances. The ferry metres are collected separately and are not
                                // part of the returned pair.
                                foreach (XElement route in doc.Elements("route"))
                                {
                                    XElement xePolyline = route.Element("overview_polyline");
                                    string polylineEncoded = xePolyline != null ? xePolyline.Element("points").Value : string.Empty;

                                    double length = 0;
                                    double ferryDistance = 0;

                                    System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
                                    foreach (XElement leg in route.Elements("leg"))
                                    {
                                        double ferryLength = 0;
                                        double routeLength = GetLengthFromSteps(leg, out ferryLength);
                                        length += routeLength;
                                        ferryDistance += ferryLength;
                                    }
 
                                    // Invariant culture keeps '.' as the decimal separator
                                    // whatever the device locale; for example 12345 metres becomes
                                    // "12345".
                                    string lentText = length.ToString(culture);

                                    routeList.Add(new string[] { lentText, polylineEncoded });
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return routeList;
        }

        /// <summary>
        /// Decodes the encoded polyline format into "lat,lng" strings with six decimals. Each
        /// character minus 63 carries 5 bits, and a value of 32 or more means another chunk
        /// follows. The result's low bit marks a negative delta, and deltas are added to running
        /// totals in units of 1e-5 degrees. For example "A@": 'A' is 2, giving a delta of +1, and
        /// '@' is 1, giving -1, so the output is "0.000010,-0.000010". Empty or null input gives an
        /// empty list.
        /// </summary>
        public static IList<string> DecodePolylineList(string polylineData)
        {
            char[] chars = ((string.IsNullOrEmpty(polylineData) == false) ? polylineData.ToCharArray() : null);
            int index = 0;
            int latValue = 0;
            int lngValue = 0;
            int shift = 0;
            int result = 0;
            string latText = string.Empty;
            string lngText = string.Empty;

            List<string> coordinateList = new List<string>();

            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;

            while (chars != null && index < chars.Length)
            {
                result = 0;
                shift = 0;
                int chunk;
                do
                {
                    // Bits from each chunk go in above the ones already read, 5 at a time: shift
                    // 0, 5, 10 and so on.
                    chunk = chars[index++] - 63;
                    result |= (chunk & 0x1F) << shift;
                    shift += 5;
                }
                while (chunk >= 32 && index < chars.Length);

                // When the text ends right after a latitude value, no longitude follows, so
                // decoding stops without adding a point.
                if (index >= chars.Length)
                {
                    break;
                }
                // An even result is a positive delta of result/2; an odd one is the bitwise
                // complement, for example 3 gives ~1, which is -2.
                latValue += (((result & 1) != 1) ? (result >> 1) : (~(result >> 1)));
                result = (shift = 0);
                do
                {
                    chunk = chars[index++] - 63;
                    result |= (chunk & 0x1F) << shift;
                    shift += 5;
                }
                while (chunk >= 32 && index < chars.Length);

                // A longitude is dropped only when the text ends while a chunk still says more
                // bits follow.
                if (index >= chars.Length && chunk >= 32)
                {
                    break;
                }
                lngValue += (((result & 1) != 1) ? (result >> 1) : (~(result >> 1)));

                // Running totals are integer degrees times 1e5, so dividing gives degrees; for
                // example 3850000 gives 38.5.
                double lat = Convert.ToDouble(latValue) / 1E+05;
                double lng = Convert.ToDouble(lngValue) / 1E+05;

                latText = lat.ToString("0.000000", culture);
                lngText = lng.ToString("0.000000", culture);

                string coordinate = latText + "," + lngText;

                coordinateList.Add(coordinate);
            }

            return coordinateList;
        }

 
        /// <summary>
        /// Distances in first def use first value in 'value' tag
        /// Use routelist to add steps
        /// 
        /// Steps:
        /// Each leg has one or more step blocks
        /// </summary>
        /// <param name="leg"></param>
        /// <param name="ferryDistance"></param>
        /// <returns>return length i meters</returns>
        public static double GetLengthFromSteps(XElement leg, out double ferryDistance)
        {
            // Adds the distance/value of each step, in metres, into the return value, except steps
            // whose maneuver is a ferry, which go into ferryDistance. For example steps of 1200,
            // 3000 (ferry) and 500 return 1700 with ferryDistance 3000. A step with no distance or
            // a value that cannot be read counts as 0.
            try
            {
                double length = 0;
                ferryDistance = 0;
                foreach (XElement step in leg.Elements("step"))
                {
                    XElement xeDistance = step.Element("distance");
                    string distance = xeDistance != null ? xeDistance.Element("value").Value : string.Empty;
                    double meters = 0;

                    try 
                    {
                        meters = System.Convert.ToDouble(distance, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        meters = 0;
                    }

                    if (!IsFerryLength(step))
                    {
                        length += meters;
                    }
                    else ferryDistance += meters;
                }
                
                return length;
            }
            catch { ferryDistance = 0;  return 0; }
        }


        /// <summary>
        /// Reads geometry/location from a geocode or find-place result as "lat,lng" text. Returns
        /// an empty string when location is missing and null when geometry is missing, because that
        /// throws into the catch.
        /// </summary>
        private static string GetGeoLocation(XElement doc)
        {
            try
            {
                XElement xe = doc.Element("geometry").Element("location");
                if (xe != null)
                {
                    var lat = xe.Element("lat").Value;
                    var lng = xe.Element("lng").Value;

                    return lat + "," + lng;
                }
                else return string.Empty;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Called with a step element despite the parameter name. It is true only when the step's
        /// maneuver text, upper-cased, equals "FERRY", so "ferry" matches too. A missing maneuver
        /// means false.
        /// </summary>
        private static bool IsFerryLength(XElement leg)
        {
            try
            {
                XElement xeStep = leg.Element("maneuver");
                if (xeStep != null)
                {
                    if (xeStep.Value.ToUpper() == "FERRY")
                        return true;
                    else
                        return false;
                }
                else return false;
            }
            catch
            {
                return false;
            }
        }

    }
}
