/*
 * Serializes an expense into XML text packages of four kinds (mileage, settlement, per diem and
 * per-diem detail) for exchange, and reads data that comes back. Each Create…Package method builds
 * an XElement from the instance's own fields. Numbers are rewritten in invariant "G" form, an
 * empty value becomes "0", and each package gets a Dims child from CreateDynamicFieldsXml. The
 * per-diem package nests one detail element per item of detailList, built by that item's own
 * CreatePerDiemDetailPackageElement. IsOutOfSync checks a returned receipt document against local
 * images, DownloadPinnedValues replaces the stored pinned values, and two comparers order expenses
 * for history and detail lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using ZennoRa.Interface;
using static ZennoRa.DataStructure;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {

        /// <summary>
        /// Status codes for a settlement's pre-approval. CreateSettlementPackage writes them as
        /// integers, so Unknown and NotApproved, which share the value 0, both go out as "0" and
        /// cannot be told apart once cast.
        /// </summary>
        public enum PreApprovalStatusEnum
        {
            Unknown = 0,
            // No pre-approval was asked for.
            NotApproved = 0,
            Pending = 1,
            Approved = 2,
            Rejected = 3
        }

        /// <summary>
        /// Builds the "Mileage" package and returns it as indented XML text. Guid fields are
        /// written only when they are not Guid.Empty, and DocumentCompleted is written only when
        /// true, so the receiver must treat a missing attribute as the default.
        /// </summary>
        string CreateMileagePackage()
        {
            XElement element = new XElement("Mileage");
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            element.SetAttributeValue("EmployeeNo", EmployeeNo);


            if (this.ExpenseId != Guid.Empty)
            {
                element.SetAttributeValue("Id", this.ExpenseId);
            }
            element.SetAttributeValue("Description", this.Description);
            element.SetAttributeValue("Description2", this.Description2);
            // Only the date part is kept, so the time is midnight. It is formatted with the
            // invariant general pattern, so the text does not depend on the device locale.
            string s1 = this.DocumentDate.Date.ToString(culture);
            element.SetAttributeValue("DocumentDate", s1);
            // SetAttributeValue removes or skips an attribute whose value is null, so a null
            // provider id is replaced by string.Empty to keep the attribute present, with an empty
            // value.
            element.SetAttributeValue("OcrProviderId", (!string.IsNullOrEmpty(this.OcrProviderId) ? this.OcrProviderId : string.Empty));
            element.SetAttributeValue("OcrProviderIdFileName", (!string.IsNullOrEmpty(this.OcrProviderIdFileName) ? this.OcrProviderIdFileName : string.Empty));

            element.SetAttributeValue("From", this.AddressFrom.AddressDetails);
            // The boolean is sent as 1 or 0, not as "True" or "False".
            element.SetAttributeValue("FromHome", Convert.ToInt32(this.FromHome));

            element.SetAttributeValue("To", this.AddressTo.AddressDetails);
            element.SetAttributeValue("ToHome", Convert.ToInt32(this.ToHome));

            // Coordinates come from each address's geo location through extension methods, so
            // AddressFrom and AddressTo must both be set before this is called.
            element.SetAttributeValue("FromAddressLatitude", this.AddressFrom.AddressLocation.GetLatitudeFromGeoLocation());
            element.SetAttributeValue("FromAddressLongitude", this.AddressFrom.AddressLocation.GetLongitudeFromGeoLocation());
            element.SetAttributeValue("ToAddressLatitude", this.AddressTo.AddressLocation.GetLatitudeFromGeoLocation());
            element.SetAttributeValue("ToAddressLongitude", this.AddressTo.AddressLocation.GetLongitudeFromGeoLocation());

            // The entered distance is a locale-formatted string. It is parsed to double and
            // written back in invariant "G" form, for example 1234.5 becomes "1234.5" with a dot
            // and no grouping. An empty or null entry becomes "0".
            string distanceValue = "0";
            if (!string.IsNullOrEmpty(this.Distance.DistanceEntered))
            {
                double doubleValue = this.Distance.DistanceEntered.GetDoubleValueFromString();
                distanceValue = doubleValue.ToString("G", culture);
            }
            element.SetAttributeValue("Distance", distanceValue);
            // The same variable is reset for the measured distance, so an empty measured value
            // cannot inherit the entered one.
            distanceValue = "0";
            if (!string.IsNullOrEmpty(this.Distance.DistanceMeasured))
            {
                double doubleValue = this.Distance.DistanceMeasured.GetDoubleValueFromString();
                distanceValue = doubleValue.ToString("G", culture);
            }
            element.SetAttributeValue("CalculatedDistance", distanceValue);
            element.SetAttributeValue("DistanceUnit", MileageDistanceUnit);
            // Travel time and the local-currency amount follow the same pattern: parse when not
            // empty, write invariant "G", otherwise "0".
            string travelTimeValue = "0";
            if (!string.IsNullOrEmpty(this.TravelTime))
            {
                double doubleValue = this.TravelTime.GetDoubleValueFromString();
                travelTimeValue = doubleValue.ToString("G", culture);
            }
            element.SetAttributeValue("TravelTime", travelTimeValue);

            element.SetAttributeValue("TravelTimeUnit", MileageTravelTimeUnit);
            string amountValue = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                double dAmountLCY = this.AmountLCY.GetDoubleValueFromString();
                amountValue = dAmountLCY.ToString("G", culture);
            }
            element.SetAttributeValue("AmountLCY", amountValue);
            if (this.SettlementGuid != Guid.Empty)
            {
                element.SetAttributeValue("SettlementId", this.SettlementGuid);
            }

            if (this.DocumentVersionNo != Guid.Empty)
            {
                element.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);
            }

            if (this.DocumentCompleted)
            {
                element.SetAttributeValue("DocumentCompleted", "1");
            }

            // CreateDynamicFieldsXml returns a Dims element every time, so the package has a Dims
            // child even when no dynamic field qualifies.
            XElement dimElement = CreateDynamicFieldsXml();

            element.Add(dimElement);
            dimElement = null;

            // An Attendees block is added only when the list exists and has at least one entry.
            // Each attendee's Type goes out as its ToString text.
            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesElement = new XElement("Attendees");
                foreach (var attendeeDetail in this.attendeeList)
                {
                    XElement attendeeElement = new XElement("Attendee");
                    attendeeElement.SetAttributeValue("Type", attendeeDetail.Type.ToString());
                    attendeeElement.SetAttributeValue("Name", attendeeDetail.Name);
                    attendeeElement.SetAttributeValue("Company", attendeeDetail.Company);

                    attendeesElement.Add(attendeeElement);
                }
                element.Add(attendeesElement);
            }

            return element.ToString();
        }

        /// <summary>
        /// Builds the "Settlement" package. It carries the pre-approval amount and the external
        /// document number instead of addresses or dates.
        /// </summary>
        string CreateSettlementPackage()
        {
            XElement element = new XElement("Settlement");
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            element.SetAttributeValue("EmployeeNo", EmployeeNo);

            if (this.ExpenseId != Guid.Empty)
            {
                element.SetAttributeValue("Id", this.ExpenseId);
            }
            element.SetAttributeValue("Description", this.Description);
            element.SetAttributeValue("Description2", this.Description2);
            string amountValue = "0";
            // The pre-approval amount is parsed to double and rewritten in invariant form. It is
            // "0" when empty.
            if (!string.IsNullOrEmpty(this.SettlementPreApprovalAmount))
            {
                double dAmount = this.SettlementPreApprovalAmount.GetDoubleValueFromString();
                amountValue = dAmount.ToString("G", culture);
            }
            element.SetAttributeValue("PreApprovalAmount", amountValue);
            // A null value here would drop the SettlementNo attribute completely, so it is coerced
            // to an empty string.
            string externalDocumentNo = string.IsNullOrEmpty(this.ExternalDocumentNo) ? string.Empty : this.ExternalDocumentNo; // To avoid nulls.
            element.SetAttributeValue("SettlementNo", externalDocumentNo);

            // Unlike the mileage and per-diem packages, the version number is written here without
            // checking for Guid.Empty.
            element.SetAttributeValue("DocumentVersionNo", DocumentVersionNo);

            if (this.DocumentCompleted)
            {
                element.SetAttributeValue("DocumentCompleted", "1");
            }

            // PreApprovalStatus is sent only when the global version flag is set. It goes out as
            // the enum's integer, for example Approved becomes "2".
            if (DataStructure.EMVersionFrom800)
			{
                element.SetAttributeValue("PreApprovalStatus", ((int)this.PreApprovalStatus).ToString());
			}

            XElement dimElement = CreateDynamicFieldsXml();
            element.Add(dimElement);
            dimElement = null;

            return element.ToString();
        }

        /// <summary>
        /// Builds the "PerDiem" package: header amounts, currency, departure and return times,
        /// destination, attendees, and one nested element per detail line.
        /// </summary>
        string CreatePerDiemPackage()
        {
            XElement element = new XElement("PerDiem");
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            element.SetAttributeValue("EmployeeNo", EmployeeNo);

            if (this.ExpenseId != Guid.Empty)
            {
                element.SetAttributeValue("Id", this.ExpenseId);
            }
            string amountValue = "0";
            if (!string.IsNullOrEmpty(this.PerDiemAmount))
            {
                // The amount is parsed as decimal using App.AppLocalCultureInfo, so it follows the
                // user's number format. "12,50" under a comma-decimal culture becomes 12.50m and
                // is written as "12.50", because decimal "G" keeps the scale.
                decimal deAmount = Convert.ToDecimal(this.PerDiemAmount, App.AppLocalCultureInfo);
                amountValue = deAmount.ToString("G", culture);
            }
            element.SetAttributeValue("Amount", amountValue);
            amountValue = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                double dAmount = this.AmountLCY.GetDoubleValueFromString();
                amountValue = dAmount.ToString("G", culture);
            }
            element.SetAttributeValue("AmountLCY", amountValue);


            element.SetAttributeValue("CurrencyCode", this.PerDiemCurrencyCode);
            element.SetAttributeValue("Description", this.PerDiemDescription);
            element.SetAttributeValue("Description2", this.PerDiemDescription2);
            element.SetAttributeValue("DepartureCountryRegion", this.PerDiemDepartureCountryRegion);

            // The "s" sortable pattern gives a culture-independent date and time with no offset.
            string DepartureDateTime = this.PerDiemDepartureDateTime.ToString("s", culture); 
            string ReturnDateTime = this.PerDiemReturnDateTime.ToString("s", culture);
            element.SetAttributeValue("DepartureDateTime", DepartureDateTime);
            element.SetAttributeValue("ReturnDateTime", ReturnDateTime);

            element.SetAttributeValue("PerDiemGroupCode", this.PerDiemGroup);
            element.SetAttributeValue("DestinationCountryRegion", this.PerDiemCountryRegion);

            if (this.SettlementGuid != Guid.Empty)
            {
                element.SetAttributeValue("SettlementId", this.SettlementGuid);
            }

            if (this.DocumentVersionNo != Guid.Empty)
            {
                element.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);
            }

            if (this.DocumentCompleted)
            {
                element.SetAttributeValue("DocumentCompleted", "1");
            }

            XElement dimElement = CreateDynamicFieldsXml();

            element.Add(dimElement);



            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesElement = new XElement("Attendees");
                foreach (var attendeeDetail in this.attendeeList)
                {
                    XElement attendeeElement = new XElement("Attendee");
                    attendeeElement.SetAttributeValue("Type", attendeeDetail.Type.ToString());
                    attendeeElement.SetAttributeValue("Name", attendeeDetail.Name);
                    attendeeElement.SetAttributeValue("Company", attendeeDetail.Company);

                    attendeesElement.Add(attendeeElement);
                }
                element.Add(attendeesElement);
            }

            // Each detail contributes the element its own CreatePerDiemDetailPackageElement
            // returns. XElement.Add ignores a null argument, so a detail whose XML failed to parse
            // is left out without an error.
            if (this.detailList.Any())
            {
                XElement detailsElement = new XElement("PerDiemDetails");
                foreach (var detail in this.detailList)
                {
                    XElement detailElement = detail.CreatePerDiemDetailPackageElement();
                    detailsElement.Add(detailElement);
                }
                element.Add(detailsElement);
            }
            return element.ToString();
        }

        /// <summary>
        /// Returns this instance's detail package as an XElement by building the XML string and
        /// parsing it back. If parsing throws, it returns null, and the caller's Add skips that
        /// null.
        /// </summary>
        public XElement CreatePerDiemDetailPackageElement()
        {
            string xmlString = CreatePerDiemDetailPackage();
            try
            {
                return XElement.Parse(xmlString);
            }
            catch
            {
                return null;
            }


        }
        /// <summary>
        /// Builds a "PerDiemDetail" element for one day. It holds the amounts, the meal and service
        /// flags, dynamic fields, attendees and the visited destinations with arrival times.
        /// </summary>
        public string CreatePerDiemDetailPackage()
        {
            XElement element = new XElement("PerDiemDetail");
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            string decimalValue = "0";
            if (!string.IsNullOrEmpty(this.PerDiemDetailAmount))
            {
                // Detail and tax amounts are parsed as decimal with the app's local culture and
                // rewritten in invariant "G" form. Each one defaults to "0" when empty.
                decimal deAmount = Convert.ToDecimal(this.PerDiemDetailAmount, App.AppLocalCultureInfo);
                decimalValue = deAmount.ToString("G", culture);
            }
            element.SetAttributeValue("Amount", decimalValue);
            // The attribute name here is "PD-CURRENCY", not "CurrencyCode" as in the header
            // package.
            element.SetAttributeValue("PD-CURRENCY", this.PerDiemDetailCurrencyCode);
            decimalValue = "0";
            if (!string.IsNullOrEmpty(this.TaxAmount1))
            {
                decimal deAmount = Convert.ToDecimal(this.TaxAmount1, App.AppLocalCultureInfo);
                decimalValue = deAmount.ToString("G", culture);
            }
            element.SetAttributeValue("TaxAmount1", decimalValue);
            decimalValue = "0";
            if (!string.IsNullOrEmpty(this.TaxAmount2))
            {
                decimal deAmount = Convert.ToDecimal(this.TaxAmount2, App.AppLocalCultureInfo);
                decimalValue = deAmount.ToString("G", culture);
            }
            element.SetAttributeValue("TaxAmount2", decimalValue);

            //By design all Dates on Per Diem should be set to 12Noon from the form. Not a DateTime to avoid timeoffset issues.
            DateTime dateValue = this.PerDiemDetailDate.Date;
            // Noon keeps the calendar date when converted to UTC for offsets up to twelve hours.
            // At UTC+10, noon is 02:00 UTC on the same day. At UTC-5 it is 17:00 UTC on the same
            // day. Only the date part of the UTC value is written.
            dateValue = dateValue.AddHours(12);
            element.SetAttributeValue("Date", dateValue.ToUniversalTime().Date);
            // The description is written only when FieldIsConfigured accepts "PD-DESCRIPTION" with
            // these arguments. Otherwise the attribute is absent.
            if (FieldIsConfigured("PD-DESCRIPTION", false, 16))
            {
                element.SetAttributeValue("Description", this.PerDiemDetailDescription);
            }
            // Each flag is passed through FormatBooleanValue, so the receiver sees that method's
            // encoding, not .NET's "True" or "False".
            element.SetAttributeValue("Breakfast", FormatBooleanValue(this.PerDiemDetailBreakfast));
            element.SetAttributeValue("Lunch", FormatBooleanValue(this.PerDiemDetailLunch));
            element.SetAttributeValue("Accommodation", FormatBooleanValue(this.PerDiemDetailAccommodation));
            element.SetAttributeValue("Dinner", FormatBooleanValue(this.PerDiemDetailDinner));
            element.SetAttributeValue("Drinks", FormatBooleanValue(this.PerDiemDetailDrinks));
            element.SetAttributeValue("Transport", FormatBooleanValue(this.PerDiemDetailTransport));
            element.SetAttributeValue("Entertainment", FormatBooleanValue(this.PerDiemDetailEntertainment));
            XElement dimElement = CreateDynamicFieldsXml();
            element.Add(dimElement);
            if (this.attendeeList != null && this.attendeeList.Any())
            {
                XElement attendeesElement = new XElement("Attendees");
                foreach (var attendeeDetail in this.attendeeList)
                {
                    XElement attendeeElement = new XElement("Attendee");
                    attendeeElement.SetAttributeValue("Type", attendeeDetail.Type.ToString());
                    attendeeElement.SetAttributeValue("Name", attendeeDetail.Name);
                    attendeeElement.SetAttributeValue("Company", attendeeDetail.Company);
                    attendeesElement.Add(attendeeElement);
                }
                element.Add(attendeesElement);
            }

            // Each entry of the location list becomes a Destination. Its value is the region code
            // and its key gives the arrival time.
            if (this.perDiemDetailLocationList != null && this.perDiemDetailLocationList.Any())
            {
                XElement locationsElement = new XElement("Destinations");
                foreach (var detail in this.perDiemDetailLocationList)
                {
                    XElement locationElement = new XElement("Destination");
                    locationElement.SetAttributeValue("DestinationCountryRegion", detail.Value);
                    // The hours and minutes are zero-padded to two digits, so 9 hours and 5
                    // minutes becomes "09:05". Seconds are dropped.
                    string s3 = detail.Key.Hours.ToString("00") + ":" + detail.Key.Minutes.ToString("00");
                    locationElement.SetAttributeValue("ArrivalTime", s3);

                    locationsElement.Add(locationElement);
                }
                element.Add(locationsElement);
            }

            dimElement = null;

            return element.ToString();
        }

        /// <summary>
        /// Turns the dynamic field values into a Dims element with one Dim per field. The value is
        /// normalised according to the field type that DataStructure.GetFieldType reports. Three
        /// types have parse steps: when those steps all fail, the Dim is still added but has only a
        /// FieldName attribute.
        /// </summary>
        XElement CreateDynamicFieldsXml()
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            XElement dimsElement = new XElement("Dims");
            foreach (var kp in this.dynFieldValues)
            {
                // Fields with an empty value, and fields that FieldIsConfigured does not accept
                // with the flag true, are skipped and produce no Dim.
                if (!string.IsNullOrEmpty(kp.Value) && FieldIsConfigured(kp.Key, true))
                {
                    XElement dimElement = new XElement("Dim");
                    dimElement.SetAttributeValue("FieldName", kp.Key);
                    string returnValue = kp.Value;
                    int intFieldType = DataStructure.GetFieldType(kp.Key);
                    switch (intFieldType)
                    {
                        // Type 3 is numeric. The value is reparsed and written in invariant "G"
                        // form. If parsing throws, the catch keeps the raw string and that raw
                        // string is written.
                        case 3:
                            try
                            {
                                returnValue = kp.Value.GetDoubleValueFromString().ToString("G", culture);
                            }
                            catch
                            {
                            }

                            dimElement.SetAttributeValue("FieldValue", returnValue);
                            break;
                        // Type 9 is a date-time. It first parses with the invariant culture. If
                        // that throws, it parses with the current culture. Either way the value is
                        // written in the "s" pattern. If both parses throw, no FieldValue is set.
                        case 9:
                            bool errorOccured = false;
                            try
                            {
                                //Try as InvariantCulture in case of system formats such as d/mm//yyyy for locales such as en-US, bg-BG etc.
                                DateTime tryValue = Convert.ToDateTime(kp.Value, System.Globalization.CultureInfo.InvariantCulture);
                                //Cannot support BC10 dates. Min at Jan 1 1900
                                var minDate = new DateTime(1900, 1, 1);
                                // A parsed value earlier than minDate is sent as an empty string,
                                // not as a date.
                                returnValue = tryValue < minDate
                                    ? "" : tryValue.ToString("s", culture);
                                dimElement.SetAttributeValue("FieldValue", returnValue);
                                errorOccured = false;
                            }
                            catch (Exception ex)
                            {
                                errorOccured = true;
                            }
                            if (errorOccured)
                                try
                                {
                                    //Try as CurrentCulture in case of system formats such as mm/d//yyyy for locales such as en-US, bg-BG etc.
                                    DateTime tryValue = Convert.ToDateTime(kp.Value);
                                    returnValue = tryValue.ToString("s", culture);
                                    dimElement.SetAttributeValue("FieldValue", returnValue);
                                }
                                catch
                                {
                                }
                            break;
                        // Date-only field. Both the invariant path and the fallback path write the
                        // "s" form at midnight.
                        case 6:
                            // The flag is what tells the current-culture fallback whether to run.
                            // It is set to true only in the catch of the invariant attempt.
                            bool errorOccurred = false;
                            try
                            {
                                //Try as InvariantCulture in case of system formats such as d/mm//yyyy for locales such as en-US, bg-BG etc.
                                DateTime tryValue = Convert.ToDateTime(kp.Value, System.Globalization.CultureInfo.InvariantCulture);
                                returnValue = tryValue.Date.ToString("s", culture);
                                dimElement.SetAttributeValue("FieldValue", returnValue);
                                errorOccurred = false;
                            }
                            catch (Exception ex)
                            {
                                errorOccurred = true;
                            }
                            if (errorOccurred)
                                try
                                {
                                    //Try as CurrentCulture in case of system formats such as mm/d//yyyy for locales such as en-US, bg-BG etc.
                                    DateTime tryValue = Convert.ToDateTime(kp.Value);
                                    returnValue = tryValue.Date.ToString("s", culture);

                                    dimElement.SetAttributeValue("FieldValue", returnValue);
                                }
                                catch
                                {
                                }
                            break;
                        // Type 5 needs an integer. Plain integers are used as they are. "true" or
                        // "false" become 1 or 0 through Convert.ToBoolean. Anything else leaves
                        // FieldValue unset.
                        case 5:
                            int tryValue1 = -1;
                            bool success = false;
                            try
                            {
                                //Try to read value as Integer
                                tryValue1 = Convert.ToInt32(kp.Value);
                                success = true;
                            }
                            catch
                            {
                                success = false;
                            }

                            // This runs only when integer parsing failed, so a numeric string is
                            // never read as a boolean.
                            if (!success)
                                try
                                {
                                    //If Value is a Boolean, try to read as Integer value
                                    tryValue1 = Convert.ToInt32(Convert.ToBoolean(kp.Value));
                                    success = true;
                                }
                                catch
                                {
                                    success = false;
                                }

                            if (success)
                                dimElement.SetAttributeValue("FieldValue", tryValue1.ToString());


                            break;
                        // Other field types send the raw string unchanged.
                        default:
                            dimElement.SetAttributeValue("FieldValue", returnValue);
                            break;
                    }
                    dimsElement.Add(dimElement);
                    dimElement = null;
                }
            }
            return dimsElement;
        }

        //Checks if a returned document file/image is in sync with the what the pending expense object has in memory
        public async Task<bool> IsOutOfSync(string returnDocument)
        {
            // Only the Receipt child of the returned document is examined. Its Attachment
            // descendants at any depth supply the server-side OriginalFilename values.
            XElement Document = XElement.Parse(returnDocument).Element("Receipt");
            List<string> returnImageNames = new List<string>();
            foreach (XElement dataAttachment in Document.Descendants("Attachment"))
            {
                var originalFilename = (string)dataAttachment.Attribute("OriginalFilename");
                returnImageNames.Add(originalFilename);
            }

            //If local expense docket has a different number of newly added images, document is considered to be out of date
            if (returnImageNames.Count != this.imageList.Count) return true;


            // Each local image name must be matched among the returned names. The first local
            // image without a match returns true, and an exception anywhere in this loop also
            // returns true.
            try
            {
                foreach (var expenseImageNames in this.imageList)
                {
                    string fName = expenseImageNames;

                    //check the file type of the receipt. Local receipts don't have file type attached to them for legacy reason
                    bool hasExtension = string.IsNullOrEmpty(Path.GetExtension(fName));
                    // actualFileName stays empty if the name lacks an extension and no allowed
                    // extension matched a stored file. The empty name then goes through the same
                    // lookup below.
                    var actualFileName = String.Empty;

                    // The variable is true when the name has no extension. In that case each
                    // allowed extension is appended in turn, and the first candidate for which
                    // FileHelper.ExistsAsync reports true is taken.
                    if (hasExtension)
                    {
                        //loop based on the allowed file extension
                        foreach (var allowedFileTypeExtension in DataStructure.AllowedImageExtensionList)
                        {
                            var fileNameWithoutExt = Path.GetFileName(fName + allowedFileTypeExtension);
                            if (FileHelper.ExistsAsync(fileNameWithoutExt))
                            {
                                actualFileName = fileNameWithoutExt;
                                break;
                            }
                        }
                    }
                    else actualFileName = Path.GetFileName(fName);



                    //Removes the redundant ExpenseNoIdVersionNo that is formatted on disk with the FileName in (XXXXXX.XXXXX-XX.jpg)
                    var receiptOriginalFileNameWithoutId = GetOriginalFilenameWithoutExpenseId(Path.GetFileName(actualFileName));
                    // The local name, with its expense id part removed by
                    // GetOriginalFilenameWithoutExpenseId, is compared exactly against the
                    // returned names. Case and extension must match.
                    if (returnImageNames.Contains(receiptOriginalFileNameWithoutId) == false)
                    {
                        //If a single receipt file in the form (XXXXXX.XXXXX-XX.jpg) does not exist on returnImageNames
                        //file is considered to be out of sync and should be downloaded.
                        return true;
                    }
                }


                //The image is in sync and does not need to be downloaded
                return false;
            }
            catch
            {
                //Something went wrong. Better to download the receipts
                return true;
            }


        }

        /// <summary>
        /// Replaces the stored pinned values with those in the given XML. Every exception is
        /// swallowed, so the caller is never told whether the download succeeded.
        /// </summary>
        public async Task DownloadPinnedValues(string pinnedValuesXml)
        {

            {

                try
                {
                    // Parsing comes first. Malformed XML throws before the delete, so the existing
                    // pinned values stay.
                    XElement PinnedValues = XElement.Parse(pinnedValuesXml);
                    // The old values are deleted before the root name is checked. Any well-formed
                    // XML, even one whose root is not PinnedValues, leaves the store empty. An
                    // exception during the loop that follows leaves only the values added so far.
                    DataStructure.DeleteAllPinnedValues();

                    if (PinnedValues.Name.LocalName == "PinnedValues")
                    {
                        foreach (var element in PinnedValues.Elements())
                        {
                            var dataAttachments = element.Elements();
                            // Only PinnedValueList children are read. Each supplies a field name
                            // and filter that apply to all of its own child entries.
                            if (element.Name.LocalName == "PinnedValueList")
                            {
                                string FieldName = (string)element.Attribute("FieldName");
                                string FieldFilter = (string)element.Attribute("FieldFilter");

                                // loop through all dataAttachments
                                foreach (var dataAttachment in dataAttachments)
                                {
                                    string FieldHeader = (string)dataAttachment.Attribute("FieldHeader");
                                    string FieldDescription = (string)dataAttachment.Attribute("FieldDescription");

                                    // Each entry becomes a SearchDescription tied to this
                                    // expense's RegistrationType. It is stored under its list's
                                    // field name and filter.
                                    SearchDescription sd = new SearchDescription(this.RegistrationType, FieldHeader, FieldDescription, FieldName, FieldFilter, true, true);

                                    DataStructure.AddPinnedValue(FieldName, FieldFilter, sd);
                                }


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
        /// Gives a short display label: the description when it has 30 characters or fewer,
        /// otherwise a shortened form. With no description it gives "Expense" and the document
        /// date.
        /// </summary>
        public override string ToString()
        {
            string displayText = string.Empty;

            if (!string.IsNullOrEmpty(this.Description))
            {
                int charMax = 30;

                if (this.Description.Length <= charMax)
                    return this.Description;

                // Longer descriptions are cut at 30 characters and then back to the last space
                // inside them. "Taxi from airport to the city centre hotel" becomes "Taxi from
                // airport to the city". With no space, the first 30 characters are kept as they
                // are.
                displayText = this.Description.Substring(0, charMax);
                int index = displayText.LastIndexOf(' ');
                if (index != -1)
                    displayText = displayText.Substring(0, index);
            }
            else
                return "Expense " + this.DocumentDate.ToString();

            return displayText;
        }
    }

    /// <summary>
    /// Orders expenses for the history list, grouping them by status in the sequence 8, 4, 7, 19
    /// when App.SortOrderHistoryStatusLatestFirst is true, and in the reverse sequence when it is
    /// false. Within one status, the document date decides, following App.SortOrderDateLatestFirst.
    /// </summary>
    public class DocumentCompareHistoryStatus : IComparer<Expense>
    {
        public int Compare(Expense expense1, Expense expense2)
        {
            // sortOrderBase is returned when expense1's status group comes before expense2's.
            // sortOrderCompare is always its opposite, so flipping the app flag reverses the whole
            // group order.
            int sortOrderBase = App.SortOrderHistoryStatusLatestFirst ? -1 : 1;
            int sortOrderCompare = App.SortOrderHistoryStatusLatestFirst ? 1 : -1;

            // A null goes after a non-null when the latest-first flag is set, and before it
            // otherwise. Two nulls compare equal.
            if (expense1 == null)
            {
                if (expense2 == null)
                    return 0;
                else
                    return sortOrderCompare;
            }

            if (expense2 == null)
                return sortOrderBase;

            int compare = 0;
            // Any status other than 8, 4, 7 or 19, on either side, compares equal to everything,
            // so such expenses are not moved relative to their neighbours.
            switch (expense1.ExpenseStatus)
            {
                // Status 8 comes before 4, 7 and 19 in the base order. Two status-8 expenses are
                // ordered by document date.
                case 8:
                    {
                        switch (expense2.ExpenseStatus)
                        {
                            case 8:
                                {
                                    if (App.SortOrderDateLatestFirst)
                                        compare = expense2.DocumentDate.CompareTo(expense1.DocumentDate);
                                    else
                                        compare = expense1.DocumentDate.CompareTo(expense2.DocumentDate);
                                    break;
                                }
                            case 4:
                            case 7:
                            case 19:
                                {
                                    compare = sortOrderBase;
                                    break;
                                }
                            default:
                                {
                                    compare = 0;
                                    break;
                                }
                        }

                        break;
                    }
                // Status 4 comes after 8 and before 7 and 19.
                case 4:
                    {

                        switch (expense2.ExpenseStatus)
                        {
                            case 8:
                                {
                                    compare = sortOrderCompare;
                                    break;
                                }
                            case 4:
                                {
                                    if (App.SortOrderDateLatestFirst)
                                        compare = expense2.DocumentDate.CompareTo(expense1.DocumentDate);
                                    else
                                        compare = expense1.DocumentDate.CompareTo(expense2.DocumentDate);
                                    break;
                                }
                            case 7:
                            case 19:
                                {
                                    compare = sortOrderBase;
                                    break;
                                }
                            default:
                                {
                                    compare = 0;
                                    break;
                                }
                        }
                        break;
                    }
                // Status 7 comes after 8 and 4 and before 19.
                case 7:
                    {

                        switch (expense2.ExpenseStatus)
                        {
                            case 8:
                            case 4:
                                {
                                    compare = sortOrderCompare;
                                    break;
                                }
                            case 7:
                                {
                                    if (App.SortOrderDateLatestFirst)
                                        compare = expense2.DocumentDate.CompareTo(expense1.DocumentDate);
                                    else
                                        compare = expense1.DocumentDate.CompareTo(expense2.DocumentDate);
                                    break;
                                }
                            case 19:
                                {
                                    compare = sortOrderBase;
                                    break;
                                }
                            default:
                                {
                                    compare = 0;
                                    break;
                                }
                        }
                        break;
                    }
                // Status 19 comes last in the base order. Two status-19 expenses are ordered by
                // document date.
                case 19:
                    {

                        switch (expense2.ExpenseStatus)
                        {
                            case 19:
                                {
                                    if (App.SortOrderDateLatestFirst)
                                        compare = expense2.DocumentDate.CompareTo(expense1.DocumentDate);
                                    else
                                        compare = expense1.DocumentDate.CompareTo(expense2.DocumentDate);
                                    break;
                                }
                            case 7:
                            case 8:
                            case 4:
                                {
                                    compare = sortOrderCompare;
                                    break;
                                }
                            default:
                                {
                                    compare = 0;
                                    break;
                                }
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            return compare;
        }
    }

    /// <summary>
    /// Orders expenses for lists. Per-diem detail lines are sorted by their detail date. Otherwise
    /// settlements and nulls come before other expenses, and the rest are sorted by document date.
    /// </summary>
    public class ExpenseCompare : IComparer<Expense>
    {
        public int Compare(Expense expense1, Expense expense2)
        {
            // If either side is a per-diem detail, only PerDiemDetailDate is used, ascending, with
            // nulls first. The settlement check below is not applied in that case.
            if ((expense1 != null && expense1.IsPerDiemDetail) || (expense2 != null && expense2.IsPerDiemDetail))
            {
                if (expense1 == null)
                {
                    if (expense2 == null)
                        return 0;
                    else
                        return -1;
                }

                if (expense2 == null)
                    return 1;

                return expense1.PerDiemDetailDate.CompareTo(expense2.PerDiemDetailDate);

            }
            else if (expense1 == null || expense1.IsSettlement)
            {
                // A null and a settlement count as equal, and both come before any ordinary
                // expense.
                if (expense2 == null || expense2.IsSettlement)
                    return 0;
                else
                    return -1;
            }

            if (expense2 == null || expense2.IsSettlement)
                return 1;

            // Ordinary expenses are ordered by DocumentDate, newest first when
            // App.SortOrderDateLatestFirst is true, oldest first otherwise.
            if (App.SortOrderDateLatestFirst)
                return expense2.DocumentDate.CompareTo(expense1.DocumentDate);
            else
                return expense1.DocumentDate.CompareTo(expense2.DocumentDate);
        }
    }
}
