using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using ZennoRa;
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using ExifLib;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        // Created 05/2023		Use another special AppetizeId to start a demoversion in the native forms
        internal const bool demoAppetizeVersionEnabled = false;

        // Created 05/2023 Force creating more mockup instead of receiving real OCR
        internal const bool mockupDataEnabled = false;

        // Created 11/2023 Set to true to use developer account, false to use release account
        internal const bool testIosApiKey = false;

        // The Dalrodex Online primary site
        internal const string WebDalrodexOnlineUrl_Primary         = "https://{0}cem.expenses.example";
        internal const string WebDalrodexAuthenticationUrl_Primary = "https://auth.expenses.example";
        // The Dalrodex Online Demo site
        internal const string WebDalrodexOnlineUrl_Demo            = "https://democem.expenses.example";
        internal const string WebDalrodexAuthenticationUrl_Demo    = "https://demoauth.expenses.example";

        internal const string DalrodexPrivacyPolicyUrl = "https://www.expenses.example/legal/cookies-and-privacy-policy";

        // Keyword in the CAL Service URL to replace when the CEM property is parsed (appliction settings)/used
        internal const string CemPrefixPropertyName = "DataCenterPrefix";

        // Used in ConstructUrl_Token
        internal const string WebDalrodexTokenRequestUri       = "/api/v1/oauth/token";
        internal const string WebDalrodexTokenCemAppRequestUri = "/api/v1/oauth/tokenCemApp";

        /*** File names and paths ***/
        // Createed 08/2022		List of prefix for the xml-file for the default values used when creating a Receipt based on the capture forms.
        internal const string FileNameDefaultValuesPrefix = "ExpenseDefaultValues";
        internal const string FileNamePinnedValuesPrefix = "ExpensePinnedValues";
        internal const string FileNameAddressListPrefix = "AddressList";
        internal const string FileNameAttendeeListPrefix = "AttendeeList";
        internal const string FileNameCarRegistrationListPrefix = "CarRegistrationList";
        internal const string FileNameDalrodexRegEntries = "DalrodexRegEntries.xml";


        /*** Errors ***/
        internal const string WebTokenRequestError = "Invalid client credentials";
        internal const string SendExpense_AlreadySentError = "This expense has already been updated elsewhere";                                             // SendExpense_AlreadySent
        internal const string SendExpense_ExpenseDoNotExist = "Not a valid combination of company- and receiptGUID";                                        // SendExpense_ReceiptDoNotExist
        internal const string SendExpense_CannotUpdateExpense = "EXP-UNABLE-TO-UPDATE";
        internal const string SendMileage_CannotUpdateMileage = "MIL-UNABLE-TO-UPDATE";
        internal const string SendSettlement_CannotUpdateSettlement = "SET-UNABLE-TO-UPDATE";
        internal const string SendPerDiem_CannotUpdatePerDiem = "PD-UNABLE-TO-UPDATE";
        internal const string SendDocument_DocumentNotFound = "-NOT-FOUND";
        internal const string SendDocument_UnableToDeprecate = "-UNABLE-DEPR";
        internal const string SendDocument_UnknownDocumentType = "UNKNOWN-DOCTYPE";
        internal const string SendDocument_CannotOpenDocumentForEdit = "DOC-COULD-NOT-OPEN";
        internal const string SendDocument_UnableToDelete = "-UNABLE-DEL";
        internal const string SendDocument_EmptyGuid = "-GUID-EMPTY";
        internal const string SendDocument_IsHistory = "-IS-HISTORY";
        internal const string SendDocument_OK = "OK";
        internal const string AddDocumentToSettlement_SettlementSend = "SET-ALREADY-SENT";
        internal const string AddDocumentToSettlement_SettlementSend2 = "SETTLEMENT-ALREADY-SENT";
        internal const string AddDocumentToSettlement_SettlementDepricated = "SET-NULL";
        internal const string CreateSubmitContent_DataFileError = "ERROR_ADDINGFILETOCONTENT_DATAFILE";
        internal const string CreateSubmitContent_AttachmentFileError = "ERROR_ADDINGFILETOCONTENT_ATTACHMENTFILE";
        internal const string SendExpense_NoExpenseWithGivenParamters = "No expense was found with the given parameters";
        internal const string Login_UserDoNotExists = "No user exists from the given parameters";
        internal const string Login_NoValidClientForUser = "No valid client to the user";
        internal const string Login_UserIsNotAuthorizedForApp = "authorized for APP use";
        internal const string Login_UserIsNotSetForEMAuthorization = "The user is not set for Username/Password";
        internal const string Login_NoCompaniesExists_Logout = "No companies are registered for this login. Please contact your local administrator.";
        internal const string Login_NoValidLoginValues_Logout = "No valid login values. Contact your local administrator.";
        internal const string LoginSilent_NoValidLoginValues = "No account or login";

        internal const string ConnectionNotAllowedMsg = "Connection Not Allowed";
        internal const string AIReceiptScanner_Title = "AI Receipt Scanner";


        /*** Delimitors ***/
        internal const string LookupItemCodeDescriptionDelimitor = " *-* ";     // Should not be changed, as it was fixed as a part of 22.104414.05.02

        /*** Various ***/
        internal const int defaultHistoryLenghtInMonths = 0;    // 0-undefined (full default length for webservice), 1-2-...n

        /*** Properties ***/
        internal static double VersionForInfoBox;
        internal static string localCurrencyCodeFromLocation;

        // HomeScreenCommands
        internal const int HomePageActionStartDefault = -1;


        // Mileage related constants

        /*** Expense ***/
        // Max numbers of days when splitting up the per diem. Originally set to 30.
        internal const int MaximumNoOfPerDiemDays = 180;



        // Navision CRAS JSON Objects names
        internal const string ConSettings_Def = "ConSettings";
        internal const string CompanyGuid_Exp = "CompanyGUID";
        internal const string Receipt_Exp = "Receipt";
        internal const string Receipts_Exp = "Receipts";
        internal const string ReceiptDraft_Exp = "ReceiptDraft";
        internal const string DeprecatedReceipt_Exp = "DeprecatedReceipt";
        internal const string Mileage_Exp = "Mileage";
        internal const string Mileages_Exp = "Mileages";
        internal const string DeprecatedMileage_Exp = "DeprecatedMileage";
        internal const string Settlement_Exp = "Settlement";
        internal const string Settlements_Exp = "Settlements";
        internal const string PerDiem_Exp = "PerDiem";
        internal const string PerDiems_Exp = "PerDiems";
        internal const string DeprecatedPerDiem_Exp = "DeprecatedPerDiem";
        internal const string PerDiemDetail_Exp = "PerDiemDetail";
        internal const string DeprecatedSettlement_Exp = "DeprecatedSettlement";

        // Navision CRAS JSON values established from imported OCR format
        internal const string Description_Exp = "Description";
        internal const string Description2_Exp = "Description2";
        internal const string EmployeeNo_Exp = "EmployeeNo";
        internal const string Amount_Exp = "Amount";
        internal const string DocumentDate_Exp = "DocumentDate";
        internal const string CountryRegion_Exp = "CountryRegion";
        internal const string CurrencyCode_Exp = "CurrencyCode";
        internal const string ReceiptType_Exp = "ReceiptType";
        internal const string ExpenseType_Exp = "ExpenseType";
        internal const string PaymentType_Exp = "PaymentType";
        internal const string DocumentId_Exp = "Id";
        internal const string JobNo_Exp = "JobNo";
        internal const string JobTaskNo_Exp = "JobTaskNo";

        // Navision CRAS JSON values NOT established from imported OCR format
        internal const string FieldName = "FieldName";
        internal const string FieldValue = "FieldValue";
        internal const string FieldType = "FieldType";

        // Navision OCR  CRAS JSON Objects names
        internal const string Dims = "Dims";
        internal const string Dim = "Dim";
        internal const string MileageLegs = "MileageLegs";
        internal const string MileageLeg = "Leg";
        internal const string ExpenseImage_Exp = "ExpenseImage";
        internal const string ExpenseStatus_Exp = "ExpenseStatus";
        internal const string ExpenseLineHeader_Exp = "ExpenseLineHeader";
        internal const string ExpenseAttentionLog_Exp = "AttentionLog";
        internal const string ExpenseLastModifiedDate_Exp = "LastModified";

        // Navision CRAS JSON Mileage specific values established from imported OCR format
        internal const string MileageFromAddress_Exp = "From";
        internal const string MileageFromLocationCoordinate_Exp = "FromLocation";
        internal const string MileageToAddress_Exp = "To";
        internal const string MileageToLocationCoordinate_Exp = "ToLocation";
        internal const string MileageDistance_Exp = "Distance";
        internal const string MileageCalculatedDistance_Exp = "CalculatedDistance";
        internal const string MileageTravelTime_Exp = "TravelTime";
        internal const string MileageFromHome_Exp = "FromHome";
        internal const string MileageToHome_Exp = "ToHome";
        internal const string MileageTravelTimeUnit_Exp = "TravelTimeUnit";
        internal const string MileageDistanceUnit_Exp = "DistanceUnit";
        internal const string MileageFromAddressLatitude_Exp = "FromAddressLatitude";
        internal const string MileageFromAddressLongitude_Exp = "FromAddressLongitude";
        internal const string MileageToAddressLatitude_Exp = "ToAddressLatitude";
        internal const string MileageToAddressLongitude_Exp = "ToAddressLongitude";

        // Settlement
        internal const string SettlementPreApprovalAmount_Exp = "PreApprovalAmount";

        // Navision OCR CRAS JSON Extended values established from imported/stored OCR format
        internal const string Ocr_MerchantName_Exp = "Merchant";
        internal const string Ocr_MerchantLegalName_Exp = "MerchantLegalName";
        internal const string Ocr_MerchantVatRegNo_Exp = "MerchantVATRegNo";
        internal const string Ocr_InvoiceNo_Exp = "InvoiceNo";
        internal const string Ocr_DocumentType_Exp = "OCRAttachmentType";
        internal const string TransactionDescription_Exp = "TransactionDescription";

        // Per Diem
        internal const string PerDiemDepartureDateTime_Exp = "DepartureDateTime";
        internal const string PerDiemReturnDateTime_Exp = "ReturnDateTime";
        internal const string PerDiemAmount_Exp = "Amount";
        internal const string PerDiemCurrencyCode_Exp = "CurrencyCode";
        internal const string PerDiemCountryRegion_Exp = "DestinationCountryRegion";
        internal const string PerDiemDescription_Exp = "Description";
        internal const string PerDiemDescription2_Exp = "Description2";
        internal const string PerDiemGroup_Exp = "PerDiemGroupCode";
        internal const string PerDiemDepartureCountryRegion_Exp = "DepartureCountryRegion"; // Demo feature

        // Per Diem detail
        internal const string PerDiemDetailAmount_Exp = "Amount";
        internal const string PerDiemDetailCurrencyCode_Exp = "CurrencyCode";
        internal const string PerDiemDetailDescription_Exp = "Description";
        internal const string PerDiemDetailDate_Exp = "Date";
        internal const string PerDiemDetailBreakfast_Exp = "Breakfast";
        internal const string PerDiemDetailLunch_Exp = "Lunch";
        internal const string PerDiemDetailDinner_Exp = "Dinner";
        internal const string PerDiemDetailDrinks_Exp = "Drinks";
        internal const string PerDiemDetailEntertainment_Exp = "Entertainment";
        internal const string PerDiemDetailTransport_Exp = "Transport";
        internal const string PerDiemDetailAccommodation_Exp = "Accommodation";


        // internal to use in FileStructure
        internal const string AttachmentType = "AttachmentType";

        // Common values
        internal const string Description_Def = "DESCRIPTION";
        internal const string Description2_Def = "DESCRIPTION 2";
        internal const string EmployeeNo_Def = "EMPLOYEE NO.";
        internal const string Amount_Def = "AMOUNT";
        internal const string DocumentDate_Def = "DOCUMENT DATE";
        internal const string CountryRegion_Def = "COUNTRY/REGION";
        internal const string CurrencyCode_Def = "CURRENCY";
        internal const string ExpenseType_Def = "EXPENSE TYPE";
        internal const string PaymentType_Def = "PAYMENT TYPE";
        internal const string ApprovalStatus_Def = "APPROVAL STATUS";
        internal const string VehicleType_Def = "VEHICLE";

        // Expense specific
        internal const string InvoiceNo_Def = "INVOICE NO.";
        internal const string SaftExtDocNo_Def = "SAFT EXT. DOC. NO.";

        // Mileage specific  
        internal const string AddressFrom_Def = "FROM";
        internal const string AddressTo_Def = "TO";
        internal const string AirportAddressFrom_Def = "FROM AIRPORT";
        internal const string AirportAddressTo_Def = "TO AIRPORT";
        internal const string HarborAddressFrom_Def = "FROM HARBOR";
        internal const string HarborAddressTo_Def = "TO HARBOR";
        internal const string TrainStationAddressFrom_Def = "FROM STATION";
        internal const string TrainStationAddressTo_Def = "TO STATION";
        internal const string Distance_Def = "DISTANCE";
        internal const string DistanceSustainability_Def = "DISTANCE TRAVELED";
        internal const string FuelLitresSustainability_Def = "FUEL LITERS";
        internal const string FuelQuantitySustainability_Def = "FUEL QTY";
        internal const string KwhSustainability_Def = "ELECTRICITY KWH";
        internal const string NumberOfHotelNights_Def = "NUMBER OF NIGHTS";
        internal const string MileageType_Def = "MILEAGE TYPE";
        internal const string TravelTime_Def = "TRAVEL TIME";
        internal const string TravelTimeOld_Def = "TRAVELTIME";
        internal const string FromHome_Def = "FROM HOME";
        internal const string ToHome_Def = "TO HOME";
        internal const string CarRegistrationNumber_Def = "VEHICLE REG. NO.";

        // Approval Status alternatives
        internal const string ApprovalStatus_Approved = "APPROVED";
        internal const string ApprovalStatus_Rejected = "REJECTED";

        // Settlement specific
        internal const string Settlement_Def = "SETTLEMENT";
        internal const string CashPrivateCard_Def = "CASH/PRIVATE CARD";
        internal const string SettlementDepartureDateTime_Def = "S-DEPARTURE DATETIME";
        internal const string SettlementReturnDateTime_Def = "S-RETURN DATETIME";
        internal const string SettlementPreApprovalAmount_Def = "S-PREAPPROVAL AMOUNT";

        // PerDiem specific
        internal const string PerDiemAmount_Def = "P-AMOUNT";
        internal const string PerDiemCurrency_Def = "P-CURRENCY";
        internal const string PerDiemDescription_Def = "P-DESCRIPTION";
        internal const string PerDiemDescription2_Def = "P-DESCRIPTION 2";
        internal const string PerDiemDepartureDateTime_Def = "P-DEPARTURE DATETIME";
        internal const string PerDiemReturnDateTime_Def = "P-RETURN DATETIME";
        internal const string PerDiemGroup_Def = "P-PER DIEM GROUP";
        internal const string PerDiemDestinationCountryRegion_Def = "P-DEST. COUNTRY/REG";
        internal const string PerDiemDepartureCountryRegion_Def = "P-DEP. COUNTRY/REG";    // Demo feature


        // PerDiemDetail
        internal const string PerDiemDetailAmount_Def = "PD-AMOUNT";
        internal const string PerDiemDetailCurrencyCode_Def = "PD-CURRENCY";
        internal const string PerDiemDetailDescription_Def = "PD-DESCRIPTION";
        internal const string PerDiemDetailDate_Def = "PD-DATE";
        internal const string PerDiemDetailAccommodation_Def = "PD-ACCOMMODATION";
        internal const string PerDiemDetailBreakfast_Def = "PD-BREAKFAST";
        internal const string PerDiemDetailLunch_Def = "PD-LUNCH";
        internal const string PerDiemDetailDinner_Def = "PD-DINNER";
        internal const string PerDiemDetailTransport_Def = "PD-TRANSPORT";
        internal const string PerDiemDetailDrinks_Def = "PD-DRINKS";
        internal const string PerDiemDetailEntertainment_Def = "PD-ENTERTAINMENT";
        internal const string PerDiemDetailDestinationCountryRegio_Def = "PD-DEST. COUNTRY/REG";
        internal const string PerDiemDetailAccommodationType_Def = "PD-ACC. TYPE";

        // Global Tax related
        internal const string TaxGstHstAmount_Def = "HST/GST AMOUNT";
        internal const string TaxVatAmount_Def = "VAT AMOUNT";
        internal const string TaxAmount_Def = "TAX AMOUNT";    // Like Japanese Tax
        internal const string TaxPstAmount_Def = "PST AMOUNT";
        internal const string AmountIncludingVat_Def = "AMOUNT INCLUDING VAT";
        internal const string AmountIncludingTax_Def = "AMOUNT INCLUDING TAX";

        /// <summary>
        /// Draft, submitted and sent are stored as 0, 1 and 2; the stored numbers must keep these
        /// values.
        /// </summary>
        internal const int Status_Draft = 0;
        internal const int Status_Submitted = 1;
        internal const int Status_Sent = 2;

        // Created 11/2023 Max. amount for Receipt and Mileage (1.000.000.000.000)
        internal const double MaxAmount = 1000000000000;

        // Created 09/2022  The maximum number of attemps the system will push a draft to the service
        // the next characters is added depending on the result from sending
        // -VCE			to use if expense do not exist (deleted)
        // -ALS			to use if allready sent
        // -UTU			to use if sending is denied
        // -WEB_EXTRA	result parameter from service is not empty
        // -WEB_NO_ROOT	result object receipts do not exist in json from service - possible service error
        internal const int MaxNumberOfSendAttempts = 20;

        // Created 08/2022		Number of paessible imagesper expense
        internal const int MaxNumberOfImages = 10;

        // Max picture resize bredde/højde
        internal const int MaxPixelDimensionThumbnail = 300;

        // Created 10/2022		Imagefile prefix and length		
        internal const string ImageFilenamePrefix = "AppImage";
        internal const string DocumentFilenamePrefix = "AppDocument"; // Used for general PDF files 
        internal const string RouteFilenamePrefix = "RouImage";
        internal const string RouteFilenameSpecialIdentifier = "#DalrodexRouteImage";
        internal const string ImageFilenamePrefixOld = "Con";
        /// <summary>
        /// 29 is the expected length of current image file names and 24 of names with the "Con"
        /// prefix; names are recognised by prefix and length together.
        /// </summary>
        internal const int ImageFilenameLength = 29;
        internal const int ImageFilenameLengthOld = 24;

        // Created 09/2023 
        // Current company name identified in company list
        public static string CurrentCompanyName { get; set; }

        // Used for AppCenter
        public static string CompanyInfoUrl { get; set; }

        // Created 05/2023
        // Activated if the app is running as "demo" on a Appetize.io native simulator
        public static bool DemoMode { get; set; }

        /// <summary>
        /// Returns the correct caption depending on EMVersionFrom2500 enabled
        /// </summary>
        public static string FuelQuantity
        {
            get
            {
                // Servers below 2500 get the "FUEL QTY" caption, 2500 and above "FUEL LITERS".
                if (!EMVersionFrom2500)
                {
                    return FuelQuantitySustainability_Def;
                }

                return FuelLitresSustainability_Def;
            }
        }


        /// <summary>
        /// Created 17/11/2023 
        /// Enables if clickLear edition
        /// </summary>
        public static bool ClickLearnEnabled
        {
            // For now: disabled
            get { return false; }
        }
        
        /// <summary>
        /// Checks if we are running on simulator (virtual device)
        /// </summary>
        public static bool IsRunningSimulator => Microsoft.Maui.Devices.DeviceInfo.DeviceType == Microsoft.Maui.Devices.DeviceType.Virtual;

        /// <summary>
        ///  Created 04/2023
        /// </summary>
        public static bool HaveGoogleMapAccess { get; set; }
        
        /// <summary>
        /// Gets or sets the is logged in.
        /// IsLoggedIn is changed in LogIn and LogOut and is handling if the user is logged in. 
        /// If thre is no Login error we are logged in.
        /// </summary>
        /// <value>The is logged in.</value>
        public static bool IsLoggedIn
        {
            get
            {
                return isLoggedInToService;
            }
            set
            {
                isLoggedInToService = value;
            }
        }

        public static bool HaveSeenHistoryChanges { get; set; }

        public static bool PerDiemUserChoosesDeductions { get; set; }

        public static bool PDAccommodationDefaultChoice { get; set; }

        public static bool PDEntertainmentDefaultChoice { get; set; }

        public static bool PDDrinksDefaultChoice { get; set; }

        public static bool PDTransportDefaultChoice { get; set; }

        public static bool PDBreakfastDefaultChoice { get; set; }

        public static bool PDLunchDefaultChoice { get; set; }

        public static bool PDDinnerDefaultChoice { get; set; }


        // Parameters read from company info RegEntry attributes
        public static bool AddressManagementEnabled { get; set; }
        public static bool MileageEnabled { get; set; }
        public static int CompanyUserType { get; set; }       // 0-Not Cont User, 1-Dalrodex User 2-Dalrodex Admin
        public static bool ExpenseEnabled { get; set; }
        public static int NavEMVersion { get; set; }
        public static bool SettlementEnabled { get; set; }
        public static bool PerDiemEnabled { get; set; }
        public static bool AllowBrowse { get; set; }
        public static bool ShowApproved { get; set; }
        public static bool ShowRejected { get; set; }
        public static bool CorporateCreditCard { get; set; }

        // Created 09/2022
        // Parameters read from regentries file
        public static bool WiFiOnlyConnection { get; set; }
        public static bool AllowMileageAttachment { get; set; }

        // Created 07/2023
        // Parameters read from current company (properties)
        // History lenght used in request history
        public static int HistoryLengthInMonths { get; set; }

        // Created 08/2023
        // Spec field option used in filter for submittedByMe
        public static string SubmittedByMeCaption
        {
            get
            {
                return DalrodexResources.FilterCaption_MySelf_Title;
            }
        }

        // Use this in design in order to toggle between cache or no cache
        // TRUE if historylenght is more than 0 for the latest selected company
        public static bool HistoryInOnlineEnabled
        {
            get
            {
                // 0, the default length, disables online history; any positive number of months
                // enables it.
                return HistoryLengthInMonths > 0;
            }
        }

        // Created 16/11/2023
        public static bool TemporarySpecialAllowSharedStorageCheck => true;


        // Created 11/2023
        // Use this for Pageing before login / when company logo is configured. 
        // The CompanyGuid is set after submitting Login/Password and reading company info

        public static string CurrentCompanyLogoFilename => "CompanyImage" + WebCompanyGuid + ".png";

        public static ImageSource CompanyLogoImageSource { get; set; } = null;


        // Created 09/2023		Checks if pre-approval is enabled/allowed
        // EMVersionFromX	Value read from JSON result of logging in
        // Submitted		Value read from JSON result on Submitting Settlements (the actual value stored in HTTP Header)
        public enum PreApprovalEnabledEnum
        {
            /// <summary>
            /// 0 means the schema has no pre-approval setting, which is different from a setting
            /// that is not selected.
            /// </summary>
            SchemaNotSelected = 0,
            NOT_SELECTED      = 1,
            SELECTED          = 2,
            // The company's SettlementPreApprovalEnabled: 0 (no setting) = disabled, 3, 4.
            Disabled          = SchemaNotSelected,
            Mandatory         = 3,
            Optional          = 4
        }
        public static PreApprovalEnabledEnum PreApprovalEnabled { get; set; } = PreApprovalEnabledEnum.NOT_SELECTED;

        // Created 09/2022		0-Optional, 1-Recommended, 2-Mandatory
        public static int MileageAttachmentExpectation { get; set; } = 0;


        // Created 09/2022		OCR Service Sub Key
        public static string OcrKey { get; set; }



        // Created 08/2023
        public static bool IsConnected => Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet && IsConnectionAllowed && !ForceConnectionOffline;


        // Created 03/2024
        // Must be set from the CaptureVM as the OCR location coordinate is used in order to find the currency
        // Must be set back to null before capturing a new expense.
        public static string LocalCurrencyCodeFromLocation
        {
            get
            {
                // Falls back to the company default currency and then to "USD" when location gave
                // no code. Set the value back to null before each new capture so a previous
                // location is not reused.
                string localCurrencyCodeDefault = DataStructure.HaveDefaultCurrency ? DataStructure.DefaultCurrency : "USD";

                if(!string.IsNullOrEmpty(localCurrencyCodeFromLocation))
                {
                    return localCurrencyCodeFromLocation;
                }else
                {
                    return localCurrencyCodeDefault;
                }
            }
            set
            {
                localCurrencyCodeFromLocation = value;
            }

        }

        // If set True uploading are finished first.
        public static bool ForceConnectionOffline { get; set; }


        // Createed 02/2023  Identifies the contry/region for the company address
        public static string CompanyLocation { get; set; }
        public static bool IsConnectionAllowed
        {
            get
            {
                // Without the Wi-Fi-only setting any network is allowed; with it, only network
                // type 2 counts.
                if (!WiFiOnlyConnection)
                {
                    return true;
                }

                if (IsWifiAvailable)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true if email delegation is set. This property indicates if the session is for the delegated user or not.
        /// </summary>
        /// <value><c>true</c> if is delegate session; otherwise, <c>false</c>.</value>
        public static bool IsDelegateSession => !string.IsNullOrEmpty(DelegateForId) ? true : false;

        /// <summary>
        /// Returns the name of the delegated user (if not set return id). If no name is set the ID is returned.
        /// </summary>
        /// <value>The name of the delegate.</value>
        public static string DelegateNameText
        {
            get
            {
                if (string.IsNullOrEmpty(DelegateForName))
                {
                    return DelegateForId;
                }
                else
                {
                    return DelegateForName;
                }
            }
        }

        /// <summary>
        /// Returns the appid to be used in the current session. When a delegated user session returns the id of the delegated user.
        /// </summary>
        /// <value>The session app identifier.</value>
        public static string SessionAppId => IsDelegateSession ? DelegateForId : AppUserId;

        /// <summary>
        /// Returns the user guid to be used in the current session. When a delegated user session returns the guid of the delegated user.
        /// </summary>
        /// <value>The guid of the toekn used to log in.</value>
        public static string SessionUserGuid => IsDelegateSession ? DelegateForGuid : AppUserGuid;


        // Createed 02/2023  Checks if wifi / do not use mobile download of content
        public static bool IsWifiAvailable
        {
            get
            {
                bool retVal = false;

                if (WebServiceHelper.NetworkType() == 2)
                {
                    retVal = true;
                }

                return retVal;
            }
        }

        public static bool AllocationAllowed
        {
            get
            {
                // Version gates compare NavEMVersion, as read from company info, against fixed
                // thresholds. It is 0 until read, so every gate is false before login.
                return NavEMVersion >= 270;
            }
        }

        public static bool UseWindowsLogin { get => !string.IsNullOrEmpty(DataStructure.windowsAccessToken); }

        public static bool EMVersionFrom650
        {
            get
            {
                return NavEMVersion >= 650;
            }
        }
        public static bool EMVersionFrom800
        {
            get
            { 
                return NavEMVersion >= 800; 
            }
        }
        public static bool EMVersionFrom900
        {
            get
            {
                return NavEMVersion >= 900;
            }
        }
        public static bool EMVersionFrom1102
        {
            get
            {
                return NavEMVersion >= 1102;
            }
        }
        public static bool EMVersionFrom1200
        {
            get
            {
                return NavEMVersion >= 1200;
            }
        }
        public static bool EMVersionFrom2500
        {
            get
            {
                return NavEMVersion >= 2500;
            }
        }

        // Demo Feature. Default non-existing as WEB_USE_NAVSPECIFIC, the property should be handled when HTTP Header is defined
        public static bool PerDiemDetailMultiDestinationAllowed
        {
            get
            {
                // -1 means not yet decided. The field check runs once and the result, 1 or 0, is
                // cached for the rest of the session.
                if (AllowMultiDestinationForPerDiem == -1)
                {
                    AllowMultiDestinationForPerDiem = HavePerDiemCountryRegionFields() == true ? 1 : 0;
                }

                return EMVersionFrom800 && AllowMultiDestinationForPerDiem == 1;
            }
        }

        /// <summary>
        /// Created 07/2024 - TDD 593457
        /// Dynamic, not handled in RegEntries.xml
        /// Show the QuickImageDescriptionDialog when taking photos from the camera.
        /// </summary>
        public static bool ShowQuickImageDescriptionDialog { get; set; } = false;

        private static bool HavePerDiemCountryRegionFields()
        {
            FieldDefinition fd = null;
            try
            {
                // First() throws when page 8 has no departure country/region field; the empty
                // catch turns that into fd staying null.
                fd = GetPageFields(8).Where(x => x.FieldName == DataStructure.PerDiemDepartureCountryRegion_Def).First();
            }
            catch
            {
            }

            if (fd == null)
            {
                return false;
            }

            fd = null;
            try
            {
                // Both the per diem departure field and the per diem detail destination field must
                // exist to allow several destinations.
                fd = GetPageFields(16).Where(x => x.FieldName == DataStructure.PerDiemDetailDestinationCountryRegio_Def).First();
            }
            catch
            {
            }

            return fd != null;
        }


        public static string GetSubmittedByNameFromId(string userId)
        {
            // Comparisons ignore case by upper-casing both sides. A null userId or AppUserId
            // throws here.
            if (userId.ToUpper() == AppUserId.ToUpper())
            {
                return DalrodexResources.FilterCaption_MySelf_Title;
            }

            if (!string.IsNullOrEmpty(DelegateForId) && userId.ToUpper() == DelegateForId.ToUpper())
            {
                if (string.IsNullOrEmpty(DelegateForName))
                {
                    return userId;
                }
                else
                {
                    return DelegateForName;
                }
            }

            // The lookup in submittedByIdToNameList is exact and case-sensitive, unlike the two
            // checks above; an unknown id is shown as the id itself.
            if (App.ExpensesFolder.submittedByIdToNameList.ContainsKey(userId))
            {
                return App.ExpensesFolder.submittedByIdToNameList[userId];
            }
            else
            {
                return userId;
            }
        }


        public static int IsErrorDownload(byte[] imageStream)
        {
            if (imageStream != null)
            {
                // A three-byte body of 4,0,4 is treated as the service's "not found" reply rather
                // than image data; any other content, including null, gives 0.
                if ((imageStream.Length == 3) && (imageStream[0] == 4) && (imageStream[1] == 0) && (imageStream[2] == 4))
                {
                    return 404;
                }
            }

            return 0;
        }


        // Created 03/2024
        public static async Task<bool> GetCurrencyCodeFromLocation()
        {
            LocalCurrencyCodeFromLocation = await GeoStructure.GetCurrentCurrencyCodeFromLocation();
            
            // True only when a non-empty code came back. On failure the getter still returns the
            // default currency.
            return string.IsNullOrEmpty(LocalCurrencyCodeFromLocation) ? false : true;
        }


        public static async Task DownloadQuickImageFileAsync(string imageLink, string filename)
        {
            // Nothing is downloaded while offline, Wi-Fi-only without Wi-Fi, or forced offline;
            // the method then returns without error.
            if (IsConnected)
            {
                try
                {
                    byte[] imageFile = await WebServiceHelper.WebDownloadAttachmentAsync(imageLink);
                    // Decided from the file name before the download result is checked; only image
                    // files get a .thm thumbnail next to them.
                    bool isImageFileFile = IsImageFile(filename);
                    if (imageFile != null)
                    {
                        // Created 05/2023 - Write the file without sync as this is a save order taken from arguments in created from id/#name
                        await FileHelper.WriteImagefileAsync(filename, imageFile, false, true, DelegateForId);

                        if (isImageFileFile)
                        {
                            byte[] thm = await FileHelper.ResizeImage(imageFile, DataStructure.MaxPixelDimensionThumbnail, PictureQuality, true);   // Resize for thumbnail created 07/2021
                            // Releasing the full image before the thumbnail is written lets the
                            // large buffer be collected early.
                            imageFile = null;       // imageFile not nneded
                            string fileExtension = System.IO.Path.GetExtension(filename);
                            // Replace swaps every occurrence of the extension text in the name,
                            // not only the trailing one, e.g. "a.jpg.jpg" becomes "a.thm.thm".
                            string filename_thm = filename.Replace(fileExtension, ".thm");
                            // An existing thumbnail is kept and not overwritten; only its path is
                            // resolved.
                            if (FileHelper.ExistsQuickImage(filename_thm, DelegateForId))
                            {
                                FileHelper.GetFullFilePath(filename_thm, true, DelegateForId);
                            }
                            else
                            {
                                await FileHelper.WriteImagefileAsync(filename_thm, thm, false, true, DelegateForId);
                            }

                            thm = null;        // filename_thm not needed
                        }
                    }
                }
                catch (ConnectionNotAllowedException)
                {
                }
                catch (Exception)
                {
                }
            }
        }


        public static async Task<String> DownloadCompanyImage(string filename, string companyLogoUrl)
        {
            try
            {
                byte[] image = await WebServiceHelper.WebDownloadAttachmentAsync(companyLogoUrl);

                // The three-byte not-found body is dropped so it is never written to disk as a
                // logo file.
                if (IsErrorDownload(image) != 0)
                {
                    image = null;
                }

                if (image != null)
                {
                    return await FileHelper.WriteImagefileAsync(filename, image, false, false, "");
                }

                // An empty string means no logo was stored; callers pass this straight to
                // ImageSource.FromFile.
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Returns the logo image source for the specified company
        /// </summary>
        /// <param name="companyGuid"></param>
        /// <param name="fromList"></param>
        /// <returns></returns>
        public static ImageSource GetCompanyImage(Guid companyGuid, bool fromList)
        {
            // An empty GUID always gets the placeholder image, never null.
            if (companyGuid == Guid.Empty)
            {
                return ImageSource.FromFile("empty.png");
            }

            // Keys are stored and looked up as upper-case GUID strings, so callers must not rely
            // on case when adding entries.
            if (companyLogoImageSourceList.ContainsKey(companyGuid.ToString().ToUpper()))
            {
                CompanyLogoImageSource = companyLogoImageSourceList[companyGuid.ToString().ToUpper()];
                return CompanyLogoImageSource;
            }

            // Outside list views the single cached logo is reused for the logged-in company when
            // the per-company cache has no entry.
            if (!fromList && companyGuid.ToString().ToUpper() == DataStructure.WebCompanyGuid && CompanyLogoImageSource is not null && !CompanyLogoImageSource.IsEmpty)
            {
                // Works before login, will work when logged in on info page, as GetImage is not accessable in Start Page because of syncontext
                return CompanyLogoImageSource;
            }

            return null;
        }


        public static async Task<bool> CompanyImageFileExist(string companyGuid)
        {
            string imageNameWithExt = "CompanyImage" + companyGuid + ".png";

            // No await happens here; the file check runs synchronously and the result is wrapped
            // in a completed task.
            return FileHelper.ExistsAsync(imageNameWithExt);
        }


        public static double GetNumberValueRegex(string value)
        {
            // Removing the space after a comma lets "1, 5" match as the single number 1,5 rather
            // than two numbers.
            string PostalCityModified = value.Replace(", ", ",");
            string patternNumber = @"(\d+[.,]\d+|\d+)";
            // 0 is returned when no digits are found or the conversion throws.
            double returnValueNumber = 0;

            MatchCollection matchesNumber = Regex.Matches(PostalCityModified, patternNumber);

            try
            {
                if (matchesNumber != null && matchesNumber.Count > 0)
                {
                    // Index is index of matches starting from 0
                    int lastIndex = matchesNumber.Count;
                    // The last number in the text wins, e.g. "Street 12, 2800 Lyngby 4,5" gives
                    // 4.5. A comma decimal is turned into '.' and parsed with invariant culture,
                    // so the result does not depend on the device locale.
                    returnValueNumber = Convert.ToDouble(matchesNumber[lastIndex - 1].Value.Replace(",", "."), CultureInfo.InvariantCulture);
                }
            }
            catch
            {

            }

            return returnValueNumber;
        }


        public static ImageSource CompanyImageTemplate => ImageSource.FromFile("defaultcompanytemplate.png");
        
        
        /// <summary>
        /// Will use an existing physical image file for the specified company, then assigns to property
        /// Otherwise a null-value is assigned
        /// </summary>
        /// <param name="companyGuid"></param>
        /// <returns></returns>
        public static async Task GetStoredCompanyLogoImageSource(string companyGuid)
        {
            if (await CompanyImageFileExist(companyGuid))
            {
                // The path is built with the same "CompanyImage{guid}.png" pattern that
                // DownloadCompanyImage writes, so both names must stay in step.
                CompanyLogoImageSource = ImageSource.FromFile(FileHelper.GetFilePath("CompanyImage" + companyGuid + ".png"));
            }
            else
            {
                CompanyLogoImageSource = null;
            }
        }



        public static async Task UpdateCompaniesLogoList()
        {
            try
            {
                // The cache is rebuilt from scratch each time, so companies removed from
                // companyList also lose their logo entry.
                companyLogoImageSourceList.Clear();

                foreach (KeyValuePair<string, string> companyListElement in DataStructure.companyList)
                {
                    string companyGuid = GetCompanyGuidFromCompanyListElement(companyListElement.Key);
                    string companyLogoUrl = ReadRegAttributeString(XElement.Parse(companyListElement.Value), "CompanyLogoUrl", string.Empty);

                    // Only the first entry per company GUID is downloaded, and companies without a
                    // CompanyLogoUrl get no entry at all, so GetCompanyImage falls through for
                    // them.
                    if (!companyLogoImageSourceList.ContainsKey(companyGuid) && !string.IsNullOrEmpty(companyLogoUrl))                    
                    {
                        ImageSource imgsrc = ImageSource.FromFile(await DownloadCompanyImage("CompanyImage" + companyGuid + ".png", companyLogoUrl));
                        companyLogoImageSourceList.Add(companyGuid, imgsrc);
                    }
                }

                // Set only after every logo has been handled; an exception part way through skips
                // this flag and leaves the list partly filled.
                App.ExpensesFolder.startPageInfoPart.UpdateCompanyLogo = true;
            }
            catch (Exception)
            {

            }
        }





        public static int PictureSize
        {
            get
            {
                return maxPixelDimensionFull;
            }
            set
            {
                // Values at or below 0 mean automatic (1000 px); values 1–499 are raised to 500,
                // e.g. 300 becomes 500; 500 and above are kept as given.
                if (value <= 0)
                {
                    // Automatic
                    maxPixelDimensionFull = 1000;
                }
                else if (value > 0 && value < 500)
                {
                    // Minimal
                    maxPixelDimensionFull = 500;
                }
                else
                {
                    maxPixelDimensionFull = value;
                }
            }
        }


        public static string GenerateGeoLocationFromLatitudeAndLongitude(string lat, string lon)
        {
            // If either value is missing, don't return location
            if (string.IsNullOrEmpty(lat) || string.IsNullOrEmpty(lon))
            {
                return string.Empty;
            }

            // No spaces are added, matching the "lat,lon" form written in
            // SetGpsLocationfromImageInfo and read back by the split helpers.
            return lat + "," + lon;
        }

        public static string GetLatitudeFromGeoLocation(this string location)
        {
            // If either value is missing, don't return location
            if (string.IsNullOrEmpty(location))
            {
                return string.Empty;
            }

            Char delimiter = ',';
            string[] geoCodes = location.Split(delimiter);
            // Only exactly one comma is accepted; "lat,lon,alt" or a bare number gives an empty
            // result.
            if (geoCodes == null || geoCodes.Count() != 2)
            {
                return string.Empty;
            }
            return geoCodes[0];           
        }

        public static string GetLongitudeFromGeoLocation(this string location)
        {
            // If either value is missing, don't return location
            if (string.IsNullOrEmpty(location))
            {
                return string.Empty;
            }

            Char delimiter = ',';
            string[] geoCodes = location.Split(delimiter);
            if (geoCodes == null || geoCodes.Count() != 2)
            {
                return string.Empty;
            }
            return geoCodes[1];
        }

        public static void SetGpsLocationfromImageInfo(JpegInfo jpegInfo)
        {
            // Reset first, so a null jpegInfo or a failed read leaves an empty coordinate rather
            // than the one from the previous image.
            ImageTakenGeoLocationCoordinate = string.Empty;

            if (jpegInfo != null)
            {
                try
                {
                    // Converts EXIF degrees/minutes/seconds to decimal degrees, e.g. 55°40'30"
                    // gives 55 + 40/60 + 30/3600 = 55.675. The hemisphere reference is not
                    // applied, so the result is never negative here.
                    double gpsLatitude = jpegInfo.GpsLatitude[0] + (jpegInfo.GpsLatitude[1] / 60.0) + (jpegInfo.GpsLatitude[2] / 3600.0);
                    double gpsLongitude = jpegInfo.GpsLongitude[0] + (jpegInfo.GpsLongitude[1] / 60.0) + (jpegInfo.GpsLongitude[2] / 3600.0);
                    // A zero latitude or longitude is taken as "no GPS in the image", and the
                    // current device coordinate is used instead.
                    if (gpsLatitude == 0 || gpsLongitude == 0)
                    {
                        ImageTakenGeoLocationCoordinate = GeoLocationCoordinate;
                        return;
                    }
                    // Invariant culture keeps the decimal point as '.', so the ',' between
                    // latitude and longitude stays the only comma and GetLatitudeFromGeoLocation
                    // can split on it.
                    string mgpsLatitude = gpsLatitude.ToString("0.000000", CultureInfo.InvariantCulture);
                    string mgpsLongitude = gpsLongitude.ToString("0.000000", CultureInfo.InvariantCulture);
                    ImageTakenGeoLocationCoordinate = mgpsLatitude + "," + mgpsLongitude;
                }
                catch
                {
                }
            }
        }

    }


}
