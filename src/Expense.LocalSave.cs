/*
 * Serializes an expense record to XML and writes it to the local file named by Filename. It also
 * fills default and single-choice lookup values and builds route map attachments for mileage
 * entries. SaveLocalAsync calls CreateDocumentElement, which copies properties into attributes and
 * adds child lists for dimensions, attachments, attendees, allocations, per diem details,
 * destinations and routes, recursing into allocation and detail expenses. The map methods decode a
 * stored polyline into latitude,longitude text, thin it, build a signed static map URL and
 * download the image into imageList. The lookup methods read DataStructure field definitions and
 * dependency rules and write values through InsertFieldValue; the changed-field variant consumes
 * and then clears CodeFieldHaveChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using ZennoRa.Interface;
using ZennoRa.Resx;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        //Create Receipt or Receipt allocation
        private XElement CreateDocumentElement(string tagName, bool isAllocation, int allocationIndex = -1)
        {
            //Create Receipt Element - paras
            try
            {
                // Add the documentElement Start-tag with attributes mapped from class-properties
                XElement DocumentElement = new XElement(tagName);

                // Add all mapped class properties as attributes
                DocumentElement.SetAttributeValue("RegistrationType", RegistrationType);
                // Builds one element named tagName whose attributes mirror the properties.
                // SetAttributeValue with a null value adds no attribute, and calling it again for
                // a name already set replaces the value; the per diem blocks below rely on this to
                // overwrite Description. Any exception makes the whole method return null, so
                // callers must check the result.
                DocumentElement.SetAttributeValue("CompanyGUID", CompanyGuid);
                DocumentElement.SetAttributeValue("EmployeeNo", EmployeeNo);
                DocumentElement.SetAttributeValue("Description", Description);
                DocumentElement.SetAttributeValue("Description2", Description2);
                DocumentElement.SetAttributeValue("DocumentDate", DocumentDate);
                DocumentElement.SetAttributeValue("CountryRegion", CountryRegion);
                DocumentElement.SetAttributeValue("ExpenseLineHeader", ExpenseLineType);
                DocumentElement.SetAttributeValue("JustAdded", ExpenseJustAdded);
                DocumentElement.SetAttributeValue("UpdatedByDelegationUser", UpdatedByDelegationUser);
                DocumentElement.SetAttributeValue("UpdatedByDelegationUserName", UpdatedByDelegationUserName);
                // Per diem records and their detail lines skip the plain Amount and CurrencyCode
                // here because their own blocks below write these attributes from the per diem
                // properties.
                if (!IsPerDiem && !IsPerDiemDetail)
                {
                    DocumentElement.SetAttributeValue("CurrencyCode", CurrencyCode);
                    DocumentElement.SetAttributeValue("Amount", Amount);
                }
                DocumentElement.SetAttributeValue("ExpenseType", ExpenseType);
                DocumentElement.SetAttributeValue("PaymentType", PaymentType);
                DocumentElement.SetAttributeValue("Id", ExpenseId);
                DocumentElement.SetAttributeValue("ExpenseStatus", ExpenseStatus);
                DocumentElement.SetAttributeValue("LastModified", LastModified);
                DocumentElement.SetAttributeValue("ExpenseStatusBeforeSubmit", ExpenseStatusBeforeSubmit);
                // SettlementNo is written only for settlements, while DocumentNo below carries the
                // same ExternalDocumentNo for every record type.
                if (IsSettlement) DocumentElement.SetAttributeValue("SettlementNo", ExternalDocumentNo);
                DocumentElement.SetAttributeValue("OcrProviderId", OcrProviderId);
                DocumentElement.SetAttributeValue("OcrProviderIdFileName", OcrProviderIdFileName);
                
                DocumentElement.SetAttributeValue("DocumentNo", ExternalDocumentNo);
                DocumentElement.SetAttributeValue("SettlementId", SettlementGuid);
                DocumentElement.SetAttributeValue("DocumentVersionNo", DocumentVersionNo);
                DocumentElement.SetAttributeValue("BankTransaction", BankTransaction);
                DocumentElement.SetAttributeValue("DocumentCompleted", DocumentCompleted);
                DocumentElement.SetAttributeValue("SystemCreatedAllocation", SystemCreatedAllocation);
                DocumentElement.SetAttributeValue("AttentionLog", ExpenseAttentionLog);
                DocumentElement.SetAttributeValue("AttachmentIsChanged", AttachmentsIsChanged);
                
                DocumentElement.SetAttributeValue("HaveAllocations", HaveAllocations);                
                DocumentElement.SetAttributeValue("CompanyLessAskCashPrivate", CompanyLessAskCashPrivate);

                DocumentElement.SetAttributeValue("DocumentNeedToFinishSyncWithOnline", DocumentNeedToFinishSyncWithOnline);
                DocumentElement.SetAttributeValue("RouteName", RouteName);                
                DocumentElement.SetAttributeValue("IsRouteTemplate", IsRouteTemplate);
                DocumentElement.SetAttributeValue("IsExpenseTemplate", IsExpenseTemplate);
                DocumentElement.SetAttributeValue("IsPerDiemTemplate", IsPerDiemTemplate);
                DocumentElement.SetAttributeValue("Reconciled", IsReconciled);
                DocumentElement.SetAttributeValue("AllowReOpen", AllowReOpen);
                DocumentElement.SetAttributeValue("NavIsLastActor", NavIsLastActor);

                DocumentElement.SetAttributeValue("TotalSettlementAmount", TotalSettlementAmount);
                DocumentElement.SetAttributeValue("AmountLCY", AmountLCY);
                DocumentElement.SetAttributeValue("PeriodStartDate", PeriodStartDate);
                DocumentElement.SetAttributeValue("PeriodEndDate", PeriodEndDate);                
                // Both limit attributes are present only when the limit is flagged as exceeded;
                // otherwise the element has neither.
                if (IsLimitValueExceeded)
                {
                    DocumentElement.SetAttributeValue("LimitValueExceeded", LimitValueExceeded);
                    DocumentElement.SetAttributeValue("LimitExceededTimePeriod", LimitExceededTimePeriod);
                }
                DocumentElement.SetAttributeValue("AttachmentMissingErrorCode", AttachmentDownloadErrorCode);
                DocumentElement.SetAttributeValue("AttachmentMissingLink", AttachmentLinkForMissingStorageInOnline);

                DocumentElement.SetAttributeValue("TaxAmount1", TaxAmount1);
                DocumentElement.SetAttributeValue("TaxAmount2", TaxAmount2);
                DocumentElement.SetAttributeValue("AmountIncludingTax", AmountIncludingTax);
                
                if (IsExpense)
                {
                    DocumentElement.SetAttributeValue("OCRAttachmentType", OcrDocumentType);
                    DocumentElement.SetAttributeValue("Merchant", Merchant);
                    DocumentElement.SetAttributeValue("MerchantLegalName", MerchantLegalName);                    
                    DocumentElement.SetAttributeValue("MerchantVATRegNo", MerchantVatNumber);
                    DocumentElement.SetAttributeValue("InvoiceNo", InvoiceNumber);
                    DocumentElement.SetAttributeValue("TransactionDescription", TransactionDescription);                   
                }

                // For per diem records the header attribute names are reused: Amount and
                // CurrencyCode are added here for the first time, and Description and Description2
                // replace the values written above with the per diem texts.
                if(IsPerDiem)
                {
                    DocumentElement.SetAttributeValue("DepartureDateTime", PerDiemDepartureDateTime);
                    DocumentElement.SetAttributeValue("ReturnDateTime", PerDiemReturnDateTime);
                    // Amount goes through FormatLocalDecimalToInvariantCulture so the saved text
                    // does not depend on the device culture's decimal separator; the detail and
                    // settlement amounts below are stored the same way.
                    string sAmount = DataStructure.FormatLocalDecimalToInvariantCulture(PerDiemAmount);
                    DocumentElement.SetAttributeValue("Amount", sAmount);
                    DocumentElement.SetAttributeValue("CurrencyCode", PerDiemCurrencyCode);
                    DocumentElement.SetAttributeValue("DestinationCountryRegion", PerDiemCountryRegion);
                    DocumentElement.SetAttributeValue("Description", PerDiemDescription);
                    DocumentElement.SetAttributeValue("Description2", PerDiemDescription2);
                    DocumentElement.SetAttributeValue("PerDiemGroupCode", PerDiemGroup);                    
                    DocumentElement.SetAttributeValue("DepartureCountryRegion", PerDiemDepartureCountryRegion);
                }

                // Detail lines carry their own Amount, CurrencyCode and Description, plus Date and
                // the meal and cost attributes.
                if (IsPerDiemDetail)
                {                    
                    string sAmount = DataStructure.FormatLocalDecimalToInvariantCulture(PerDiemDetailAmount);
                    DocumentElement.SetAttributeValue("Amount", sAmount);
                    DocumentElement.SetAttributeValue("CurrencyCode", PerDiemDetailCurrencyCode);
                    DocumentElement.SetAttributeValue("Date", PerDiemDetailDate);
                    DocumentElement.SetAttributeValue("Description", PerDiemDetailDescription);                   
                    DocumentElement.SetAttributeValue("Breakfast", PerDiemDetailBreakfast);
                    DocumentElement.SetAttributeValue("Lunch", PerDiemDetailLunch);
                    DocumentElement.SetAttributeValue("Dinner", PerDiemDetailDinner);
                    DocumentElement.SetAttributeValue("Drinks", PerDiemDetailDrinks);
                    DocumentElement.SetAttributeValue("Entertainment", PerDiemDetailEntertainment);
                    DocumentElement.SetAttributeValue("Transport", PerDiemDetailTransport);
                    DocumentElement.SetAttributeValue("Accommodation", PerDiemDetailAccommodation);
                }

                // Order is the position in the parent's allocationList, counted from 0 by the
                // caller; top-level receipts and per diem details get no Order attribute.
                if(isAllocation)
                    DocumentElement.SetAttributeValue("Order", allocationIndex);
                
                // Route attributes apply to mileage and expense records; From and To are written
                // through the address objects' own string conversion.
                if(IsMileage || IsExpense)
                {
                    DocumentElement.SetAttributeValue("From", AddressFrom);
                    // A null AddressFrom or AddressTo leaves out the matching location attribute.
                    DocumentElement.SetAttributeValue("FromLocation", AddressFrom?.AddressLocation);
                    DocumentElement.SetAttributeValue("To", AddressTo);
                    DocumentElement.SetAttributeValue("ToLocation", AddressTo?.AddressLocation);
                    DocumentElement.SetAttributeValue("Distance", Distance);
                    DocumentElement.SetAttributeValue("TravelTime", TravelTime);
                    DocumentElement.SetAttributeValue("TravelTimeUnit", MileageTravelTimeUnit);
                    DocumentElement.SetAttributeValue("DistanceUnit", MileageDistanceUnit);
                }

                if(IsSettlement)
                {
                    // The pre-approval status enum is stored as its integer value, so the saved
                    // text is a number rather than the enum name.
                    DocumentElement.SetAttributeValue("PreApprovalStatus", (int)PreApprovalStatus);
                    string sAmount = DataStructure.FormatLocalDecimalToInvariantCulture(SettlementPreApprovalAmount);
                    DocumentElement.SetAttributeValue("PreApprovalAmount", sAmount);
                }

                // FromHome and ToHome are written for every record type, outside the mileage
                // block.
                DocumentElement.SetAttributeValue("FromHome", FromHome);
                DocumentElement.SetAttributeValue("ToHome", ToHome);

                // Add the dimensions as a list of sub-elements (if any dimensions exists)
                XElement dimsElement = new XElement("Dims");
                // Each dynamic field becomes a Dim child with name, value and the type number
                // DataStructure.GetFieldType returns for that name; an empty dynFieldValues still
                // yields an empty Dims element.
                foreach (KeyValuePair<string, string> entry in dynFieldValues)
                {
                    XElement dimElement = new XElement("Dim");
                    dimElement.SetAttributeValue("FieldName", entry.Key);
                    dimElement.SetAttributeValue("FieldValue", entry.Value);
                    int fieldType = DataStructure.GetFieldType(entry.Key);
                    dimElement.SetAttributeValue("FieldType", fieldType);
                    dimsElement.Add(dimElement);
                }

                // Add the images as a list of sub-elements (if any images exists)
                DocumentElement.Add(dimsElement);
                dimsElement = null;
                // Attachments reuse the Dim layout with the fixed field name ExpenseImage and type
                // 1; empty entries in imageList are skipped, so a list of three with one blank
                // yields two children.
                XElement imagesElement = new XElement("DalrodexAttachments");
                foreach (string image in imageList)
                {
                    if (!string.IsNullOrEmpty(image))
                    {
                        string attachmentFilename;
                        // Route images are saved under the filename GetOrgRouteImageFilename
                        // derives, other attachments under the path held in imageList.
                        if (IsMileageRouteImage(image))
                        {
                            attachmentFilename = GetOrgRouteImageFilename(image);
                        }
                        else
                        {
                            attachmentFilename = image;
                        }
                        XElement imageElement = new XElement("Dim");
                        imageElement.SetAttributeValue("FieldName", "ExpenseImage"); // Name of Field used to prepare storage of all field types
                        imageElement.SetAttributeValue("FieldValue", attachmentFilename);
                        imageElement.SetAttributeValue("FieldType", 1); // Type of data to save in <ValueEntry>-element "Value"  
                        // Only paths with the route image marker on a mileage record are tagged
                        // MapAttachment.
                        string attachmentType = GetAttachmentType(image);
                        imageElement.SetAttributeValue("AttachmentType", attachmentType);
                        imagesElement.Add(imageElement);
                        imageElement = null;
                    }
                }

                DocumentElement.Add(imagesElement);                
                imagesElement = null;

                XElement attendeesElement = new XElement("Attendees");
                // Every attendee is written, including new ones whose Id has not yet been
                // assigned; Type is stored through ToString.
                foreach (AttendeeDetail existingAttendee in attendeeList)
                {
                    XElement attendee = new XElement("Attendee");                    
                    attendee.SetAttributeValue("Type", existingAttendee.Type.ToString());
                    attendee.SetAttributeValue("Name", existingAttendee.Name);
                    attendee.SetAttributeValue("Company", existingAttendee.Company);
                    attendee.SetAttributeValue("Email", existingAttendee.Email);                    
                    attendee.SetAttributeValue("Address", existingAttendee.Address);
                    attendee.SetAttributeValue("Id", existingAttendee.Id);  // new attendees will have unassigned GUID 
                    attendeesElement.Add(attendee);
                }

                DocumentElement.Add(attendeesElement);

                // Add the allocations as a list of sub-elements (if any allocations exists)
                // Recursive function to handle allocation nesting, assumes just one level of receipt allocations (not per diem allocations)
                if (!isAllocation) //We do not support nested allocation
                {
                    // Allocations are serialized by calling this method on each child with
                    // isAllocation true, so the child writes an Order attribute and skips this
                    // block, which keeps nesting to one level. A child that fails returns null,
                    // and XContainer.Add ignores null content, so that allocation is left out.
                    XElement allocationList = new XElement("Allocations");
                    int allocationOrder = 0;
                    foreach (Expense allocation in this.allocationList)
                    {
                        XElement allocationElement = allocation.CreateDocumentElement("ReceiptAllocation", true, allocationOrder++);
                        allocationList.Add(allocationElement);
                    }

                    DocumentElement.Add(allocationList);
                }                                

                if (IsPerDiem)
                {
                    // Per diem details are built with isAllocation false, so a detail gets no
                    // Order attribute and runs the Allocations block for its own allocationList,
                    // producing an Allocations child of its own.
                    XElement perDiemDetailList = new XElement("PerDiemDetails");
                    foreach (Expense perDiemDetail in this.detailList)
                    {
                        XElement perDiemDetailElement = perDiemDetail.CreateDocumentElement("PerDiemDetail", false);
                        perDiemDetailList.Add(perDiemDetailElement);
                    }

                    DocumentElement.Add(perDiemDetailList);
                }

                if (IsPerDiemDetail)
                {                    
                    // Each entry of perDiemDetailLocationList becomes a Destination with the
                    // country in DestinationCountryRegion and the key, formatted by
                    // DataStructure.FormatTime, as ArrivalTime, in the list's enumeration order.
                    XElement locationList = new XElement("Destinations");
                    foreach (KeyValuePair<TimeSpan, string> Day in perDiemDetailLocationList)
                    {
                        XElement location = new XElement("Destination");
                        string sArrivalTime = DataStructure.FormatTime(Day.Key);
                        location.SetAttributeValue("DestinationCountryRegion", Day.Value);
                        location.SetAttributeValue("ArrivalTime", sArrivalTime);                        
                        locationList.Add(location);
                    }

                    DocumentElement.Add(locationList);
                    locationList = null;
                }

                if (IsMileage)
                {                    
                    // Each route becomes a Dim child holding both the current and the Org values
                    // for distance, polyline and ferry distance.
                    XElement routeList = new XElement("DalrodexRoutes");
                    foreach (RouteDetail route in routeDetailList)
                    {
                        XElement routeElement = new XElement("Dim");
                        routeElement.SetAttributeValue("Distance", route.Distance);
                        routeElement.SetAttributeValue("Polyline", route.PolyLineData);
                        routeElement.SetAttributeValue("FerryDistance", route.FerryDistance);
                                                
                        routeElement.SetAttributeValue("OrgDistance", route.DistanceOrg);
                        routeElement.SetAttributeValue("OrgPolyline", route.PolyLineDataOrg);
                        routeElement.SetAttributeValue("OrgFerryDistance", route.FerryDistanceOrg);
                        
                        // Via points are joined with semicolons, so A, B and C give A;B;C; a null
                        // list yields an empty string, and the ViaPoints attribute is still
                        // present.
                        string viaPointStr = string.Empty;
                        if(route.ViaPoints != null)
                        {
                            string delimiter = string.Empty;
                            foreach(string viaPoint in route.ViaPoints)
                            {
                                viaPointStr = viaPointStr + delimiter + viaPoint;
                                delimiter = ";";
                            }
                        }
                        routeElement.SetAttributeValue("ViaPoints", viaPointStr);
                        routeList.Add(routeElement);
                        routeElement = null;
                    }

                    DocumentElement.Add(routeList);
                    routeList = null;
                }

                return DocumentElement;

            }
            catch (Exception)
            {
                // Returning null instead of rethrowing lets SaveLocalAsync skip the write; for an
                // allocation or detail child the element is dropped from the parent.
                return null;
            }            
        }

        /// <summary>
        /// Returns MapAttachment only when the path contains the route image marker and the record
        /// is mileage; any other combination, such as a marked path on a plain expense, gives
        /// OtherAttachment.
        /// </summary>
        private string GetAttachmentType(string imageFilePath)
        {
            if (!imageFilePath.Contains("#DalrodexRouteImage") || !IsMileage)
            {                
                return "OtherAttachment";

            }
            return "MapAttachment";
        }

        /// <summary>
        /// Records flagged Companyless are never written and get an already completed task. The
        /// root tag is Receipt with isAllocation false, so allocations appear as ReceiptAllocation
        /// children. When the element is null or Filename is empty nothing is written. Otherwise
        /// the task returned is the FileHelper.WriteTextAsync write of the whole XML text, so
        /// awaiting callers wait for the disk write.
        /// </summary>
        public Task SaveLocalAsync()
        {
            if (Companyless)
            {
                return Task.FromResult(true);                    
            }
            
            XElement DocumentElement = CreateDocumentElement("Receipt", false);
            if (DocumentElement != null)
            {
                string documentXmlString = DocumentElement.ToString(); //We are transforming the xml into a string
                DocumentElement = null;
                if(!string.IsNullOrEmpty(Filename))
                {
                    return FileHelper.WriteTextAsync(Filename, documentXmlString);                    
                }
            }
            return Task.FromResult(true);
        }
     
        /// <summary>
        /// Sets CurrencyCode from the currency found for the device location, running the location
        /// lookup only when no cached code exists. The value is then read from DataStructure
        /// whether or not that lookup succeeded. It keeps the code only if
        /// ValidateValueInLookupList accepts it against the CURRENCY lookup and the current
        /// reference values; otherwise CurrencyCode becomes empty. Any exception is swallowed,
        /// leaving CurrencyCode as it stood at the failure.
        /// </summary>
        async Task ParseDefaultValuesXml()
        {
            try
            {                
                if(string.IsNullOrEmpty(DataStructure.localCurrencyCodeFromLocation))
                {
                    await DataStructure.GetCurrencyCodeFromLocation();
                }
                CurrencyCode = DataStructure.LocalCurrencyCodeFromLocation; //If we have a cached value, then use this instead of using the error-prone webservice approch                    
                DataStructure.localCurrencyCodeIsUsed = true; //The currency will be used to base mileage claim calculations on, and the currency should not be changed by the user

                string currencyCaptionType = PrimaryFieldCodeValue("CURRENCY"); //If we have a specific field for currency codes the we need to validate the value 
                CurrencyCode = DataStructure.ValidateValueInLookupList(CurrencyCode, "CURRENCY", currencyCaptionType, GetReferenceValues("CurrencyCode")) ? CurrencyCode : string.Empty;
            }
            catch
            {                
            }
        }

        /// <summary>
        /// Runs the single-value insert for every field on the page of this RegistrationType;
        /// fields that do not qualify return unchanged inside InsertLookupValueIfOnlyOne.
        /// </summary>
        public void InsertLookupValuesIfOnlyOne()
        {
            foreach (FieldDefinition field in DataStructure.GetPageFields(RegistrationType))
            {                
                InsertLookupValueIfOnlyOne(field);
            }
        }

        /// <summary>
        /// Handles a change to the field named in CodeFieldHaveChanged. It finds the dependency
        /// rules whose FieldName is that field, and for every page field named as a
        /// ReferenceFieldName in those rules it tries to insert a single lookup value. Returns null
        /// when no field is marked changed or no dependency rules exist, otherwise the dependent
        /// fields, which may be an empty list. CodeFieldHaveChanged must be set before the call; it
        /// is reset to null after the search, but the quick exit leaves it untouched.
        /// </summary>
        public IList<FieldDefinition> InsertLookupValueIfOnlyOneForChangedField()
        {
            //Quick exit
            if (string.IsNullOrEmpty(CodeFieldHaveChanged) || !DataStructure.pageDependencyValues.Any()) //If the field/value is not contained in a dependency-relation, there is no need to look for a singe values to insert
                return null;
            
            List<DependencyDefinition> dependencies = null; 

            try
            {
                // A failing query is treated as having no dependencies, so the method then returns
                // an empty list.
                dependencies = DataStructure.pageDependencyValues.Where(x => x.FieldName == CodeFieldHaveChanged).ToList(); //CodeFieldHaveChanged is the field that have been changed                
            }
            catch
            {
                dependencies = null;
            }

            List<FieldDefinition> fieldList = new List<FieldDefinition>();
            if (dependencies != null && dependencies.Any())
            {
                foreach (FieldDefinition field in DataStructure.GetPageFields(RegistrationType)) // Find all other fields, that is depended on the field that have changed.
                {
                    if (dependencies.Any(x => x.ReferenceFieldName == field.FieldName))
                    {
                        fieldList.Add(field);
                        InsertLookupValueIfOnlyOne(field); //For each of these fields try inserting a single lookup value. filter determine what value to use and then the code will set a new value to the dependent field
                    }
                }
            }
            CodeFieldHaveChanged = null;//Just for safety reasons
            return fieldList;
        }

        /// <summary>
        /// Inserts a value only for fields of type 2 that are mandatory, or, on expenses, for the
        /// PAYMENT TYPE field when it is neither mandatory nor visible. It asks
        /// DataStructure.GetLookupValues for the entries allowed by the primary code value and
        /// reference values. It inserts only when exactly two come back and the first has the
        /// NoneValue id: for None plus X, X's id is stored through InsertFieldValue. One real entry
        /// without a blank, or two real entries, inserts nothing; exceptions are swallowed.
        /// </summary>
        private void InsertLookupValueIfOnlyOne(FieldDefinition field)
        {
            if (field.FieldType != 2)
                return;
            try
            {
                if(IsMandatory(field) || (IsExpense && field.FieldName == "PAYMENT TYPE" && !IsMandatory(field) && !FieldIsVisible(field)))//Inserting single lookup values for mandatory fields, payment fields is not however a mandatory field                    
                {
                    string fieldName = field.FieldName;
                    List<string[]> lookupEntryList = new List<string[]>();//A lookup list contains both ID and Value + possibly an empty entry (when not mandatory).
                    string codeValue = PrimaryFieldCodeValue(fieldName);
                    bool hasBlankValue;
                    DataStructure.GetLookupValues(lookupEntryList, fieldName, codeValue, out hasBlankValue, GetReferenceValues(fieldName));
                    if (lookupEntryList.Count() == 2 && lookupEntryList[0][0] == DalrodexResources.NoneValue) // two is right since the first entry is the blank value, and second entry containing real data - other pattern is used for attributes
                    {
                        InsertFieldValue(field.FieldName, lookupEntryList[1][0], field.FieldType);//InsertFieldValue store values in a shadow-DynField list                        
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the route at index to the front of both imageList and routeDetailList, keeping the
        /// rest in order: index 2 in a, b, c gives c, a, b. Index 0 or below changes nothing, not
        /// even AttachmentsIsChanged; an index past the end of one list leaves that list as it is,
        /// while AttachmentsIsChanged is still set.
        /// </summary>
        public async Task SetRouteIndex(int index)
        {
            if(index > 0)//The first route have another index than 0
            {
                AttachmentsIsChanged = true;
                if(index < imageList.Count())
                {
                    string route = imageList[index];
                    imageList.RemoveAt(index);
                    imageList.Insert(0, route);
                }
                
                if(routeDetailList != null && index < routeDetailList.Count())
                {
                    RouteDetail routeDetail = routeDetailList[index];
                    routeDetailList.RemoveAt(index);
                    routeDetailList.Insert(0, routeDetail);
                }                
            }
        }

        /// <summary>
        /// Decodes encoded polyline text into latitude,longitude strings with six decimals in
        /// invariant culture, then thins them to about 70 points joined with the | separator used
        /// in the static map path. Empty input throws ArgumentNullException, and the map methods
        /// below let it propagate to their callers.
        /// </summary>
        private async Task<string> DecodePolyline(string polylineData)
        {
            //Decode Polyline                        
            //https://developers.google.com/maps/documentation/utilities/polylinealgorithm
            if (String.IsNullOrEmpty(polylineData)) throw new ArgumentNullException("encodedPoints");

            char[] polylineChars = polylineData.ToCharArray();

            int index = 0;
            int currentLat = 0;
            int currentLng = 0;
            int next5bits;
            int sum;
            int shifter;
            string delimiter = String.Empty;
            string points = String.Empty;
            int insertCounter = 0;
            int maxNoOfPoints = 70;
            List<string> pointList = new List<string>();
            while (index < polylineChars.Length)
            {
                // calculate next latitude
                sum = 0;
                shifter = 0;
                do
                {
                    // Each character minus 63 gives six bits: the low five carry data, lowest
                    // group first, and the 32 bit marks that another character follows.
                    next5bits = polylineChars[index++] - 63;
                    sum |= (next5bits & 31) << shifter;
                    shifter += 5;
                } while (next5bits >= 32 && index < polylineChars.Length);
                // Input that ends right after a latitude drops that incomplete point.
                if (index >= polylineChars.Length) break;
                // The lowest bit holds the sign: sum 4 decodes to 2, and sum 3 to -2 through the
                // bitwise complement. Each value is a delta added to the previous coordinate.
                currentLat += (sum & 1) == 1 ? ~(sum >> 1) : sum >> 1;

                //calculate next longitude
                sum = 0;
                shifter = 0;
                do
                {
                    next5bits = polylineChars[index++] - 63;
                    sum |= (next5bits & 31) << shifter;
                    shifter += 5;
                } while (next5bits >= 32 && index < polylineChars.Length);
                if (index >= polylineChars.Length && next5bits >= 32) break;
                currentLng += (sum & 1) == 1 ? ~(sum >> 1) : sum >> 1;
                // Coordinates are counted in units of 1e-5 degrees, so 5234567 becomes 52.345670
                // after division and formatting.
                double lat = Convert.ToDouble(currentLat) / 100000.0;
                double lng = Convert.ToDouble(currentLng) / 100000.0;                
                string point = lat.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + "," + lng.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
                pointList.Add(point);
            }

            await EncodeGeopoints(pointList);

            // Integer division sets the spacing. With 350 points pointInterval is 5; the counter
            // keeps one point, then skips while it climbs to 5 and resets, so points 0, 6, 12 and
            // so on are kept. Fewer than 70 points give 0, which keeps every point.
            int pointInterval = pointList.Count() / maxNoOfPoints; //Only every n'th point is used to keep the map url short
            foreach (string point in pointList)
            {
                if (insertCounter == 0 || pointInterval == 0)
                {
                    points += delimiter + point;
                    delimiter = "|";
                    insertCounter = insertCounter + 1;
                }
                else insertCounter = insertCounter == pointInterval ? 0 : insertCounter + 1;
            }

            // A non-zero counter appends the last decoded point after the loop; with 350 points
            // the loop's final kept point is 348, so point 349 is added here and the path reaches
            // the route's end.
            if (insertCounter != 0)
            {
                points += delimiter + pointList.Last();
            }

            return points;
        }

        /// <summary>
        /// Encodes latitude,longitude strings into the polyline format: each point is rounded to
        /// 1e-5 degree integers and written as the difference from the previous point, starting
        /// from 0,0.
        /// </summary>
        private async Task<string> EncodeGeopoints(IList<string> points)
        {
            var str = new StringBuilder();

            var encodeDiff = new Action<int>((diff) =>
            {
                // Shifting left and complementing negatives moves the sign into the lowest bit,
                // the inverse of the decode step: -2 becomes -4 and then 3.
                int shifted = diff << 1;
                if (diff < 0)
                    shifted = ~shifted;

                int rem = shifted;

                // Five bits are emitted per character, lowest group first, with 0x20 set on every
                // character except the last and 63 added to each; a value of 3 gives the single
                // character with code 66.
                while (rem >= 0x20)
                {
                    str.Append((char)((0x20 | (rem & 0x1f)) + 63));
                    rem >>= 5;
                }

                str.Append((char)(rem + 63));
            });

            int lastLat = 0;
            int lastLng = 0;

            foreach(string point in points)
            {
                char[] delimiter = {','};
                string[] latAndLng = point.Split(delimiter);
                double lat = Convert.ToDouble(latAndLng[0], CultureInfo.InvariantCulture);
                double lng = Convert.ToDouble(latAndLng[1], CultureInfo.InvariantCulture);

                // Rounding before the int cast matters: 1.000009 times 1e5 is 100000.9, which
                // rounds to 100001 instead of truncating to 100000.
                int latInt = (int)Math.Round(lat * 1E5);
                int lngInt = (int)Math.Round(lng * 1E5);

                encodeDiff(latInt - lastLat);
                encodeDiff(lngInt - lastLng);

                lastLat = latInt;
                lastLng = lngInt;
            }

            return str.ToString();
        }

        /// <summary>
        /// Builds a static map image for routeDetail. The decoded, thinned path is drawn as a line,
        /// the first and last path points get A and B markers when there are at least two, and each
        /// via point adds a blue marker. The URL gets the API key, is signed with the shared secret
        /// by WebServiceHelper.Sign, and is downloaded to a newly generated route filename as a
        /// MapAttachment, with addToList and imageIndex passed on to DownloadImagefileAsync.
        /// </summary>
        public async Task AddRouteMapToAttachments(RouteDetail routeDetail, IList<string> viaPoints, bool addToList = true, int imageIndex = -1)
        {
            string filename = GenerateMileageRouteFilename(false); 
            string routePoints = await DecodePolyline(routeDetail.PolyLineData);                     
            string[] routePointsList = routePoints.Split('|');            
            string staticMapApiUrl = @"https://maps.googleapis.com/maps/api/staticmap?size=1000x1000&format=jpg{0}&path=color:0x0000ff|weight:5|{1}{2}";
            string markersStr = string.Empty;
            if (routePointsList != null && routePointsList.Count() > 1)
            {
                // Split always yields at least one entry, so the count must exceed 1 for start and
                // end markers to sit on different points.
                int lastIndex = routePointsList.Count() - 1;
                markersStr = string.Format("&markers=color:green|label:A|{0}&markers=color:red|label:B|{1}", routePointsList[0], routePointsList[lastIndex]);
            }
            if (viaPoints != null && viaPoints.Any())
            {
                foreach (string viaPoint in viaPoints)
                {
                    markersStr = markersStr + "&markers=color:blue|" + viaPoint;
                }
            }
            // Placeholders are filled in order: {0} the markers, {1} the | separated path points,
            // {2} the key parameter.
            string staticMapApiUrlGenerated = string.Format(staticMapApiUrl, markersStr, routePoints, "&key=" + DataStructure.GoogleApiKey);

            string signedUrl = WebServiceHelper.Sign(staticMapApiUrlGenerated, DataStructure.GoogleStaticMapSecret);
            await DownloadImagefileAsync(signedUrl, filename, "MapAttachment", true, addToList, imageIndex, true);
        }

        /// <summary>
        /// Replaces the road-distance map for the current mileage polyline. It returns at once when
        /// mileagePolylineData is empty, builds the same A and B marker URL as
        /// AddRouteMapToAttachments without via markers, and downloads the image into imageList at
        /// index 0.
        /// </summary>
        public async Task SetDistanceMapAsAttachment()
        {
            if (string.IsNullOrEmpty(mileagePolylineData)) //No custom route is defined by the user, do not save the road-distance mileage calculation
            {
                return;
            }

            string filename = GenerateMileageRouteFilename(false);
            string routePoints = await DecodePolyline(mileagePolylineData);
            string[] routePointsList = routePoints.Split('|');
            string staticMapApiUrl = @"https://maps.googleapis.com/maps/api/staticmap?size=1000x1000&format=jpg{0}&path=color:0x0000ff|weight:5|{1}{2}";            
            string pointsStr = string.Empty;

            if (routePointsList != null && routePointsList.Count() > 1)
            {
                int lastIndex = routePointsList.Count() - 1;
                pointsStr = string.Format("&markers=color:green|label:A|{0}&markers=color:red|label:B|{1}", routePointsList[0], routePointsList[lastIndex]);                 
            }

            string staticMapApiUrlGenerated = string.Format(staticMapApiUrl, pointsStr, routePoints, "&key=" + DataStructure.GoogleApiKey);
            string signedUrl = WebServiceHelper.Sign(staticMapApiUrlGenerated, DataStructure.GoogleStaticMapSecret);

            // The old map is removed only when it is the sole image and a route image; its .jpg
            // and .thm files are deleted by bare filename before imageList is cleared. With other
            // attachments present nothing is deleted, and the new map goes in front of them.
            if(imageList.Count() == 1 && IsMileageRouteImage(imageList[0])) //There can only be one map image generated by this code. If one exists on on the image-list it need to be deleted first.
            {
                string filenameTmp = Path.GetFileName(imageList[0]);
                await FileHelper.DeleteFileAsync(filenameTmp + ".jpg");
                await FileHelper.DeleteFileAsync(filenameTmp + ".thm");
                imageList.Clear();
            }
            await DownloadImagefileAsync(signedUrl, filename, "MapAttachment", true, true, 0, true);//Insert the road-distance mileage caluculation at index 0 - the start of the image-list. 
        }

        /// <summary>
        /// Converts a distance string, parsed in invariant culture, into the unit chosen by
        /// DataStructure.DistanceUnit and formats it with the DISTANCE rules of FormatDoubleValue.
        /// Unit 0 divides by 1000, so 12500 gives 12.5; unit 1 divides by 1609.3; any other unit
        /// formats 0. Empty input or a parse or format failure returns an empty string.
        /// </summary>
        public string GetDistanceInLocalUnit(string distanceStr)
        {
            if(string.IsNullOrEmpty(distanceStr)) return string.Empty;
            try
            {
                double distance = Convert.ToDouble(distanceStr, CultureInfo.InvariantCulture);
                double distanceLocalUnitDbl = 0;                
                switch(DataStructure.DistanceUnit)
                {
                    case 0: //Km
                        distanceLocalUnitDbl = distance / 1000;
                        break;
                    case 1: 
                        distanceLocalUnitDbl = distance / 1609.3;
                        break;
                }
                return FormatDoubleValue("DISTANCE", distanceLocalUnitDbl, false, true, false); //parse the data as the FormatDoubleValue-function expects
            }
            catch
            {
            }
            return string.Empty;
        }
    }
}
