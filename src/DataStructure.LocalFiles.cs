/*
 * Answers questions about page field definitions and their lookup lists, and stores user lists
 * (attendees, mileage addresses, car registrations, reminders) as XML text files through
 * FileHelper. The lookup queries read shared static collections such as pageFieldLookupValues and
 * the per-page field lists, and most of them match field names without regard to case. The
 * attendee and address methods change attendeeList and mileageAddressList in memory and then
 * rewrite the whole file from the list. The Load methods rebuild those lists from the file. An
 * empty or unreadable file is deleted, and parse exceptions are caught, so whatever was read
 * before the failure is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Threading.Tasks;
using ZennoRa.Pages;
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Globalization;

namespace ZennoRa;

internal static partial class DataStructure
{
    /// <summary>
    /// Builds a short display pattern from the culture's full date/time pattern: it drops the
    /// seconds, makes sure a weekday is present, shortens the weekday and month names, and
    /// capitalizes the first output character. For example, "dddd, MMMM d, yyyy h:mm:ss tt" becomes
    /// "ddd, MMM d, yyyy h:mm tt".
    /// </summary>
    public static string FormatDateTime(DateTime datetime)
    {
        string stringFormat = GetDateTimeStyleFormat_FullDateTimePattern();
        // Only the first ":ss" is removed. Remove(iStart, 3) takes out the colon and both second
        // digits, so "h:mm:ss" becomes "h:mm".
        if (stringFormat.Contains(":ss"))
        {
            int iStart = stringFormat.IndexOf(":ss");
            stringFormat = stringFormat.Remove(iStart, 3);
        }
        // Adding "dddd, " when no weekday is present guarantees that one is shown. The next step
        // shortens it.
        if (!stringFormat.Contains("dddd"))
            stringFormat = "dddd, " + stringFormat;
        // After the step above the pattern always contains "dddd", so the full day name is always
        // cut down to the abbreviated "ddd".
        if (stringFormat.Contains("dddd"))
            stringFormat = stringFormat.Replace("dddd", "ddd");
        if (stringFormat.Contains("MMMM"))
            stringFormat = stringFormat.Replace("MMMM", "MMM");

        // CurrentUICulture supplies the day and month names, so they follow the UI language.
        string result = datetime.ToString(stringFormat, CultureInfo.CurrentUICulture);

        // Only the first character is uppercased, so output that starts with a lowercase day name
        // gets a capital letter. The rest of the string is left as it is.
        if (result != null && result.Length > 0)
        {
            string firstChar = Convert.ToString(result[0]).ToUpper();
            result = result.Remove(0, 1);
            result = result.Insert(0, firstChar);
        }

        return result;
    }

    /// <summary>
    /// Returns the GiveOcrSuggestion flag of the first field whose name matches without regard to
    /// case. It returns true when the page list is null or no field matches, so OCR suggestions are
    /// allowed for unknown fields.
    /// </summary>
    public static bool AllowAutoFillMapping(int belongsTo, string fieldName)
    {
        IList<FieldDefinition> list = GetPageFields(belongsTo);

        if (list != null)
        {
            foreach (FieldDefinition field in list)
            {
                if (field.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return field.GiveOcrSuggestion;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A belongsTo value can qualify for more than one page kind. Each qualifying page list
    /// (expense, mileage, settlement) is checked, and the method returns true as soon as any of
    /// them holds a mandatory field with this name. Per diem fields are not consulted here.
    /// </summary>
    public static bool IsMandatoryField(int belongsTo, string fieldName)
    {
        if (FieldBelongsTo.BelongsToExpense(belongsTo))
        {
            foreach (FieldDefinition field in expensePageFields)
            {
                if (field.FieldName.ToUpper() == fieldName.ToUpper() && field.Mandatory)
                {
                    return true;
                }
            }
        }
        if (FieldBelongsTo.BelongsToMileage(belongsTo))
        {
            foreach (FieldDefinition field in mileagePageFields)
            {
                if (field.FieldName.ToUpper() == fieldName.ToUpper() && field.Mandatory)
                {
                    return true;
                }
            }
        }
        if (FieldBelongsTo.BelongsToSettlement(belongsTo))
        {
            foreach (FieldDefinition field in settlementPageFields)
            {
                if (field.FieldName.ToUpper() == fieldName.ToUpper() && field.Mandatory)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Searches the expense, mileage, settlement and per diem lists in that order. In the expense
    /// list, a name match whose PrimaryField is empty is skipped and the search goes on. In the
    /// other lists, the first name match returns its PrimaryField as it is, even if it is empty.
    /// GetLookupValues treats a non-empty result as meaning the field has a primary field.
    /// </summary>
    public static string GetPrimaryFieldName(string fieldName)
    {
        foreach (FieldDefinition field in expensePageFields)
        {
            if (field.FieldName.ToUpper() == fieldName.ToUpper() && !string.IsNullOrEmpty(field.PrimaryField))
            {
                return field.PrimaryField;
            }
        }
        foreach (FieldDefinition field in mileagePageFields)
        {
            if (field.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            {
                return field.PrimaryField;
            }
        }
        foreach (FieldDefinition field in settlementPageFields)
        {
            if (field.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            {
                return field.PrimaryField;
            }
        }
        foreach (FieldDefinition field in perDiemPageFields)
        {
            if (field.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            {
                return field.PrimaryField;
            }
        }


        return string.Empty;
    }

    /// <summary>
    /// Each dependency entry is a string array whose first element is a marker. Returns true if any
    /// entry carries the marker "2". A null list gives false.
    /// </summary>
    private static bool DependencyHaveEmpty(string fieldName, IList<string[]> dependencyValues)
    {

        if (dependencyValues != null)
        {
            foreach (string[] dependencyValue in dependencyValues)
            {
                if (dependencyValue[0] == "2")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when some entry with marker "1" has a second element equal to value, compared
    /// by exact ordinal match. dependencyValues must not be null. Callers only reach this once
    /// AnyDependencyLookups has returned true, which requires a non-null list.
    /// </summary>
    private static bool ContainDependency(string value, IList<string[]> dependencyValues)
    {
        foreach (string[] dependencyValue in dependencyValues)
        {
            if (dependencyValue[0] == "1" && dependencyValue[1] == value)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true if any entry carries marker "1", meaning the list names allowed codes. A null
    /// list gives false.
    /// </summary>
    private static bool AnyDependencyLookups(IList<string[]> dependencyValues)
    {
        if (dependencyValues != null)
        {
            foreach (string[] dependencyValue in dependencyValues)
            {
                if (dependencyValue[0] == "1")
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Appends rows of {code, description, settlement guid text} to the caller's list, with a None
    /// row first. haveLookupIcon reports whether any added lookup has an icon. The row positions
    /// used for reordering assume lookupValues arrives empty.
    /// </summary>
    public static void GetLookupValues(IList<string[]> lookupValues, string fieldName, string primaryFieldFilter, out bool haveLookupIcon, IList<string[]> dependencyValues = null)
    {
        haveLookupIcon = false;

        // A settlement field takes the settlement lookup values, with a None row at the top.
        if (GetFieldType(fieldName) == NavDatatype.Settlement)
        {
            lookupValues.Add(new string[] { DalrodexResources.NoneValue, string.Empty, Guid.Empty.ToString() });
            var settStatusLookup = GetSettlementLookupValues();
            foreach (var iStatus in settStatusLookup)
            {
                lookupValues.Add(new string[] { iStatus[0], iStatus[1], iStatus[2] });
            }
            return;
        }

        // Set once the None row is in place, so a lookup with an empty Code does not add a second
        // None row.
        bool addedNoneInTheTopIfNotMandatory = false;
        var primaryFieldExists = !string.IsNullOrEmpty(GetPrimaryFieldName(fieldName));
        // Dependency rules: if any marker-"1" entries exist, only lookups whose codes they list
        // pass. If only marker-"2" entries exist, neither branch of the filter below is true, so
        // nothing passes and the result is just the None row.
        bool filterByDependency = dependencyValues != null && AnyDependencyLookups(dependencyValues);
        bool otherOptionsNoneValue = dependencyValues != null  && DependencyHaveEmpty(fieldName, dependencyValues);
        // Only the first lookup list whose name matches is used, and the method returns after it.
        // If no list matches, lookupValues stays unchanged and haveLookupIcon stays false.
        foreach (LookupValuesForField list in pageFieldLookupValues)
        {
            if (list.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            {
                lookupValues.Add(new string[] { DalrodexResources.NoneValue, string.Empty, Guid.Empty.ToString() });
                addedNoneInTheTopIfNotMandatory = true;
                // firstuserlookup records the index of the first real (non-empty code) row.
                // counter is the index the next row will take, starting at 1 because the None row
                // sits at 0.
                int firstuserlookup = -1;
                int counter = 1;
                foreach (LookupDefinition lookup in list.lookupValues)
                {
                    // A lookup passes when its PrimaryCode equals the filter. With an empty
                    // filter, a field that is not a related field passes every lookup. A related
                    // field with an empty filter only gets lookups whose PrimaryCode equals that
                    // empty filter.
                    if ((lookup.PrimaryCode == primaryFieldFilter ||
                        (string.IsNullOrEmpty(primaryFieldFilter) && !IsRelatedField(fieldName))))
                    {
                        if ((!filterByDependency && !otherOptionsNoneValue) || (filterByDependency && ContainDependency(lookup.Code, dependencyValues)))
                        {
                            // The None row has already been added at this point, so lookups with
                            // an empty Code are not turned into rows.
                            if (!addedNoneInTheTopIfNotMandatory && string.IsNullOrEmpty(lookup.Code))
                            {
                                lookupValues.Add(new string[] { DalrodexResources.NoneValue, string.Empty, Guid.Empty.ToString() });
                                counter++;
                            }
                            else if (!string.IsNullOrEmpty(lookup.Code))
                            {
                                if (firstuserlookup == -1)
                                    firstuserlookup = counter;
                                // The default currency, or at the next branch the country from
                                // location, is inserted at the first real row's slot so it appears
                                // right after None. For example, with rows None, AUD, CAD and
                                // DefaultCurrency "EUR", EUR goes to index 1, giving None, EUR,
                                // AUD, CAD. The Count check keeps the Insert index within range.
                                if (fieldName == CurrencyCode_Def && !string.IsNullOrEmpty(DefaultCurrency) && lookup.Code == DefaultCurrency && lookupValues.Count >= firstuserlookup)
                                {
                                    lookupValues.Insert(firstuserlookup, new string[] { lookup.Code, lookup.Description, lookup.SettlementGuid.ToString() });
                                }
                                else if (fieldName == CountryRegion_Def && !string.IsNullOrEmpty(countryCodeFromLocation) && lookup.Code == countryCodeFromLocation && lookupValues.Count >= firstuserlookup)
                                {
                                    lookupValues.Insert(firstuserlookup, new string[] { lookup.Code, lookup.Description, lookup.SettlementGuid.ToString() });
                                }
                                else
                                {
                                    lookupValues.Add(new string[] { lookup.Code, lookup.Description, lookup.SettlementGuid.ToString() });
                                }
                                // Once one added lookup has an icon, the flag stays true.
                                if (!haveLookupIcon)
                                {
                                    haveLookupIcon = !string.IsNullOrEmpty(lookup.Icon);
                                }
                                counter++;
                            }
                        }
                    }
                }
                if (!lookupValues.Any() && primaryFieldExists)
                {
                    lookupValues.Add(new string[] { DalrodexResources.NoneValue, string.Empty, Guid.Empty.ToString() });
                }
                return;
            }
        }
    }

    /// <summary>
    /// Finds the field's lookup list by exact, case-sensitive name, then the lookup by exact code,
    /// and returns its AttachmentExpectation. It returns -1 when either is missing, so callers can
    /// tell "no definition" apart from a stored value. An exception from Find, such as a null
    /// collection, is caught and treated as not found.
    /// </summary>
    public static int GetExpenseAttachmentExpectationMessageType(string expenseTypeLookupValue, string fieldName)
    {
        LookupValuesForField pageFieldLookupValues = null;
        try
        {
            pageFieldLookupValues = DataStructure.pageFieldLookupValues.Find(x => x.FieldName == fieldName);
        }
        catch { }
        if (pageFieldLookupValues != null)
        {
            LookupDefinition lookupDefinition = null;
            try
            {
                lookupDefinition = pageFieldLookupValues.lookupValues.Find(x => x.Code == expenseTypeLookupValue);
            }
            catch { }
            if (lookupDefinition == null)
            {
                return -1;
            }
            return lookupDefinition.AttachmentExpectation;
        }
        return -1;
    }

    /// <summary>
    /// Does the same lookup as the method above, but always on the ExpenseType_Def field, and
    /// returns 0 instead of -1 when the field or code is missing.
    /// </summary>
    public static int GetAttachmentExpectationMessageType(string expenseTypeLookupValue)
    {
        LookupValuesForField pageFieldLookupValues = null;
        try
        {
            pageFieldLookupValues = DataStructure.pageFieldLookupValues.Find(x => x.FieldName == ExpenseType_Def);
        }
        catch { }
        if (pageFieldLookupValues != null)
        {
            LookupDefinition lookupDefinition = null;
            try
            {
                lookupDefinition = pageFieldLookupValues.lookupValues.Find(x => x.Code == expenseTypeLookupValue);
            }
            catch { }
            if (lookupDefinition == null)
            {
                return 0;
            }
            return lookupDefinition.AttachmentExpectation;
        }
        return 0;
    }

    /// <summary>
    /// Outside the EMVersionFrom2500 and AllowMileageAttachment case it always returns 2. Inside
    /// it, a missing field list, an empty mileage type or an unknown code all fall back to
    /// MileageAttachmentExpectation. Only a matching lookup returns its own AttachmentExpectation.
    /// </summary>
    public static int GetMileageAttachmentExpectationMessageType(string mileageTypeLookupValue, string fieldName)
    {
        if (EMVersionFrom2500 && AllowMileageAttachment)
        {
            LookupValuesForField pageFieldLookupValues = null;
            try
            {
                pageFieldLookupValues = DataStructure.pageFieldLookupValues.Find(x => x.FieldName == fieldName);
            }
            catch { }
            if (pageFieldLookupValues != null && !string.IsNullOrEmpty(mileageTypeLookupValue))
            {
                LookupDefinition lookupDefinition = null;
                try
                {
                    lookupDefinition = pageFieldLookupValues.lookupValues.Find(x => x.Code == mileageTypeLookupValue);
                }
                catch { }
                if (lookupDefinition == null)
                {
                    return MileageAttachmentExpectation;
                }
                return lookupDefinition.AttachmentExpectation;
            }
            return MileageAttachmentExpectation;

        }
        return 2;
    }



    /// <summary>
    /// An empty value is always valid. Otherwise the same primary-code and dependency filters as
    /// GetLookupValues decide which lookups count, and the value must equal one of their codes
    /// without regard to case. A field whose lookup list is empty accepts any value. A field with
    /// no lookup list at all rejects it.
    /// </summary>
    public static bool ValidateValueInLookupList(string value, string fieldName, string primaryFieldFilter, IList<string[]> dependencyValues = null)
    {
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        bool filterByDependency = dependencyValues != null && AnyDependencyLookups(dependencyValues);
        // There is no null guard here because DependencyHaveEmpty returns false for a null list.
        bool otherOptionsNoneValue = DependencyHaveEmpty(fieldName, dependencyValues);
        foreach (LookupValuesForField list in pageFieldLookupValues)
        {

            if (list.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
            {
                if (!list.lookupValues.Any())
                {
                    return true;
                }

                foreach (LookupDefinition lookup in list.lookupValues)
                {
                    if ((lookup.PrimaryCode == primaryFieldFilter ||
                        (string.IsNullOrEmpty(primaryFieldFilter) && !IsRelatedField(fieldName))))
                    {
                        // When only marker-"2" entries exist, no lookup passes, so every non-empty
                        // value is rejected.
                        if ((!filterByDependency && !otherOptionsNoneValue) || (filterByDependency && ContainDependency(lookup.Code, dependencyValues)))
                        {
                            if (lookup.Code.ToUpper() == value.ToUpper())
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a picker index to a stored value. For yes/no fields, index 0 gives "No" and any other
    /// non-negative index gives "Yes". For other fields the index points into the first matching
    /// lookup list in its raw order, not the None-prefixed, reordered rows built by
    /// GetLookupValues. A negative index or no matching list gives an empty string.
    /// </summary>
    public static string GetPickerValue(string fieldName, int index)
    {
        int fieldType = GetFieldType(fieldName);

        if (index >= 0)
        {
            if (fieldType == FieldBelongsTo.FieldType_YesNo)
            {
                if (index == 0)
                {
                    return "No";
                }
                else
                {
                    return "Yes";
                }
            }
            else
            {
                foreach (LookupValuesForField list in pageFieldLookupValues)
                {
                    if (list.FieldName.Equals(fieldName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return list.lookupValues[index].Code;
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Matches the field name without regard to case and the code exactly. When primaryFieldValue
    /// is given, the lookup's PrimaryCode must also match, which picks among entries that share a
    /// code. Returns the first description found, or an empty string.
    /// </summary>
    public static string GetLookupDescription(string fieldName, string lookupValue, string primaryFieldValue= null)
    {
        foreach (LookupValuesForField list in pageFieldLookupValues)
        {
            if (fieldName.ToUpper() == list.FieldName.ToUpper())
            {
                foreach (LookupDefinition lookup in list.lookupValues)
                {
                    if (lookupValue == lookup.Code)
                    {
                        if (string.IsNullOrEmpty(primaryFieldValue) || 
                            primaryFieldValue == lookup.PrimaryCode)
                        {
                            return lookup.Description;
                        }
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Works as the inverse of GetPickerValue. Yes/no fields map "Yes" to 1, "No" to 0 and anything
    /// else to -1. For lookup fields it returns the zero-based position in the raw lookup list,
    /// moving on to later lists with the same name if the first one lacks the code. Returns -1 when
    /// the code is absent.
    /// </summary>
    public static int GetLookupValueId(string fieldName, string lookupValue)
    {
        int fieldType = GetFieldType(fieldName);
        if (fieldType == FieldBelongsTo.FieldType_YesNo)
        {
            if (lookupValue == "Yes")
            {
                return 1;
            }
            else
            {
                if (lookupValue == "No")
                {
                    return 0;
                }
            }

            return -1;
        }

        foreach (LookupValuesForField list in pageFieldLookupValues)
        {
            if (fieldName.ToUpper() == list.FieldName.ToUpper())
            {
                int index = 0;
                foreach (LookupDefinition lookup in list.lookupValues)
                {
                    if (lookupValue == lookup.Code)
                    {
                        return index;
                    }
                    index++;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns true only when a list with a matching name has at least one entry.
    /// </summary>
    public static bool FieldHaveLookupValues(string fieldName)
    {
        foreach (LookupValuesForField list in pageFieldLookupValues)
        {
            if (list.FieldName.ToUpper() == fieldName.ToUpper() &&
                list.lookupValues.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Cuts the path down to the bare file name, so existence is checked by name in FileHelper's
    /// storage. A name with an extension is checked as it is. An extensionless name counts as
    /// present only when both its ".jpg" image and its ".thm" file exist. An empty name or any
    /// exception gives false.
    /// </summary>
    public static async Task<bool> AttachmentFileFullyExist(string attachmentFile)
    {
        bool fileExist;
        if (!string.IsNullOrEmpty(attachmentFile))
        {
            try
            {
                string filename = Path.GetFileName(attachmentFile);
                if (!string.IsNullOrEmpty(Path.GetExtension(filename)))
                {
                    return FileHelper.ExistsAsync(filename);
                }
                else
                {
                    bool jpgExist = FileHelper.ExistsAsync(filename + ".jpg");
                    bool thumbExist = FileHelper.ExistsAsync(filename + ".thm");
                    return jpgExist && thumbExist;
                }
            }
            catch
            {
                return false;
            }
        }
        else
        {
            fileExist = false;
        }

        return fileExist;
    }

    /// <summary>
    /// Follows the same naming rule as AttachmentFileFullyExist: an extensionless name deletes both
    /// the ".jpg" and ".thm" files. Any exception from the deletion is caught and not passed on.
    /// </summary>
    public static async Task DeleteAttachmentFileAsync(string imageFileName)
    {
        if (!string.IsNullOrEmpty(imageFileName))
        {
            try
            {
                string filename = Path.GetFileName(imageFileName);
                if (!string.IsNullOrEmpty(Path.GetExtension(filename)))
                {
                    await FileHelper.DeleteFileAsync(filename);
                }
                else
                {
                    await FileHelper.DeleteFileAsync(filename + ".jpg");
                    await FileHelper.DeleteFileAsync(filename + ".thm");
                }
                filename = string.Empty;
            }
            catch
            {
            }

        }
    }

    #region User Default values
    /// <summary>
    /// The pinned-values file is deleted only when the default-values file exists, so the two are
    /// removed as a pair.
    /// </summary>
    public static async Task DeleteDefaultValueFilesAsync()
    {
        if (FileHelper.ExistsAsync(FileNameDefaultValues))
        {
            await FileHelper.DeleteFileAsync(FileNameDefaultValues);
            await FileHelper.DeleteFileAsync(FileNamePinnedValues);
        }
    }
    #endregion

    #region Attendees and address

    /// <summary>
    /// Merges the given attendees into attendeeList. An attendee that matches neither by Id nor by
    /// name, company and email is appended. A matching one goes through ModifyAttendee without
    /// saving, so the file is written once at the end. ModifyAttendee matches by Id only, so an
    /// entry that matched only on name, company and email is left unchanged.
    /// </summary>
    public static async Task SaveAttendeeSelectionList(IList<AttendeeDetail> attendeeDescList)
    {
        try
        {
            bool anyAttendeeAdded = false;
            foreach (var attendee in attendeeDescList)
            {
                if (!AttendeeIsInList(attendee))
                {
                    attendeeList.Add(attendee);
                    anyAttendeeAdded = true;
                }
                else
                {
                    await ModifyAttendee(attendee, false);
                    anyAttendeeAdded = true;
                }
            }
            // This is true whenever the input had at least one attendee, so the list is re-sorted
            // with AttendeeCompare after any merge.
            if (anyAttendeeAdded)
            {
                AttendeeCompare attendeeCompare = new ();
                attendeeList.Sort(attendeeCompare);
            }
        }
        catch
        {
        }

        // The file is written even if the merge threw, using whatever attendeeList holds at that
        // point.
        SaveAttendeeFileAsync();
    }

    /// <summary>
    /// Copies address, name, company and type into the first entry with the same Id. Email is not
    /// copied. When no entry matches, the list is unchanged but is still saved if saveList is true.
    /// </summary>
    public static async Task ModifyAttendee(ContactDescription item, bool saveList = true)
    {
        int attendeeCount = attendeeList.Count();
        for (int i = 0; i < attendeeCount; i++)
        {
            if (attendeeList[i].Id == item.Id)
            {
                attendeeList[i].Address = item.ContactAddress;
                attendeeList[i].Name = item.ContactHeader;
                attendeeList[i].Company = item.ContactCompany;
                attendeeList[i].Type = item.ContactType;
                break;
            }
        }
        if (saveList)
            SaveAttendeeFileAsync();
    }
    /// <summary>
    /// Works like the ContactDescription overload, but takes the values from an AttendeeDetail.
    /// </summary>
    public static async Task ModifyAttendee(AttendeeDetail item, bool saveList = true)
    {
        int attendeeCount = attendeeList.Count();
        for (int i = 0; i < attendeeCount; i++)
        {
            if (attendeeList[i].Id == item.Id)
            {
                attendeeList[i].Address = item.Address;
                attendeeList[i].Name = item.Name;
                attendeeList[i].Company = item.Company;
                attendeeList[i].Type = item.Type;
                break;
            }
        }
        if (saveList)
            SaveAttendeeFileAsync();
    }

    /// <summary>
    /// Removes the first entry that matches by Id, or by the same name, company and email. The
    /// break stops the loop before the stale attendeeCount can index past the shortened list. The
    /// file is saved even when nothing was removed.
    /// </summary>
    public static async Task DeleteAttendeeFromList(AttendeeDetail item)
    {
        int attendeeCount = attendeeList.Count();
        for (int i = 0; i < attendeeCount; i++)
        {
            if (attendeeList[i].Id == item.Id ||
               ((attendeeList[i].Name == item.Name) && (attendeeList[i].Company == item.Company) && (attendeeList[i].Email == item.Email)))
            {
                attendeeList.RemoveAt(i);
                break;
            }
        }
        SaveAttendeeFileAsync();
    }
    /// <summary>
    /// Works like the AttendeeDetail overload, with ContactHeader, ContactCompany and ContactEmail
    /// standing for name, company and email.
    /// </summary>
    public static async Task DeleteAttendeeFromList(ContactDescription item)
    {
        int attendeeCount = attendeeList.Count();
        for (int i = 0; i < attendeeCount; i++)
        {
            if (attendeeList[i].Id == item.Id ||
               ((attendeeList[i].Name == item.ContactHeader) && (attendeeList[i].Company == item.ContactCompany) && (attendeeList[i].Email == item.ContactEmail)))
            {
                attendeeList.RemoveAt(i);
                break;
            }
        }
        SaveAttendeeFileAsync();
    }

    /// <summary>
    /// Uses the same match rule as the deletion methods: the same Id, or the same name, company and
    /// email together.
    /// </summary>
    private static bool AttendeeIsInList(AttendeeDetail attendee)
    {
        foreach (var value in attendeeList)
        {
            if (value.Id == attendee.Id ||
                value.Name == attendee.Name && value.Company == attendee.Company && value.Email == attendee.Email)
            {
                return true;
            }
        }
        return false;
    }


    /// <summary>
    /// Duplicates are found by exact, case-sensitive comparison of AddressDetails. A new address
    /// goes to the front of the list and the file is rewritten. A duplicate changes nothing and
    /// nothing is saved.
    /// </summary>
    public static async Task AddAddressToList(MileageAddress address)
    {
        bool addressInList = false;
        foreach (var value in mileageAddressList)
        {
            if (address.AddressDetails == value.AddressDetails)
            {
                addressInList = true;
                break;
            }
        }
        if (!addressInList)
        {
            mileageAddressList.Insert(0, address);
            await SaveAddressFileAsync();
        }
    }
    /// <summary>
    /// Replaces the in-memory list with the entries that have a header, details and a non-empty Id.
    /// Only memory changes here; SaveAddressFileAsync writes the file.
    /// </summary>
    public static async Task SaveAddressSearchList(IList<AddressSearchDescription> searchDescList)
    {
        mileageAddressList.Clear();
        foreach (var searchDesc in searchDescList)
        {
            if (!string.IsNullOrEmpty(searchDesc.SearchHeader) && !string.IsNullOrEmpty(searchDesc.SearchDetails) && searchDesc.Id != Guid.Empty)
            {
                MileageAddress mileageAddress = new MileageAddress(searchDesc.SearchHeader, searchDesc.SearchDetails, searchDesc.HomeAddress, searchDesc.Id, searchDesc.Pinned);
                mileageAddress.AddressLocation = searchDesc.GeoLocation;
                mileageAddress.AddressReferenceId = searchDesc.GoogleReferenceId;
                mileageAddress.AddressUrl = searchDesc.MapUrl;
                mileageAddressList.Add(mileageAddress);
            }
        }

    }

    /// <summary>
    /// Writes the given registrations straight to the file without keeping them in memory. The
    /// attribute names must match those read by LoadCarRegistrationsFileAsync. A null value makes
    /// SetAttributeValue leave the attribute out, and the loader then uses its default.
    /// </summary>
    public static async Task SaveCarRegistrationNumbers(IList<CarRegistrationDescription> carRegistrations)
    {
        var root = new XElement("CarRegistrations");

        foreach (var carRegistration in carRegistrations)
        {
            var node = new XElement("CarRegistration");
            node.SetAttributeValue("RegistrationNo", carRegistration.CarRegistrationNo);
            node.SetAttributeValue("RegistrationDesc", carRegistration.RegistrationDescription);
            node.SetAttributeValue("DefaultSelection", carRegistration.DefaultSelection);
            root.Add(node);
        }
        var content = root.ToString();
        await FileHelper.WriteTextAsync(FileNameCarRegistrationList, content);
    }

    /// <summary>
    /// Rewrites the whole attendee file from attendeeList. The Id is stored under the attribute
    /// named by DocumentId_Exp. Null strings are omitted and load back as empty strings.
    /// </summary>
    public static async Task SaveAttendeeFileAsync()
    {
        XElement root = new XElement("Attendees");
        foreach (var attendee in attendeeList)
        {
            XElement node = new XElement("Attendee");
            node.SetAttributeValue("Type", attendee.Type.ToString());
            node.SetAttributeValue("Name", attendee.Name);
            node.SetAttributeValue("Company", attendee.Company);
            node.SetAttributeValue("Email", attendee.Email);
            node.SetAttributeValue("Address", attendee.Address);
            node.SetAttributeValue(DocumentId_Exp, attendee.Id);
            root.Add(node);
            node = null;
        }
        string content = root.ToString();
        root = null;
        await FileHelper.WriteTextAsync(FileNameAttendeeList, content);
    }

    /// <summary>
    /// Rewrites the whole address file from mileageAddressList. The entry Id is not written, so
    /// LoadAddressFileAsync gives each address a new Guid.
    /// </summary>
    public static async Task SaveAddressFileAsync()
    {
        XElement root = new XElement("Addresses");
        foreach (var address in mileageAddressList)
        {
            XElement node = new XElement("Address");
            node.SetAttributeValue("Name", address.AddressName);
            node.SetAttributeValue("Details", address.AddressDetails);
            node.SetAttributeValue("HomeAddress", address.HomeAddress);
            node.SetAttributeValue("Pinned", address.Pinned);
            node.SetAttributeValue("ReferenceId", address.AddressReferenceId);
            node.SetAttributeValue("Url", address.AddressUrl);
            node.SetAttributeValue("GeoLocation", address.AddressLocation);
            node.SetAttributeValue("AddressType", address.AddressType);
            root.Add(node);
            node = null;
        }
        string content = root.ToString();
        root = null;
        await FileHelper.WriteTextAsync(FileNameAddressList, content);
    }

    /// <summary>
    /// A failed read counts as empty content, and an empty file is deleted. The list is cleared
    /// even when there is nothing to load. A HomeAddress attribute that is missing makes the
    /// explicit bool conversion throw, which is caught and ends the load with the addresses read so
    /// far.
    /// </summary>
    public static async Task LoadAddressFileAsync()
    {
        string content = string.Empty;
        try
        {
            content = await FileHelper.ReadTextAsync(FileNameAddressList);
        }
        catch
        {
            content = string.Empty;
        }
        if (string.IsNullOrEmpty(content))
        {
            if (FileHelper.ExistsAsync(FileNameAddressList))
            {
                try
                {
                    FileHelper.DeleteFileAsync(FileNameAddressList);
                }
                catch { }
            }
        }
        mileageAddressList.Clear();
        if (!string.IsNullOrEmpty(content))
        {
            try
            {

                XElement root = XElement.Parse(content);
                var nodeList = root.Elements();
                if (nodeList != null)
                {
                    foreach (var node in nodeList)
                    {
                        string name = (string)node.Attribute("Name");
                        string details = (string)node.Attribute("Details");
                        bool homeAddress = (bool)node.Attribute("HomeAddress");
                        bool pinned = ReadRegAttributeBool(node, "Pinned", false);
                        string googleAddressId = ReadRegAttributeString(node, "ReferenceId", string.Empty);
                        string url = ReadRegAttributeString(node, "Url", string.Empty);
                        string location = ReadRegAttributeString(node, "GeoLocation", string.Empty);
                        int addressType = ReadRegAttributeInt(node, "AddressType", 0); //for retro...all old entries are set to 0 = normal...

                        MileageAddress address = new MileageAddress(name, details, homeAddress, Guid.NewGuid(), false, addressType);
                        address.AddressLocation = location;
                        address.AddressUrl = url;
                        address.AddressReferenceId = googleAddressId;
                        address.Pinned = pinned;
                        // Home addresses are put at the front and the others keep their file
                        // order, matching AddHomeAddress.
                        if (homeAddress)
                        {
                            mileageAddressList.Insert(0, address);
                        }
                        else
                        {
                            mileageAddressList.Add(address);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Compares the address with the first home-flagged entry using MileageAddress.AreEqual2.
    /// Returns false when there is no home address.
    /// </summary>
    public static bool IsAddressHomeAddress(MileageAddress address)
    {
        MileageAddress homeAddress = mileageAddressList.Find(x => x.HomeAddress);
        return homeAddress != null && MileageAddress.AreEqual2(homeAddress, address);
    }

    /// <summary>
    /// Replaces every home-flagged entry, in place, with this same address object. If there is
    /// none, it inserts the address at the front. It also sets HomeAddress on the caller's object,
    /// then saves.
    /// </summary>
    public static async Task AddHomeAddress(MileageAddress address)
    {
        int addressCount = mileageAddressList.Count;
        bool homeAddressFound = false;
        for (int i = 0; i < addressCount; i++)
        {
            if (mileageAddressList[i].HomeAddress)
            {
                homeAddressFound = true;
                address.HomeAddress = true;
                mileageAddressList[i] = address;
            }
        }
        if (!homeAddressFound)
        {
            address.HomeAddress = true;
            mileageAddressList.Insert(0, address);
        }
        await SaveAddressFileAsync();
    }

    /// <summary>
    /// Walks backwards so that each RemoveAt shifts only entries already visited, and every
    /// home-flagged entry is removed. Only memory changes; nothing is saved.
    /// </summary>
    public static void DeleteHomeAddress()
    {
        int addressCount = mileageAddressList.Count;
        if (addressCount > 0)
        {
            for (int i = addressCount - 1; i >= 0; i--)
            {
                if (mileageAddressList[i].HomeAddress && i < mileageAddressList.Count)
                {
                    mileageAddressList.RemoveAt(i);
                }
            }
        }
    }

    public static bool HaveHomeAddress => mileageAddressList.Exists(x => x.HomeAddress);

    /// <summary>
    /// Returns the details of the first home-flagged address, or an empty string.
    /// </summary>
    public static string GetHomeAddress()
    {
        MileageAddress homeAddress = mileageAddressList.Find(x => x.HomeAddress);
        if (homeAddress != null)
        {
            return homeAddress.AddressDetails;
        }
        return string.Empty;
    }

    /// <summary>
    /// Unlike LoadAddressFileAsync, attendeeList is cleared only after the XML parses. An empty or
    /// unparsable file therefore leaves the current in-memory list as it was. Entries without a
    /// stored Id get a new Guid, and the list is sorted after loading.
    /// </summary>
    public static async Task LoadAttendeesFileAsync()
    {
        string content = string.Empty;
        try
        {
            content = await FileHelper.ReadTextAsync(FileNameAttendeeList);
        }
        catch
        {
            content = string.Empty;
        }
        if (string.IsNullOrEmpty(content))
        {
            if (FileHelper.ExistsAsync(FileNameAttendeeList))
            {
                try
                {
                    FileHelper.DeleteFileAsync(FileNameAttendeeList);
                }
                catch { }
            }
        }
        if (!string.IsNullOrEmpty(content))
        {
            try
            {

                XElement root = XElement.Parse(content);
                var nodeList = root.Elements();
                if (nodeList != null)
                {
                    attendeeList.Clear();
                    foreach (var node in nodeList)
                    {
                        string name = ReadRegAttributeString(node, "Name", string.Empty);
                        string company = ReadRegAttributeString(node, "Company", string.Empty);
                        string email = ReadRegAttributeString(node, "Email", string.Empty);
                        string address = ReadRegAttributeString(node, "Address", string.Empty);
                        int type = ReadRegAttributeInt(node, "Type", 0);
                        Guid id = ReadRegAttributeGuid(node, DocumentId_Exp, Guid.NewGuid());
                        attendeeList.Add(new AttendeeDetail(id, name, company, type) { Email = email, Address = address });
                    }
                    if (attendeeList.Any())
                    {
                        AttendeeCompare attendeeCompare = new();
                        attendeeList.Sort(attendeeCompare);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns a new list instead of filling shared state. A missing or unreadable file gives an
    /// empty list and an empty file is deleted. If a later entry fails to parse, the entries read
    /// before it are kept.
    /// </summary>
    public static async Task<IList<CarRegistrationDescription>> LoadCarRegistrationsFileAsync()
    {
        string carRegistrations = string.Empty;
        List<CarRegistrationDescription> carRegistrationList = new ();
        try
        {
            carRegistrations = await FileHelper.ReadTextAsync(FileNameCarRegistrationList);
        }
        catch
        {
            carRegistrations = string.Empty;
        }
        if (string.IsNullOrEmpty(carRegistrations))
        {
            if (FileHelper.ExistsAsync(FileNameCarRegistrationList))
            {
                try
                {
                    FileHelper.DeleteFileAsync(FileNameCarRegistrationList);
                }
                catch { }
            }
        }
        if (!string.IsNullOrEmpty(carRegistrations))
        {
            try
            {
                XElement root = XElement.Parse(carRegistrations);
                var nodeList = root.Elements();
                if (nodeList != null)
                {
                    foreach (var node in nodeList)
                    {
                        string registrationNo = ReadRegAttributeString(node, "RegistrationNo", string.Empty);
                        string description = ReadRegAttributeString(node, "RegistrationDesc", string.Empty);
                        bool defaultSelection = ReadRegAttributeBool(node, "DefaultSelection", false);
                        carRegistrationList.Add(new CarRegistrationDescription(registrationNo, description, defaultSelection));
                    }
                }
            }
            catch
            {
            }
        }

        return carRegistrationList;
    }

    /// <summary>
    /// Normalizes the input with MileageAddress.FormatDetails and compares details without regard
    /// to case. A match returns a copy, so changes made by the caller do not reach the stored list.
    /// With no match, a new address is built from a semicolon-joined string with an empty first
    /// part, the details, and "false".
    /// </summary>
    public static MileageAddress FindAddressInfoFromAddressDetails(string addressDetail)
    {
        string address = MileageAddress.FormatDetails(addressDetail);
        foreach (var address1 in mileageAddressList)
        {
            if (address.ToUpper() == address1.AddressDetails.ToUpper())
            {
                return new MileageAddress(address1.AddressName, address1.AddressDetails, address1.HomeAddress, address1.Id, address1.Pinned)
                { AddressLocation = address1.AddressLocation, AddressReferenceId = address1.AddressReferenceId, AddressUrl = address1.AddressUrl };
            }
        }
        return new MileageAddress(";" + address + ";false");
    }

    /// <summary>
    /// Including WebCompanyGuid in the file name gives each company its own reminder file.
    /// </summary>
    public static async Task SaveReminderFileAsync(string expensesData)
    {
        await FileHelper.WriteTextAsync("Reminders" + WebCompanyGuid + ".xml", expensesData);
    }
    public static async Task DeleteReminderFileAsync()
    {
        await FileHelper.DeleteFileAsync("Reminders" + WebCompanyGuid + ".xml");
    }

    /// <summary>
    /// Returns the file content only when IsApiVersion1 is set. Otherwise the file is deleted and
    /// an empty string is returned, and a read error also deletes the file. A missing file gives an
    /// empty string.
    /// </summary>
    public static async Task<string> LoadReminderFileAsync()
    {
        if (FileHelper.ExistsAsync("Reminders" + WebCompanyGuid + ".xml"))
        {
            try
            {
                if (IsApiVersion1)
                    return await FileHelper.ReadTextAsync("Reminders" + WebCompanyGuid + ".xml");
                else
                {
                    await DataStructure.DeleteReminderFileAsync();
                    return string.Empty;
                }
            }
            catch
            {
                await DataStructure.DeleteReminderFileAsync();
                return string.Empty;
            }
        }
        return string.Empty;

    }
    #endregion
}
