/*
 * Loads and caches company settings and the field metadata that drives the expense, mileage and
 * settlement pages, all through static state shared across the partial class. Company attributes
 * are copied from XML into a normalized CompanyValue element, or into static session properties at
 * login; both use the same attribute defaults. Field metadata is first read from files cached on
 * the device for WebCompanyGuid, then refreshed by LoadMetadataFromServiceAsync. That method
 * downloads it with an access token, validates it, rewrites the cache files and hands the buffered
 * XML to ReadXmlMetadataFromService. The static list fieldMappingDefinitionValues is searched and
 * extended by the mapping helpers, and expenseCachedMetadataExist records each company whose
 * metadata has loaded.
 */
using ZennoRa.Interface;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZennoRa;

internal static partial class DataStructure
{
    /// <summary>
    /// Returns the company name of the first companyList entry whose key contains both companyGuid
    /// and delegateUserId as case-insensitive substrings, and passes out that entry's user name;
    /// both results are empty strings when nothing matches. An empty argument matches every key,
    /// because Contains of an empty string is true.
    /// </summary>
    public static string GetCompanyNameFromGuid(string companyGuid, string delegateUserId, out string delegateUserName)
    {
        foreach (var pair in companyList)
        {

            // Both sides are upper-cased, so a key "ABC-123_U7" matches companyGuid "abc-123" with
            // delegateUserId "u7".
            if (pair.Key.ToUpper().Contains(companyGuid.ToUpper()) && pair.Key.ToUpper().Contains(delegateUserId.ToUpper()))
            {
                string companyName;
                string txt_companyInfoURL;
                string userName;
                string txt_companyLogoUrl;
                string txt_managerId;

                // The URL, logo and manager outputs are required by ParseCompanyValueXML's
                // signature but are discarded here.
                ParseCompanyValueXML(pair.Value, out companyName, out userName, out txt_companyInfoURL, out txt_companyLogoUrl, out txt_managerId);
                delegateUserName = userName;
                return companyName;
            }
        }
        // Only reached when no key matched, so the out parameter is still assigned on every path.
        delegateUserName = string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Builds a new CompanyValue element from a fixed set of attributes of xelem, using a default
    /// for each absent attribute, so downstream readers always find these attributes present.
    /// Attributes not read here, such as CompanyName or the delegate attributes used by
    /// UpdateCurrentSessionWithLoginInfo, are not carried over.
    /// </summary>
    private static XElement ParseCompanyElement(XElement xelem)
    {
        XElement companyValue = new XElement("CompanyValue");

        string txt_cem_urlPrefix = ReadRegAttributeString(xelem, CemPrefixPropertyName, string.Empty);
        string txt_companyInfoURL = ReadRegAttributeString(xelem, "CompanyInfoURL", string.Empty);

        string txt_CompanyGuid = ReadRegAttributeString(xelem, CompanyGuid_Exp, string.Empty);

        // Expense support defaults to enabled, while mileage and settlement default to disabled;
        // the same defaults are used when the session is filled at login.
        bool mileageEnabled = ReadRegAttributeBool(xelem, "MileageEnabled", false);
        bool expenseEnabled = ReadRegAttributeBool(xelem, "ExpenseEnabled", true);
        bool settlementEnabled = ReadRegAttributeBool(xelem, "SettlementEnabled", false);

        bool perDiemEnabled = ReadRegAttributeBool(xelem, "PerDiemEnabled", false);
        bool perDiemUserChoosesDeductions = ReadRegAttributeBool(xelem, "PerDiemUserChoosesDeductions", false);
        bool pd_AccommodationDefaultChoice = ReadRegAttributeBool(xelem, "PDAccommodationDefaultChoice", false);
        bool pd_EntertainmentDefaultChoice = ReadRegAttributeBool(xelem, "PDEntertainmentDefaultChoice", false);
        bool pd_DrinksDefaultChoice = ReadRegAttributeBool(xelem, "PDDrinksDefaultChoice", false);
        bool pd_TransportDefaultChoice = ReadRegAttributeBool(xelem, "PDTransportDefaultChoice", false);
        bool pd_BreakfastDefaultChoice = ReadRegAttributeBool(xelem, "PDBreakfastDefaultChoice", false);
        bool pd_LunchDefaultChoice = ReadRegAttributeBool(xelem, "PDLunchDefaultChoice", false);
        bool pd_DinnerDefaultChoice = ReadRegAttributeBool(xelem, "PDDinnerDefaultChoice", false);

        int empUserType = ReadRegAttributeInt(xelem, "UserType", 0);
        // Absent picture settings become 1000 and 100, matching the defaults in
        // UpdateCurrentSessionWithLoginInfo.
        int pictureSize = ReadRegAttributeInt(xelem, "PictureSize", 1000);
        int pictureQuality = ReadRegAttributeInt(xelem, "PictureQuality", 100);
        bool allowBrowse = ReadRegAttributeBool(xelem, "AllowBrowse", true);
        bool showApproved = ReadRegAttributeBool(xelem, "ShowApproved", true);
        bool showRejected = ReadRegAttributeBool(xelem, "ShowRejected", true);
        int distanceUnit = ReadRegAttributeInt(xelem, MileageDistanceUnit_Exp, 0);
        int travelTimeUnit = ReadRegAttributeInt(xelem, MileageTravelTimeUnit_Exp, 0);
        // 1033 is the Windows locale identifier for English (United States), used when the company
        // names no default language.
        int companyLanguage = ReadRegAttributeInt(xelem, "DefaultLCID", 1033);

        string NAV_version = string.Empty;
        // Version is read only when the attribute exists, so the output can tell a missing version
        // apart from a present one.
        if (xelem.Attribute("Version") != null)
        {
            NAV_version = ReadRegAttributeString(xelem, "Version", string.Empty);
        }

        bool onlyUseSettlement = ReadRegAttributeBool(xelem, "OnlyUseSettlement", false);

        bool useOnlyDefaultCurrency = ReadRegAttributeBool(xelem, "OnlyUseDefaultCurrency", false);
        string defaultCurrency = ReadRegAttributeString(xelem, "DefaultCurrency", string.Empty);
        string companyOcrKey = ReadRegAttributeString(xelem, "OcrKey", string.Empty);

        bool corporateCreditCard = ReadRegAttributeBool(xelem, "CorporateCreditCard", true);
        bool allowMileageAttachment = ReadRegAttributeBool(xelem, "AllowMileageAttachment", false);
        int historyLengthInMonths = ReadRegAttributeInt(xelem, "HistoryLengthInMonths", 0);

        string companyLogoUrl = ReadRegAttributeString(xelem, "CompanyLogoUrl", string.Empty);
        bool addressManagementEnabled = ReadRegAttributeBool(xelem, "AddressManagementEnabled", false);
        int preApprovalEnabled = ReadRegAttributeInt(xelem, "SettlementPreApprovalEnabled", 0);
        // -1 is the default when the attribute is absent; UpdateCurrentSessionWithLoginInfo uses
        // the same value.
        int mileageAttachmentExpectation = ReadRegAttributeInt(xelem, "MileageAttachmentExpectation", -1);

        // Because companyValue is new, each SetAttributeValue call adds an attribute; booleans and
        // ints are written in their XML text form, for example "true" or "1000".
        companyValue.SetAttributeValue(CompanyGuid_Exp, txt_CompanyGuid);
        companyValue.SetAttributeValue("CompanyInfoURL", txt_companyInfoURL);
        companyValue.SetAttributeValue("DefaultLCID", companyLanguage);
        companyValue.SetAttributeValue(CemPrefixPropertyName, txt_cem_urlPrefix);
        companyValue.SetAttributeValue("MileageEnabled", mileageEnabled);
        companyValue.SetAttributeValue("ExpenseEnabled", expenseEnabled);
        companyValue.SetAttributeValue("SettlementEnabled", settlementEnabled);

        companyValue.SetAttributeValue("PerDiemEnabled", perDiemEnabled);
        companyValue.SetAttributeValue("PerDiemUserChoosesDeductions", perDiemUserChoosesDeductions);
        companyValue.SetAttributeValue("PDAccommodationDefaultChoice", pd_AccommodationDefaultChoice);
        companyValue.SetAttributeValue("PDEntertainmentDefaultChoice", pd_EntertainmentDefaultChoice);
        companyValue.SetAttributeValue("PDDrinksDefaultChoice", pd_DrinksDefaultChoice);
        companyValue.SetAttributeValue("PDTransportDefaultChoice", pd_TransportDefaultChoice);
        companyValue.SetAttributeValue("PDBreakfastDefaultChoice", pd_BreakfastDefaultChoice);
        companyValue.SetAttributeValue("PDLunchDefaultChoice", pd_LunchDefaultChoice);
        companyValue.SetAttributeValue("PDDinnerDefaultChoice", pd_DinnerDefaultChoice);

        companyValue.SetAttributeValue("UserType", empUserType);

        // An empty version is left out rather than written as an empty attribute, so a later read
        // falls back to its own default ("10000" in UpdateCurrentSessionWithLoginInfo).
        if (!string.IsNullOrEmpty(NAV_version))
        {
            companyValue.SetAttributeValue("Version", NAV_version);
        }

        companyValue.SetAttributeValue("PictureSize", pictureSize);
        companyValue.SetAttributeValue("PictureQuality", pictureQuality);
        companyValue.SetAttributeValue("AllowBrowse", allowBrowse);
        companyValue.SetAttributeValue("ShowApproved", showApproved);
        companyValue.SetAttributeValue("ShowRejected", showRejected);
        companyValue.SetAttributeValue(MileageDistanceUnit_Exp, distanceUnit);
        companyValue.SetAttributeValue(MileageTravelTimeUnit_Exp, travelTimeUnit);
        companyValue.SetAttributeValue("CorporateCreditCard", corporateCreditCard);
        companyValue.SetAttributeValue("AllowMileageAttachment", allowMileageAttachment);
        companyValue.SetAttributeValue("HistoryLengthInMonths", historyLengthInMonths);

        companyValue.SetAttributeValue("OnlyUseSettlement", onlyUseSettlement);
        companyValue.SetAttributeValue("OnlyUseDefaultCurrency", useOnlyDefaultCurrency);
        companyValue.SetAttributeValue("DefaultCurrency", defaultCurrency);
        companyValue.SetAttributeValue("OcrKey", companyOcrKey);
        companyValue.SetAttributeValue("CompanyLogoUrl", companyLogoUrl);
        companyValue.SetAttributeValue("AddressManagementEnabled", addressManagementEnabled);
        companyValue.SetAttributeValue("SettlementPreApprovalEnabled", preApprovalEnabled);
        companyValue.SetAttributeValue("MileageAttachmentExpectation", mileageAttachmentExpectation);
        return companyValue;
    }
    /// <summary>
    /// Parses the company XML received at login and copies every setting into the static session
    /// properties, using the same defaults as ParseCompanyElement plus CompanyName and the delegate
    /// fields. XElement.Parse throws on malformed input and nothing here catches it, so the caller
    /// sees the exception before any property is changed.
    /// </summary>
    private static void UpdateCurrentSessionWithLoginInfo(string companyInfo)
    {
        XElement companyValue = XElement.Parse(companyInfo);

        CemUrlPrefix = ReadRegAttributeString(companyValue, CemPrefixPropertyName, string.Empty);
        CurrentCompanyName = ReadRegAttributeString(companyValue, "CompanyName", string.Empty);
        CompanyInfoUrl = ReadRegAttributeString(companyValue, "CompanyInfoURL", string.Empty);

        MileageEnabled = ReadRegAttributeBool(companyValue, "MileageEnabled", false);
        ExpenseEnabled = ReadRegAttributeBool(companyValue, "ExpenseEnabled", true);
        SettlementEnabled = ReadRegAttributeBool(companyValue, "SettlementEnabled", false);

        PerDiemEnabled = ReadRegAttributeBool(companyValue, "PerDiemEnabled", false);
        PerDiemUserChoosesDeductions = ReadRegAttributeBool(companyValue, "PerDiemUserChoosesDeductions", false);
        PDAccommodationDefaultChoice = ReadRegAttributeBool(companyValue, "PDAccommodationDefaultChoice", false);
        PDEntertainmentDefaultChoice = ReadRegAttributeBool(companyValue, "PDEntertainmentDefaultChoice", false);
        PDDrinksDefaultChoice = ReadRegAttributeBool(companyValue, "PDDrinksDefaultChoice", false);
        PDTransportDefaultChoice = ReadRegAttributeBool(companyValue, "PDTransportDefaultChoice", false);
        PDBreakfastDefaultChoice = ReadRegAttributeBool(companyValue, "PDBreakfastDefaultChoice", false);
        PDLunchDefaultChoice = ReadRegAttributeBool(companyValue, "PDLunchDefaultChoice", false);
        PDDinnerDefaultChoice = ReadRegAttributeBool(companyValue, "PDDinnerDefaultChoice", false);

        OnlyUseSettlement = ReadRegAttributeBool(companyValue, "OnlyUseSettlement", false);

        CompanyUserType = ReadRegAttributeInt(companyValue, "UserType", 0);

        AllowBrowse = ReadRegAttributeBool(companyValue, "AllowBrowse", true);
        ShowApproved = ReadRegAttributeBool(companyValue, "ShowApproved", true);
        ShowRejected = ReadRegAttributeBool(companyValue, "ShowRejected", true);

        PictureSize = ReadRegAttributeInt(companyValue, "PictureSize", 1000);
        DistanceUnit = ReadRegAttributeInt(companyValue, MileageDistanceUnit_Exp, 0);
        TravelTimeUnit = ReadRegAttributeInt(companyValue, MileageTravelTimeUnit_Exp, 0);

        PictureQuality = ReadRegAttributeInt(companyValue, "PictureQuality", 100);

        CompanyLanguage = ReadRegAttributeInt(companyValue, "DefaultLCID", 1033);

        UseOnlyDefaultCurrency = ReadRegAttributeBool(companyValue, "OnlyUseDefaultCurrency", false);
        DefaultCurrency = ReadRegAttributeString(companyValue, "DefaultCurrency", string.Empty);

        DelegateForId = ReadRegAttributeString(companyValue, "DelegateForID", string.Empty);
        DelegateForName = ReadRegAttributeString(companyValue, "DelegateForName", string.Empty);
        DelegateForGuid = ReadRegAttributeString(companyValue, "DelegateForGUID", string.Empty);

        OcrKey = ReadRegAttributeString(companyValue, "OcrKey", string.Empty);
        CompanyLogoUrl = ReadRegAttributeString(companyValue, "CompanyLogoUrl", string.Empty);

        MileageAttachmentExpectation = ReadRegAttributeInt(companyValue, "MileageAttachmentExpectation", -1);

        AddressManagementEnabled = ReadRegAttributeBool(companyValue, "AddressManagementEnabled", false);
        // The stored int is cast directly to the enum, so a value with no named member is kept as
        // is.
        PreApprovalEnabled = (PreApprovalEnabledEnum)ReadRegAttributeInt(companyValue, "SettlementPreApprovalEnabled", 0);

        // Unlike ParseCompanyElement, an absent Version becomes "10000" here, so NavisionVersion
        // is never empty when it reaches SetOnlineVersionFromNavVersion.
        NavisionVersion = ReadRegAttributeString(companyValue, "Version", "10000");
        CorporateCreditCard = ReadRegAttributeBool(companyValue, "CorporateCreditCard", true);
        AllowMileageAttachment = ReadRegAttributeBool(companyValue, "AllowMileageAttachment", false);
        HistoryLengthInMonths = ReadRegAttributeInt(companyValue, "HistoryLengthInMonths", 0);

        // The expense page is updated only after all session properties are set, so it reads the
        // new MileageEnabled value.
        App.ExpensesFolder.expenseInfoPart.MileageEnabled = MileageEnabled;
        App.ExpensesFolder.expenseInfoPart.HomePageActionIndex = HomePageActionIndex;

        // The online version is derived from NavisionVersion, so this call must come after the
        // Version attribute has been read.
        SetOnlineVersionFromNavVersion(NavisionVersion);

        // Raised last, so the homepage grid is refreshed only once all settings above are in
        // place.
        App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid = true;
    }
    /// <summary>
    /// Turns a change-password response into a message, where an empty string means success. A null
    /// or empty response yields the connectivity message. An Error root yields its Message
    /// attribute, or Login_NoValidLoginValues_Logout if that is empty. Any other Status yields
    /// "Error", and a parse failure yields the administrator message.
    /// </summary>
    private static string ParseChangePasswordRequest(string responseXml)
    {
        if (string.IsNullOrEmpty(responseXml))
        {
            return "The Online Service is not responding maybe because of no internet connection. Try again later.";
        }
        try
        {
            XElement filterList = XElement.Parse(responseXml);
            // An Error root is recognised by local name only, so a namespace on the element does
            // not affect the check.
            if (filterList.Name.LocalName == "Error")
            {
                string message = (string)filterList.Attribute("Message");
                message = string.IsNullOrEmpty(message) ? Login_NoValidLoginValues_Logout : message;
                return message;

            }

            // Status is upper-cased before being compared with SendDocument_OK; a missing Status
            // attribute throws here and is handled by the catch below.
            if (((string)filterList.Attribute("Status")).ToUpper() == SendDocument_OK)
            {
                return string.Empty;
            }
            return "Error";
        }
        catch
        {
            return "Not possible to change password. Contact your local administrator.";
        }
    }

    /// <summary>
    /// Loads the field metadata cached on the device for the current company, then starts the
    /// online refresh. Company-specific files are preferred. The legacy root files are used only
    /// when neither company file exists, and both the setup and the data file must be present
    /// before anything is loaded. Any exception while reading is swallowed, and the service refresh
    /// is still started afterwards.
    /// </summary>
    public static async Task LoadPageDatastructureAsync()
    {
        try
        {
            Boolean readFieldSetupOk = false;
            Boolean readLookupDataOk = false;
            Boolean readDependencyDataOk = false;
            Boolean readMappingDataOk = false;

            string fieldSetupXml = string.Empty;
            string fieldDataXml = string.Empty;
            string fieldDependencyDataXml = string.Empty;
            string fieldMappingXml = string.Empty;

            const string filename_FieldSetup = "FieldSetup.xml";
            const string filename_FieldData = "FieldData.xml";
            // Company file names embed WebCompanyGuid, so company "X" reads "FieldSetupX.xml" and
            // "FieldDataX.xml".
            string filename_companyFieldSetup = "FieldSetup" + WebCompanyGuid + ".xml";
            string filename_companyFieldData = "FieldData" + WebCompanyGuid + ".xml";

            string filename_FieldDependency = "FieldDependency" + WebCompanyGuid + ".xml";
            string filename_FieldMapping = "FieldMapping" + WebCompanyGuid + ".xml";

            var checkIfFieldSetupExists = FileHelper.ExistsAsync(filename_companyFieldSetup);
            var checkIfFieldDataExists = FileHelper.ExistsAsync(filename_companyFieldData);

            var defaultFiles = false;

            // The fallback applies only when both company files are missing; if just one exists,
            // the legacy files are not tried and nothing is loaded.
            if (!checkIfFieldSetupExists && !checkIfFieldDataExists)
            {
                //Old versions of app. Setup-files are stored in root folder
                checkIfFieldSetupExists = FileHelper.ExistsAsync(filename_FieldSetup);
                checkIfFieldDataExists = FileHelper.ExistsAsync(filename_FieldData);
                defaultFiles = true;
            }

            // The dependency and mapping files are not checked here; in the new format they are
            // read unconditionally, so a missing one fails the read and the catch skips loading.
            if (checkIfFieldSetupExists & checkIfFieldDataExists)
            {
                //Backward compatibilitiy
                if (!defaultFiles)
                {
                    //Read the new format
                    fieldSetupXml = await FileHelper.ReadTextAsync(filename_companyFieldSetup);
                    fieldDependencyDataXml = await FileHelper.ReadTextAsync(filename_FieldDependency);
                    fieldDataXml = await FileHelper.ReadTextAsync(filename_companyFieldData);
                    fieldMappingXml = await FileHelper.ReadTextAsync(filename_FieldMapping);
                }
                else
                {
                    //Read the old format with only default files
                    fieldSetupXml = await FileHelper.ReadTextAsync(filename_FieldSetup);
                    fieldDataXml = await FileHelper.ReadTextAsync(filename_FieldData);
                }

                // Parsing runs on a thread-pool thread, with the four loaders called one after
                // another in this order.
                await Task.Run(() =>
                {
                    readFieldSetupOk = LoadFields(fieldSetupXml);
                    readLookupDataOk = LoadLookupValues(fieldDataXml);
                    readDependencyDataOk = LoadDependencyValues(fieldDependencyDataXml);
                    readMappingDataOk = LoadFieldMapping(fieldMappingXml);
                });

                // A company is recorded as having cached metadata only when setup, lookup and
                // dependency data all loaded and the guid is non-empty; mapping success is not
                // required, and the Contains check prevents duplicate entries.
                if (readFieldSetupOk && readLookupDataOk && readDependencyDataOk && expenseCachedMetadataExist.Contains(WebCompanyGuid) == false && string.IsNullOrEmpty(WebCompanyGuid)==false)
                {
                    expenseCachedMetadataExist.Add(WebCompanyGuid);
                }
            }
        }
        catch
        {
        }
        //Load MetadaData from Online service
        LoadMetadataFromServiceAsync();
    }

    /// <summary>
    /// Repairs the downloaded field data only when it does not parse as XML: every literal
    /// "&amp;#x1F;" reference is then removed. The repaired string is not parsed again here;
    /// ValidOnlineXmlData later decides whether it is used.
    /// </summary>
    private static void ValidateLookupValuesRemoveSpecialChars()
    {
        bool performValidation = false;
        try
        {
            // The parsed element is discarded; the parse is done only to test whether the string
            // is well-formed.
            XElement filterList = XElement.Parse(expenseFieldDataXmlService);
            performValidation = true;
        }
        catch (Exception)
        {
        }

        if (performValidation == false && expenseFieldDataXmlService.Contains("&#x1F;"))
        {
            expenseFieldDataXmlService = expenseFieldDataXmlService.Replace("&#x1F;", "");
        }
    }

    /// <summary>
    /// Returns true only for a non-empty string that XElement.Parse accepts as a single-rooted
    /// document; any parse exception counts as invalid.
    /// </summary>
    static bool ValidOnlineXmlData(string xmlData)
    {
        if (string.IsNullOrEmpty(xmlData)) return false;

        try
        {
            XElement filterList = XElement.Parse(xmlData);
            return true;
        }
        catch (Exception)
        {
            return false;
        }

    }


    /// <summary>
    /// Refreshes all field metadata from the online service for WebCompanyGuid. Without a token
    /// nothing is downloaded and no flags change. Otherwise setup, data and mapping XML are fetched
    /// into static buffers, and dependencies are taken from the setup or fetched separately. Only
    /// when setup and data are valid XML and dependencies are empty or valid are the four cache
    /// files rewritten, the legacy files deleted and the buffers loaded through
    /// ReadXmlMetadataFromService.
    /// </summary>
    public static async Task LoadMetadataFromServiceAsync()
    {
        //Combined setupdata & datafields in one call.
        AllowMultiDestinationForPerDiem = -1;

        string token = await GetAccessToken();

        if (!string.IsNullOrEmpty(token))
        {
            // Start time for the one-time download duration measured below.
            getFieldSetupDataTime = DateTime.Now;

            // This flag stays true for the duration of the downloads and is cleared again before
            // the activity log is sent.
            App.ExpensesFolder.expenseInfoPart.RetrievingMetadataFromOnline = true;
            var appLcid = App.AppLCID;
            // Each endpoint is built as base URL + "/api/" + version + "/company/" + company guid
            // + "/App/<action>?userId=<SessionAppId>", and only the field setup request adds the
            // app's LanguageId.
            expenseFieldSetupXmlService = await WebServiceHelper.WebGetFieldSetupAsync(WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/GetFieldSetup" + "?userId=" + SessionAppId+ "&LanguageId=" + appLcid, token);
            expenseFieldDataXmlService = await WebServiceHelper.WebGetFieldDataAsync(WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/GetFieldData" + "?userId=" + SessionAppId, token);

            //MappingRules
            expenseFieldMappingXmlService = await WebServiceHelper.WebGetFieldMappingAsync(WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/GetOcrMappingrules" + "?userId=" + SessionAppId, token);

            // When the setup XML already contains the dependencies, they are extracted locally and
            // no separate dependency request is made.
            if (IsDependenciesInFieldSetup(expenseFieldSetupXmlService))
            {
                // LoadDependenciesFromFieldSetup returns an empty string on failure, which the
                // later checks treat as "no dependencies".
                expenseFieldDependencyXmlService = LoadDependenciesFromFieldSetup(expenseFieldSetupXmlService);
            }
            else
            {
                expenseFieldDependencyXmlService = await WebServiceHelper.WebGetFieldDependenciesAsync(WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion + "/company/" + WebCompanyGuid + "/App/getfielddependencies" + "?userId=" + SessionAppId, token);
            }

            // Must run before the validity checks below, because it may remove the references that
            // keep the field data from parsing.
            ValidateLookupValuesRemoveSpecialChars();
            // The duration is recorded only while it is still zero, so later refreshes keep the
            // first measurement; 2.34 seconds is stored as 2.3.
            if (getFieldSetupDuration == TimeSpan.Zero)
            {
                getFieldSetupDuration = DateTime.Now - getFieldSetupDataTime;
                getDocumentsDurationSeconds = Math.Round(getFieldSetupDuration.TotalSeconds, 1);
            }
            App.ExpensesFolder.expenseInfoPart.RetrievingMetadataFromOnline = false;
            // The activity log is awaited before any file is written, so a slow log call delays
            // the cache update.
            await UserActions.SendActivityLog();

            // The downloads from Online
            if (ValidOnlineXmlData(expenseFieldSetupXmlService) && ValidOnlineXmlData(expenseFieldDataXmlService))
            {
                //Dependency download is optional 02-01-2023
                if (string.IsNullOrEmpty(expenseFieldDependencyXmlService) || ValidOnlineXmlData(expenseFieldDependencyXmlService))
                {

                    //Write files
                    string setupFile_Companyspecific = "FieldSetup" + WebCompanyGuid + ".xml";
                    // These names match those read by LoadPageDatastructureAsync, so the next
                    // start reads exactly what is written here.
                    string filename_FieldData = "FieldData" + WebCompanyGuid + ".xml";
                    string filename_FieldDependency = "FieldDependency" + WebCompanyGuid + ".xml";
                    string filename_FieldMapping = "FieldMapping" + WebCompanyGuid + ".xml";

                    // The mapping XML is written without validation, and the dependency file is
                    // written even when it is empty.
                    await FileHelper.WriteTextAsync(setupFile_Companyspecific, expenseFieldSetupXmlService);
                    await FileHelper.WriteTextAsync(filename_FieldData, expenseFieldDataXmlService);
                    await FileHelper.WriteTextAsync(filename_FieldDependency, expenseFieldDependencyXmlService);
                    await FileHelper.WriteTextAsync(filename_FieldMapping, expenseFieldMappingXmlService);

                    //Cleanup for old versions of the app (default files)

                    const string filename_FieldSetup = "FieldSetup.xml";
                    const string filename_DefaultFieldData = "FieldData.xml";

                    // The legacy root files are deleted only after the company-specific files have
                    // been written.
                    if (FileHelper.ExistsAsync(filename_FieldSetup))
                    {
                        await FileHelper.DeleteFileAsync(filename_FieldSetup);
                    }
                    if (FileHelper.ExistsAsync(filename_DefaultFieldData))
                    {
                        await FileHelper.DeleteFileAsync(filename_DefaultFieldData);
                    }

                    // Same guard as in LoadPageDatastructureAsync, so each non-empty guid is
                    // recorded at most once.
                    if (expenseCachedMetadataExist.Contains(WebCompanyGuid) == false && string.IsNullOrEmpty(WebCompanyGuid) == false)
                    {
                        expenseCachedMetadataExist.Add(WebCompanyGuid);
                    }

                    //Load fields.          
                    ReadXmlMetadataFromService();

                }
            }
            // Set whenever a token was obtained, even when the downloaded data failed validation
            // and nothing was loaded.
            App.ExpensesFolder.expenseInfoPart.PushNotificationReceived = true;
        }
    }

    /// <summary>
    /// Keeps only ASCII digits and letters, the characters . _ space + and comma, and Æ Ø Å æ ø å;
    /// everything else is dropped. For example, "Café-Ø 12!" becomes "CafØ 12", and an empty input
    /// gives an empty string.
    /// </summary>
    public static string RemoveSpecialCharactersFromString(string src)
    {
        StringBuilder sb = new StringBuilder();
        string srcStr = src;
        for (int i = 0; i < srcStr.Length; i++)
        {
            Char c = srcStr[i];
            if ((c >= '0' && c <= '9'))
            {
                sb.Append(c);
                continue;
            }
            if ((c >= 'A' && c <= 'Z'))
            {
                sb.Append(c);
                continue;
            }
            if ((c >= 'a' && c <= 'z'))
            {
                sb.Append(c);
                continue;
            }
            switch (c)
            {
                case '.':
                case '_':
                case ' ':
                case '+':
                case ',':
                case 'Æ':
                case 'Ø':
                case 'Å':
                case 'æ':
                case 'ø':
                case 'å':
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the PaymentType_Def value from the most recently modified mapping whose CreditCardId
    /// matches, or an empty string. Entries with an empty value are ignored, and because the
    /// comparison is strict, a tie keeps the earlier entry and a value dated DateTime.MinValue is
    /// never chosen. For example, values dated 1 March and 5 March give the 5 March value.
    /// </summary>
    public static string GetPaymentTypeFromCreditCardId(string creditCardId)
    {

        List<FieldMappingDefinition> foundElements = new List<FieldMappingDefinition>();
        try
        {
            // An exception from FindAll is swallowed and leaves the list empty, so the method then
            // returns an empty string.
            foundElements = fieldMappingDefinitionValues.FindAll(x => x.CreditCardId == creditCardId);
        }
        catch
        {

        };
        DateTime lastModified = DateTime.MinValue;
        string value = string.Empty;

        foreach (FieldMappingDefinition item in foundElements)
        {
            DateTime modified = DateTime.MinValue;
            string newValue = item.GetFieldValue(DataStructure.PaymentType_Def, out modified);
            if (!string.IsNullOrEmpty(newValue) && modified > lastModified)
            {
                value = newValue;
                lastModified = modified;
            }
        }
        return value;

    }
    /// <summary>
    /// True when any mapping has this ExpenseId; an exception during the search also gives false.
    /// </summary>
    public static bool FieldMappingExist(Guid ExpenseId)
    {
        try
        {
            FieldMappingDefinition elem = fieldMappingDefinitionValues.Find(x => x.ExpenseId == ExpenseId);
            if (elem != null)
            {
                return true;
            }

        }
        catch
        {
            return false;
        }
        return false;

    }

    /// <summary>
    /// Sets one field on the first mapping with this ExpenseId and returns true. It returns false
    /// for an empty guid, an empty value, no matching mapping or an exception from the update.
    /// </summary>
    public static bool UpdateFieldMapping(Guid ExpenseId, string fieldName, string fieldValue, DateTime dateModified)
    {
        if (ExpenseId == Guid.Empty || string.IsNullOrEmpty(fieldValue))
        {
            return false;
        }

        FieldMappingDefinition mappingElement = null;
        try
        {
            mappingElement = fieldMappingDefinitionValues.Find(x => x.ExpenseId == ExpenseId);
            if (mappingElement != null)
            {
                mappingElement.SetMappingField(fieldName, fieldValue, 1, dateModified);
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }
    /// <summary>
    /// Adds a new mapping for ExpenseId unless the guid or merchantName is empty or a mapping for
    /// that expense already exists. creditCardId is stored unchecked, and an exception during the
    /// duplicate search is ignored, so the insert still happens.
    /// </summary>
    public static bool InsertFieldMapping(Guid ExpenseId, string merchantName, string creditCardId, DateTime dateCreated)
    {
        if (ExpenseId == Guid.Empty || string.IsNullOrEmpty(merchantName))
        {
            return false;
        }

        try
        {
            FieldMappingDefinition mappingElement = fieldMappingDefinitionValues.Find(x => x.ExpenseId == ExpenseId);
            if (mappingElement != null)
            {
                return false;
            }
        }
        catch
        {
        }

        fieldMappingDefinitionValues.Add(new FieldMappingDefinition(merchantName, creditCardId, 1, ExpenseId, dateCreated));
        return true;
    }
    /// <summary>
    /// Returns the FieldDependencies child of the setup XML serialized with its own tag. A parse
    /// error or a missing child (calling ToString on null) is caught and gives an empty string.
    /// </summary>
    public static string LoadDependenciesFromFieldSetup(string fieldSetupXml)
    {
        try
        {
            //Load dependencies
            XElement setupXmlList = XElement.Parse(fieldSetupXml);
            XElement dependenciesList = setupXmlList.Element("FieldDependencies");
            return dependenciesList.ToString();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Succeeds when the root element has text; XElement.Value joins all descendant text. Otherwise
    /// ocrKey receives the Message attribute, which may be null, and false is returned; unparsable
    /// XML gives an empty string and false.
    /// </summary>
    private static bool ParseOcrKeyResponse(string ocrKeyXml, out string ocrKey)
    {

        try
        {
            XElement ocrKeyList = XElement.Parse(ocrKeyXml);
            ocrKey = ocrKeyList.Value;
            if (!string.IsNullOrEmpty(ocrKey))
            {
                return true;
            }
            else
            {
                ocrKey = (string)ocrKeyList.Attribute("Message");
                return false;
            }
        }
        catch
        {
            ocrKey = string.Empty;
            return false;
        }
    }


    /// <summary>
    /// Returns true only when an OsKey attribute exists, even if its value is empty. SigningKey is
    /// optional and does not affect the result; on a parse failure both outputs are empty and false
    /// is returned.
    /// </summary>
    private static bool ParseGoogleMapKeyResponse(string ocrKeyXml, out string mapKey, out string signingKey)
    {

        try
        {
            XElement ocrKeyList = XElement.Parse(ocrKeyXml);
            bool returnStatus = false;

            mapKey = string.Empty;
            signingKey = string.Empty;

            XAttribute xmlAttribute = ocrKeyList.Attribute("OsKey");
            if (xmlAttribute != null)
            {
                mapKey = (string)xmlAttribute;
                returnStatus = true;
            }
            else
            {
                returnStatus = false;
            }



            xmlAttribute = ocrKeyList.Attribute("SigningKey");
            if (xmlAttribute != null)
            {
                signingKey = (string)xmlAttribute;
            }

            return returnStatus;
        }
        catch
        {
            mapKey = string.Empty;
            signingKey = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// On success token holds the AccessToken attribute. On failure it holds the Message attribute
    /// (possibly null) or, for unparsable XML, an empty string, so callers must check the return
    /// value before using token.
    /// </summary>
    public static bool ParseToken(string tokenXml, out string token)
    {

        try
        {
            XElement accessToken = XElement.Parse(tokenXml);
            token = (string)accessToken.Attribute("AccessToken");
            if (!string.IsNullOrEmpty(token))
            {
                return true;
            }
            else
            {
                token = (string)accessToken.Attribute("Message");
                return false;
            }
        }
        catch
        {
            token = string.Empty;
            return false;
        }
    }


    /// <summary>
    /// Loads the buffered online XML into the field structures, using the same validity rules as
    /// LoadMetadataFromServiceAsync. It returns true when setup, lookup and dependency data all
    /// loaded; the mapping result is ignored. When the data is invalid it returns false and leaves
    /// the buffers untouched.
    /// </summary>
    public static bool ReadXmlMetadataFromService()
    {

        if (ValidOnlineXmlData(expenseFieldSetupXmlService) && ValidOnlineXmlData(expenseFieldDataXmlService))
        {
            //Dependency file is optional 09-02-2023
            if (string.IsNullOrEmpty(expenseFieldDependencyXmlService) || ValidOnlineXmlData(expenseFieldDependencyXmlService))
            {

                Boolean readFieldSetupOk = DataStructure.LoadFields(expenseFieldSetupXmlService);
                Boolean readLookupDataOk = DataStructure.LoadLookupValues(expenseFieldDataXmlService);
                Boolean readDependencyDataOk = DataStructure.LoadDependencyValues(expenseFieldDependencyXmlService);
                Boolean readMappingDataOk = DataStructure.LoadFieldMapping(expenseFieldMappingXmlService);

                // Three buffers are cleared even when a loader failed, so a second call returns
                // false until the next download; the mapping buffer is left as is.
                expenseFieldSetupXmlService = string.Empty;
                expenseFieldDataXmlService = string.Empty;
                expenseFieldDependencyXmlService = string.Empty;

                return readLookupDataOk & readFieldSetupOk & readDependencyDataOk;
            }

        }
        return false;
    }

    /// <summary>
    /// Reports whether fieldName already exists in any page list selected by belongsTo. Names are
    /// compared with ==, so the check is ordinal and case-sensitive, and lists not selected by
    /// belongsTo are not searched.
    /// </summary>
    private static bool FieldIsDublicatedV1(string fieldName, int belongsTo)
    {
        if (FieldBelongsTo.BelongsToExpense(belongsTo))
        {
            foreach (FieldDefinition item in expensePageFields)
            {
                if (item.FieldName == fieldName)
                {
                    return true;
                }
            }
        }
        if (FieldBelongsTo.BelongsToMileage(belongsTo))
        {
            foreach (FieldDefinition item in mileagePageFields)
            {
                if (item.FieldName == fieldName)
                {
                    return true;
                }
            }
        }
        if (FieldBelongsTo.BelongsToSettlement(belongsTo))
        {
            foreach (FieldDefinition item in settlementPageFields)
            {
                if (item.FieldName == fieldName)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the expense, mileage and settlement field lists, and their lookup entries, from
    /// every FieldSetup descendant. BelongsTo, FieldName and FieldType are required; if one is
    /// missing, the explicit cast throws, the catch returns false, and the lists keep whatever was
    /// added before the failure.
    /// </summary>
    private static bool LoadFieldsV1(string fieldSetupXml)
    {
        try
        {
            IEnumerable<XElement> filterList = XElement.Parse(fieldSetupXml).Descendants("FieldSetup");

            // All lists and the duplicate marker are reset first, so a reload never mixes old and
            // new definitions.
            expensePageFields.Clear();
            mileagePageFields.Clear();
            settlementPageFields.Clear();
            pageFieldLookupValues.Clear();
            DublicatedFieldName = string.Empty;
            attendeeDataLength = -1;

            foreach (XElement item in filterList)
            {
                int belongsTo = -1;
                belongsTo = (int)item.Attribute("BelongsTo");
                string fieldName = (string)item.Attribute(FieldName);
                int fieldType = (int)item.Attribute(FieldType);
                int fieldLength = DataStructure.ReadRegAttributeInt(item, "Length", 0);
                bool isMandatory = DataStructure.ReadRegAttributeBool(item, "Mandatory", true);
                // A missing caption falls back to the field's own name.
                string fieldCaption = DataStructure.ReadRegAttributeString(item, "FieldCaption", fieldName);
                // A missing creation time becomes today's date at midnight.
                DateTime creationDate = DataStructure.ReadRegAttributeDateTime(item, "CreationTime", DateTime.Today);
                string primaryField = DataStructure.ReadRegAttributeString(item, "PrimaryField", string.Empty);
                bool editable = DataStructure.ReadRegAttributeBool(item, "Editable", true);
                // Distance fields default to "0:1" and every other field to "2:2" when
                // DecimalPlaces is absent.
                string decimals = fieldName == DataStructure.Distance_Def ?
                    ReadRegAttributeString(item, "DecimalPlaces", "0:1") :
                    ReadRegAttributeString(item, "DecimalPlaces", "2:2");
                bool visibleByDefault = DataStructure.ReadRegAttributeBool(item, "DefaultVisibility", true);

                // The first definition of a name wins, and DublicatedFieldName keeps only the last
                // duplicate name seen.
                if (FieldIsDublicatedV1(fieldName, belongsTo))
                {
                    // No action as it has been set before
                    DublicatedFieldName = fieldName;
                }
                else
                {
                    // Text area fields are skipped before their lookup entry is created, so they
                    // get no entry in pageFieldLookupValues.
                    if (fieldType == (int)FieldDefinition.FieldTypes.TEXTAREA)
                    {
                        //These fields we did not display
                        continue;
                    }

                    // One field can be added to several lists when belongsTo selects more than one
                    // page; each list passes its own literal (1, 2 or 4) to the constructor.
                    if (FieldBelongsTo.BelongsToMileage(belongsTo))
                    {
                        mileagePageFields.Add(new FieldDefinition(fieldName, fieldCaption, fieldType, fieldLength, isMandatory, creationDate, 1, primaryField, editable, visibleByDefault, decimals, -1, true));
                    }
                    if (FieldBelongsTo.BelongsToExpense(belongsTo))
                    {
                        expensePageFields.Add(new FieldDefinition(fieldName, fieldCaption, fieldType, fieldLength, isMandatory, creationDate, 2, primaryField, editable, visibleByDefault, decimals, -1, true));
                    }
                    if (FieldBelongsTo.BelongsToSettlement(belongsTo))
                    {
                        settlementPageFields.Add(new FieldDefinition(fieldName, fieldCaption, fieldType, fieldLength, isMandatory, creationDate, 4, primaryField, editable, visibleByDefault, decimals, -1, true));
                    }

                    // Exactly one lookup entry is added per accepted field, however many page
                    // lists it joined.
                    pageFieldLookupValues.Add(new LookupValuesForField(fieldName));
                }
            }

            // Folder counters are refreshed only after a load that finished without an exception.
            App.ExpensesFolder.UpdateFolderCounters();
            return true;
        }
        catch
        {
            return false;
        }
    }

}
