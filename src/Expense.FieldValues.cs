/*
 * Maps named form fields onto an expense-style document and reads them back, for five kinds of
 * document: expense, mileage, settlement, per diem and per diem detail. Each document kind has its
 * own standard field names, which go to dedicated properties; any other field goes into the
 * dynFieldValues dictionary, and only if the page definition for RegistrationType includes it.
 * InsertFieldValue and SetFieldValue write values, FieldContainData and GetFieldCaption read them,
 * and IsDynamicField decides which names count as standard. The imageList members add, replace,
 * remove and look up attachments, and they keep the modified flags and the attachment icon in step
 * with the list.
 */
using ZennoRa.Resx;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ZennoRa;

public partial class Expense : INotifyPropertyChanged
{
    /// <summary>
    /// Shows the delegation user name when one is set and otherwise falls back to
    /// UpdatedByDelegationUser, so an empty name never hides the stored user value.
    /// </summary>
    public string SubmittedByDelegateUser
    {
        get
        {
            if (!string.IsNullOrEmpty(UpdatedByDelegationUserName))
            {
                return UpdatedByDelegationUserName;
            }
            else
            {
                return UpdatedByDelegationUser;
            }
        }
    }

    public string UpdatedByDelegationUserName { get; set; }

    public string UpdatedByDelegationUser { get; set; }

    public PreApprovalStatusEnum PreApprovalStatus { get; set; }

    /// <summary>
    /// Returns true if the expense report or settlement document has a negative amount
    /// Is mainly used for performing special validations for settlement documents
    /// </summary>
    public bool IsNegativeAmount
    {
        get
        {
            try
            {
                // Any parse failure inside GetDoubleFromString is swallowed, so an empty or
                // unparsable Amount reports false rather than throwing.
                return DataStructure.GetDoubleFromString(Amount, false) < 0;
            }
            catch
            { }
            return false;
        }
    }

    /// <summary>
    /// Returns true if this expense document is part of a settlement document
    /// </summary>
    public bool DocumentBelongsToSettlement
    {
        get
        {
            // Guid.Empty means no settlement is linked; SetSettlementValue is the shown member
            // that sets a real Guid here.
            return SettlementGuid != Guid.Empty;
        }
    }

    public bool EmptyExpense { get; set; }

    public int DocumentNeedToFinishSyncWithOnline
    {
        get
        {
            return documentNeedToFinishSyncWithOnline;
        }
        // Every assignment resets DocumentWarningImage to the empty picture, whatever value is
        // stored.
        set
        {
            documentNeedToFinishSyncWithOnline = value;
            DocumentWarningImage = ImageSource.FromFile("empty.png");
        }
    }

    public int ExpenseStatus
    {
        get
        {
            return expenseStatus;
        }
        set
        {
            expenseStatus = value;

            // Active, FinishedReconcile and Submitting show the activity indicator only while
            // DataStructure reports a connection; every other status turns it off.
            switch (value)
            {
                case (int)DocumentStatusEnum.Active:
                case (int)DocumentStatusEnum.FinishedReconcile:
                case (int)DocumentStatusEnum.Submitting:
                    ActivityIsRunning = DataStructure.IsConnected;
                    break;

                default:
                    ActivityIsRunning = false;
                    break;
            }
            // Only Active and FinishedReconcile rows are drawn gray and bold. For example,
            // Submitting gives no color override and normal font, but the indicator still follows
            // the connection state.
            CellTextColor = value is (int)DocumentStatusEnum.Active or (int)DocumentStatusEnum.FinishedReconcile ? Colors.Gray : null;
            CellFontAttribute = value is (int)DocumentStatusEnum.Active or (int)DocumentStatusEnum.FinishedReconcile ? FontAttributes.Bold : FontAttributes.None;
            // Reconciling is blocked only while the status is Submitting; every other status,
            // including Active, allows it.
            SetReconcileAllowed = value != (int)DocumentStatusEnum.Submitting;
        }
    }

    public int ExpenseStatusBeforeSubmit { get; set; }

    public Guid GetSettlementGuid()
    {
        return SettlementGuid;
    }

