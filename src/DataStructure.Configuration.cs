/*
 * Holds app-wide static configuration and helpers for the shared partial class: values derived
 * lazily from other state, per-company or per-user XML file names, service URLs, time-window
 * checks, cached keys fetched over the network, number parsing and formatting, settlement lookups,
 * page field lookups and title label styling. The OCR and map key getters each call GetAccessToken
 * first. GetAccessToken signs in silently, waits, and then requests a token. All three cache their
 * result in static fields together with the time of the last successful read. The amount
 * separators are filled on first read by UpdateAmountSeparators. The parsing helpers then use them
 * to rewrite user input before converting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZennoRa.Interface;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System.Threading.Tasks;
using System.ComponentModel;
using ZennoRa.Resx;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        // dynamic datatstructure Length, actual defined fields ...
        public static int AttendeeDataLength
        {
            // Computed only while the backing field is -1, and cached afterwards. The length comes
            // from the expense page field of type CompanyName. A length of 0 or less becomes 50.
            // With no such field, or with no expense fields at all, the result is 1024. Example: a
            // CompanyName field with Length 80 gives 80, and one with Length 0 gives 50.
            get
            {
                if (attendeeDataLength == -1 && expensePageFields.Any())
                {
                    bool found = false;
                    // The loop does not break, so if several fields have the CompanyName type, the
                    // last one's length is kept.
                    foreach (FieldDefinition @field in expensePageFields)
                    {
                        if (@field.FieldType == (int)DynamicFieldType.CompanyName)
                        {
                            attendeeDataLength = (@field.Length > 0) ? @field.Length : 50;
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        attendeeDataLength = 1024;
                    }
                }
                else if (attendeeDataLength == -1 && !expensePageFields.Any())
                {
                    attendeeDataLength = 1024;
                }
                return attendeeDataLength;
            }
        }

        // amount formatting on screen
        internal static string ThousandSeparator
        {
            // Reading either separator fills both through UpdateAmountSeparators. If the result is
            // still empty, the getter returns "," without storing it, so the next read tries the
            // update again.
            get
            {
                if (string.IsNullOrEmpty(thousandSeparator))
                {
                    UpdateAmountSeparators();
                }
                return (!string.IsNullOrEmpty(thousandSeparator)) ? thousandSeparator : ",";
            }
        }

        /// <summary>
        /// Same lazy pattern as ThousandSeparator, with "." as the fallback when no separator could
        /// be derived.
        /// </summary>
        internal static string DecimalSeparator
        {
            get
            {
                if (string.IsNullOrEmpty(decimalSeparator))
                {
                    UpdateAmountSeparators();
                }
                return (!string.IsNullOrEmpty(decimalSeparator)) ? decimalSeparator : ".";
            }
        }

        // Define the CEM server URL
        public static string CemUrlPrefix { get; set; }

        // Picture Quality
        public static int PictureQuality { get; set; }

        // IOS-setting. Save image in CameraRoll
        public static bool SaveImageInCameraRoll { get; set; }

        // DistanceUnit
        public static int DistanceUnit { get; set; }

        // TravelTime
        public static int TravelTimeUnit { get; set; }

        // CompanyLanguage-number: Language and Codepage for Currency as button on Expense
        public static int CompanyLanguage { get; set; }

        // if dynField "Onty use settlement" = TRUE -> only allow change via settlementGuid action
        public static bool OnlyUseSettlement { get; set; }

        // when define default currency, user can not edit from normal expense sheet
        public static bool UseOnlyDefaultCurrency { get; set; }

        /// <summary>
        /// A non-empty value makes HaveDefaultCurrency true, but only together with
        /// EMVersionFrom650.
        /// </summary>
        public static string DefaultCurrency { get; set; }

        // check if have DefaultCurrency or not, and force EM version => 6.50
        public static bool HaveDefaultCurrency
        {
            get
            {
                // Both conditions must hold: a null or empty DefaultCurrency gives false whatever
                // the version flag says.
                return (string.IsNullOrEmpty(DefaultCurrency)) ? false : (EMVersionFrom650);
            }
        }

        // The microsoft navision version
        public static string NavisionVersion { get; set; }

        /// <summary>
        /// One file of pinned values per company, keyed by WebCompanyGuid.
        /// </summary>
        public static string FileNamePinnedValues
        {
            get { return FileNamePinnedValuesPrefix + WebCompanyGuid + ".xml"; }
        }

        public static string FileNameAddressList
        {
            get
            {
                // '@' is replaced by '_' so an e-mail-style id can sit in a file name. Unlike the
                // attendee and car lists, this list is keyed by SessionAppId rather than
                // AppUserId.
                string userId = SessionAppId.Replace('@', '_');
                return FileNameAddressListPrefix + userId + ".xml";
            }
        }

        public static string FileNameAttendeeList
        {
            get
            {
                string userId = AppUserId.Replace('@', '_');
                return FileNameAttendeeListPrefix + userId + ".xml";
            }
        }

        /// <summary>
        /// Keyed the same way as the attendee list, with its own prefix.
        /// </summary>
        public static string FileNameCarRegistrationList
        {
            get
            {
                string userId = AppUserId.Replace('@', '_');
                return FileNameCarRegistrationListPrefix + userId + ".xml";
            }
        }

        /// <summary>
        /// Treats any value within one hour of DateTime.MinValue or DateTime.MaxValue as holding no
        /// data. Both comparisons are strict. Example: MinValue plus 30 minutes gives false, and
        /// MinValue plus two hours gives true. The bounds are built as MaxValue minus one hour and
        /// MinValue plus one hour, so neither computation goes out of range.
        /// </summary>
        public static bool DateTimeDatatypeContainData(DateTime dateTimeValue)
        {
            TimeSpan oneHourTimeSpan = new TimeSpan(1, 0, 0); // one hour
            DateTime maximumDateTimeWithOneHourExtra = DateTime.MaxValue - oneHourTimeSpan;
            DateTime minimumDateTimeWithOneHourExtra = DateTime.MinValue + oneHourTimeSpan;

            return (dateTimeValue < maximumDateTimeWithOneHourExtra && dateTimeValue > minimumDateTimeWithOneHourExtra);
        }

        /// <summary>
        /// Default values are stored per company, like the pinned values.
        /// </summary>
        public static string FileNameDefaultValues
        {
            get { return FileNameDefaultValuesPrefix + WebCompanyGuid + ".xml"; }
        }

        // Dalrodex Online URL
        public static string WebDalrodexOnlineUrl
        {
            // Demo mode always returns the demo URL. Otherwise the primary URL is used as a format
            // string, with the data-center prefix filled into its {0} placeholder.
            get
            {
                if (DemoMode)
                {
                    return WebDalrodexOnlineUrl_Demo;
                }

                // The empty check comes first because AllowedDataCenterPrefix calls ToLower on its
                // argument.
                string dataCenterPrefix = (string.IsNullOrEmpty(CemUrlPrefix)) ? string.Empty : AllowedDataCenterPrefix(CemUrlPrefix);

                return string.Format(WebDalrodexOnlineUrl_Primary, dataCenterPrefix);
            }
        }

        /// <summary>
        /// Same result as the URL property above, but built from a caller-supplied prefix instead
        /// of CemUrlPrefix.
        /// </summary>
        private static string WebDalrodexOnlineUrlWithCemPrefix(string prefix)
        {
            if (DemoMode)
            {
                return WebDalrodexOnlineUrl_Demo;
            }
            return string.Format(WebDalrodexOnlineUrl_Primary, AllowedDataCenterPrefix(prefix));
        }

        /// <summary>
        /// Maps a prefix to the only data-center prefix recognised here. "AUE", "aue" or "Aue-"
        /// give "aue-". Any other value, and any value in demo mode, gives an empty string, which
        /// leaves the primary URL unprefixed.
        /// </summary>
        private static string AllowedDataCenterPrefix(string prefix)
        {
            if (DemoMode)
            {
                return string.Empty;
            }

            string lowerPrefix = prefix.ToLower();
            if (lowerPrefix == "aue" || lowerPrefix == "aue-")
            {
                return "aue-";
            }
            return string.Empty;
        }

        // Dalrodex Authenticaton Service
        public static string WebDalrodexAuthenticationUrl
        {
            get
            {
                // Picks the demo or primary authentication endpoint. GetAccessToken appends the
                // token path to it.
                return DemoMode ? WebDalrodexAuthenticationUrl_Demo : WebDalrodexAuthenticationUrl_Primary;
            }
        }

        // API versions
        public static string WebApiOnlineUrlVersion { get { return "v" + dalrodexApiVersion.ToString(); } }

        /// <summary>
        /// True when SetOnlineVersionFromNavVersion saw a numeric part below 201, or before any
        /// version has been set, if the backing field starts at 1.
        /// </summary>
        public static bool IsApiVersion1 { get { return (DalrodexApiVersion == 1); } }

        public static int DalrodexApiVersion { get { return dalrodexApiVersion; } }

        /// <summary>
        /// Version strings shorter than three characters are ignored. Otherwise the last two
        /// characters are dropped and the rest must parse as an integer. Example: "20100" gives 201
        /// and API version 2, while "15700" gives 157 and version 1. A parse failure is swallowed
        /// before any field is assigned, so the previous values stay.
        /// </summary>
        public static void SetOnlineVersionFromNavVersion(string navVersion)
        {
            if (navVersion.Length >= 3)
            {
                try
                {
                    int navVersionLenght = navVersion.Length;
                    int numberOfDigits = Convert.ToInt32(navVersion.Substring(0, navVersionLenght - 2));
                    NavEMVersion = numberOfDigits; // Convert 15.7 to 157 to compare
                    // Each successful parse also resets the history category filter to -1.
                    App.ExpensesFolder.HistoryCatagoryFilter = -1; // EMVersionFrom670 report catagory support
                    // 201 is the first numeric version that switches the URL segment to "v2".
                    if (numberOfDigits < 201)
                    {
                        dalrodexApiVersion = 1;
                    }
                    else
                    {
                        dalrodexApiVersion = 2;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Setting the stamp to MinValue makes the next LoginValidationIsNeeded call return true.
        /// </summary>
        public static void ClearLoginValidationIsNeeded()
        {
            lastLoginSuccess = DateTime.MinValue;
        }

        /// <summary>
        /// Returns true at most once per five-minute window. A true result stamps the current time
        /// at once, so the following calls return false until five minutes have passed, whether or
        /// not the validation then succeeds. The catch branch clears the sync stamp, not the login
        /// stamp, and still reports true.
        /// </summary>
        public static bool LoginValidationIsNeeded()
        {
            bool loginValidationIsNeeded = false;
            try
            {
                TimeSpan validTimeLength = new TimeSpan(0, 0, 5, 0);
                if (DateTime.Now > lastLoginSuccess + validTimeLength)
                {
                    loginValidationIsNeeded = true;
                    lastLoginSuccess = DateTime.Now;
                }
            }
            catch
            {
                lastSyncWithOnline = DateTime.MinValue;
                loginValidationIsNeeded = true;
            }
            return loginValidationIsNeeded;
        }

        /// <summary>
        /// True when more than two hours have passed since lastSyncWithOnline. It also resets the
        /// start-up and field-setup timing values so they can be measured again. This method does
        /// not update lastSyncWithOnline, so it keeps returning true until that stamp is set
        /// elsewhere.
        /// </summary>
        public static bool DoSyncAfterResume()
        {
            bool doSync = false;
            try
            {
                TimeSpan timeSinseLastSync = new TimeSpan(2, 0, 0);
                if (DateTime.Now > lastSyncWithOnline + timeSinseLastSync)
                {
                    doSync = true;
                    startUpDuration = TimeSpan.Zero;
                    startUpStartTime = DateTime.MinValue;
                    getFieldSetupDuration = TimeSpan.Zero;
                    getFieldSetupDataTime = DateTime.MinValue;

                }
            }
            catch
            {
                lastSyncWithOnline = DateTime.MinValue;
                doSync = true;
            }
            return doSync;
        }

        /// <summary>
        /// Read-only check: true when more than one minute has passed since lastEnteredPinTime.
        /// Calling it does not move that stamp.
        /// </summary>
        public static bool ShowPinCodeLogin()
        {
            TimeSpan timeSinseLastEnterPin = new TimeSpan(0, 0, 1, 0);
            if (DateTime.Now > lastEnteredPinTime + timeSinseLastEnterPin)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The getter works as a click debounce and has a side effect: every read that returns true
        /// stamps the time. Example: reads at 0 s, 2 s and 4 s give true, false and true. Rejected
        /// reads do not extend the three-second window, and any read, including one from a binding,
        /// counts as a click.
        /// </summary>
        public static bool AllowBurgerButtonClick
        {
            get
            {
                TimeSpan timeBetweenClicks = new TimeSpan(0, 0, 0, 3);
                DateTime now = DateTime.Now;
                if (now > allowBurgerButtonClick + timeBetweenClicks)
                {
                    allowBurgerButtonClick = now;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the cached OCR key while it is non-empty and under five minutes old. When
        /// offline, the cache is cleared first and an empty string is returned. Otherwise it gets a
        /// bearer token and clears the key before the request. A failed or empty response therefore
        /// yields an empty key, and because the key is empty, the next call asks again at once.
        /// </summary>
        public static async Task<string> GetOcrKey()
        {
            if (!IsConnected)
            {
                OcrKey = string.Empty;
            }

            TimeSpan timeBetweenReads = new TimeSpan(0, 0, 5, 0);
            DateTime now = DateTime.Now;
            if (now > ocrKeyLastReadTime + timeBetweenReads || string.IsNullOrEmpty(OcrKey))
            {
                if (IsConnected)
                {
                    string token = await GetAccessToken();
                    if (!string.IsNullOrEmpty(token))
                    {
                        OcrKey = string.Empty;

                        string uriStr = WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/GetOCRKeyForApp";
                        bool allowGetOcrKey = true;
                        int noOfRetry = 0;
                        // The flag is cleared at the top of each pass and nothing in this loop
                        // sets it back, so the request is sent once per call.
                        while (allowGetOcrKey && noOfRetry < 2)
                        {
                            allowGetOcrKey = false;
                            noOfRetry++;
                            string responseString;
                            try
                            {
                                responseString = await WebServiceHelper.WebGetOcrKeyAsync(uriStr, token);
                            }
                            catch
                            {
                                responseString = string.Empty;
                            }

                            if (string.IsNullOrEmpty(responseString))
                            {
                                return OcrKey;
                            }

                            string OcrKeyFromResponse = string.Empty;
                            if (ParseOcrKeyResponse(responseString, out OcrKeyFromResponse))
                            {
                                OcrKey = OcrKeyFromResponse;
                                // The stamp is the time captured before the awaits, so the
                                // five-minute window is measured from the start of this call.
                                ocrKeyLastReadTime = now;
                            }
                        }
                    }
                }
            }
            return OcrKey;
        }

        /// <summary>
        /// Builds the XML body posted with the map key request: a single Guid element with a value
        /// attribute.
        /// </summary>
        private static string GenerateBodyApiDocument()
        {
            XElement reqXDoc = new XElement("Guid");
            reqXDoc.SetAttributeValue("value", "YOUR-API-DOCUMENT-GUID");
            string body = reqXDoc.ToString();
            return body;
        }

        /// <summary>
        /// Same cache-and-fetch pattern as GetOcrKey, with a fifteen-minute window. The request
        /// names the platform as iOS or Android; every non-iOS platform is reported as Android.
        /// </summary>
        public static async Task<string> GetGoogleMapKey()
        {
            if (!IsConnected)
            {
                GoogleApiKey = string.Empty;
            }

            TimeSpan timeBetweenReads = new TimeSpan(0, 0, 15, 0);
            DateTime now = DateTime.Now;
            if (now > googleMapKeyLastReadTime + timeBetweenReads || string.IsNullOrEmpty(GoogleApiKey))
            {
                if (IsConnected)
                {
                    string token = await GetAccessToken();
                    if (!string.IsNullOrEmpty(token))
                    {
                        GoogleApiKey = string.Empty;
                        string guidDocument = GenerateBodyApiDocument();

                        // The query string is appended directly after the path, which is why it
                        // starts with '?'.
                        string service = (DeviceInfo.Platform == DevicePlatform.iOS) ? "?appOs=iOS" : "?appOs=Android";
                        string uriStr = WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/GetGoogleMapsKeyForApp" + service;

                        bool allowGetGoogleMapKey = true;
                        int noOfRetry = 0;
                        while (allowGetGoogleMapKey && noOfRetry < 2)
                        {
                            allowGetGoogleMapKey = false;
                            noOfRetry++;
                            string responseString;
                            try
                            {
                                responseString = await WebServiceHelper.WebGetGoogleMapKeyAsync(uriStr, guidDocument, token);
                            }
                            catch
                            {
                                responseString = string.Empty;
                            }

                            if (string.IsNullOrEmpty(responseString))
                            {
                                return GoogleApiKey;
                            }

                            string googleApiKeyFromResponse = string.Empty;
                            string googleMapSecretKeyFromResponse = string.Empty;
                            if (ParseGoogleMapKeyResponse(responseString, out googleApiKeyFromResponse, out googleMapSecretKeyFromResponse))
                            {
                                GoogleApiKey = googleApiKeyFromResponse;
                                GoogleStaticMapSecret = googleMapSecretKeyFromResponse;

                                // Enable/Disable Google Map feature
                                HaveGoogleMapAccess = (string.IsNullOrEmpty(googleApiKeyFromResponse) || string.IsNullOrEmpty(googleMapSecretKeyFromResponse)) ? false : true;

                                // Only a parsed response moves the timestamp. After a parse
                                // failure the key stays empty, so the next call asks again.
                                googleMapKeyLastReadTime = now;
                            }
                            else
                            {
                                // Google Map API may not be on this version - then allow to go on
                                HaveGoogleMapAccess = true;
                            }
                        }
                    }
                }
            }
            return GoogleApiKey;
        }

        /// <summary>
        /// Strips separator and symbol characters from the part of the name before the extension,
        /// then puts the extension back unchanged. Example: "my receipt (1).jpg" becomes
        /// "myreceipt1.jpg", and "a.b.jpg" becomes "ab.jpg". If nothing is left of the base name,
        /// or any step throws (for example on null), the result is an empty string.
        /// </summary>
        public static string TrimFilename(string filename)
        {
            string trimmedFileName;

            try
            {
                string fileExtension = Path.GetExtension(filename);
                int fileExtensionStartAt = filename.LastIndexOf(fileExtension);
                // Remove cuts everything from the extension's position onward, leaving only the
                // base name for cleaning.
                trimmedFileName = filename.Remove(fileExtensionStartAt);

                string[] sarr = new string[] { "/", " ", "-", "|", ".", "*", "@", "$", "&", "%", "?", "(", ")", "[", "]", "!", "+", "<", ">" };
                string counter = trimmedFileName;
                foreach (string str in sarr)
                {
                    counter = counter.Replace(str, "");
                }
                trimmedFileName = (string.IsNullOrEmpty(counter)) ? string.Empty : counter + fileExtension;
            }
            catch
            {
                trimmedFileName = string.Empty;
            }

            return trimmedFileName;
        }

        /// <summary>
        /// Returns the cached token while it is non-empty and under fifteen minutes old. When
        /// offline, it returns an empty string after clearing the cache. Before the request it runs
        /// a silent sign-in and waits 500 ms, so that windowsAccessToken can be refreshed before it
        /// is sent along with the user id and password. An empty response returns the cleared,
        /// empty token.
        /// </summary>
        public static async Task<string> GetAccessToken()
        {
            if (!IsConnected)
            {
                accessToken = string.Empty;
            }

            TimeSpan timeBetweenReads = new TimeSpan(0, 0, 15, 0);
            DateTime now = DateTime.Now;
            if (now > accessTokenLastReadTime + timeBetweenReads || string.IsNullOrEmpty(accessToken))
            {
                if (IsConnected)
                {
                    accessToken = string.Empty;

                    string uriStr = WebDalrodexAuthenticationUrl + "//api/v1/oauth/tokenCemApp";
                    bool allowGetAccessToken = true;
                    int noOfRetry = 0;

                    await App.SilentSignIn();
                    await Task.Delay(500); // Wait for slow network

                    // A second pass happens only when the first attempt failed with an error that
                    // asks for a new silent login and that sign-in returned 0. Any other failure
                    // of that kind logs the user out instead.
                    while (allowGetAccessToken && noOfRetry < 2)
                    {
                        allowGetAccessToken = false;
                        noOfRetry++;
                        string tokenDocStr;

                        try
                        {
                            tokenDocStr = await WebServiceHelper.WebGetAccessTokenAsync(AppUserId, AppUserPassword, windowsAccessToken, uriStr);
                        }
                        catch
                        {
                            tokenDocStr = string.Empty;
                        }

                        if (string.IsNullOrEmpty(tokenDocStr))
                        {
                            return accessToken;
                        }

                        string ResponseAccessToken = string.Empty;
                        // On failure ParseToken leaves the error text in its out value. It is kept
                        // in lastAccessTokenError and passed to the silent-login check.
                        if (ParseToken(tokenDocStr, out ResponseAccessToken))
                        {
                            lastAccessTokenError = string.Empty;
                            accessToken = ResponseAccessToken;
                            accessTokenLastReadTime = now;
                        }
                        else
                        {
                            lastAccessTokenError = ResponseAccessToken;
                            if (WindowsLoginErrorHandling.Error_RequireNewSilentLogin(lastAccessTokenError))
                            {
                                if (await App.SilentSignIn() == 0 && noOfRetry == 1)
                                {
                                    // Sometimes need 1 sec delay before reTry SilentSignIn
                                    allowGetAccessToken = true;
                                }
                                else
                                {
                                    // After a logout with reason "1", the flag is cleared so the
                                    // start page does not force another move to the login page.
                                    await LogoutFromService(false, "1");  // 1 = session Expired
                                    App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage = false;
                                }
                            }
                        }
                    }
                }
            }
            return accessToken;
        }

        public static string GetDeleteHistoryString()
        {
            // Indexes 0 to 4 map to the localized history-retention captions. Any other index
            // gives an empty string.
            switch (DeleteSentItemsIndex)
            {
                case 0: return DalrodexResources.DeleteHistoryOption_Never;
                case 1: return DalrodexResources.DeleteHistoryOption_2Weeks;
                case 2: return DalrodexResources.DeleteHistoryOption_1Month;
                case 3: return DalrodexResources.DeleteHistoryOption_3Months;
                case 4: return DalrodexResources.DeleteHistoryOption_6Months;
                default: return string.Empty;
            }
        }

        // update amount separators in DecimalSeparator and ThousandSeparator;
        // "*" means: taken from the culture
        public static void UpdateAmountSeparators()
        {
            // The sample 12345.67 is formatted with "N2" in the app number culture. The first '5'
            // sits just before the decimal separator and the first '2' just before the thousand
            // separator. Example: "12,345.67" gives "." and ",", and "12.345,67" gives "," and
            // ".". Only one character is taken in each case.
            decimal anyDecimalToFormat = 12345.67M;
            string formatNo = anyDecimalToFormat.ToString("N2", App.AppNumberCultureInfo);  // 12.345,67   or	12,345.67

            // decimal	Separator	Same as App.AppNumberCultureInfo.NumberFormat.NumberDecimalSeparator (string)
            if (App.AppDecimalSeparator != "*")
            {
                // A configured value other than "*" is used exactly as given, whatever the culture
                // says.
                decimalSeparator = App.AppDecimalSeparator;
            }
            else
            {
                int fromIndex = formatNo.IndexOf('5'); // the digit 5 is followed by the decimal separator
                decimalSeparator = formatNo.Substring(fromIndex + 1, 1);
            }

            // thousand	Separator	Same as App.AppNumberCultureInfo.NumberFormat.NumberGroupSeparator (string)
            if (App.AppThousandSeparator != "*")
            {
                thousandSeparator = App.AppThousandSeparator;
            }
            else
            {
                int fromIndex = formatNo.IndexOf('2'); // the digit 2 is followed by the thousand separator
                thousandSeparator = formatNo.Substring(fromIndex + 1, 1);
            }
        }

        /// <summary>
        /// Any XML whose root element is named "Root" counts as success. Otherwise the Status
        /// attribute, upper-cased, must equal SendDocument_OK. A missing Status reads as empty, and
        /// every listed error code, any other status and unparsable XML all return false.
        /// </summary>
        public static bool ParseOnlineResponse(string responseString)
        {
            try
            {
                XElement answerXDoc = XElement.Parse(responseString);
                if (answerXDoc.Name.LocalName == "Root")
                {
                    return true;
                }
                string requestStatus = ReadRegAttributeString(answerXDoc, "Status", string.Empty);
                switch (requestStatus.ToUpper())
                {
                    case SendDocument_OK:
                        return true;

                    case "SET-NOT-FOUND":
                    case "REQ-MALFORMED":
                    case "SET-WRONG-STATUS":
                    case "EXP-WRONG-STATUS":
                    case "MIL-WRONT-STATUS":
                    case "EXP-IN-SETTLEMENT":
                    case "MIL-IN-SETTLEMENT":
                        return false;

                    default:
                        return false;
                }

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expects "latitude,longitude" with '.' decimals, parsed with the invariant culture.
        /// Example: "55.67,12.56" gives {55.67, 12.56}. Anything that does not split into exactly
        /// two parts, either part equal to "NaN" in any case, or a parse error gives {0, 0}. A
        /// comma-decimal string such as "55,67,12,56" splits into four parts and also gives {0, 0}.
        /// The array always has two elements.
        /// </summary>
        public static double[] GetLatitudLontitudFromString(string geoCoordinate)
        {
            double latitud = 0;
            double longitud = 0;
            try
            {
                char[] delimiters = new char[] { ',' };
                string[] latitudLongitudStrings = geoCoordinate.Split(delimiters);
                if (latitudLongitudStrings != null && latitudLongitudStrings.Count() == 2)
                {
                    if (latitudLongitudStrings[0].ToUpper() != "NAN" && latitudLongitudStrings[1].ToUpper() != "NAN")
                    {
                        latitud = Convert.ToDouble(latitudLongitudStrings[0], CultureInfo.InvariantCulture);
                        longitud = Convert.ToDouble(latitudLongitudStrings[1], CultureInfo.InvariantCulture);
                        if (latitud == Double.NaN || longitud == Double.NaN)
                        {
                            latitud = 0;
                            longitud = 0;
                        }
                    }
                }
            }
            catch
            {
                latitud = 0;
                longitud = 0;
            }
            double[] result = { latitud, longitud };
            return result;
        }

        // number of decimals should follow the currency in expense
        //		Example :	JPY => 0	normal=> 2	BHD = 3

        public static string FormatDouble(double value, int numberOfDecimals, bool formatAsAmount, CultureInfo cult)
        {
            // Builds a custom format string: "0", or "0,0" when formatAsAmount is set and value is
            // at least 1000, followed by "." and one zero per decimal. Example: 1234.5 with two
            // decimals gives "0,0.00", which is "1,234.50" in an English culture. Negative amounts
            // never get grouping, and zero decimals omits the point and rounds.
            bool first = true;
            string formatString = (formatAsAmount && value >= 1000) ? "0,0" : "0";
            for (int i = 0; i < numberOfDecimals; i++)
            {
                if (first)
                {
                    first = false;
                    formatString += ".";
                }
                formatString += "0";
            }
            return value.ToString(formatString, cult);
        }

        /// <summary>
        /// Finds DecimalSeparator in the string. With no separator the result is 0. If the digits
        /// after it parse to zero the result is also 0; otherwise it is the count of all characters
        /// after the separator, trailing zeros included. Example with ".": "12.50" gives 2, "12.00"
        /// gives 0 and "12.05" gives 2. "12." has an empty fraction, which throws and gives 2.
        /// </summary>
        public static int GetNumberOfDecimals(string numberStr)
        {
            int decimalIndex = numberStr.IndexOf(DecimalSeparator);
            if (decimalIndex == -1)
            {
                return 0;
            }
            if (decimalIndex < 0)
            {
                return 2;
            }

            int noOfDecimals;
            int stringLength = numberStr.Length;
            try
            {
                double fractPart = Convert.ToDouble(numberStr.Substring(decimalIndex + 1));
                noOfDecimals = (fractPart == 0) ? 0 : stringLength - (decimalIndex + 1);
            }
            catch
            {
                noOfDecimals = 2;
            }

            return noOfDecimals;
        }

        /// <summary>
        /// Splits the value's current-culture text on '.' or ','. Example: 3.125 gives "3.125" and
        /// so 3, and 5 gives 0. Text with no separator, such as "1E-05", and text with more than
        /// two parts also give 0.
        /// </summary>
        public static int GetNumberOfDecimals(double value)
        {
            char[] delimiters = new char[] { '.', ',' };
            try
            {
                string[] strValues = value.ToString().Split(delimiters);
                if (strValues == null || ((strValues != null && strValues.Count() == 1)))
                {
                    return 0;
                }
                if (strValues != null && strValues.Count() == 2)
                {
                    return strValues[1].Length;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Searches the reminder, submitted, sent and approved lists in that order. It returns the
        /// description of the first settlement whose ExpenseId matches, or an empty string when
        /// none does.
        /// </summary>
        public static string GetSettlementDescription(Guid settlementGuid)
        {
            string settlementDescription;

            foreach (Expense xpns in App.ExpensesFolder.reminderList)
            {
                if (xpns.IsSettlement && xpns.ExpenseId == settlementGuid)
                {
                    settlementDescription = xpns.Description;
                    return settlementDescription;
                }
            }

            foreach (Expense xpns in App.ExpensesFolder.submittedList)
            {
                if (xpns.IsSettlement && xpns.ExpenseId == settlementGuid)
                {
                    settlementDescription = xpns.Description;
                    return settlementDescription;
                }
            }

            foreach (Expense xpns in App.ExpensesFolder.sentList)
            {
                if (xpns.IsSettlement && xpns.ExpenseId == settlementGuid)
                {
                    settlementDescription = xpns.Description;
                    return settlementDescription;
                }
            }

            foreach (Expense xpns in App.ExpensesFolder.approvedList)
            {
                if (xpns.IsSettlement && xpns.ExpenseId == settlementGuid)
                {
                    settlementDescription = xpns.Description;
                    return settlementDescription;
                }
            }


            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the shared lookup list only when the expenses folder and its reminder list
        /// exist. Submitted settlements are added first, then reminder settlements. Each entry
        /// holds three strings: the joined field values, the description, and the expense id.
        /// </summary>
        public static void SetSettlementLookupValues()
        {
            if (App.ExpensesFolder != null)
            {
                if (App.ExpensesFolder.reminderList != null)
                {
                    settlementLookupValues.Clear();
                    foreach (Expense xpns in App.ExpensesFolder.submittedList)
                    {
                        if (xpns.IsSettlement)
                        {
                            string settlementValuesString = string.Empty;
                            // The flag stays true until the first value is appended. From then on
                            // seperatorStr is ", ". Example: fields with "x", "" and "y" produce
                            // "x, y", because empty and unconfigured fields are skipped without
                            // adding a separator.
                            bool isSeparator = true;
                            string seperatorStr = string.Empty;
                            foreach (KeyValuePair<string, string> nameValue in xpns.dynFieldValues)
                            {
                                if (!string.IsNullOrEmpty(nameValue.Value) && xpns.IsFieldConfigured(nameValue.Key))
                                {
                                   
                                    if (!isSeparator)
                                    {
                                        seperatorStr = ", ";
                                    }
                                    // In this submitted-list loop only Date fields are
                                    // reformatted. DateTime values are appended as stored, unlike
                                    // in the reminder loop below.
                                    if (GetFieldType(nameValue.Key) == (int)DynamicFieldType.Date)
                                    {
                                        settlementValuesString = settlementValuesString + seperatorStr + xpns.FormatDateForListCell(nameValue.Value);
                                    }
                                    else
                                    {
                                        settlementValuesString = settlementValuesString + seperatorStr + nameValue.Value;
                                    }
                                    isSeparator = false;
                                }
                            }
                            settlementLookupValues.Add(new string[] { settlementValuesString, xpns.Description, xpns.ExpenseId.ToString() });

                        }
                    }
                    foreach (Expense xpns in App.ExpensesFolder.reminderList)
                    {
                        if (xpns.IsSettlement)
                        {
                            string settlementValuesString = string.Empty;
                            bool isSeparator = true;
                            string seperatorStr = string.Empty;
                            foreach (KeyValuePair<string, string> nameValue in xpns.dynFieldValues)
                            {
                                if (!string.IsNullOrEmpty(nameValue.Value) && xpns.IsFieldConfigured(nameValue.Key))
                                {
                                    
                                    if (!isSeparator)
                                    {
                                        seperatorStr = ", ";
                                    }
                                    if (GetFieldType(nameValue.Key) == (int)DynamicFieldType.Date)
                                    {
                                        settlementValuesString = settlementValuesString + seperatorStr + xpns.FormatDateForListCell(nameValue.Value);
                                    }
                                    else if (GetFieldType(nameValue.Key) == (int)DynamicFieldType.DateTime)
                                    {
                                        settlementValuesString = settlementValuesString + seperatorStr + xpns.FormatDateTimeForListCell(nameValue.Value);
                                    }
                                    else
                                    {
                                        settlementValuesString = settlementValuesString + seperatorStr + nameValue.Value;
                                    }
                                    isSeparator = false;
                                }
                            }
                            settlementLookupValues.Add(new string[] { settlementValuesString, xpns.Description, xpns.ExpenseId.ToString() });

                        }
                    }

                }
            }
        }

        /// <summary>
        /// Rebuilds the list on every call and returns the shared list itself. A reference kept by
        /// a caller is cleared and refilled the next time this runs.
        /// </summary>
        public static IList<string[]> GetSettlementLookupValues()
        {
            SetSettlementLookupValues();
            return settlementLookupValues;
        }

        // Currency
        public static double GetDoubleValueFromString(this string valueStr)
        {
            // Rewrites the string to match DecimalSeparator, then parses it with the app number
            // culture, or the current culture if reading that throws. With ".": "1,234.56" has its
            // point after the comma, so the commas are dropped to give "1234.56", while "12,5"
            // becomes "12.5". With ",": every point becomes a comma. Empty input and parse
            // failures return 0.
            double valueDouble = 0;
            if (!string.IsNullOrEmpty(valueStr))
            {
                try
                {
                    CultureInfo culture;
                    try
                    {
                        culture = App.AppNumberCultureInfo;
                    }
                    catch
                    {
                        culture = CultureInfo.CurrentCulture;
                    }
                    int posValueComma = valueStr.LastIndexOf(',');
                    int posValuePoint = valueStr.LastIndexOf('.');
                    if (posValueComma >= 0 && DecimalSeparator == ".")
                    {
                        valueStr = (posValuePoint > posValueComma) ? valueStr.Replace(",", "") : valueStr.Replace(',', '.');
                    }
                    else if (posValuePoint >= 0 && DecimalSeparator == ",")
                    {
                        valueStr = valueStr.Replace('.', ',');
                    }
                    valueDouble = Convert.ToDouble(valueStr, culture);
                    return valueDouble;
                }
                catch
                {
                    return valueDouble;
                }
            }
            else
            {
                return valueDouble;
            }
        }

        /// <summary>
        /// On Android, the input may contain the app's separators. If both are present, every
        /// thousand separator is removed and the rest is parsed with the local culture. Otherwise
        /// the decimal separator is turned into '.' and the text is parsed invariantly. Example
        /// with "," and ".": "1,234.5" becomes "1234.5". On Android the useInvariantCulture flag is
        /// not consulted. Empty input and failures return 0.
        /// </summary>
        public static double GetDoubleFromString(string valueStr, bool useInvariantCulture = false)
        {
            double valueDouble = 0;
            if (!string.IsNullOrEmpty(valueStr))
            {
                try
                {
                    // because currenttly the app is run on Andoid machine - Numeric entry can return the amount string with the devision symbols 
                    // use tempory solution to fix on android machine					
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        // Reading ThousandSeparator and DecimalSeparator fills both on first use,
                        // so this works before UpdateAmountSeparators has been called directly.
                        int posValueDivThousand = valueStr.IndexOf(ThousandSeparator);
                        int posValueDivDecimal = valueStr.IndexOf(DecimalSeparator);
                        if (posValueDivThousand >= 0 && posValueDivDecimal >= 0)
                        {
                            // has both Devision Symbols
                            do
                            {
                                // The loop removes one separator per pass and searches again, so
                                // "1,234,567.8" loses both commas.
                                valueStr = valueStr.Remove(posValueDivThousand, 1);
                                posValueDivThousand = valueStr.IndexOf(ThousandSeparator);
                            }
                            while (posValueDivThousand >= 0);

                            valueDouble = Convert.ToDouble(valueStr, App.AppLocalCultureInfo);
                        }
                        else
                        {
                            if (posValueDivDecimal >= 0)
                            {
                                valueStr = valueStr.Replace(DecimalSeparator, "."); // this string is formated as InvariantCulture so replace separator with point
                            }
                            valueDouble = Convert.ToDouble(valueStr, CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        CultureInfo culture;
                        try
                        {
                            culture = useInvariantCulture ? CultureInfo.InvariantCulture : App.AppNumberCultureInfo;
                        }
                        catch
                        {
                            culture = CultureInfo.CurrentCulture;
                        }
                        valueDouble = Convert.ToDouble(valueStr, culture);
                    }
                    return valueDouble;
                }
                catch
                {
                    return valueDouble;
                }
            }
            else
            {
                return valueDouble;
            }
        }

        /// <summary>
        /// Only names without an extension are probed. Each allowed image extension is appended in
        /// list order, and the first name that exists is returned. Names that already have an
        /// extension, or that match no file, give null.
        /// </summary>
        public static async Task<string> IsImageAttachmentExist(string attachmentFilename)
        {
            if (string.IsNullOrEmpty(Path.GetExtension(attachmentFilename)))
            {
                foreach (string imageExt in AllowedImageExtensionList)
                {
                    string attachmentFNWithExt = attachmentFilename + imageExt;
                    if (FileHelper.ExistsAsync(attachmentFNWithExt))
                        return attachmentFNWithExt;
                }
            }
            return null;
        }

        /// <summary>
        /// A name starting with "EXP" in any case and longer than 40 characters is expected to
        /// carry a 36-character guid right after the prefix. That guid is swapped for a new one,
        /// every occurrence of it in the name. Example: "EXP" plus a guid plus ".jpg" (43
        /// characters) keeps its form with a fresh guid. Any other name, such as "photo.jpg",
        /// becomes "EXP", a new guid, then the name. An exception returns the input unchanged.
        /// </summary>
        public static string GenerateNewDocumentFilename(string filename)
        {
            try
            {
                string newFilename;
                if (filename.ToUpper().StartsWith("EXP") && filename.Length > 40)
                {
                    // Guid.ToString() without a format is the 36-character hyphenated form. That
                    // matches this slice, so names produced here can be regenerated the same way.
                    string oldGuid = filename.Substring(3, 36); // Get the guid and replace with new guid
                    Guid templateExpenseGuid = Guid.Empty;
                    if (Guid.TryParse(oldGuid, out templateExpenseGuid))
                    {
                        newFilename = filename.Replace(oldGuid, Guid.NewGuid().ToString());
                    }
                    else
                    {
                        // There is no guid => add guid
                        newFilename = "EXP" + Guid.NewGuid().ToString() + filename;
                    }
                }
                else
                {
                    newFilename = "EXP" + Guid.NewGuid().ToString() + filename;
                }
                return newFilename;
            }
            catch (Exception)
            {
                return filename;
            }
        }

        public static bool IsImageFile(string filename)
        {
            // The extension returned by Path.GetExtension keeps its leading dot and is lower-cased
            // before the lookup, so ".JPG" and ".jpg" match the same entry.
            string extension = Path.GetExtension(filename);
            return AllowedImageExtensionList.Contains(extension.ToLower());
        }

        public static bool IsImageFileFromFileExtension(string fileExtension)
        {
            return AllowedImageExtensionList.Contains(fileExtension.ToLower());
        }

        public static bool IsAllowedDocumentFile(string filename)
        {
            string extension = Path.GetExtension(filename);
            return AllowedDocumentExtensionList.Contains(extension.ToLower());
        }

        /// <summary>
        /// True only for a ".thm" extension in any case. A name without an extension gives false.
        /// </summary>
        public static bool IsImageThumbnail(string filename)
        {
            string extension = Path.GetExtension(filename);
            return (!string.IsNullOrEmpty(extension) && extension.ToLower() == ".thm" ? true : false);
        }

        public static void CreateSubtitleLabel(Label labelSubtitle)
        {
            // Shows the company name with one leading space, or an empty label when there is no
            // company name. The label is made visible either way.
            string companyLabelString = (string.IsNullOrEmpty(CurrentCompanyName)) ? string.Empty : " " + CurrentCompanyName;

            labelSubtitle.BackgroundColor = SubTitleColor();
            labelSubtitle.TextColor = TitleTextColor();
            labelSubtitle.IsVisible = true;
            labelSubtitle.Text = companyLabelString;
            // iOS uses a fixed height of 21. Other platforms take their height from
            // ImageFilenameLengthOld.
            labelSubtitle.HeightRequest = (DeviceInfo.Platform == DevicePlatform.iOS) ? 21 : ImageFilenameLengthOld;

            // Outside iOS the size is 18 × (1 − RelatedDensity). Example: RelatedDensity 0.1 gives
            // 16.2. The font shrinks as the density value grows.
            double handleFontSizeOnNewDevice = 18 - 18 * App.RelatedDensity;
            labelSubtitle.FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? Device.GetNamedSize(NamedSize.Medium, labelSubtitle) : handleFontSizeOnNewDevice;
        }

        public static void CreateTitleHeader(string labelString, Label labelHeader)
        {
            labelHeader.BackgroundColor = HeadTitleColor();
            labelHeader.TextColor = TitleTextColor();
            labelHeader.VerticalOptions = DeviceInfo.Platform == DevicePlatform.iOS ? LayoutOptions.EndAndExpand : LayoutOptions.End;

            // Same scaling as the subtitle, but from 28. Example: RelatedDensity 0.1 gives 25.2.
            // iOS uses the Large named size instead.
            double handleFontSizeOnNewDevice = 28 - 28 * App.RelatedDensity;
            labelHeader.FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? Device.GetNamedSize(NamedSize.Large, labelHeader) : handleFontSizeOnNewDevice;

            labelHeader.Text = labelString + "                                                                                                                      "; // extra space need for both iOS and Android
        }

        public static ImageSource GetPaperClipImageSource()
        {
            return ImageSource.FromFile("attachment_darkblue.png");
        }

        public static ImageSource GetJustAddedImageSource()
        {
            return ImageSource.FromFile("just_added.png"); // synchronous
        }

        /// <summary>
        /// Fixed RGB colors shared by the title and subtitle helpers above. Each call creates a new
        /// Color value.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color HeadTitleColor()
        {
            return Microsoft.Maui.Graphics.Color.FromRgb(11, 64, 112);
        }

        public static Microsoft.Maui.Graphics.Color SubTitleColor()
        {
            return Microsoft.Maui.Graphics.Color.FromRgb(23, 142, 239);
        }

        public static Microsoft.Maui.Graphics.Color GroupHeaderColor()
        {
            // The group header grey is slightly lighter on iOS than on other platforms.
            return (DeviceInfo.Platform == DevicePlatform.iOS) ? Microsoft.Maui.Graphics.Color.FromRgb(234, 234, 234) : Microsoft.Maui.Graphics.Color.FromRgb(225, 225, 225);
        }

        public static Microsoft.Maui.Graphics.Color TitleTextColor()
        {
            return Microsoft.Maui.Graphics.Colors.White;
        }

        public static Microsoft.Maui.Graphics.Color CellDetailTextColor()
        {
            return Microsoft.Maui.Graphics.Color.FromRgb(160, 160, 160);
        }

        /// <summary>
        /// The match against the eight per-diem detail constants is exact and case-sensitive. Any
        /// other name returns false.
        /// </summary>
        public static bool PerDiemDetailFieldIsImportant(string fieldName)
        {
            switch (fieldName)
            {
                case PerDiemDetailAccommodation_Def:
                case PerDiemDetailEntertainment_Def:
                case PerDiemDetailBreakfast_Def:
                case PerDiemDetailTransport_Def:
                case PerDiemDetailAccommodationType_Def:
                case PerDiemDetailLunch_Def:
                case PerDiemDetailDinner_Def:
                case PerDiemDetailDrinks_Def:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Names are compared ignoring case under the current culture. In addition, the settlement
        /// departure and return date-time names count as present when the page has the matching
        /// per-diem field, checked against the upper-cased page field name.
        /// </summary>
        public static bool FieldBelongsToPage(int belongsToType, string fieldName)
        {
            IList<FieldDefinition> fields = GetPageFields(belongsToType);
            foreach (FieldDefinition field in fields)
            {
                if (field.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                if (fieldName == SettlementDepartureDateTime_Def && field.FieldName.ToUpper() == PerDiemDepartureDateTime_Def)
                {
                    return true;
                }
                if (fieldName == SettlementReturnDateTime_Def && field.FieldName.ToUpper() == PerDiemReturnDateTime_Def)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first field whose name matches exactly, with case counting. If there is no
        /// match, or the page type is unknown, the exception thrown by First is swallowed and null
        /// is returned.
        /// </summary>
        public static FieldDefinition GetPageField(string fieldName, int belongsToType)
        {
            IList<FieldDefinition> fields = GetPageFields(belongsToType);
            FieldDefinition requiredField = null;
            try
            {
                requiredField = fields.First(x => x.FieldName == fieldName);
            }
            catch
            {
            }
            return requiredField;
        }

        /// <summary>
        /// Returns the shared static lists themselves, not copies, so changes made by a caller
        /// affect every reader. An unknown page type gives null.
        /// </summary>
        public static IList<FieldDefinition> GetPageFields(int belongsToType)
        {
            switch (belongsToType)
            {
                case (int)DynamicFieldBelongTo.Mileage: return mileagePageFields;
                case (int)DynamicFieldBelongTo.Expense: return expensePageFields;
                case (int)DynamicFieldBelongTo.Settlement: return settlementPageFields;
                case (int)DynamicFieldBelongTo.PerDiem: return perDiemPageFields;
                case (int)DynamicFieldBelongTo.PerDiemDetail: return perDiemDetailPageFields;
                default: return null;
            }
        }

        /// <summary>
        /// An unknown page type gives false instead of a null list.
        /// </summary>
        public static bool HavePageFields(int belongsToType)
        {
            switch (belongsToType)
            {
                case (int)DynamicFieldBelongTo.Mileage: return mileagePageFields.Any(); // Check if the list is not empty
                case (int)DynamicFieldBelongTo.Expense: return expensePageFields.Any();
                case (int)DynamicFieldBelongTo.Settlement: return settlementPageFields.Any();
                case (int)DynamicFieldBelongTo.PerDiem: return perDiemPageFields.Any();
                case (int)DynamicFieldBelongTo.PerDiemDetail: return perDiemDetailPageFields.Any();
                default: return false;
            }
        }

        /// <summary>
        /// global:: names the enum because the class's own DistanceUnit property has the same name.
        /// Any value other than Miles falls back to the kilometre caption.
        /// </summary>
        public static string GetDistanceUnitCaption(int distanceUnitEnum)
        {
            switch (distanceUnitEnum)
            {
                case (int)global::ZennoRa.DistanceUnit.Kilometers:
                    return DalrodexResources.TravelDistanceUnit_Km;
                case (int)global::ZennoRa.DistanceUnit.Miles:
                    return DalrodexResources.TravelDistanceUnit_Miles;
                default:
                    return DalrodexResources.TravelDistanceUnit_Km;
            }
        }

    }
}
