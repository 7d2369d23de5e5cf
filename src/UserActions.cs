/*
 * Records user activity as semicolon-separated lines in two per-company log files and uploads the
 * main file to a web API. Each writer builds a line from DataStructure values and device details
 * cached in static fields, then appends it to a shared static buffer. It passes the whole buffer
 * to FileHelper.AddTextAsync and clears the buffer only when that call returns true, so a line
 * that failed to write goes out again with the next one. The "NoSave" writers only add to a buffer
 * and leave the file write to a later writer. AllowLoginWrite links the writers: WriteLogin runs
 * only while it is true or when forced, and most other writers set it. SendActivityLog reads the
 * main file and deletes it once the server reply shows it was taken.
 */
using ZennoRa.Interface;
using ZennoRa.Services;
using System.Globalization;

namespace ZennoRa
{
    /// <summary>
    /// All members are static, so the two line buffers and the cached device details last for the
    /// whole process and are shared by every caller.
    /// </summary>
    static class UserActions
    {
        // Activity Codes
        internal const string ActivityCode_Login = "LOGIN";
        /// <summary>
        /// The writers below type these codes in as literal strings with the same text rather than
        /// reading the constants, so a change here does not reach the log lines.
        /// </summary>
        internal const string ActivityCode_Logout = "LOGOUT";

        #region Google Activity Constants
        /// <summary>
        /// Codes for the Google log lines; WriteLogAutoCompleteNoSave, WriteLogStaticMap and
        /// WriteLogAddressDetail write the same text as literals.
        /// </summary>
        internal const string ActivityCode_GoogleAutoComplete = "AUTOCOMPLETE";

        internal const string ActivityCode_GoogleStaticMap = "STATICMAP";

        internal const string ActivityCode_GoggleDetails = "ADDRESSDETAILS";
        #endregion

        /// <summary>
        /// The same text that WriteSaveNoConnection writes into the code field of its line.
        /// </summary>
        internal const string ActivityCode_SaveNoConnection = "SAVE_NOCONNECTION";

        // File Name
        internal const string activityLogFileName = "UserActivities.txt";

        /// <summary>
        /// Base of the Google log file name; GoogleActivityLogFileName adds the company guid and an
        /// .xml suffix.
        /// </summary>
        internal const string googleActivityLogFileName = "GoogleActivities.txt";
        // Save Log Is Active
        internal static bool SaveLogIsActive = true;

        /// <summary>
        /// Off by default, so every Google writer, including the flush in SaveLogGoogleActivities,
        /// does nothing until something sets it to true.
        /// </summary>
        internal static bool SaveGoogleLogIsActive = false;

        // Maximum length send log
        internal static int SendLength = 150;

        // Allow Login
        internal static bool AllowLoginWrite = true;

        /// <summary>
        /// Pending lines for the main activity log. Writers append to it and clear it only after a
        /// successful file write, so after a failed write it holds several lines, which the next
        /// writer passes to the file together.
        /// </summary>
        internal static string activityLine = string.Empty;

        /// <summary>
        /// Pending lines for the Google log, handled like activityLine; the autocomplete writer
        /// only adds to it, and a later Google writer or SaveLogGoogleActivities writes it out.
        /// </summary>
        internal static string googleActivityLine = string.Empty;

        /// <summary>
        /// Backing fields for the lazy properties below. Empty means not yet read, so if the source
        /// returns empty or null, it is asked again on every access.
        /// </summary>
        internal static string installationId = string.Empty;

        internal static string deviceModel = string.Empty;

        internal static string deviceManufacturer = string.Empty;

        internal static string deviceOsVersion = string.Empty;

        internal static string deviceName = string.Empty;

        /// <summary>
        /// Backing field for DeviceInstallationService; it stays null until the resolve returns an
        /// instance.
        /// </summary>
        internal static IDeviceInstallationService _deviceInstallationService;
        /// <summary>
        /// Resolves the service from ServiceContainer on first use and keeps it; while the resolve
        /// yields null, each access tries again.
        /// </summary>
        internal static IDeviceInstallationService DeviceInstallationService
        {
            get {
                return _deviceInstallationService ??= ServiceContainer.Resolve<IDeviceInstallationService>(); }
        }

