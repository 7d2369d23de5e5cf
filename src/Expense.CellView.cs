/*
 * Produces the display text, colours and captions that list cells bind to for one expense record,
 * and looks up the field values that dependent-field rules need. GetFieldValue turns a field name
 * into a string for the record's current kind (expense, mileage, settlement, per diem or per diem
 * detail), with any other name resolved through dynFieldValues. GetReferenceValues and
 * PrimaryFieldCodeValue feed that value lookup into DataStructure's dependency and lookup tables.
 * ClearPendingField uses all three to re-pick or empty every field that hangs off a changed
 * primary field, recursing down the chain. The bound properties mostly compute their result on
 * each read, and their setters ignore the assigned value and only raise PropertyChanged so the
 * view reads the getter again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZennoRa.Resx;
using ZennoRa.Services;
using ExifLib;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the current value of a field by its upper-case name, or an empty string when
        /// nothing matches. The name is matched against the branch for the record's kind first, so
        /// the same name can give different values for different kinds (for example "DESCRIPTION"
        /// on a per diem reaches only the dynamic fields, since per diems use "P-DESCRIPTION").
        /// </summary>
        public string GetFieldValue(string fieldname)
        {
            // The kind checks form one if/else chain, so only the first true flag's switch is
            // tried. A name that no case of that switch handles drops out of the chain to the
            // dynamic-field loop further down, whatever the kind.
            if (IsExpense)
                switch (fieldname)
                {
                    case "DOCUMENT DATE": return DocumentDate.ToString();
                    case "COUNTRY/REGION": return CountryRegion;
                    case "AMOUNT": return Amount;
                    case "CURRENCY": return CurrencyCode;                    
                    case "EXPENSE TYPE": return ExpenseType;
                    case "PAYMENT TYPE": return PaymentType;
                    case "DESCRIPTION": return this.Description;
                    case "DESCRIPTION 2": return this.Description2;
                    // Three tax captions are aliases for the same first tax amount, and "PST
                    // AMOUNT" alone maps to the second one.
                    case "HST/GST AMOUNT":
                    case "TAX AMOUNT":
                    case "VAT AMOUNT":
                        return this.TaxAmount1;
                    case "PST AMOUNT": return this.TaxAmount2;
                    case "AMOUNT INCLUDING TAX":
                    case "AMOUNT INCLUDING VAT":
                        return this.AmountIncludingTax;
                     
            }
            else if (IsMileage)
                switch (fieldname)
                {
                    case "DOCUMENT DATE": return DocumentDate.ToString();
                    case "DESCRIPTION": return this.Description;
                    case "DESCRIPTION 2": return this.Description2;
                    case "FROM": return AddressFrom.AddressDetails;
                    case "TO": return AddressTo.AddressDetails;
                    case "DISTANCE": return Distance.DistanceEntered;
                    case "TRAVEL TIME":
                    case "TRAVELTIME":
                        return TravelTime;
                    // An unset settlement link comes back as the all-zero Guid's string, not as an
                    // empty string, so HaveFieldValue is true for it.
                    case "SETTLEMENT": return SettlementGuid.ToString();
                }
             
            else if (IsSettlement)
                switch (fieldname)
                {
                    case "DESCRIPTION": return this.Description;
                    case "DESCRIPTION 2": return this.Description2;
                    case "S-PREAPPROVAL AMOUNT": return SettlementPreApprovalAmount;
                }
            else if (IsPerDiem)
                switch (fieldname)
                {
                    // Per diem fields use a "P-" prefix and per diem detail fields a "PD-" prefix,
                    // so these names never collide with the expense and mileage names above.
                    case "P-DEPARTURE DATETIME": return PerDiemDepartureDateTime.ToString();
                    case "P-RETURN DATETIME": return PerDiemReturnDateTime.ToString();
                    case "P-DESCRIPTION": return this.PerDiemDescription;
                    case "P-DESCRIPTION 2": return this.PerDiemDescription2;
                    case "P-AMOUNT": return this.PerDiemAmount;
                    case "P-CURRENCY": return this.PerDiemCurrencyCode;
                    case "P-PER DIEM GROUP": return this.PerDiemGroup;
                    case "P-DEP. COUNTRY/REG": return PerDiemDepartureCountryRegion;
                    case "P-DEST. COUNTRY/REG": return PerDiemCountryRegion;
                }

            else if (IsPerDiemDetail)
                switch (fieldname)
                {
                    case "PD-DESCRIPTION": return this.PerDiemDetailDescription;
                    case "PD-AMOUNT": return this.PerDiemDetailAmount;
                    case "PD-CURRENCY": return this.PerDiemDetailCurrencyCode;
                    case "PD-DATE": return this.PerDiemDetailDate.ToString();                    
                    // Meal and cost flags are returned through bool.ToString, giving "True" or
                    // "False" rather than an empty string.
                    case "PD-BREAKFAST": return this.PerDiemDetailBreakfast.ToString();
                    case "PD-LUNCH": return this.PerDiemDetailLunch.ToString();
                    case "PD-DINNER": return this.PerDiemDetailDinner.ToString();
                    case "PD-ACCOMMODATION": return this.PerDiemDetailAccommodation.ToString();
                    case "PD-DRINKS": return this.PerDiemDetailDrinks.ToString();
                    case "PD-TRANSPORT": return this.PerDiemDetailTransport.ToString();
                    case "PD-ENTERTAINMENT": return this.PerDiemDetailEntertainment.ToString();
                }
                // Fallback for dynamic fields: keys are compared upper-cased on both sides, so the
                // match ignores case and the first matching key wins.
                foreach (KeyValuePair<string, string> pair in dynFieldValues)
                    if (pair.Key.ToUpper() == fieldname.ToUpper())
                    {
                        string returnValue = pair.Value;
                        // The numeric type code picks how the stored invariant-culture text is
                        // turned into display text; codes not listed here return the stored text
                        // unchanged.
                        int fieldType = DataStructure.GetFieldType(fieldname);
                        switch (fieldType)
                        {
                            case 6: //DATE
                                    try
                                    {
                                        // Stored dates are parsed with the invariant culture and
                                        // re-rendered in the app's local culture; if parsing
                                        // throws, the exception is swallowed and the raw stored
                                        // text is returned.
                                        DateTime localTime = Convert.ToDateTime(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                                        returnValue = localTime.ToString(App.AppLocalCultureInfo);
                                    }
                                    catch { }
                                    break;
                            case 9: //DATETIME

                                try 
                                {
                                    DateTime localTime = System.Convert.ToDateTime(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                                    returnValue = localTime.ToString(App.AppLocalCultureInfo);
                                } catch
                                { }
                                break;
                            case 3: //Decimal

                                try
                                {
                                     // Decimals are parsed and written back with the invariant
                                     // culture and the "G" format, so the separator stays '.'
                                     // regardless of the device culture; unparsable text is left
                                     // as stored.
                                     returnValue = System.Convert.ToDecimal(pair.Value, System.Globalization.CultureInfo.InvariantCulture).ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch
                                { }
                                break;
                        }
                        return returnValue;
                    }
            // Reached when the kind's switch had no case for the name and no dynamic key matched,
            // or when none of the kind flags is set and no dynamic key matched.
            return string.Empty;
        }
        /// <summary>
        /// Collects the active dependency rules that point at fieldName, as arrays of two strings:
        /// { "1", value } for a field reference and { "2", "" } for a controlling status. A rule is
        /// active when its FieldValueType is 0 and the source field's current value equals
        /// FieldValue exactly, or when its FieldValueType is 1 and the source field has any
        /// non-empty value. For example a rule with FieldName "CURRENCY", FieldValue "EUR" and type
        /// 0 is active only while GetFieldValue("CURRENCY") returns "EUR". An empty list means no
        /// rule applies.
        /// </summary>
        public IList<string[]> GetReferenceValues(string fieldName)
        {
            List<string[]> returnValues = new List<string[]>();
            foreach (var lResult in DataStructure.pageDependencyValues)
                if ((lResult.ReferenceFieldName.ToUpper() == fieldName.ToUpper()) && (lResult.ReferenceFieldType == 1)) //Field
                {
                    // The source field's value is read fresh through GetFieldValue, so the result
                    // reflects any change made earlier in the same ClearPendingField pass.
                    string fValue = GetFieldValue(lResult.FieldName);
                    if ((lResult.FieldValue == fValue && lResult.FieldValueType == 0) || ((lResult.FieldValueType == 1) && !string.IsNullOrEmpty(fValue)))
                    {
                        // The leading "1" or "2" tags the entry type for the lookup code that
                        // receives this list; only type 1 carries a value.
                        string[] lFieldRef = { "1", lResult.ReferenceFieldValue };
                        returnValues.Add(lFieldRef);
                    }
                }
                else if ((lResult.ReferenceFieldName.ToUpper() == fieldName.ToUpper()) && (lResult.ReferenceFieldType == 2)) //Controlling status
                {
                    string fValue = GetFieldValue(lResult.FieldName);
                    if ((lResult.FieldValue == fValue && lResult.FieldValueType == 0) || ((lResult.FieldValueType == 1) && !string.IsNullOrEmpty(fValue))) //lResult.FieldValueType == 1 = Dynamic
                    {
                        // A controlling-status entry carries no value, only its presence.
                        string[] lControllingStatus = { "2", string.Empty };
                        returnValues.Add(lControllingStatus);
                    }
                }
            return returnValues;
        }
        /// <summary>
        /// Re-selects or empties every field whose primary field is primaryFieldName, then repeats
        /// for the fields that depend on those. Each dependent gets a new value only when the
        /// lookup, filtered by the primary's code value and the active reference rules, yields
        /// exactly one entry that is not the "none" value; otherwise it is emptied or reset to a
        /// type default. clearingFields is shared across the recursion and records the primary
        /// fields already handled. Nothing happens when the page has no field list for this
        /// registration type.
        /// </summary>
        public void ClearPendingField(string primaryFieldName, IList<string> clearingFields)
        {

            IList<FieldDefinition> pageList = DataStructure.GetPageFields(this.RegistrationType);
            if (pageList != null)
            {
                foreach (var elementList in pageList)
                {
                    // The primary-field comparison is case-sensitive, unlike most name comparisons
                    // in this class.
                    if (primaryFieldName == elementList.PrimaryField)
                    {
                        // The primary is recorded each time a dependent of it is found, so it can
                        // appear more than once in the list; only its presence is tested later.
                        clearingFields.Add(primaryFieldName);
                        switch (elementList.FieldName)
                        {
                            // Each known lookup field follows the same steps: read the primary's
                            // code value, fetch the allowed lookup values with the active
                            // reference rules, and keep a value only if it is the single allowed
                            // one.
                            case "COUNTRY/REGION":
                                List<string[]> colDataValues = new List<string[]>();
                                string primaryCodeValue = PrimaryFieldCodeValue(elementList.FieldName);
                                bool promptUserToSelectValue;
                                DataStructure.GetLookupValues(colDataValues, elementList.FieldName, primaryCodeValue, out promptUserToSelectValue, GetReferenceValues(elementList.FieldName));
                                // Exactly one allowed value that is not the "none" value is picked
                                // automatically; zero values, several values or a lone "none"
                                // entry leave the field empty for the user to choose.
                                if (colDataValues.Count == 1 && colDataValues[0][0] != DalrodexResources.NoneValue)
                                    CountryRegion = colDataValues[0][0];
                                else
                                    CountryRegion = string.Empty;
                                break;
                            case "CURRENCY":
                                List<string[]> colCurrencyValues = new List<string[]>();
                                string primaryCurrencyCodeValue = PrimaryFieldCodeValue(elementList.FieldName);
                                bool promptUserToSelectCurrencyValue;
                                DataStructure.GetLookupValues(colCurrencyValues, elementList.FieldName, primaryCurrencyCodeValue, out promptUserToSelectCurrencyValue, GetReferenceValues(elementList.FieldName));
                                if (colCurrencyValues.Count == 1 && colCurrencyValues[0][0] != DalrodexResources.NoneValue)
                                    CurrencyCode = colCurrencyValues[0][0];
                                else
                                    CurrencyCode = string.Empty;
                                break;
                            case "EXPENSE TYPE":
                                List<string[]> colExpenseTypeValues = new List<string[]>();
                                string primaryExpenseTypeCodeValue = PrimaryFieldCodeValue(elementList.FieldName);
                                bool promptUserToSelectExpenseTypeValue;
                                DataStructure.GetLookupValues(colExpenseTypeValues, elementList.FieldName, primaryExpenseTypeCodeValue, out promptUserToSelectExpenseTypeValue, GetReferenceValues(elementList.FieldName));
                                if (colExpenseTypeValues.Count == 1 && colExpenseTypeValues[0][0] != DalrodexResources.NoneValue)
                                    ExpenseType = colExpenseTypeValues[0][0];
                                else
                                    ExpenseType = string.Empty;
                                break;
                            case "PAYMENT TYPE":
                                List<string[]> colPaymentTypeValues = new List<string[]>();
                                string primaryPaymentTypeCodeValue = PrimaryFieldCodeValue(elementList.FieldName);
                                bool promptUserToSelectPaymentTypeValue;
                                DataStructure.GetLookupValues(colPaymentTypeValues, elementList.FieldName, primaryPaymentTypeCodeValue, out promptUserToSelectPaymentTypeValue, GetReferenceValues(elementList.FieldName));
                                if (colPaymentTypeValues.Count == 1 && colPaymentTypeValues[0][0] != DalrodexResources.NoneValue)
                                    PaymentType = colPaymentTypeValues[0][0];
                                else
                                    PaymentType = string.Empty;
                                break;
                            // Other dependents are handled only when they already exist as keys in
                            // dynFieldValues; a dependent with no dynamic entry is not created
                            // here but still goes through the recursion below.
                            default:
                                if (dynFieldValues.ContainsKey(elementList.FieldName))
                                {
                                    List<string[]> colValues = new List<string[]>();
                                    string primaryVendorCodeValue = PrimaryFieldCodeValue(elementList.FieldName);
                                    bool promptUserToSelectDynamicValue;
                                    DataStructure.GetLookupValues(colValues, elementList.FieldName, primaryVendorCodeValue, out promptUserToSelectDynamicValue, GetReferenceValues(elementList.FieldName));
                                    if (colValues.Count == 1 && colValues[0][0] != DalrodexResources.NoneValue)
                                        dynFieldValues[elementList.FieldName] = colValues[0][0];
                                    else
                                    {
                                        // When no single value can be picked, a Boolean field
                                        // falls back to "False", a Date field to today's date
                                        // written in the current culture, and every other type to
                                        // an empty string.
                                        if (DataStructure.GetFieldType(elementList.FieldName) == (int)FieldDescriptor.FieldType.Boolean)
                                        {
                                            bool @value = false;
                                            dynFieldValues[elementList.FieldName] = @value.ToString();
                                        }
                                        else if (DataStructure.GetFieldType(elementList.FieldName) == (int)FieldDescriptor.FieldType.Date)
                                        {
                                            DateTime @value = DateTime.Today;
                                            dynFieldValues[elementList.FieldName] = @value.ToString();
                                        }
                                        else
                                        {
                                            dynFieldValues[elementList.FieldName] = string.Empty;
                                        }
                                    }
                                }
                                break;
                        }
                        // Recursion runs after this dependent has its new value, so its own
                        // dependents filter their lookups on that value. The guard stops cycles:
                        // for A whose dependent is B, and B whose dependent is A, the call for A
                        // records A and recurses into B, B records B, finds A already recorded and
                        // stops.
                        if (!clearingFields.Contains(elementList.FieldName))
                            ClearPendingField(elementList.FieldName, clearingFields);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the current value of the primary field that controls fieldName, used to filter
        /// that field's lookup values. It returns an empty string when the page has no field list,
        /// when fieldName has no primary, when the primary is not an Enum field, or when the
        /// primary has no value on this record.
        /// </summary>
        public string PrimaryFieldCodeValue(string fieldName)
        {

            string primaryFieldName = string.Empty;
            IList<FieldDefinition> pageList = DataStructure.GetPageFields(this.RegistrationType);
            if (pageList != null)
            {

                // The loop does not stop at the first match, so if the page lists a field name
                // twice the last entry's primary field is used; the name comparison ignores case.
                foreach (var elementList in pageList)
                {
                    if (elementList.FieldName.ToUpper() == fieldName.ToUpper())
                        primaryFieldName = elementList.PrimaryField;
                }

                // Only Enum-typed primaries supply a filter value; primaries of any other type
                // yield an empty string.
                if ((!string.IsNullOrEmpty(primaryFieldName)) && (DataStructure.GetFieldType(primaryFieldName) == (int)FieldDescriptor.FieldType.Enum))
                {
                    // For expenses the named primaries come from typed properties; a primary not
                    // in this switch, like any primary on a per diem or detail record, is looked
                    // up in the dynamic fields below.
                    if (IsExpense)
                        switch (primaryFieldName)
                        {
                            case "COUNTRY/REGION": return CountryRegion;
                            case "CURRENCY": return CurrencyCode;
                            case "EXPENSE TYPE": return ExpenseType;
                            case "PAYMENT TYPE": return PaymentType;
                            case "EMPLOYEE NO.": return EmployeeNo;
                        }
                    else
                    {
                        if (IsMileage)
                        {
                            if (primaryFieldName == "EMPLOYEE NO.")
                                return EmployeeNo;
                        }
                        else if (IsSettlement)
                        {

                            if (primaryFieldName == "EMPLOYEE NO.")
                                return EmployeeNo;
                        }
                    }


                    // Unlike GetFieldValue, this dynamic-field match compares keys exactly, with
                    // case.
                    foreach (KeyValuePair<string, string> pair in dynFieldValues)
                        if (pair.Key == primaryFieldName)
                            return pair.Value;
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        #region CellViewBind
        /// <summary>
        /// Caption for the reconcile action: the uncheck text when the line is reconciled, the
        /// check text when it is not.
        /// </summary>
        public string ReconcileLineActionDescription
        {
            get
            {
                if (this.IsReconciled)
                {
                    // On Android the uncheck caption is prefixed with three spaces; other
                    // platforms get the plain text.
                    return (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? "   " : "") + DalrodexResources.ActionMenu_UnCheck;
                }
                else
                {
                    return DalrodexResources.ActionMenu_Check;
                }
            }
            // The assigned value is ignored; assigning anything only raises PropertyChanged so a
            // bound view reads the getter again. The other setters below that only raise
            // PropertyChanged work the same way.
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReconcileLineActionDescription"));
            }
        }



        /// <summary>
        /// For a section header row of the approved or sent list, shows the number of documents in
        /// that list that are not attached to a settlement, in parentheses. An empty list gives an
        /// empty string, while a list whose items all belong to settlements gives "(0)". Rows of
        /// any other kind get an empty string.
        /// </summary>
        public string NumberOfDocumentsInSection
        {
            get
            {
                if (IsListSectionBox == (int)Expense.ExpensesViewType.ApprovedList) // Posted
                {                    
                    if (App.ExpensesFolder.approvedList.Any())
                    {
                        // Items with the all-zero SettlementGuid are counted, so with five
                        // approved items of which two sit in a settlement the caption is "(3)".
                        int noOfExpenses = App.ExpensesFolder.approvedList.Count(x => x.SettlementGuid == Guid.Empty);
                        return "(" + noOfExpenses.ToString() + ")";
                    }
                    return String.Empty;
                }
                else if (IsListSectionBox == (int)Expense.ExpensesViewType.ClaimList) //Sent
                {
                    if (App.ExpensesFolder.sentList.Any())
                    {
                        int noOfExpenses = App.ExpensesFolder.sentList.Count(x => x.SettlementGuid == Guid.Empty);
                        return "(" + noOfExpenses.ToString() + ")";
                    }
                    return String.Empty;
                }
                return String.Empty;
            }
            // For section header rows, assigning also resets ExpenseLineDescription, which raises
            // its change notice too, so both the count and the header text that includes it are
            // refreshed.
            set
            {
                if (IsListSectionBox == (int)Expense.ExpensesViewType.ApprovedList || IsListSectionBox == (int)Expense.ExpensesViewType.ClaimList) // Posted or Sent
                {
                    this.ExpenseLineDescription = string.Empty;
                }
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NumberOfDocumentsInSection"));
            }
        }

        /// <summary>
        /// True when GetFieldValue gives a non-empty string for the field name, using the same
        /// kind-based and dynamic lookup.
        /// </summary>
        public bool HaveFieldValue(string fieldName)
        {
            return !string.IsNullOrEmpty(GetFieldValue(fieldName));
        }
        /// <summary>
        /// Builds the main text line for a list cell by checking, in order: section header, expense
        /// template, per diem template, plain expense or settlement or described mileage, other
        /// mileage or route template, plain per diem, and per diem detail. The first branch that
        /// applies gives the result, so the order decides which text a record that matches several
        /// flags shows.
        /// </summary>
        public string ExpenseLineDescription
        {
            get
            {
                // Section headers show their description followed by the count caption, for
                // example "Sent (4)".
                if (IsListSectionBox == (int)Expense.ExpensesViewType.ApprovedList || IsListSectionBox == (int)Expense.ExpensesViewType.ClaimList) // Posted or Sent
                {   
                    return this.Description + " " + NumberOfDocumentsInSection;
                }
                // An expense template is summarised as a comma-separated list: expense type
                // description, currency and formatted amount, payment type description, any Enum
                // or Code dynamic values, then the description with line feeds turned into spaces.
                // Parts that are empty are skipped.
                if ((IsExpense) && IsExpenseTemplate)
                {
                    // The expense type's lookup description is fetched before the empty check, but
                    // only used when ExpenseType itself is non-empty.
                    string fieldDescription = DataStructure.GetLookupDescription("EXPENSE TYPE", ExpenseType);

                    string display = string.IsNullOrEmpty(ExpenseType) ? string.Empty : fieldDescription;

                    // The amount part is left out when Amount is empty or is the exact string "0";
                    // other spellings of zero are still shown.
                    if (!string.IsNullOrEmpty(Amount) && (Amount != "0"))
                    {
                        string tmpValue;
                            tmpValue = FormatAmountValue("AMOUNT", Amount, true, true, false);
                        string tmpCurrCode = string.IsNullOrEmpty(CurrencyCode) ? "" : CurrencyCode + " ";
                        // The currency code, when present, is written with a trailing space before
                        // the formatted amount, and the part is appended after a comma when
                        // earlier parts exist.
                        display = string.IsNullOrEmpty(display) ? tmpCurrCode + " " + tmpValue : display + ", " + tmpCurrCode + tmpValue;
                    }

                    if (!string.IsNullOrEmpty(PaymentType))
                    {
                        string paymentTypeDescription = DataStructure.GetLookupDescription("PAYMENT TYPE", PaymentType);
                        display = string.IsNullOrEmpty(display) ? paymentTypeDescription : display + ", " + paymentTypeDescription;
                    }
                    // Only dynamic values whose field type is Enum or Code are added, in the
                    // dictionary's enumeration order; free-text, date and number dynamic fields
                    // are not shown.
                    foreach (KeyValuePair<string, string> s in dynFieldValues)
                    {
                        if (!string.IsNullOrEmpty(s.Value))
                        {
                            int fieldType = DataStructure.GetFieldType(s.Key);
                            if ((fieldType == (int)FieldDescriptor.FieldType.Enum) || (fieldType == (int)FieldDescriptor.FieldType.Code))
                                display = string.IsNullOrEmpty(display) ? s.Value : display + ", " + s.Value;
                        }
                    }

                    if (!string.IsNullOrEmpty(Description))
                    {
                        string tmpString = Description.Replace("\n", " ");
                        display = string.IsNullOrEmpty(display) ? tmpString : display + ", " + tmpString;
                    }
                    return display;
                }
                else if ((IsPerDiem) && IsPerDiemTemplate)
                {                    
                    // A per diem template is summarised by the departure country's lookup
                    // description followed by its Enum and Code dynamic values, comma-separated.
                    string fieldDescription = DataStructure.GetLookupDescription("P-DEP. COUNTRY/REG", PerDiemDepartureCountryRegion);
                    string display = string.IsNullOrEmpty(PerDiemDepartureCountryRegion) ? string.Empty : fieldDescription;
                    foreach (KeyValuePair<string, string> s in dynFieldValues)
                    {
                        if (!string.IsNullOrEmpty(s.Value))
                        {
                            int fieldType = DataStructure.GetFieldType(s.Key);
                            if ((fieldType == (int)FieldDescriptor.FieldType.Enum) || (fieldType == (int)FieldDescriptor.FieldType.Code))
                                display = string.IsNullOrEmpty(display) ? s.Value : display + ", " + s.Value;
                        }
                    }
                    return display;
                }
                else if (IsExpense || IsSettlement || (IsMileage && !string.IsNullOrEmpty(Description)))
                {
                    // A missing description shows the "not defined" text in square brackets; line
                    // breaks become spaces, so a "\r\n" pair becomes two spaces.
                    expenseLineDescription = string.IsNullOrEmpty(Description) ? "[" + DalrodexResources.RegistrationListDescriptionNotDefined + "]" : Description;
                    expenseLineDescription = expenseLineDescription.Replace("\n", " ");
                    expenseLineDescription = expenseLineDescription.Replace("\r", " ");
                    // Narrow pages (width 360 or less) allow 50 characters, wider ones 70. For an
                    // 80-character text on a 400-wide page the first 70 characters are kept, cut
                    // back to the last space within them, and "..." is appended; text with no
                    // space in its first 70 characters is cut at exactly 70.
                    int maxStringLength = App.PageWidth <= 360 ? 50 : 70;

                    if (expenseLineDescription.Length > maxStringLength)//max 50 or 70 characters
                    {
                        string shortendDescription = expenseLineDescription.Substring(0, maxStringLength);
                        int lastSpace = shortendDescription.LastIndexOf(' ');
                        if (lastSpace != -1)
                            shortendDescription = shortendDescription.Substring(0, lastSpace); // Trim the line at a word border
                        return shortendDescription + "...";
                    }
                    else return expenseLineDescription;
                }

                else if ((IsMileage) || IsRouteTemplate)
                {
                    // Mileage without a description and route templates show the destination
                    // address name after the "To" label.
                    return DalrodexResources.RouteDetail_ToLabel + ": " + AddressTo.GetName(false);
                }

                else if (IsPerDiem)
                {
                    // Plain per diems use the per diem description with the same bracketed
                    // placeholder and the same 50/70-character word-border trimming as above.
                    expenseLineDescription = string.IsNullOrEmpty(PerDiemDescription) ? "[" + DalrodexResources.RegistrationListDescriptionNotDefined + "]" : PerDiemDescription;
                    expenseLineDescription = expenseLineDescription.Replace("\n", " ");
                    expenseLineDescription = expenseLineDescription.Replace("\r", " ");
                    int maxStringLength = App.PageWidth <= 360 ? 50 : 70;

                    if (expenseLineDescription.Length > maxStringLength)//max 50 or 70 characters
                    {
                        string shortendDescription = expenseLineDescription.Substring(0, maxStringLength);
                        int lastSpace = shortendDescription.LastIndexOf(' ');
                        if (lastSpace != -1)
                            shortendDescription = shortendDescription.Substring(0, lastSpace); // Trim the line at a word border
                        return shortendDescription + "...";
                    }
                    else return expenseLineDescription;

                }
                else if (IsPerDiemDetail)
                {
                    // A per diem detail line shows only the weekday name of its date, in the app's
                    // local culture.
                    return PerDiemDetailDate.ToString("dddd", App.AppLocalCultureInfo);
                }
                return string.Empty;
            }
            // The stored value is never returned as it is: every branch of the getter that uses
            // the backing field overwrites it first, so assigning here mostly serves to raise
            // PropertyChanged.
            set
            {
                expenseLineDescription = value;
                if (PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ExpenseLineDescription"));
                }
            }
        }
        /// <summary>
        /// Second text line of a cell. For mileage and settlements it is the trimmed description;
        /// for expenses it is the allocation label or the expense type's description; for other
        /// kinds it is empty.
        /// </summary>
        public string ExpenseLineType
        {
            get
            {
                if (IsMileage || IsSettlement)
                {
                    // Reads the backing field description directly and applies the same
                    // 50/70-character word-border trimming as ExpenseLineDescription.
                    string tmpLine = description;
                    if (string.IsNullOrEmpty(tmpLine))
                    {
                        // An empty description here gives the "not defined" text without the
                        // square brackets used in ExpenseLineDescription.
                        tmpLine = DalrodexResources.RegistrationListDescriptionNotDefined;
                        return tmpLine;
                    }
                    tmpLine = tmpLine.Replace("\n", " ");
                    tmpLine = tmpLine.Replace("\r", " ");
                    int maxStringLength = App.PageWidth <= 360 ? 50 : 70;

                    if (tmpLine.Length > maxStringLength)//max 50 or 70 characters
                    {
                        string shortendDescription = tmpLine.Substring(0, maxStringLength);
                        int lastSpace = shortendDescription.LastIndexOf(' ');
                        if (lastSpace != -1)
                            shortendDescription = shortendDescription.Substring(0, lastSpace); // Trim the line at a word border
                        return shortendDescription + "...";
                    }
                    else return tmpLine;
                }
                else if (IsExpense)
                {

                    // An expense with any allocation lines shows the allocated label in square
                    // brackets instead of its expense type.
                    if (allocationList.Any())
                        return "[" + DalrodexResources.Allocation_Allocated + "]";

                    // The expense type description is looked up only while the cached
                    // expenseLineType is empty, so later changes to ExpenseType show only after
                    // the setter clears or replaces the cache.
                    if (string.IsNullOrEmpty(expenseLineType))
                    {
                        
                        expenseLineType = DataStructure.GetLookupDescription("EXPENSE TYPE", ExpenseType);
                        if (string.IsNullOrEmpty(expenseLineType))
                        {
                            // When the lookup gives no description, the "not categorized" text is
                            // cached and shown instead.
                            expenseLineType = DalrodexResources.ExpenseNotCategorized;
                        }
                    }
                    return expenseLineType;
                }
                return string.Empty;
            }
            // Unlike most setters here, the value is stored and becomes the cached text the getter
            // returns for expenses; assigning an empty string makes the next read look the
            // description up again.
            set
            {
                expenseLineType = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("ExpenseLineType"));
                }
            }
        }

        /// <summary>
        /// True only while the record is in one of five approval-related states and
        /// DataStructure.IsConnected is true; offline, it is always false.
        /// </summary>
        public bool ActivityIsRunning
        {
            get
            {
                return ((ExpenseStatus == (int)Expense.ExpenseState.PendingApproval) ||
                    (ExpenseStatus == (int)Expense.ExpenseState.Rejected) ||
                    (ExpenseStatus == (int)Expense.ExpenseState.ApprovedBeingCancelled) ||
                    (ExpenseStatus == (int)Expense.ExpenseState.PreApprovalRequested) ||
                    (ExpenseStatus == (int)Expense.ExpenseState.AutoPreApprovalRequested)) 
                    && DataStructure.IsConnected;
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActivityIsRunning"));
            }
        }

        /// <summary>
        /// Light gray while cellIsHighlighted is set, white otherwise.
        /// </summary>
        public Microsoft.Maui.Graphics.Color BackgroundCellColor
        {
            get
            {
                return cellIsHighlighted ? Microsoft.Maui.Graphics.Colors.LightGray : Microsoft.Maui.Graphics.Colors.White;
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackgroundCellColor"));
            }
        }
        /// <summary>
        /// Reconciling is allowed in every status except AutoPreApprovalRequested.
        /// </summary>
        public bool SetReconcileAllowed
        {
            get
            {
                return ((ExpenseStatus != (int)Expense.ExpenseState.AutoPreApprovalRequested));
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SetReconcileAllowed"));
            }
        }

        /// <summary>
        /// Both flags are used by CellTextColor: red is shown only when both are true.
        /// </summary>
        public bool ShowSubmitStatus { get; set; }
        public bool ContainSubmitError { get; set; }
        /// <summary>
        /// Italic for the four waiting or rejected states; AutoPreApprovalRequested is not among
        /// them and stays upright.
        /// </summary>
        public Microsoft.Maui.Controls.FontAttributes CellFontAttribute
        {
            get
            {
                if ((ExpenseStatus == (int)Expense.ExpenseState.PendingApproval) || (ExpenseStatus == (int)Expense.ExpenseState.Rejected) || (ExpenseStatus == (int)Expense.ExpenseState.ApprovedBeingCancelled) || (ExpenseStatus == (int)Expense.ExpenseState.PreApprovalRequested))
                    return Microsoft.Maui.Controls.FontAttributes.Italic;
                else return Microsoft.Maui.Controls.FontAttributes.None;
            }
            set
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("CellFontAttribute"));
            }
        }

        /// <summary>
        /// Picks the cell text colour by precedence: the four waiting or rejected states give navy,
        /// then a shown submit error gives red, then Android gets black.
        /// </summary>
        public Microsoft.Maui.Graphics.Color CellTextColor
        {
            get
            {
                if ((ExpenseStatus == (int)Expense.ExpenseState.PendingApproval) || (ExpenseStatus == (int)Expense.ExpenseState.Rejected) || (ExpenseStatus == (int)Expense.ExpenseState.ApprovedBeingCancelled) || (ExpenseStatus == (int)Expense.ExpenseState.PreApprovalRequested))
                    return Microsoft.Maui.Graphics.Colors.Navy;
                // Because the status check comes first, a record in one of those four states stays
                // navy even when it has a submit error to show.
                if (ContainSubmitError && ShowSubmitStatus)
                    return Microsoft.Maui.Graphics.Colors.Red;
                else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                    return Microsoft.Maui.Graphics.Colors.Black;
                // On platforms other than Android with no special state, null is returned and the
                // view keeps its own default text colour.
                return null;
            }
            set
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs("CellTextColor"));
            }
        }

        /// <summary>
        /// Turns a date string into a relative label for a list cell, measured against local
        /// midnight. Any time today or in the future gives "Today", any time since midnight
        /// yesterday gives "Yesterday", and anything within the five days before yesterday gives
        /// the weekday name. Older dates give the short date pattern ("d") of the app's local
        /// culture. Empty input or text that does not parse gives a single space.
        /// </summary>
        public string FormatDateForListCell(string dateTime)
        {
            if (string.IsNullOrEmpty(dateTime))
                return " ";
            try
            {
                DateTime zeroHour = DateTime.Now;
                // Parsed without a format provider, so the current culture's date order applies to
                // the input.
                DateTime localDateTime = Convert.ToDateTime(dateTime);
                DateTime localTimeToday = new DateTime(zeroHour.Year, zeroHour.Month, zeroHour.Day);
                if (localDateTime >= localTimeToday)
                    return DalrodexResources.Today;
                TimeSpan span = new TimeSpan(1, 0, 0, 0);//one day
                localTimeToday -= span;
                if (localDateTime >= localTimeToday)
                    return DalrodexResources.Yesterday;

                // After this step localTimeToday is midnight six days ago, so a date four days
                // back shows its weekday name while one seven days back shows the short date.
                span = new TimeSpan(5, 0, 0, 0);//five days
                localTimeToday -= span;
                if (localDateTime >= localTimeToday)
                    return localDateTime.ToString("dddd", App.AppLocalCultureInfo); //The name of the weekday
                return localDateTime.ToString("d", App.AppLocalCultureInfo);
            }
            catch { return " "; }

            //d = short data pattern
        }
        /// <summary>
        /// Returns the input unchanged when it parses as a date and
        /// DataStructure.DateTimeDatatypeContainData accepts it; an empty, unparsable or rejected
        /// value gives a single space.
        /// </summary>
        public string FormatDateTimeForListCell(string dateTime)
        {
            if (string.IsNullOrEmpty(dateTime))
                return " ";
            try {
                if (!DataStructure.DateTimeDatatypeContainData(Convert.ToDateTime(dateTime)))
                    return " ";
                return dateTime;
            } catch { return " "; }
        }

        /// <summary>
        /// Decided by the detail's currency code alone: true when a currency code is set, whatever
        /// the amount.
        /// </summary>
        public bool PerDiemDetailHaveAmount
        {
            get
            {
                return !string.IsNullOrEmpty(PerDiemDetailCurrencyCode);
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PerDiemDetailHaveAmount"));
            }
        }

        /// <summary>
        /// True when an amount in local currency exists and the detail's currency differs from the
        /// default currency.
        /// </summary>
        public bool PerDiemDetailHaveAmountLcy
        {
            get
            {
                return !string.IsNullOrEmpty(AmountLCY) && (DataStructure.DefaultCurrency != PerDiemDetailCurrencyCode);
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PerDiemDetailHaveAmountLcy"));
            }
        }

        /// <summary>
        /// The inverse of NavIsLastActor.
        /// </summary>
        public bool PerDiemDetailIsPending
        {
            get
            {
                return !NavIsLastActor;
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PerDiemDetailIsPending"));
            }
        }

        /// <summary>
        /// The default currency code, with null turned into an empty string.
        /// </summary>
        public string CurrentDefaultCurrencyCaption
        {
            get
            {
                return !string.IsNullOrEmpty(DataStructure.DefaultCurrency) ? DataStructure.DefaultCurrency : string.Empty;
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentDefaultCurrencyCaption"));
            }
        }

        /// <summary>
        /// Unit caption shown next to a cell's value: the distance unit for mileage, a currency
        /// code for the money kinds, and empty otherwise.
        /// </summary>
        public string ValueUnitCaption
        {
            get
            {
                if (IsMileage)
                    return DataStructure.GetDistanceUnitCaption(MileageDistanceUnit);
                else if (IsExpense)
                {
                    // When DataStructure.EMVersionFrom650 is set, an expense shows its currency
                    // only when it is an allocation or its currency differs from the default
                    // currency; otherwise three spaces. When the flag is not set, CurrencyCode is
                    // always shown.
                    if (DataStructure.EMVersionFrom650)
                        if (IsAllocation || (CurrencyCode != DataStructure.DefaultCurrency))
                            return CurrencyCode;
                        else
                            return "   ";
                    else
                        return CurrencyCode;
                }
                else if (IsPerDiem)
                {
                    // Per diems follow the same rule with the flag set; without it, the currency
                    // is shown only once a per diem amount exists.
                    if (DataStructure.EMVersionFrom650)
                        if (PerDiemCurrencyCode != DataStructure.DefaultCurrency)
                            return PerDiemCurrencyCode;
                        else
                            return "   ";
                    else
                        if (!string.IsNullOrEmpty(PerDiemAmount)) return PerDiemCurrencyCode; else return string.Empty;                    
                }
                else if (IsPerDiemDetail)
                {
                    // An untouched detail with no amount is treated as "0", which is non-empty, so
                    // it still shows its currency; only a modified detail whose amount is empty
                    // gives an empty caption.
                    string detailAmount = PerDiemDetailIsModified || !string.IsNullOrEmpty(PerDiemDetailAmount) ? PerDiemDetailAmount : "0";
                    return !string.IsNullOrEmpty(detailAmount) ? PerDiemDetailCurrencyCode : string.Empty;
                }
                else if (IsSettlement && DataStructure.EMVersionFrom650)
                    return (PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected) ? string.Empty : DataStructure.DefaultCurrency;
                
                // Settlements without DataStructure.EMVersionFrom650, and records of no known
                // kind, show no unit.
                return string.Empty;
            }
            set
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueUnitCaption"));
                // Also assigns CurrentDefaultCurrencyCaption, whose setter raises its own change
                // notice, so both captions refresh together.
                CurrentDefaultCurrencyCaption = string.Empty;
            }
        }

        /// <summary>
        /// First data line of a cell, usually a date. Per diems with DataStructure.EMVersionFrom650
        /// show a departure-return range, while expenses, mileage and other per diems show the
        /// document date, sometimes as a relative label. Details show their own date. Settlements
        /// show either their period or a count of their documents.
        /// </summary>
        public string ExpenseCellDataline1
        {
            get
            {
                if (IsPerDiem && DataStructure.EMVersionFrom650)
                {                    
                    string tmpDeparture = DataStructure.DateTimeDatatypeContainData(PerDiemDepartureDateTime) ? PerDiemDepartureDateTime.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern()) : string.Empty;                     
                    string tmpDestination = DataStructure.DateTimeDatatypeContainData(PerDiemReturnDateTime) ? PerDiemReturnDateTime.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern()) : string.Empty;
                    // Equal non-empty dates collapse to one value; otherwise both are joined with
                    // " - ", so a missing departure gives " - " followed by the return date, and
                    // two missing dates give just " - ".
                    return (tmpDeparture != tmpDestination) || string.IsNullOrEmpty(tmpDeparture) ? tmpDeparture + " - " + tmpDestination : tmpDeparture;
                }
                else if (IsExpense || IsMileage || IsPerDiem)
                {
                    // A document date that DataStructure.DateTimeDatatypeContainData rejects shows
                    // three spaces.
                    if (!DataStructure.DateTimeDatatypeContainData(DocumentDate))
                        return "   ";

                    // The date text is cached in expenseCellDataline1 on first read and parsed
                    // back on every read, so a later DocumentDate change shows only after the
                    // setter clears or replaces the cache.
                    if (string.IsNullOrEmpty(expenseCellDataline1))
                        expenseCellDataline1 = DocumentDate.Date.ToString(); // just dato, no timestamp

                    DateTime zeroHour = DateTime.Now; //zeroHour is today
                    DateTime localDocumentDate = Convert.ToDateTime(expenseCellDataline1);
                    localDocumentDate = new DateTime(localDocumentDate.Year, localDocumentDate.Month, localDocumentDate.Day); // just dato, no timestamp
                    DateTime localTimeToday = new DateTime(zeroHour.Year, zeroHour.Month, zeroHour.Day); // just dato, no timestamp
                    // The "Today" label, and the "Yesterday" and weekday labels below, are used
                    // only when DataStructure.EMVersionFrom650 is not set; with it, every date
                    // falls through to the short pattern.
                    if (localDocumentDate == localTimeToday && !DataStructure.EMVersionFrom650) //The Document-Date is set to Today
                        return DalrodexResources.Today;

                    // Future document dates always use the short pattern, never a relative label.
                    if (localDocumentDate > localTimeToday) //The Document-Date is set above Today
                        return localDocumentDate.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern());


                    TimeSpan span = new TimeSpan(1, 0, 0, 0);//one day
                    localTimeToday -= span;
                    if (localDocumentDate >= localTimeToday && !DataStructure.EMVersionFrom650) //The Document-Date is set to Yesterday
                        return DalrodexResources.Yesterday;

                    span = new TimeSpan(5, 0, 0, 0);//five days
                    localTimeToday -= span;
                    // The weekday name is used only for on-hold records dated within the five days
                    // before yesterday, and it uses the current UI culture rather than the app's
                    // local culture used elsewhere in this class.
                    if (localDocumentDate >= localTimeToday && ExpenseStatus == (Int32)Expense.ExpenseState.OnHold && !DataStructure.EMVersionFrom650) //Document-Date is set to last 5 dayes
                        return localDocumentDate.ToString("dddd", System.Globalization.CultureInfo.CurrentUICulture); //The name of the weekday

                    //altså: mer enn 5 dager siden...
                    return localDocumentDate.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern());
                }
                else if (IsPerDiemDetail)
                {
                    // DateTime.MaxValue marks a detail with no date and shows three spaces.
                    if (PerDiemDetailDate == DateTime.MaxValue) //way to force empyty date even if PerDiemDetailDate stays on MaxValue
                        return "   ";
                    // The detail date overwrites the cache on each read, so the setter has no
                    // lasting effect for details.
                    expenseCellDataline1 = PerDiemDetailDate.Date.ToString(); // just dato, no timestamp
                    return Convert.ToDateTime(expenseCellDataline1).ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern());
                }
                else if (IsSettlement)
                {
                    if(DataStructure.EMVersionFrom650)
                    {
                        // A period with both ends at MaxValue or both at MinValue counts as unset:
                        // the expenses folder is asked to find the start and end dates for this
                        // settlement, and this read shows two spaces.
                        if ((PeriodStartDate == DateTime.MaxValue && PeriodEndDate == DateTime.MaxValue) || (PeriodStartDate == DateTime.MinValue && PeriodEndDate == DateTime.MinValue))
                        {
                            App.ExpensesFolder.FindStartAndEndDatesForSettlementDocuments(this);
                            return "  ";
                        }
                            
                        string tmpStartDate = PeriodStartDate.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern()); 
                        string tmpEndDate = PeriodEndDate.ToString(DataStructure.GetDateTimeStyleFormat_ShortPattern());
                        // Identical start and end dates show once; different ones are joined with
                        // " - ".
                        return tmpStartDate != tmpEndDate ? tmpStartDate + " - " + tmpEndDate : tmpStartDate;
                    }
                    else {
                        // Without DataStructure.EMVersionFrom650, only the first non-zero count is
                        // shown, in the order expenses, mileage, per diems; a settlement with none
                        // of them shows two spaces.
                        if (noOfExpensesBelongingToSettlement > 0)
                            return string.Format(DalrodexResources.SettlementList_Expenses, noOfExpensesBelongingToSettlement);
                        if (noOfMileagesBelongingToSettlement > 0)
                            return string.Format(DalrodexResources.SettlementList_Mileage, noOfMileagesBelongingToSettlement);
                        if (noOfPerDiemsBelongingToSettlement > 0)
                            return string.Format(DalrodexResources.SettlementList_PerDiems, noOfPerDiemsBelongingToSettlement);
                        return "  ";
                    }
                }
                return "   ";
            }
            set
            {
                expenseCellDataline1 = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ExpenseCellDataline1"));
            }
        }


        #endregion
    }
}
