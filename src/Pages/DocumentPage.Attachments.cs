/*
 * Part of the document page that manages OCR field highlighting, applying a template expense,
 * mileage vehicle and distance values, and the attachment thumbnails (deleting them, moving them
 * to the quick list or to another document). Every method reads or changes the shared
 * DocumentExpense model and then mirrors the change into the matching DocumentPageElement found in
 * fieldStack, usually through GetElementField or a scan of fieldStack.Children. Deleting or moving
 * an attachment does not remove files at once: paths are queued in attachmentsToBeDeleted or
 * attachmentsToBeMoved for later handling. Several entry points are async void, so callers cannot
 * await them, and any exception they raise is not returned to the caller.
 */
#nullable enable
using ZennoRa.Custom_Controls;
using ZennoRa.Interface;
using Newtonsoft.Json;
using Microsoft.AppCenter.Crashes;
using static ZennoRa.Custom_Controls.DocumentFields.ToggleDetailLines;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter;
using Microsoft.Maui.Handlers;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    public partial class DocumentPage : ContentPage
    {
        /// <summary>
        /// Waits four seconds, then fades the OCR highlight on the element for the field. For an
        /// expense, the CURRENCY value lives inside the AMOUNT element, so the search uses AMOUNT
        /// while the fade still targets "CURRENCY". Each matching element adds its own sequential
        /// four-second wait, because the delay is awaited inside the loop.
        /// </summary>
        private async Task FadeOcrBackground(string fieldname)
        {
            bool isCurrencyField = false;
            if (DocumentExpense.IsExpense && fieldname == "CURRENCY")
            {
                isCurrencyField = true;
                fieldname = "AMOUNT";
            }

            // Only DocumentPageElement children can match; other views in the stack are skipped.
            foreach (IView docElem in fieldStack.Children)
            {
                if (docElem is DocumentPageElement && (docElem as DocumentPageElement).FieldName == fieldname)
                {
                    await Task.Delay(4000);
                    (docElem as DocumentPageElement).FadeOcrBackgroundIfVisible(isCurrencyField ? "CURRENCY" : fieldname);
                }
            }
        }

        /// <summary>
        /// Tells whether a field's stored Y coordinate lies within the scroll window from
        /// yScrollPos to yScrollPos plus the view height. Example: with yScrollPos 200 and height
        /// 600, a YCoordinateAmount of 500 is visible and 900 is not. A visible field has its
        /// coordinate reset to -1, so it counts as visible only once until the coordinate is stored
        /// again. Unknown field names and any exception both fall through to true.
        /// </summary>
        private bool IsFieldShownInScrollView(string fieldname)
        {
            try
            {
                // The view height is measured once and then cached; a stored 0.0 means "not
                // measured yet".
                scrollViewHeight = scrollViewHeight == 0.0 ? GetScrollViewHeight() : scrollViewHeight;
                double yScrollPosBottom = yScrollPos;
                double yScrollPosTop = yScrollPos + scrollViewHeight;
                bool fieldIsVisible = false;
                switch (fieldname)
                {
                    case "AMOUNT":
                        fieldIsVisible = (YCoordinateAmount >= yScrollPosBottom && YCoordinateAmount <= yScrollPosTop);
                        // -1 marks this field as handled, so it is not reported visible again.
                        YCoordinateAmount = fieldIsVisible ? -1 : YCoordinateAmount;
                        return fieldIsVisible;
                    case "CURRENCY":
                        fieldIsVisible = (YCoordinateCurrency >= yScrollPosBottom && YCoordinateCurrency <= yScrollPosTop);
                        YCoordinateCurrency = fieldIsVisible ? -1 : YCoordinateCurrency;
                        return fieldIsVisible;
                    case "DOCUMENT DATE":
                        fieldIsVisible = (YCoordinateDocumentDate >= yScrollPosBottom && YCoordinateDocumentDate <= yScrollPosTop);
                        YCoordinateDocumentDate = fieldIsVisible ? -1 : YCoordinateDocumentDate;
                        return fieldIsVisible;
                    case "DESCRIPTION":
                        fieldIsVisible = (YCoordinateDescription >= yScrollPosBottom && YCoordinateDescription <= yScrollPosTop);
                        YCoordinateDescription = fieldIsVisible ? -1 : YCoordinateDescription;
                        return fieldIsVisible;
                    case "COUNTRY/REGION":
                        // For this field and the three cases below, the lower bound is exclusive
                        // (>), while the first four cases include it.
                        fieldIsVisible = (YCoordinateCountry > yScrollPosBottom && YCoordinateCountry <= yScrollPosTop);
                        YCoordinateCountry = fieldIsVisible ? -1 : YCoordinateCountry;
                        return fieldIsVisible;
                    case "DISTANCE TRAVELED":
                        fieldIsVisible = (YCoordinateEsgDistance > yScrollPosBottom && YCoordinateEsgDistance <= yScrollPosTop);
                        YCoordinateEsgDistance = fieldIsVisible ? -1 : YCoordinateEsgDistance;
                        return fieldIsVisible;
                    case "ELECTRICITY KWH":
                        fieldIsVisible = (YCoordinateEsgElectricity > yScrollPosBottom && YCoordinateEsgElectricity <= yScrollPosTop);
                        YCoordinateEsgElectricity = fieldIsVisible ? -1 : YCoordinateEsgElectricity;
                        return fieldIsVisible;
                    case "FUEL QTY":
                    // Both fuel field names share the same stored coordinate.
                    case "FUEL LITERS":
                        fieldIsVisible = (YCoordinateEsgLitre > yScrollPosBottom && YCoordinateEsgLitre <= yScrollPosTop);
                        YCoordinateEsgLitre = fieldIsVisible ? -1 : YCoordinateEsgLitre;
                        return fieldIsVisible;
                }
            }
            catch 
            {
            }
            // Returning true here means an unlisted field, or a failure while measuring, is
            // treated as visible and gets faded at once.
            return true;
        }

        /// <summary>
        /// Colors the OCR background of a field, taking into account whether the field has a value.
        /// If the field is visible in the scroll window right now, it also starts the delayed fade.
        /// As in FadeOcrBackground, an expense CURRENCY is looked up in the AMOUNT element but
        /// colored and checked as "CURRENCY".
        /// </summary>
        private void SetOcrFieldBackgroundColor(string fieldname)
        {
            bool isCurrencyField = false;
            if (DocumentExpense.IsExpense && fieldname == "CURRENCY")
            {
                isCurrencyField = true;
                fieldname = "AMOUNT";
            }

            foreach (IView docElem in fieldStack.Children)
            {
                if (docElem is DocumentPageElement && (docElem as DocumentPageElement).FieldName == fieldname)
                {
                    (docElem as DocumentPageElement).SetOcrBackgrounColor(isCurrencyField ? "CURRENCY" : fieldname, HaveFieldValue(isCurrencyField ? "CURRENCY" : fieldname));
                    // IsFieldShownInScrollView resets the stored coordinate when it returns true.
                    // That keeps a later call for the same field from starting a second fade.
                    if (IsFieldShownInScrollView(isCurrencyField ? "CURRENCY" : fieldname))
                    {
                        // Fire-and-forget: the four-second fade runs on its own, so the loop and
                        // the caller do not wait for it.
                        _ = FadeOcrBackground(isCurrencyField ? "CURRENCY" : fieldname);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the values of a template expense into the current document and its on-screen
        /// fields, then logs a "TemplateApplied" analytics event tagged with the document type.
        /// Mileage addresses and distance, per diem fields, description, amount and currency,
        /// allocations, attendees and the dynamic fields are handled in that order. Each group is
        /// applied only when the template has data for it and the field is editable for the
        /// document's registration type.
        /// </summary>
        public async void SetTemplateValueFromTemplate(Expense templateDetails)
        {
            string documentType;
            int regType = DocumentExpense.RegistrationType;
            // Maps the registration type to a readable label for the analytics event only; any
            // value not listed is logged as "Not Defined".
            switch (regType)
            {
                case 2:
                    documentType = "Expense";
                    break;
                case 1:
                    documentType = "Mileage";
                    break;
                case 8:
                    documentType = "Per Diem";
                    break;
                case 4:
                    documentType = "Settlement";
                    break;
                default:
                    documentType = "Not Defined";
                    break;
            }
            var eventDescription = new Dictionary<string, string> { { "Document Type", documentType } };
            Analytics.TrackEvent("TemplateApplied", eventDescription);

            // True if the values from the Template will replace existing Values
            bool allowOverwriteExistingData = false;

            if (templateDetails.IsMileage)
            {
                // While allowOverwriteExistingData is false, a template address or distance is
                // copied only when the template has one, and it replaces whatever the document
                // holds.
                if (templateDetails.HaveFieldValue("FROM") || allowOverwriteExistingData)
                {
                    DocumentExpense.AddressFrom.CopyFrom(templateDetails.AddressFrom);
                    // The home-address flag is worked out again from the copied address rather
                    // than taken from the template, and FromHome is kept in step with it.
                    DocumentExpense.AddressFrom.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressFrom);
                    DocumentExpense.FromHome = DocumentExpense.AddressFrom.HomeAddress;
                    SetFieldValue("FROM", templateDetails.AddressFrom.AddressName, false, false);
                    fromAddressField.AddressIsHomeAddress = DocumentExpense.AddressFrom.HomeAddress || DocumentExpense.FromHome;
                }

                if (templateDetails.HaveFieldValue("TO") || allowOverwriteExistingData)
                {
                    DocumentExpense.AddressTo.CopyFrom(templateDetails.AddressTo);
                    DocumentExpense.AddressTo.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressTo);
                    DocumentExpense.ToHome = DocumentExpense.AddressTo.HomeAddress;
                    SetFieldValue("TO", templateDetails.AddressTo.AddressName, false, false);
                    toAddressField.AddressIsHomeAddress = DocumentExpense.AddressTo.HomeAddress || DocumentExpense.ToHome;
                }

                if (templateDetails.HaveFieldValue("DISTANCE") || allowOverwriteExistingData)
                {
                    DocumentExpense.Distance.CopyFrom(templateDetails.Distance);
                    SetFieldValue("DISTANCE", templateDetails.Distance.DistanceEntered, false, false);
                }

                // The old route details are cleared before the template's route images are copied
                // in. The validation counter is then zeroed and the attachment list is refreshed,
                // so the route shown matches the template addresses.
                await DocumentExpense.ClearMileageDetails(true);
                await DocumentExpense.CopyRouteImageFiles(templateDetails, false);
                DocumentExpense.AlternativeRoutesNeedValidate = 0;
                attachmentAndRouteControl.UpdateAttachmentList(false);

                // The from-address field is marked as assigned only when the template supplies
                // both a from and a to address name.
                if (!string.IsNullOrEmpty(templateDetails.AddressFrom.AddressName) && !string.IsNullOrEmpty(templateDetails.AddressTo.AddressName))
                {
                    if (fromAddressField != null)
                    {
                        fromAddressField.FieldIsAssigned(true);
                    }
                }
            }

            if (templateDetails.IsPerDiem)
            {
                // InsertTemplateValue skips each of these per diem fields when the template has no
                // value for it or the field is not editable.
                InsertTemplateValue("P-PER DIEM GROUP", templateDetails);
                InsertTemplateValue("P-DESCRIPTION", templateDetails);
                InsertTemplateValue("P-DESCRIPTION 2", templateDetails);
                InsertTemplateValue("P-DEST. COUNTRY/REG", templateDetails);
                InsertTemplateValue("P-DEP. COUNTRY/REG", templateDetails);
            }

            // Unlike the amount and the dynamic fields, description and the other fields inserted
            // this way replace a value already on the page, as long as the template has one.
            if (DataStructure.IsFieldEditable("DESCRIPTION", DocumentExpense.RegistrationType))
            {
                InsertTemplateValue("DESCRIPTION", templateDetails);
            }

            if (DataStructure.IsFieldEditable("DESCRIPTION 2", DocumentExpense.RegistrationType))
            {
                InsertTemplateValue("DESCRIPTION 2", templateDetails);
            }

            // Amount, currency and allocations come from the template only when the document is
            // not a bank transaction.
            if (!DocumentExpense.BankTransaction)
            {
                bool amountInserted = false;
                // The template amount is used only when the page's AMOUNT field is empty. Existing
                // allocation lines are then cleared, because they were split from the previous
                // amount.
                if (DataStructure.IsFieldEditable("AMOUNT", DocumentExpense.RegistrationType) && !HaveFieldValue("AMOUNT"))
                {
                    amountInserted = true;
                    InsertTemplateValue("AMOUNT", templateDetails);
                    if (DocumentExpense.HaveAllocations)
                    {
                        ClearAllocationLines();
                        UpdateAllocationView(false);
                    }
                }

                // Currency follows the template when the amount was just inserted, or when the
                // template has no amount at all, provided an AMOUNT element exists to hold it.
                if (amountInserted || string.IsNullOrEmpty(templateDetails.Amount))
                {
                    if (DataStructure.IsFieldEditable("CURRENCY", DocumentExpense.RegistrationType) && GetElementField("AMOUNT") != null)
                    {
                        InsertTemplateValue("CURRENCY", templateDetails);
                    }
                }

                // Template allocations are used only when the document has none. The allocation
                // definition and the field are rebuilt afterwards so the page shows the new lines.
                if (!DocumentExpense.allocationList.Any() || allowOverwriteExistingData)
                {
                    DocumentExpense.allocationList.Clear();
                    foreach (Expense allocation in templateDetails.allocationList)
                    {
                        DocumentExpense.allocationList.Add(allocation);
                    }
                    SetAllocationDefinition();
                    UpdateAllocationField();
                }
            }

            if (DataStructure.IsFieldEditable("COUNTRY/REGION", DocumentExpense.RegistrationType))
            {
                InsertTemplateValue("COUNTRY/REGION", templateDetails);
            }

            if (DataStructure.IsFieldEditable("EXPENSE TYPE", DocumentExpense.RegistrationType))
            {
                InsertTemplateValue("EXPENSE TYPE", templateDetails);
            }

            if (DataStructure.IsFieldEditable("PAYMENT TYPE", DocumentExpense.RegistrationType))
            {
                InsertTemplateValue("PAYMENT TYPE", templateDetails);
            }

            // Template attendees are appended only when the document has no attendees yet.
            if (!DocumentExpense.attendeeList.Any() || allowOverwriteExistingData)
            {
                foreach (AttendeeDetail attendee in templateDetails.attendeeList)
                {
                    DocumentExpense.attendeeList.Add(attendee);
                }
                UpdateAttendeeField();
            }

            // Dynamic fields are copied one by one. For a bank transaction, "CASH/PRIVATE CARD" is
            // never taken from the template.
            foreach (KeyValuePair<string, string> templFieldValue in templateDetails.dynFieldValues)
            {
                if (DataStructure.IsFieldEditable(templFieldValue.Key, DocumentExpense.RegistrationType))
                {
                    if ((DocumentExpense.BankTransaction && templFieldValue.Key != "CASH/PRIVATE CARD") || !DocumentExpense.BankTransaction)
                    {
                        // The page field is updated only when it had no value and the model
                        // accepted the value; if DocumentExpense.SetFieldValue returns false, the
                        // screen is left as is.
                        if ((!HaveFieldValue(templFieldValue.Key) || allowOverwriteExistingData) && DocumentExpense.SetFieldValue(templFieldValue.Key, templFieldValue.Value))
                        {
                            SetFieldValue(templFieldValue.Key, templFieldValue.Value, false, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one template value into the model, using the field's type from DataStructure, and
        /// then into the page element. Nothing happens when the template has no value for the field
        /// or the field is not editable for this registration type.
        /// </summary>
        private void InsertTemplateValue(string fieldName, Expense templateExpense)
        {
            if (templateExpense.HaveFieldValue(fieldName) && DataStructure.IsFieldEditable(fieldName, DocumentExpense.RegistrationType))
            {
                var value = templateExpense.GetFieldValue(fieldName);
                int fieldType = DataStructure.GetFieldType(fieldName);
                DocumentExpense.InsertFieldValue(fieldName, value, fieldType);
                SetFieldValue(fieldName, value, false, true);
            }
        }

        /// <summary>
        /// Shows the chosen vehicle registration in the "VEHICLE REG. NO." field; the resource
        /// NoneValue entry becomes an empty field. When EMVersionFrom900 is set, the field also
        /// gets the license plate lookup icon. If the page has no such field, nothing happens.
        /// </summary>
        public void SetCarRegistrationNumberField(CarRegistrationDescription carRegNo)
        {
            DocumentPageElement carRegNoField = GetElementField("VEHICLE REG. NO.");
            if (carRegNoField != null)
            {
                carRegNoField.Value = carRegNo.CarRegistrationNo == DalrodexResources.NoneValue ? string.Empty : carRegNo.CarRegistrationNo;
                if (DataStructure.EMVersionFrom900)
                {
                    var lookupIconSource = ImageSource.FromFile(DataStructure.GetLookupIconFilename("LicensePlate"));
                    carRegNoField.LookupIconImageSource(lookupIconSource);
                }
            }
        }

        /// <summary>
        /// Pre-fills the vehicle registration for a mileage document that is not a quick document,
        /// using the stored registrations file. A mandatory field with exactly one registration
        /// gets that registration, whether or not it is marked default. Otherwise the first
        /// registration marked DefaultSelection is used, and with no default the field is left
        /// unchanged.
        /// </summary>
        private async void SetCarRegistrationNumberFieldAtStartup()
        {
            if (DocumentExpense.IsMileage && !isQuickDocument)
            {
                DocumentPageElement carRegNoField = GetElementField("VEHICLE REG. NO.");
                if (carRegNoField != null)
                {
                    IList<CarRegistrationDescription> carRegistrationsList = await DataStructure.LoadCarRegistrationsFileAsync();
                    if (carRegNoField.IsMandatory && carRegistrationsList.Count == 1)
                    {
                        carRegNoField.Value = carRegistrationsList[0].CarRegistrationNo;
                    }
                    else
                    {
                        if (carRegistrationsList.Count > 0)
                        {
                            foreach (CarRegistrationDescription carRegNo in carRegistrationsList)
                            {
                                if (carRegNo.DefaultSelection)
                                {
                                    carRegNoField.Value = carRegNo.CarRegistrationNo;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the distance once both mileage addresses have details. addressTypeSearch 1 or 2
        /// uses the straight great-circle distance between the two locations, formatted to the
        /// field's maximum decimal places. A value of 3 uses the distance string returned by
        /// CreateRoutes. Any other value, such as the default 0, rebuilds the routes when the
        /// addresses changed and then refreshes the route and attachment controls.
        /// </summary>
        public async void SetDistanceField(int addressTypeSearch = 0)
        {
            if (!string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) &&
                !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails))
            {
                if (fromAddressField != null)
                {
                    fromAddressField.FieldIsAssigned(true);
                }

                if (addressTypeSearch == 1 || addressTypeSearch == 2)
                {
                    // Calculate Orthodromic distance
                    double calcDistance = DataStructure.CalculateAirportDistance(
                        DocumentExpense.AddressFrom.AddressLocation,
                        DocumentExpense.AddressTo.AddressLocation);

                    // A distance of zero or less leaves the field unchanged.
                    if (calcDistance > 0)
                    {
                        DocumentPageElement distanceField = GetElementField("DISTANCE TRAVELED");
                        if (distanceField != null)
                        {
                            int fieldDecimalPlaces = DocumentExpense.GetMaxDecimalPlaces("DISTANCE TRAVELED", false);
                            distanceField.Value = DataStructure.FormatDouble(calcDistance, fieldDecimalPlaces, false, App.AppNumberCultureInfo);
                        }
                    }
                }
                else if (addressTypeSearch == 2)
                {
                    string calculatedTollDistance = await DocumentExpense.CreateRoutes(true, addressTypeSearch); // route_v900: Create new route(s)

                    if (!string.IsNullOrEmpty(calculatedTollDistance))
                    {
                        DocumentPageElement distanceField = GetElementField("DISTANCE TRAVELED");
                        if (distanceField != null)
                        {
                            DocumentExpense.GetMaxDecimalPlaces("DISTANCE TRAVELED", false);
                            distanceField.Value = calculatedTollDistance;
                        }
                    }
                }
                else if (addressTypeSearch == 3)
                {
                    string routeTollDistance = await DocumentExpense.CreateRoutes(true, addressTypeSearch); // route_v900: Create new route(s)

                    // An empty result from CreateRoutes leaves the distance field unchanged.
                    if (!string.IsNullOrEmpty(routeTollDistance))
                    {
                        DocumentPageElement distanceField = GetElementField("DISTANCE TRAVELED");
                        if (distanceField != null)
                        {
                            DocumentExpense.GetMaxDecimalPlaces("DISTANCE TRAVELED", false);
                            distanceField.Value = routeTollDistance;
                        }
                    }
                }
                else
                {
                    // Routes are built again only when an address changed and the page can be
                    // edited. Otherwise the existing distance and routes are kept.
                    if (DocumentExpense.mileageAddressIsChanged && AllowEdit)
                    {
                        // The processing indicator shows and the distance field is disabled while
                        // routes are built. This stops the user from editing a distance that is
                        // about to be replaced.
                        attachmentAndRouteControl.SetAttachmentProcessing(true, true);
                        DistanceField = string.Empty;
                        distanceField.IsEnabled = false;
                        // If Mileage addresses has been updated, recalculate distance
                        await DocumentExpense.ClearExistingRouteDetails();
                        string calucatedDistance = await DocumentExpense.CreateRoutes(true, addressTypeSearch); // route_v900: Create new route(s)
                        // The local-currency amount is reset to "0" after a route rebuild.
                        DocumentExpense.AmountLCY = "0";
                        // CreateRoutes returns "-1" when the from address could not be resolved
                        // and "-2" for the to address. Either code leaves the measured distance
                        // empty.
                        DocumentExpense.Distance.DistanceMeasured = calucatedDistance == "-1" || calucatedDistance == "-2" ? string.Empty : calucatedDistance;
                        // The field goes back to its own enabled state, not just to enabled.
                        distanceField.IsEnabled = distanceField.ElementIsEnabled;
                        DocumentExpense.Distance.DistanceEntered = DocumentExpense.Distance.DistanceMeasured;

                        // The error alert names whichever address failed. Only a successful route
                        // calculation attaches the route map.
                        if (calucatedDistance == "-1")
                        {
                            string errorMessage = string.Format(DalrodexResources.RouteDetail_NotGoogleAddress_Err, DocumentExpense.AddressFrom.AddressDetails);
                            await DisplayAlert(CurrentPageTitle, errorMessage, DalrodexResources.Message_OK);
                        }
                        else if (calucatedDistance == "-2")
                        {
                            string errorMessage = string.Format(DalrodexResources.RouteDetail_NotGoogleAddress_Err, DocumentExpense.AddressTo.AddressDetails);
                            await DisplayAlert(CurrentPageTitle, errorMessage, DalrodexResources.Message_OK);
                        }
                        else
                        {
                            await SetDistanceMap();
                        }
                    }
                    else
                    {
                        // Called with setMap false, so no map attachment is created when the
                        // addresses did not change.
                        await SetDistanceMap(false);
                    }

                    // A user-entered distance takes priority; the measured distance fills it only
                    // when nothing was entered.
                    if (string.IsNullOrEmpty(DocumentExpense.Distance.DistanceEntered))
                    {
                        DocumentExpense.Distance.DistanceEntered = DocumentExpense.Distance.DistanceMeasured;
                    }

                    // The route count shown is zero when the page is read-only or when no routes
                    // exist.
                    int routeNo = DocumentExpense.routeDetailList != null && DocumentExpense.routeDetailList.Any() && AllowEdit ? DocumentExpense.routeDetailList.Count() : 0;
                    DistanceField = DocumentExpense.Distance.DistanceEntered;
                    attachmentAndRouteControl.SetAttachmentProcessing(false, true);
                    attachmentAndRouteControl.UpdateRoute(routeNo, true);
                    // Clearing the flag means the next call does not rebuild routes unless an
                    // address changes again.
                    DocumentExpense.mileageAddressIsChanged = false;
                }
            }
        }

        /// <summary>
        /// Attaches the route map to the document, but only when both addresses have details and
        /// setMap is true.
        /// </summary>
        private async Task SetDistanceMap(bool setMap = true)
        {
            if (!string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) &&
                !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails))
            {
                if (setMap)
                {
                    await DocumentExpense.SetDistanceMapAsAttachment();
                }
            }
        }

        /// <summary>
        /// Shows the actions for a long-pressed attachment; route images get no menu. The thumbnail
        /// is dimmed to 0.3 opacity while the action sheet is open and restored afterwards. Delete
        /// asks for confirmation first. Moving to the quick list copies the file there and then
        /// removes the attachment without queuing its file for deletion.
        /// </summary>
        public async void LongPressAttachment(ThumpnailAttachment attachment)
        {
            if (!attachment.IsRouteImage)
            {
                attachment.Opacity = 0.3;
                string[] buttons;
                List<string> buttonList = new List<string>();
                _ = Path.GetFileName(attachment.ImageCellSource);
                string pdfExtension = string.IsNullOrEmpty(attachment.PDFDocumentPath) ? string.Empty : Path.GetExtension(attachment.PDFDocumentPath);
                // Moving to the quick list is offered for images (no PDF path) and for documents
                // whose file name DataStructure.IsAllowedDocumentFile accepts. Delete is always
                // offered.
                if (string.IsNullOrEmpty(attachment.PDFDocumentPath) || (!string.IsNullOrEmpty(pdfExtension) && DataStructure.IsAllowedDocumentFile(Path.GetFileName(attachment.PDFDocumentPath))))
                {
                    buttonList.Add(DalrodexResources.Attachment_MoveAttachmentToQuickList_Title);
                }
                buttonList.Add(DalrodexResources.Attachment_DeleteAttachment_Title);

                buttons = buttonList.ToArray();
                var action = await DisplayActionSheet(null, DalrodexResources.MessageConfirm_Cancel, null, buttons);
                attachment.Opacity = 1;
                // Deletion needs two steps: the action sheet choice and then a Yes in the
                // confirmation dialog.
                bool delete = action == DalrodexResources.Attachment_DeleteAttachment_Title;
                if (delete)
                {
                    delete = await DisplayAlert(CurrentPageTitle, DalrodexResources.DeleteImage_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                }
                if (delete)
                {
                    DeleteAttachment(attachment);
                }
                else if (action == DalrodexResources.Attachment_MoveAttachmentToQuickList_Title)
                {
                    // The progress indicator stays on while the file is copied to the quick list
                    // and the attachment is removed.
                    documentPageContent.IsProgressing = true;
                    await MoveAttachmentToSavedList(attachment);
                    if (attachmentAndRouteControl != null)
                    {
                        attachmentAndRouteControl.RemoveAttachmentFromList(attachment);
                        // movedToSavedList true keeps the source file out of
                        // attachmentsToBeDeleted, because its content now lives in the quick list.
                        DeleteAttachment(attachment, true);
                    }
                    documentPageContent.IsProgressing = false;
                }
                else if (action == "Move to document")
                {
                    await MoveAttachmentToDocument(attachment);
                }
            }
        }

        /// <summary>
        /// Returns true when some quick-list entry with the same thumbnail file name is currently
        /// selected; a null attachment gives false.
        /// </summary>
        private bool IsAttachmentSelectedFromQuickList(ThumpnailAttachment attachment)
        {
            if (attachment != null)
            {
                string thmFilename = Path.GetFileName(attachment.ImageCellSource);
                foreach (QuickImageDescription quickImageDescription in quickImageHandler.quickImageSelectionList)
                {
                    if (quickImageDescription.ThmbnailFilename == thmFilename && quickImageDescription.ImageSelected)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unselects every selected quick-list entry whose thumbnail file name matches the
        /// attachment. This keeps the quick list from still showing a removed attachment as
        /// selected.
        /// </summary>
        private void DeselectAttachmentFromQuickList(ThumpnailAttachment attachment)
        {
            string thmFilename = Path.GetFileName(attachment.ImageCellSource);
            foreach (QuickImageDescription quickImageDescription in quickImageHandler.quickImageSelectionList)
            {
                if (quickImageDescription.ThmbnailFilename == thmFilename && quickImageDescription.ImageSelected)
                {
                    quickImageDescription.ImageSelected = false;
                }
            }
        }

        /// <summary>
        /// Decides, ignoring case, whether an attachment is the file the OCR provider ID belongs
        /// to. The extensions must be equal and the attachment base name must end with the OCR base
        /// name. For images, attachmentFilename is passed without an extension and ".jpg" is
        /// assumed. Example: "Doc_receipt1.pdf" and "receipt1.pdf" give ".PDF" twice, and
        /// "DOC_RECEIPT1" ends with "RECEIPT1", so the result is true.
        /// </summary>
        private bool AttachmentAndOcrProviderFilenameTheSame(string attachmentFilename, string ocrProviderFilename, bool isImageFile)
        {
            bool theSame;
            // An empty OCR file name has an empty extension, which never equals ".jpg", so an
            // image never matches it.
            string attachmentFileExtension = isImageFile ? ".jpg" : Path.GetExtension(attachmentFilename);
            string ocrProviderFileExtension = Path.GetExtension(ocrProviderFilename);
            string attachmentFileNameWithoutPDF = isImageFile ? attachmentFilename : Path.GetFileNameWithoutExtension(attachmentFilename);
            string ocrProviderFileNameWithoutPDF = Path.GetFileNameWithoutExtension(ocrProviderFilename);
            theSame = attachmentFileExtension.ToUpper() == ocrProviderFileExtension.ToUpper() && attachmentFileNameWithoutPDF.ToUpper().EndsWith(ocrProviderFileNameWithoutPDF.ToUpper());
            if (!theSame)   // Check for file prefix
            {
                // Second try with the dots removed from the OCR base name. Example: OCR
                // "rec.eipt.pdf" becomes "receipt", which "x_receipt" ends with.
                string renamedOcrProviderFileNameWithoutPDF = ocrProviderFileNameWithoutPDF.Replace(".", string.Empty);
                theSame = attachmentFileExtension.ToUpper() == ocrProviderFileExtension.ToUpper() && attachmentFileNameWithoutPDF.ToUpper().EndsWith(renamedOcrProviderFileNameWithoutPDF.ToUpper());
            }
            return theSame;
        }

        /// <summary>
        /// Removes an attachment from the attachments control and from the model, and marks the
        /// document as changed. If the attachment is the file the OCR provider ID came from, the
        /// OCR ID and file name are cleared. Unless the attachment was moved to the saved list, its
        /// path is queued in attachmentsToBeDeleted for later removal.
        /// </summary>
        public void DeleteAttachment(ThumpnailAttachment attachment, bool movedToSavedList = false)
        {
            // First throws if fieldStack holds no AttachmentsControl, so this method needs a page
            // that contains one.
            IView attachmentPanel = fieldStack.Children.First(x => x is AttachmentsControl);
            string thumbnailFilename = attachment.ImageCellSource;
            string pdfFilename = attachment.PDFDocumentPath;
            if (attachmentPanel is AttachmentsControl)
            {

                // Checking if attachment/PDF is selected from quick list if so unselect attachment in quick list
                DeselectAttachmentFromQuickList(attachment);
                (attachmentPanel as AttachmentsControl).RemoveAttachmentFromList(attachment);
                DocumentDataIsChanged = true;
                // A PDF attachment is keyed by its document path; an image attachment is keyed by
                // its thumbnail path with the extension removed.
                if (!string.IsNullOrEmpty(pdfFilename))
                {
                    string curAttachmentFile = Path.GetFileName(pdfFilename);
                    string ocrAttachmentFile = string.IsNullOrEmpty(DocumentExpense.OcrProviderIdFileName) ? string.Empty : Path.GetFileName(DocumentExpense.OcrProviderIdFileName);
                    if (AttachmentAndOcrProviderFilenameTheSame(curAttachmentFile, ocrAttachmentFile, false))
                    {
                        DocumentExpense.OcrProviderId = string.Empty;
                        DocumentExpense.OcrProviderIdFileName = string.Empty;
                    }
                    DocumentExpense.ClearImage(pdfFilename);
                    if (!movedToSavedList)
                    {
                        attachmentsToBeDeleted.Add(pdfFilename);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(thumbnailFilename))
                    {
                        string curAttachmentFile = string.IsNullOrEmpty(thumbnailFilename) ? string.Empty : Path.GetFileNameWithoutExtension(thumbnailFilename);
                        string ocrAttachmentFile = string.IsNullOrEmpty(DocumentExpense.OcrProviderIdFileName) ? string.Empty : Path.GetFileName(DocumentExpense.OcrProviderIdFileName);
                        if (AttachmentAndOcrProviderFilenameTheSame(curAttachmentFile, ocrAttachmentFile, true))
                        {
                            DocumentExpense.OcrProviderId = string.Empty;
                            DocumentExpense.OcrProviderIdFileName = string.Empty;
                        }
                        // Removes the extension to get the base path used for the image. Example:
                        // "/data/img1.thm" becomes "/data/img1". When no extension is found, the
                        // path is used unchanged.
                        int extentionPos = thumbnailFilename.IndexOf(Path.GetExtension(thumbnailFilename));
                        string renameFilename = extentionPos > 0 ? thumbnailFilename.Remove(extentionPos) : thumbnailFilename;
                        DocumentExpense.ClearImage(renameFilename);
                        if (!movedToSavedList)
                        {
                            attachmentsToBeDeleted.Add(renameFilename);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets up IncomingFileHandler with the attachment's full file and opens the page for
        /// choosing another document to move it to. For an image, each allowed image extension is
        /// tried in place of ".thm" until a stored file exists. If none is found, the name and path
        /// stay null and no page is opened.
        /// </summary>
        private async Task MoveAttachmentToDocument(ThumpnailAttachment attachment)
        {
            string? sourceFilePath = string.Empty;
            string? sourceFilename = string.Empty;
            if (string.IsNullOrEmpty(attachment.PDFDocumentPath))
            {
                sourceFilePath = null;
                sourceFilename = null;
                // It is an image
                foreach (string extension in DataStructure.AllowedImageExtensionList)
                {
                    sourceFilePath = attachment.ImageCellSource.Replace(".thm", extension);
                    sourceFilename = Path.GetFileName(sourceFilePath);
                    // Existence is checked by file name only; the full path then comes from
                    // FileHelper.GetFilePath.
                    if (FileHelper.ExistsAsync(sourceFilename))
                    {
                        sourceFilePath = FileHelper.GetFilePath(sourceFilename);
                        break;
                    }
                    // Reset on each miss so that a failed search leaves both values null.
                    sourceFilename = null;
                    sourceFilePath = null;
                }
                IncomingFileHandler.IncomingFilename = sourceFilename;
                IncomingFileHandler.IncomingFilepath = sourceFilePath;
            }
            else
            {
                // It is a PDF
                IncomingFileHandler.IncomingFilepath = attachment.PDFDocumentPath;
                IncomingFileHandler.IncomingFilename = Path.GetFileName(attachment.PDFDocumentPath);
            }

            if (!string.IsNullOrEmpty(IncomingFileHandler.IncomingFilepath) && !string.IsNullOrEmpty(IncomingFileHandler.IncomingFilename))
            {
                await Navigation.PushAsync(new IncomingFileSelectExistingExpense(DataStructure.DocumentSelectionType.MoveToDocument));
            }
        }

        /// <summary>
        /// Adds the attachment's file to the quick (saved) list. If a file with the same name is
        /// already listed, only its selection is cleared. Otherwise the full image (the thumbnail
        /// base name plus ".jpg") or the full document is read and saved under a newly generated
        /// name, and that name is recorded in attachmentsToBeMoved. The quick list file list is
        /// rebuilt afterwards and the action buttons are hidden.
        /// </summary>
        private async Task MoveAttachmentToSavedList(ThumpnailAttachment attachment)
        {
            // Check if image already exists
            bool isImage = string.IsNullOrEmpty(attachment.PDFDocumentPath);
            string filename = isImage ? Path.GetFileName(attachment.ImageCellSource) : Path.GetFileName(attachment.PDFDocumentPath);
            if (quickImageHandler.QuickImageExistsInList(filename))
            {
                quickImageHandler.SetFileSelection(filename, false);
            }
            else
            {
                if (isImage)
                {
                    // Check if full image exists
                    string curAttachmentFile = Path.GetFileNameWithoutExtension(attachment.ImageCellSource);
                    // If the full-size image file is missing, nothing is copied, but the list is
                    // still rebuilt below.
                    if (FileHelper.ExistsAsync(curAttachmentFile + ".jpg"))
                    {
                        byte[] imageBytes = await FileHelper.ReadImagefileAsync(curAttachmentFile + ".jpg", false);
                        string newFilename = DataStructure.GenerateImageFilename();
                        await quickImageHandler.CreateImage(imageBytes, newFilename, string.Empty, string.Empty, false);
                        attachmentsToBeMoved.Add(newFilename);
                    }
                }
                else
                {
                    // Check if full document exists
                    if (FileHelper.ExistsAsync(filename))
                    {
                        byte[] documentBytes = await FileHelper.ReadImagefileAsync(filename, false);   // filename includes extension
                        string newFilename = DataStructure.GenerateNewDocumentFilename(filename);
                        await quickImageHandler.CreateDocument(documentBytes, newFilename, string.Empty, string.Empty);
                        attachmentsToBeMoved.Add(newFilename);
                    }
                }
            }
            await quickImageHandler.CreateQuickImageFileList(true, false, false);
            SetQuickImageActionButtonVisibility(false);
        }

        /// <summary>
        /// Recalculates each field element's visibility from its definition. When the document has
        /// allocations and the detail lines are hidden, visibility is left as it is, so fields stay
        /// hidden until the detail lines are shown.
        /// </summary>
        public void UpdateVisibilityForDocumentFields()
        {
            bool detailVisible = (toggleDetailLines != null && toggleDetailLines.FieldsVisible);
            foreach (IView docElem in fieldStack.Children)
            {
                if (docElem is DocumentPageElement)
                {
                    if (!DocumentExpense.HaveAllocations || detailVisible)
                    {
                        (docElem as DocumentPageElement).FieldIsVisible = DocumentExpense.FieldIsVisible((docElem as DocumentPageElement).FieldDefinition);
                    }
                }
            }
        }

        /// <summary>
        /// This and the two helpers below return false when the page has no such field, as well as
        /// when its value is empty.
        /// </summary>
        private bool DescriptionFieldHaveValue()
        {
            DocumentPageElement descriptionField = GetElementField("DESCRIPTION");
            return descriptionField != null && !string.IsNullOrEmpty(descriptionField.Value);
        }

        private bool AmountFieldHaveValue()
        {
            DocumentPageElement amountField = GetElementField("AMOUNT");
            return amountField != null && !string.IsNullOrEmpty(amountField.Value);
        }

        public bool PerDiemDepartureLocationHaveValue()
        {
            DocumentPageElement perDiemDepartureLocation = GetElementField("P-DEP. COUNTRY/REG");
            return perDiemDepartureLocation != null && !string.IsNullOrEmpty(perDiemDepartureLocation.Value);
        }

        /// <summary>
        /// Checks that both the merge source and the current document are the latest stored
        /// versions. A new, unsaved document counts as up to date without a lookup. Both checks
        /// always run, one after the other, before the results are combined.
        /// </summary>
        private async Task<bool> MergeDocumentsAreUpToDate()
        {
            bool newMergingExpense = MergeExpense.NewMergingExpense;
            if (!newMergingExpense)
            {
                newMergingExpense = await App.ExpensesFolder.DocumentIsLatestVersion(MergeExpense);
            }
            bool mergeExpenseIsUpToDate = newMergingExpense;
            bool currentExpenseIsUpToDate = NewDocument;
            if (!currentExpenseIsUpToDate)
            {
                currentExpenseIsUpToDate = await App.ExpensesFolder.DocumentIsLatestVersion(DocumentExpense);
            }

            return mergeExpenseIsUpToDate && currentExpenseIsUpToDate;
        }
    }
}
