/*
 * Runs the submit flow for the document shown on the page and keeps its attachments in step with
 * the online copy. SubmitDocument is the entry point: it checks connectivity, compiles the fields,
 * handles duplicate and per-diem prompts, saves default and pinned values, then hands over to
 * SendDocument. SendDocument branches into a settlement path and an ordinary-document path, and
 * each one turns validator status codes into dialogs. Three pieces of page state are set up front
 * and must be undone on every path that stops: isSubmitting, documentPageContent.IsProgressing and
 * submitControl. DownloadAttachmentIfNotPresent uses AttachmentFileExist and
 * UpdateImageListFromOnlineOK to rebuild a document's image list when local files are missing.
 */
using Microsoft.AppCenter.Analytics;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Xml.Linq;

namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    /// <summary>
    /// Called only after SubmitDocument has set isSubmitting and the progress indicator. There are
    /// three exits before any validation: a mileage document for user type 2, a merged document
    /// that is not up to date, and otherwise the settlement or ordinary-document path. Each exit
    /// that stops clears the progress indicator and resets the submit control, so the user can try
    /// again.
    /// </summary>
    private async Task SendDocument()
    {
        // This check runs before anything is validated, saved or queued, so a refused mileage
        // document is left exactly as it was.
        if (DocumentExpense.IsMileage && DataStructure.CompanyUserType == 2)
        {
            await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.UserType_NotAllowedToSubmitMileage_Err, DalrodexResources.Message_OK);
            documentPageContent.IsProgressing = false;
            isSubmitting = false;
            this.submitControl.SetToMinimum();
        }
        else
        {
            // Short-circuit evaluation means MergeDocumentsAreUpToDate is awaited only when the
            // document was merged. If it returns false, the newer-online-version message is shown
            // and nothing is changed.
            if (MergeExpense is not null && !(await MergeDocumentsAreUpToDate()))
            {
                await DisplayAlert(CurrentPageTitle, DalrodexResources.SyncInfo_NewerVersionInOnline_Err, DalrodexResources.Message_OK);
                documentPageContent.IsProgressing = false;
                isSubmitting = false;
                this.submitControl.SetToMinimum();
            }
            else
            {
                // Settlement path: the user must confirm completion first.
                // SettlementStatusAreAllFine then returns 0 when every document is acceptable, or
                // a status code that selects the follow-up dialog below.
                if (DocumentExpense.IsSettlement)
                {
                    bool completeSettlement = false;
                    int settlementSubmitStatusCode = 0;
                    if (await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_Complete_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                    {
                        // completeSettlement is set true before validation so that a zero code
                        // goes straight to completion. Any nonzero code resets it, and only
                        // specific user choices set it back.
                        completeSettlement = true;
                        settlementSubmitStatusCode = await App.ExpensesFolder.SettlementStatusAreAllFine(DocumentExpense);
                        if (settlementSubmitStatusCode != 0)
                        {
                            completeSettlement = false;
                            string errorMessage = App.ExpensesFolder.GetSubmitExpenseErrorMessage(settlementSubmitStatusCode);
                            // Codes 5 and 23 both open the attachment action sheet. Resolving
                            // opens SettlementListPage linked back to this page. Submitting
                            // without attachment completes at once for code 5, but for code 23 it
                            // leads to a second sheet about matching. For example, code 23, then
                            // submit without attachment, then submit without matching, ends with
                            // completeSettlement true.
                            if (settlementSubmitStatusCode == 5 || settlementSubmitStatusCode == 23)
                            {
                                string[] actionList = new string[] { DalrodexResources.SubmitSettlement_ResolveAttachmentNow_Title, DalrodexResources.SubmitSettlement_SubmitWithoutAttachment_Title };
                                // DisplayActionSheet returns the text of the tapped button, so the
                                // branches compare against the same resource strings that built
                                // actionList. Cancel or dismissal matches no branch and leaves
                                // completeSettlement false.
                                string result = await DisplayActionSheet(DalrodexResources.Settlement_NotAllExpensesHaveImage_Confirm, DalrodexResources.MileageSubmitAction_Cancel, null, actionList);
                                if (result == DalrodexResources.SubmitSettlement_ResolveAttachmentNow_Title)
                                {
                                    await Navigation.PushAsync(new SettlementListPage(DocumentExpense.Description, DocumentExpense, IsFromIncomingFile, AllowEdit) { _DocumentPage = this }, true);
                                }
                                else if (result == DalrodexResources.SubmitSettlement_SubmitWithoutAttachment_Title)
                                {
                                    if (settlementSubmitStatusCode == 23)
                                    {
                                        string[] actionMatchingList = new string[] { DalrodexResources.SubmitSettlement_ResolveMatchingNow_Title, DalrodexResources.SubmitSettlement_SubmitWithoutMatching_Title };
                                        result = await DisplayActionSheet(DalrodexResources.Settlement_MatchingExpenseExists_Confirm, DalrodexResources.MileageSubmitAction_Cancel, null, actionMatchingList);
                                        if (result == DalrodexResources.SubmitSettlement_ResolveMatchingNow_Title)
                                        {
                                            await Navigation.PushAsync(new SettlementListPage(DocumentExpense.Description, DocumentExpense, IsFromIncomingFile, AllowEdit) { _DocumentPage = this }, true);
                                        }
                                        else if (result == DalrodexResources.SubmitSettlement_SubmitWithoutMatching_Title)
                                        {
                                            completeSettlement = true;
                                        }
                                    }
                                    else
                                    {
                                        completeSettlement = true;
                                    }
                                }
                            }
                            else if (settlementSubmitStatusCode == 9)
                            {
                                // Code 9 skips the attachment question and goes straight to the
                                // matching choice, with the same three outcomes as the code 23
                                // second sheet.
                                string[] actionMatchingList = new string[] { DalrodexResources.SubmitSettlement_ResolveMatchingNow_Title, DalrodexResources.SubmitSettlement_SubmitWithoutMatching_Title };
                                string result = await DisplayActionSheet(DalrodexResources.Settlement_MatchingExpenseExists_Confirm, DalrodexResources.MileageSubmitAction_Cancel, null, actionMatchingList);
                                if (result == DalrodexResources.SubmitSettlement_ResolveMatchingNow_Title)
                                {
                                    await Navigation.PushAsync(new SettlementListPage(DocumentExpense.Description, DocumentExpense, IsFromIncomingFile, AllowEdit) { _DocumentPage = this }, true);
                                }
                                else if (result == DalrodexResources.SubmitSettlement_SubmitWithoutMatching_Title)
                                {
                                    completeSettlement = true;
                                }
                            }
                            else if (settlementSubmitStatusCode == 30)
                            {
                                // Code 30 can never complete the settlement here. The only choice
                                // offered is to open the settlement list and deal with the
                                // documents that cannot be submitted.
                                completeSettlement = false;
                                if (await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_OneOrMoreDocumentsCannotSubmit, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                                {
                                    await Navigation.PushAsync(new SettlementListPage(DocumentExpense.Description, DocumentExpense, IsFromIncomingFile, AllowEdit) { _DocumentPage = this }, true);
                                }
                            }
                            else
                            {
                                // Every other nonzero code only shows its message and does not
                                // complete. For code 12, focus moves to the description field, but
                                // only when it is empty and configured as mandatory.
                                await DisplayAlert(CurrentPageTitle, errorMessage, DalrodexResources.Message_OK);
                                if (settlementSubmitStatusCode == 12 && !DescriptionFieldHaveValue() && DocumentExpense.IsMandatory("DESCRIPTION"))
                                {
                                    GiveFocusToDescriptionField();
                                }
                            }
                            // isSubmitting now follows the user's final choice, so it stays true
                            // only when the settlement is about to be completed.
                            isSubmitting = completeSettlement;
                        }
                        // The submit control is reset on both outcomes of the settlement path,
                        // including completion.
                        SetSubmitControlToMin();
                        if (completeSettlement)
                        {
                            // The previous status is captured before it is overwritten with 13,
                            // and it is handed to CompleteSettlement. The local save comes first,
                            // so the stored file already carries status 13 and AllowReOpen before
                            // completion starts.
                            var expenseStatusBefore = DocumentExpense.ExpenseStatus;
                            DocumentExpense.ExpenseStatus = 13;
                            DocumentExpense.AllowReOpen = true;
                            await DocumentExpense.SaveLocalAsync();
                            App.ExpensesFolder.CompleteSettlement(DocumentExpense, expenseStatusBefore);
                        }
                        else
                        {
                            // isSubmitting was already settled by the assignment above, so only
                            // the indicator is cleared here.
                            documentPageContent.IsProgressing = false;
                        }
                    }
                    else
                    {
                        // The user declined the completion prompt, so all three submit states are
                        // reset and nothing is validated.
                        documentPageContent.IsProgressing = false;
                        isSubmitting = false;
                        this.submitControl.SetToMinimum();
                    }
                }
                else
                {
                    // Ordinary-document path. SettlementRelatedDocument decides two things later:
                    // whether mileage actions use save or submit wording, and the value of
                    // DocumentCompleted. The send-attempt counter is reset before the document is
                    // queued again.
                    var completeSettlementRelatedDocument = SettlementRelatedDocument();
                    DocumentExpense.NumberOfSendAttempt = 0;
                    bool sendExpense = true;
                    int settlementSubmitStatusCode = 0;
                    // PaymentType is captured before DocumentStatusIsFine runs. It is written back
                    // at the send step for expenses whose payment type field is not visible when
                    // EMVersionFrom900 holds.
                    var paymentTypeTemp = DocumentExpense.PaymentType;
                    settlementSubmitStatusCode = await App.ExpensesFolder.DocumentStatusIsFine(DocumentExpense);
                    // A nonzero status blocks sending by default. A Yes answer re-enables it only
                    // for codes 18, 19 and 35. Code 15 can open AllocationsPage but leaves
                    // sendExpense false, so the document is not sent in this pass.
                    if (settlementSubmitStatusCode != 0)
                    {
                        sendExpense = false;
                        double diffFromOneHundred = 0;
                        // Only code 16 computes the allocation difference. A nonzero result, for
                        // example 12.5, selects the message overload that includes it. A
                        // difference of 0 falls back to the plain message.
                        if (settlementSubmitStatusCode == 16)
                            diffFromOneHundred = DocumentExpense.AlloctionLinesDifference();
                        string msgErr = diffFromOneHundred != 0 ? App.ExpensesFolder.GetSubmitExpenseErrorMessage(settlementSubmitStatusCode, diffFromOneHundred) : App.ExpensesFolder.GetSubmitExpenseErrorMessage(settlementSubmitStatusCode);

                        if (settlementSubmitStatusCode == 18 || settlementSubmitStatusCode == 19)
                        {
                            var answer1 = await DisplayAlert(CurrentPageTitle, msgErr, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            sendExpense = answer1;
                        }
                        else if (settlementSubmitStatusCode == 35)
                        {
                            var answer2 = await DisplayAlert(CurrentPageTitle, msgErr, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            sendExpense = answer2;
                        }
                        else if (settlementSubmitStatusCode == 15)
                        {
                            var answer16 = await DisplayAlert(CurrentPageTitle, msgErr, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            if (answer16)
                            {
                                await Navigation.PushAsync(new AllocationsPage(this, false, false));
                            }
                        }
                        else
                        {
                            await DisplayAlert(CurrentPageTitle, msgErr, DalrodexResources.Message_OK);
                            // For code 10 on an expense, the two checks are independent. Focus
                            // goes to an empty amount field, and the currency arrow is animated
                            // when a mandatory currency is missing, so both can happen in one
                            // pass.
                            if (settlementSubmitStatusCode == 10 && DocumentExpense.IsExpense && !AmountFieldHaveValue())
                            {
                                GiveFocusToAmountField();
                            }
                            if (settlementSubmitStatusCode == 10 && DocumentExpense.IsExpense && CurrencyFieldNeedValue())
                            {
                                AnimateDropDownArrow();
                            }
                        }
                        // The control is reset for every nonzero code, even when a Yes answer lets
                        // sending continue.
                        submitControl.SetToMinimum();
                    }

                    // Here this variable holds the mileage action chosen rather than a status: 0
                    // means return, 1 means via, 3 means cancel, and -1 means plain submit or no
                    // sheet shown. It is read again after queueing to decide whether to open the
                    // new document's page.
                    var expenseStatusBefore = -1;
                    Expense returnMileage = null;
                    // The action sheet appears only for mileage documents that passed validation
                    // or were confirmed. Labels switch to save wording when the document is
                    // settlement related.
                    if (sendExpense && DocumentExpense.RegistrationType == Expense.ExpenseRegistrationType.Mileage)
                    {
                        var summitActionCreateReturnStr = completeSettlementRelatedDocument ? DalrodexResources.MileageSaveAction_CreateReturn : DalrodexResources.MileageSubmitAction_CreateReturn;
                        var summitActionCreateViaStr = completeSettlementRelatedDocument ? DalrodexResources.MileageSaveAction_CreateVia : DalrodexResources.MileageSubmitAction_CreateVia;
                        var summitActionSubmitStr = completeSettlementRelatedDocument ? DalrodexResources.MileageSaveAction_Submit : DalrodexResources.MileageSubmitAction_Submit;
                        string[] actionList = new string[] { summitActionCreateReturnStr, summitActionCreateViaStr, summitActionSubmitStr };
                        var result = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, actionList);
                        if (result == summitActionCreateReturnStr)
                        {
                            expenseStatusBefore = 0;
                        }
                        else if (result == summitActionCreateViaStr)
                        {
                            expenseStatusBefore = 1;
                        }
                        else if (result == DalrodexResources.MileageSubmitAction_Cancel)
                        {
                            expenseStatusBefore = 3;
                        }
                        if (expenseStatusBefore == 0)
                        {//Return mileage: Create new expense as a copy, copy the route images and insert it into the expense list.
                            DateTime ct = DateTime.UtcNow;
                            var ft = ".expense";
                            // The file name is "Exp_" followed by the UTC year, month, day, hour,
                            // minute, second and millisecond digits, plus ".expense". This gives
                            // each copy its own name down to the millisecond.
                            var expenseFileName = ct.ToString("Exp_yyyyMMddHHmmssfff") + ft;
                            // The return copy is built from the current document with route images
                            // copied, saved locally and inserted into the expense list. All of
                            // this happens before the original is queued.
                            returnMileage = new Expense(this.DocumentExpense, expenseFileName, true);
                            await returnMileage.CopyRouteImageFiles(this.DocumentExpense, false);
                            await returnMileage.SaveLocalAsync();
                            await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
                        }
                        else if (expenseStatusBefore == 1)
                        {//Via mileage: Create new expense. Copy all. Empty AddressTo, Distance, routeList and ImageList. 
                         //Insert it into the expense list.
                            DateTime ct = DateTime.UtcNow;
                            var ft = ".expense";
                            var expenseFileName = ct.ToString("Exp_yyyyMMddHHmmssfff") + ft;
                            // The via copy keeps everything else from the original but clears the
                            // destination, distance, route details and images, so the next leg
                            // starts empty. Unlike the return copy, no route images are copied.
                            returnMileage = new Expense(this.DocumentExpense, expenseFileName, true);
                            returnMileage.AddressTo.Clear();
                            returnMileage.Distance.Clear();
                            returnMileage.routeDetailList.Clear();
                            returnMileage.imageList.Clear();
                            await returnMileage.SaveLocalAsync();
                            await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
                        }
                        else if (expenseStatusBefore == 3)
                        {//ActionSheet is cancelled
                            // Cancelling stops the flow without sending. The progress indicator is
                            // then cleared by the else branch at the end.
                            sendExpense = false;
                            submitControl.SetToMinimum();
                        }
                    }
                    if (sendExpense)
                    {
                        // The send steps run in a set order: restore the payment type, delete an
                        // imported source, set the completion flags, queue the upload, update
                        // quick images, then handle navigation and list removal.
                        if (DocumentExpense.IsExpense && !DataStructure.IsFieldVisible("PAYMENT TYPE", 2) && DataStructure.EMVersionFrom900)
                        {
                            DocumentExpense.PaymentType = paymentTypeTemp;
                        }

                        //Check if the document was imported and needs to be deleted
                        if (MergeExpense is not null && !MergeExpense.BankTransaction)
                        {
                            // An imported source document is deleted once its content is being
                            // sent, except when it was a bank transaction.
                            await DeleteExpense(MergeExpense);
                        }

                        // A settlement-related document is queued with DocumentCompleted false,
                        // and any other document with true.
                        DocumentExpense.DocumentCompleted = !completeSettlementRelatedDocument;
                        DocumentExpense.AllowReOpen = true;
                        await AddDocumentToUploadQueud(DocumentExpense);
                        await quickImageHandler.UpdateQuickImageFiles();
                        // The return or via copy opens on a page inserted beneath this one, so it
                        // becomes visible when this page is popped.
                        if (expenseStatusBefore == 0 || expenseStatusBefore == 1)
                        {
                            if (returnMileage is not null)
                                Navigation.InsertPageBefore(new DocumentPage(returnMileage, true), this);
                        }

                        // AmountLCY is cleared after queueing, but only for expenses whose amount
                        // was changed and which already had a value.
                        if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.IsExpense && AmountIsChanged)
                        {
                            DocumentExpense.AmountLCY = string.Empty;
                        }
                        // This reduces to: remove the document from the list when it is settlement
                        // related, otherwise only when its ExpenseStatus is not 3.
                        if (completeSettlementRelatedDocument || !completeSettlementRelatedDocument && DocumentExpense.ExpenseStatus != 3)
                        {
                            App.ExpensesFolder.RemoveExpenseFromListView(DocumentExpense);
                        }
                    }
                    else
                    {
                        documentPageContent.IsProgressing = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Null-guarded reset used by the settlement path after the status dialogs.
    /// </summary>
    private void SetSubmitControlToMin()
    {
        if (submitControl is not null)
            submitControl.SetToMinimum();
    }

    /// <summary>
    /// Returns true only for an expense whose AMOUNT element exists, whose CURRENCY field is
    /// configured and mandatory, and whose amount element holds an empty CurrencyCode. The currency
    /// code is read from the amount element, not from a separate currency element.
    /// </summary>
    private bool CurrencyFieldNeedValue()
    {
        if (DocumentExpense.IsExpense)
        {
            DocumentPageElement cElem = GetElementField("AMOUNT");
            if (cElem is not null && DocumentExpense.FieldIsConfigured("CURRENCY", false))
            {
                if (DocumentExpense.IsMandatory("CURRENCY") && string.IsNullOrEmpty(cElem.CurrencyCode))
                    return true;
                else
                    return false;
            }
        }
        return false;
    }

    /// <summary>
    /// A name without an extension is treated as a base name. For mileage documents it is first
    /// mapped through GetOrgRouteImageFilename, then each allowed image extension is tried until
    /// one exists. For example, "abc" with extensions ".jpg" and ".png" checks "abc.jpg" and then
    /// "abc.png". A name that has an extension is checked as it is.
    /// </summary>
    private async Task<bool> AttachmentFileExist(string attachment)
    {
        bool se = string.IsNullOrEmpty(Path.GetExtension(attachment));
        bool fileExist = false;
        if (se)
        {//Check if attachment file don't have an extension, then its probably a guid
            string attCheck = attachment;
            if (DocumentExpense.IsMileage)
                attCheck = DocumentExpense.GetOrgRouteImageFilename(attachment);
            //Find valid extension...
            foreach (string exte in DataStructure.AllowedImageExtensionList)
            {
                if (FileHelper.ExistsAsync(attCheck + exte))
                {
                    fileExist = true;
                    break;
                }
            }
        }
        else
        {//We have an file extension and just check if ok
            if (FileHelper.ExistsAsync(attachment))
                fileExist = true;
        }
        return fileExist;
    }

    /// <summary>
    /// Returns false when there is no access token, when the response is empty, starts with
    /// "&lt;Error" or contains "-NOT-FOUND", or when parsing or any download throws. Otherwise it
    /// returns true, including when the response holds no Attachments element.
    /// </summary>
    private async Task<bool> UpdateImageListFromOnlineOK()
    {
        var accessToken = await DataStructure.GetAccessToken();
        if (!string.IsNullOrEmpty(accessToken))
        {
            string bodyUrlService = string.Empty;
            if (DocumentExpense.IsExpense)
            {
                bodyUrlService = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid +
                    "/App/GetExpenseAttachmentLinks?receiptGuid=" + DocumentExpense.ExpenseId.ToString();
            }
            else if (DocumentExpense.IsMileage)
            {
                bodyUrlService = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid +
                    "/App/GetMileageAttachmentLinks?mileageguid=" + DocumentExpense.ExpenseId.ToString();
            }

            // The request URL combines the online base URL, API version and company GUID with an
            // expense or mileage endpoint keyed by ExpenseId.
            string xmlResultAttachment = await WebServiceHelper.WebGetDocumentAsync(bodyUrlService, accessToken);

            if (!string.IsNullOrEmpty(xmlResultAttachment) &&
                !xmlResultAttachment.StartsWith("<Error") &&
                !xmlResultAttachment.Contains("-NOT-FOUND"))
            {
                try
                {
                    var attachmentasXml = System.Xml.Linq.XElement.Parse(xmlResultAttachment);
                    if (attachmentasXml is not null)
                    {
                        var xChildrenAttachment = attachmentasXml.Elements();
                        foreach (XElement xetAtt in xChildrenAttachment)
                        {
                            if (xetAtt.Name.LocalName == "Attachments")
                            {
                                #region Find All Attachments
                                var x_Attachment = xetAtt.Elements();
                                // The image list is emptied only once an Attachments element is
                                // found, before the download loop. Entries from the local list are
                                // therefore not kept alongside the online ones.
                                DocumentExpense.imageList.Clear();
                                foreach (XElement xc_attachment in x_Attachment)
                                {
                                    string attachmentOriginalFilename = (string)xc_attachment.Attribute("OriginalFilename");
                                    string attachmentLink = (string)xc_attachment.Attribute("AttachmentLink");
                                    // When an attachment has no AttachmentType attribute, the type
                                    // defaults to "OtherAttachment" for expenses and
                                    // "MapAttachment" for mileage.
                                    string defAttType = DocumentExpense.IsExpense ? "OtherAttachment" : DocumentExpense.IsMileage ? "MapAttachment" : string.Empty;
                                    string attachmentType = DataStructure.ReadRegAttributeString(xc_attachment, "AttachmentType", defAttType);
                                    await DocumentExpense.DownloadAttachmentFromLink(attachmentOriginalFilename, attachmentType, attachmentLink, false, true);
                                }
                                #endregion
                            }
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs only for saved, non-template expense or mileage documents. The scan stops at the first
    /// missing file. When connected, the list is reloaded from online, emptied on failure, and the
    /// control is refreshed between processing on and off. When offline, only the no-connection
    /// alert is shown, because successDownloadImages stays true.
    /// </summary>
    private async Task DownloadAttachmentIfNotPresent()
    {
        //Document is in templatelist or is a new document?
        if (!NewDocument && !IsTemplateDocument)
        {
            if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
            {
                bool updateImageListFromOnline = false;
                bool successDownloadImages = true;
                foreach (string att in DocumentExpense.imageList)
                {
                    bool fileExist = await AttachmentFileExist(att);
                    if (!fileExist)
                    {
                        updateImageListFromOnline = true;
                        break;
                    }
                }
                if (updateImageListFromOnline)
                {
                    if (DataStructure.IsConnected)
                    {
                        this.attachmentAndRouteControl.SetAttachmentProcessing(true, false);
                        successDownloadImages = await UpdateImageListFromOnlineOK();
                        if (!successDownloadImages)
                        {
                            DocumentExpense.imageList.Clear();
                        }
                        this.attachmentAndRouteControl.UpdateAttachmentList(false);
                        this.attachmentAndRouteControl.SetAttachmentProcessing(false, false);
                    }
                    else
                    {
                        await DisplayAlert(CurrentPageTitle, DalrodexResources.HistoryDocument_NoInternetConnection_Err, DalrodexResources.Message_OK);
                    }
                }
                if (!successDownloadImages)
                {
                    // This alert fires only after a failed online reload. The image list has
                    // already been emptied at that point, so the control shows no attachments.
                    await DisplayAlert(CurrentPageTitle, DalrodexResources.HistoryDocument_CannotDownloadAttachments_Err, DalrodexResources.Message_OK);
                }
            }
        }
    }

    /// <summary>
    /// Entry point of submission, and it needs both IsConnectionAllowed and IsConnected. The
    /// version number is reset to documentVersionNumberStart and isSubmitting is set before
    /// CompileDocumentElements runs its final compile. Everything after that works on the compiled
    /// values.
    /// </summary>
    public async Task SubmitDocument()
    {
        if (DataStructure.IsConnectionAllowed)
        {
            if (DataStructure.IsConnected)
            {
                UnFocusAllFields(null);
                documentPageContent.IsProgressing = true;
                await App.ExpensesFolder.IsDocumentDependenciesGoodToGo(DocumentExpense);
                DocumentExpense.DocumentVersionNo = documentVersionNumberStart;
                isSubmitting = true;
                await CompileDocumentElements(finalCompile: true);
                var confirmMessage = string.Empty;
                // Only Invoice and PerDiem have a similar-document confirmation text. Other
                // registration types keep an empty message.
                switch (DocumentExpense.RegistrationType)
                {
                    case Expense.ExpenseRegistrationType.Invoice:
                        confirmMessage = DalrodexResources.SubmitExpense_SimilarExpenseAlreadySent_Confirm;
                        break;
                    case Expense.ExpenseRegistrationType.PerDiem:
                        confirmMessage = DalrodexResources.SubmitPerDiem_SimilarPerDiemAlreadySent_Confirm;
                        break;
                }

                // When AskToMergeIfDuplicateExists returns true, submission stops here with all
                // submit states reset.
                if (await AskToMergeIfDuplicateExists(NewDocument, false))
                {
                    isSubmitting = false;
                    documentPageContent.IsProgressing = false;
                    submitControl.SetToMinimum();
                    return;
                }

                // The similar-document prompt appears only when SimilarDocumentAlreadySent is
                // true. The per-diem prompt is asked only if the first one passed, and a No to
                // either stops the submission.
                var ok = App.ExpensesFolder.SimilarDocumentAlreadySent(DocumentExpense) ? await DisplayAlert(CurrentPageTitle, confirmMessage, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No) : true;
                if (ok)
                    ok = PerDiemDetailsAllFine() ? true : await DisplayAlert(CurrentPageTitle, DalrodexResources.PerDiem_NoDetailsSelected_Warning, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                if (ok)
                {
                    // Default and pinned values are saved before SendDocument, so they persist
                    // even when SendDocument later refuses or the user cancels.
                    await DocumentExpense.SaveDefaultValuesAsync();
                    await DocumentExpense.SavePinnedValuesAsync();
                    await SendDocument();
                }
                else
                {
                    isSubmitting = false;
                    documentPageContent.IsProgressing = false;
                    submitControl.SetToMinimum();
                }
            }
            else
            {
                await DisplayAlert(CurrentPageTitle, DalrodexResources.Submit_NeedInternetToSubmit_Err, DalrodexResources.Message_OK);
                submitControl.SetToMinimum();
                if (!DataStructure.IsConnected)
                {
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("NoInternet_SubmitDocument");
                }
            }
        }
        else
        {
            // When connection is not allowed at all, the progress indicator is cleared here as
            // well, alongside the message and the control reset.
            await DisplayAlert(CurrentPageTitle, DalrodexResources.Submit_NeedInternetToSubmit_Err, DalrodexResources.Message_OK);
            this.documentPageContent.IsProgressing = false;
            submitControl.SetToMinimum();
            if (!DataStructure.IsConnected)
            {
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("NoInternet_SubmitDocument");
            }
        }
    }

    /// <summary>
    /// A non-per-diem document always passes. So does a per-diem document when none of the seven PD
    /// fields belongs to the PD page. Otherwise at least one detail line must have at least one
    /// flag set, and an empty detailList fails.
    /// </summary>
    private bool PerDiemDetailsAllFine()
    {
        if (!DocumentExpense.IsPerDiem)
            return true;

        bool hasDeber = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-ACCOMMODATION");
        bool hasFrukost = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-BREAKFAST");
        bool hasLunch = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-LUNCH");
        bool hasMiddag = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-DINNER");
        bool hasDrycken = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-DRINKS");
        bool hasUnderhallning = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-ENTERTAINMENT");
        bool hasTransport = DataStructure.FieldBelongsToPage((int)DataStructure.AllMobilePages.PD, "PD-TRANSPORT");

        if (!hasDeber && !hasFrukost && !hasLunch && !hasMiddag && !hasDrycken && !hasUnderhallning && !hasTransport)
            return true;

        foreach (var perDiemLine in DocumentExpense.detailList)
        {
            if (perDiemLine.PerDiemDetailAccommodation || perDiemLine.PerDiemDetailBreakfast || perDiemLine.PerDiemDetailLunch || perDiemLine.PerDiemDetailDinner || perDiemLine.PerDiemDetailDrinks || perDiemLine.PerDiemDetailEntertainment || perDiemLine.PerDiemDetailTransport)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only attendee-button elements in fieldStack are refreshed. Each one gets both its field
    /// value and its icon updated.
    /// </summary>
    public void UpdateAttendeeField()
    {
        foreach (var item in fieldStack.Children)
        {
            if (item is DocumentPageElement && (item as DocumentPageElement).FieldType == (int)DataStructure.FieldTypes.AttendeeButton)
            {
                (item as DocumentPageElement).UpdateField();
                (item as DocumentPageElement).SetAttendeeIconImage();
            }
        }
    }

    public void UpdateAllocationField()
    {
        if (allocationSelectControl is not null)
        {
            allocationSelectControl.UpdateField();
        }
    }

    /// <summary>
    /// Both settlement controls are optional on the page, so each is refreshed only when it exists.
    /// </summary>
    private void UpdateSettlementControl()
    {
        if (settlementControl is not null)
        {
            settlementControl.UpdateControlLabel();
        }
        if (settlementDetailControl is not null)
        {
            settlementDetailControl.UpdateDetailControl();
        }
    }

    /// <summary>
    /// The list type depends on the active main button and the API version. Documents uses
    /// DocumentList under API version 1 and HistoricalDocumentList otherwise. Settlements uses
    /// SettlementList in both cases, and any other button triggers no refresh.
    /// </summary>
    private async Task RefreshDocumentList()
    {
        if (DataStructure.IsApiVersion1)
        {
            switch (ActiveMainView.ActiveButtonAction)
            {
                case ActiveMainView.ActiveButton.Documents:
                    App.ExpensesFolder.RefreshDocumentList((int)ExpenseList.ListType.DocumentList);
                    break;
                case ActiveMainView.ActiveButton.Settlements:
                    App.ExpensesFolder.RefreshDocumentList((int)ExpenseList.ListType.SettlementList);
                    break;
            }
        }
        else
        {
            switch (ActiveMainView.ActiveButtonAction)
            {
                case ActiveMainView.ActiveButton.Documents:
                    App.ExpensesFolder.RefreshDocumentList((int)ExpenseList.ListType.HistoricalDocumentList);
                    break;
                case ActiveMainView.ActiveButton.Settlements:
                    App.ExpensesFolder.RefreshDocumentList((int)ExpenseList.ListType.SettlementList);
                    break;
            }
        }
    }

    /// <summary>
    /// The progress indicator covers the whole operation. The move uses this document's id and
    /// version. On success, the amount-changed flag is set, the document count is updated and the
    /// settlement controls are refreshed. The selection is cleared whether or not the move worked.
    /// </summary>
    public async Task MoveSelectedDocumentsToSettlement()
    {
        this.documentPageContent.IsProgressing = true;
        if (selectionList.Any()) // Kollar ifall selectionList är tom...
        {
            if (await App.ExpensesFolder.MoveSelectedDocumentsToSettlement(DocumentExpense, this.selectionList, this.DocumentExpense.ExpenseId, this.DocumentExpense.DocumentVersionNo))
            {
                App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;
                await App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
                this.UpdateSettlementControl();
            }
            else
            {
                await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SettlementList_NotPossibleToMoveDocuments_Err, DalrodexResources.Message_OK);
            }
            this.selectionList.Clear();
        }
        // The list is refreshed even when nothing was selected.
        await RefreshDocumentList();

        this.documentPageContent.IsProgressing = false;
    }

    /// <summary>
    /// A field with no element on the page counts as not visible.
    /// </summary>
    private bool FieldIsVisible(string fieldName)
    {
        DocumentPageElement cElem = GetElementField(fieldName);
        return cElem is null ? false : cElem.IsVisible;
    }

    /// <summary>
    /// A field is editable only when the configuration allows it for this registration type,
    /// AllowEdit is set and the element is enabled. PAYMENT TYPE is additionally locked for bank
    /// transactions. A missing element yields false.
    /// </summary>
    private bool FieldIsEditable(string fieldName)
    {
        DocumentPageElement cElem = GetElementField(fieldName);
        bool enEnabled = cElem is null ? false : cElem.ElementIsEnabled;
        return (DataStructure.IsFieldEditable(fieldName, DocumentExpense.RegistrationType) & AllowEdit) && enEnabled && (fieldName != "PAYMENT TYPE" || !IsBankTransaction);
    }

    /// <summary>
    /// Restricts currencies only when UseOnlyDefaultCurrency is set. For example, with default
    /// "EUR", "USD" is rejected and "EUR" is accepted. Without the setting, every value passes.
    /// </summary>
    private bool IsCurrencyValid(string currecny) {
        if(DataStructure.UseOnlyDefaultCurrency && currecny != DataStructure.DefaultCurrency) {
            return false;
        }
        return true;
    }
}
