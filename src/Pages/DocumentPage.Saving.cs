/*
 * Handles the save flow of the document page and the helpers around it. SaveDocument checks a
 * running smart scan and an outdated merge, then syncs quick images and attachments. It may hand
 * the document to a settlement or offer mileage return or via copies, and it checks the settlement
 * date range. It then writes DocumentExpense locally and either queues it for upload or inserts it
 * into the expenses folder, before closing the page or keeping it open for settlements. The other
 * members find field elements on fieldStack by FieldName, push expense values back into field
 * controls, turn quick images into attachments, resolve mileage addresses from stored GPS
 * locations, and show or hide the local-currency amount field. All of them share DocumentExpense
 * and the documentPageContent.IsProgressing progress flag.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.Resx;
using ExifLib;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using System.Data;
using File = System.IO.File;
using Path = System.IO.Path;
using static ZennoRa.Custom_Controls.CompanyDescription;
using static ZennoRa.Custom_Controls.DocumentFields.AllocationSelectControl;

namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    /// <summary>
    /// Runs the full save. The progress flag is set at the start and cleared again on paths that
    /// stay on the page without saving. For a settlement with pending pre-approval it is left
    /// running while the page stays open.
    /// </summary>
    private async Task SaveDocument()
    {
        // While a smart scan is running, the user is asked to confirm. A Yes answer returns
        // without saving anything. A No answer carries on with the save.
        if (IsSmartScanProcessing)
        {
            bool answer = await DisplayAlert("AI Receipt Scanner", DalrodexResources.SmartScan_CancelSmartScanProcess_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            if (answer)
                return;
        }
        // Saving offline is allowed; only an analytics event records that it happened.
        if (!DataStructure.IsConnected)
        {
            Analytics.TrackEvent("NoInternet_SaveDocument");
        }
        // Puts DocumentVersionNo back to the value held in documentVersionNumberStart before
        // anything is written.
        DocumentExpense.DocumentVersionNo = documentVersionNumberStart;
        documentPageContent.IsProgressing = true;
        // Becomes true when AddDocumentToSettlement handled the document. The main save branch is
        // then skipped and the page is not closed at the end.
        bool docIsCreatedFromSettelment = false;
        // A merged expense whose source documents are no longer up to date is not saved. The user
        // is told a newer version exists online, the merge is dropped and the page is cancelled.
        if (DocumentExpense.IsExpense && !DocumentExpense.IsAllocation &&
            MergeExpense != null && !await MergeDocumentsAreUpToDate())
        {
            await DisplayAlert(CurrentPageTitle, DalrodexResources.SyncInfo_NewerVersionInOnline_Err, DalrodexResources.Message_OK);
            MergeExpense = null;
            documentPageContent.IsProgressing = false;
            await CancelDocumentPage(true);
            return;
        }
        // Quick images and attachments are synced before any save branch, so the expense's image
        // list matches the current attachments when it is written.
        await quickImageHandler.SyncImagesWithNoGuid();
        await quickImageHandler.UpdateQuickImageFiles();
        await UpdateAttachmentList();
        UpdateParentSettlementDocumentIndicator();
        UpdateAccommodationTypeIfChanged();
        DocumentExpense.SetPerDiemDetailIsChanged();
        DocumentExpense.ExpenseLineDescription = DocumentExpense.PerDiemDetailDescription;
        DocumentExpense.ExpenseCellDataline2 = string.Empty;
        DocumentExpense.ValueUnitCaption = string.Empty;
        // Tells the start page to reload its open-document list the next time it is shown.
        App.ExpensesFolder.startPageMessageInfo.RefreshOpenDocumentList = true;
        // When settlements are required, an editable expense, mileage or per diem document is
        // offered to a settlement. This applies only to a standalone document that is not already
        // in one and is not an allocation, template or quick document.
        if (AllowEdit && !DocumentExpense.BelongsToSettlement &&
            DataStructure.OnlyUseSettlement && (DocumentExpense.IsExpense ||
            DocumentExpense.IsMileage || DocumentExpense.IsPerDiem) &&
            !DocumentExpense.IsAllocation && !IsTemplateDocument && !isQuickDocument)
            docIsCreatedFromSettelment = await AddDocumentToSettlement();
        // Allocations only clear their submit-error and completed-image markers. They skip the
        // main save branch and are closed by the final else branch.
        if (DocumentExpense.IsAllocation)
        {
            DocumentExpense.HaveSubmitError = 0;
            DocumentExpense.CompletedTypeImage = null;
        }
        // The main save branch runs only when no settlement took over and the document is neither
        // an allocation nor a per diem detail line.
        if (!docIsCreatedFromSettelment && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail)
        {
            // Holds the mileage choice. 0 creates a return trip, 1 creates a via leg and 3
            // cancels. Choosing submit, or any answer matching none of the options, leaves it at
            // -1 and saves normally.
            int actionRet = -1;
            Expense returnMileage = null;
            bool saveExpense = true;
            if (DocumentExpense.IsMileage)
            {
                string createReturnStr = DalrodexResources.MileageSaveAction_CreateReturn;
                string createViaStr = DalrodexResources.MileageSaveAction_CreateVia;
                string submitStr = DalrodexResources.MileageSaveAction_Submit;
                // Example: picking the via option sets actionRet to 1, so a via copy is created
                // and then the current mileage is still saved.
                var answer = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, createReturnStr, createViaStr, submitStr);
                if (answer == createReturnStr)
                { actionRet = 0; }
                else if (answer == createViaStr)
                { actionRet = 1; }
                else if (answer == DalrodexResources.MileageSubmitAction_Cancel)
                { actionRet = 3; }
                if (actionRet == 0)
                {
                    documentPageContent.IsProgressing = true;
                    // The new document's file name is built from the UTC time to the millisecond,
                    // so two copies made in quick succession still get distinct names.
                    string fileName = $"{DateTime.UtcNow.ToString("Exp_yyyyMMddHHmmssfff")}.expense";
                    // The return copy is built from the current mileage and gets copies of its
                    // route image files. It is saved locally and inserted into the expenses folder
                    // before the current document itself is saved.
                    returnMileage = new Expense(DocumentExpense, fileName, true, true);
                    await returnMileage.CopyRouteImageFiles(DocumentExpense, false);
                    await returnMileage.SaveLocalAsync();
                    await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
                }
                else if (actionRet == 1)
                {
                    documentPageContent.IsProgressing = true;
                    string fileName = $"{DateTime.UtcNow.ToString("Exp_yyyyMMddHHmmssfff")}.expense";
                    // The via copy starts from the current mileage but has its destination,
                    // to-home flag, distance, route details and images cleared. It is saved and
                    // inserted like the return copy.
                    returnMileage = new Expense(DocumentExpense, fileName, true, true);
                    returnMileage.AddressTo.Clear();
                    returnMileage.ToHome = false;
                    returnMileage.Distance.Clear();
                    returnMileage.routeDetailList.Clear();
                    returnMileage.imageList.Clear();
                    await returnMileage.SaveLocalAsync();
                    await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
                }
                else if (actionRet == 3)
                {
                    // Cancel saves nothing. It stops the progress indicator and collapses the
                    // submit control so the user stays on the page.
                    documentPageContent.IsProgressing = false;
                    saveExpense = false;
                    submitControl.SetToMinimum();
                }
            }
            if (DocumentExpense.IsExpense)
            {
                // For expenses, a change of amount on a settlement expense is reported before the
                // range check below.
                NotifyIfAmountIsChangedForSettlementExpense();
            }
            if (DocumentExpense.IsExpense || DocumentExpense.IsMileage || DocumentExpense.IsPerDiem)
            {
                // A settlement member is checked against the settlement's date range only when
                // SettlementRangeNeedValidation is set. When it falls outside, the user's Yes or
                // No decides whether saving continues.
                if (DocumentExpense.BelongsToSettlement && SettlementRangeNeedValidation)
                {
                    Guid settlementGuid = DocumentExpense.SettlementGuid;
                    if (!App.ExpensesFolder.DocumentWihtinSettlementRange(DocumentExpense, settlementGuid))
                    {
                        bool answer = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_DocumentNotInRange_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                        saveExpense = answer;
                    }
                }
            }
            // An active error message blocks the save even after the user confirmed the range
            // question.
            if (ErrorMessageIsActive)
                saveExpense = false;
            if (saveExpense)
            {
                documentPageContent.IsProgressing = true;
                // A settlement's start and end dates are recalculated from its documents before it
                // is written.
                if (DocumentExpense.IsSettlement)
                {
                    await App.ExpensesFolder.FindStartAndEndDatesForSettlementDocuments(DocumentExpense);
                }
                // The return or via copy opens on a new page inserted beneath this one, so closing
                // this page reveals the copy for editing.
                if (actionRet == 0 || actionRet == 1)
                {
                    if (returnMileage != null)
                    {
                        Navigation.InsertPageBefore(new DocumentPage(returnMileage, true, false,
                            false, false, null), this);
                    }
                }
                // A changed expense amount makes the stored local-currency amount outdated, so it
                // is cleared instead of being saved with the new amount.
                if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.IsExpense && AmountIsChanged)
                {
                    DocumentExpense.AmountLCY = string.Empty;
                }
                // Local save order: the submit error is cleared, then the document, its default
                // values and its pinned values are written, and the status images are reset.
                DocumentExpense.HaveSubmitError = 0;
                await DocumentExpense.SaveLocalAsync();
                await DocumentExpense.SaveDefaultValuesAsync();
                await DocumentExpense.SavePinnedValuesAsync();
                DocumentExpense.CompletedTypeImage = null;
                DocumentExpense.ElementTypeImage = null;
                // With an API version other than 1, the document is marked not completed and
                // queued for upload. With version 1, only a new document is inserted straight into
                // the expenses folder.
                if (DataStructure.DalrodexApiVersion != 1)
                {
                    DocumentExpense.DocumentCompleted = false;
                    await AddDocumentToUploadQueud(DocumentExpense);
                }
                if (NewDocument && DataStructure.DalrodexApiVersion == 1)
                {
                    await App.ExpensesFolder.InsertExpense(DocumentExpense, false, true);
                }
                // A settlement stays open when it is not synchronized online or its pre-approval
                // is pending, unless it came from the settlement search page. Example: pending
                // pre-approval opened normally keeps the page open with progress shown; approved
                // and synchronized closes it.
                if (DocumentExpense.IsSettlement)
                {
                    bool exitDocumentPage = true;
                    if ((!IsSynchronizedWithOnline || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending) && !IsFromSettlementSearchPage)
                        exitDocumentPage = false;
                    if (IsFromSettlementSearchPage)
                    {
                        // When opened from the settlement search page, that page is switched into
                        // its processing state before this page closes.
                        _SettlementSearchPage.SetProcessingStatus(true);
                    }
                    if (!exitDocumentPage && DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                        documentPageContent.IsProgressing = true;
                    if (exitDocumentPage)
                    {
                        documentPageContent.IsProgressing = false;
                        await ClosePage(false);
                    }
                    else if (submitControl != null)
                        submitControl.IsVisible = DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown;
                }
                else
                {
                    // Once the merged result is saved, the merge source is deleted unless it is a
                    // bank transaction, and the merge reference is dropped.
                    if (MergeExpense != null && !MergeExpense.BankTransaction)
                    {
                        await DeleteExpense(MergeExpense);
                        MergeExpense = null;
                    }
                    await ClosePage(true);
                }
            }
            else
            {
                documentPageContent.IsProgressing = false;
            }
        }
        else
        {
            // Reached for allocations and per diem detail lines, which close without the main
            // save. Documents handed to a settlement are left for that flow to close.
            if (!docIsCreatedFromSettelment)
                await ClosePage(false);
        }
    }

    /// <summary>
    /// When this document was created from a settlement, the expenses folder is told that save was
    /// pressed on the document page.
    /// </summary>
    private void UpdateParentSettlementDocumentIndicator()
    {
        if (DocumentCreatedFromSettlement)
        {
            App.ExpensesFolder.expenseInfoPart.SaveIsPressedOnDocumentPage = true;
        }
    }

    /// <summary>
    /// Unfocuses every field element except the one whose FieldName equals exceptField's. Passing
    /// null unfocuses all of them.
    /// </summary>
    public void UnFocusAllFields(DocumentPageElement exceptField = null)
    {
        foreach (var item in fieldStack.Children)
        {
            if (item is DocumentPageElement)
            {
                if (exceptField == null ||
                    exceptField.FieldName != (item as DocumentPageElement).FieldName)
                    (item as DocumentPageElement).UnFocusField();
            }
        }
    }

    /// <summary>
    /// Copies expense values into code-type fields (FieldType 2) named in listOfChanges. A null or
    /// empty list does nothing.
    /// </summary>
    private void UpdateCodeFieldsFromExpense(IList<FieldDefinition> listOfChanges)
    {
        if (listOfChanges != null && listOfChanges.Any())
        {
            foreach (var field in pageFields)
            {
                bool hasAmountField = false;
                try
                {
                    // Any failure while checking for an AMOUNT field is treated as if the page had
                    // none.
                    hasAmountField = DocumentExpense.IsExpense && pageFields.Any(x => x.FieldName == "AMOUNT");
                }
                catch { }
                if (field.FieldType == 2)
                {
                    var fieldElement = GetElementField(field.FieldName);
                    // On an expense page with an AMOUNT field, CURRENCY is matched by name even
                    // without its own element. Its value then goes to the AMOUNT element's
                    // CurrencyCode instead of a field value.
                    if (fieldElement != null || (hasAmountField && field.FieldName == "CURRENCY"))
                    {
                        string changedFieldName = (hasAmountField && field.FieldName == "CURRENCY") ?
                            "CURRENCY" : fieldElement.FieldName;
                        FieldDefinition changedDefinition = null;
                        try
                        {
                            // First throws when no change matches this field; the catch leaves the
                            // definition null, so the field is skipped.
                            changedDefinition = listOfChanges.First(x => x.FieldName == changedFieldName);
                        }
                        catch { }
                        if (changedDefinition != null)
                        {
                            string changedValue = DocumentExpense.GetFieldValue(field.FieldName);
                            if (field.FieldName == "CURRENCY")
                            {
                                var amountField = GetElementField("AMOUNT");
                                if (amountField != null)
                                    amountField.CurrencyCode = changedValue;
                            }
                            else
                                fieldElement.Value = changedValue;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// For expenses, records the parsed amount and the cash/private card value as they were when
    /// the page opened.
    /// </summary>
    private void SetAmountAtStartup()
    {
        if (DocumentExpense.IsExpense)
        {
            AmountAtStartup = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount);
            CashPrivateAtStartup = DocumentExpense.CashPrivateCardValue;
        }
    }

    /// <summary>
    /// Runs only on editable documents. Elements are compiled into the expense, invalid lookup
    /// values and single-choice values are pushed back into the fields, then everything is compiled
    /// again so the expense holds those updates.
    /// </summary>
    private async Task ValidateLookupValues()
    {
        if (AllowEdit)
        {
            await CompileDocumentElements(false);
            IList<FieldDefinition> invalidLookupFields = DocumentExpense.LookupValuesStillValid();
            IList<FieldDefinition> insertedLookupFields = DocumentExpense.InsertLookupValueIfOnlyOneForChangedField();
            UpdateCodeFieldsFromExpense(invalidLookupFields);
            UpdateCodeFieldsFromExpense(insertedLookupFields);
            await CompileDocumentElements(false);
            FadeOutOcrBackgroundColor();
        }
    }

    /// <summary>
    /// Returns the first field element on fieldStack whose FieldName matches exactly, or null when
    /// none exists, because First's exception is swallowed.
    /// </summary>
    private DocumentPageElement GetElementField(string fieldName)
    {
        DocumentPageElement fieldElement = null;
        try
        {
            fieldElement = (DocumentPageElement)fieldStack.Children.Where(x => x is DocumentPageElement && (x as DocumentPageElement).FieldName == fieldName).ToList().First();
        }
        catch { };
        return fieldElement;
    }

    /// <summary>
    /// Ignored unless both the company selection field and the given description exist. Otherwise
    /// it stores the description and shows its company name.
    /// </summary>
    public void SetCompanylessDescription(CompanyDescription companyDescription)
    {
        if (companySelectionField != null && companyDescription != null)
        {
            CompanyDescription = companyDescription;
            companySelectionField.Value = companyDescription.CompanyName;
        }
    }

    /// <summary>
    /// Uses the departure country/region field's value. It falls back to the company location when
    /// that field is missing or empty.
    /// </summary>
    public string GetPerDiemDepartureLocationCode()
    {
        DocumentPageElement field1 = GetElementField("P-DEP. COUNTRY/REG");
        string departureCode = string.Empty;
        if (field1 != null)
            departureCode = field1.Value;
        if (!string.IsNullOrEmpty(departureCode))
            return departureCode;
        return DataStructure.CompanyLocation;
    }

    /// <summary>
    /// True when any quick image matches the name by thumbnail or image file name. False when none
    /// matches, since First throws in that case.
    /// </summary>
    private bool QuickImageExistsInList(string filename)
    {
        try
        {
            return quickImageHandler.quickImageSelectionList.First(x => x.ThmbnailFilename == filename || x.QuickImageFilename == filename) != null;
        }
        catch
        { return false; }
    }

    /// <summary>
    /// Strips the first ".thm" from the thumbnail name and returns the first image name containing
    /// what is left. Example: "abc.thm" becomes "abc" and matches "abc.jpg". Names without the
    /// suffix are used unchanged, and no match gives an empty string.
    /// </summary>
    public string GetImageFileName(string thumbnailFileName, IEnumerable<string> imageFilenames)
    {
        string thmShortName = "**";
        thmShortName = thumbnailFileName.EndsWith(".thm") ?
            thumbnailFileName.Remove(thumbnailFileName.IndexOf(".thm"), 4) : thumbnailFileName;
        foreach (string name in imageFilenames)
        {
            if (name.Contains(thmShortName))
                return name;
        }
        return string.Empty;
    }

    /// <summary>
    /// Matches data file names in the same way GetImageFileName matches image names.
    /// </summary>
    public string GetImageDataFileName(string thumbnailFileName, IEnumerable<string> dataFilenames)
    {
        string thmShortName = "**";
        thmShortName = thumbnailFileName.EndsWith(".thm") ?
            thumbnailFileName.Remove(thumbnailFileName.IndexOf(".thm"), 4) : thumbnailFileName;
        foreach (string name in dataFilenames)
        {
            if (name.Contains(thmShortName))
                return name;
        }
        return string.Empty;
    }

    /// <summary>
    /// Walks every quick image. Selected ones are copied into the app folder and attached;
    /// unselected ones have their files deleted and are cleared from the expense.
    /// </summary>
    public async Task UpdateQuickImageForExpense()
    {
        bool expandList = false;
        string imageToScan = string.Empty;
        QuickImageDescription quickImageItem = null;
        foreach (var imageDescription in quickImageHandler.quickImageSelectionList)
        {
            string thumbnailImageFilename = imageDescription.ThmbnailFilename;
            string quickImageFilename = imageDescription.QuickImageFilename;
            // The key removed from attachmentsToBeMoved is the name without extension for image
            // files and the full name for other documents. Every entry is removed whether or not
            // it is selected.
            string filenameWithoutExt = imageDescription.IsImageFile ? Path.GetFileNameWithoutExtension(imageDescription.QuickImageFilename) : imageDescription.QuickImageFilename;
            if (attachmentsToBeMoved.Contains(filenameWithoutExt))
                attachmentsToBeMoved.Remove(filenameWithoutExt);
            if (imageDescription.ImageSelected)
            {
                // For analytics, any document that is not an expense is reported as Mileage.
                string expenseType = DocumentExpense.IsExpense ? "Expense" : "Mileage";
                Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> {
                    { "Added From", "SavedReceipts" },
                    { "DocumentType", expenseType }
                });
                // When several images are selected, quickImageItem ends up as the last one, and
                // that entry is the one passed to OCR.
                quickImageItem = imageDescription;
                string thumbnailImagePath;
                if (imageDescription.IsImageFile)
                {
                    thumbnailImagePath = await FileHelper.CopyQuickImageToAppFolder(thumbnailImageFilename, thumbnailImageFilename,
                         DataStructure.DelegateForId);
                    string imageFileWithPath = await FileHelper.CopyQuickImageToAppFolder(quickImageFilename, quickImageFilename,
                         DataStructure.DelegateForId);
                    string fileExtension = Path.GetExtension(imageFileWithPath);
                    // The copied path is cut at the first occurrence of its extension, e.g.
                    // ".../img.jpg" becomes ".../img". The image list is checked and set using
                    // this shortened path.
                    string imageFilenameWithoutExtension = imageFileWithPath.Remove(imageFileWithPath.IndexOf(fileExtension));
                    if (!string.IsNullOrEmpty(thumbnailImagePath))
                    {
                        if (!DocumentExpense.imageList.Contains(imageFilenameWithoutExtension))
                        {
                            // Only images not already attached are added. Each addition marks the
                            // page as changed and becomes the candidate for scanning.
                            DocumentExpense.SetImage(imageFilenameWithoutExtension, true, DocumentExpense.IsMileage);
                            DocumentDataIsChanged = true;
                            imageToScan = imageFilenameWithoutExtension;
                        }
                    }
                }
                else
                {
                    // Non-image documents are copied and attached by their full path through
                    // SetDocument.
                    string documentPathWithFilename = await FileHelper.CopyQuickImageToAppFolder(quickImageFilename, quickImageFilename,
                         DataStructure.DelegateForId);
                    if (!string.IsNullOrEmpty(documentPathWithFilename))
                    {
                        if (!DocumentExpense.imageList.Contains(documentPathWithFilename))
                        {
                            DocumentExpense.SetDocument(documentPathWithFilename);
                            DocumentDataIsChanged = true;
                            imageToScan = documentPathWithFilename;
                        }
                    }
                }
                expandList = true;
            }
            else
            {
                // Delete unselected quickimages
                string thumbnailImageDeletePath;
                // The path handed to ClearImage is the quick image path with its extension cut
                // off.
                string quickImageDeletePath = FileHelper.GetFilePath(quickImageFilename);
                string extension = Path.GetExtension(quickImageDeletePath);
                thumbnailImageDeletePath = quickImageDeletePath.Remove(quickImageDeletePath.IndexOf(extension));
                // The files are deleted and the image cleared only while the quick image file
                // still exists.
                if (FileHelper.ExistsAsync(quickImageFilename))
                {
                    await FileHelper.DeleteFileAsync(quickImageFilename);
                    await FileHelper.DeleteFileAsync(thumbnailImageFilename);
                    DocumentExpense.ClearImage(thumbnailImageDeletePath);
                }
            }

        }
        if (expandList)
            UpdateAttachmentsInList(true);
        // OCR runs only when an attachment was added and it is the document's sole attachment,
        // e.g. the first receipt on an empty expense.
        if (!string.IsNullOrEmpty(imageToScan) && NumberOfAttachments == 1)
            OCRInsertQuickImageData(quickImageItem);
        SetQuickImageActionButtonVisibility(false);
    }

    public async void SetPageProcessing(bool isProcessing)
    {
        documentPageContent.IsProgressing = isProcessing;
    }

    public void SetMileageDistanceEntered(string distance)
    {
        DocumentExpense.Distance.DistanceEntered = distance;
    }

    /// <summary>
    /// When a from/to pair of harbor, airport or station fields is both visible, DISTANCE TRAVELED
    /// is set to an empty value.
    /// </summary>
    private void UpdateSustainabilityDistanceField()
    {
        if ((FieldIsVisible("FROM HARBOR") && FieldIsVisible("TO HARBOR")) ||
            (FieldIsVisible("FROM AIRPORT") && FieldIsVisible("TO AIRPORT")) ||
            (FieldIsVisible("FROM STATION") && FieldIsVisible("TO STATION")))
            SetFieldValue("DISTANCE TRAVELED", string.Empty, false, true);
    }

    /// <summary>
    /// Refreshes the settlement, per diem detail, mileage distance and allocation controls from
    /// DocumentExpense. Nothing happens when allowUpdate is false.
    /// </summary>
    public async void UpdateFields(bool allowUpdate)
    {
        if (allowUpdate)
        {
            if (allowUpdate && DocumentExpense.IsSettlement)
            {
                UpdateSettlementControl();
            }
            if (DocumentExpense.IsPerDiem && perDiemDetailControl != null)
            {
                perDiemDetailControl.UpdateControlLabel();
            }
            if (DocumentExpense.IsMileage)
            {
                var fieldElement = GetElementField("DISTANCE");
                if (fieldElement != null)
                    fieldElement.Value = DocumentExpense.Distance.DistanceEntered;
            }
            if (DocumentExpense.IsExpense && allocationSelectControl != null)
            {
                // ClearAllocationLinesifCancel is a one-shot flag: the allocation lines are
                // cleared once and the flag reset before the allocation field refreshes.
                if (ClearAllocationLinesifCancel)
                {
                    DocumentExpense.allocationList.Clear();
                    ClearAllocationLinesifCancel = false;
                }
                allocationSelectControl.UpdateField();
            }
        }
    }

    /// <summary>
    /// Writes the value into the AMOUNT field when that field exists; otherwise nothing happens.
    /// </summary>
    public void SetAmountFieldFromAllocationsPage (string amountValue)
    {
        DocumentPageElement fieldElement = GetElementField("AMOUNT");
        if (fieldElement != null)
            fieldElement.Value = amountValue;
    }

    /// <summary>
    /// For mileage only. Stored GPS locations are first turned into addresses. If allowed, a
    /// from-address with neither details nor location asks its field to find the current address.
    /// </summary>
    public async Task UpdateAddressLocation(bool allowFindCurrentAddress)
    {
        if (DocumentExpense.IsMileage)
        {
            await UpdateAddressFields();

            if (allowFindCurrentAddress && MileageAddress.IsEmpty(DocumentExpense.AddressFrom) &&
                string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation))
            {
                if (fromAddressField != null)
                    fromAddressField.FindCurrentAddress();
            }
            // Counts as set only when both ends have details or a location. Example: from has a
            // location but to is empty, so the field is marked not assigned.
            bool fromAddressWasSet = (!string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) ||
                !string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation)) &&
                (!string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails) ||
                !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressLocation));
            fromAddressField.FieldIsAssigned(fromAddressWasSet);
        }
    }

    /// <summary>
    /// Enables action clicks on every field element on the page.
    /// </summary>
    private async void AllowActionClickOnFields()
    {
        foreach (var item in fieldStack.Children)
        {
            if (item is DocumentPageElement)
            {
                (item as DocumentPageElement).AllowActionClick = true;
            }
        }
    }

    /// <summary>
    /// Each end whose address is empty but which has a stored location is looked up from that
    /// location. The from end is checked only for mileage documents.
    /// </summary>
    private async Task UpdateAddressFields()
    {
        if (DocumentExpense.IsMileage &&
            MileageAddress.IsEmpty(DocumentExpense.AddressFrom) &&
            !string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation))
        {
            fromAddressField.SetAddressSearchProcess(true);
            string fromLocation = await GeoStructure.GetCurrentLocationAddress(DocumentExpense.AddressFrom.AddressLocation);
            if (!string.IsNullOrEmpty(fromLocation))
            {
                // On success the address is stored, added to the address list and shown. When the
                // other end already has an address, the route is flagged changed and the distance
                // is reset via SetDistanceField(0).
                DocumentExpense.AddressFrom.SetAddressFromPageField(fromLocation);
                await DataStructure.AddAddressToList(DocumentExpense.AddressFrom);
                fromAddressField.UpdateField();
                if (!MileageAddress.IsEmpty(DocumentExpense.AddressTo))
                {
                    DocumentExpense.mileageAddressIsChanged = true;
                    SetDistanceField(0);
                }
                UpdateMandatoryFields();
            }
            else
            {
                // When no address is found, the field shows a bracketed message saying the GPS
                // location was saved.
                fromAddressField.Value = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
            }
            fromAddressField.SetAddressSearchProcess(false);
        }
        if (MileageAddress.IsEmpty(DocumentExpense.AddressTo) &&
            !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressLocation))
        {
            toAddressField.SetAddressSearchProcess(true);
            string toLocation = await GeoStructure.GetCurrentLocationAddress(DocumentExpense.AddressTo.AddressLocation);
            if (!string.IsNullOrEmpty(toLocation))
            {
                DocumentExpense.AddressTo.SetAddressFromPageField(toLocation);
                await DataStructure.AddAddressToList(DocumentExpense.AddressTo);
                toAddressField.UpdateField();
                if (!MileageAddress.IsEmpty(DocumentExpense.AddressFrom))
                {
                    DocumentExpense.mileageAddressIsChanged = true;
                    SetDistanceField(0);
                }
                UpdateMandatoryFields();
            }
            else
            {
                toAddressField.Value = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
            }
            toAddressField.SetAddressSearchProcess(false);
        }
    }

    /// <summary>
    /// Gives focus to the AMOUNT field when the page has one.
    /// </summary>
    public async void GiveFocusToAmountField()
    {
        DocumentPageElement field = GetElementField("AMOUNT");
        if (field != null)
        {
            field.GiveFocus();
        }
    }

    /// <summary>
    /// Gives focus to the DESCRIPTION field when the page has one.
    /// </summary>
    private async void GiveFocusToDescriptionField()
    {
        DocumentPageElement field = GetElementField("DESCRIPTION");
        if (field != null)
        {
            field.GiveFocus();
        }
    }

    /// <summary>
    /// Clears showNoRouteTemplateError, tells the user there are no stored routes, then closes the
    /// page.
    /// </summary>
    private async Task NoRouteTemplateDefined()
    {
        showNoRouteTemplateError = false;
        await DisplayAlert("Route Templates", "You have no stored routes to select. Crate a new route template by saving an existing mileage.", DalrodexResources.Message_OK);
        ClosePage(false);
    }

    /// <summary>
    /// With no fields defined the page cannot be used, so an error is shown and the page closes.
    /// </summary>
    private async Task NoFieldAssigned()
    {
        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
        await ClosePage(false);
    }

    /// <summary>
    /// Waits half a second before animating the AMOUNT field's currency arrow.
    /// </summary>
    private async Task AnimateDropDownArrow()
    {
        var amountField = GetElementField("AMOUNT");
        if (amountField != null)
        {
            await Task.Delay(500);
            await amountField.AnimateCurrencyArrow();
        }
    }

    /// <summary>
    /// Takes the pre-approval amount field's parsed value as the startup amount when that field
    /// exists.
    /// </summary>
    private void SavePreApprovalAmountBefore()
    {
        if (settlementPreApprovalAmount != null)
        {
            amountValueAtStartup = DataStructure.GetDoubleValueFromString(settlementPreApprovalAmount.Value);
        }
    }

    /// <summary>
    /// Decides whether the local-currency amount field is shown and what it holds. Companyless
    /// expenses always hide it. Other documents need a default currency, EMVersionFrom650 and the
    /// field itself.
    /// </summary>
    public void UpdateAmountLCY()
    {
        if (DocumentExpense.IsExpense && DocumentExpense.Companyless)
        {
            if (amountLcyField != null)
                amountLcyField.FieldVisible = false;
            return;
        }
        if (!string.IsNullOrEmpty(DataStructure.DefaultCurrency) && DataStructure.EMVersionFrom650 && amountLcyField != null)
        {
            if (DocumentExpense.IsExpense)
            {
                DocumentPageElement fieldElement = GetElementField("AMOUNT");
                if (fieldElement != null)
                {
                    string currencyCode = fieldElement.CurrencyCode;
                    double amountValue = DataStructure.GetDoubleValueFromString(fieldElement.Value);
                    // For expenses the field appears only for a non-zero amount in a foreign
                    // currency. On first startup the amount and currency are recorded. The stored
                    // local amount is shown only while both are unchanged, e.g. opening at 100 USD
                    // and editing to 120 blanks it.
                    if (amountValue != 0 && !string.IsNullOrEmpty(currencyCode) &&
                        currencyCode != DataStructure.DefaultCurrency)
                    {
                        if (firstStartup)
                        {
                            amountValueAtStartup = amountValue;
                            currencyAtStartup = currencyCode;
                        }
                        amountLcyField.FieldVisible = true;
                        if (amountValue == amountValueAtStartup && currencyCode == currencyAtStartup)
                        {
                            string amountLcy = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.AmountLCY, true, true, false);
                            amountLcyField.FieldValue = amountLcy;
                        }
                        else
                        {
                            amountLcyField.FieldValue = string.Empty;
                        }
                    }
                    else
                    {
                        // An amount in the default currency blanks and hides the field. A zero
                        // amount or empty currency leaves the field as it was.
                        if (fieldElement != null && currencyCode == DataStructure.DefaultCurrency)
                        {
                            amountLcyField.FieldValue = string.Empty;
                            amountLcyField.FieldVisible = false;
                        }
                    } 
                }
                return;
            }
            // Mileage always shows the field. It shows the stored local amount unless that is
            // empty or "0".
            if (DocumentExpense.IsMileage)
            {
                amountLcyField.FieldVisible = true;
                if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.AmountLCY != "0")
                {
                    string amountLcy = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.AmountLCY, true, true, false);
                    amountLcyField.FieldValue = amountLcy;
                }
                else
                {
                    amountLcyField.FieldValue = string.Empty;
                }
                return;
            }
            // For per diem, the currency and amount elements are visible only when both have
            // values. The local field shows when the currency differs from the default or the
            // amount is empty or "0". With no currency code, the default currency is included in
            // the formatted value.
            if (DocumentExpense.IsPerDiem)
            {
                DocumentPageElement currencyElement = GetElementField("P-CURRENCY");
                string amountValue = perDiemAmountField != null ? perDiemAmountField.Value : string.Empty;
                string currencyCode = currencyElement == null ? string.Empty : currencyElement.Value;
                if (currencyElement != null)
                    currencyElement.IsVisible = !string.IsNullOrEmpty(currencyCode) && !string.IsNullOrEmpty(amountValue);
                if (perDiemAmountField != null)
                    perDiemAmountField.IsVisible = currencyElement != null && currencyElement.IsVisible;
                if (amountLcyField != null)
                {
                    amountLcyField.FieldVisible = (currencyCode != DataStructure.DefaultCurrency ||
                        string.IsNullOrEmpty(amountValue) || amountValue == "0");
                    if (amountLcyField.FieldVisible)
                    {
                        bool showCurrencyDefault = string.IsNullOrEmpty(currencyCode);
                        string amountLcy = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.AmountLCY, true,
                            showCurrencyDefault, false);
                        amountLcyField.FieldValue = amountLcy;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only for settlements with EMVersionFrom650. Recomputes expense card and cash totals, mileage
    /// amount and distance, and per diem total from the expenses folder, then refreshes the detail
    /// control.
    /// </summary>
    private void UpdateTotalAmountForSettlementDocuments()
    {
        if (DataStructure.EMVersionFrom650 && DocumentExpense.IsSettlement)
        {
            App.ExpensesFolder.GetExpenseSettlementTotalAmount(DocumentExpense, out string cardAmount, out string cashAmount);
            DocumentExpense.TotalExpenseCardAmount = cardAmount;
            DocumentExpense.TotalExpenseCashAmount = cashAmount;
            App.ExpensesFolder.GetMileageSettlementTotalAmount(DocumentExpense, out string amount, out string distance);
            DocumentExpense.TotalMileageAmount = amount;
            DocumentExpense.TotalMileageDistance = distance;
            App.ExpensesFolder.GetPerDiemSettlementTotalAmount(DocumentExpense, out string perDiemAmount);
            DocumentExpense.TotalPerDiemAmount = perDiemAmount;
            settlementDetailControl.UpdateDetailControl();
        }
    }

    /// <summary>
    /// Resolves the full address for the chosen lookup entry and stores it as the home address.
    /// </summary>
    public async Task SetAddressFromLookupPage(AddressSearchDescription addressDetails)
    {
        MileageAddress address = await GeoStructure.GetFullMileageAddress(addressDetails, true);
        await DataStructure.AddHomeAddress(address);
    }

    /// <summary>
    /// With address management on and no home address, the user is prompted; a delegate session
    /// names the delegate. OK opens the home-address search page, and Cancel closes the document
    /// page.
    /// </summary>
    private async void NotifyIfNoHomeAddress()
    {
        if (DataStructure.AddressManagementEnabled && !DataStructure.HaveHomeAddress)
        {
            string label = DataStructure.IsDelegateSession ? string.Format(DalrodexResources.Mileage_HomeAddressNeededForDelegate, DataStructure.DelegateNameText) :
                DalrodexResources.Mileage_HomeAddressNeeded;
            bool gotoAddressPage = await DisplayAlert(DalrodexResources.PageTitle_Mileage, label,
                DalrodexResources.Message_OK, DalrodexResources.MessageConfirm_Cancel);
            if (gotoAddressPage)
            {
                await Navigation.PushAsync(new AddressSearchPage(this, null, DalrodexResources.AddressPage_HomeAddress, null, 0));
            }
            else
                await ClosePage(false);
        }
    }

}
