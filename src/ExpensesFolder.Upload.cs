/*
 * Handles the submit and upload side of the expense folder. Documents are queued by setting their
 * status to 1 and moving them into the submitted group. UploadExpensesAsync then starts a single
 * UploadTask loop, guarded by syncIsRunning, which repeatedly sends the head of submittedList and
 * then deletes it or reinserts it into the folder lists, depending on its resulting status.
 * LoadExpensePageDefinition and UpdateAllReminders drive a full refresh: settings, login
 * verification, expenses, templates, pruning of approved items, uploads and reminder downloads.
 * Settlement helpers wait for queued dependent documents, complete settlement items and copy
 * settlement field values onto their expenses. All of these share the folder lists and report
 * progress through flags on expenseInfoPart and startPageMessageInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Xml.Linq;
using System.Globalization;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace ZennoRa
{
    public partial class ExpensesFolder : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a numeric submit error code to a localized text from DalrodexResources, filling
        /// placeholders from args with string.Format. Several codes share one resource: 1 and 17, 3
        /// and 14, 2 and 15, 4 and 16. Codes 31, 33 and 40 return the resource text as is and
        /// ignore args. string.Format throws a FormatException if the text refers to more
        /// placeholders than args supplies. For example, code 16 with one argument yields the
        /// AmountsOnLinesNotMatchHeader text with that argument inserted.
        /// </summary>
        public string GetSubmitExpenseErrorMessage(int errorCode, params object[] args)
        {
            var errorMessage = string.Empty;
            switch (errorCode)
            {
                case 1:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_LineWithNegativeAmount_Err, args);
                    break;
                case 3:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_OnlyOneAllocationLine_Err, args);
                    break;
                case 2:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_NotAllLInesHaveMandatoryFilled_Err, args);
                    break;
                case 4:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_AmountsOnLinesNotMatchHeader_Err, args);
                    break;
                case 5:
                    errorMessage = string.Format(DalrodexResources.Settlement_NotAllExpensesHaveImage_Confirm, args);
                    break;
                case 6:
                    errorMessage = string.Format(DalrodexResources.Settlement_NotAllFieldsAreFilled_Err, args);
                    break;
                case 10:
                    errorMessage = string.Format(DalrodexResources.NotAllMandatoryFieldsFilled_Err, args);
                    break;
                case 11:
                    errorMessage = string.Format(DalrodexResources.NotAllMandatoryMileageFieldsFilled_Err, args);
                    break;
                case 12:
                    errorMessage = string.Format(DalrodexResources.NotAllMandatorySettlementFieldsFilled_Err, args);
                    break;
                case 13:
                    errorMessage = string.Format(DalrodexResources.NotAllMandatoryPerDiemFieldsFilled_Err, args);
                    break;
                case 14:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_OnlyOneAllocationLine_Err, args);
                    break;
                case 15:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_NotAllLInesHaveMandatoryFilled_Err, args);
                    break;
                case 16:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_AmountsOnLinesNotMatchHeader_Err, args);
                    break;
                case 17:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_LineWithNegativeAmount_Err, args);
                    break;
                case 18:
                    errorMessage = string.Format(DalrodexResources.NoImagesAttachedToExpense_Confirm, args);
                    break;
                case 19:
                    errorMessage = string.Format(DalrodexResources.MileageAlternativeRoutesNeedValidate_Confirm, args);
                    break;
                case 20:
                    errorMessage = string.Format(DalrodexResources.AllocationSubmit_LineWithPositiveAmount_Err, args);
                    break;
                case 21:
                    errorMessage = string.Format(DalrodexResources.Attendee_NotAllAttendeesHaveName_Err, args);
                    break;
                case 22:
                    errorMessage = string.Format(DalrodexResources.PerDiemDetailSubmit_NotAllLInesHaveMandatoryFilled_Err, args);
                    break;
                case 31:
                    errorMessage = DalrodexResources.SubmitExpense_LastChangesIsNotSynced_Err;
                    break;
                case 32:
                    errorMessage = string.Format(DalrodexResources.NoImagesAttachedToExpense_Err, args);
                    break;
                case 33:
                    errorMessage = DalrodexResources.Mileage_DistanceCannotBeZero_Err;
                    break;
                case 34:
                    errorMessage = string.Format(DalrodexResources.NoImagesAttachedToMileage_Err, args);
                    break;
                case 35:
                    errorMessage = string.Format(DalrodexResources.NoImagesAttachedToMileage_Confirm, args);
                    break;
                case 40:                
                    errorMessage = DalrodexResources.Settlement_NoDocumentsAreAssigned_Err;
                    break;
                // Any code not listed returns the empty string, so callers can treat an empty
                // result as having no message for that code.
                default:
                    return errorMessage;
            }
            return errorMessage;
        }

        /// <summary>
        /// Completes every reminder that belongs to the given settlement and still has status 3: it
        /// sets status 4, saves locally, and moves the item out of its group with the list refresh
        /// turned off. The loop runs as many times as reminderList had items at the start.
        /// </summary>
        public async Task CompleteSettlementItemsAsync(Guid settlementGuid)
        {
            var settlementElementCount = reminderList.Count();
            // This read position advances only when the current item is skipped. After a match,
            // the same position is read again. If the move removed the item, the next one has
            // shifted into that position. If it did not, the item now has status 4 and is skipped.
            // Example with removal, [A match, B no, C match]: A is moved and the list becomes [B,
            // C]; B is skipped and the position becomes 1; C is matched. That takes three
            // iterations for three items.
            var settlementElementIndexer = 0;
            for (var settlementElementIndex = 0; settlementElementIndex < settlementElementCount; settlementElementIndex++)
            {
                if (reminderList[settlementElementIndexer].GetSettlementGuid() == settlementGuid 
                    && reminderList[settlementElementIndexer].ExpenseStatus == 3)
                {
                    // The status is captured before it is overwritten, so MoveExpenseFromGroup
                    // receives the status the item had while it was a reminder (3), not the new
                    // value 4.
                    var expenseStatusBeforeSubmit = reminderList[settlementElementIndexer].ExpenseStatus;
                    reminderList[settlementElementIndexer].ExpenseStatus = 4;
                    await reminderList[settlementElementIndexer].SaveLocalAsync();
                    await App.ExpensesFolder.MoveExpenseFromGroup(reminderList[settlementElementIndexer], expenseStatusBeforeSubmit, false);
                }
                else
                    settlementElementIndexer++;
            }
        }

        /// <summary>
        /// Starts the platform background task, moves the expense out of the group it was in under
        /// expenseStatusBefore with the main list refreshed, and then fires the upload without
        /// awaiting it. The method therefore returns once the move is done, while sending continues
        /// on its own.
        /// </summary>
        public async Task CompleteSettlement(Expense expense, int expenseStatusBefore)
        {
            WebServiceHelper.StartBeginBackgroundTask();
            await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
            _ = App.ExpensesFolder.UploadExpensesAsync();
        }

        /// <summary>
        /// For every API version other than 1, discards all local drafts. The count is read first,
        /// and each iteration deletes the first draft's storage and removes it from draftList, so
        /// the list empties from the front. Any exception ends the loop, and it is swallowed.
        /// </summary>
        public async Task MoveDraftsToReminders()
        {
            if (DataStructure.DalrodexApiVersion != 1)           // API = 1 drafts are  used as reminders
            {
                try
                {
                    var numbersOfDrafts = draftList.Count();
                    if (numbersOfDrafts > 0)
                    {
                        for (var draftIndex = 0; draftIndex < numbersOfDrafts; draftIndex++)
                        {
                            draftList[0].DeleteAsync();
                            draftList.RemoveAt(0);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Takes a queued document back out of the upload queue (group 1). This happens only when
        /// its file name is in the submitted list and no upload loop is running. Refusing while
        /// syncIsRunning is true keeps submittedList stable for UploadTask, which always works on
        /// the item at index 0. Returns true only when the removal was done.
        /// </summary>
        public async Task<bool> RemoveDocumentFromUploadQueue(Expense expense, bool updateMainlist)
        {
            if (SubmittedListContainId(expense.Filename) && syncIsRunning == false)
            {
                await RemoveExpenseFromGroup(expense, 1, updateMainlist);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Non-settlement documents are always ready. A settlement is ready only once no document
        /// in submittedList still points at it through SettlementGuid. The check is polled up to 14
        /// times, 2 seconds apart, so the wait is about 28 seconds at most. The result is false if
        /// documents are still pending after the last try, or if an exception interrupts polling.
        /// Example: the last dependent document leaves the queue during the third delay. The fourth
        /// check then passes, and the method returns true after about 6 seconds.
        /// </summary>
        public async Task<bool> IsDocumentDependenciesGoodToGo(Expense document)
        {
            var documentGoodToGo = true;
            if (document.IsSettlement)
            {
                try
                {
                    documentGoodToGo = false;
                    var settlementCounter = 0;
                    while (settlementCounter < 14)
                    {
                        if (AnyDocumentInSubmitQuePendingSettlement(document.ExpenseId) == false)
                        {
                            documentGoodToGo = true;
                            break;
                        }
                        await Task.Delay(2000);
                        settlementCounter++;
                    }
                }
                catch { }

                return documentGoodToGo;
            }
            return documentGoodToGo;
        }

        /// <summary>
        /// Reports whether any queued document refers to the given settlement. An exception from
        /// the search counts as no match and gives false.
        /// </summary>
        public bool AnyDocumentInSubmitQuePendingSettlement(Guid settlementGuid)
        {
            Expense settlementElement = null;
            try
            {
                settlementElement = submittedList.Find(x => x.SettlementGuid == settlementGuid);
            }
            catch { }

            return settlementElement != null ? true : false;
        }

        /// <summary>
        /// Refreshes a settlement in reminderList after one of its documents has been uploaded. It
        /// recomputes the settlement's start and end dates from its documents, then clears the four
        /// cell data lines and the value unit caption. A missing settlement, a non-settlement match
        /// or any exception leaves everything as it was.
        /// </summary>
        private async Task UpdateSettlement(Guid settlementGuid)
        {
            try
            {
                var settlement = reminderList.Find(x => x.ExpenseId == settlementGuid);

                if (settlement != null && settlement.IsSettlement)
                {
                    await App.ExpensesFolder.FindStartAndEndDatesForSettlementDocuments(settlement);
                    settlement.ExpenseCellDataline1 = string.Empty;
                    settlement.ExpenseCellDataline2 = string.Empty;
                    settlement.ExpenseCellDataline3 = string.Empty;
                    settlement.ExpenseCellDataline4 = string.Empty;
                    settlement.ValueUnitCaption = string.Empty;
                }
            }
            catch { }
        }

        /// <summary>
        /// Background upload loop. Each pass of the outer do-while handles at most as many queue
        /// visits as submittedList had items when the pass began, and always works on the head
        /// item, submittedList[0]. Passes repeat while syncIsRunning stays true. That ends when the
        /// queue is empty, when other code clears the flag, or when the connection drops. An
        /// exception ends only the current pass, after the shared cleanup at its end.
        /// </summary>
        private async Task UploadTask()
        {
            do
            {
                // A new token source is stored in cancelUploadTask for each pass. It is disposed
                // and set to null at the end of the same pass, so between passes the field is
                // null.
                cancelUploadTask = new CancellationTokenSource();
                try
                {
                    // This snapshot bounds the pass. An item that stays at the head, because its
                    // status is not one of those handled below, is visited at most this many times
                    // in one pass instead of endlessly. Example: with 3 items queued and a head
                    // item that never leaves, the pass visits it 3 times and then ends.
                    var numberOfExpensesToSubmit = submittedList.Count();
                    var collectionIndex = 0;
                    while (collectionIndex < numberOfExpensesToSubmit)
                    {
                        expenseInfoPart.SyncInfo = DalrodexResources.SyncInfo_SendingExpenses;
                        if (syncIsRunning == false)
                            break;
                        // The head's file name is remembered so that, after the awaited send, the
                        // code can tell whether the same document is still at index 0. If the send
                        // or other code moved it out of the queue, the post-processing below is
                        // skipped for this visit.
                        var expenseToUploadFilename = submittedList[0].Filename;
                        Expense expenseSending = null;
                        // Items already in status 4 or 6 are not sent again, only post-processed.
                        // For them expenseSending stays null, which also skips the group-4 list
                        // removal and the completion flag below.
                        if (submittedList[0].ExpenseStatus != 4 && submittedList[0].ExpenseStatus != 6)
                        {
                            expenseSending = submittedList[0];
                            expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Uploading;
                            await submittedList[0].SendExpenseAsync();
                        }
                        if (submittedList[0].Filename == expenseToUploadFilename)
                        {
                            // Only these resulting statuses take the document out of the queue.
                            // Any other status leaves it at the head to be retried.
                            if (submittedList[0].ExpenseStatus == 4 || submittedList[0].ExpenseStatus == 6 ||
                                submittedList[0].ExpenseStatus == 3 ||
                                submittedList[0].ExpenseStatus == 11 || submittedList[0].ExpenseStatus == 18 ||
                                submittedList[0].ExpenseStatus == 0)
                            {
                                // While group 4 is the current view, a sent document that is not
                                // completed is removed from the displayed expenses list by its id.
                                if (currentExpensesGroup == 4)
                                {
                                    if (expenseSending is not null && ExpensesListContainId(expenseSending.ExpenseId) == true && expenseSending.DocumentCompleted == false)
                                        ExpensesListRemoveId(expenseSending.ExpenseId);
                                }

                                if (expenseSending is not null)
                                {
                                    // DocumentSubmitComplete is raised only for a document
                                    // actually sent on this visit. The document must also be
                                    // completed, or belong to or be a settlement, or the app must
                                    // be running on API version 1.
                                    if (expenseSending.DocumentCompleted || DataStructure.IsApiVersion1 || expenseSending.IsSettlement || expenseSending.DocumentBelongsToSettlement)
                                        expenseInfoPart.DocumentSubmitComplete = true;
                                }

                                // Status 18 is replaced by the status held before submit and
                                // saved. The item then falls through to the reinsertion branch
                                // with that restored status.
                                if (submittedList[0].ExpenseStatus == 18)
                                {
                                    submittedList[0].ExpenseStatus = submittedList[0].ExpenseStatusBeforeSubmit;
                                    submittedList[0].SaveLocalAsync();
                                }

                                // Status 11 marks a document for deletion. It is deleted, dropped
                                // from the upload queue with the main list refreshed, and reported
                                // as Deleted instead of being reinserted.
                                if (submittedList[0].ExpenseStatus == 11)
                                {
                                    var expToDelete = submittedList[0];
                                    await DeleteExpense(expToDelete);
                                    _ = RemoveExpenseFromGroup(expToDelete, 1, true);
                                    expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Deleted;
                                }
                                else
                                {
                                    // Every other handled status puts the document back into the
                                    // folder lists first and then removes it from the queue
                                    // without refreshing the main list. A document whose status
                                    // ended as 0 also has its ExpenseId reset to Guid.Empty and
                                    // saved.
                                    var expenseUploaded = submittedList[0];
                                    await InsertExpense(expenseUploaded, true, false);
                                    await RemoveExpenseFromGroup(expenseUploaded, 1, false);
                                    if (expenseUploaded.ExpenseStatus == 0)
                                    {
                                        expenseUploaded.ExpenseId = Guid.Empty;
                                        expenseUploaded.SaveLocalAsync();
                                    }

                                    if (expenseUploaded.IsSettlement && expenseUploaded.WaitingForId != Guid.Empty)
                                    {
                                        // Publishes the pair as "WaitingForId,ExpenseId",
                                        // separated by a comma, so that listeners on
                                        // SettlementIdPair can relate the id the settlement was
                                        // waiting for to the id it now has.
                                        expenseInfoPart.SettlementIdPair = $"{expenseUploaded.WaitingForId.ToString()},{expenseUploaded.ExpenseId}";
                                        // Needs to write to sqlite fordi hvis man restarter og info er væk
                                        expenseUploaded.SaveLocalAsync();
                                    }
                                    expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.FinishUploading;
                                    expenseInfoPart.DocumentUploadCompleted = true;

                                    // An uploaded document that belongs to a settlement triggers a
                                    // refresh of that settlement's dates and cell lines. The
                                    // refresh is started but not awaited.
                                    if (expenseUploaded.SettlementGuid != Guid.Empty)
                                        UpdateSettlement(expenseUploaded.SettlementGuid);
                                }
                            }
                        }
                        // After every item, syncIsRunning is recomputed from the queue. An empty
                        // queue ends the pass and, through the do-while, the whole task. A lost
                        // connection also clears the flag, so uploading resumes only when
                        // UploadExpensesAsync is called again.
                        syncIsRunning = submittedList.Any();
                        if (syncIsRunning == false)
                        {
                            expenseInfoPart.SyncInfo = "";
                            break;
                        }
                        if (DataStructure.IsConnected == false)
                        {
                            syncIsRunning = false;
                            break;
                        }
                        collectionIndex++;
                    }
                    // When the pass ends with items still queued, the loop waits 10 seconds before
                    // the next pass. An item stuck at the head is therefore retried about every 10
                    // seconds while the connection holds.
                    if (syncIsRunning == true)
                        syncIsRunning = submittedList.Any();
                    if (syncIsRunning == true)
                        await Task.Delay(10000);
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
                // This cleanup runs after every pass, whether it finished normally or ended in an
                // exception.
                expenseInfoPart.SyncInfo = "";
                cancelUploadTask.Dispose();
                cancelUploadTask = null;
            }
            while (syncIsRunning);
        }

        /// <summary>
        /// Entry point for sending the queue; it does nothing when submittedList is empty. When
        /// connected and logged in, it first re-verifies the stored login, which can log the user
        /// out. The loop starts only if none is running and the device is still connected, verified
        /// and logged in. On Android the loop runs on the thread pool. Elsewhere it is posted to
        /// the main thread inside a begin/end background task pair. The method never waits for the
        /// upload itself.
        /// </summary>
        public async Task UploadExpensesAsync()
        {
            if (submittedList.Any())
            {
                if (DataStructure.IsConnected && DataStructure.IsLoginToService(true))
                {
                    await VerifyStoredLoginCredentials(true);
                }
                if (syncIsRunning == false && DataStructure.IsConnected && isStoredLoginVerified && DataStructure.IsLoginToService(true))
                {
                    // The flag is set before the loop is started, so a second call arriving
                    // meanwhile sees true and does not start a second loop.
                    syncIsRunning = true;
                    if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
                        _ = Task.Run(async () => { await UploadTask(); });
                    else
                        Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () => { 
                            WebServiceHelper.StartBeginBackgroundTask();
                            await UploadTask();
                            WebServiceHelper.EndBeginBackgroundTask();
                        });
                }
            }
        }

        /// <summary>
        /// Prunes the approved list once it holds more than 50 items. After sorting with
        /// ExpenseCompare, it walks from the last entry backwards. It deletes each document dated
        /// more than 60 days before today, along with its attachment files. It stops at the first
        /// newer document, when only 50 would remain, or on any failure. It therefore relies on the
        /// sort placing older documents last. Example: 70 items allow up to 20 deletions; if only
        /// the last 12 are old enough, 12 are removed and 58 remain.
        /// </summary>
        private async Task CleanOutOldApproval()
        {
            ExpenseCompare pc = new ExpenseCompare();
            approvedList.Sort(pc);

            TimeSpan arcustomDate = new TimeSpan(60, 0, 0, 0);
            DateTime deleteafter = DateTime.Today - arcustomDate;

            if (approvedList.Any() && approvedList.Count > 50)
            {
                int maxNumberToDelete = approvedList.Count - 50;
                int index = approvedList.Count - 1;
                int deleteCount = 0;

                while (true)
                {
                    Expense expense = approvedList[index];

                    if (expense.DocumentDate < deleteafter && deleteCount < maxNumberToDelete)
                    {
                        try
                        {
                            await expense.DeleteAsync();
                            foreach (var mylist in expense.imageList)
                            {
                                await DataStructure.DeleteAttachmentFileAsync(mylist);
                            }
                            approvedList.RemoveAt(index);
                            index--;
                            deleteCount++;
                        }
                        catch
                        {
                            break;
                        }
                    }
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// Startup and refresh sequence for the expense page. It raises the loading and busy flags,
        /// loads local settings on first startup, and then, if logged in, reads expenses, templates
        /// and the page definition. With uploadExpenses set, it uploads and refreshes reminders.
        /// Otherwise, when connected, it downloads reminders, history and shared images. The flags
        /// are lowered at the end.
        /// </summary>
        public async Task LoadExpensePageDefinition(bool firstStartUp, bool forceDownloadReminders, bool uploadExpenses, bool readAddressList = false)
        {
            IsLoadingData = true;
            expenseInfoPart.MetadataIsLoading = true;
            expenseInfoPart.SharedImageStorageIsLoading = true;
            startPageMessageInfo.ShowBusyScreen = true;
            if (firstStartUp)
            {
                try
                {
                    await DataStructure.LoadDalrodexRegSettings();
                    await DataStructure.LoadAttendeesFileAsync();
                }
                catch { }
                AskUserToSaveInCameraRoll = DataStructure.AskToSaveImageInPhotos;
                SaveToCameraRollPermission = DataStructure.SaveImageInCameraRoll;
                // A lost password memory, or a used-up PIN attempt count, wipes the PIN and touch
                // id and logs out before anything is loaded. A PinCodeAttemptMax of 0 turns the
                // attempt limit off.
                if (DataStructure.RememberPassword == false || (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax && DataStructure.PinCodeAttemptMax > 0))
                {
                    DataStructure.AppUserPinCode = string.Empty;
                    DataStructure.TouchIdEnabled = false;
                    await DataStructure.LogoutFromService(true, "3");
                    await DataStructure.SaveDalrodexRegSettings();
                }
                UserActions.WriteLogin(false);
            }
            if (DataStructure.IsLoginToService(true))
            {
                if (firstStartUp)
                {
                    await VerifyStoredLoginCredentials(false);
                }
                // Login is checked again because verifying the stored credentials on first startup
                // can log the user out.
                if (DataStructure.IsLoginToService(true) == true)
                {
                    if (firstStartUp | readAddressList)
                    {
                        try
                        {
                            await DataStructure.LoadAddressFileAsync();
                        }
                        catch { }
                    }
                    await DataStructure.GetGoogleMapKey();
                    expenseInfoPart.SyncInfo = DalrodexResources.SyncInfo_ReadingExpenses;
                    await GetExpensesAsync();
                    await GetRouteTemplates();
                    await GetExpenseTemplates();
                    await GetPerDiemTemplates();

                    // Pruning runs after the expenses have been read, so it works on the freshly
                    // loaded approved list.
                    await CleanOutOldApproval();

                    expenseInfoPart.ReloadExpensesView = true;

                    expenseInfoPart.SyncInfo = DalrodexResources.SyncInfo_LoadPageDefinition;

                    await DataStructure.LoadPageDatastructureAsync();

                    if (uploadExpenses)
                    {
                        // In the upload branch, the busy screen and loading flag are lowered
                        // before UploadExpensesAsync. That call may wait for credential
                        // verification, but it only starts the upload loop, so the reminder
                        // refresh follows without waiting for sending to finish.
                        await MoveDraftsToReminders();
                        startPageMessageInfo.ShowBusyScreen = false;
                        IsLoadingData = false;
                        await UploadExpensesAsync();
                        await UpdateAllReminders();
                    }
                    expenseInfoPart.MetadataIsLoading = false;
                    startPageMessageInfo.ShowBusyScreen = false;

                    await UpdateExpenseTypes();
                    var noOfReminderDownloaded = 0;
                    // The download branch runs only when nothing is uploaded and the device is
                    // connected. A result of -1 from either of the first two reminder calls aborts
                    // the rest. Only those two counts are summed for the toast; the company-less
                    // and archive calls are not counted. The archive call is skipped in demo mode.
                    if (!uploadExpenses && DataStructure.IsConnected)
                    {
                        expenseInfoPart.DocumentsAreDownloaded = true;
                        if (forceDownloadReminders && DataStructure.DalrodexApiVersion == 1)
                        {
                            ClearReminderJustTreated();
                            noOfReminderDownloaded = await LoadRemindersFromOnlineAsync(true, false, false, false, false, string.Empty);
                            if (noOfReminderDownloaded == -1)
                            {
                                IsLoadingData = false;
                                return;
                            }
                        }

                        var noOfRemindersToSubmit = await LoadRemindersFromOnlineAsync(false, false, false, false, false, string.Empty);
                        if (noOfRemindersToSubmit == -1)
                        {
                            IsLoadingData = false;
                            return;
                        }
                        noOfReminderDownloaded = noOfRemindersToSubmit + noOfReminderDownloaded;

                        await LoadRemindersFromOnlineAsync(false, true, false, false, false, string.Empty);       // Companyless

                        if (DataStructure.DemoMode == false)
                        {
                            await LoadRemindersFromOnlineAsync(false, false, true, true, false, string.Empty);
                        }
                        await GetHistoryDataFromOnline();
                        await LoadSharedStoargeImagesFromOnlineAsync();

                        if (noOfReminderDownloaded == -1)
                        {
                            IsLoadingData = false;
                            return;
                        }

                        // Reminders not yet synced are moved to sent only when a forced download
                        // was requested.
                        if (forceDownloadReminders)
                        {
                            await MoveRemindersNotSyncedToSent();
                        }
                        if (noOfReminderDownloaded > 0)
                        {
                            expenseInfoPart.NoOfExpensesDownloaded = noOfReminderDownloaded.ToString();     //  Show update toast, little popup about: 5 expenses added to folder etc.
                        }
                    }
                    expenseInfoPart.SyncInfo = "";
                }
            }
            expenseInfoPart.MetadataIsLoading = false;
            expenseInfoPart.DocumentsAreDownloaded = false;
            expenseInfoPart.SharedImageStorageIsLoading = false;
            expenseInfoPart.SharedImageFileUpdateQuickImageList = true;
            startPageMessageInfo.ShowBusyScreen = false;
            IsLoadingData = false;
        }

        /// <summary>
        /// Refreshes reminders after an upload, following the same order as the download branch of
        /// LoadExpensePageDefinition. The extra first call is made only on API version 1, and -1
        /// from either of the first two calls stops the method. On other API versions, the
        /// company-less count is stored for display. Example on API 1: 2 items from the first call
        /// and 3 from the second show a toast of "5". The method finishes by saving settings,
        /// forcing a synchronize, and clearing the sync text after a 500 ms pause.
        /// </summary>
        public async Task UpdateAllReminders()
        {
            ClearReminderJustTreated();
            var noOfReminders = 0;
            if (DataStructure.DalrodexApiVersion == 1)
            {
                noOfReminders = await App.ExpensesFolder.LoadRemindersFromOnlineAsync(true, false, false, false, false, string.Empty);
            }
            if (noOfReminders != -1)
            {
                var noOfRemindersToSubmit = await LoadRemindersFromOnlineAsync(false, false, false, false, false, string.Empty);
                if (noOfRemindersToSubmit != -1)
                {
                    noOfReminders = noOfRemindersToSubmit + noOfReminders;

                    if (DataStructure.DalrodexApiVersion != 1)
                        expenseInfoPart.NoOfCompanylessExpenses = await LoadRemindersFromOnlineAsync(false, true, false, false, false, string.Empty);
                    if (!DataStructure.DemoMode)
                        await LoadRemindersFromOnlineAsync(false, false, true, true, false, string.Empty);         // Archived 
                    await GetHistoryDataFromOnline();
                    await App.ExpensesFolder.LoadSharedStoargeImagesFromOnlineAsync();
                    await MoveRemindersNotSyncedToSent();
                    if (noOfReminders > 0)
                    {
                        expenseInfoPart.NoOfExpensesDownloaded = noOfReminders.ToString();     //  Show update toast, little popup about: 5 expenses added to folder etc.
                    }
                    await DataStructure.SaveDalrodexRegSettings();
                    ForceSyncronize();
                    await Task.Delay(500);
                    expenseInfoPart.SyncInfo = "";
                }
            }
        }

        /// <summary>
        /// Moves every company-less expense to the given company while connected. It walks the list
        /// from the end, because a successful move removes the entry from companylessList. Walking
        /// backwards keeps the remaining lower indices valid. Each success raises the download
        /// counter for that registration type, and any success flags the new-documents counter for
        /// update. An exception ends the whole walk.
        /// </summary>
        public async Task MoveAllCompanylessToCompany(string companyGuid)
        {
            if (DataStructure.IsConnected)
            {
                try
                {
                    var noOfCompanyless = companylessList.Count;
                    if (noOfCompanyless > 0)
                    {
                        var index = noOfCompanyless - 1;
                        while (index >= 0)
                        {
                            // The registration type is read before the move, because a successful
                            // move changes and can remove the expense.
                            var regType = companylessList[index].RegistrationType;
                            if (await MoveCompanylessExpense(companyGuid, companylessList[index]))
                            {
                                DownloadDocumentsDetails.IncreaseCounter(regType, false, false);
                                DownloadDocumentsDetails.HaveNewDocuments = true;
                            }
                            index--;
                        }
                        if (DownloadDocumentsDetails.HaveNewDocuments)
                            expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Asks the service to assign an expense to a company. It posts an XML body of a Receipts
        /// element holding one Receipt with a CompanyGUID attribute, using the current access
        /// token. Without a token, or with a null expense or empty id, no request is made and the
        /// result is false. Otherwise the result is true once the request has been made. Only a
        /// response containing "OK" changes the local lists.
        /// </summary>
        public async Task<bool> MoveCompanylessExpense(string companyGuid, Expense expense)
        {
            var XdocumentExpense = new XElement("Receipts");
            var documentElement = new XElement("Receipt");
            documentElement.SetAttributeValue("CompanyGUID", companyGuid);

            XdocumentExpense.Add(documentElement);
            var accessToken = await DataStructure.GetAccessToken();
            var expense_guid = (expense != null) ? expense.ExpenseId : Guid.Empty;

            if (!string.IsNullOrEmpty(accessToken) && expense_guid != Guid.Empty)
            {
                var moveURL = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/PLEASE-SELECT-COMPANY/NAVApp/" + expense_guid.ToString() + "/changeexpensecompany";
                var result = await WebServiceHelper.WebMoveExpenseToCompanyAsync(XdocumentExpense.ToString(), moveURL, accessToken);
                if (result.Contains("OK"))
                {
                    // When the target is the company currently in use, the expense is taken out of
                    // the company-less list and the main list. It is marked as a company document
                    // with status 3, flagged as just added, reinserted into the folder and saved.
                    // For any other company it is only removed locally.
                    if (companyGuid == DataStructure.WebCompanyGuid)
                    {
                        if (companylessList.Contains(expense))
                        {
                            companylessList.Remove(expense);
                        }

                        Expenses.Remove(expense);
                        expense.CompanyGuid = companyGuid;
                        expense.Companyless = false;
                        expense.CompanyLessAskCashPrivate = true;
                        expense.ExpenseStatus = 3;
                        expense.ExpenseJustAdded = true;

                        InsertExpense(expense, false, false);
                        expense.SaveLocalAsync();
                    }
                    else
                    {
                        Expenses.Remove(expense);
                        if (companylessList.Contains(expense))
                        {
                            companylessList.Remove(expense);
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the user out of the service, clears all expense lists and saves settings. It then
        /// asks the start page to navigate to login. broadcastLogout also raises UserLoggedOut
        /// first.
        /// </summary>
        public async Task LogoutUserFromOnline(bool broadcastLogout = false)
        {
            if (broadcastLogout)
            {
                expenseInfoPart.UserLoggedOut = true;
            }
            await DataStructure.LogoutFromService(true, "4");
            await ClearAllExpenseLists(true);
            await DataStructure.SaveDalrodexRegSettings();
            startPageMessageInfo.ForceNavigateToLoginPage = true;
        }

        /// <summary>
        /// Polls up to 15 times, one second apart, for the company list to fill. It returns true as
        /// soon as it has entries and false after about 15 seconds.
        /// </summary>
        private async Task<bool> CompanyListHaveElements()
        {
            var counter = 0;
            while (counter < 15)
            {
                if (DataStructure.companyList.Any())
                    return true;
                counter++;
                await Task.Delay(1000);
            }
            return false;
        }

        /// <summary>
        /// Checks the stored login against the service and acts on one of three outcomes. An
        /// invalid login logs the user out with a broadcast and sets isStoredLoginVerified. A valid
        /// login with non-empty text only publishes a metadata error message and leaves the flag
        /// unchanged. An empty result waits for the company list. If the user's company is in it,
        /// the login is marked verified and the upgrade check runs. Otherwise the company
        /// selection, pinned values and lists are cleared and settings are saved.
        /// </summary>
        public async Task VerifyStoredLoginCredentials(bool testConnection)
        {
            var result = await DataStructure.LoginServiceRequest(testConnection, true);
            if (DataStructure.IsLoginValid(result) == false)
            {
                await LogoutUserFromOnline(true);
                isStoredLoginVerified = true;
            }
            else // If result contain some text it must be an exception message 
                if (!string.IsNullOrEmpty(result))
            {
                var notPossibleToDownloadMetadata = string.Format(DalrodexResources.NotPossibleToDownloadMetadata_Err, result);
                App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata = notPossibleToDownloadMetadata;
            }
            else
                if (string.IsNullOrEmpty(result))
            {
                await CompanyListHaveElements();
                if (DataStructure.IsCompanyInListForLoginUser())
                {
                    isStoredLoginVerified = true;
                    await CheckIfUpgradeIsNeeded();
                }
                else
                {
                    DataStructure.CurrentCompanyName = string.Empty;
                    DataStructure.WebCompanyGuid = string.Empty;
                    DataStructure.CompanyInfoUrl = string.Empty;
                    DataStructure.DeleteAllPinnedValues();
                    startPageInfoPart.CompanyNameSelected = string.Empty;
                    await ClearAllExpenseLists(true);
                    await DataStructure.SaveDalrodexRegSettings();
                }
            }
        }

        /// <summary>
        /// Queues a document for upload. It sets status 1, saves, moves the document out of the
        /// group it had under its previous status, reports Added, and starts the upload without
        /// waiting. The two branches differ only in the list refresh passed to
        /// MoveExpenseFromGroup. It is off for a document with a version number on API versions
        /// other than 1, and on otherwise.
        /// </summary>
        public async Task AddDocumentToUploadQueue(Expense exp, bool commitDocument)
        {
            if (exp.DocumentVersionNo != Guid.Empty && DataStructure.DalrodexApiVersion != 1)
            {
                var expenseStatusBefore = exp.ExpenseStatus;
                exp.ExpenseStatus = 1;
                await exp.SaveLocalAsync();
                await MoveExpenseFromGroup(exp, expenseStatusBefore, false);
                expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Added;
                _ = UploadExpensesAsync();
            }
            else
            {
                var expenseStatusBefore = exp.ExpenseStatus;
                exp.ExpenseStatus = 1;
                await exp.SaveLocalAsync();
                await App.ExpensesFolder.MoveExpenseFromGroup(exp, expenseStatusBefore, true);
                expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Added;
                _ = UploadExpensesAsync();
            }
        }

        /// <summary>
        /// Builds a Dims element of Dim FieldName/FieldValue entries for an expense, with gaps
        /// filled from the settlement. The settlement's non-empty values are written into a copy
        /// saved under a new random ".expense" file name, so the stored expense is not changed. A
        /// value is copied only where the expense's own field is empty, or is a type 6 date field
        /// holding no data. If the expense is not found, an empty Dims element is returned.
        /// </summary>
        private async Task<XElement> SetTransferFieldValuesFromSettlement(Expense settlementDocument, Guid expenseId)
        {
            var expense = App.ExpensesFolder.GetExpense(expenseId);
            var formattedFilename = Guid.NewGuid().ToString() + ".expense";
            var copyExpense = new Expense(expense, formattedFilename, false, true);

            var dimsElement = new XElement("Dims");
            var settlementDims = new Dictionary<string, string>();
            if (expense is not null)
            {
                foreach (var fieldValue in settlementDocument.dynFieldValues)
                {
                    if (!string.IsNullOrEmpty(fieldValue.Value))
                    {
                        if (expense.IsFieldConfigured(fieldValue.Key))
                        {
                            var expenseDim = expense.GetFieldValue(fieldValue.Key);
                            if (DataStructure.GetFieldType(fieldValue.Key) == 6 && string.IsNullOrEmpty(expenseDim) == false)
                            {
                                // A type 6 date field that has text but no date data is
                                // overwritten with the settlement date, written in the sortable
                                // "s" pattern (yyyy-MM-ddTHH:mm:ss). An empty type 6 field takes
                                // the else branch, where the settlement text is copied unchanged.
                                if (!DataStructure.DateTimeDatatypeContainData(DataStructure.ParseDateTimeStringInvariantCulture(expenseDim, App.AppLocalCultureInfo)))
                                {
                                    var settlementDate = DataStructure.ParseDateTimeStringInvariantCulture(fieldValue.Value, System.Globalization.CultureInfo.InvariantCulture);
                                    settlementDims.Add(fieldValue.Key, fieldValue.Value);
                                    copyExpense.SetFieldValue(fieldValue.Key, settlementDate.ToString("s", CultureInfo.InvariantCulture));
                                }
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(expenseDim))
                                {
                                    settlementDims.Add(fieldValue.Key, fieldValue.Value);
                                    copyExpense.SetFieldValue(fieldValue.Key, fieldValue.Value);
                                }
                            }
                        }
                    }
                }
                // Lookup values on the copy are checked before output, so each Dim value is read
                // back from the copy rather than taken from the settlement dictionary.
                copyExpense.LookupValuesStillValid();
                var dimsAlreadyAdded = new List<string>();
                foreach (var aDim in settlementDims)
                {
                    var aDimValue = copyExpense.GetFieldValue(aDim.Key);
                    if (DataStructure.GetFieldType(aDim.Key) == 6)
                    {
                        // Date fields filled from the settlement are re-parsed with the app's
                        // local culture and written in the invariant "s" pattern.
                        var date = Convert.ToDateTime(aDimValue, App.AppLocalCultureInfo);
                        aDimValue = date.ToString("s", CultureInfo.InvariantCulture);
                    }
                    var dimElement = new XElement("Dim");
                    dimElement.SetAttributeValue("FieldName", aDim.Key);
                    dimElement.SetAttributeValue("FieldValue", aDimValue);
                    dimsAlreadyAdded.Add(aDim.Key);
                    dimsElement.Add(dimElement);
                }
                // All other configured fields of the copy are appended. The names already written
                // prevent a field from appearing twice.
                foreach (var fieldValue in copyExpense.dynFieldValues)
                {
                    if (!dimsAlreadyAdded.Contains(fieldValue.Key) && copyExpense.FieldIsConfigured(fieldValue.Key, true))
                    {
                        var dimValue = fieldValue.Value;
                        if (DataStructure.GetFieldType(fieldValue.Key) == 6)
                        {
                            dimValue = DataStructure.ParseDateTimeStringInvariantCulture(dimValue, CultureInfo.InvariantCulture).ToString("s", CultureInfo.InvariantCulture);
                        }
                        var dimElement = new XElement("Dim");
                        dimElement.SetAttributeValue("FieldName", fieldValue.Key);
                        dimElement.SetAttributeValue("FieldValue", dimValue);
                        dimsElement.Add(dimElement);
                    }
                }

                // The temporary copy's file, if one exists under the generated name, is removed
                // before returning.
                if (FileHelper.ExistsAsync(formattedFilename))
                    await FileHelper.DeleteFileAsync(formattedFilename);
            }
            return dimsElement;
        }

        /// <summary>
        /// Writes the settlement's non-empty values straight into the stored expense, not a copy,
        /// for each configured field that is empty. For type 6 date fields, it also overwrites a
        /// value that parses to a date holding no data. Parsing tries the invariant culture first
        /// and then the current culture. A date that fails both is kept. Returns the expense, or
        /// null when no expense has that id.
        /// </summary>
        private Expense GetAndInsertSettlementDimValues(Expense settlementDocument, Guid expenseId)
        {
            var expense = App.ExpensesFolder.GetExpense(expenseId);
            if (expense is not null)
            {
                foreach (var fieldValue in settlementDocument.dynFieldValues)
                {
                    if (!string.IsNullOrEmpty(fieldValue.Value) && expense.IsFieldConfigured(fieldValue.Key))
                    {
                        var expenseDim = expense.GetFieldValue(fieldValue.Key);
                        var fieldType = DataStructure.GetFieldType(fieldValue.Key);
                        var addNewValue = false;
                        if (fieldType == 6 && string.IsNullOrEmpty(expenseDim) == false)
                        {
                            var haveDate = false;
                            try
                            {
                                var tempDate = Convert.ToDateTime(expenseDim, CultureInfo.InvariantCulture);
                                addNewValue = !DataStructure.DateTimeDatatypeContainData(tempDate);
                                haveDate = true;
                            }
                            catch { }
                            if (!haveDate)
                            {
                                try
                                {
                                    var tempDate = Convert.ToDateTime(expenseDim);
                                    addNewValue = !DataStructure.DateTimeDatatypeContainData(tempDate);
                                    haveDate = true;
                                }
                                catch
                                {
                                    addNewValue = false;
                                }
                            }
                        }
                        if (string.IsNullOrEmpty(expenseDim) || addNewValue)
                        {
                            expense.SetFieldValue(fieldValue.Key, fieldValue.Value);
                        }
                    }
                }
            }
            return expense;
        }
    }
}
