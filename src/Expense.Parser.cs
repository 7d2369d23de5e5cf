/*
 * Fills an Expense from one XML element, choosing its rules by where the XML came from. Local XML
 * restores stored state and copies amounts as stored text. Web XML resets sync fields, turns
 * invariant-culture numbers into app-culture strings and works the status out from the document
 * and history flags. Allocation and per diem detail children are parsed by recursive calls on new
 * Expense objects, which the parent then adjusts and renumbers. A refresh skips all header fields
 * and only walks the Dims and Attachments children, leaving dynamic fields and images in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ZennoRa;

public partial class Expense
{
    /// <summary>
    /// The flags steer the whole parse. fromWeb picks web conversions over local restore.
    /// refreshExistingExpense skips the header block and the clearing of dynamic fields and images.
    /// isAllocationExpense makes a child skip date, currency and country, which its parent copies
    /// in afterwards. isHistoryDocumentXml allows the Reconciled flag from web and is passed on,
    /// negated, to the attachment download.
    /// </summary>
    public async Task ParseExpenseXml(string expenseXml, bool fromWeb, bool refreshExistingExpense, bool isAllocationExpense = false, bool isHistoryDocumentXml = false)
    {
        // Every step runs inside one try whose catch is empty. A bad number, a malformed date or
        // an XML parse error ends the parse at that point, and the properties already set keep
        // their new values.
        try
        {
            XElement doc = XElement.Parse(expenseXml);
            var historyStatusIsSet = false;

            // The header block runs only when the expense is not being refreshed. A refresh goes
            // straight to the Dims and Attachments loop below.
            if (!refreshExistingExpense)
            {
                if (!fromWeb)
                {
                    // The default expression assigns DataStructure.WebCompanyGuid to CompanyGuid
                    // before the read. That same value is passed as the default, and the read
                    // result then replaces it.
                    CompanyGuid = DataStructure.ReadRegAttributeString(doc, "CompanyGUID", CompanyGuid = DataStructure.WebCompanyGuid);
                    EmployeeNo = DataStructure.ReadRegAttributeString(doc, "EmployeeNo", string.Empty);
                    attentionLog = DataStructure.ReadRegAttributeString(doc, "AttentionLog", string.Empty);
                    // An empty or missing AttentionLog clears the expense attention log rather
                    // than only storing the empty string.
                    if (string.IsNullOrEmpty(attentionLog))
                        ClearExpenseAttentionLog();
                    // RegistrationType is read here only for local XML. The web branch keeps the
                    // value the object already holds, and the switch further down relies on that
                    // value.
                    RegistrationType = DataStructure.ReadRegAttributeInt(doc, "RegistrationType", (int)RegistrationTypeEnum.Normal);
                    LastModified = DataStructure.ReadRegAttributeDateTime(doc, "LastModified", DateTime.Today);
                    ExpenseJustAdded = DataStructure.ReadRegAttributeBool(doc, "JustAdded");
                    AttachmentsIsChanged = DataStructure.ReadRegAttributeBool(doc, "AttachmentIsChanged", true);
                    HaveAllocations = DataStructure.ReadRegAttributeBool(doc, "HaveAllocations");
                    DocumentNeedToFinishSyncWithOnline = DataStructure.ReadRegAttributeInt(doc, "DocumentNeedToFinishSyncWithOnline", 0);
                    RouteName = DataStructure.ReadRegAttributeString(doc, "RouteName", string.Empty);
                    IsRouteTemplate = DataStructure.ReadRegAttributeBool(doc, "IsRouteTemplate");
                    IsExpenseTemplate = DataStructure.ReadRegAttributeBool(doc, "IsExpenseTemplate");
                    IsPerDiemTemplate = DataStructure.ReadRegAttributeBool(doc, "IsPerDiemTemplate");

                    // The newer "Reconciled" attribute wins. The older "IsReconciled" value is
                    // read first and used only as the default, so documents that carry either name
                    // still load.
                    var isReconciled = DataStructure.ReadRegAttributeBool(doc, "IsReconciled");
                    IsReconciled = DataStructure.ReadRegAttributeBool(doc, "Reconciled", isReconciled);

                    AllowReOpen = DataStructure.ReadRegAttributeBool(doc, "AllowReOpen");
                    // DateTime.MaxValue is used as the "no period" value. The web branch sets the
                    // same sentinel explicitly.
                    PeriodStartDate = DataStructure.ReadRegAttributeDateTime(doc, "PeriodStartDate", DateTime.MaxValue);
                    PeriodEndDate = DataStructure.ReadRegAttributeDateTime(doc, "PeriodEndDate", DateTime.MaxValue);
                    AttachmentDownloadErrorCode = DataStructure.ReadRegAttributeInt(doc, "AttachmentMissingErrorCode");
                    AttachmentLinkForMissingStorageInOnline = DataStructure.ReadRegAttributeString(doc, "AttachmentMissingLink", string.Empty);
                }
                else
                {
                    // Web documents carry no local sync state, so the modified date becomes today
                    // and no pending online sync is recorded.
                    LastModified = DateTime.Today;
                    DocumentNeedToFinishSyncWithOnline = 0;
                    // Only history documents from the web may mark the expense reconciled. Any
                    // other web document sets it to false whatever the XML says.
                    IsReconciled = isHistoryDocumentXml ? DataStructure.ReadRegAttributeBool(doc, "Reconciled") : false;
                    //Using sender xml attribute validate weather the server is open for editing
                    AllowReOpen = !DataStructure.ReadRegAttributeBool(doc, "NavIsLastActor", true);
                    PeriodStartDate = DateTime.MaxValue;
                    PeriodEndDate = DateTime.MaxValue;
                }
                // Only these three kinds keep Description and Description2 on the main fields. Per
                // diem reads the same attribute names into its own PerDiemDescription fields
                // further down.
                if (IsExpense || IsMileage || IsSettlement)
                {
                    Description = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                    Description2 = DataStructure.ReadRegAttributeString(doc, "Description2", string.Empty);
                }

                // These flags are read for both sources and every registration type. A missing
                // attribute takes the reader's default rather than keeping the earlier value.
                NavIsLastActor = DataStructure.ReadRegAttributeBool(doc, "NavIsLastActor");
                LimitExceededTimePeriod = DataStructure.ReadRegAttributeInt(doc, "LimitExceededTimePeriod");
                LimitValueExceeded = DataStructure.ReadRegAttributeString(doc, "LimitValueExceeded", string.Empty);
                SystemCreatedAllocation = DataStructure.ReadRegAttributeBool(doc, "SystemCreatedAllocation", false);

                // Allocation children skip these three fields. The parent overwrites them with its
                // own values right after the child's recursive parse returns.
                if (!isAllocationExpense)
                {
                    var date = DataStructure.ReadRegAttributeDateTime(doc, "DocumentDate", DateTime.Today.Date);
                    // Any date at or after DataStructure.MaxDateTime collapses to
                    // DateTime.MaxValue, so later code only has one "no date" value to test.
                    DocumentDate = date >= DataStructure.MaxDateTime ? DateTime.MaxValue : date;
                    CurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                    CountryRegion = DataStructure.ReadRegAttributeString(doc, "CountryRegion", string.Empty);
                }

                ExpenseLineType = DataStructure.ReadRegAttributeString(doc, "ExpenseLineHeader", string.Empty);
                // The switch matches only four registration types. For any other type, such as a
                // per diem detail, ExternalDocumentNo keeps whatever value it had before the
                // parse.
                switch (RegistrationType)
                {
                    case (int)RegistrationTypeEnum.Mileage:
                    case (int)RegistrationTypeEnum.Normal:
                    case (int)RegistrationTypeEnum.PerDiem:
                        ExternalDocumentNo = DataStructure.ReadRegAttributeString(doc, "DocumentNo", string.Empty);
                        break;
                    case (int)RegistrationTypeEnum.Settlement:
                        var x = DataStructure.ReadRegAttributeString(doc, "DocumentNo", string.Empty);
                        // A settlement prefers DocumentNo and falls back to SettlementNo only when
                        // DocumentNo is empty. For example, DocumentNo="" and SettlementNo="S1"
                        // gives "S1".
                        ExternalDocumentNo = string.IsNullOrEmpty(x) ? DataStructure.ReadRegAttributeString(doc, "SettlementNo", string.Empty) : x;
                        break;
                }

                SettlementGuid = DataStructure.ReadRegAttributeGuid(doc, "SettlementId", Guid.Empty);
                BankTransaction = DataStructure.ReadRegAttributeBool(doc, "BankTransaction");
                CompanyLessAskCashPrivate = DataStructure.ReadRegAttributeBool(doc, "CompanyLessAskCashPrivate");
                DocumentVersionNo = DataStructure.ReadRegAttributeGuid(doc, "DocumentVersionNo", Guid.Empty);
                DocumentCompleted = DataStructure.ReadRegAttributeBool(doc, "DocumentCompleted");

                // The integer is cast straight to the enum, so a value with no named member is
                // still stored as it is.
                PreApprovalStatus = (PreApprovalStatusEnum)DataStructure.ReadRegAttributeInt(doc, "PreApprovalStatus");

                OcrProviderId = DataStructure.ReadRegAttributeString(doc, "OcrProviderId", string.Empty);
                OcrProviderIdFileName = DataStructure.ReadRegAttributeString(doc, "OcrProviderIdFileName", string.Empty);
                TransactionDescription = DataStructure.ReadRegAttributeString(doc, "TransactionDescription", string.Empty);
                Merchant = DataStructure.ReadRegAttributeString(doc, "Merchant", string.Empty);
                MerchantLegalName = DataStructure.ReadRegAttributeString(doc, "MerchantLegalName", string.Empty);
                MerchantVatNumber = DataStructure.ReadRegAttributeString(doc, "MerchantVATRegNo", string.Empty);
                OcrDocumentType = DataStructure.ReadRegAttributeString(doc, "OCRAttachmentType", string.Empty);
                InvoiceNumber = DataStructure.ReadRegAttributeString(doc, "InvoiceNo", string.Empty);

                // Per diem amounts are parsed with the invariant culture and re-formatted with
                // AppLocalCultureInfo. The web amounts below use AppNumberCultureInfo instead.
                if (IsPerDiem)
                {
                    PerDiemDepartureDateTime = DataStructure.ReadRegAttributeDateTime(doc, "DepartureDateTime", DateTime.MaxValue);
                    PerDiemReturnDateTime = DataStructure.ReadRegAttributeDateTime(doc, "ReturnDateTime", DateTime.MaxValue);
                    var x = DataStructure.ReadRegAttributeString(doc, "Amount", "0");
                    // The empty test is already covered by the whitespace test. Either way, blank
                    // text becomes "0", so Convert.ToDecimal gets a number; text that is not a
                    // number still throws and ends the parse.
                    x = string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x) ? "0" : x;
                    var amount = Convert.ToDecimal(x, global::System.Globalization.CultureInfo.InvariantCulture);
                    // Trace: "12.5" parses to 12.5 and is shown in the local culture, for example
                    // "12,5" where the decimal separator is a comma. "0" or a blank value gives an
                    // empty string.
                    PerDiemAmount = amount != decimal.Zero ? amount.ToString(App.AppLocalCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    PerDiemCurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                    PerDiemCountryRegion = DataStructure.ReadRegAttributeString(doc, "DestinationCountryRegion", string.Empty);
                    PerDiemDescription = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                    PerDiemDescription2 = DataStructure.ReadRegAttributeString(doc, "Description2", string.Empty);
                    PerDiemGroup = DataStructure.ReadRegAttributeString(doc, "PerDiemGroupCode", string.Empty);
                    PerDiemDepartureCountryRegion = DataStructure.ReadRegAttributeString(doc, "DepartureCountryRegion", string.Empty);
                }
                // A detail day stores its own amount and date. Each meal and cost flag defaults to
                // true when its attribute is absent.
                if (IsPerDiemDetail)
                {
                    var x = DataStructure.ReadRegAttributeString(doc, "Amount", "0");
                    x = string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x) ? "0" : x;
                    var amount = Convert.ToDecimal(x, global::System.Globalization.CultureInfo.InvariantCulture);
                    PerDiemDetailAmount = amount != decimal.Zero ? amount.ToString(App.AppLocalCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    var date = DataStructure.ReadRegAttributeDateTime(doc, "Date", DateTime.MaxValue);
                    // Same clamp as DocumentDate: any date at or after DataStructure.MaxDateTime
                    // becomes DateTime.MaxValue.
                    PerDiemDetailDate = date >= DataStructure.MaxDateTime ? DateTime.MaxValue : date;
                    PerDiemDetailDescription = DataStructure.ReadRegAttributeString(doc, "Description", string.Empty);
                    PerDiemDetailCurrencyCode = DataStructure.ReadRegAttributeString(doc, "CurrencyCode", string.Empty);
                    PerDiemDetailBreakfast = DataStructure.ReadRegAttributeBool(doc, "Breakfast", true);
                    PerDiemDetailLunch = DataStructure.ReadRegAttributeBool(doc, "Lunch", true);
                    PerDiemDetailDinner = DataStructure.ReadRegAttributeBool(doc, "Dinner", true);
                    PerDiemDetailDrinks = DataStructure.ReadRegAttributeBool(doc, "Drinks", true);
                    PerDiemDetailEntertainment = DataStructure.ReadRegAttributeBool(doc, "Entertainment", true);
                    PerDiemDetailTransport = DataStructure.ReadRegAttributeBool(doc, "Transport", true);
                    PerDiemDetailAccommodation = DataStructure.ReadRegAttributeBool(doc, "Accommodation", true);
                }
                // The pre-approval amount of a settlement goes through the same invariant parse,
                // blank-for-zero rule and local format as the per diem amount.
                if (IsSettlement)
                {
                    var x = DataStructure.ReadRegAttributeString(doc, "PreApprovalAmount", "0");
                    x = string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x) ? "0" : x;
                    var amount = Convert.ToDecimal(x, global::System.Globalization.CultureInfo.InvariantCulture);
                    SettlementPreApprovalAmount = amount != decimal.Zero ? amount.ToString(App.AppLocalCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                }

                UpdatedByDelegationUserName = DataStructure.ReadRegAttributeString(doc, "UpdatedByDelegationUserName", string.Empty);
                UpdatedByDelegationUser = DataStructure.ReadRegAttributeString(doc, "UpdatedByDelegationUser", string.Empty);
                // Web XML holds invariant-culture numbers that are rewritten for display. The else
                // branch copies the amount attributes as stored text with no conversion.
                if (fromWeb)
                {
                    // Attachments from the web are marked as unchanged, overriding the local
                    // default of true used above.
                    AttachmentsIsChanged = false;
                    // As in the per diem branch, empty or whitespace text is read as "0".
                    var amount = ReadInvariantDecimalAttribute(doc, "Amount");
                    // Example: "100.00" gives 100.00, formatted with AppNumberCultureInfo. "0"
                    // gives an empty Amount, and so an empty ExpenseCellDataline2 later on.
                    Amount = amount != decimal.Zero ? amount.ToString(App.AppNumberCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    amount = ReadInvariantDecimalAttribute(doc, "AmountLCY");
                    AmountLCY = amount != decimal.Zero ? amount.ToString(App.AppNumberCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    amount = ReadInvariantDecimalAttribute(doc, "TaxAmount1");
                    TaxAmount1 = amount != decimal.Zero ? amount.ToString(App.AppNumberCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    amount = ReadInvariantDecimalAttribute(doc, "TaxAmount2");
                    TaxAmount2 = amount != decimal.Zero ? amount.ToString(App.AppNumberCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    amount = ReadInvariantDecimalAttribute(doc, "AmountIncludingTax");
                    AmountIncludingTax = amount != decimal.Zero ? amount.ToString(App.AppNumberCultureInfo) : string.Empty; //we do this cond to have a blank field instead of having zero in the receipt
                    // Mileage from the web builds its addresses by looking up the From and To
                    // text, instead of reading stored address strings as the local branch does.
                    if (IsMileage)
                    {
                        AddressFrom = DataStructure.FindAddressInfoFromAddressDetails(DataStructure.ReadRegAttributeString(doc, "From", string.Empty));
                        AddressTo = DataStructure.FindAddressInfoFromAddressDetails(DataStructure.ReadRegAttributeString(doc, "To", string.Empty));

                        var latitudeFrom = DataStructure.ReadRegAttributeString(doc, "FromAddressLatitude", string.Empty);
                        var longitudeFrom = DataStructure.ReadRegAttributeString(doc, "FromAddressLongitude", string.Empty);
                        var latitudeTo = DataStructure.ReadRegAttributeString(doc, "ToAddressLatitude", string.Empty);
                        var longitudeTo = DataStructure.ReadRegAttributeString(doc, "ToAddressLongitude", string.Empty);
                        
                        // A coordinate sent as exactly "0" counts as missing. A value such as
                        // "0.0" is not matched and is kept.
                        latitudeFrom = latitudeFrom == "0" ? string.Empty : latitudeFrom;
                        longitudeFrom = longitudeFrom == "0" ? string.Empty : longitudeFrom;
                        latitudeTo = latitudeTo == "0" ? string.Empty : latitudeTo;
                        longitudeTo = longitudeTo == "0" ? string.Empty : longitudeTo;

                        AddressFrom.AddressLocation = DataStructure.GenerateGeoLocationFromLatitudeAndLongitude(latitudeFrom, longitudeFrom);
                        AddressTo.AddressLocation = DataStructure.GenerateGeoLocationFromLatitudeAndLongitude(latitudeTo, longitudeTo);

                        // These home flags are read again after the branch ends, so the values
                        // that count for FromHome and ToHome are the later ones. These reads only
                        // feed the two address objects.
                        FromHome = DataStructure.ReadRegAttributeBool(doc, "FromHome");
                        ToHome = DataStructure.ReadRegAttributeBool(doc, "ToHome");
                        AddressFrom.HomeAddress = FromHome;
                        AddressTo.HomeAddress = ToHome;

                        var distanceEntered = DataStructure.ReadRegAttributeString(doc, "Distance", "0");
                        var calculatedDistance = DataStructure.ReadRegAttributeString(doc, "CalculatedDistance", "0");
                        // An existing Distance object is updated in place, so any other holder of
                        // the same reference sees the new values. Both values are invariant
                        // decimals re-formatted in the local culture with "G".
                        if (Distance == null)
                            Distance = new MileageDistance((Convert.ToDecimal(distanceEntered, global::System.Globalization.CultureInfo.InvariantCulture)).ToString("G", App.AppLocalCultureInfo),
                                                           (Convert.ToDecimal(calculatedDistance, global::System.Globalization.CultureInfo.InvariantCulture)).ToString("G", App.AppLocalCultureInfo));
                        else
                        {
                            Distance.DistanceEntered = (Convert.ToDecimal(distanceEntered, global::System.Globalization.CultureInfo.InvariantCulture)).ToString("G", App.AppLocalCultureInfo);
                            Distance.DistanceMeasured = (Convert.ToDecimal(calculatedDistance, global::System.Globalization.CultureInfo.InvariantCulture)).ToString("G", App.AppLocalCultureInfo);
                        }

                        // TravelTime changes only when the attribute has text. An empty or missing
                        // attribute keeps the previous travel time.
                        var trav = DataStructure.ReadRegAttributeString(doc, "TravelTime", string.Empty);
                        if (!string.IsNullOrEmpty(trav))
                        {
                            var ed = Convert.ToDecimal(trav, global::System.Globalization.CultureInfo.InvariantCulture);
                            TravelTime = (ed).ToString("G", App.AppLocalCultureInfo); //Received XML has value in Decimal type and same needs to be updated to current Locale.
                        }
                    }
                }
                else
                {
                    // Local XML already stores these amounts as display strings, so they are
                    // copied without parsing or blank-for-zero handling.
                    Amount = DataStructure.ReadRegAttributeString(doc, "Amount", string.Empty);
                    AmountLCY = DataStructure.ReadRegAttributeString(doc, "AmountLCY", string.Empty);
                    TaxAmount1 = DataStructure.ReadRegAttributeString(doc, "TaxAmount1", string.Empty);
                    TaxAmount2 = DataStructure.ReadRegAttributeString(doc, "TaxAmount2", string.Empty);
                    AmountIncludingTax = DataStructure.ReadRegAttributeString(doc, "AmountIncludingTax", string.Empty);
                    TotalSettlementAmount = DataStructure.ReadRegAttributeString(doc, "TotalSettlementAmount", string.Empty);
                    // Reuse keeps the existing MileageAddress instance and updates it with
                    // SetValue. A new one is built only when none exists, and the fallback text
                    // ";;false" is handed over unparsed here.
                    if (AddressFrom == null)
                    {
                        AddressFrom = new MileageAddress(DataStructure.ReadRegAttributeString(doc, "From", ";;false"));
                    }
                    else
                    {
                        AddressFrom.SetValue(DataStructure.ReadRegAttributeString(doc, "From", ";;false"));
                    }

                    if (AddressTo == null)
                    {
                        AddressTo = new MileageAddress(DataStructure.ReadRegAttributeString(doc, "To", ";;false"));
                    }
                    else
                    {
                        AddressTo.SetValue(DataStructure.ReadRegAttributeString(doc, "To", ";;false"));
                    }

                    // Locally stored locations are kept as text. The web branch builds them from
                    // latitude and longitude instead.
                    AddressFrom.AddressLocation = DataStructure.ReadRegAttributeString(doc, "FromLocation", string.Empty);
                    AddressTo.AddressLocation = DataStructure.ReadRegAttributeString(doc, "ToLocation", string.Empty);
                    // Distance follows the same pattern as the addresses: updated in place with
                    // SetValue when present, otherwise built from the same text.
                    if (Distance == null)
                    {
                        Distance = new MileageDistance(DataStructure.ReadRegAttributeString(doc, "Distance", ";"));
                    }
                    else
                    {
                        Distance.SetValue(DataStructure.ReadRegAttributeString(doc, "Distance", ";"));
                    }
                    TravelTime = DataStructure.ReadRegAttributeString(doc, "TravelTime", string.Empty);

                    XElement element = doc.Element("DalrodexRoutes");
                    if (element != null)
                    {
                        // The route list is cleared only when a DalrodexRoutes element exists, so a
                        // document without one keeps the routes already held.
                        routeDetailList.Clear();

                        // Each Dim child becomes one RouteDetail, kept in document order.
                        foreach (XElement mdim in element.Elements("Dim"))
                        {
                            var dist = DataStructure.ReadRegAttributeString(mdim, "Distance", string.Empty);
                            var poly = DataStructure.ReadRegAttributeString(mdim, "Polyline", string.Empty);
                            // When the Org attributes are absent, the current Distance and
                            // Polyline are passed as defaults, so the original values equal the
                            // current ones.
                            var origdist = DataStructure.ReadRegAttributeString(mdim, "OrgDistance", dist);
                            var origpoly = DataStructure.ReadRegAttributeString(mdim, "OrgPolyline", poly);
                            //Added through Ferry addition fields
                            var ferrydist = DataStructure.ReadRegAttributeString(mdim, "FerryDistance", string.Empty);
                            var origferrydist = DataStructure.ReadRegAttributeString(mdim, "OrgFerryDistance", string.Empty);
                            var viapoints = DataStructure.ReadRegAttributeString(mdim, "ViaPoints", string.Empty);
                            // The fifth constructor argument is always an empty string here, and
                            // the ferry values are set through the initializer.
                            routeDetailList.Add(new RouteDetail(poly, origpoly, dist, origdist, string.Empty, viapoints) { FerryDistance = ferrydist, FerryDistanceOrg = origferrydist });
                        }
                    }
                }
                // Both units are read for every source, and for any registration type.
                MileageDistanceUnit = DataStructure.ReadRegAttributeInt(doc, "DistanceUnit");
                MileageTravelTimeUnit = DataStructure.ReadRegAttributeInt(doc, "TravelTimeUnit");

                FromHome = DataStructure.ReadRegAttributeBool(doc, "FromHome");
                ToHome = DataStructure.ReadRegAttributeBool(doc, "ToHome");
                ExpenseType = DataStructure.ReadRegAttributeString(doc, "ExpenseType", string.Empty);
                PaymentType = DataStructure.ReadRegAttributeString(doc, "PaymentType", string.Empty);
                // Older documents can carry the type as "ReceiptType". It is used only when
                // "ExpenseType" is empty or missing.
                if (string.IsNullOrEmpty(ExpenseType))
                {
                    ExpenseType = DataStructure.ReadRegAttributeString(doc, "ReceiptType", string.Empty);
                }

                ExpenseId = DataStructure.ReadRegAttributeGuid(doc, "Id", Guid.Empty);
                // Status comes from three sources in turn, and the later ones win. Web documents
                // start at Success and become Completed when DocumentCompleted is set. A positive
                // HistoryStatus can then override that below.
                ExpenseStatus = fromWeb ? (int)StatusType.Success : DataStructure.ReadRegAttributeInt(doc, "ExpenseStatus");
                //We don’t care about the value from web, when updating locally
                if (DocumentCompleted & fromWeb)
                {
                    ExpenseStatus = (int)StatusType.Completed;
                }
                // The default is the status just set, so a document without this attribute records
                // its current status as the status before submit.
                ExpenseStatusBeforeSubmit = DataStructure.ReadRegAttributeInt(doc, "ExpenseStatusBeforeSubmit", ExpenseStatus);
                if (fromWeb)
                {
                    int hisStatus = DataStructure.ReadRegAttributeInt(doc, "HistoryStatus");
                    // Any positive HistoryStatus counts as set, even one the switch below does not
                    // map. While it is set, the "Approval Status" dim cannot change the status.
                    historyStatusIsSet = hisStatus > 0 ? true : false;
                    switch (hisStatus)
                    {
                        case (int)HistoryStatus.Released:
                            ExpenseStatus = (int)StatusType.Completed;
                            break;
                        case (int)HistoryStatus.Approved:
                            ExpenseStatus = (int)StatusType.Approve;
                            break;
                        case (int)HistoryStatus.Rejected:
                            ExpenseStatus = (int)StatusType.Reject;
                            break;
                        case (int)HistoryStatus.Reconciled:
                            ExpenseStatus = (int)StatusType.Reconciled;
                            break;
                        default:
                            break;
                    }
                }

                // Taken after both amount branches, so a web zero amount leaves this cell line
                // empty.
                ExpenseCellDataline2 = this.Amount;
                XElement attendees = doc.Element("Attendees");
                // The attendee list is cleared only when an Attendees element exists. A document
                // without one keeps the attendees already held.
                if (attendees != null)
                {
                    attendeeList.Clear();
                    foreach (XElement attendee in attendees.Elements("Attendee"))
                    {
                        var name = DataStructure.ReadRegAttributeString(attendee, "Name", string.Empty);
                        var company = DataStructure.ReadRegAttributeString(attendee, "Company", string.Empty);
                        var email = DataStructure.ReadRegAttributeString(attendee, "Email", string.Empty);
                        var address = DataStructure.ReadRegAttributeString(attendee, "Address", string.Empty);
                        var type = DataStructure.ReadRegAttributeInt(attendee, "Type");
                        // An attendee without an Id gets a new Guid each time it is parsed, so
                        // that attendee's id differs from one parse to the next.
                        var id = DataStructure.ReadRegAttributeGuid(attendee, "Id", Guid.NewGuid());
                        attendeeList.Add(new AttendeeDetail(id, name, company, type) { Email = email, Address = address });
                    }
                }

                XElement destinations = doc.Element("Destinations");
                if (destinations != null)
                {
                    // The location list is replaced only when a Destinations element exists. Each
                    // destination is added with its arrival time, worked out from the ArrivalTime
                    // text, and its country.
                    perDiemDetailLocationList.Clear();
                    foreach (XElement destination in destinations.Elements("Destination"))
                    {
                        var departureCountryRegion = DataStructure.ReadRegAttributeString(destination, "DestinationCountryRegion", string.Empty);
                        var arrivalTime = DataStructure.EvaluateTime(DataStructure.ReadRegAttributeString(destination, "ArrivalTime", string.Empty));
                        perDiemDetailLocationList.Add(arrivalTime, departureCountryRegion);
                    }
                }

                XElement allocations = doc.Element("Allocations");
                if (allocations != null)
                {
                    // Allocations are rebuilt from scratch. HaveAllocations becomes true as soon
                    // as one ReceiptAllocation exists, whatever the stored HaveAllocations
                    // attribute said.
                    allocationList.Clear();
                    var isAlloxationInDoc = false;
                    foreach (XElement allocation in allocations.Elements("ReceiptAllocation"))
                    {
                        var allocationOrder = DataStructure.ReadRegAttributeInt(allocation, "Order", 0);
                        //We keep Allocation id, until we send data to server so that it can keep track of Allocations order. 
                        var allocationExpense = new Expense(string.Empty, (int)RegistrationTypeEnum.Normal) { IsAllocation = true, AllocationId = allocationOrder };
                        // The child is parsed with isAllocationExpense true and no refresh, so it
                        // runs its own header, Dims and Attachments handling on the allocation
                        // element.
                        await allocationExpense.ParseExpenseXml(allocation.ToString(), fromWeb, false, true);
                        allocationExpense.DocumentDate = DocumentDate;
                        allocationExpense.CurrencyCode = CurrencyCode;
                        allocationExpense.CountryRegion = CountryRegion;
                        // The child takes the date, currency, country and status the parent just
                        // settled, because its own parse skipped the first three.
                        allocationExpense.ExpenseStatus = ExpenseStatus;
                        InsertAllocation(allocationExpense, allocationOrder);
                        HaveAllocations = true;
                        isAlloxationInDoc = true;
                    }
                    // Only a top-level document renumbers its allocations. They get consecutive
                    // ids from 0 in list order, replacing the Order values once insertion is done.
                    if (isAlloxationInDoc && !isAllocationExpense)
                    {
                        var allocationId = 0;
                        foreach (Expense allocationExpense in allocationList)
                            allocationExpense.AllocationId = allocationId++;
                    }
                }

                XElement perDiemDetails = doc.Element("PerDiemDetails");
                if (perDiemDetails != null)
                {
                    // Each PerDiemDetail is parsed as its own Expense of detail type, then the
                    // list is sorted with ExpenseCompare before numbering.
                    detailList.Clear();
                    foreach (XElement perDiemDetail in perDiemDetails.Elements("PerDiemDetail"))
                    {
                        var detailExpense = new Expense(string.Empty, (int)RegistrationTypeEnum.PerDiemDetail);
                        await detailExpense.ParseExpenseXml(perDiemDetail.ToString(), fromWeb, false);
                        detailList.Add(detailExpense);
                    }
                    ExpenseCompare ExpionseTimeComp = new ExpenseCompare();
                    detailList.Sort(ExpionseTimeComp);
                    // Day counts start at 1 and follow the sorted order. Three details therefore
                    // get 1, 2 and 3 after sorting.
                    var detailId = 1;
                    foreach (Expense detailExpense in detailList)
                    {
                        // Each detail is flagged as changed before it receives its day count.
                        detailExpense.SetPerDiemDetailIsChanged();
                        detailExpense.PerDiemDetailDocumentDayCount = detailId;

                        detailId++;
                    }
                }
            }

            // A full parse starts the dynamic fields and image list empty. A refresh keeps both,
            // so the Dims loop below adds nothing to the dictionary and only attachments can
            // change.
            if (!refreshExistingExpense)
            {
                dynFieldValues.Clear();
                imageList.Clear();
            }

            // Every direct child is checked by name. Only Dims, Attachments and
            // DalrodexAttachments are handled, and any other child element is ignored.
            IEnumerable<XElement> mainEnum = doc.Elements();
            foreach (var element in mainEnum)
            {
                IEnumerable<XElement> enu = element.Elements();
                if (element.Name.LocalName == "Dims")
                {

                    foreach (var e in enu)
                    {
                        // Dims without a FieldName are skipped entirely.
                        var fieldName = (string)e.Attribute("FieldName");
                        var fieldValue = (string)e.Attribute("FieldValue");
                        // A dim without a FieldValue attribute gives null here, which is read as
                        // an empty value.
                        fieldValue = fieldValue?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(fieldName))
                        {
                            // On a full parse an "ExpenseImage" dim goes no further, so it never
                            // enters dynFieldValues. The image itself comes from the attachment
                            // elements.
                            if (!refreshExistingExpense && fieldName == "ExpenseImage")
                            {
                                ImageListIsModified = ImageListIsModified; //this is so word - we are writing expenseImage as normal dim, and we want to bind data to field
                            }
                            else if ((fieldName.ToLower() == "Approval Status".ToLower() && !historyStatusIsSet) && fromWeb)
                            {
                                if (fieldValue.ToLower() == "Approved".ToLower())
                                {
                                    this.ExpenseStatus = (int)StatusType.Approve;
                                }
                                else if (fieldValue.ToLower() == "Rejected".ToLower())
                                {
                                    this.ExpenseStatus = (int)StatusType.Reject;
                                }
                            }
                            else if ((!refreshExistingExpense) && (!dynFieldValues.ContainsKey(fieldName)))
                            {
                                // The field's data type decides the conversion. Only web values
                                // are normalized; local values are stored as the text that was
                                // read.
                                switch (DataStructure.GetFieldType(fieldName))
                                {
                                    case (int)DataFieldTypesEnum.DecimalBox:
                                        if (fromWeb)
                                        {
                                            try
                                            {
                                                // A web decimal is kept in invariant text. For
                                                // example, "1.50" parses to 1.50 and is stored as
                                                // "1.50", since "G" keeps the scale. Text that does
                                                // not parse is dropped silently and the field is not
                                                // added.
                                                var fValue = Convert.ToDecimal(fieldValue, global::System.Globalization.CultureInfo.InvariantCulture);
                                                dynFieldValues.Add(fieldName, fValue.ToString("G", global::System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        else
                                        {
                                            dynFieldValues.Add(fieldName, fieldValue);
                                        }
                                        break;
                                    case (int)DataFieldTypesEnum.DateBox:
                                        if (fromWeb)
                                        {
                                            try
                                            {
                                                // The time of day is removed and the date is stored
                                                // in invariant format. An unparsable date leaves the
                                                // field out of the dictionary.
                                                var fValue = Convert.ToDateTime(fieldValue, global::System.Globalization.CultureInfo.InvariantCulture);
                                                dynFieldValues.Add(fieldName, fValue.Date.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        else
                                        {
                                            dynFieldValues.Add(fieldName, fieldValue);
                                        }
                                        break;
                                    case (int)DataFieldTypesEnum.DateTimeBox:
                                        if (fromWeb)
                                        {
                                            try
                                            {
                                                // The full date and time is stored in invariant
                                                // format. A parse failure in either call skips the
                                                // field.
                                                var fValue = Convert.ToDateTime(fieldValue, global::System.Globalization.CultureInfo.InvariantCulture);
                                                var fValue2 = DateTime.Parse(fieldValue, global::System.Globalization.CultureInfo.InvariantCulture);
                                                dynFieldValues.Add(fieldName, fValue.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        else
                                        {
                                            dynFieldValues.Add(fieldName, fieldValue);
                                        }
                                        break;
                                    case (int)DataFieldTypesEnum.CheckBox:
                                        //when reading from webservice the CheckBox value is taken as it is sent in xml
                                        //when sending back to webservice the original data type is restored from its metadata(dim.xml)
                                        //so we don't need to convert data type when coming from web
                                        dynFieldValues.Add(fieldName, fieldValue);
                                        break;
                                    default:
                                        dynFieldValues.Add(fieldName, fieldValue);
                                        break;
                                }
                            }
                        }
                    }
                }
                else if (element.Name.LocalName == "Attachments")
                {
                    // Attachments are handled even on a refresh. Each one is awaited in turn, so
                    // downloads run one after another, with the refresh flag and the negated
                    // history flag passed through.
                    foreach (var e in enu)
                    {
                        var originalFilename = (string)e.Attribute("OriginalFilename");
                        var attachmentLink = (string)e.Attribute("AttachmentLink");
                        // The type defaults to OtherAttachment for an expense and MapAttachment
                        // for mileage. Other kinds get an empty default.
                        string defaultAttachmentType = IsExpense ? "OtherAttachment" : IsMileage ? "MapAttachment" : string.Empty;
                        var attachmentType = DataStructure.ReadRegAttributeString(e, "AttachmentType", defaultAttachmentType);
                        await DownloadAttachmentFromLink(originalFilename, attachmentType, attachmentLink, refreshExistingExpense, !isHistoryDocumentXml);
                    }
                }
                else if (!refreshExistingExpense && element.Name.LocalName == "DalrodexAttachments")
                {
                    foreach (var e in enu)
                    {
                        var fieldName = (string)e.Attribute("FieldName");
                        var fileName = (string)e.Attribute("FieldValue");
                        string defaultAttachmentType = IsExpense ? "OtherAttachment" : IsMileage ? "MapAttachment" : string.Empty;
                        var attachmentType = DataStructure.ReadRegAttributeString(e, "AttachmentType", defaultAttachmentType);
                        // Mileage accepts only the two known types. Any other value, including an
                        // empty one, becomes MapAttachment.
                        if (IsMileage && attachmentType != "MapAttachment" && attachmentType != "OtherAttachment")
                            attachmentType = "MapAttachment";
                        if (!string.IsNullOrEmpty(fieldName))
                        {
                            // The stored name is resolved to a full path before the duplicate
                            // check, so the check compares full paths.
                            fileName = await UpdateFullFilePath(fileName);
                            // Only ExpenseImage entries are restored, and an entry whose file is
                            // already attached is skipped.
                            if (fieldName == "ExpenseImage" && !ContainAttachment(fileName))
                            {
                                // A file with no extension is treated as an image and anything
                                // else as a document. The modified flag is reset afterwards, so
                                // restoring does not count as a user change.
                                if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
                                {
                                    SetImage(fileName, attachmentType, true, -1);
                                    ImageListIsModified = false;
                                }
                                else
                                {
                                    SetDocument(fileName);
                                }

                                ImageListIsModified = false;
                            }
                        }
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared by the web amount reads. A blank or whitespace attribute reads as "0", which the
    /// callers then show as an empty string. Non-numeric text throws to the caller, where the
    /// catch-all ends the parse.
    /// </summary>
    private static decimal ReadInvariantDecimalAttribute(XElement doc, string attributeName)
    {
        var x = DataStructure.ReadRegAttributeString(doc, attributeName, "0");
        x = string.IsNullOrWhiteSpace(x) ? "0" : x;
        return Convert.ToDecimal(x, global::System.Globalization.CultureInfo.InvariantCulture);
    }
}
