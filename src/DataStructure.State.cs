/*
 * Keeps the app-wide static state in one place: user settings, session values, the field metadata
 * of each page, constants and enums that alias other definitions. The metadata loaders turn XML
 * replies of the server into these collections. LoadFields clears the page field lists and the
 * lookup lists, then creates one empty lookup entry per field name, and LoadLookupValues fills
 * those entries, so the lookup values must be loaded after the fields or they are wiped.
 * LoadDependencyValues and LoadFieldMapping each replace their own list and do not depend on the
 * other loaders. CalculateAirportDistance turns two coordinate strings into a distance in the
 * company's unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Maui.Controls;

namespace ZennoRa
{
    internal static partial class DataStructure
    {
        #region Settings (saved by SaveDalrodexRegSettings, restored by LoadDalrodexRegSettings)

        /// <summary>
        /// Every setting starts with a usable value (empty string, true, a default index or
        /// DateTime.MinValue), so code that reads them before any settings are restored still sees
        /// no null strings.
        /// </summary>
        public static string AppUserId { get; set; } = string.Empty;
        public static string AppUserGuid { get; set; } = string.Empty;
        public static string AppUserPassword { get; set; } = string.Empty;
        public static string AppUserPinCode { get; set; } = string.Empty;
        public static string FullUserName { get; set; } = string.Empty;
        public static string WebCompanyGuid { get; set; } = string.Empty;
        public static bool RememberPassword { get; set; } = true;
        public static bool PinCodeRequired { get; set; }
        public static int PinCodeAttemptCount { get; set; }
        public static bool TouchIdEnabled { get; set; }
        public static int MaxNumberOfPinnedValues { get; set; } = 5;
        public static int DeleteSentItemsIndex { get; set; }
        public static DateTime LastCheckForAppUpgrade { get; set; } = DateTime.MinValue;
        public static int HomePageActionIndex { get; set; } = HomePageActionStartDefault;
        public static bool AskToSaveImageInPhotos { get; set; } = true;
        public static bool AllowShowInfoMessage { get; set; } = true;
        public static string DelegateForId { get; set; } = string.Empty;
        public static string DelegateForName { get; set; } = string.Empty;
        public static string DelegateForGuid { get; set; } = string.Empty;
        public static string CompanyLogoUrl { get; set; } = string.Empty;

        // Cleared while a save runs, so overlapping saves write nothing.
        public static bool AllowSaveDalrodexRegSettings { get; set; } = true;

        #endregion

        #region Session state

        // Access token from the Windows (MSAL) login; empty for a user name/password login.
        internal static string windowsAccessToken = string.Empty;
        internal static string accessToken = string.Empty;
        internal static DateTime accessTokenLastReadTime = DateTime.MinValue;
        internal static string lastAccessTokenError = string.Empty;
        internal static DateTime ocrKeyLastReadTime = DateTime.MinValue;
        internal static DateTime googleMapKeyLastReadTime = DateTime.MinValue;
        internal static DateTime allowBurgerButtonClick = DateTime.MinValue;
        internal static DateTime lastLoginSuccess = DateTime.MinValue;
        internal static DateTime lastSyncWithOnline = DateTime.MinValue;
        internal static DateTime lastEnteredPinTime = DateTime.MinValue;
        // Stamped by App.OnSleep; cleared while the camera is open, so leaving for it is not stamped.
        internal static bool allowSetLastEnteredPinTime = true;
        internal static bool isLoggedInToService;
        internal static int maxPixelDimensionFull = 1000;
        internal static string thousandSeparator = string.Empty;
        internal static string decimalSeparator = string.Empty;
        // 1 or 2, set from the company version by SetOnlineVersionFromNavVersion.
        internal static int dalrodexApiVersion = DalrodexOnlineApiVersion.Version2;
        // -1 = not computed yet (see AttendeeDataLength).
        internal static int attendeeDataLength = -1;
        internal static bool localCurrencyCodeIsUsed;
        internal static string countryCodeFromLocation = string.Empty;
        internal static string signinTypeStatus = string.Empty;
        internal static string signOutErrorMessage = string.Empty;
        internal static Action delayedAction;

        public static string GoogleApiKey { get; set; } = string.Empty;
        public static string GoogleStaticMapSecret { get; set; } = string.Empty;
        public static string GoogleCurrencyKey { get; set; } = string.Empty;
        // Places session tokens are sent only to the production Maps API.
        public static bool GoogleIsProduction { get; set; } = true;
        public static bool GeoLocationServiceEnabled { get; set; } = true;
        // Device position as "lat,lng" (invariant culture).
        public static string GeoLocationCoordinate { get; set; } = string.Empty;
        public static string ImageTakenGeoLocationCoordinate { get; set; } = string.Empty;
        // Name of the last field given twice in the field setup; empty when none.
        public static string DublicatedFieldName { get; set; } = string.Empty;
        public static double WebAppVersionExpected { get; set; }
        // -1 = not decided yet (see PerDiemDetailMultiDestinationAllowed).
        public static int AllowMultiDestinationForPerDiem { get; set; } = -1;
        public static int QuickExpenseIsType { get; set; }

        // Timings shown on the start page
        internal static DateTime startUpStartTime = DateTime.MinValue;
        internal static TimeSpan startUpDuration = TimeSpan.Zero;
        internal static DateTime getFieldSetupDataTime = DateTime.MinValue;
        internal static TimeSpan getFieldSetupDuration = TimeSpan.Zero;
        internal static double getDocumentsDurationSeconds;
        internal static TimeSpan loginAuthDuration = TimeSpan.Zero;
        internal static double loginAuthDurationSeconds;
        internal static TimeSpan loginCemDurationEun = TimeSpan.Zero;
        internal static TimeSpan loginCemDurationAue = TimeSpan.Zero;
        internal static double loginCemDurationSecondsEun;
        internal static double loginCemDurationSecondsAue;

        // Raw metadata replies of the CEM server (read by LoadFields, LoadLookupValues, LoadDependencyValues and LoadFieldMapping below)
        internal static string expenseFieldSetupXmlService = string.Empty;
        internal static string expenseFieldDataXmlService = string.Empty;
        internal static string expenseFieldMappingXmlService = string.Empty;
        internal static string expenseFieldDependencyXmlService = string.Empty;

        #endregion

        #region Collections

        /// <summary>
        /// One list per page. LoadFields fills each list with the fields whose BelongsTo bits
        /// select that page, so one field of the setup can appear in several of these lists.
        /// </summary>
        internal static List<FieldDefinition> expensePageFields = new List<FieldDefinition>();
        internal static List<FieldDefinition> mileagePageFields = new List<FieldDefinition>();
        internal static List<FieldDefinition> settlementPageFields = new List<FieldDefinition>();
        internal static List<FieldDefinition> perDiemPageFields = new List<FieldDefinition>();
        internal static List<FieldDefinition> perDiemDetailPageFields = new List<FieldDefinition>();
        /// <summary>
        /// Holds one entry per field name across all pages, not one per page. LoadFields creates
        /// the empty entries and LoadLookupValues fills them or adds the missing ones.
        /// </summary>
        internal static List<LookupValuesForField> pageFieldLookupValues = new List<LookupValuesForField>();
        internal static List<DependencyDefinition> pageDependencyValues = new List<DependencyDefinition>();
        internal static List<FieldMappingDefinition> fieldMappingDefinitionValues = new List<FieldMappingDefinition>();
        /// <summary>
        /// ClearAllFieldSetup empties this list, but ClearPageFields does not, so a plain reload of
        /// the fields keeps it.
        /// </summary>
        internal static List<string[]> settlementLookupValues = new List<string[]>();
        /// <summary>
        /// ClearAllFieldSetup does not touch the pinned values, the attendees, the mileage
        /// addresses or the company dictionaries below, so these survive a reset of the field
        /// setup.
        /// </summary>
        internal static Dictionary<PinPair, PinnedValueDefinition> pinnedValues = new Dictionary<PinPair, PinnedValueDefinition>();
        internal static List<AttendeeDetail> attendeeList = new List<AttendeeDetail>();
        internal static List<MileageAddress> mileageAddressList = new List<MileageAddress>();
        // Key: company GUID + DelegateForID; value: the company's CompanyValue element as XML text.
        internal static Dictionary<string, string> companyList = new Dictionary<string, string>();
        // Key: upper-case company GUID.
        internal static Dictionary<string, ImageSource> companyLogoImageSourceList = new Dictionary<string, ImageSource>();
        // Company GUIDs whose field setup has been loaded (from the cache or the server).
        internal static List<string> expenseCachedMetadataExist = new List<string>();

        #endregion

        #region Constants

        internal const int PinCodeLength = 4;
        internal const int PinCodeAttemptMax = 5;
        internal const string ClientCredentialsError = WebTokenRequestError;
        internal const string imageSmallfileExtension = ".thm";
        internal const string pageInfoMapAttachment = "MapAttachment";
        internal const string pageInfoOtherAttachment = "OtherAttachment";
        /// <summary>
        /// Extensions are stored in lower case with the leading dot.
        /// </summary>
        internal static readonly List<string> AllowedImageExtensionList = new List<string> { ".jpg", ".jpeg", ".png" };
        internal static readonly List<string> AllowedDocumentExtensionList = new List<string> { ".pdf" };
        // Dates at or beyond MaxDateTime count as unset; dates at or before MinDateTime as well.
        internal static readonly DateTime MaxDateTime = new DateTime(9999, 12, 31);
        internal static readonly DateTime MinDateTime = new DateTime(1753, 1, 1);
        // Days a receipt date may differ from a card transaction when the payment type has no own rule.
        internal const int MatchingDocumentDateTimeSpan = 3;
        // Longest minus shortest route (km/miles) above which alternative routes must be validated.
        internal const double DistanceDiff = 10;
        /// <summary>
        /// Allocation amounts may carry up to 4 decimals, other amounts 2 unless the field setup
        /// gives its own DecimalPlaces.
        /// </summary>
        internal const int DecimalPlacesDefaultMinimum = 2;
        internal const int DecimalPlacesDefaultMaximum = 2;
        internal const int DecimalPlacesAllocationMaximum = 4;

        // Expense status values as ElementCell compares them (ExpenseStatusDefinition)
        internal const int cEXPENSE_SAVED = ExpenseStatusDefinition.Draft;
        internal const int cEXPENSE_SUBMITTED = ExpenseStatusDefinition.Submitted;
        internal const int cEXPENSE_INTERRUPTED = ExpenseStatusDefinition.ExpenseSent;
        internal const int cEXPENSE_FAILED = ExpenseStatusDefinition.ErrorSending;
        internal const int cEXPENSE_AUTHASSIGNED = ExpenseStatusDefinition.Approved;
        internal const int cEXPENSE_RECONCASSIGNED = ExpenseStatusDefinition.Reconcile;
        // The history list group (ExpensesFolder.ActiveGroupDefinition)
        internal const int cGROUP_HISTORY = 16;

        // Field names as Expense.ClearFieldValue and the validation compare them
        internal const string FieldNameDocumentDate = DocumentDate_Def;
        internal const string FieldNameDescription = Description_Def;
        internal const string FieldNameDescription2 = Description2_Def;
        internal const string FieldNameAmount = Amount_Def;
        internal const string FieldNameCountryRegion = CountryRegion_Def;
        internal const string FieldNameCurrencyCode = CurrencyCode_Def;
        internal const string FieldNameExpenseType = ExpenseType_Def;
        internal const string FieldNamePaymentType = PaymentType_Def;
        internal const string FieldNameVehicle = VehicleType_Def;
        internal const string FieldEmployeeNo = EmployeeNo_Def;
        internal const string FieldFrom = AddressFrom_Def;
        internal const string FieldTo = AddressTo_Def;
        internal const string FieldDistance = Distance_Def;
        internal const string FieldTravelTime = TravelTime_Def;
        /// <summary>
        /// TravelTime and TaxAmount have a second, _COMPACT name aliasing a different *_Def
        /// constant, so a check for one of these fields has to test both names.
        /// </summary>
        internal const string FieldTravelTime_COMPACT = TravelTimeOld_Def;
        internal const string FieldPerDiemDateTime = PerDiemDepartureDateTime_Def;
        internal const string FieldPerDiemReturnDateTime = PerDiemReturnDateTime_Def;
        internal const string FieldPerDiemAmount = PerDiemAmount_Def;
        internal const string FieldPerDiemCountryRegion = PerDiemDepartureCountryRegion_Def;
        internal const string FieldPerDiemCurrencyCode = PerDiemCurrency_Def;
        internal const string FieldPerDiemDescription = PerDiemDescription_Def;
        internal const string FieldPerDiemDescription2 = PerDiemDescription2_Def;
        internal const string FieldPerDiemDetailCurrency = PerDiemDetailCurrencyCode_Def;
        internal const string FieldPerDiemDetailAmount = PerDiemDetailAmount_Def;
        internal const string FieldPerDiemDetailDescription = PerDiemDetailDescription_Def;
        internal const string FieldSettlementPreApprovalAmount = SettlementPreApprovalAmount_Def;
        internal const string FieldPrivatePayment = CashPrivateCard_Def;
        internal const string FieldTaxAmount1 = TaxGstHstAmount_Def;
        internal const string FieldTaxAmount1_COMPACT = TaxAmount_Def;
        internal const string FieldTaxAmount1_VAT = TaxVatAmount_Def;
        internal const string FieldTaxAmount2 = TaxPstAmount_Def;
        internal const string FieldAmountIncudingTax = AmountIncludingTax_Def;
        internal const string FieldAmountIncludingVAT = AmountIncludingVat_Def;

        // Field types of the field setup (NavDatatype)
        internal const int FieldTypeDropDown = NavDatatype.Code;
        internal const int FieldTypeSearch = NavDatatype.Option;
        internal const int FieldTypeAttendees = NavDatatype.Attendees;
        internal const int FieldTypeColumn_Decimal = NavDatatype.Decimal;
        internal const int FieldTypeColumn_Lookup = NavDatatype.Code;
        internal const int FieldTypeColumn_TableLookup = NavDatatype.Option;
        internal const int FieldTypeColumn_Boolean = NavDatatype.Boolean;
        internal const int FieldTypeColumn_Date = NavDatatype.Date;
        internal const int FieldTypeColumn_Address = NavDatatype.Address;
        internal const int FieldTypeColumn_Attendee = NavDatatype.Attendees;
        internal const int FieldTypeColumn_DateTime = NavDatatype.DateTime;

        // DependencyDefinition.ReferenceFieldType (1 = lookup filter)
        internal const int FieldType_Dependency = 2;
        internal const int FieldType_VisibilityRule = 3;
        internal const int FieldType_MandatoryRule = 4;

        #endregion

        #region Enums

        public enum DocumentUploadStatus
        {
            None = 0,
            Added,
            Deleted,
            Uploading,
            FinishUploading,
            FinishUploadingAndAllowAutoSync
        }

        public enum DocumentSelectionType
        {
            QuickImage = 0,
            IncomingFile,
            AddToExistingDocument,
            MoveToDocument
        }

        /// <summary>
        /// The document a receipt goes to; Expense and Mileage are the RegistrationType numbers a
        /// new Expense is made with (DynamicFieldBelongTo).
        /// </summary>
        public enum DocumentTypeOption
        {
            /// <summary>
            /// Expense and Mileage share their numbers with the page values only as written here;
            /// RetriewExisting is 0 and matches no page.
            /// </summary>
            RetriewExisting = 0,
            Mileage = 1,
            Expense = 2
        }

        // Sync states of a document kept in Expense.ExpenseStatus, apart from the other status schemes.
        public enum ExpenseStatus
        {
            /// <summary>
            /// The numbers are explicit, not ordered: Offline is 100 and ActiveDirectoryError 106,
            /// while the states in between use the values the comments name.
            /// </summary>
            Offline = 100,
            // Submitted and waiting to be sent (OpenElementsList.SendExpense sets 1).
            Created = 1,
            // A completed settlement (DocumentPage.Submission.cs sets 13).
            Settled = 13,
            // Reconciled in a settlement list (DocumentStatus.Reconciled, 18): sent by SendRecocileExpense.
            SetAsCompleted = 18,
            // Marked to be deleted (OpenElementsList.DeleteExpense sets 10; SendDeleteExpense: 10 -> 11).
            DeletePending = 10,
            // SendDeleteExpense: 12 -> 0.
            Canceling = 12,
            ActiveDirectoryError = 106
        }

        // The page bits of FieldBelongsTo, as Expense.RegistrationType holds them
        public static class RegistrationTypes
        {
            /// <summary>
            /// Const aliases of FieldBelongsTo so they can be used as case labels when switching
            /// over Expense.RegistrationType.
            /// </summary>
            public const int Mileage = FieldBelongsTo.Mileage;
            public const int Receipt = FieldBelongsTo.Expense;
            public const int Settlement = FieldBelongsTo.Settlement;
            public const int PerDiem = FieldBelongsTo.PerDiem;
            public const int PerDiemDetail = FieldBelongsTo.PerDiemDetail;
        }

        // Expense.HaveSubmitError
        public enum SubmitErrors
        {
            NoError = 0,
            MandatoryFieldError = 1,
            AllocationSignError = 2,
            PerDiemDetailMandatoryFieldError = 3
        }

        public enum ErrorType
        {
            NoError = 0
        }

        public enum FieldTypeEnum
        {
            /// <summary>
            /// FtVehicle has the same value as FieldTypeDropDown and FieldTypeColumn_Lookup, and
            /// FtAddress the same as FieldTypeColumn_Address.
            /// </summary>
            FtVehicle = NavDatatype.Code,
            FtAddress = NavDatatype.Address
        }

        public enum AddressTypeEnum
        {
            /// <summary>
            /// Values come from AddressTypeDefinition, so a cast between the two keeps the number
            /// unchanged.
            /// </summary>
            Address = AddressTypeDefinition.MileageAddress,
            Airport = AddressTypeDefinition.AirportAddress,
            Harbor = AddressTypeDefinition.HarborAddress,
            Station = AddressTypeDefinition.TrainStationAddress
        }

        public enum AllMobilePages
        {
            /// <summary>
            /// PD is the per diem detail page; all five values alias FieldBelongsTo like
            /// RegistrationTypes.
            /// </summary>
            Mileage = FieldBelongsTo.Mileage,
            Expense = FieldBelongsTo.Expense,
            Settlement = FieldBelongsTo.Settlement,
            PerDiem = FieldBelongsTo.PerDiem,
            PD = FieldBelongsTo.PerDiemDetail
        }

        public enum FieldTypes
        {
            AttendeeButton = NavDatatype.Attendees
        }

        #endregion

        #region Metadata (field setup, lookup values, OCR mapping rules, dependencies)

        /// <summary>
        /// Empties every page field list and the lists built from the metadata, e.g. on a change
        /// of company. The cached files stay.
        /// </summary>
        public static void ClearAllFieldSetup()
        {
            // ClearPageFields also empties the lookup values and resets the duplicate name and the
            // attendee length.
            ClearPageFields();
            pageDependencyValues.Clear();
            fieldMappingDefinitionValues.Clear();
            settlementLookupValues.Clear();
            // Set back to -1 so the per diem multi-destination rule is decided again from the next
            // field setup.
            AllowMultiDestinationForPerDiem = -1;
        }

        /// <summary>
        /// Shared by ClearAllFieldSetup and LoadFields; it leaves the dependencies, the OCR
        /// mappings and the settlement lookups as they are.
        /// </summary>
        private static void ClearPageFields()
        {
            expensePageFields.Clear();
            mileagePageFields.Clear();
            settlementPageFields.Clear();
            perDiemPageFields.Clear();
            perDiemDetailPageFields.Clear();
            pageFieldLookupValues.Clear();
            DublicatedFieldName = string.Empty;
            // -1 makes the attendee data length be worked out again from the new fields.
            attendeeDataLength = -1;
        }

        /// <summary>
        /// True when the field setup reply carries its own FieldDependencies element.
        /// </summary>
        public static bool IsDependenciesInFieldSetup(string fieldSetupXml)
        {
            // A null, empty or malformed reply makes XElement.Parse throw, and the catch turns
            // that into false.
            try
            {
                // Element looks only at direct children of the root, so a FieldDependencies
                // element nested deeper is not found.
                return XElement.Parse(fieldSetupXml).Element("FieldDependencies") != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the page field lists from the field setup (FieldSetups/FieldSetup). API v1
        /// companies send the v1 form, read by LoadFieldsV1. A name given twice for one page keeps
        /// the first and is reported in DublicatedFieldName. Returns false when the XML or a
        /// required attribute is missing.
        /// </summary>
        public static bool LoadFields(string fieldSetupXml)
        {
            // For v1 companies the whole reply goes to LoadFieldsV1 and nothing below runs,
            // including the clearing of the lists.
            if (IsApiVersion1)
            {
                return LoadFieldsV1(fieldSetupXml);
            }

            try
            {
                // The parse runs before ClearPageFields, so a reply that is not valid XML leaves
                // the old lists untouched and returns false.
                IEnumerable<XElement> filterList = XElement.Parse(fieldSetupXml).Elements("FieldSetup");

                // Clearing here also empties pageFieldLookupValues, which is why LoadLookupValues
                // has to run after this method.
                ClearPageFields();

                // One counter for all pages, raised once per kept element, so the order inside a
                // page can have gaps. For elements A (expense), B (mileage), C (expense), the
                // expense page gets A at 0 and C at 2.
                int displayOrder = 0;
                foreach (XElement item in filterList)
                {
                    // The explicit XAttribute conversions throw when BelongsTo or FieldType is
                    // missing or not an integer; FieldName is required through the throw below.
                    // Any of these ends in the catch and a false result.
                    int belongsTo = (int)item.Attribute("BelongsTo");
                    string fieldName = (string)item.Attribute(FieldName) ?? throw new FormatException("FieldName");
                    int fieldType = (int)item.Attribute(FieldType);
                    int fieldLength = ReadRegAttributeInt(item, "Length", 0);
                    bool isMandatory = ReadRegAttributeBool(item, "Mandatory", true);
                    string fieldCaption = ReadRegAttributeString(item, "FieldCaption", fieldName);
                    DateTime creationDate = ReadRegAttributeDateTime(item, "CreationTime", DateTime.Today);
                    string primaryField = ReadRegAttributeString(item, "PrimaryField", string.Empty);
                    bool editable = ReadRegAttributeBool(item, "Editable", true);
                    // Distance falls back to "0:1" decimals and every other field to "2:2" when
                    // the setup gives no DecimalPlaces.
                    string decimals = ReadRegAttributeString(item, "DecimalPlaces", fieldName == Distance_Def ? "0:1" : "2:2");
                    bool visibleByDefault = ReadRegAttributeBool(item, "DefaultVisibility", true);
                    bool giveOcrSuggestion = ReadRegAttributeBool(item, "GiveOcrSuggestion", true);

                    // Skipped text-area fields get no page entry, no lookup entry and no display
                    // order number.
                    if (fieldType == (int)FieldDefinition.FieldTypes.TEXTAREA)
                    {
                        // These fields we did not display
                        continue;
                    }

                    // A field with several page bits gets one FieldDefinition per selected page,
                    // each tagged with its page number and all with the same displayOrder. A
                    // BelongsTo with the mileage and expense bits yields one entry in each of
                    // those two lists.
                    var pages = new (bool belongs, List<FieldDefinition> fields, int page)[]
                    {
                        (FieldBelongsTo.BelongsToMileage(belongsTo), mileagePageFields, FieldBelongsTo.Mileage),
                        (FieldBelongsTo.BelongsToExpense(belongsTo), expensePageFields, FieldBelongsTo.Expense),
                        (FieldBelongsTo.BelongsToSettlement(belongsTo), settlementPageFields, FieldBelongsTo.Settlement),
                        (FieldBelongsTo.BelongsToPerDiem(belongsTo), perDiemPageFields, FieldBelongsTo.PerDiem),
                        (FieldBelongsTo.BelongsToPerDiemDetail(belongsTo), perDiemDetailPageFields, FieldBelongsTo.PerDiemDetail),
                    };
                    foreach (var (belongs, fields, page) in pages)
                    {
                        if (!belongs)
                        {
                            continue;
                        }
                        // Names are compared ordinally and case-sensitively, so "Amount" and
                        // "amount" are both kept. A repeat for the same page keeps the first
                        // definition and records only the latest repeated name.
                        if (fields.Exists(x => x.FieldName == fieldName))
                        {
                            DublicatedFieldName = fieldName;
                            continue;
                        }
                        fields.Add(new FieldDefinition(fieldName, fieldCaption, fieldType, fieldLength, isMandatory, creationDate, page, primaryField, editable, visibleByDefault, decimals, displayOrder, giveOcrSuggestion));
                    }
                    // Raised once per element, not per page, so fields shared by pages keep the
                    // same relative position in each.
                    displayOrder++;

                    // One lookup entry per name, added even when every page rejected the field as
                    // a duplicate; a name used on several pages shares this single entry.
                    if (!pageFieldLookupValues.Exists(x => x.FieldName == fieldName))
                    {
                        pageFieldLookupValues.Add(new LookupValuesForField(fieldName));
                    }
                }

                // The folder counters are refreshed only when the expenses folder already exists.
                App.ExpensesFolder?.UpdateFolderCounters();
                return true;
            }
            catch
            {
                // When an element fails after the clearing, the lists keep the fields read before
                // it and the method still returns false.
                return false;
            }
        }

        /// <summary>
        /// Fills the lookup values (FieldData/Field/Lookup) of each field; a field's earlier values
        /// are replaced. Returns false when the XML or a Code is missing.
        /// </summary>
        public static bool LoadLookupValues(string fieldDataXml)
        {
            try
            {
                // Only direct Field children of the root are read; each gets its lookup list
                // replaced, and fields the reply does not name keep their values.
                IEnumerable<XElement> fieldList = XElement.Parse(fieldDataXml).Elements("Field");
                foreach (XElement field in fieldList)
                {
                    string fieldName = (string)field.Attribute(FieldName) ?? throw new FormatException("FieldName");
                    // A field not known from LoadFields still gets an entry here, so lookups can
                    // be stored for names the field setup did not list.
                    LookupValuesForField values = pageFieldLookupValues.Find(x => x.FieldName == fieldName);
                    if (values == null)
                    {
                        values = new LookupValuesForField(fieldName);
                        pageFieldLookupValues.Add(values);
                    }
                    // A field that appears twice in the reply ends with the values of its last
                    // occurrence only.
                    values.lookupValues.Clear();

                    foreach (XElement item in field.Elements("Lookup"))
                    {
                        // A Lookup without a Code throws into the catch; earlier fields keep their
                        // new values, and this field keeps only the entries read before the bad
                        // one.
                        values.lookupValues.Add(new LookupDefinition
                        {
                            Code = (string)item.Attribute("Code") ?? throw new FormatException("Code"),
                            Description = ReadRegAttributeString(item, "Description", string.Empty),
                            PrimaryCode = ReadRegAttributeString(item, "PrimaryCode", string.Empty),
                            AliasCode = ReadRegAttributeString(item, "AliasCode", string.Empty),
                            Icon = ReadRegAttributeString(item, "Icon", string.Empty),
                            Selectable = ReadRegAttributeBool(item, "Selectable", true),
                            AttachmentExpectation = ReadRegAttributeInt(item, "AttachmentExpectation", AttachmentExpectationDefinition.NotDefined),
                            UseOnlyDefaultCurrency = ReadRegAttributeBool(item, "UseOnlyDefaultCurrency", false),
                            MatchAmountVariancePct = ReadRegAttributeDouble(item, "MatchAmountVariancePct", 0),
                            MatchDocumentDateVarianceDays = ReadRegAttributeInt(item, "MatchDocumentDateVarianceDays", 0),
                            SettlementGuid = ReadRegAttributeGuid(item, "SettlementGuid", Guid.Empty),
                        });
                    }
                }
                return true;
            }
            catch
            {
                // Nothing is rolled back here, unlike the dependency and mapping loaders.
                return false;
            }
        }

        /// <summary>
        /// Replaces the dependencies with the FieldDependency elements of the reply. An empty reply
        /// means no dependencies and is valid.
        /// </summary>
        public static bool LoadDependencyValues(string fieldDependencyXml)
        {
            // Cleared before the empty check and before parsing, so an empty or failing reply
            // leaves no dependencies instead of the old ones.
            pageDependencyValues.Clear();
            if (string.IsNullOrEmpty(fieldDependencyXml))
            {
                return true;
            }

            try
            {
                // Descendants finds FieldDependency elements at any depth below the root, not only
                // direct children as the other loaders read.
                foreach (XElement item in XElement.Parse(fieldDependencyXml).Descendants("FieldDependency"))
                {
                    pageDependencyValues.Add(new DependencyDefinition
                    {
                        FieldName = (string)item.Attribute(FieldName) ?? throw new FormatException("FieldName"),
                        FieldValue = ReadRegAttributeString(item, FieldValue, string.Empty),
                        FieldValueType = ReadRegAttributeInt(item, "FieldValueType", 0),
                        ReferenceFieldName = (string)item.Attribute("ReferenceFieldName") ?? throw new FormatException("ReferenceFieldName"),
                        ReferenceFieldType = ReadRegAttributeInt(item, "ReferenceFieldType", 1),
                        ReferenceFieldValue = ReadRegAttributeString(item, "ReferenceFieldValue", string.Empty),
                    });
                }
                return true;
            }
            catch
            {
                // Removes the dependencies added before the failing element, so a bad reply yields
                // an empty list, never a partial one.
                pageDependencyValues.Clear();
                return false;
            }
        }

        /// <summary>
        /// Replaces the learned OCR mappings with the MappingRule elements of the reply. An empty
        /// reply means no rules and is valid.
        /// </summary>
        public static bool LoadFieldMapping(string fieldMappingXml)
        {
            // As with the dependencies, an empty or failing reply leaves no mapping rules at all.
            fieldMappingDefinitionValues.Clear();
            if (string.IsNullOrEmpty(fieldMappingXml))
            {
                return true;
            }

            try
            {
                // Only MappingRule elements directly under the root are read.
                foreach (XElement rule in XElement.Parse(fieldMappingXml).Elements("MappingRule"))
                {
                    // The rule's creator (1 when absent) and creation time (now when absent) are
                    // passed as the defaults for each of its MappingField elements, so a field
                    // without its own values takes the rule's.
                    int creator = ReadRegAttributeInt(rule, "MappingCreator", 1);
                    DateTime created = ReadRegAttributeDateTime(rule, "CreationTime", DateTime.Now);
                    // MerchantName is the only required attribute of a rule; a missing one throws
                    // into the catch.
                    var mapping = new FieldMappingDefinition(
                        (string)rule.Attribute("MerchantName") ?? throw new FormatException("MerchantName"),
                        ReadRegAttributeString(rule, "CreditCardId", string.Empty),
                        creator,
                        ReadRegAttributeGuid(rule, "ExpenseId", Guid.Empty),
                        created);
                    foreach (XElement field in rule.Elements("MappingField"))
                    {
                        // Each MappingField needs a FieldName; its value, creator and date are
                        // optional.
                        mapping.SetMappingField(
                            (string)field.Attribute(FieldName) ?? throw new FormatException("FieldName"),
                            ReadRegAttributeString(field, FieldValue, string.Empty),
                            ReadRegAttributeInt(field, "MappingCreator", creator),
                            ReadRegAttributeDateTime(field, "DateModified", created));
                    }
                    fieldMappingDefinitionValues.Add(mapping);
                }
                return true;
            }
            catch
            {
                // Drops the rules added before the failing element so no partial set remains.
                fieldMappingDefinitionValues.Clear();
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Great-circle distance between two "lat,lng" locations (e.g. two airports), in the
        /// company's distance unit. Returns 0 when a location is missing or does not parse.
        /// </summary>
        public static double CalculateAirportDistance(string fromLocation, string toLocation)
        {
            // Both locations must give latitude and longitude that parse with the invariant
            // culture (dot as decimal sign); any failure, including a null part, returns 0 rather
            // than throwing.
            if (!double.TryParse(GetLatitudeFromGeoLocation(fromLocation), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat1) ||
                !double.TryParse(GetLongitudeFromGeoLocation(fromLocation), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon1) ||
                !double.TryParse(GetLatitudeFromGeoLocation(toLocation), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat2) ||
                !double.TryParse(GetLongitudeFromGeoLocation(toLocation), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon2))
            {
                return 0;
            }

            // Mean Earth radius in kilometres; the result is a sphere approximation.
            const double earthRadiusKm = 6371.0088;
            double toRad = Math.PI / 180.0;
            double dLat = (lat2 - lat1) * toRad;
            double dLon = (lon2 - lon1) * toRad;
            // Haversine term. Example: from "0,0" to "0,1", dLat is 0 and dLon is about 0.017453,
            // so a = sin²(0.0087266) ≈ 0.00007615.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Math.Min caps sqrt(a) at 1 so rounding for nearly opposite points cannot push Asin
            // out of its domain and return NaN. For the example, 2 × 6371.0088 × asin(0.0087265) ≈
            // 111.19 km.
            double distanceKm = 2 * earthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));

            // Converts with 1.609344 km per international mile when the company uses miles, so the
            // example gives about 69.09; any other unit returns kilometres.
            return DistanceUnit == (int)global::ZennoRa.DistanceUnit.Miles ? distanceKm / 1.609344 : distanceKm;
        }
    }
}
