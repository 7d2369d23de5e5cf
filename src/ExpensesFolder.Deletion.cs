/*
 * Handles the lifecycle of expense documents kept in the in-memory folder lists: draftList,
 * reminderList, sentList, approvedList, submittedList, Expenses, the template collections and
 * selectedExpense. It moves selected receipts, mileages and per diems into a settlement on the
 * server, then saves the returned document versions on the local copies. It deletes settlement
 * members, templates, single expenses and aged sent items from those lists, from local storage and
 * from attachment storage, and it sends delete requests for approved or rejected documents online.
 * It also imports a shared incoming file and counts the documents shown per folder group, skipping
 * those that belong to a known settlement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Interface;
using ZennoRa.Pages;
using Microsoft.AppCenter.Analytics;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZennoRa
{
    public partial class ExpensesFolder : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns true only when the server accepted the move and its response listed at least one
        /// new document version. Null or empty input, a missing access token, a rejected response,
        /// an unparsable response or any exception before the local update all return false, and
        /// none of these change local data. The int value of each dictionary entry is a document
        /// type code, passed to FieldBelongsTo to choose the XML list the entry goes into.
        /// </summary>
        public async Task<bool> MoveSelectedDocumentsToSettlement(Expense settlementDocument, IDictionary<Guid, int> listOfDocumentsIds, Guid settlementId, Guid settlementDocVersion)
        {
            // Stays null unless the server call succeeds and versions are parsed, and null is what
            // sends the method to the final return false.
            IDictionary<Guid, Guid> newDocumentVersions = null;
            try
            {
                if ((listOfDocumentsIds != null) && (listOfDocumentsIds.Any()))
                {
                    XElement expenseListDoc = new XElement("ReceiptList");
                    XElement mileageListDoc = new XElement("MileageList");
                    XElement perDiemListDoc = new XElement("PerDiemList");
                    bool haveExpenses = false;
                    bool haveMileages = false;
                    bool havePerDiems = false;
                    foreach (KeyValuePair<Guid, int> expenseGuid in listOfDocumentsIds)
                    {
                        // For a GUID that is not in the local Expenses list, this is Guid.Empty,
                        // and that value is still sent as the DocumentVersion attribute.
                        Guid docVersion = await GetDocumentVersion(expenseGuid.Key);
                        // The type checks run in the order expense, mileage, per diem, and the
                        // first match wins; an entry that matches none of them is left out of the
                        // request without any error.
                        if (FieldBelongsTo.BelongsToExpense(expenseGuid.Value))
                        {
                            XElement itemGuidElem = new XElement("Receipt");
                            itemGuidElem.SetAttributeValue("GUID", expenseGuid.Key);
                            itemGuidElem.SetAttributeValue("DocumentVersion", docVersion);
                            // The element returned for this document is nested inside its Receipt
                            // element, so each moved item carries the settlement-derived values
                            // alongside its GUID and version.
                            XElement tagValues = await SetTransferFieldValuesFromSettlement(settlementDocument, expenseGuid.Key);
                            itemGuidElem.Add(tagValues);
                            expenseListDoc.Add(itemGuidElem);
                            haveExpenses = true;
                        }
                        else if (FieldBelongsTo.BelongsToMileage(expenseGuid.Value))
                        {
                            XElement itemGuidElem = new XElement("Mileage");
                            itemGuidElem.SetAttributeValue("GUID", expenseGuid.Key);
                            itemGuidElem.SetAttributeValue("DocumentVersion", docVersion);
                            XElement tagValues = await SetTransferFieldValuesFromSettlement(settlementDocument, expenseGuid.Key);
                            itemGuidElem.Add(tagValues);
                            mileageListDoc.Add(itemGuidElem);
                            haveMileages = true;
                        }
                        else if (FieldBelongsTo.BelongsToPerDiem(expenseGuid.Value))
                        {
                            XElement itemGuidElem = new XElement("PerDiem");
                            itemGuidElem.SetAttributeValue("GUID", expenseGuid.Key);
                            itemGuidElem.SetAttributeValue("DocumentVersion", docVersion);
                            XElement tagValues = await SetTransferFieldValuesFromSettlement(settlementDocument, expenseGuid.Key);
                            itemGuidElem.Add(tagValues);
                            perDiemListDoc.Add(itemGuidElem);
                            havePerDiems = true;
                        }
                    }

                    // Only lists that received items are attached. For one receipt and one mileage
                    // the body is Root > ReceiptList > Receipt and Root > MileageList > Mileage,
                    // with no PerDiemList. If no entry matched a type, an empty Root is still
                    // sent.
                    XElement rootDoc = new XElement("Root");
                    if (haveExpenses) rootDoc.Add(expenseListDoc);
                    if (haveMileages) rootDoc.Add(mileageListDoc);
                    if (havePerDiems) rootDoc.Add(perDiemListDoc);

                    string accessToken = await DataStructure.GetAccessToken();
                    // Without a token no request is made and newDocumentVersions stays null, so
                    // the method returns false.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // The route embeds both the settlement's GUID and its current version
                        // GUID, so the server receives the settlement version the client holds.
                        string webAddress = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/settlement/" + settlementId + "/" + settlementDocVersion + "/moveDocumentsToSettlement";
                        string responseXml = await WebServiceHelper.WebMoveDocumentsToSettlement(rootDoc.ToString(), webAddress, accessToken);
                        // A failed response returns here before any local expense is touched.
                        if (!DataStructure.ParseOnlineResponse(responseXml)) return false;
                        newDocumentVersions = ParseNewDocumentVersions(responseXml);
                    }
                }
            }
            catch
            {
                return false;
            }

            // This local update runs outside the try block, so an exception while saving an
            // expense reaches the caller instead of becoming false.
            if (newDocumentVersions != null)
            {
                foreach (KeyValuePair<Guid, Guid> pair in newDocumentVersions)
                {
                    // Each GUID the server returned is looked up locally together with the
                    // settlement document; a GUID with no local expense is skipped and does not
                    // change the result.
                    Expense expense = GetAndInsertSettlementDimValues(settlementDocument, pair.Key);
                    if (expense != null)
                    {
                        expense.SettlementGuid = settlementId;
                        expense.DocumentVersionNo = pair.Value;
                        await expense.SaveLocalAsync();
                    }
                }
                // True even if some returned GUIDs had no local expense, because success depends
                // only on the server reply.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a map from document GUID to new version by reading every Receipt, Mileage and
        /// PerDiem element at any depth of the response. Malformed XML, a GUID that appears twice
        /// (Dictionary.Add throws) or a response without such elements all give null, so the caller
        /// cannot tell these cases apart.
        /// </summary>
        private IDictionary<Guid, Guid> ParseNewDocumentVersions(string responseXml)
        {
            try
            {
                XElement rootElement = XElement.Parse(responseXml);
                Dictionary<Guid, Guid> guidVersionDict = new Dictionary<Guid, Guid>();
                foreach (XElement itemElem in rootElement.Descendants("Receipt"))
                {
                    Guid documentGUID = DataStructure.ReadRegAttributeGuid(itemElem, "GUID");
                    Guid documentVersion = DataStructure.ReadRegAttributeGuid(itemElem, "DocumentVersion");
                    guidVersionDict.Add(documentGUID, documentVersion);
                }
                foreach (XElement itemElem in rootElement.Descendants("Mileage"))
                {
                    Guid documentGUID = DataStructure.ReadRegAttributeGuid(itemElem, "GUID");
                    Guid documentVersion = DataStructure.ReadRegAttributeGuid(itemElem, "DocumentVersion");
                    guidVersionDict.Add(documentGUID, documentVersion);
                }
                foreach (XElement itemElem in rootElement.Descendants("PerDiem"))
                {
                    Guid documentGUID = DataStructure.ReadRegAttributeGuid(itemElem, "GUID");
                    Guid documentVersion = DataStructure.ReadRegAttributeGuid(itemElem, "DocumentVersion");
                    guidVersionDict.Add(documentGUID, documentVersion);
                }
                // An empty result is turned into null so that the caller treats it the same as a
                // failure.
                return (guidVersionDict.Any()) ? guidVersionDict : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Declared async but contains no await, so it completes synchronously; it returns the
        /// locally stored version, or Guid.Empty when the expense is not found locally.
        /// </summary>
        private async Task<Guid> GetDocumentVersion(Guid expenseId)
        {
            Expense expense = GetExpense(expenseId);
            if (expense != null) return expense.DocumentVersionNo;
            return Guid.Empty;
        }

        /// <summary>
        /// Imports the file held by IncomingFileHandler into the quick-image store. Image files get
        /// a generated image name and go through CreateImage; any other file gets a document name
        /// built from the original name with spaces turned into underscores, and goes through
        /// CreateDocument. Returns null when the file content could not be read.
        /// </summary>
        public async Task<QuickImageDescription> MoveIncomingFileToQuickImageList()
        {
            bool isImageFile = DataStructure.IsImageFile(IncomingFileHandler.IncomingFilename);
            QuickImageHandling quickImageHandler = new QuickImageHandling();
            //in case of IncomingFilename , the space must be replaced with _ 
            string filename = IncomingFileHandler.IncomingFilename;
            // The underscored name is used only in the document branch; image files receive a
            // fully generated name.
            filename = filename.Replace(' ', '_');

            string incomingfilepath = IncomingFileHandler.IncomingFilepath;
            string newFilename = string.Empty;
            // The loading flag is set before the file is read, and this method does not clear it.
            expenseInfoPart.SharedImageStorageIsLoading = true;
            // The analytics event is recorded before the read, so it is counted even when the
            // import later produces nothing.
            Analytics.TrackEvent("SavedReceipt", new Dictionary<string, string>() { { "Added From", "SharedDocument" } });
            QuickImageDescription quickImageDescription = null;
            if (isImageFile)
            {
                newFilename = DataStructure.GenerateImageFilename();
                byte[] newImage = await FileHelper.ReadImagefilepathAsync(incomingfilepath);
                // If the read returns null, quickImageDescription stays null and the caller
                // receives null.
                if (newImage != null) quickImageDescription = await quickImageHandler.CreateImage(newImage, newFilename, String.Empty, String.Empty, true);
            }
            else
            {
                newFilename = DataStructure.GenerateDocumentFilename(filename);
                byte[] newContent = await FileHelper.ReadImagefilepathAsync(incomingfilepath);
                if (newContent != null) quickImageDescription = await quickImageHandler.CreateDocument(newContent, newFilename, String.Empty, String.Empty);
            }
            // The incoming file is removed whether or not the import succeeded, so a failed import
            // cannot be retried from the same path.
            IncomingFileHandler.DeleteIncomingFilepath();
            return quickImageDescription;
        }


        /// <summary>
        /// Returns the path the rest of the app should use for the incoming file. On iOS, or when
        /// isQuickImageFile is set, the file is copied first and the copy's path is returned;
        /// otherwise the original incoming path is returned unchanged. Spaces become underscores
        /// only when isQuickImageFile is false.
        /// </summary>
        public async Task<string> SetIncomingFile(bool isQuickImageFile = false)
        {
            //in case of IncomingFilename , the space must be replaced with _
            string filename = isQuickImageFile ? IncomingFileHandler.IncomingFilename : IncomingFileHandler.IncomingFilename.Replace(' ', '_');
            string incomingfilepath = IncomingFileHandler.IncomingFilepath;

            //Android filepath can be accessed, iOS must be copied
            if ((Device.RuntimePlatform == Device.iOS) | isQuickImageFile)
            {
                // The copy is stored under the adjusted filename, so on iOS a shared file named
                // "my receipt.jpg" is copied as "my_receipt.jpg".
                string newFilePath = await FileHelper.CopyIncomingFileAsync(incomingfilepath, filename, false);
                // Only image copies get a thumbnail; a copied non-image file returns its path
                // without one.
                if (DataStructure.IsImageFile(newFilePath))
                {       //make thumbnail of new image
                    // The copied image is read back, resized with the fixed size argument and the
                    // configured picture quality, and written as a sibling file that takes the
                    // copy's base name with a .thm extension, e.g. my_receipt.jpg gives
                    // my_receipt.thm.
                    byte[] fileContent = await FileHelper.ResizeImage(await FileHelper.ReadImagefileAsync(newFilePath), 300, DataStructure.PictureQuality, true);
                    await FileHelper.WriteImagefileAsync(Path.GetFileNameWithoutExtension(newFilePath) + ".thm", fileContent, !isQuickImageFile, false);
                }
                return newFilePath;
            }
            else
                return incomingfilepath;
        }

        /// <summary>
        /// Works as a one-shot switch: the global permission is cleared as soon as the message is
        /// requested, so later calls do nothing until something sets AllowShowInfoMessage again.
        /// Contains no await and runs synchronously.
        /// </summary>
        public async Task CheckIfShowInfoMessage()
        {
            if (DataStructure.AllowShowInfoMessage)
            {
                DataStructure.AllowShowInfoMessage = false;
                expenseInfoPart.ShowStartupInfoMessage = true;
            }
        }

        /// <summary>
        /// The comparison runs at most once per calendar day after the stored date. The date is
        /// saved only when an upgrade is needed; when none is needed the flag is cleared but the
        /// date is not stored, so each later call that day compares again.
        /// </summary>
        public async Task CheckIfUpgradeIsNeeded()
        {
            DateTime today = DateTime.Today.Date;
            DateTime lastCheck = DataStructure.LastCheckForAppUpgrade;
            if (today > lastCheck)
            {
                if (DataStructure.WebAppVersionExpected > App.AppVersionValue)
                {
                    expenseInfoPart.UpgradeIsNeeded = true;
                    //Update date
                    DataStructure.LastCheckForAppUpgrade = today;
                    await DataStructure.SaveDalrodexRegSettings();
                }
                else
                    expenseInfoPart.UpgradeIsNeeded = false;
            }
        }


        /// <summary>
        /// Refreshes the display properties of every item in Expenses: the type text from the
        /// EXPENSE TYPE lookup, a paper-clip icon when the expense has images, and a warning icon
        /// when the status is 4 and an attention log exists. Otherwise the just-added icon is shown
        /// if ExpenseJustAdded is set, and the empty image if not. Contains no await.
        /// </summary>
        public async Task UpdateExpenseTypes()
        {
            foreach (Expense expense in Expenses)
            {
                expense.ExpenseLineType = DataStructure.GetLookupDescription("EXPENSE TYPE", expense.ExpenseType);
                expense.AttachmentImage = expense.imageList.Any() ? DataStructure.GetPaperClipImageSource() : ImageSource.FromFile("empty.png");

                // The warning takes priority over the just-added marker, so a just-added expense
                // with status 4 and a log shows only the warning.
                if (expense.ExpenseStatus == 4 && !String.IsNullOrEmpty(expense.ExpenseAttentionLog))
                    expense.DocumentWarningImage = ImageSource.FromFile("warning.png");
                else
                    expense.DocumentWarningImage = (expense.ExpenseJustAdded) ? DataStructure.GetJustAddedImageSource() : ImageSource.FromFile("empty.png");

            }
        }

        /// <summary>
        /// Clear is called only when the list has items, so calling this on an empty list changes
        /// nothing.
        /// </summary>
        public void ClearExpenseList()
        {
            if (Expenses.Any())
                Expenses.Clear();
        }


        /// <summary>
        /// Removes every document linked to the given settlement from the draft, reminder, sent and
        /// approved lists, deleting the stored document and its attachment files. Draft items are
        /// always deleted. In the other three lists, a bank transaction is detached instead of
        /// deleted when the settlement status is 3, and it stays in its list.
        /// </summary>
        public async Task DeleteSettlementItems(Expense settlement)
        {
            Guid settlementGuid = settlement.ExpenseId;
            int settlementStatus = settlement.ExpenseStatus;

            // The count is taken once. The loop then runs that many times, and index moves forward
            // only when an item stays, because RemoveAt shifts later items down. For [A(s), B,
            // C(s)], where s marks the settlement: A is removed, leaving [B, C] with index 0; B
            // stays and index becomes 1; C is removed, leaving [B].
            int noOfElements = draftList.Count();
            int index = 0;
            for (int count = 0; count < noOfElements; count++)
            {
                if (draftList[index].GetSettlementGuid() == settlementGuid)
                {
                    // imageList is read from the in-memory object after its stored copy is
                    // deleted, so the attachment names are still available for cleanup.
                    await draftList[index].DeleteAsync();
                    foreach (string thumbFile in draftList[index].imageList)
                    {
                        await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                    }
                    //Also delete old expense filename because of shared settlement documents 
                    if (ExpensesListContainId(draftList[index].ExpenseId))
                        ExpensesListRemoveId(draftList[index].ExpenseId);

                    // RemoveAt without advancing index: the next item has moved into this slot.
                    draftList.RemoveAt(index);
                }
                else
                    index++;
            }

            noOfElements = reminderList.Count();
            index = 0;
            for (int count = 0; count < noOfElements; count++)
            {
                if (reminderList[index].GetSettlementGuid() == settlementGuid)
                {
                    // A kept bank transaction has its settlement link cleared and saved, and index
                    // advances because the item stays in the list.
                    if (reminderList[index].BankTransaction && settlementStatus == 3)
                    {
                        //Bank transactions are moved from settlement & will be visible in reminder/sent page instead of being deleted
                        reminderList[index].SettlementGuid = Guid.Empty;
                        await reminderList[index].SaveLocalAsync();
                        index++;
                    }
                    else
                    {
                        await reminderList[index].DeleteAsync();
                        foreach (string thumbFile in reminderList[index].imageList)
                        {
                            await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                        }
                        //Also delete old expense filename because of shared settlement documents 
                        if (ExpensesListContainId(reminderList[index].ExpenseId))
                            ExpensesListRemoveId(reminderList[index].ExpenseId);

                        reminderList.RemoveAt(index);
                    }
                }
                else
                    index++;
            }

            // Same in-place scan as for the reminder list, with the same bank-transaction
            // exception for status 3.
            noOfElements = sentList.Count();
            index = 0;
            for (int count = 0; count < noOfElements; count++)
            {
                if (sentList[index].GetSettlementGuid() == settlementGuid)
                {

                    if (sentList[index].BankTransaction && settlementStatus == 3)
                    {
                        //Bank transactions are moved from settlement & will be visible in reminder/sent page instead of being deleted
                        sentList[index].SettlementGuid = Guid.Empty;
                        await sentList[index].SaveLocalAsync();
                        index++;
                    }
                    else
                    {
                        await sentList[index].DeleteAsync();
                        foreach (string thumbFile in sentList[index].imageList)
                        {
                            await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                        }
                        //Also delete old expense filename because of shared settlement documents 
                        if (ExpensesListContainId(sentList[index].ExpenseId))
                            ExpensesListRemoveId(sentList[index].ExpenseId);

                        sentList.RemoveAt(index);
                    }
                }
                else
                    index++;
            }


            // Same in-place scan for the approved list, with the same bank-transaction exception
            // for status 3.
            noOfElements = approvedList.Count();
            index = 0;
            for (int count = 0; count < noOfElements; count++)
            {
                if (approvedList[index].GetSettlementGuid() == settlementGuid)
                {

                    if (approvedList[index].BankTransaction && settlementStatus == 3)
                    {
                        //Bank transactions are moved from settlement & will be visible in reminder/sent page instead of being deleted
                        approvedList[index].SettlementGuid = Guid.Empty;
                        await approvedList[index].SaveLocalAsync();
                        index++;
                    }
                    else
                    {
                        await approvedList[index].DeleteAsync();
                        foreach (string thumbFile in approvedList[index].imageList)
                        {
                            await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                        }
                        //Also delete old expense filename because of shared settlement documents 
                        if (ExpensesListContainId(approvedList[index].ExpenseId))
                            ExpensesListRemoveId(approvedList[index].ExpenseId);

                        approvedList.RemoveAt(index);
                    }
                }
                else
                    index++;
            }

        }


        /// <summary>
        /// With onlyOne set, the selection is replaced: it ends up holding just fileName, or
        /// nothing when isSelected is false. Otherwise the call toggles one entry without adding
        /// duplicates. For example, selecting "a" and then "b" in multi mode gives {a, b}, and
        /// deselecting "a" then gives {b}.
        /// </summary>
        public void SetSelectedExpense(string fileName, bool isSelected, bool onlyOne = true)
        {
            if (onlyOne)
            {
                selectedExpense.Clear();
                if (isSelected) selectedExpense.Add(fileName);
            }
            else
            {
                if (selectedExpense.Contains(fileName) && !isSelected)
                    selectedExpense.Remove(fileName);
                else if (!selectedExpense.Contains(fileName) & isSelected)
                    selectedExpense.Add(fileName);
            }
        }

        public void ResetSelectedExpenseList()
        {
            selectedExpense.Clear();
        }


        public bool IsExpenseSelected(string fileName)
        {
            return (selectedExpense.Contains(fileName));
        }

        /// <summary>
        /// Sends delete requests for the given documents to the server, one request per type that
        /// is present: expense, mileage, settlement and per diem, each to its own route. Each body
        /// is a Receipts element holding one ApproveRejected child with a GUID attribute per
        /// document. Responses are ignored and local lists are not changed. An exception stops any
        /// requests still pending and is swallowed.
        /// </summary>
        public async Task DeleteExpensesFromOnline(IDictionary<Guid, int> listOfExpensesToDelete, bool isHistoricData)
        {
            try
            {
                if ((listOfExpensesToDelete != null) && (listOfExpensesToDelete.Any()))
                {
                    XElement expenseDoc = new XElement("Receipts");
                    XElement mileageDoc = new XElement("Receipts");
                    XElement settlementDoc = new XElement("Receipts");
                    XElement perDiemDoc = new XElement("Receipts");
                    bool haveExpenses = false;
                    bool haveMileages = false;
                    bool haveSettlements = false;
                    bool havePerDiems = false;

                    foreach (KeyValuePair<Guid, int> expenseGuid in listOfExpensesToDelete)
                    {
                        // An element is built for every entry, but an entry whose type code
                        // matches none of the four checks is never added to any body.
                        XElement thisExpense = new XElement("ApproveRejected");
                        thisExpense.SetAttributeValue("GUID", expenseGuid.Key);
                        if (FieldBelongsTo.BelongsToExpense(expenseGuid.Value))
                        {
                            expenseDoc.Add(thisExpense);
                            haveExpenses = true;
                        }
                        else if (FieldBelongsTo.BelongsToMileage(expenseGuid.Value))
                        {
                            mileageDoc.Add(thisExpense);
                            haveMileages = true;
                        }
                        else if (FieldBelongsTo.BelongsToSettlement(expenseGuid.Value))
                        {
                            settlementDoc.Add(thisExpense);
                            haveSettlements = true;
                        }
                        else if (FieldBelongsTo.BelongsToPerDiem(expenseGuid.Value))
                        {
                            perDiemDoc.Add(thisExpense);
                            havePerDiems = true;
                        }
                    }

                    // Historic data always goes to the v2 API path; current data uses the
                    // configured API version.
                    string apiVersion = isHistoricData ? "v2" : DataStructure.WebApiOnlineUrlVersion;
                    string accessToken = await DataStructure.GetAccessToken();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        string webAddress = string.Empty;
                        if (haveExpenses)
                        {
                            webAddress = DataStructure.WebDalrodexOnlineUrl + "/api/" + apiVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/deleteapprovedrejected";
                            await WebServiceHelper.WebDeleteExpenseListAsync(expenseDoc.ToString(), webAddress, accessToken);
                        }

                        if (haveMileages)
                        {
                            webAddress = DataStructure.WebDalrodexOnlineUrl + "/api/" + apiVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/mileage/deleteapprovedrejected";
                            await WebServiceHelper.WebDeleteExpenseListAsync(mileageDoc.ToString(), webAddress, accessToken);
                        }

                        if (haveSettlements)
                        {
                            webAddress = DataStructure.WebDalrodexOnlineUrl + "/api/" + apiVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/settlement/deleteapprovedrejected";
                            await WebServiceHelper.WebDeleteExpenseListAsync(settlementDoc.ToString(), webAddress, accessToken);
                        }

                        if (havePerDiems)
                        {
                            webAddress = DataStructure.WebDalrodexOnlineUrl + "/api/" + apiVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/perdiem/deleteapprovedrejected";
                            await WebServiceHelper.WebDeleteExpenseListAsync(perDiemDoc.ToString(), webAddress, accessToken);
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Removes a template from the collection that matches its kind (expense, route or per
        /// diem, checked in that order) and deletes its stored copy. The match is made by Filename
        /// and stops at the first hit. Returns true only if a match was found; a template of none
        /// of these kinds, one not in the collection, or any exception returns false.
        /// </summary>
        public async Task<bool> DeleteDocumentTemplate(Expense template)
        {
            try
            {
                bool foundOk = false;
                if (template.IsExpenseTemplate)
                {

                    int indexTemplate = 0;
                    foreach (Expense exp in ExpenseTemplates)
                    {
                        if (template.Filename == exp.Filename)
                        {
                            foundOk = true;
                            break;
                        }
                        else
                            indexTemplate++;
                    }
                    if (foundOk)
                    {
                        // The entry leaves the collection before DeleteAsync runs, so if that
                        // deletion throws, the template is already gone from the list while the
                        // method returns false.
                        ExpenseTemplates.RemoveAt(indexTemplate);
                        await template.DeleteAsync();
                    }

                }
                else if (template.IsRouteTemplate)
                {
                    // Route details are cleared before the search, so this happens even when the
                    // template is not found in RouteTemplates.
                    await template.ClearExistingRouteDetails();

                    int indexTemplate = 0;
                    foreach (Expense exp in RouteTemplates)
                    {
                        if (template.Filename == exp.Filename)
                        {
                            foundOk = true;
                            break;
                        }
                        else
                            indexTemplate++;
                    }
                    if (foundOk)
                    {
                        RouteTemplates.RemoveAt(indexTemplate);
                        await template.DeleteAsync();
                    }
                }
                else if (template.IsPerDiemTemplate)
                {

                    int indexTemplate = 0;
                    foreach (Expense exp in PerDiemTemplates)
                    {
                        if (template.Filename == exp.Filename)
                        {
                            foundOk = true;
                            break;
                        }
                        else
                            indexTemplate++;
                    }
                    if (foundOk)
                    {
                        PerDiemTemplates.RemoveAt(indexTemplate);
                        await template.DeleteAsync();
                    }

                }

                return foundOk;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Deletes one expense: it is removed from the Expenses list only if an item with the same
        /// ExpenseId is there, then its stored copy and each attachment file are deleted. Any
        /// exception is swallowed, which leaves whatever steps already ran in place.
        /// </summary>
        public async Task DeleteExpense(Expense expense)
        {
            try
            {
                //Also delete old expense filename because of shared settlement documents 
                if (ExpensesListContainId(expense.ExpenseId))
                    App.ExpensesFolder.RemoveExpense(expense);
                await expense.DeleteAsync();
                foreach (string thumbFile in expense.imageList)
                {
                    await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as DeleteExpense, but RemoveExpense is awaited and is called without first checking
        /// whether the expense is in the Expenses list.
        /// </summary>
        public async Task DeleteExpenseNoVerify(Expense expense)
        {
            try
            {
                await App.ExpensesFolder.RemoveExpense(expense);
                await expense.DeleteAsync();
                foreach (string thumbFile in expense.imageList)
                {
                    await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Purges sent items by age according to DeleteSentItemsIndex: 0 disables it, 1 to 4 set a
        /// cutoff of 14 days, 1, 3 or 6 months before today, and any other value returns without
        /// changes. With index 2, an item last modified 40 days ago falls before the cutoff and is
        /// deleted, with its attachments.
        /// </summary>
        public async Task DeleteSentExpensesToOld()
        {
            try
            {
                if (DataStructure.DeleteSentItemsIndex == 0) return;

                int noOfElems = sentList.Count();
                DateTime deleteOlderThan;
                switch (DataStructure.DeleteSentItemsIndex)
                {
                    case 1:
                        deleteOlderThan = DateTime.Today.AddDays(-14);
                        break;
                    case 2:
                        deleteOlderThan = DateTime.Today.AddMonths(-1);
                        break;
                    case 3:
                        deleteOlderThan = DateTime.Today.AddMonths(-3);
                        break;
                    case 4:
                        deleteOlderThan = DateTime.Today.AddMonths(-6);
                        break;
                    default:
                        return;
                }

                // Uses the same in-place removal scan as DeleteSettlementItems: index advances
                // only when the item is kept.
                int index = 0;
                for (int count = 0; count < noOfElems; count++)
                {
                    if (sentList[index].LastModified < deleteOlderThan)
                    {
                        await sentList[index].DeleteAsync();
                        foreach (string thumbFile in sentList[index].imageList)
                        {
                            await DataStructure.DeleteAttachmentFileAsync(thumbFile);
                        }
                        sentList.RemoveAt(index);
                    }
                    else
                        index++;
                }

                // The counters are refreshed only when the purge finishes; if an exception occurs,
                // they keep their earlier values.
                noOfElems = sentList.Count();
                NoOfSent = noOfElems;
                expenseInfoPart.SentCounterAll = noOfElems.ToString();
            }
            catch
            {
            }
        }

        #region "ClsExpensesFolder"
        /// <summary>
        /// Reads the Id attribute of the root element as a Guid. Invalid XML, a missing attribute
        /// (casting a null XAttribute to Guid throws) or an unparsable value all give Guid.Empty.
        /// </summary>
        private Guid GetExpenseId(string expenseXml)
        {
            try
            {
                XElement expenseData = XElement.Parse(expenseXml);
                return (Guid)expenseData.Attribute("Id");
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Counts the documents to show for a group code; codes other than 0, 3, 2, 7 and 9 give 0.
        /// A document whose settlement GUID belongs to a settlement in the reference lists is left
        /// out, so its settlement stands for it. For code 2, a sent list holding settlement S,
        /// expense E1 linked to S and expense E2 with no link counts S and E2, giving 2.
        /// </summary>
        public int CountFolderElement(int groupDefinition)
        {
            int noOfElements = 0;

            if (groupDefinition == 3 || groupDefinition == 0)
            {
                IList<Expense> folderList;
                if (groupDefinition == 3)
                    folderList = reminderList;
                else
                    folderList = draftList;

                //------ find Guids of source settlements to exclude from list 
                List<Guid> knownSourceGuids = new List<Guid>();
                // For codes 0 and 3, settlements from both the reminder and sent lists count as
                // known, whichever folder is being counted.
                foreach (Expense settlement in reminderList)
                {
                    if (settlement.IsSettlement)
                        knownSourceGuids.Add(settlement.ExpenseId);
                }
                foreach (Expense settlement in sentList)
                {
                    if (settlement.IsSettlement)
                        knownSourceGuids.Add(settlement.ExpenseId);
                }
                //------ not to include documents in submittedList with source settlements ------- 

                //check all documents in list if from settlements
                foreach (Expense expense in folderList)
                {
                    // Only expenses and mileages are counted here; settlements and other types in
                    // the folder add nothing for codes 0 and 3.
                    Guid settlementGuid = expense.GetSettlementGuid();
                    if (expense.IsExpense || expense.IsMileage)
                    {
                        //Do not count as element in Reminder/Created not sent when has settlement
                        if (settlementGuid == Guid.Empty || !knownSourceGuids.Contains(settlementGuid))
                            noOfElements++;
                    }
                }

                // Submitted documents are added to the count for codes 0 and 3 as well, but only
                // unfinished expenses or mileages that are not linked to a known settlement and
                // whose status is not 10.
                foreach (Expense expense in submittedList)
                {
                    Guid settlementGuid = expense.GetSettlementGuid();
                    if (expense.IsExpense || expense.IsMileage)
                    {
                        if (!expense.DocumentCompleted)
                        {
                            if (settlementGuid == Guid.Empty || !knownSourceGuids.Contains(settlementGuid))
                            {
                                //If status is not Submitted Frikort, then it's Submitted
                                if (expense.ExpenseStatus != 10)
                                    noOfElements++;
                            }
                        }
                    }
                }

            }

            else if (groupDefinition == 2)
            {
                //find source settlements from Sent List
                IList<Expense> folderList = sentList;
                List<Guid> knownSourceGuids = new List<Guid>();
                foreach (Expense settlement in sentList)
                {
                    if (settlement.IsSettlement)
                        knownSourceGuids.Add(settlement.ExpenseId);
                }
                foreach (Expense expense in folderList)
                {
                    Guid settlementGuid = expense.GetSettlementGuid();
                    // Because && binds tighter than ||, this reads as (expense or mileage, and not
                    // linked to a known settlement) or a settlement. Every settlement in the sent
                    // list is therefore counted, whatever its own link.
                    if ((expense.IsExpense || expense.IsMileage) && (settlementGuid == Guid.Empty || !knownSourceGuids.Contains(settlementGuid)) || expense.IsSettlement)
                        noOfElements++;
                }

            }

            else if (groupDefinition == 7)
            {
                //find source settlements from Approved List
                IList<Expense> folderList = approvedList;
                List<Guid> knownSourceGuids = new List<Guid>();
                foreach (Expense settlement in approvedList)
                {
                    if (settlement.IsSettlement)
                        knownSourceGuids.Add(settlement.ExpenseId);
                }
                foreach (Expense expense in folderList)
                {
                    Guid settlementGuid = expense.GetSettlementGuid();
                    // For code 7 there is no type filter: every approved item is counted unless it
                    // is linked to a settlement in the approved list.
                    if (settlementGuid == Guid.Empty || !knownSourceGuids.Contains(settlementGuid))
                        noOfElements++;
                }
            }
            else if (groupDefinition == 9)
            {
                //Not visible in actual document
                IList<Expense> folderList = reminderList;
                // Code 9 counts only the settlements in the reminder list.
                foreach (Expense expense in folderList)
                {
                    if (expense.IsSettlement)
                        noOfElements++;

                }
            }
            return noOfElements;
        }

        /// <summary>
        /// The list helpers below look documents up by Filename, except ExpensesListContainId,
        /// which uses ExpenseId. Each Contain method returns false if the lookup throws. Each
        /// Remove method removes only the first match and does nothing when there is none; the
        /// First-based versions reach that outcome by swallowing the exception that First throws.
        /// </summary>
        public bool ReminderListContainId(string filename)
        {
            try
            {
                return reminderList.Any(x => x.Filename == filename);
            }
            catch
            {
                return false;
            }
        }

        public void ReminderListRemoveId(string filename)
        {
            try
            {
                Expense expense = (reminderList.Where(x => x.Filename == filename).ToList()).First();
                reminderList.Remove(expense);
            }
            catch
            {
            }
        }

        public bool DraftListContainId(string filename)
        {
            try
            {
                return draftList.Any(x => x.Filename == filename);
            }
            catch
            {
                return false;
            }
        }

        public void DraftListRemoveId(string filename)
        {
            try
            {
                // draftList uses List.Find, which returns null instead of throwing when nothing
                // matches, so the null check is what skips the removal.
                Expense expense = (draftList.Find(x => x.Filename == filename));
                if (expense != null) draftList.Remove(expense);
            }
            catch
            {
            }
        }

        public bool SentListContainId(string filename)
        {
            try
            {
                return sentList.Any(x => x.Filename == filename);
            }
            catch
            {
                return false;
            }
        }

        public void SentListRemoveId(string filename)
        {
            try
            {
                Expense expense = (sentList.Where(x => x.Filename == filename).ToList()).First();
                sentList.Remove(expense);
            }
            catch
            {
            }
        }

        public bool ApprovedListContainId(string filename)
        {
            try
            {
                return approvedList.Any(x => x.Filename == filename);
            }
            catch
            {
                return false;
            }
        }

        public void ApprovedListRemoveId(string filename)
        {
            try
            {
                Expense expense = (approvedList.Where(x => x.Filename == filename).ToList()).First();
                approvedList.Remove(expense);
            }
            catch
            {
            }
        }

        public bool SubmittedListContainId(string filename)
        {
            try
            {
                return submittedList.Any(x => x.Filename == filename);
            }
            catch
            {
                return false;
            }
        }

        public void SubmittedListRemoveId(string filename)
        {
            try
            {
                Expense expense = (submittedList.Where(x => x.Filename == filename).ToList()).First();
                submittedList.Remove(expense);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches by ExpenseId, not Filename, so it finds the entry even when the same document is
        /// stored under an older filename.
        /// </summary>
        public bool ExpensesListContainId(Guid id)
        {
            try
            {
                return Expenses.Any(x => x.ExpenseId == id);
            }
            catch
            {
                return false;
            }
        }

        #endregion

    }
}
