/*
 * Saves and restores the app's user session, company and preference values as one XML element in a
 * local file, and supplies forgiving attribute readers used by both directions.
 * SaveDalrodexRegSettings builds the element from the static properties of DataStructure and from
 * companyList, whose values are CompanyValue XML strings. LoadDalrodexRegSettings parses the file,
 * assigns those properties back, may run a sign-in check, and rebuilds companyList. The
 * ReadRegAttribute helpers turn a missing or unconvertible attribute into a caller-supplied
 * default, so a partial file still loads. AllowSaveDalrodexRegSettings is cleared while a save
 * runs, and IsLoginToServiceErrorCode reports login state from IsLoggedIn and WebCompanyGuid.
 */
using System;
using System.Xml.Linq;
using ZennoRa.Interface;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        /// <summary>
        /// Writes session, company and preference values as attributes on one XML element, plus a
        /// ValidCompanies child with one element per companyList entry. While
        /// AllowSaveDalrodexRegSettings is false, a call returns without writing anything.
        /// </summary>
        public static async System.Threading.Tasks.Task SaveDalrodexRegSettings()
        {
            // Saving Registry Entries in a local file in app context
            try
            {
                // A call arriving while an earlier save is still awaiting its file write sees
                // false here and returns at once, so that overlapping save is dropped rather than
                // queued; its values are only written if a later save runs.
                if (AllowSaveDalrodexRegSettings)
                {
                    // Cleared before any work so the guard covers the whole build and the awaited
                    // write; every exit path below sets it back to true.
                    AllowSaveDalrodexRegSettings = false;
                    // LoadDalrodexRegSettings reads attributes from whatever root it parses and
                    // never checks the element name, so changing ConSettings_Def does not break
                    // loading.
                    var doc = new XElement(ConSettings_Def);
                    doc.SetAttributeValue("UserLogin", AppUserId);
                    doc.SetAttributeValue("UserGuid", AppUserGuid);
                    doc.SetAttributeValue("UserFullName", FullUserName);
                    // With RememberPassword false the attribute is written empty, so the next load
                    // finds no stored password and, without windowsAccessToken, goes through the
                    // sign-in branch.
                    var tempAppUserPassword = RememberPassword ? AppUserPassword : string.Empty;
                    // An empty password is never passed to EncryptString, so an empty attribute
                    // always means no stored password. The false argument must match the first
                    // DecryptString call in LoadDalrodexRegSettings.
                    var encryptedPassword = string.IsNullOrEmpty(tempAppUserPassword)
                        ? string.Empty : FileHelper.EncryptString(tempAppUserPassword, "ENCRYPTION_KEY_PLACEHOLDER", false);
                    doc.SetAttributeValue("UserPassword", encryptedPassword);
                    doc.SetAttributeValue("UserPinCode", AppUserPinCode);
                    doc.SetAttributeValue("PinCodeRequired", PinCodeRequired);
                    doc.SetAttributeValue("PinCodeAttempt", PinCodeAttemptCount);
                    doc.SetAttributeValue("TouchIdEnabled", TouchIdEnabled);
                    doc.SetAttributeValue("IsLoggedIn", IsLoggedIn);
                    // Example: AppUserId "u1", an empty AppUserPassword and an empty
                    // windowsAccessToken blank the guid, so after the next load
                    // IsLoginToServiceErrorCode(true) returns 2 even when IsLoggedIn is true. The
                    // test reads AppUserPassword, not tempAppUserPassword, so a password that is
                    // not remembered still keeps the guid.
                    var compguid = WebCompanyGuid;
                    if (string.IsNullOrEmpty(AppUserId) || (string.IsNullOrEmpty(AppUserPassword) && string.IsNullOrEmpty(windowsAccessToken)))
                    {
                        compguid = string.Empty;
                    }
                    doc.SetAttributeValue("WebCompanyGuid", compguid);
                    doc.SetAttributeValue("RememberPassword", RememberPassword);
                    doc.SetAttributeValue("CompanyName", CurrentCompanyName);
                    doc.SetAttributeValue("CompanyInfoURL", CompanyInfoUrl);
                    doc.SetAttributeValue("DemoMode", DemoMode);
                    doc.SetAttributeValue("NumberOfPinnedValues", MaxNumberOfPinnedValues);
                    doc.SetAttributeValue("DeleteSentItemsIndex", DeleteSentItemsIndex);
                    // A DateTime attribute is written in XmlConvert form, which is the form the
                    // (DateTime) cast in ReadRegAttributeDateTime reads back on load.
                    doc.SetAttributeValue("LastCheckForAppUpgrade", LastCheckForAppUpgrade);
                    doc.SetAttributeValue("HomePageActionIndex", HomePageActionIndex);
                    // Read back on load with ReadRegAttributeDouble, so the value must stay
                    // numeric; anything else loads as 0.
                    doc.SetAttributeValue("VersionShowedInfoPage", VersionForInfoBox);
                    doc.SetAttributeValue("AskToSaveImageInPhotos", AskToSaveImageInPhotos);
                    doc.SetAttributeValue("HaveSeenHistoryChanges", HaveSeenHistoryChanges);
                    doc.SetAttributeValue("AllowShowInfoMessage", AllowShowInfoMessage);
                    // Attribute names taken from constants must be read back with the same
                    // constants in LoadDalrodexRegSettings and in its ValidCompanies loop.
                    // Otherwise every load falls back to the defaults.
                    doc.SetAttributeValue(CemPrefixPropertyName, CemUrlPrefix);
                    doc.SetAttributeValue("MileageEnabled", MileageEnabled);
                    doc.SetAttributeValue("ExpenseEnabled", ExpenseEnabled);
                    doc.SetAttributeValue("SettlementEnabled", SettlementEnabled);
                    doc.SetAttributeValue("PerDiemEnabled", PerDiemEnabled);
                    doc.SetAttributeValue("PerDiemUserChoosesDeductions", PerDiemUserChoosesDeductions);
                    doc.SetAttributeValue("PDAccommodationDefaultChoice", PDAccommodationDefaultChoice);
                    doc.SetAttributeValue("PDEntertainmentDefaultChoice", PDEntertainmentDefaultChoice);
                    doc.SetAttributeValue("PDDrinksDefaultChoice", PDDrinksDefaultChoice);
                    doc.SetAttributeValue("PDTransportDefaultChoice", PDTransportDefaultChoice);
                    doc.SetAttributeValue("PDBreakfastDefaultChoice", PDBreakfastDefaultChoice);
                    doc.SetAttributeValue("PDLunchDefaultChoice", PDLunchDefaultChoice);
                    doc.SetAttributeValue("PDDinnerDefaultChoice", PDDinnerDefaultChoice);
                    doc.SetAttributeValue("UserType", CompanyUserType);
                    doc.SetAttributeValue("AllowBrowse", AllowBrowse);
                    doc.SetAttributeValue("ShowApproved", ShowApproved);
                    doc.SetAttributeValue("ShowRejected", ShowRejected);
                    doc.SetAttributeValue("PictureSize", PictureSize);
                    // The attribute names for both mileage units come from constants, and the same
                    // constants are used when these values are read back.
                    doc.SetAttributeValue(MileageDistanceUnit_Exp, DistanceUnit);
                    doc.SetAttributeValue(MileageTravelTimeUnit_Exp, TravelTimeUnit);
                    doc.SetAttributeValue("PictureQuality", PictureQuality);
                    doc.SetAttributeValue("DefaultLCID", CompanyLanguage);
                    doc.SetAttributeValue("Version", NavisionVersion);
                    doc.SetAttributeValue("SaveImageLocally", SaveImageInCameraRoll);
                    doc.SetAttributeValue("CorporateCreditCard", CorporateCreditCard);
                    doc.SetAttributeValue("WiFiOnlyConnection", WiFiOnlyConnection);
                    doc.SetAttributeValue("AllowMileageAttachment", AllowMileageAttachment);
                    doc.SetAttributeValue("ForceConnectionOffline", ForceConnectionOffline);
                    doc.SetAttributeValue("HistoryLengthInMonths", HistoryLengthInMonths);
                    doc.SetAttributeValue("DelegateForID", DelegateForId);
                    doc.SetAttributeValue("DelegateForName", DelegateForName);
                    doc.SetAttributeValue("DelegateForGUID", DelegateForGuid);
                    doc.SetAttributeValue("CompanyLogoUrl", CompanyLogoUrl);
                    doc.SetAttributeValue("AddressManagementEnabled", AddressManagementEnabled);
                    doc.SetAttributeValue("ShowQuickImageDescriptionDialog", ShowQuickImageDescriptionDialog);
                    // Cast to int so the file holds the number. Written as the enum itself, the
                    // attribute would hold the member name, the int read on load would fail and
                    // fall back to 0.
                    doc.SetAttributeValue("SettlementPreApprovalEnabled", (int)PreApprovalEnabled);
                    doc.SetAttributeValue("MileageAttachmentExpectation", MileageAttachmentExpectation);
                    doc.SetAttributeValue("OnlyUseSettlement", OnlyUseSettlement);

                    // Written only from companyList. On load, the presence of this element decides
                    // whether companyList is rebuilt from the file or seeded with the current
                    // company alone.
                    var companies = new XElement("ValidCompanies");
                    // Each value in companyList must be a well-formed XML string. XElement.Parse
                    // throws on anything else, which skips the write entirely and lands in the
                    // catch below.
                    foreach (var pair in companyList)
                    {
                        // The element name comes from Dim. On load every child of ValidCompanies
                        // is read whatever its name, so this name only has to be valid XML.
                        var valueElement = new XElement(Dim);
                        var elm = XElement.Parse(pair.Value);
                        // Written under CompanyGuid_Exp, the attribute the load loop casts into
                        // guidState before joining it with DelegateForID to form the key.
                        valueElement.SetAttributeValue(CompanyGuid_Exp, GetCompanyGuidFromCompanyListElement(pair.Key));
                        // The defaults below only take effect when a company string lacks the
                        // attribute. Strings rebuilt on load carry all of them, except CompanyName
                        // or CompanyInfoURL when those were absent from the file.
                        valueElement.SetAttributeValue("CompanyName", ReadRegAttributeString(elm, "CompanyName", string.Empty));
                        valueElement.SetAttributeValue("CompanyInfoURL", ReadRegAttributeString(elm, "CompanyInfoURL", string.Empty));
                        valueElement.SetAttributeValue(CemPrefixPropertyName, ReadRegAttributeString(elm, CemPrefixPropertyName, string.Empty));
                        valueElement.SetAttributeValue("MileageEnabled", ReadRegAttributeBool(elm, "MileageEnabled", false));
                        valueElement.SetAttributeValue("ExpenseEnabled", ReadRegAttributeBool(elm, "ExpenseEnabled", true));
                        valueElement.SetAttributeValue("SettlementEnabled", ReadRegAttributeBool(elm, "SettlementEnabled", true));
                        valueElement.SetAttributeValue("PerDiemEnabled", ReadRegAttributeBool(elm, "PerDiemEnabled", true));
                        valueElement.SetAttributeValue("PerDiemUserChoosesDeductions", ReadRegAttributeBool(elm, "PerDiemUserChoosesDeductions", false));
                        valueElement.SetAttributeValue("PDAccommodationDefaultChoice", ReadRegAttributeBool(elm, "PDAccommodationDefaultChoice", false));
                        valueElement.SetAttributeValue("PDEntertainmentDefaultChoice", ReadRegAttributeBool(elm, "PDEntertainmentDefaultChoice", false));
                        valueElement.SetAttributeValue("PDDrinksDefaultChoice", ReadRegAttributeBool(elm, "PDDrinksDefaultChoice", false));
                        valueElement.SetAttributeValue("PDTransportDefaultChoice", ReadRegAttributeBool(elm, "PDTransportDefaultChoice", false));
                        valueElement.SetAttributeValue("PDBreakfastDefaultChoice", ReadRegAttributeBool(elm, "PDBreakfastDefaultChoice", false));
                        valueElement.SetAttributeValue("PDLunchDefaultChoice", ReadRegAttributeBool(elm, "PDLunchDefaultChoice", false));
                        valueElement.SetAttributeValue("PDDinnerDefaultChoice", ReadRegAttributeBool(elm, "PDDinnerDefaultChoice", false));
                        valueElement.SetAttributeValue("OnlyUseSettlement", ReadRegAttributeBool(elm, "OnlyUseSettlement", false));
                        valueElement.SetAttributeValue("UserType", ReadRegAttributeInt(elm, "UserType", 0));
                        valueElement.SetAttributeValue("AllowBrowse", ReadRegAttributeBool(elm, "AllowBrowse", true));
                        valueElement.SetAttributeValue("ShowApproved", ReadRegAttributeBool(elm, "ShowApproved", true));
                        valueElement.SetAttributeValue("ShowRejected", ReadRegAttributeBool(elm, "ShowRejected", true));
                        valueElement.SetAttributeValue("PictureSize", ReadRegAttributeInt(elm, "PictureSize", 1000));
                        valueElement.SetAttributeValue(MileageDistanceUnit_Exp, ReadRegAttributeInt(elm, MileageDistanceUnit_Exp, 0));
                        valueElement.SetAttributeValue(MileageTravelTimeUnit_Exp, ReadRegAttributeInt(elm, MileageTravelTimeUnit_Exp, 0));
                        valueElement.SetAttributeValue("DefaultLCID", ReadRegAttributeInt(elm, "DefaultLCID", 1033));
                        // Version stays a string throughout, with the same "10000" default as on
                        // load.
                        valueElement.SetAttributeValue("Version", ReadRegAttributeString(elm, "Version", "10000"));
                        valueElement.SetAttributeValue("DelegateForID", ReadRegAttributeString(elm, "DelegateForID", string.Empty));
                        valueElement.SetAttributeValue("DelegateForName", ReadRegAttributeString(elm, "DelegateForName", string.Empty));
                        valueElement.SetAttributeValue("DelegateForGUID", ReadRegAttributeString(elm, "DelegateForGUID", string.Empty));
                        valueElement.SetAttributeValue("CompanyLogoUrl", ReadRegAttributeString(elm, "CompanyLogoUrl", string.Empty));
                        companies.Add(valueElement);
                    }

                    // The ValidCompanies child is added after all root attributes are set, so it
                    // comes last inside the saved element.
                    doc.Add(companies);

                    // ToString produces indented XML, which XElement.Parse accepts unchanged on
                    // load.
                    var result = doc.ToString();

                    // Only after this write completes is the guard reopened; if the write throws,
                    // the catch reopens it instead and the file keeps its previous content.
                    await FileHelper.WriteTextAsync(FileNameDalrodexRegEntries, result);
                    AllowSaveDalrodexRegSettings = true;
                }
            }
            catch (Exception exc)
            {
                // Reopening here keeps one failed save from blocking every later one. The values
                // of the failed save are not retried.
                AllowSaveDalrodexRegSettings = true;
            }
        }

        /// <summary>
        /// Restores values from the settings file. A read failure ends the load without changes, and
        /// an empty file that exists is removed. Any exception while parsing or assigning ends the
        /// load silently; values already assigned stay set and the rest keep their previous values.
        /// </summary>
        public static async System.Threading.Tasks.Task LoadDalrodexRegSettings()
        {
            // Stays empty when the read throws, which skips both the deletion check and the parse
            // below.
            var existingRegEntries = string.Empty;
            try
            {
                existingRegEntries = await FileHelper.ReadTextAsync(FileNameDalrodexRegEntries);
            }
            catch (Exception exc)
            {
                // A read failure leaves all settings and companyList exactly as they were before
                // the call.
                existingRegEntries = string.Empty;
            }

            // ReadTextAsync answers a read failure with empty text too, so only a file that really
            // is empty is removed.
            if (string.IsNullOrEmpty(existingRegEntries) && new FileInfo(FileHelper.GetFilePath(FileNameDalrodexRegEntries)) is { Exists: true, Length: 0 })
            {
                // Deletion errors are ignored; the load then simply ends because the text is
                // empty.
                try
                {
                    FileHelper.DeleteFileAsync(FileNameDalrodexRegEntries);
                }
                catch { }
            }

            // Only non-empty text is parsed; an empty or unreadable file changes no settings.
            if (!string.IsNullOrEmpty(existingRegEntries))
            {
                try
                {
                    // Malformed XML throws here and the outer empty catch ends the load before any
                    // property is assigned.
                    var doc = XElement.Parse(existingRegEntries);
                    // Identity values are read first because the password handling and sign-in
                    // below depend on them.
                    AppUserId = ReadRegAttributeString(doc, "UserLogin", string.Empty);
                    AppUserGuid = ReadRegAttributeString(doc, "UserGuid", string.Empty);
                    FullUserName = ReadRegAttributeString(doc, "UserFullName", string.Empty);
                    var encryptedPassword = ReadRegAttributeString(doc, "UserPassword", string.Empty);
                    // Decryption is tried with false, matching the save. If that gives empty text
                    // while the file held a value, a second try with true follows and its result
                    // is kept. Should either call throw, the outer catch ends the load with only
                    // the identity fields set.
                    AppUserPassword = string.IsNullOrEmpty(encryptedPassword) ? string.Empty : FileHelper.DecryptString(encryptedPassword, "ENCRYPTION_KEY_PLACEHOLDER", false);
                    if (string.IsNullOrEmpty(AppUserPassword) && !string.IsNullOrEmpty(encryptedPassword))
                    {
                        AppUserPassword = FileHelper.DecryptString(encryptedPassword, "ENCRYPTION_KEY_PLACEHOLDER", true);
                    }
                    // DemoMode is set here, before the sign-in branch, and set again by the same
                    // expression further down; with ClickLearnEnabled true it is always true.
                    DemoMode = ClickLearnEnabled || ReadRegAttributeBool(doc, "DemoMode", false);
                    // With windowsAccessToken present, the password is discarded and no sign-in is
                    // attempted.
                    if (!string.IsNullOrEmpty(windowsAccessToken))
                    {
                        AppUserPassword = string.Empty;
                    }
                    else if (string.IsNullOrEmpty(AppUserPassword)) // In this case we haven't got a windows logon, so we need to use normal Dalrodex login
                    {
                        // Reached only without a token and without a usable password. A zero
                        // result from App.SilentSignIn skips straight to reading the remaining
                        // values; any other result leads to LoginServiceRequest.
                        var winLoginValid = await App.SilentSignIn();
                        // Every load that reaches this branch waits one more second, whatever
                        // SilentSignIn returned.
                        await System.Threading.Tasks.Task.Delay(1000);
                        if (winLoginValid != 0)
                        {
                            var result = await LoginServiceRequest(false, true);
                            if (IsLoginValid(result))
                            {
                                AppUserPassword = encryptedPassword;
                            }
                            else
                            {
                                // A failed login logs out and ends the load here, so none of the
                                // values below are read and companyList keeps its previous
                                // content.
                                await LogoutFromService(true, "2");
                                return;
                            }
                        }
                    }
                    // From here on each value is read independently; a missing or unconvertible
                    // attribute takes the default given in its call.
                    AppUserPinCode = ReadRegAttributeString(doc, "UserPinCode", string.Empty);
                    PinCodeRequired = ReadRegAttributeBool(doc, "PinCodeRequired", false);
                    PinCodeAttemptCount = ReadRegAttributeInt(doc, "PinCodeAttempt", 0);
                    TouchIdEnabled = ReadRegAttributeBool(doc, "TouchIdEnabled", false);
                    IsLoggedIn = ReadRegAttributeBool(doc, "IsLoggedIn", false);
                    WebCompanyGuid = ReadRegAttributeString(doc, "WebCompanyGuid", string.Empty);
                    // Defaults to true, so a file without this attribute behaves as if the
                    // password was meant to be remembered.
                    RememberPassword = ReadRegAttributeBool(doc, "RememberPassword", true);
                    DemoMode = ClickLearnEnabled || ReadRegAttributeBool(doc, "DemoMode", false); // In case we use ClickLearn, we are always in Demo Mode
                    MaxNumberOfPinnedValues = ReadRegAttributeInt(doc, "NumberOfPinnedValues", 5);
                    DeleteSentItemsIndex = ReadRegAttributeInt(doc, "DeleteSentItemsIndex", 0);
                    // A missing or unreadable date loads as DateTime.MinValue.Date.
                    LastCheckForAppUpgrade = ReadRegAttributeDateTime(doc, "LastCheckForAppUpgrade", DateTime.MinValue.Date);
                    // The -1 default is also what later reaches
                    // expenseInfoPart.HomePageActionIndex when the attribute is missing.
                    HomePageActionIndex = ReadRegAttributeInt(doc, "HomePageActionIndex", -1);
                    VersionForInfoBox = ReadRegAttributeDouble(doc, "VersionShowedInfoPage", 0);
                    AskToSaveImageInPhotos = ReadRegAttributeBool(doc, "AskToSaveImageInPhotos", true);
                    HaveSeenHistoryChanges = ReadRegAttributeBool(doc, "HaveSeenHistoryChanges", true);
                    CurrentCompanyName = ReadRegAttributeString(doc, "CompanyName", string.Empty);
                    AllowShowInfoMessage = ReadRegAttributeBool(doc, "AllowShowInfoMessage", true);
                    CemUrlPrefix = ReadRegAttributeString(doc, CemPrefixPropertyName, string.Empty);
                    CompanyInfoUrl = ReadRegAttributeString(doc, "CompanyInfoURL", string.Empty);
                    CompanyLanguage = ReadRegAttributeInt(doc, "DefaultLCID", 1033);
                    MileageEnabled = ReadRegAttributeBool(doc, "MileageEnabled", false);
                    ExpenseEnabled = ReadRegAttributeBool(doc, "ExpenseEnabled", true);
                    SettlementEnabled = ReadRegAttributeBool(doc, "SettlementEnabled", false);
                    PerDiemEnabled = ReadRegAttributeBool(doc, "PerDiemEnabled", false);
                    PerDiemUserChoosesDeductions = ReadRegAttributeBool(doc, "PerDiemUserChoosesDeductions", false);
                    PDAccommodationDefaultChoice = ReadRegAttributeBool(doc, "PDAccommodationDefaultChoice", false);
                    PDEntertainmentDefaultChoice = ReadRegAttributeBool(doc, "PDEntertainmentDefaultChoice", false);
                    PDDrinksDefaultChoice = ReadRegAttributeBool(doc, "PDDrinksDefaultChoice", false);
                    PDTransportDefaultChoice = ReadRegAttributeBool(doc, "PDTransportDefaultChoice", false);
                    PDBreakfastDefaultChoice = ReadRegAttributeBool(doc, "PDBreakfastDefaultChoice", false);
                    PDLunchDefaultChoice = ReadRegAttributeBool(doc, "PDLunchDefaultChoice", false);
                    PDDinnerDefaultChoice = ReadRegAttributeBool(doc, "PDDinnerDefaultChoice", false);
                    OnlyUseSettlement = ReadRegAttributeBool(doc, "OnlyUseSettlement", false);
                    CompanyUserType = ReadRegAttributeInt(doc, "UserType", 0);
                    AllowBrowse = ReadRegAttributeBool(doc, "AllowBrowse", true);
                    ShowApproved = ReadRegAttributeBool(doc, "ShowApproved", true);
                    ShowRejected = ReadRegAttributeBool(doc, "ShowRejected", true);
                    PictureSize = ReadRegAttributeInt(doc, "PictureSize", 1000);
                    DistanceUnit = ReadRegAttributeInt(doc, MileageDistanceUnit_Exp, 0);
                    TravelTimeUnit = ReadRegAttributeInt(doc, MileageTravelTimeUnit_Exp, 0);
                    PictureQuality = ReadRegAttributeInt(doc, "PictureQuality", 100);
                    NavisionVersion = ReadRegAttributeString(doc, "Version", "10000");

                    SaveImageInCameraRoll = ReadRegAttributeBool(doc, "SaveImageLocally", false);
                    CorporateCreditCard = ReadRegAttributeBool(doc, "CorporateCreditCard", true);
                    WiFiOnlyConnection = ReadRegAttributeBool(doc, "WiFiOnlyConnection", false);
                    ForceConnectionOffline = ReadRegAttributeBool(doc, "ForceConnectionOffline", false);
                    AllowMileageAttachment = ReadRegAttributeBool(doc, "AllowMileageAttachment", false);
                    HistoryLengthInMonths = ReadRegAttributeInt(doc, "HistoryLengthInMonths", 0);
                    DelegateForId = ReadRegAttributeString(doc, "DelegateForID", string.Empty);
                    DelegateForName = ReadRegAttributeString(doc, "DelegateForName", string.Empty);
                    DelegateForGuid = ReadRegAttributeString(doc, "DelegateForGUID", string.Empty);
                    CompanyLogoUrl = ReadRegAttributeString(doc, "CompanyLogoUrl", string.Empty);
                    AddressManagementEnabled = ReadRegAttributeBool(doc, "AddressManagementEnabled", false);
                    ShowQuickImageDescriptionDialog = ReadRegAttributeBool(doc, "ShowQuickImageDescriptionDialog", true);
                    MileageAttachmentExpectation = ReadRegAttributeInt(doc, "MileageAttachmentExpectation", -1);
                    // The stored int is cast straight to the enum; a number with no named member
                    // stays as that unnamed enum value.
                    PreApprovalEnabled = (PreApprovalEnabledEnum)ReadRegAttributeInt(doc, "SettlementPreApprovalEnabled", 0);
                    // The UI part is refreshed only when it exists; any exception here is ignored
                    // so the rest of the load still runs.
                    try
                    {
                        if (App.ExpensesFolder != null && App.ExpensesFolder.expenseInfoPart != null)
                        {
                            App.ExpensesFolder.expenseInfoPart.MileageEnabled = MileageEnabled;
                            App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid = true;
                        }
                    }
                    catch { }
                    // Called after NavisionVersion is assigned so it works from the loaded value
                    // rather than the previous one.
                    SetOnlineVersionFromNavVersion(NavisionVersion);
                    // Called after WebCompanyGuid is assigned, so it uses the loaded company guid.
                    GetStoredCompanyLogoImageSource(WebCompanyGuid);

                    // Stays false when the file has no ValidCompanies element, which selects the
                    // fallback at the end of the load.
                    var areValidCompaniesFound = false;
                    // Only direct children named ValidCompanies are used. Each match clears
                    // companyList first, so with two such elements only the last one's companies
                    // remain.
                    foreach (var node in doc.Elements())
                    {
                        var subelements = node.Elements();

                        if (node.Name.LocalName == "ValidCompanies")
                        {
                            areValidCompaniesFound = true;
                            companyList.Clear();
                            foreach (var valueNode in subelements)
                            {
                                // A plain string cast gives null when the attribute is missing.
                                // Concatenating null with delegCode yields delegCode alone, so a
                                // company without a guid but with delegate "D7" gets the key "D7".
                                var guidState = (string)valueNode.Attribute(CompanyGuid_Exp);
                                var nameState = (string)valueNode.Attribute("CompanyName");
                                var infoURL = (string)valueNode.Attribute("CompanyInfoURL");
                                var cemPrefix = ReadRegAttributeString(valueNode, CemPrefixPropertyName, string.Empty);
                                var mileageEnabled = ReadRegAttributeBool(valueNode, "MileageEnabled", false);
                                var expenseEnabled = ReadRegAttributeBool(valueNode, "ExpenseEnabled", true);
                                var settlementEnabled = ReadRegAttributeBool(valueNode, "SettlementEnabled", false);
                                var perDiemEnabled = ReadRegAttributeBool(valueNode, "PerDiemEnabled", false);
                                var onlyUseSettlement = ReadRegAttributeBool(valueNode, "OnlyUseSettlement", false);
                                var userType = ReadRegAttributeInt(valueNode, "UserType", 0);
                                var pictureSize = ReadRegAttributeInt(valueNode, "PictureSize", 1000);
                                var allowBrowse = ReadRegAttributeBool(valueNode, "AllowBrowse", true);
                                var showApproved = ReadRegAttributeBool(valueNode, "ShowApproved", true);
                                var showRejected = ReadRegAttributeBool(valueNode, "ShowRejected", true);
                                var distUnit = ReadRegAttributeInt(valueNode, MileageDistanceUnit_Exp, 0);
                                var travelUnit = ReadRegAttributeInt(valueNode, MileageTravelTimeUnit_Exp, 0);
                                var lang = ReadRegAttributeInt(valueNode, "DefaultLCID", 1033);
                                var version = ReadRegAttributeString(valueNode, "Version", "10000");
                                var delegCode = ReadRegAttributeString(valueNode, "DelegateForID", string.Empty);
                                var delegName = ReadRegAttributeString(valueNode, "DelegateForName", string.Empty);
                                var delegGuid = ReadRegAttributeString(valueNode, "DelegateForGUID", string.Empty);
                                var logoUrl = ReadRegAttributeString(valueNode, "CompanyLogoUrl", string.Empty);
                                var choosesDeduc = ReadRegAttributeBool(valueNode, "PerDiemUserChoosesDeductions", false);
                                var accommodation = ReadRegAttributeBool(valueNode, "PDAccommodationDefaultChoice", false);
                                var entertainment = ReadRegAttributeBool(valueNode, "PDEntertainmentDefaultChoice", false);
                                var drinks = ReadRegAttributeBool(valueNode, "PDDrinksDefaultChoice", false);
                                var transport = ReadRegAttributeBool(valueNode, "PDTransportDefaultChoice", false);
                                var breakfast = ReadRegAttributeBool(valueNode, "PDBreakfastDefaultChoice", false);
                                var lunch = ReadRegAttributeBool(valueNode, "PDLunchDefaultChoice", false);
                                var dinner = ReadRegAttributeBool(valueNode, "PDDinnerDefaultChoice", false);

                                // Each company is rebuilt as a CompanyValue element string. That
                                // is the form SaveDalrodexRegSettings parses back with
                                // XElement.Parse.
                                var doc2 = new XElement("CompanyValue");
                                // SetAttributeValue with a null value adds no attribute, so a
                                // missing CompanyName or CompanyInfoURL is also missing in the
                                // rebuilt string.
                                doc2.SetAttributeValue("CompanyName", nameState);
                                doc2.SetAttributeValue("CompanyInfoURL", infoURL);
                                doc2.SetAttributeValue(CemPrefixPropertyName, cemPrefix);
                                doc2.SetAttributeValue("MileageEnabled", mileageEnabled);
                                doc2.SetAttributeValue("ExpenseEnabled", expenseEnabled);
                                doc2.SetAttributeValue("SettlementEnabled", settlementEnabled);
                                doc2.SetAttributeValue("PerDiemEnabled", perDiemEnabled);
                                doc2.SetAttributeValue("OnlyUseSettlement", onlyUseSettlement);
                                doc2.SetAttributeValue("UserType", userType);
                                doc2.SetAttributeValue("PictureSize", pictureSize);
                                doc2.SetAttributeValue("AllowBrowse", allowBrowse);
                                doc2.SetAttributeValue("ShowApproved", showApproved);
                                doc2.SetAttributeValue("ShowRejected", showRejected);
                                doc2.SetAttributeValue(MileageDistanceUnit_Exp, distUnit);
                                doc2.SetAttributeValue(MileageTravelTimeUnit_Exp, travelUnit);
                                doc2.SetAttributeValue("DefaultLCID", lang);
                                doc2.SetAttributeValue("Version", version);
                                doc2.SetAttributeValue("DelegateForID", delegCode);
                                doc2.SetAttributeValue("DelegateForName", delegName);
                                doc2.SetAttributeValue("DelegateForGUID", delegGuid);
                                doc2.SetAttributeValue("CompanyLogoUrl", logoUrl);
                                doc2.SetAttributeValue("PerDiemUserChoosesDeductions", choosesDeduc);
                                doc2.SetAttributeValue("PDAccommodationDefaultChoice", accommodation);
                                doc2.SetAttributeValue("PDEntertainmentDefaultChoice", entertainment);
                                doc2.SetAttributeValue("PDDrinksDefaultChoice", drinks);
                                doc2.SetAttributeValue("PDTransportDefaultChoice", transport);
                                doc2.SetAttributeValue("PDBreakfastDefaultChoice", breakfast);
                                doc2.SetAttributeValue("PDLunchDefaultChoice", lunch);
                                doc2.SetAttributeValue("PDDinnerDefaultChoice", dinner);

                                // The serialized CompanyValue element becomes the companyList
                                // value. Two companies with the same guid and delegate produce the
                                // same key.
                                var finalCompanyGuid = doc2.ToString();
                                // The key is the company guid followed by DelegateForID. For
                                // example, guid "A1" with delegate "D7" gives "A1D7", and with no
                                // delegate the key is just "A1". SaveDalrodexRegSettings maps keys
                                // back to a guid through GetCompanyGuidFromCompanyListElement.
                                companyList.Add(guidState + delegCode, finalCompanyGuid);
                            }
                        }
                    }

                    try
                    {
                        // HomePageActionIndex is pushed before startPageInfoPart is touched; if
                        // startPageInfoPart is null, the empty catch ends this block after that
                        // first assignment.
                        if (App.ExpensesFolder != null && App.ExpensesFolder.expenseInfoPart != null)
                        {
                            App.ExpensesFolder.expenseInfoPart.HomePageActionIndex = HomePageActionIndex;
                            // Shows FullUserName, or AppUserId when no full name was stored.
                            App.ExpensesFolder.startPageInfoPart.UserNameSelected = string.IsNullOrEmpty(FullUserName) ? AppUserId : FullUserName;
                            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = CurrentCompanyName;
                        }
                    }
                    catch { }

                    // Runs only when the file named a current company but had no ValidCompanies
                    // element; a present but empty ValidCompanies leaves companyList empty.
                    if (!string.IsNullOrEmpty(CurrentCompanyName) && !areValidCompaniesFound)
                    {
                        companyList.Clear();
                        // The list is seeded with the current company alone, keyed by
                        // WebCompanyGuid, so a later save writes a ValidCompanies element holding
                        // just that company.
                        var finalCompanyGuid = CreateCompanyValueXML(CurrentCompanyName, CompanyInfoUrl);
                        companyList.Add(WebCompanyGuid, finalCompanyGuid);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The explicit bool conversion of XAttribute accepts "true", "false", "1" and "0" in any
        /// letter case. Any other text, such as "yes", throws and returns defaultValue. A null doc
        /// also ends in the catch and returns defaultValue.
        /// </summary>
        public static bool ReadRegAttributeBool(XElement doc, string attributeName, bool defaultValue = false)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null ? (bool)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Tries primaryCultureInfo first and then the current culture. If both throw, the result
        /// is DateTime.MinValue. A null string is not an error: Convert.ToDateTime returns
        /// DateTime.MinValue for it on the first try.
        /// </summary>
        public static DateTime ParseDateTimeStringInvariantCulture(string datetimeString, System.Globalization.CultureInfo primaryCultureInfo)
        {
            // first try the given culture and second the current culture
            var dateTime = DateTime.MinValue;
            var encounteredError = false;
            try
            {
                dateTime = Convert.ToDateTime(datetimeString, primaryCultureInfo);
                encounteredError = false;
            }
            catch
            {
                encounteredError = true;
            }

            // Only reached when the first conversion threw; a successful first parse is returned
            // without trying the current culture.
            if (encounteredError)
            {
                try
                {
                    // Try default culture
                    dateTime = Convert.ToDateTime(datetimeString);
                    encounteredError = false;
                }
                catch
                {
                    dateTime = DateTime.MinValue;
                }
            }

            return dateTime;
        }

        /// <summary>
        /// The cast reads the XmlConvert form that SetAttributeValue writes for a DateTime. Text in
        /// a culture-specific format throws and gives defaultValue;
        /// ParseDateTimeStringInvariantCulture is not used here.
        /// </summary>
        public static DateTime ReadRegAttributeDateTime(XElement doc, string attributeName, DateTime defaultValue)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null ? (DateTime)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// An empty attribute returns defaultValue without attempting a parse; non-empty text that
        /// is not a guid throws inside the cast and also returns defaultValue.
        /// </summary>
        public static Guid ReadRegAttributeGuid(XElement doc, string attributeName, Guid defaultValue = default)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null && !string.IsNullOrEmpty(val.Value) ? (Guid)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The int conversion parses invariant XML number text. "abc", "1.5" or a value outside the
        /// int range throws and returns defaultValue. For example, PictureSize "abc" loads as 1000.
        /// </summary>
        public static int ReadRegAttributeInt(XElement doc, string attributeName, int defaultValue = 0)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null ? (int)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The double conversion uses invariant XML number text, so "1.5" parses but "1,5" throws
        /// and returns defaultValue.
        /// </summary>
        public static double ReadRegAttributeDouble(XElement doc, string attributeName, double defaultValue = 0)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null ? (double)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A present but empty attribute returns an empty string, not defaultValue. For example,
        /// Version="" loads as an empty version rather than "10000". Only a missing attribute or a
        /// null doc gives the default.
        /// </summary>
        public static string ReadRegAttributeString(XElement doc, string attributeName, string defaultValue = "")
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null ? (string)val : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reports presence only; the value is not inspected, so an empty attribute still counts. A
        /// null doc returns false through the catch.
        /// </summary>
        public static bool RegAttributeExist(XElement doc, string attributeName)
        {
            try
            {
                var val = doc.Attribute(attributeName);
                return val != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when logged in and, if a company is required, WebCompanyGuid is set. Returns 2
        /// when logged in with a company required but none set. Returns 1 when not logged in. For
        /// example, companyMustBecSelected true and IsLoggedIn false fall to the else branch and
        /// give 1, not 2.
        /// </summary>
        public static int IsLoginToServiceErrorCode(bool companyMustBecSelected = true)
        {
            if (companyMustBecSelected && IsLoggedIn)
            {
                if (!string.IsNullOrEmpty(WebCompanyGuid))
                {
                    return 0;
                }
                else
                {
                    return 2;
                }
            }
            else
            {
                if (IsLoggedIn)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }

    }
}