        /// <summary>
        /// The null-conditional call leaves installationId null when no service is available, and
        /// the next access then retries.
        /// </summary>
        internal static string InstallationId
        {
            get
            {
                if (string.IsNullOrEmpty(installationId))
                {
                    installationId = DeviceInstallationService?.GetDeviceId();
                }

                return installationId;
            }
        }


        /// <summary>
        /// Cached from DeviceInfo.Name the first time that value is non-empty.
        /// </summary>
        internal static string DeviceName
        {
            get
            {
                if (string.IsNullOrEmpty(deviceName))
                {
                    deviceName = Microsoft.Maui.Devices.DeviceInfo.Name;
                }
                return deviceName;
            }
        }

        /// <summary>
        /// On iOS the raw model identifier is turned into a readable name by IosMappingNameModel
        /// before caching, for example "iPhone14,7" becomes "iPhone 14"; on other platforms the
        /// value is stored as reported.
        /// </summary>
        internal static string DeviceModel
        {
            get {
                if (string.IsNullOrEmpty(deviceModel)){
                    deviceModel = IosMappingNameModel(Microsoft.Maui.Devices.DeviceInfo.Model);
                }
                return deviceModel;
            }
        }



        /// <summary>
        /// Cached manufacturer, joined to DeviceModel by a space to form the device field of each
        /// main log line.
        /// </summary>
        internal static string DeviceManufacturer
        {
            get {
                if (string.IsNullOrEmpty(deviceManufacturer)) {
                    deviceManufacturer = Microsoft.Maui.Devices.DeviceInfo.Manufacturer;
                }
                return deviceManufacturer;
            }
        }

        /// <summary>
        /// Cached DeviceInfo.VersionString, written as the last field of each main log line.
        /// </summary>
        internal static string DeviceOsVersion
        {
            get{
                if (string.IsNullOrEmpty(deviceOsVersion)) {
                    deviceOsVersion = Microsoft.Maui.Devices.DeviceInfo.VersionString;
                }
                return deviceOsVersion;
            }
        }

        /// <summary>
        /// The company guid goes between the base name and .xml, giving one file per company; a
        /// guid of abc gives "UserActivities.txtabc.xml". The name is rebuilt on each read, so a
        /// change of DataStructure.WebCompanyGuid switches files at once.
        /// </summary>
        public static string ActivityLogFileName
        {
            get {
                return activityLogFileName + DataStructure.WebCompanyGuid + ".xml";
            }
        }

        /// <summary>
        /// Built the same way as ActivityLogFileName, from the Google base name.
        /// </summary>
        public static string GoogleActivityLogFileName
        {
            get {
                return googleActivityLogFileName + DataStructure.WebCompanyGuid + ".xml";
            }
        }

