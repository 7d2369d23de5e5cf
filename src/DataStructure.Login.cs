/*
 * Signs the user in to the online expense service, loads the companies and their expense setups
 * into shared static state, and signs the user out again. LoginServiceRequest drives sign-in. It
 * runs a silent sign-in, builds a request with CreateLoginRequestDocumentXml, calls the
 * authentication endpoint and passes the reply to ParseLoginRequest. ParseLoginRequest then calls
 * AddExtraSetupProperties, which sends one setup request per data-center prefix and merges the
 * replies, and ParseLoginRequestProperties, which fills companyList and the current session.
 * LogoutFromService clears the same static fields and companyList, so it undoes what a login sets.
 * Smaller helpers save and load notification document IDs in an XML file, check connectivity,
 * validate the PIN code and build time-stamped file names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Interface;
using Microsoft.AppCenter.Analytics;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace ZennoRa
{
    static partial class DataStructure
    {
        /// <summary>
        /// With companyMustBeSelected true, being logged in is not enough; a company GUID must also
        /// be set. allowIfNotVerified accepts a login whose company is not chosen yet. With
        /// showBusyDialog, a logged-in user who acts while the start-up load still runs sees the
        /// busy screen until that load ends.
        /// </summary>
        public static bool IsLoginToService(bool companyMustBeSelected = true, bool showBusyDialog = false, bool allowIfNotVerified = false)
        {
            // When the user is not logged in, the result is false whatever the flags are.
            if (IsLoggedIn)
            {
                // The busy screen is switched on before the company check below. A logged-in user
                // with no company chosen can therefore see it while the method still returns
                // false.
                if (showBusyDialog && App.ExpensesFolder?.IsLoadingData == true)
                    App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = true;
                // Example: IsLoggedIn is true, companyMustBeSelected is true, allowIfNotVerified
                // is false and WebCompanyGuid is empty; all three tests fail and the method
                // returns false. Setting either flag the other way, or setting a company GUID,
                // returns true.
                if (!companyMustBeSelected || allowIfNotVerified || !string.IsNullOrEmpty(WebCompanyGuid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each ID is written as a Document element, with the ID in the DocumentId_Exp attribute,
        /// under a Documents root, and the whole file is replaced. An empty list writes an empty
        /// Documents element, and any failure is swallowed, so the caller is never told about it.
        /// </summary>
        public static async Task SaveNotificationDocumentInfo(IList<Guid> notificationIds)
        {
            try
            {
                var xmlWriter = new XElement("Documents");
                foreach (var notificationId in notificationIds)
                {
                    var xmlDocument = new XElement("Document");
                    xmlDocument.SetAttributeValue(DocumentId_Exp, notificationId);
                    xmlWriter.Add(xmlDocument);
                }
                var xmlWriterString = xmlWriter.ToString();
                // LoadNotificationDocumentInfo and DeleteNotificationDocumentInfoFile use this
                // same file name, so the three methods must keep it in step.
                await FileHelper.WriteTextAsync("NotificationHanderElements.xml", xmlWriterString);
            }
            catch { }
        }
        /// <summary>
        /// Reads back the file written by SaveNotificationDocumentInfo. It returns null, never an
        /// empty list, when the file is missing or empty, cannot be parsed, or holds no usable ID,
        /// so callers must test for null.
        /// </summary>
        public static async Task<IList<Guid>> LoadNotificationDocumentInfo()
        {
            try
            {
                var xmlString = await FileHelper.ReadTextAsync("NotificationHanderElements.xml");
                if (!string.IsNullOrEmpty(xmlString))
                {
                    var doc = XElement.Parse(xmlString);
                    var list = new List<Guid>();
                    foreach (var documentElement in doc.Elements("Document"))
                    {
                        // Guid.Empty is passed as the default, and any entry read back as
                        // Guid.Empty is skipped rather than returned.
                        var notificationId = ReadRegAttributeGuid(documentElement, DocumentId_Exp, Guid.Empty);
                        if (notificationId != Guid.Empty)
                            list.Add(notificationId);
                    }

                    return list.Any() ? list : null;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Removes the notification ID file when it exists; any error is swallowed.
        /// </summary>
        public static async Task DeleteNotificationDocumentInfoFile()
        {
            try
            {
                if (FileHelper.ExistsAsync("NotificationHanderElements.xml"))
                    await FileHelper.DeleteFileAsync("NotificationHanderElements.xml");
            }
            catch { }
        }

        /// <summary>
        /// Ends the session. When logoutFrom is given, it first reports the reason to analytics and
        /// to the start page. It then clears the session fields, unregisters push notifications,
        /// signs out of the app and updates the start page. With doLogoutFromDemo false, demo mode
        /// stays on.
        /// </summary>
        public static async Task LogoutFromService(bool doLogoutFromDemo = true, string logoutFrom = "")
        {
            if (!string.IsNullOrEmpty(logoutFrom))
            {
                // The Error value takes the form "<signinTypeStatus> -<logoutFrom>-
                // <signOutErrorMessage>", for example "EM (user, True, True) -Sync-
                // NewLoginIsRequired".
                var logoutDictionary = new Dictionary<string, string>
                {
                    { "FromId", logoutFrom },
                    { "Error", signinTypeStatus + " -" + logoutFrom + "- " + signOutErrorMessage }
                };
                Analytics.TrackEvent("LogoutFrom2", logoutDictionary);
                App.ExpensesFolder.startPageMessageInfo.LogoutFromOnline = logoutFrom;
            }

            CompanyLogoImageSource = null;
            IsLoggedIn = false;
            WebCompanyGuid = string.Empty;
            AppUserPassword = string.Empty;
            windowsAccessToken = string.Empty;
            CurrentCompanyName = string.Empty;
            CompanyInfoUrl = string.Empty;
            accessToken = string.Empty;
            OcrKey = string.Empty;
            // Both lists are emptied in place, so any code holding a reference to the same list
            // sees it empty.
            companyList.Clear();
            mileageAddressList.Clear();
            DelegateForId = string.Empty;
            DelegateForName = string.Empty;
            DelegateForGuid = string.Empty;
            // Push unregistration runs before App.SignOut while session data is being cleared, and
            // the registration code is then marked NotCalled.
            await PushNotification.NotificationStructure.UnRegisterPushNotification();
            PushNotification.NotificationStructure.PushNotificationRegistrationCode = PushNotification.NotificationStructure.NotificationWebRegistrationResponseEnum.NotCalled;
            await App.SignOut();
            if (doLogoutFromDemo)
            {
                DemoMode = false;
            }
            // CurrentCompanyName was emptied above, so this clears the company name shown on the
            // start page.
            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = CurrentCompanyName;

            // Login writing is allowed again after a logout.
            UserActions.AllowLoginWrite = true;
        }

        /// <summary>
        /// pingCem picks the online service URL, otherwise the authentication URL. Any ping result
        /// other than SendDocument_OK sets the offline and poor-connection flags and returns false.
        /// A later successful check does not reset these flags.
        /// </summary>
        public static async Task<bool> IsNetworkConnectionOk(double timeoutInSeconds, bool pingCem)
        {
            if (await WebServiceHelper.WebPingLoginServerConnection(pingCem ? WebDalrodexOnlineUrl : WebDalrodexAuthenticationUrl, timeoutInSeconds) == SendDocument_OK)
                return true;

            ForceConnectionOffline = true;
            App.ExpensesFolder.startPageMessageInfo.PoorInternetConnection = true;
            return false;
        }

        #region Service Login/Logout

        static string GetUserFromEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return string.Empty;

            var emailSplit = email.Split('@');
            if (emailSplit.Length > 0)
                return emailSplit[0];

            return string.Empty;
        }
        /// <summary>
        /// A Windows access token, when present, takes precedence and yields an AppLoginSSORequest.
        /// Otherwise both login and password are needed for an AppLoginRequest. Each path sets
        /// signinTypeStatus, which later analytics events carry. That summary holds only the part
        /// before '@' and true/false checks, never the password itself.
        /// </summary>
        static string CreateLoginRequestDocumentXml(string login, string password, string winAccessToken)
        {
            var loginPart = GetUserFromEmail(login); ;
            if (!string.IsNullOrEmpty(winAccessToken))
            {
                var xmlWrite = new XElement("AppLoginSSORequest");
                var xmlWin = new XElement("AccessToken");
                xmlWin.SetValue(winAccessToken);
                xmlWrite.Add(xmlWin);
                // ssoOk only records whether the token is longer than MaxNumberOfImages
                // characters; it does not stop the request.
                var ssoOk = winAccessToken.Length > MaxNumberOfImages;
                signinTypeStatus = "SSO (" + loginPart + ", " + ssoOk.ToString() + ")";
                return xmlWrite.ToString();
            }

            // With no token and a missing login or password, the method returns null.
            // LoginServiceRequest then skips the web call.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(login))
            {
                signinTypeStatus = "EM/SSO (FALSE)";
                return null;
            }
            var xml = new XElement("AppLoginRequest");
            var xmlUserName = new XElement("UserName");
            var xmlPassword = new XElement("Password");

            xmlUserName.SetValue(login);
            xmlPassword.SetValue(password);

            xml.Add(xmlUserName);
            xml.Add(xmlPassword);

            var emPart = login.Contains("@") && login.Contains(".") && login.Length > 3;
            var pwPart = password.Length > 5;

            signinTypeStatus = "EM (" + loginPart + ", " + emPart.ToString() + ", " + pwPart.ToString() + ")";
            return xml.ToString();
        }
        /// <summary>
        /// The input maps each company GUID to a CompanyValue element carrying Version, CompanyName
        /// and the data-center prefix. The method groups the companies by prefix and sends one
        /// GetExpenseSetupsRequest per group. It stamps the prefix into each reply and merges the
        /// replies into one XML string. With no token, no companies, only empty replies or any
        /// exception, it returns a user-facing message instead, which ParseLoginRequestProperties
        /// then handles.
        /// </summary>
        static async Task<string> AddExtraSetupProperties(IDictionary<string, XElement> companyListAndVersion)
        {
            try
            {
                // Within this method, this local variable hides the class field of the same name.
                string accessToken = await GetAccessToken();
                if (!string.IsNullOrEmpty(accessToken))
                {
                    var firstCompanyId = string.Empty;

                    var overallResponse = string.Empty;
                    if (companyListAndVersion != null && companyListAndVersion.Any())
                    {
                        // Get prefix list
                        var prefixList = new List<string>();
                        foreach (var company in companyListAndVersion)
                        {
                            // Distinct prefixes are collected in first-seen order; companies
                            // without a prefix get string.Empty and form their own group.
                            var cemPrefix = ReadRegAttributeString(company.Value, CemPrefixPropertyName, string.Empty);
                            if (cemPrefix != null)
                            {
                                if (!prefixList.Contains(cemPrefix))
                                    prefixList.Add(cemPrefix);
                            }
                        }

                        var externalCallList = new Dictionary<string, XElement>();
                        foreach (var prefix in prefixList)
                        {
                            var xmlWriter = new XElement("GetExpenseSetupsRequest");
                            var validCompaniesElement = new XElement("ValidCompanies");

                            foreach (var company in companyListAndVersion)
                            {
                                var company2 = new XElement("ValidCompany");

                                var companyGuid = company.Key;
                                // A company without a Version attribute is sent with "3000".
                                var versionStatic = ReadRegAttributeString(company.Value, "Version", "3000");
                                var prefixEm = ReadRegAttributeString(company.Value, CemPrefixPropertyName, string.Empty);

                                if (prefixEm == prefix)
                                {
                                    // Checking same dataprefix
                                    if (string.IsNullOrEmpty(firstCompanyId))
                                    {
                                        firstCompanyId = companyGuid;
                                        CemUrlPrefix = prefixEm;
                                    }

                                    company2.SetAttributeValue(CompanyGuid_Exp, companyGuid);
                                    company2.SetAttributeValue("EmVersion", versionStatic);
                                    company2.SetAttributeValue(CemPrefixPropertyName, prefixEm);
                                    validCompaniesElement.Add(company2);
                                }
                            }
                            xmlWriter.Add(validCompaniesElement);
                            externalCallList.Add(prefix, xmlWriter);
                        }

                        // CallExpenseManagement
                        foreach (var kvp in externalCallList)
                        {
                            var xmlRequestString = kvp.Value.ToString();
                            // Every platform other than iOS is reported as Android.
                            var appOsString = DeviceInfo.Platform == DevicePlatform.iOS ? "&appOs=iOS" : "&appOs=Android";
                            var prefixKey = kvp.Key;

                            var startCemTime = DateTime.Now;
                            var response = await WebServiceHelper.WebGetLoginSetupsAsync(WebDalrodexOnlineUrlWithCemPrefix(prefixKey) + "/api/v2/company/" + firstCompanyId + "/App/GetExpenseSetups?username=" + AppUserId + appOsString, xmlRequestString, accessToken);

                            // Call durations are kept only for the EUN and AUE prefixes, matched
                            // without regard to case, and rounded to one decimal; 2.345 s becomes
                            // 2.3.
                            switch (prefixKey.ToUpper())
                            {
                                case "EUN":
                                    loginCemDurationEun = DateTime.Now - startCemTime;
                                    loginCemDurationSecondsEun = Math.Round(loginCemDurationEun.TotalSeconds, 1);
                                    break;
                                case "AUE":
                                    loginCemDurationAue = DateTime.Now - startCemTime;
                                    loginCemDurationSecondsAue = Math.Round(loginCemDurationAue.TotalSeconds, 1);
                                    break;
                            }

                            // The reply is parsed as XML here. An empty or non-XML reply from any
                            // prefix throws into the outer catch, and the results already gathered
                            // from other prefixes are dropped for the fallback message.
                            response = InsertDataCenterPrefixInResponse(response, prefixKey);
                            // The first reply becomes the base document, and each later non-empty
                            // reply is merged into it.
                            if (string.IsNullOrEmpty(overallResponse))
                            {
                                overallResponse = response;
                            }
                            else if (!string.IsNullOrEmpty(response))
                            {
                                overallResponse = MergeCompanySettingsIntoOverallDocument(overallResponse, response);
                            }
                        }
                    }

                    // The start-up duration is measured only once, from the start time that
                    // LoginServiceRequest records. The duration is left at zero when that start
                    // time is not earlier than now.
                    if (startUpDuration == TimeSpan.Zero)
                    {
                        if (startUpStartTime < DateTime.Now)
                        {
                            startUpDuration = DateTime.Now - startUpStartTime;
                        }
                    }

                    if (!string.IsNullOrEmpty(overallResponse))
                        return overallResponse;
                }
            }
            catch (Exception)
            { }

            // The message depends on whether the connection is currently allowed, for example when
            // only WiFi syncing is permitted.
            return IsConnectionAllowed ? "The Online Service is not responding maybe because of no internet connection. Try again later." : "Only allowing syncronizing using WiFi ..";
        }

        /// <summary>
        /// Adds the prefix to every ValidCompany at any depth, including those nested in delegate
        /// entries, but never overwrites a prefix the service already sent.
        /// </summary>
        private static string InsertDataCenterPrefixInResponse(string response, string prefixKey)
        {
            var doc = XDocument.Parse(response);
            foreach (var validCompany in doc.Descendants("ValidCompany"))
            {
                if (validCompany.Attribute(CemPrefixPropertyName) == null)
                {
                    validCompany.SetAttributeValue(CemPrefixPropertyName, prefixKey);
                }
            }

            return doc.ToString();
        }

        /// <summary>
        /// Merges the second document into the first and returns the first, serialized again.
        /// ValidCompany entries are matched by company GUID and delegate entries by
        /// DelegateForGUID. Entries with no GUID are dropped. If the first document has no
        /// ValidCompanies element, the second one's companies are not added.
        /// </summary>
        private static string MergeCompanySettingsIntoOverallDocument(string overallResponse, string response)
        {
            var doc1 = XDocument.Parse(overallResponse);
            var doc2 = XDocument.Parse(response);

            // Merge ValidCompanies
            var validCompany1 = doc1.Descendants("ValidCompanies").FirstOrDefault();
            var validCompanyEelements2 = doc2.Descendants("ValidCompanies").Elements("ValidCompany");

            if (validCompany1 != null)
            {
                // The GUID set is built once, before the loop. Two entries with the same GUID
                // inside the second document are therefore both added.
                var existingGuids = new HashSet<string>(validCompany1.Elements("ValidCompany")
                    .Select(vc => vc.Attribute(CompanyGuid_Exp)?.Value));

                foreach (var vc2 in validCompanyEelements2)
                {
                    var guid = vc2.Attribute(CompanyGuid_Exp)?.Value;
                    if (guid != null && !existingGuids.Contains(guid))
                    {
                        // vc2 still belongs to doc2, so LINQ to XML adds a copy and leaves doc2
                        // unchanged.
                        validCompany1.Add(vc2);
                    }
                }
            }

            // Merge ValidDelegateCompanies
            var validDelegateCompanies1 = doc1.Descendants("ValidDelegateCompanies").FirstOrDefault();
            var validDelegateCompanyElements2 = doc2.Descendants("ValidDelegateCompanies").Elements("ValidDelegateCompany");

            if (validDelegateCompanyElements2 != null && validDelegateCompanyElements2.Count() > 0)
            {
                // A missing ValidDelegateCompanies container is created at the root so the
                // delegate entries have a place to go.
                if (validDelegateCompanies1 == null)
                {
                    // If doc1 doesn't have ValidDelegateCompanies, add it
                    validDelegateCompanies1 = new XElement("ValidDelegateCompanies");
                    doc1.Root.Add(validDelegateCompanies1);
                }

                var existingDelegateGuids = new HashSet<string>(validDelegateCompanies1.Elements("ValidDelegateCompany")
                    .Select(vc => vc.Attribute("DelegateForGUID")?.Value));

                foreach (var vcDelegate2 in validDelegateCompanyElements2)
                {
                    var delegateGuid = vcDelegate2.Attribute("DelegateForGUID")?.Value;
                    if (delegateGuid != null && !existingDelegateGuids.Contains(delegateGuid))
                    {
                        validDelegateCompanies1.Add(vcDelegate2);
                    }
                }
            }

            return doc1.ToString();
        }

        /// <summary>
        /// Runs only when LoginValidationIsNeeded is true. An empty string means success, or that
        /// no validation was needed; anything else is a message for the user. On success it also
        /// refreshes the company logos unless testConnection is set. A non-empty result clears the
        /// validation-needed flag before it is returned.
        /// </summary>
        public static async Task<string> LoginServiceRequest(bool testConnection = false, bool verifyWindowsLogin = true)
        {
            if (LoginValidationIsNeeded())
            {
                string resultEs = string.Empty;
                try
                {
                    // The start time is recorded only while the start-up duration is still unset,
                    // and AddExtraSetupProperties reads it.
                    if (startUpDuration == TimeSpan.Zero)
                    {
                        startUpStartTime = DateTime.Now;
                    }
                    // Without Windows verification, loginResult stays SilentLoginError, so the
                    // access-token check below cannot match.
                    int loginResult = (int)WindowsLoginErrorHandling.LoginFunctionType.SilentLoginError;
                    if (verifyWindowsLogin)
                    {
                        loginResult = await App.SilentSignIn();
                        await Task.Delay(500);
                        // A silent sign-in result of 0 clears the stored password, so the request
                        // is built from the Windows token.
                        AppUserPassword = loginResult == 0 ? string.Empty : AppUserPassword;
                    }

                    var requestXml = string.Empty;
                    try
                    {
                        requestXml = CreateLoginRequestDocumentXml(AppUserId, AppUserPassword, windowsAccessToken);
                    }
                    catch
                    {
                        requestXml = "abcd";
                    }

                    // The order matters. The specific access-token message is returned only when
                    // both credentials are empty and the silent sign-in reported an invalid token;
                    // the generic no-values message covers the remaining empty-credential cases.
                    if (string.IsNullOrEmpty(AppUserPassword) && string.IsNullOrEmpty(windowsAccessToken) && loginResult == (int)WindowsLoginErrorHandling.LoginFunctionType.SilentLoginAccessTokenNotValid)
                    {
                        return "COA10001: AccessToken required";
                    }

                    if (string.IsNullOrEmpty(AppUserPassword) && string.IsNullOrEmpty(windowsAccessToken))
                    {
                        return Login_NoValidLoginValues_Logout;
                    }

                    // A null request from CreateLoginRequestDocumentXml leaves the response empty,
                    // and ParseLoginRequest turns that into the connection message.
                    if (string.IsNullOrEmpty(requestXml))
                    {
                        resultEs = string.Empty;
                    }
                    else
                    {
                        // The endpoint follows UseWindowsLogin, not the kind of request body built
                        // above.
                        var uri = UseWindowsLogin ? "loginSso" : "login";
                        var startTime = DateTime.Now;
                        resultEs = await WebServiceHelper.WebLoginRequestAsync2(WebDalrodexAuthenticationUrl + "/api/v1/AppController/" + uri, requestXml);
                        loginAuthDuration = DateTime.Now - startTime;
                        // Math.Round rounds halves to the nearest even number by default, so 2.5 s
                        // is stored as 2 and 3.5 s as 4.
                        loginAuthDurationSeconds = Math.Round(loginAuthDuration.TotalSeconds);  // Remove the rest of the decimal -xx
                    }
                }
                catch (ConnectionNotAllowedException connectionNotAllowedEx)
                {
                    return connectionNotAllowedEx.Message;
                }

                // When IsConnected is false, parsing is skipped and the empty result takes the
                // success branch below.
                var result = IsConnected ? await ParseLoginRequest(resultEs) : string.Empty;
                if (string.IsNullOrEmpty(result))
                {
                    if (!testConnection)
                    {
                        await UpdateCompaniesLogoList();
                    }
                    return string.Empty;
                }
                else
                {
                    ClearLoginValidationIsNeeded();
                    return result;
                }
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Matches the message in upper case against the known login errors, and the first match
        /// wins. It stores the matched text in signOutErrorMessage, and only the new-silent-login
        /// case also sets the start page metadata. A null message throws on ToUpper.
        /// </summary>
        public static bool IsLoginValid(string responseMsg)
        {
            var msg = responseMsg.ToUpper();
            if (WindowsLoginErrorHandling.Error_RequireNewSilentLogin(msg))
            {
                signOutErrorMessage = "NewLoginIsRequired";
                App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NewLoginIsRequired";
                return false;
            }
            if (msg.Contains(Login_UserDoNotExists.ToUpper()))
            {
                signOutErrorMessage = Login_UserDoNotExists;
                return false;
            }
            if (msg.Contains(Login_NoValidClientForUser.ToUpper()))
            {
                signOutErrorMessage = Login_NoValidClientForUser;
                return false;
            }
            if (msg.Contains(Login_UserIsNotAuthorizedForApp.ToUpper()))
            {
                signOutErrorMessage = Login_UserIsNotAuthorizedForApp;
                return false;
            }
            if (msg.Contains(Login_UserIsNotSetForEMAuthorization.ToUpper()))
            {
                signOutErrorMessage = Login_UserIsNotSetForEMAuthorization;
                return false;
            }
            if (msg.Contains(Login_NoValidLoginValues_Logout.ToUpper()))
            {
                signOutErrorMessage = Login_NoValidLoginValues_Logout;
                return false;
            }
            if (msg.Contains(Login_NoCompaniesExists_Logout.ToUpper()))
            {
                signOutErrorMessage = Login_NoCompaniesExists_Logout;
                return false;
            }
            // Matches on a shorter phrase but stores the fuller fixed text.
            if (msg.Contains("This user has a client that is moving data".ToUpper()))
            {
                signOutErrorMessage = "This user has a client that is moving data center";
                return false;
            }

            return true;
        }
        /// <summary>
        /// A PIN counts as valid when it has exactly PinCodeLength characters and Convert.ToInt32
        /// accepts it. Example with a length of 4: "0123" is valid, while "12a4" throws inside the
        /// try and returns false.
        /// </summary>
        public static bool HaveValidPinCode()
        {
            if (!string.IsNullOrEmpty(AppUserPinCode) && AppUserPinCode.Length == PinCodeLength)
            {
                try
                {
                    Convert.ToInt32(AppUserPinCode);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
        /// <summary>
        /// A one-shot switch: a pending delayed login, plus a valid PIN or demo mode, clears
        /// DelayedLoginState and keeps the action for later. Every other call clears any stored
        /// action.
        /// </summary>
        public static async Task<bool> DelayedLoginStartupActive(Action action)
        {
            if (App.ExpensesFolder.DelayedLoginState && (HaveValidPinCode() || DemoMode))
            {
                App.ExpensesFolder.DelayedLoginState = false;
                delayedAction = action;
                return true;
            }
            delayedAction = null;
            return false;
        }

        /// <summary>
        /// companyList keys are the company GUID for the user's own companies and the GUID plus
        /// DelegateForID for delegate companies. An empty DelegateForId therefore looks up the
        /// user's own entry.
        /// </summary>
        public static bool IsCompanyInListForLoginUser()
        {
            foreach (var kvp in companyList)
            {
                if (kvp.Key == (WebCompanyGuid + DelegateForId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports success whenever the service returns any non-empty text.
        /// </summary>
        public static async Task<bool> RequestNewPassword()
        {
            return !string.IsNullOrEmpty(await WebServiceHelper.WebRequestNewPassword(WebDalrodexAuthenticationUrl + "/api/v1/AppController/requestpassword?userName=" + AppUserId));
        }
        #endregion

        /// <summary>
        /// The UTC time stamp has 17 digits, ending in milliseconds, and is added directly after
        /// ImageFilenamePrefix.
        /// </summary>
        public static string GenerateImageFilename()
        {
            var now = DateTime.UtcNow;
            var imageFilename = ImageFilenamePrefix + now.ToString("yyyyMMddhhmmssfff");
            return imageFilename;
        }

        /// <summary>
        /// Dots and spaces are removed from the base name before the time stamp. Example: "My
        /// File.v2.pdf" gives the base "My File.v2", which becomes "MyFilev2_" plus the 17-digit
        /// stamp plus ".pdf".
        /// </summary>
        public static string GenerateDocumentFilename(string basedOnFilename)
        {
            var now = DateTime.UtcNow;
            var filenameNoExtension = System.IO.Path.GetFileNameWithoutExtension(basedOnFilename);
            var filenameNoExtensionModified = filenameNoExtension.Replace(".", "").Replace(" ", "");
            var extension = System.IO.Path.GetExtension(basedOnFilename);
            var documentFilename = filenameNoExtensionModified + "_" + now.ToString("yyyyMMddhhmmssfff") + extension;
            return documentFilename;
        }


        /// <summary>
        /// Same time stamp as the image names, after DocumentFilenamePrefix and with no extension.
        /// </summary>
        public static string GenerateDocumentFilename()
        {
            var now = DateTime.UtcNow;
            var documentFilename = DocumentFilenamePrefix + now.ToString("yyyyMMddhhmmssfff");
            return documentFilename;
        }

        #region ParsingWebLogin
        /// <summary>
        /// Parses the authentication reply. A non-empty UserGUID marks the user as logged in.
        /// Companies with both a GUID and a name are collected, keeping the first entry per GUID,
        /// and handed to AddExtraSetupProperties, whose merged reply then goes to
        /// ParseLoginRequestProperties.
        /// </summary>
        private static async Task<string> ParseLoginRequest(string responseXml, bool testConnection = false)
        {
            if (string.IsNullOrEmpty(responseXml))
                return IsConnectionAllowed ? "The Online Service is not responding maybe because of no internet connection. Try again later." : "Only allowing syncronizing using WiFi ..";

            try
            {
                var doc = XElement.Parse(responseXml);

                bool clientInfoOK = false;
                double webAppVersionTmp = ReadRegAttributeDouble(doc, "AppVersion", 0.0);
                var userGuid = ReadRegAttributeString(doc, "UserGUID", string.Empty);
                // Push registration and AppUserGuid are updated before the GUID is checked, so an
                // empty GUID is registered and stored too.
                await PushNotification.NotificationStructure.RegisterPushNotificationCurrentLogin(userGuid);
                AppUserGuid = userGuid;
                if (!string.IsNullOrEmpty(userGuid))
                {
                    WebAppVersionExpected = webAppVersionTmp;
                    clientInfoOK = true;
                    IsLoggedIn = true;
                }

                if (clientInfoOK)
                {
                    UserActions.WriteLogin(false);
                    var validCompanies = doc.Elements("ValidCompanies");
                    // companyList is cleared only when the reply has ValidCompanies. Without them,
                    // the old entries stay and the method returns an empty string, which counts as
                    // success.
                    if (validCompanies.Any())
                        companyList.Clear();

                    foreach (var validCompany in validCompanies)
                    {
                        var validCompanyList = validCompany.Elements();
                        // A ValidCompanies element with no children ends the login with the
                        // no-companies message.
                        if (validCompanyList.Count() == 0)
                        {
                            return Login_NoCompaniesExists_Logout;
                        }

                        var extraSetupList = new Dictionary<string, XElement>();
                        foreach (var company in validCompanyList)
                        {
                            if (company != null)
                            {
                                var companyGuid = ReadRegAttributeString(company, CompanyGuid_Exp, string.Empty);
                                var version = ReadRegAttributeString(company, "Version", string.Empty);
                                var companyName = ReadRegAttributeString(company, "CompanyName", string.Empty);
                                var prefix = ReadRegAttributeString(company, CemPrefixPropertyName, string.Empty);
                                if (!string.IsNullOrEmpty(companyGuid) && !string.IsNullOrEmpty(companyName))
                                {
                                    if (!extraSetupList.ContainsKey(companyGuid))
                                    {
                                        var xmlCompany = new XElement("CompanyValue");
                                        xmlCompany.SetAttributeValue("CompanyName", companyName);
                                        xmlCompany.SetAttributeValue("Version", version);
                                        xmlCompany.SetAttributeValue(CemPrefixPropertyName, prefix);
                                        extraSetupList.Add(companyGuid, xmlCompany);
                                    }
                                }
                            }
                        }
                        // The return inside the loop means only the first ValidCompanies element
                        // is processed.
                        return ParseLoginRequestProperties(await AddExtraSetupProperties(extraSetupList), extraSetupList);
                    }
                    return string.Empty;
                }
                else
                {
                    // A rejected login returns the service's Message attribute, or the generic
                    // no-values message when that attribute is missing.
                    var msg = (string)doc.Attribute("Message");
                    var dictionary = new Dictionary<string, string>
                    {
                        { "Error", signinTypeStatus + " -- " + msg }
                    };
                    Analytics.TrackEvent("ParseLoginRequest1", dictionary);

                    msg = string.IsNullOrEmpty(msg) ? Login_NoValidLoginValues_Logout : msg;
                    return msg;
                }
            }
            catch (Exception e)
            {
                // Any parse or processing error is reported to analytics and becomes the generic
                // no-values message.
                var dictionary = new Dictionary<string, string>
                {
                    { "Error", signinTypeStatus + " -- " + e.Message }
                };
                Analytics.TrackEvent("ParseLoginRequest2", dictionary);

                return Login_NoValidLoginValues_Logout;
            }
        }

        /// <summary>
        /// Reads the merged setup reply into FullUserName, GoogleCurrencyKey and companyList, and
        /// loads the currently selected company into the session. Only companies whose GUID appears
        /// in setupList are kept. Their name and prefix come from the login reply, and their
        /// version comes from it only when the setup reply lacks one.
        /// </summary>
        private static string ParseLoginRequestProperties(string responseXml, IDictionary<string, XElement> setupList)
        {
            if (string.IsNullOrEmpty(responseXml))
                return IsConnectionAllowed ? "The Online Service is not responding maybe because of no internet connection. Try again later." : "Only allowing syncronizing using WiFi ..";

            // An error reply from the setup service is shown as a fixed message and is not parsed.
            if (responseXml.StartsWith("<Error"))
            {
                return "Problem receiving company properties. Contact your local administrator.";
            }

            try
            {
                var doc = XElement.Parse(responseXml);

                UserActions.WriteLogin(false);
                var validCompanies = doc.Elements("ValidCompanies");
                if (validCompanies.Any())
                    companyList.Clear();

                FullUserName = ReadRegAttributeString(doc, "UserFullName", string.Empty);                
                GoogleCurrencyKey = ReadRegAttributeString(doc, "Key", string.Empty);

                if (App.ExpensesFolder != null && App.ExpensesFolder.expenseInfoPart != null)
                    App.ExpensesFolder.startPageInfoPart.UserNameSelected = string.IsNullOrEmpty(FullUserName) ? AppUserId : FullUserName;

                var validCompanyList = doc.Element("ValidCompanies").Elements();
                if (validCompanyList.Count() == 0)
                    return Login_NoCompaniesExists_Logout;

                foreach (var validCompany in validCompanyList)
                {
                    if (validCompany != null)
                    {
                        // Checking if company is found as hidden company in UPA
                        bool foundCompany = false;
                        XElement hiddenCompanyCemData = null;
                        string companyGuid = string.Empty;
                        try
                        {
                            companyGuid = ReadRegAttributeString(validCompany, CompanyGuid_Exp, string.Empty);
                            // FirstOrDefault on the dictionary returns a default pair for an
                            // unknown GUID, whose Value is null, so such companies are skipped
                            // below.
                            hiddenCompanyCemData = (setupList.FirstOrDefault(x => x.Key == companyGuid)).Value;
                            foundCompany = !string.IsNullOrEmpty(companyGuid);
                        }
                        catch
                        { }

                        if (foundCompany && hiddenCompanyCemData != null && !string.IsNullOrEmpty(companyGuid))
                        {                            
                            var version = ReadRegAttributeString(hiddenCompanyCemData, "Version", string.Empty);
                            var companyName = ReadRegAttributeString(hiddenCompanyCemData, "CompanyName", string.Empty);
                            var prefix = ReadRegAttributeString(hiddenCompanyCemData, CemPrefixPropertyName, string.Empty);

                            var validCompanyXml = ParseCompanyElement(validCompany);

                            // A Version sent by the setup service wins over the one from the login
                            // reply.
                            if (validCompanyXml.Attribute("Version") == null)
                                validCompanyXml.SetAttributeValue("Version", version);

                            validCompanyXml.SetAttributeValue("CompanyName", companyName);
                            validCompanyXml.SetAttributeValue(CemPrefixPropertyName, prefix);

                            var validCompanyXmlToString = validCompanyXml.ToString();

                            // The user's own company is loaded into the session only while no
                            // delegate is selected.
                            if (companyGuid == WebCompanyGuid && string.IsNullOrEmpty(DelegateForId))
                            {
                                // Load current Web Company Guid
                                UpdateCurrentSessionWithLoginInfo(validCompanyXmlToString);
                            }

                            // The first entry for each GUID is kept.
                            if (!companyList.ContainsKey(companyGuid))
                                companyList.Add(companyGuid, validCompanyXmlToString);
                        }
                    }
                }

                /* Logon to behalf of other user section */
                try
                {
                    // Without a ValidDelegateCompanies element, Element returns null and the call
                    // below throws. The empty catch then skips the whole delegate section.
                    var validDelegateCompanyList = doc.Element("ValidDelegateCompanies").Elements();
                    if (validCompanyList.Count() == 0)
                        return Login_NoCompaniesExists_Logout;


                    foreach (var validDelegateCompany in validDelegateCompanyList)
                    {
                        if (validDelegateCompany != null)
                        {
                            var version = ReadRegAttributeString(validDelegateCompany, "Version", string.Empty);
                            var companyName = ReadRegAttributeString(validDelegateCompany, "CompanyName", string.Empty);
                            var delegateId = ReadRegAttributeString(validDelegateCompany, "DelegateForName", string.Empty);
                            var delegateName = ReadRegAttributeString(validDelegateCompany, "DelegateForID", string.Empty);
                            var delegateGuid = ReadRegAttributeString(validDelegateCompany, "DelegateForGUID", string.Empty);

                            // Both the DelegateForID attribute, held in delegateName, and
                            // CompanyName must be present for the entry to be used.
                            if (!string.IsNullOrEmpty(delegateName) && !string.IsNullOrEmpty(companyName))
                            {
                                // The company details come from the ValidCompany element nested
                                // inside each delegate entry.
                                var validCompanyXml = ParseCompanyElement(validDelegateCompany.Element("ValidCompany"));
                                var companyGuid = ReadRegAttributeString(validCompanyXml, CompanyGuid_Exp, string.Empty);

                                validCompanyXml.SetAttributeValue("Version", version);
                                validCompanyXml.SetAttributeValue("CompanyName", companyName);
                                validCompanyXml.SetAttributeValue("DelegateForName", delegateId);
                                validCompanyXml.SetAttributeValue("DelegateForID", delegateName);
                                validCompanyXml.SetAttributeValue("DelegateForGUID", delegateGuid);

                                var validCompanyXmlToString = validCompanyXml.ToString();
                                // The delegate entry becomes the session when both its company
                                // GUID and its DelegateForID match the current selection.
                                if (companyGuid == WebCompanyGuid && delegateName == DelegateForId)
                                {
                                    // Load current Web Company Guid
                                    UpdateCurrentSessionWithLoginInfo(validCompanyXmlToString);
                                }

                                // The key joins the company GUID and DelegateForID, the same form
                                // that IsCompanyInListForLoginUser and
                                // GetCompanyGuidFromCompanyListElement expect.
                                if (!companyList.ContainsKey(companyGuid + delegateName))
                                    companyList.Add(companyGuid + delegateName, validCompanyXmlToString);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                // Both the exception text and the full response are sent to analytics before the
                // generic no-values message is returned.
                var dictionary = new Dictionary<string, string>
                {
                    { "Error", signinTypeStatus + " -- " + e.Message }
                };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ParseLoginEMProperties", dictionary);
                var dictionary2 = new Dictionary<string, string>
                {
                    { "Error", signinTypeStatus + " -- " + responseXml },
                };
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("ParseLoginEMPropertiesRes", dictionary2);

                return Login_NoValidLoginValues_Logout;
            }
        }
        #endregion

        /// <summary>
        /// Keys longer than 36 characters, the length of a hyphenated GUID, are cut back to their
        /// first 36. A 36-character GUID followed by "U1" therefore yields the GUID alone, and a
        /// key of 36 characters or fewer is returned as it is.
        /// </summary>
        public static string GetCompanyGuidFromCompanyListElement(string companyGuidAndUserId)
        {
            if (companyGuidAndUserId.Length <= 36)
                return companyGuidAndUserId;
            else
                return companyGuidAndUserId.Remove(36);
        }
    }
}