    /// <summary>
    /// Each document kind checks its own standard field names first, and a match returns at once,
    /// so those values never reach the type conversion or dynFieldValues below. Standard date
    /// fields use Convert.ToDateTime with the current culture, and a value that does not parse
    /// throws out of this method. Names that don't match, and any names when no kind flag is set,
    /// continue to the generic path.
    /// </summary>
    public void InsertFieldValue(string fieldName, string value, int fieldtype)
    {
        if (IsExpense)
        {
            switch (fieldName)
            {
                case "DESCRIPTION":
                    Description = value;
                    return;

                case "DESCRIPTION 2":
                    Description2 = value;
                    return;

                case "DOCUMENT DATE":
                    DocumentDate = Convert.ToDateTime(value);
                    return;

                case "AMOUNT":
                    Amount = value;
                    return;

                case "CURRENCY":
                    CurrencyCode = value;
                    return;

                case "COUNTRY/REGION":
                    CountryRegion = value;
                    return;

                case "EXPENSE TYPE":
                    ExpenseType = value;
                    return;

                case "PAYMENT TYPE":
                    PaymentType = value;
                    return;

                case "HST/GST AMOUNT":
                case "VAT AMOUNT":
                case "TAX AMOUNT":
                    TaxAmount1 = value;
                    return;

                case "PST AMOUNT":
                    TaxAmount2 = value;
                    return;

                case "AMOUNT INCLUDING TAX":
                case "AMOUNT INCLUDING VAT":
                    AmountIncludingTax = value;
                    return;
            }
        }
        else if (IsMileage)
        {
            switch (fieldName)
            {
                case "DESCRIPTION":
                    Description = value;
                    return;

                case "DESCRIPTION 2":
                    Description2 = value;
                    return;

                case "DOCUMENT DATE":
                    DocumentDate = Convert.ToDateTime(value);
                    return;

                // DistanceEntered changes a value inside the Distance object. Assigning the
                // property back to itself makes the Distance setter run again after that change.
                case "DISTANCE":
                    Distance.DistanceEntered = value;
                    Distance = Distance;
                    return;

                case "TRAVEL TIME":
                case "TRAVELTIME":
                    TravelTime = value;
                    return;

                // FROM HOME and TO HOME are accepted and thrown away; returning here keeps them
                // out of dynFieldValues.
                case "FROM HOME":
                    return;

                case "TO HOME":
                    return;
            }
        }
        else if (IsSettlement)
        {
            switch (fieldName)
            {
                case "DESCRIPTION":
                    Description = value;
                    return;

                case "S-PREAPPROVAL AMOUNT":
                    SettlementPreApprovalAmount = value;
                    return;

                case "DESCRIPTION 2":
                    Description2 = value;
                    return;
            }
        }
        else if (IsPerDiem)
        {
            switch (fieldName)
            {
                case "P-DEPARTURE DATETIME":
                    PerDiemDepartureDateTime = Convert.ToDateTime(value);
                    return;

                case "P-RETURN DATETIME":
                    PerDiemReturnDateTime = Convert.ToDateTime(value);
                    return;

                case "P-DESCRIPTION":
                    PerDiemDescription = value;
                    return;

                case "P-DESCRIPTION 2":
                    PerDiemDescription2 = value;
                    return;

                case "P-PER DIEM GROUP":
                    PerDiemGroup = value;
                    return;

                case "P-DEST. COUNTRY/REG":
                    PerDiemCountryRegion = value;
                    return;

                case "P-AMOUNT":
                    PerDiemAmount = value;
                    return;

                case "P-CURRENCY":
                    PerDiemCurrencyCode = value;
                    return;

                case "P-DEP. COUNTRY/REG":
                    PerDiemDepartureCountryRegion = value;
                    return;
            }
        }

        else if (IsPerDiemDetail)
        {
            switch (fieldName)
            {
                case "PD-AMOUNT":
                    PerDiemDetailAmount = value;
                    return;

                case "PD-BREAKFAST":
                    // Meal and expense flags count as true only for "true" in any letter case or
                    // for "1"; any other text, such as "yes" or "0", gives false.
                    PerDiemDetailBreakfast = value.ToUpper() == "TRUE" || value == "1";
                    return;
 
                case "PD-LUNCH":
                    PerDiemDetailLunch = value.ToUpper() == "TRUE" || value == "1";
                    return;                
                
                case "PD-ACCOMMODATION":
                    PerDiemDetailAccommodation = value.ToUpper() == "TRUE" || value == "1";
                    return;

                case "PD-DESCRIPTION":
                    PerDiemDetailDescription = value;
                    return;

                case "PD-DATE":
                    PerDiemDetailDate = Convert.ToDateTime(value);
                    return;

                case "PD-DINNER":
                    PerDiemDetailDinner = value.ToUpper() == "TRUE" || value == "1";
                    return;

                case "PD-DRINKS":
                    PerDiemDetailDrinks = value.ToUpper() == "TRUE" || value == "1";
                    return;

                case "PD-TRANSPORT":
                    PerDiemDetailTransport = value.ToUpper() == "TRUE" || value == "1";
                    return;

                case "PD-ENTERTAINMENT":
                    PerDiemDetailEntertainment = value.ToUpper() == "TRUE" || value == "1";
                    return;
 
                case "PD-CURRENCY":
                    PerDiemDetailCurrencyCode = value;
                    return;
            }
        }

        // Dynamic values are stored as culture-invariant text, so values read back later parse the
        // same way whatever the device locale is.
        switch (fieldtype)
        {
            case (int)FieldType.Date:
                // Sync of date data where another locale than en-US is used, causes an exception
                try
                {
                    // The value is parsed with the current culture and written back in invariant
                    // form. If parsing fails, including on an empty string, the exception is
                    // swallowed and the original text is stored unchanged.
                    DateTime dateTime = Convert.ToDateTime(value);
                    value = dateTime.ToString(CultureInfo.InvariantCulture);
                }
                catch
                { }
                break;

            case (int)FieldType.DateTime:
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Unlike the Date case, an empty or null value is skipped outright, so no
                        // parse is tried and it is stored as it came in.
                        value = Convert.ToDateTime(value).ToString(CultureInfo.InvariantCulture);
                    }
                }
                catch
                { }
                break;