        /// <summary>
        /// Writes nothing when the code, the user id or the company guid is empty. A null details
        /// value is logged as an empty field. Unlike the other writers, this one does not catch
        /// exceptions from the file append. It clears the buffer only when the append succeeds.
        /// </summary>
        public static async Task WriteActivity(string code, string details)
        {
            if (!string.IsNullOrEmpty(code)
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {

                string myDeviceComputerName = DeviceManufacturer + " " + DeviceModel;
                details = string.IsNullOrEmpty(details) ? string.Empty : details;
                // UTC time formatted with the invariant culture (month/day/year and 24-hour time),
                // so the text does not change with the device locale; every writer uses the same
                // pattern.
                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                // Eight fields, each followed by a semicolon except the last, which ends with a
                // newline: user id, code, time, details, app version, installation id,
                // manufacturer and model, OS version.
                activityLine += (DataStructure.AppUserId + ";"
                            + code + ";"
                            + time + ";"
                            + details + ";"
                            + ZennoRa.App.AppVersionNumber + ";"
                            + InstallationId + ";"
                            + myDeviceComputerName + ";"
                            + DeviceOsVersion + "\n"); 
                // The whole buffer goes to the file, so earlier lines left over from a failed
                // write are written along with this one.
                if (await FileHelper.AddTextAsync(ActivityLogFileName, activityLine))
                {
                    activityLine = string.Empty;
                }
                // Set even when the write returned false, so a following WriteLogin without
                // forceLogin writes nothing until another writer sets the flag back to true.
                AllowLoginWrite = false;
            }
        }

        /// <summary>
        /// Buffers and writes a SAVE_NOCONNECTION line without checking SaveLogIsActive, the user
        /// id or the company guid, so a line is written even when those are off or empty; any
        /// exception from the write is swallowed.
        /// </summary>
        public static async Task WriteSaveNoConnection()
        {
            string myDeviceComputerName = DeviceManufacturer + " " + DeviceModel;

            // Any platform other than iOS is reported as Android here.
            string details = ((Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS") ? "iOS - Save No Connection" : "Android - Save No Connection");

            string time =  DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
            activityLine += (DataStructure.AppUserId + ";"
                        + "SAVE_NOCONNECTION" + ";"
                        + time + ";"
                        + details + ";"
                        + ZennoRa.App.AppVersionNumber + ";"
                        + InstallationId + ";"
                        + myDeviceComputerName + ";"
                        + DeviceOsVersion + "\n"); 

            bool writeOK = false;
            try
            {
                writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
            }
            catch { }
            // On a false result or an exception, the line stays in activityLine and is retried by
            // the next writer.
            if (writeOK)
            {
                activityLine = string.Empty;
            }

            // Re-enables WriteLogin whether or not the write succeeded.
            AllowLoginWrite = true;

        }

        /// <summary>
        /// Writes a LOGIN line only while logging is active, AllowLoginWrite is true or forceLogin
        /// is set, and both the user id and the company guid are present. Afterwards
        /// AllowLoginWrite is false, so repeated calls without forceLogin add just one line until a
        /// logout, save-no-connection or Google writer resets the flag.
        /// </summary>
        public static async Task WriteLogin(bool forceLogin = false)
        {
            if (SaveLogIsActive && (AllowLoginWrite || forceLogin)
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string myDeviceComputerName = DeviceManufacturer + " " + DeviceModel;

                // This platform test uses DeviceInfo.Platform, while the other writers compare
                // RuntimePlatform text; both report anything but iOS as Android.
                string details = ((Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS) ? "iOS - Login" : "Android - Login");

                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);

                activityLine +=(DataStructure.AppUserId  + ";"
                           + "LOGIN" + ";" 
                           + time + ";"
                           + details + ";" 
                           + ZennoRa.App.AppVersionNumber + ";"
                           + InstallationId + ";" 
                           + myDeviceComputerName + ";" 
                           + DeviceOsVersion + "\n"); 
                // The line and its time stamp are built before this wait, so with forceLogin the
                // logged time is about three seconds earlier than the write.
                if (forceLogin)
                {
                    await Task.Delay(3000);
                }

                bool writeOK = false;
                try
                {
                    writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
                }
                catch { }
                // On failure or exception the line stays buffered for the next writer.
                if (writeOK)
                {
                    activityLine = string.Empty;
                }

                // Blocks further non-forced logins regardless of the write result.
                AllowLoginWrite = false;
            }
        }

        /// <summary>
        /// Uses the same checks as WriteLogin except AllowLoginWrite. After the attempt it sets
        /// AllowLoginWrite to true, so the next WriteLogin call is written.
        /// </summary>
        public static async Task WriteLogout()
        {
            if (SaveLogIsActive
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string myDeviceComputerName = DeviceManufacturer + " " + DeviceModel;

                string details = (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS") ? "iOS - Logout" : "Android - Logout";

                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";"
                           + "LOGOUT" + ";"
                           + time + ";"
                           + details + ";"
                           + ZennoRa.App.AppVersionNumber + ";"
                           + InstallationId + ";"
                           + myDeviceComputerName + ";"
                           + DeviceOsVersion + "\n");

                bool writeOK = false;
                try
                {
                    writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
                }
                catch { }
                if (writeOK)
                {
                    activityLine = string.Empty;
                }

                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Builds the same LOGOUT line as WriteLogout but only adds it to activityLine, without
        /// writing the file or touching AllowLoginWrite; the line reaches the file with the next
        /// writer that writes the buffer.
        /// </summary>
        public static async Task WriteLogoutNoSave()
        {
            if (SaveLogIsActive
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string myDeviceComputerName = DeviceManufacturer + " " + DeviceModel;

                string details = (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS") ? "iOS - Logout" : "Android - Logout";

                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";"
                           + "LOGOUT" + ";"
                           + time + ";"
                           + details + ";"
                           + ZennoRa.App.AppVersionNumber + ";"
                           + InstallationId + ";"
                           + myDeviceComputerName + ";"
                           + DeviceOsVersion + "\n");
            }
        }

        /// <summary>
        /// Writes googleActivityLine to the Google log file when Google logging is on and the
        /// buffer is not empty, clearing the buffer only on success.
        /// </summary>
        public static async Task SaveLogGoogleActivities()
        {
            if (SaveGoogleLogIsActive && !string.IsNullOrEmpty(googleActivityLine))
            {
                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }
                // Also re-enables WriteLogin, as the other Google file writers do.
                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Adds an AUTOCOMPLETE line to googleActivityLine without writing it;
        /// SaveLogGoogleActivities or the next static-map or address-detail write puts it in the
        /// file.
        /// </summary>
        public static async Task WriteLogAutoCompleteNoSave()
        {
            if (SaveGoogleLogIsActive
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
              
                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);

                // Google lines have four fields: user id, code, time and an empty details field,
                // each followed by a semicolon, then a newline.
                googleActivityLine += (DataStructure.AppUserId + ";"
                           + "AUTOCOMPLETE" + ";"
                           + time + ";"
                           + "" + ";\n");

              
            }
        }

        /// <summary>
        /// Adds a STATICMAP line and writes the whole Google buffer, including any buffered
        /// autocomplete lines.
        /// </summary>
        public static async Task WriteLogStaticMap()
        {
            if (SaveGoogleLogIsActive
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);

                googleActivityLine += (DataStructure.AppUserId + ";"
                           + "STATICMAP" + ";"
                           + time + ";"
                           + "" + ";\n");

                // This write is not wrapped in a try, so an exception reaches the caller; the
                // buffer then keeps its lines.
                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }

                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Same as WriteLogStaticMap, with the ADDRESSDETAILS code.
        /// </summary>
        public static async Task WriteLogAddressDetail()
        {
            if (SaveGoogleLogIsActive
                && !string.IsNullOrEmpty(DataStructure.AppUserId)
                && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string time = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);

                googleActivityLine += (DataStructure.AppUserId + ";"
                           + "ADDRESSDETAILS" + ";"
                           + time + ";"
                           + "" + ";\n");

                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }

                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Returns the whole main log text, or an empty string when the file does not exist.
        /// </summary>
        public static async Task<string> ReadActivityLog()
        {
            if (FileHelper.ExistsAsync(ActivityLogFileName))
            {
                return await FileHelper.ReadTextAsync(ActivityLogFileName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes the main log file if present; activityLine is left as it is.
        /// </summary>
        public static async Task DeleteActivityLog()
        {
            if (FileHelper.ExistsAsync(ActivityLogFileName))
            {
                await FileHelper.DeleteFileAsync(ActivityLogFileName);
            }
        }

        /// <summary>
        /// Uploads the main log file and deletes it once the server reply shows it was taken. Every
        /// exception, whether from the read, the token, the request or the delete, is swallowed,
        /// and the file stays in place unless the delete already ran.
        /// </summary>
        public static async Task SendActivityLog()
        {
            if (FileHelper.ExistsAsync(ActivityLogFileName))
            {
                try
                {
                    string fileContent = await FileHelper.ReadTextAsync(ActivityLogFileName);
                    // Nothing is sent until the file holds more than SendLength characters, 150 by
                    // default; a file of exactly 150 characters waits for more lines.
                    if (fileContent != null && fileContent.Length > SendLength)
                    {
                        // Without a token no request is made and the file stays.
                        string token = await DataStructure.GetAccessToken();
                        if (!string.IsNullOrEmpty(token))
                        {
                            // The endpoint is the base URL, then /api/, the version, /company/,
                            // the company guid and /App/logs.
                            string url = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/logs";

                            string returnResult = await WebServiceHelper.WebSendActivityLogAsync(fileContent, url, token);

                            // The match is a case-sensitive substring test, so any reply text
                            // containing Accepted or Ok counts as success and the local file is
                            // deleted.
                            if (returnResult.Contains("Accepted") || returnResult.Contains("Ok"))
                            {
                                await DeleteActivityLog();
                            }
                        }
                    }
                }
                catch {}
            }
        }

        /// <summary>
        /// Google counterpart of ReadActivityLog.
        /// </summary>
        public static async Task<string> ReadGoogleActivityLog()
        {
            if (FileHelper.ExistsAsync(GoogleActivityLogFileName))
            {
                return await FileHelper.ReadTextAsync(GoogleActivityLogFileName);
            }
            return string.Empty;
        }

        /// <summary>
        /// Google counterpart of DeleteActivityLog; googleActivityLine is not cleared.
        /// </summary>
        public static async Task DeleteGoogleActivityLog()
        {
            if (FileHelper.ExistsAsync(GoogleActivityLogFileName))
            {
                await FileHelper.DeleteFileAsync(GoogleActivityLogFileName);
            }
        }

        /// <summary>
        /// Turns an iOS hardware identifier into a readable name with a chain of exact,
        /// case-sensitive string comparisons. On iOS an identifier with no match becomes "Internal
        /// Model Name " plus the identifier, so "iPhone99,1" gives "Internal Model Name
        /// iPhone99,1"; a null identifier gives "Internal Model Name ".
        /// </summary>
        private static string IosMappingNameModel(string internalName)
        {
            // Only iOS identifiers are mapped; the platform test compares RuntimePlatform text.
            if (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS")
            {
                // Simulator
                if (internalName == "i386")
                    return "iPhone Simulator";
                // These are architecture names rather than device identifiers, and all three give
                // the same simulator label.
                if (internalName == "x86_64")
                    return "iPhone Simulator";
                if (internalName == "arm64")
                    return "iPhone Simulator";
                // End Simulator

                //iPhone
                if (internalName == "iPhone1,1")
                    return "iPhone";
                if (internalName == "iPhone1,2")
                    return "iPhone 3G";
                if (internalName == "iPhone2,1")
                    return "iPhone 3GS";
                if (internalName == "iPhone3,1")
                    return "iPhone 4";
                if (internalName == "iPhone3,2")
                    return "iPhone 4 GSM Rev A";
                if (internalName == "iPhone3,3")
                    return "iPhone 4 CDMA";
                if (internalName == "iPhone4,1")
                    return "iPhone 4S";
                if (internalName == "iPhone5,1")
                    return "iPhone 5(GSM)";
                if (internalName == "iPhone5,2")
                    return "iPhone 5(GSM + CDMA)";
                if (internalName == "iPhone5,3")
                    return "iPhone 5C(GSM)";
                if (internalName == "iPhone5,4")
                    return "iPhone 5C(Global)";
                if (internalName == "iPhone6,1")
                    return "iPhone 5S(GSM)";
                if (internalName == "iPhone6,2")
                    return "iPhone 5S(Global)";
                if (internalName == "iPhone7,1")
                    return "iPhone 6 Plus";
                if (internalName == "iPhone7,2")
                    return "iPhone 6";
                if (internalName == "iPhone8,1")
                    return "iPhone 6s";
                if (internalName == "iPhone8,2")
                    return "iPhone 6s Plus";
                if (internalName == "iPhone8,4")
                    return "iPhone SE(GSM)";
                if (internalName == "iPhone9,1")
                    return "iPhone 7";
                if (internalName == "iPhone9,2")
                    return "iPhone 7 Plus";
                // A second identifier for the same model, so two codes return the same name.
                if (internalName == "iPhone9,3")
                    return "iPhone 7";
                if (internalName == "iPhone9,4")
                    return "iPhone 7 Plus";
                if (internalName == "iPhone10,1")
                    return "iPhone 8";
                if (internalName == "iPhone10,2")
                    return "iPhone 8 Plus";
                if (internalName == "iPhone10,3")
                    return "iPhone X Global";
                if (internalName == "iPhone10,4")
                    return "iPhone 8";
                if (internalName == "iPhone10,5")
                    return "iPhone 8 Plus";
                if (internalName == "iPhone10,6")
                    return "iPhone X GSM";
                if (internalName == "iPhone11,2")
                    return "iPhone XS";
                if (internalName == "iPhone11,4")
                    return "iPhone XS Max";
                if (internalName == "iPhone11,6")
                    return "iPhone XS Max Global";
                if (internalName == "iPhone11,8")
                    return "iPhone XR";

                //iPhone 11+
                if (internalName == "iPhone12,1")
                    return "iPhone 11";
                if (internalName == "iPhone12,3")
                    return "iPhone 11 Pro";
                if (internalName == "iPhone12,5")
                    return "iPhone 11 Pro Max";
                if (internalName == "iPhone12,8")
                    return "iPhone SE 2nd Gen";

                //iPhone 12
                if (internalName == "iPhone13,1")
                    return "iPhone 12 Mini";
                if (internalName == "iPhone13,2")
                    return "iPhone 12";
                if (internalName == "iPhone13,3")
                    return "iPhone 12 Pro";
                if (internalName == "iPhone13,4")
                    return "iPhone 12 Pro Max";

                //iPhone 13
                if (internalName == "iPhone14,2")
                    return "iPhone 13 Pro";
                if (internalName == "iPhone14,3")
                    return "iPhone 13 Pro Max";
                if (internalName == "iPhone14,4")
                    return "iPhone 13 Mini";
                if (internalName == "iPhone14,5")
                    return "iPhone 13";
                if (internalName == "iPhone14,6")
                    return "iPhone SE 3rd Gen";

                //iPhone 14
                if (internalName == "iPhone14,7")
                    return "iPhone 14";
                if (internalName == "iPhone14,8")
                    return "iPhone 14 Plus";
                if (internalName == "iPhone15,2")
                    return "iPhone 14 Pro";
                if (internalName == "iPhone15,3")
                    return "iPhone 14 Pro Max";

                //iPhone 15
                if (internalName == "iPhone15,4")
                    return "iPhone 15";
                if (internalName == "iPhone15,5")
                    return "iPhone 15 Plus";
                if (internalName == "iPhone16,1")
                    return "iPhone 15 Pro";
                if (internalName == "iPhone16,2")
                    return "iPhone 15 Pro Max";

                //iPhone 16
                if (internalName == "iPhone17,1")
                    return "iPhone 16 Pro";
                if (internalName == "iPhone17,2")
                    return "iPhone 16 Pro Max";
                if (internalName == "iPhone17,3")
                    return "iPhone 16";
                if (internalName == "iPhone17,4")
                    return "iPhone 16 Plus";
                //End iPhone

                //iPad
                if (internalName == "iPad1,1")
                    return "iPad";
                if (internalName == "iPad1,2")
                    return "iPad 3G";
                if (internalName == "iPad2,1")
                    return "2nd Gen iPad";
                if (internalName == "iPad2,2")
                    return "2nd Gen iPad GSM";
                if (internalName == "iPad2,3")
                    return "2nd Gen iPad CDMA";
                if (internalName == "iPad2,4")
                    return "2nd Gen iPad New Revision";
                if (internalName == "iPad3,1")
                    return "3rd Gen iPad";
                if (internalName == "iPad3,2")
                    return "3rd Gen iPad CDMA";
                if (internalName == "iPad3,3")
                    return "3rd Gen iPad GSM";
                // Order has no effect because every test is an exact match; iPad2,5 coming after
                // the iPad3 entries changes nothing.
                if (internalName == "iPad2,5")
                    return "iPad mini";
                if (internalName == "iPad2,6")
                    return "iPad mini GSM+LTE";
                if (internalName == "iPad2,7")
                    return "iPad mini CDMA+LTE";
                if (internalName == "iPad3,4")
                    return "4th Gen iPad";
                if (internalName == "iPad3,5")
                    return "4th Gen iPad GSM+LTE";
                if (internalName == "iPad3,6")
                    return "4th Gen iPad CDMA+LTE";
                if (internalName == "iPad4,1")
                    return "iPad Air(WiFi)";
                if (internalName == "iPad4,2")
                    return "iPad Air(GSM + CDMA)";
                if (internalName == "iPad4,3")
                    return "1st Gen iPad Air(China)";
                if (internalName == "iPad4,4")
                    return "iPad mini Retina(WiFi)";
                if (internalName == "iPad4,5")
                    return "iPad mini Retina(GSM+CDMA)";
                if (internalName == "iPad4,6")
                    return "iPad mini Retina(China)";
                if (internalName == "iPad4,7")
                    return "iPad mini 3(WiFi)";
                if (internalName == "iPad4,8")
                    return "iPad mini 3(GSM + CDMA)";
                if (internalName == "iPad4,9")
                    return "iPad Mini 3(China)";
                if (internalName == "iPad5,1")
                    return "iPad mini 4(WiFi)";
                if (internalName == "iPad5,2")
                    return "4th Gen iPad mini(WiFi+Cellular)";
                if (internalName == "iPad5,3")
                    return "iPad Air 2(WiFi)";
                if (internalName == "iPad5,4")
                    return "iPad Air 2(Cellular)";
                if (internalName == "iPad6,3")
                    return "iPad Pro(9.7 inch, WiFi)";
                if (internalName == "iPad6,4")
                    return "iPad Pro(9.7 inch, WiFi + LTE)";
                if (internalName == "iPad6,7")
                    return "iPad Pro(12.9 inch, WiFi)";
                if (internalName == "iPad6,8")
                    return "iPad Pro(12.9 inch, WiFi + LTE)";
                if (internalName == "iPad6,11")
                    return "iPad(2017)";
                if (internalName == "iPad6,12")
                    return "iPad(2017)";
                if (internalName == "iPad7,1")
                    return "iPad Pro 2nd Gen(WiFi)";
                if (internalName == "iPad7,2")
                    return "iPad Pro 2nd Gen(WiFi+Cellular)";
                if (internalName == "iPad7,3")
                    return "iPad Pro 10.5 - inch 2nd Gen";
                if (internalName == "iPad7,4")
                    return "iPad Pro 10.5 - inch 2nd Gen";
                if (internalName == "iPad7,5")
                    return "iPad 6th Gen(WiFi)";
                if (internalName == "iPad7,6")
                    return "iPad 6th Gen(WiFi+Cellular)";
                if (internalName == "iPad7,11")
                    return "iPad 7th Gen 10.2 - inch(WiFi)";
                if (internalName == "iPad7,12")
                    return "iPad 7th Gen 10.2 - inch(WiFi + Cellular)";
                if (internalName == "iPad8,1")
                    return "iPad Pro 11 inch 3rd Gen(WiFi)";
                if (internalName == "iPad8,2")
                    return "iPad Pro 11 inch 3rd Gen(1TB, WiFi)";
                if (internalName == "iPad8,3")
                    return "iPad Pro 11 inch 3rd Gen(WiFi+Cellular)";
                if (internalName == "iPad8,4")
                    return "iPad Pro 11 inch 3rd Gen(1TB, WiFi + Cellular)";
                if (internalName == "iPad8,5")
                    return "iPad Pro 12.9 inch 3rd Gen(WiFi)";
                if (internalName == "iPad8,6")
                    return "iPad Pro 12.9 inch 3rd Gen(1TB, WiFi)";
                if (internalName == "iPad8,7")
                    return "iPad Pro 12.9 inch 3rd Gen(WiFi+Cellular)";
                if (internalName == "iPad8,8")
                    return "iPad Pro 12.9 inch 3rd Gen(1TB, WiFi + Cellular)";
                if (internalName == "iPad8,9")
                    return "iPad Pro 11 inch 4th Gen(WiFi)";
                if (internalName == "iPad8,10")
                    return "iPad Pro 11 inch 4th Gen(WiFi+Cellular)";
                if (internalName == "iPad8,11")
                    return "iPad Pro 12.9 inch 4th Gen(WiFi)";
                if (internalName == "iPad8,12")
                    return "iPad Pro 12.9 inch 4th Gen(WiFi+Cellular)";
                if (internalName == "iPad11,1")
                    return "iPad mini 5th Gen(WiFi)";
                if (internalName == "iPad11,2")
                    return "iPad mini 5th Gen";
                if (internalName == "iPad11,3")
                    return "iPad Air 3rd Gen(WiFi)";
                if (internalName == "iPad11,4")
                    return "iPad Air 3rd Gen";
                if (internalName == "iPad11,6")
                    return "iPad 8th Gen(WiFi)";
                if (internalName == "iPad11,7")
                    return "iPad 8th Gen(WiFi+Cellular)";
                if (internalName == "iPad12,1")
                    return "iPad 9th Gen(WiFi)";
                if (internalName == "iPad12,2")
                    return "iPad 9th Gen(WiFi+Cellular)";
                if (internalName == "iPad14,1")
                    return "iPad mini 6th Gen(WiFi)";
                if (internalName == "iPad14,2")
                    return "iPad mini 6th Gen(WiFi+Cellular)";
                if (internalName == "iPad13,1")
                    return "iPad Air 4th Gen(WiFi)";
                if (internalName == "iPad13,2")
                    return "iPad Air 4th Gen(WiFi+Cellular)";
                if (internalName == "iPad13,4")
                    return "iPad Pro 11 inch 5th Gen";
                if (internalName == "iPad13,5")
                    return "iPad Pro 11 inch 5th Gen";
                if (internalName == "iPad13,6")
                    return "iPad Pro 11 inch 5th Gen";
                if (internalName == "iPad13,7")
                    return "iPad Pro 11 inch 5th Gen";
                if (internalName == "iPad13,8")
                    return "iPad Pro 12.9 inch 5th Gen";
                if (internalName == "iPad13,9")
                    return "iPad Pro 12.9 inch 5th Gen";
                if (internalName == "iPad13,10")
                    return "iPad Pro 12.9 inch 5th Gen";
                if (internalName == "iPad13,11")
                    return "iPad Pro 12.9 inch 5th Gen";
                if (internalName == "iPad13,16")
                    return "iPad Air 5th Gen(WiFi)";
                if (internalName == "iPad13,17")
                    return "iPad Air 5th Gen(WiFi+Cellular)";
                if (internalName == "iPad13,18")
                    return "iPad 10th Gen";
                if (internalName == "iPad13,19")
                    return "iPad 10th Gen";
                if (internalName == "iPad14,3")
                    return "iPad Pro 11 inch 4th Gen";
                if (internalName == "iPad14,4")
                    return "iPad Pro 11 inch 4th Gen";
                if (internalName == "iPad14,5")
                    return "iPad Pro 12.9 inch 6th Gen";
                if (internalName == "iPad14,6")
                    return "iPad Pro 12.9 inch 6th Gen";
                // End iPad

                // Don't find the code
                return "Internal Model Name " + internalName;
            }

            // Other platforms get the identifier back unchanged, with no prefix.
            return internalName;
        }



    }
}