            case (int)FieldType.Decimal:
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Format "G" with the invariant culture always writes a point as the
                        // separator. For example, a value that DataStructure reads as 12.5 is
                        // stored as "12.5".
                        value = DataStructure.GetDoubleValueFromString(value).ToString("G", CultureInfo.InvariantCulture);
                    }
                }
                catch
                { }
                break;
        }

        // An existing key is always overwritten, but a new key is added only when the field is
        // defined on this document's page; otherwise the value is dropped silently.
        if (dynFieldValues.ContainsKey(fieldName))
        {
            dynFieldValues[fieldName] = value;
        }
        else if (DataStructure.FieldBelongsToPage(RegistrationType, fieldName))
        {
            dynFieldValues.Add(fieldName, value);
        }
    }

    /// <summary>
    /// Copies a settlement's field values into this document as defaults. The settlement link is
    /// set first, so DocumentBelongsToSettlement is already true while the values are applied.
    /// </summary>
    public void InsertSettlementDefaultValues(Guid settlementGuid, IDictionary<string, string> valuesFromSettlement)
    {
        SetSettlementValue(settlementGuid);
        foreach (KeyValuePair<string, string> fieldValue in valuesFromSettlement)
        {
            // Update existing field value, if it already exists - just to be sure
            if (dynFieldValues.ContainsKey(fieldValue.Key))
            {
                dynFieldValues[fieldValue.Key] = fieldValue.Value;
                continue;
            }

            // Add new dynamic field value, if it doesn't exists, but should
            if (DataStructure.FieldBelongsToPage(RegistrationType, fieldValue.Key))
            {
                // The ContainsKey check above is what makes the Add at the end of
                // AddValueToExpenseFromSettlement safe, because Dictionary.Add throws on a
                // duplicate key.
                AddValueToExpenseFromSettlement(fieldValue.Key, fieldValue.Value);
            }
        }
    }

    /// <summary>
    /// A matched standard field is set on its property and returns early. Everything else,
    /// including every field of settlement and per diem detail documents, is added to
    /// dynFieldValues, so callers must make sure the key is not there yet.
    /// </summary>
    private void AddValueToExpenseFromSettlement(string fieldName, string fieldValue)
    {
        if (IsExpense)
        {
            switch (fieldName)
            {
                case "DOCUMENT DATE": // Expenses dont take over settlement date, as we also use Start date on the expense as from date in MIP
                    // The settlement's date value is ignored and the date is set to
                    // DateTime.MaxValue instead, for both expense and mileage documents.
                    DocumentDate = DateTime.MaxValue;
                    return;

                case "DESCRIPTION":
                    Description = fieldValue;
                    return;

                case "DESCRIPTION 2":
                    Description2 = fieldValue;
                    return;

                case "AMOUNT":
                    Amount = fieldValue;
                    return;

                case "COUNTRY/REGION":
                    CountryRegion = fieldValue;
                    return;

                case "CURRENCY":
                    CurrencyCode = fieldValue;
                    return;

                case "EXPENSE TYPE":
                    ExpenseType = fieldValue;
                    return;

                case "PAYMENT TYPE":
                    PaymentType = fieldValue;
                    return;

                case "HST/GST AMOUNT":
                case "VAT AMOUNT":
                case "TAX AMOUNT":
                    TaxAmount1 = fieldValue;
                    return;

                case "PST AMOUNT":
                    TaxAmount2 = fieldValue;
                    return;

                case "AMOUNT INCLUDING TAX":
                case "AMOUNT INCLUDING VAT":
                    AmountIncludingTax = fieldValue;
                    return;
            }
        }
        else if (IsMileage)
        {
            switch (fieldName)
            {
                case "DOCUMENT DATE": // Expenses dont take over settlement date, as we also use Start date on the expense as from date in MIP
                    DocumentDate = DateTime.MaxValue;
                    return;

                case "DESCRIPTION":
                    Description = fieldValue;
                    return;

                case "DESCRIPTION 2":
                    Description2 = fieldValue;
                    return;
            }
        }
        else if (IsPerDiem)
        {
            // The settlement's S- departure and return datetimes fill the per diem's own P-
            // properties and are parsed with the invariant culture. A parse failure is caught, and
            // the code then falls through and stores the raw text under the S- name in
            // dynFieldValues.
            try
            {
                switch (fieldName)
                {
                    case "S-DEPARTURE DATETIME":
                        PerDiemDepartureDateTime = Convert.ToDateTime(fieldValue, CultureInfo.InvariantCulture);
                        return;

                    case "S-RETURN DATETIME":
                        PerDiemReturnDateTime = Convert.ToDateTime(fieldValue, CultureInfo.InvariantCulture);
                        return;
                }
            }
            catch (Exception)
            { }
        }

        dynFieldValues.Add(fieldName, fieldValue);
    }

    /// <summary>
    /// Checks to see if the chosen lookup values for COUNTRY/REGION, CURRENCY, PAYMENT TYPE, EXPENSE TYPE and Tax are still existing
    /// </summary>
    /// <returns></returns>
    public IList<FieldDefinition> LookupValuesStillValid()
    {
        string actualValue;
        var fieldDefinitions = new List<FieldDefinition>();

        DataStructure.GetPageFields(RegistrationType);

        // Each lookup field follows the same pattern. GetValidValueFromLookupList returns the
        // value itself when it is valid and an empty string otherwise; any changed value adds its
        // page field definition to the result and then replaces the property. A value that is
        // already empty stays empty and is not reported.
        actualValue = GetValidValueFromLookupList(CountryRegion, "COUNTRY/REGION");
        if (actualValue != CountryRegion)
        {
            var field = DataStructure.GetPageField("COUNTRY/REGION", RegistrationType);
            fieldDefinitions.Add(field);
        }
        CountryRegion = actualValue;

        // Currency is not revalidated for bank transaction documents, so their CurrencyCode is
        // kept as it is.
        if (!BankTransaction)
        {
            actualValue = GetValidValueFromLookupList(CurrencyCode, "CURRENCY");
            if (actualValue != CurrencyCode)
            {
                var field = DataStructure.GetPageField("CURRENCY", RegistrationType);
                fieldDefinitions.Add(field);
            }
            CurrencyCode = actualValue;
        }

        actualValue = GetValidValueFromLookupList(ExpenseType, "EXPENSE TYPE");
        if (actualValue != ExpenseType)
        {
            var field = DataStructure.GetPageField("EXPENSE TYPE", RegistrationType);
            fieldDefinitions.Add(field);
        }
        ExpenseType = actualValue;

        actualValue = GetValidValueFromLookupList(PaymentType, "PAYMENT TYPE");
        if (actualValue != PaymentType)
        {
            var field = DataStructure.GetPageField("PAYMENT TYPE", RegistrationType);
            fieldDefinitions.Add(field);
        }
        PaymentType = actualValue;

        // Dynamic fields
        int noOfPairs = dynFieldValues.Count();
        // The count is taken once and entries are visited by index. Each pass writes only to the
        // key it read, so the number of entries stays the same during the loop.
        for (int i = 0; i < noOfPairs; i++)
        {
            KeyValuePair<string, string> item = dynFieldValues.ElementAt(i);
            // Only dynamic fields whose type is Lookup are checked; text, date and decimal values
            // are left alone.
            if (DataStructure.GetFieldType(item.Key) != (int)FieldType.Lookup)
            {
                continue;
            }

            actualValue = GetValidValueFromLookupList(item.Value, item.Key);
            if (actualValue != item.Value)
            {
                var field = DataStructure.GetPageField(item.Key, RegistrationType);
                fieldDefinitions.Add(field);
            }
            dynFieldValues[item.Key] = actualValue;
        }

        return fieldDefinitions;
    }

    /// <summary>
    /// The primary field code value and the reference values for fieldName are passed along, so
    /// DataStructure can check the value against the lookup list for this document's context.
    /// </summary>
    private string GetValidValueFromLookupList(string value, string fieldName)
    {
        string primaryFieldCodeValue = PrimaryFieldCodeValue(fieldName);
        if (DataStructure.ValidateValueInLookupList(value, fieldName, primaryFieldCodeValue, GetReferenceValues(fieldName)))
        {
            return value;
        }
        return string.Empty;
    }

    /// <summary>
    /// Formats attendee value - used to present attendee values on Report/Expense display
    /// </summary>
    /// <returns></returns>
    public string FormatAttendeeValue()
    {
        // Zero attendees give an empty string, so the display shows nothing rather than a count of
        // 0.
        if (!attendeeList.Any())
        {
            return string.Empty;
        }

        if (attendeeList.Count() == 1)
        {
            // A single attendee shows the name, the company, or both as "Name, Company". When the
            // name is empty the company is returned, even if it is empty too.
            if (string.IsNullOrEmpty(attendeeList[0].Name))
            {
                return attendeeList[0].Company;
            }
            else if (string.IsNullOrEmpty(attendeeList[0].Company))
            {
                return attendeeList[0].Name;
            }
            else
            {
                return attendeeList[0].Name + ", " + attendeeList[0].Company;
            }
        }
        else
        {
            // Two or more attendees show only a count in front of the localized label, for example
            // "3 " followed by the resource text.
            return attendeeList.Count().ToString() + " " + DalrodexResources.Attendee_NumberOfAttendees;
        }
    }

    /// <summary>
    /// Checks to see if a field on the current page - based on code - is configured as visible field
    /// </summary>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    public bool IsFieldConfigured(string fieldName)
    {
        // Matching ignores case, so "description" finds a field defined as "DESCRIPTION". A null
        // page definition list counts as not configured.
        IList<FieldDefinition> fieldDefinitions = DataStructure.GetPageFields(RegistrationType);
        if (fieldDefinitions != null)
        {
            foreach (FieldDefinition fieldDefinition in fieldDefinitions)
            {
                if (fieldDefinition.FieldName.ToUpper() == fieldName.ToUpper())
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks to see if the field for the current page has values
    /// </summary>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    public bool FieldContainData(string fieldName)
    {
        // Standard fields are judged by their dedicated property: text must be non-empty, and
        // dates are checked by DataStructure.DateTimeDatatypeContainData. A name not handled for
        // this document kind falls through, so per diem detail flags such as PD-LUNCH are looked
        // up among the dynamic values.
        if (IsExpense)
        {
            switch (fieldName)
            {
                case "DOCUMENT DATE":
                    return DataStructure.DateTimeDatatypeContainData(DocumentDate);
                case "DESCRIPTION":
                    return !string.IsNullOrEmpty(Description);
                case "DESCRIPTION 2":
                    return !string.IsNullOrEmpty(Description2);
                case "AMOUNT":
                    return !string.IsNullOrEmpty(Amount);
                case "COUNTRY/REGION":
                    return !string.IsNullOrEmpty(CountryRegion);
                case "CURRENCY":
                    return !string.IsNullOrEmpty(CurrencyCode);
                case "EXPENSE TYPE":
                    return !string.IsNullOrEmpty(ExpenseType);
                case "PAYMENT TYPE":
                    return !string.IsNullOrEmpty(PaymentType);
                case "EMPLOYEE NO.":
                    return !string.IsNullOrEmpty(EmployeeNo);
                case "HST/GST AMOUNT":
                case "TAX AMOUNT":
                case "VAT AMOUNT":
                    return !string.IsNullOrEmpty(TaxAmount1);
                case "PST AMOUNT":
                    return !string.IsNullOrEmpty(TaxAmount2);
                case "AMOUNT INCLUDING TAX":
                case "AMOUNT INCLUDING VAT":
                    return !string.IsNullOrEmpty(AmountIncludingTax);
            }
        }
        else if (IsMileage)
        {
            switch (fieldName)
            {
                case "DOCUMENT DATE":
                    return DataStructure.DateTimeDatatypeContainData(DocumentDate);
                case "DESCRIPTION":
                    return !string.IsNullOrEmpty(Description);
                case "DESCRIPTION 2":
                    return !string.IsNullOrEmpty(Description2);
                case "EMPLOYEE NO.":
                    return !string.IsNullOrEmpty(EmployeeNo);
                case "FROM":
                    // Mileage addresses and distance are checked on their formatted or detail
                    // text, not on the objects themselves.
                    return !string.IsNullOrEmpty(AddressFrom.AddressDetails);
                case "TO":
                    return !string.IsNullOrEmpty(AddressTo.AddressDetails);
                case "DISTANCE":
                    return !string.IsNullOrEmpty(Distance.FormatField());
                case "TRAVEL TIME":
                    return !string.IsNullOrEmpty(TravelTime);
                case "TRAVELTIME":
                    return !string.IsNullOrEmpty(TravelTime);                    
            }
        }
        else if (IsSettlement)
        {
            switch (fieldName)
            {
                case "DESCRIPTION":
                    return !string.IsNullOrEmpty(Description);
                case "DESCRIPTION 2":
                    return !string.IsNullOrEmpty(Description2);
                case "EMPLOYEE NO.":
                    return !string.IsNullOrEmpty(EmployeeNo);
                case "S-PREAPPROVAL AMOUNT":
                    return !string.IsNullOrEmpty(SettlementPreApprovalAmount);
            }
        }
        else if (IsPerDiem)
        {
            switch (fieldName)
            {
                case "P-DEPARTURE DATETIME":
                    return DataStructure.DateTimeDatatypeContainData(PerDiemDepartureDateTime);
                case "P-RETURN DATETIME":
                    return DataStructure.DateTimeDatatypeContainData(PerDiemReturnDateTime);
                case "P-DEST. COUNTRY/REG":
                    return !string.IsNullOrEmpty(PerDiemCountryRegion);
                case "P-DESCRIPTION":
                    return !string.IsNullOrEmpty(PerDiemDescription);
                case "P-DESCRIPTION 2":
                    return !string.IsNullOrEmpty(PerDiemDescription2);
                case "P-PER DIEM GROUP":
                    return !string.IsNullOrEmpty(PerDiemGroup);
                case "P-DEP. COUNTRY/REG":
                    return !string.IsNullOrEmpty(PerDiemDepartureCountryRegion);                
            }
        }

        else if (IsPerDiemDetail)
        {
            switch (fieldName)
            {
                case "PD-DESCRIPTION":
                    return !string.IsNullOrEmpty(PerDiemDetailDescription);
            }
        }

        // Attendee fields keep their data in attendeeList, so they count as filled once there is
        // at least one attendee.
        if (DataStructure.GetFieldType(fieldName) == (int)FieldType.Attendee)
        {
            return attendeeList.Any();
        }
        else    // Dynamic fields
        {
            // Dynamic names are compared exactly, case included, and the value must be non-empty
            // to count.
            foreach (KeyValuePair<string, string> item in dynFieldValues)
            {
                if (item.Key == fieldName && !string.IsNullOrEmpty(item.Value))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks to see if the fields caption for a field in a given page is set
    /// </summary>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    public string GetFieldCaption(string fieldName)
    {
        try
        {
            IList<FieldDefinition> fieldDefinitions = DataStructure.GetPageFields(RegistrationType);
            if (fieldDefinitions != null)
            {
                // First throws when no definition matches, and that exception is caught below; the
                // catch is how unknown fields fall back to their raw name.
                FieldDefinition fieldDefinition = fieldDefinitions.First(x => (x.FieldName.ToUpper() == fieldName.ToUpper()) == true);
                if (fieldDefinition != null)
                {
                    // Distance and travel time captions get their unit appended, for example
                    // "Caption (unit)", using the mileage unit settings stored on this document.
                    if (fieldName.ToUpper() == "DISTANCE")
                    {
                        return string.Format("{0} ({1})", fieldDefinition.FieldCaption, DataStructure.GetDistanceUnitCaption(MileageDistanceUnit));
                    }
                    if (fieldName.ToUpper() == "TRAVEL TIME" || fieldName.ToUpper() == "TRAVELTIME")
                    {
                        return string.Format("{0} ({1})", fieldDefinition.FieldCaption, DataStructure.GetTravelTimeUnitCaption(MileageTravelTimeUnit));
                    }
                    else
                    {
                        return fieldDefinition.FieldCaption;
                    }
                }
            }
        }
        catch { } // Field not found
        return fieldName;
    }

    /// <summary>
    /// Default fields: Returns true if field is not a default field
    /// </summary>
    /// <param name="fieldName"></param>
    /// <returns></returns>
    [SuppressMessage("Style", "IDE0066:Convert switch statement to expression", Justification = "<Pending>")]
    public bool IsDynamicField(string fieldName)
    {
        // Each document kind lists its own standard fields, which are kept in properties. Any name
        // not listed, and any name at all when no kind flag is set, counts as dynamic.
        if (IsExpense)
        {
            switch (fieldName)
            {
                case "EMPLOYEE NO.":
                case "EXPENSE TYPE":
                case "PAYMENT TYPE":
                case "DOCUMENT DATE":
                case "DESCRIPTION 2":
                case "COUNTRY/REGION":
                case "HST/GST AMOUNT":
                case "CURRENCY":
                case "AMOUNT":
                case "DESCRIPTION":
                case "SETTLEMENT":
                case "TAX AMOUNT":
                case "PST AMOUNT":
                case "VAT AMOUNT":
                case "AMOUNT INCLUDING TAX":
                case "AMOUNT INCLUDING VAT":
                    return false;
            }
        }
        else if (IsMileage)
        {
            switch (fieldName)
            {
                case "EMPLOYEE NO.":
                case "MILEAGE TYPE":
                case "DOCUMENT DATE":
                case "DESCRIPTION 2":
                case "DESCRIPTION":
                case "TRAVEL TIME":
                case "FROM":
                case "TO":
                case "DISTANCE":
                case "SETTLEMENT":
                case "TRAVELTIME":
                case "FROM HOME":
                case "TO HOME":
                    return false;
            }
        }
        else if (IsSettlement)
        {
            if (fieldName == "EMPLOYEE NO." ||
                fieldName == "S-PREAPPROVAL AMOUNT" ||
                fieldName == "DESCRIPTION 2" ||
                fieldName == "DESCRIPTION")
            {
                return false;
            }
        }
        else if (IsPerDiem)
        {
            switch (fieldName)
            {
                case "EMPLOYEE NO.":
                case "P-AMOUNT":
                case "P-CURRENCY":
                case "P-DESCRIPTION":
                case "P-DESCRIPTION 2":
                case "P-PER DIEM GROUP":
                case "P-DEST. COUNTRY/REG":
                case "P-DEPARTURE DATETIME":
                case "P-DEP. COUNTRY/REG":
                case "P-RETURN DATETIME":
                    return false;
            }
        }
        else if (IsPerDiemDetail)
        {
            switch (fieldName)
            {
                case "EMPLOYEE NO.":
                case "PD-BREAKFAST":
                case "PD-TRANSPORT":
                case "PD-AMOUNT":
                case "PD-DINNER":
                case "PD-DRINKS":
                case "PD-CURRENCY":
                case "PD-DESCRIPTION":
                case "PD-DATE":
                case "PD-ACCOMMODATION":
                case "PD-ENTERTAINMENT":
                case "PD-LUNCH":
                    return false;
            }
        }
        // Reached for every name not listed as standard above, so the SETTLEMENT entry only
        // applies to expense and mileage documents.
        return true;
    }

    /// <summary>
    /// Removes the path from imageList and marks both the list and the attachments as changed. When
    /// the list becomes empty, the paper clip icon is replaced by the empty picture.
    /// </summary>
    public void ClearImage(string imagePath)
    {
        imageList.Remove(imagePath);
        ImageListIsModified = true;
        AttachmentsIsChanged = true;
        if (!imageList.Any())
        {
            AttachmentImage = ImageSource.FromFile("empty.png");
        }
    }
    internal void SetImage(string imageFilePath, bool addToList, bool isAttachmentforMileage)
    {
        int indexToInsertAt = -1;
        
        if ( isAttachmentforMileage ) // count up the map attachment so it is inserted before other
        {
            // The index equals the number of route image entries already in the list. For example,
            // with [route, route, photo] it is 2, so the new item goes right after the maps; with
            // no maps it is 0, which puts it at the front.
            indexToInsertAt = 0;
            foreach (var imagePath in imageList)
            {
                if (IsMileageRouteImage(imagePath))
                    indexToInsertAt++;
            }
        }
        // Passing "OtherAttachment" means no route marker is added, and an in-range index always
        // inserts and never overwrites. Non-mileage calls keep index -1, so the item is appended
        // or put at the front according to addToList.
        SetImage(imageFilePath, "OtherAttachment", addToList, indexToInsertAt);
        
    }

    /// <summary>
    /// Entries are stored without their file extension. For example, "/x/receipt.jpg" is stored as
    /// "/x/receipt", and ContainAttachment relies on this when it compares names.
    /// </summary>
    public void SetImage(string imageFilePath, string attachmentType, bool addToList = true, int index = -1)
    {

        string extension = Path.GetExtension(imageFilePath);
        string imagefileWithoutExtension;
        if (string.IsNullOrEmpty(extension))
        {
            imagefileWithoutExtension = imageFilePath;
        }
        else
        {
            // The path is cut at the first occurrence of the extension text returned by
            // Path.GetExtension.
            imagefileWithoutExtension = imageFilePath.Remove(imageFilePath.IndexOf(extension));
        }


        // Map attachments are tagged with this marker at the end of the stored entry, which lets
        // route images be told apart from other attachments.
        string mapAttachmentSuffix = (attachmentType == "MapAttachment" ) ? """#DalrodexRouteImage""" : string.Empty;

        // An index of -1 or one past the end of the list means no position was asked for;
        // addToList then chooses between appending and putting the entry at the front.
        if (index == -1 || index >= imageList.Count())
        {
            if (addToList)
            {
                imageList.Add(imagefileWithoutExtension + mapAttachmentSuffix);
            }
            else
            {
                imageList.Insert(0, imagefileWithoutExtension + mapAttachmentSuffix);
            }
        }
        else
        {
            // overwrite a specific index is done when overwrite a map attachment
            if (attachmentType == "MapAttachment" && addToList) // embed
            {
                // An in-range index inserts for an embedded map or for any non-map attachment, and
                // overwrites the existing entry only for a map with addToList false.
                imageList.Insert(index, imagefileWithoutExtension + mapAttachmentSuffix);
            }
            else if ( attachmentType == "MapAttachment") // overwrite
            {
                imageList[index] =  imagefileWithoutExtension + mapAttachmentSuffix;
            } else
            {
                imageList.Insert(index, imagefileWithoutExtension + mapAttachmentSuffix);
            }
        }


        // Whichever branch ran, the list is marked modified and the paper clip icon is shown.
        ImageListIsModified = true;
        AttachmentImage = DataStructure.GetPaperClipImageSource();
    }

    public void SetDocument(string documentPath)
    {
        // Documents keep their full path with the extension, unlike SetImage, which strips it.
        imageList.Add(documentPath);
        ImageListIsModified = true;
        AttachmentImage = DataStructure.GetPaperClipImageSource();
    }

    public void SetSettlementValue(Guid settlementGuid)
    {
        SettlementGuid = settlementGuid;
    }

    /// <summary>
    /// Compares only file names, not folders. Image names lose their extension first, to match how
    /// SetImage stores them, while other files are compared with the extension, to match
    /// SetDocument.
    /// </summary>
    public bool ContainAttachment(string attachmentFile)
    {
        string imageFile = Path.GetFileName(attachmentFile);
        if (DataStructure.IsImageFile(imageFile))
        {
            string extension = Path.GetExtension(imageFile);
            imageFile = string.IsNullOrEmpty(extension) ? imageFile : imageFile.Remove(imageFile.IndexOf(extension));
        }
        foreach (string attachmentPath in this.imageList)
        {
            string imagepath = Path.GetFileName(attachmentPath);
            
            if (imageFile == imagepath)
            {
                return true;
            }
        }
        return false;
    }

    public bool GetBooleanValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        string lowerCaseString = value;
        try
        {
            // A single character is read as a number, so "1" is true, "0" is false, and a letter
            // such as "T" throws and ends up false. Longer text goes through Convert.ToBoolean,
            // where "True" or "false" in any case works and anything else is false.
            if (lowerCaseString.Length == 1)
            {
                return Convert.ToInt32(lowerCaseString) != 0;
            }
            else
            {
                return Convert.ToBoolean(lowerCaseString);
            }
        }
        catch
        {
        }
        return false;
    }

    public bool DynamicFieldExists(string fieldname)
    {
        // A field counts only when it is not standard for this document kind and a page field has
        // exactly this name, case included.
        return IsDynamicField(fieldname) && DataStructure.GetPageFields(RegistrationType).Any((x) => x.FieldName == fieldname);
    }

    /// <summary>
    /// Sets a field by name and returns false when nothing could take the value. The standard names
    /// listed are always mapped to their properties, whatever the document kind.
    /// </summary>
    [SuppressMessage("Style", "IDE0066:Convert switch statement to expression", Justification = "<Pending>")]
    public bool SetFieldValue(string fieldname, string fieldvalue)
    {
        bool success = true;
        switch (fieldname)
        {
            case "DOCUMENT DATE":
                // Parsed with the current culture and not caught, so text that is not a valid date
                // throws to the caller instead of returning false.
                DocumentDate = Convert.ToDateTime(fieldvalue);
                break;
            case "DESCRIPTION":
                Description = fieldvalue;
                break;
            case "COUNTRY/REGION":
                CountryRegion = fieldvalue;
                break;
            case "AMOUNT":
                Amount = fieldvalue;
                break;
            case "CURRENCY":
                CurrencyCode = fieldvalue;
                break;
            case "EXPENSE TYPE":
                ExpenseType = fieldvalue;
                break;
            case "PAYMENT TYPE":
                PaymentType = fieldvalue;
                break;
            case "DESCRIPTION 2":
                Description2 = fieldvalue;
                break;
            case "HST/GST AMOUNT":
            case "VAT AMOUNT":
            case "TAX AMOUNT":
                TaxAmount1 = fieldvalue;
                break;
            case "PST AMOUNT":
                TaxAmount2 = fieldvalue;
                break;
            case "AMOUNT INCLUDING TAX":
            case "AMOUNT INCLUDING VAT":
                AmountIncludingTax = fieldvalue;
                break;
            default:
                // Other names are stored only if DynamicFieldExists accepts them, adding or
                // overwriting the entry. Unknown names leave dynFieldValues untouched and give
                // false.
                if (DynamicFieldExists(fieldname))
                {
                    if (dynFieldValues.ContainsKey(fieldname))
                    {
                        dynFieldValues[fieldname] = fieldvalue;
                    }
                    else
                    {
                        dynFieldValues.Add(fieldname, fieldvalue);
                    }
                }
                else
                {
                    success = false;
                }
                break;
        }
        return success;
    }
}
