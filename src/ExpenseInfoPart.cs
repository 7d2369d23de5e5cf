/*
 * Holds shared application state for expense documents, sync, login, shared images and push
 * notifications, and turns most assignments into a PropertyChanged notification that subscribers
 * react to. Most properties store the value in a private field and then raise PropertyChanged
 * under their own name. Write-only ones store nothing and exist so that an assignment fires the
 * event. Several setters raise only under a condition (true, above zero, non-empty, or a
 * particular state change), so assigning the other value updates the field silently.
 * MessageContainer pairs a message with an allowed flag.
 */
using System.ComponentModel;
using System.Linq;

namespace ZennoRa;
/// <summary>
/// Handlers run synchronously inside each setter, on whichever thread made the assignment, and
/// finish before the setter returns.
/// </summary>
public class ExpenseInfoPart : INotifyPropertyChanged
{
    /// <summary>
    /// Counters and messages are kept as strings, so callers assign already-formatted text and
    /// listeners read text back.
    /// </summary>
    private string draftCounterAll;
    private string reminderCounterAll;
    private string submittedCounterAll;
    private string sentCounterAll;
    private string approvedCounterAll;
    private string settlementCounterAll;
    private string draftCounterNew;
    private string reminderCounterNew;
    private string noOfExpensesDownoaded;
    private string syncInfo;
    private string generalSendErrorMessage;
    private string imageErrorDescription;
    private string unknownErrorDescriptionString;
    private string settlementAlreadySentDescriptionString;
    private bool forceLogin;
    private bool userLoggedOut;
    private bool upgradeIsNeeded;
    private bool mileageEnabled;
    private bool cameraPictureIsProcessing;
    private bool metadataIsLoading;
    private bool sharedImageStorageIsLoading;
    private bool showStartUpInfoMessage;
    private bool sharedImageFileUpdateQuickImageList;
    private string sharedImageFileIsStoppedProgressing;
    private string sharedImageRescanStoppedProgressing;
    private bool thereAreDocumentsNotSend;
    private bool refreshingOnlineHistoryDocuments;
    private int homepageActionIndex;
    private bool reloadExpensesView;
    private bool synchronizeIsNeeded;
    private bool updateHomepageGrid;
    private bool notPossibleToAddAttachment;
    private DataStructure.DocumentUploadStatus documentUploadStatusChanged;
    private bool documentsAreDownloaded;
    private bool retrievingMetadataFromOnline;
    private bool incomingFileRecieved;
    private string settlementIdPair;
    private int noOfCompanylessExpenses;
    private int openPinCodeLoginPage;
    private int historicDataTransferCounter;
    private bool finishCopyHistoricData;
    private bool amountChangedForSettlementExpense;
    private string pushNotificationRegistrationSuccessMsg;
    private string pushNotificationRegistrationFailMsg;
    private bool pushNotificationReceived;
    private bool pushNotificationReceivedWhenAppIsActive;
    private bool saveIsPressedOnDocumentPage;

    public ExpenseInfoPart()
    {
        // The company choice for an incoming file starts at 0. This auto-property raises no
        // notification when changed.
        CompanySelectedForIncomingFile = 0;
    }

    public int CompanySelectedForIncomingFile { get; set; }

    /// <summary>
    /// The event name repeats this property's spelling exactly, which differs from the backing
    /// field's. A listener matching on the name must use this spelling.
    /// </summary>
    public string PushNotificationRegistationSuccessMsg
    {
        get
        {
            return pushNotificationRegistrationSuccessMsg;
        }

        set
        {
            pushNotificationRegistrationSuccessMsg = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PushNotificationRegistationSuccessMsg"));
        }
    }

    public string PushNotificationRegistrationFailMsg
    {
        get
        {
            return pushNotificationRegistrationFailMsg;
        }

        set
        {
            pushNotificationRegistrationFailMsg = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PushNotificationRegistrationFailMsg"));
        }
    }

    /// <summary>
    /// Write-only trigger: the assigned value is discarded, so assigning true or false both raise
    /// the event and there is nothing to read back.
    /// </summary>
    public bool UpdateNewDocumentAreDownloadedCounter
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UpdateNewDocumentAreDownloadedCounter"));
        }
    }

    /// <summary>
    /// Internal, so only code in this assembly can set the upload status. Every assignment raises,
    /// even when the status is unchanged.
    /// </summary>
    internal DataStructure.DocumentUploadStatus DocumentUploadStatusChanged
    {
        get
        {
            return documentUploadStatusChanged;
        }

        set
        {
            documentUploadStatusChanged = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DocumentUploadStatusChanged"));
        }
    }

    public bool SaveIsPressedOnDocumentPage
    {
        get
        {
            return saveIsPressedOnDocumentPage;
        }

        set
        {
            saveIsPressedOnDocumentPage = value;
            // Only true raises. Assigning false resets the flag silently, which lets a later true
            // raise again.
            if (value == true)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SaveIsPressedOnDocumentPage"));
            }
        }
    }

    public bool PushNotificationReceivedWhenAppIsActive
    {
        get
        {
            return pushNotificationReceivedWhenAppIsActive;
        }

        set
        {
            pushNotificationReceivedWhenAppIsActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PushNotificationReceivedWhenAppIsActive"));
        }
    }

    public bool PushNotificationReceived
    {
        get
        {
            return pushNotificationReceived;
        }

        set
        {
            pushNotificationReceived = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PushNotificationReceived"));
        }
    }

    /// <summary>
    /// The event name follows the property's spelling rather than the backing field's.
    /// </summary>
    public bool AmountChangedForSettelementExpense
    {
        get
        {
            return amountChangedForSettlementExpense;
        }

        set
        {
            amountChangedForSettlementExpense = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmountChangedForSettelementExpense"));
        }
    }

    /// <summary>
    /// Backed by imageErrorDescription. Every assignment raises, including null or a repeat of the
    /// same message.
    /// </summary>
    public string ErrorSendingImages
    {
        get
        {
            return imageErrorDescription;
        }

        set
        {
            imageErrorDescription = value;
            // The explicit null check and the ?. form used in other setters behave the same: with
            // no subscriber, nothing fires.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ErrorSendingImages"));
            }
        }
    }

    /// <summary>
    /// Write-only trigger with no backing field. The value is ignored and only the event matters.
    /// </summary>
    public bool FinishDownloadingHistoricData
    {
        set
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("FinishDownloadingHistoricData"));
            }
        }
    }

    public bool FinishCopyHistoricData
    {
        get
        {
            return finishCopyHistoricData;
        }
        set
        {
            finishCopyHistoricData = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FinishCopyHistoricData"));
        }
    }

    public int HistoricDataTransferCounter
    {
        get
        {
            return historicDataTransferCounter;
        }
        set
        {
            historicDataTransferCounter = value;
            // Only positive values raise: assigning 3 notifies, but assigning 0 stores silently,
            // so a reset does not wake listeners.
            if (PropertyChanged != null && value > 0)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("HistoricDataTransferCounter"));
            }
        }
    }

    public bool RetrievingMetadataFromOnline
    {
        get
        {
            return retrievingMetadataFromOnline;
        }
        set
        {
            retrievingMetadataFromOnline = value;
            // Raises under the name MetadataIsLoading rather than its own, and only when set to
            // false, because the MetadataIsLoading getter reads this flag. Setting it true
            // notifies nobody.
            if (PropertyChanged != null && value == false)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("MetadataIsLoading"));
            }
        }
    }

    /// <summary>
    /// Write-only triggers: assigning any value raises the named event and nothing is stored.
    /// </summary>
    public bool DocumentSubmitComplete
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DocumentSubmitComplete"));
        }
    }

    public bool ReassignExpensesList
    {
        set
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ReassignExpensesList"));
            }
        }
    }

    /// <summary>
    /// Plain auto-property with no notification. It is separate from the int
    /// CompanySelectedForIncomingFile.
    /// </summary>
    public bool CompanySelectionForIncomingFile { get; set; }

    public int OpenPinCodeLoginPage
    {
        get
        {
            return openPinCodeLoginPage;
        }
        set
        {
            // The previous value is captured before overwriting so that the transition into 1 can
            // be checked.
            int temp = openPinCodeLoginPage;
            openPinCodeLoginPage = value;
            // Raises only when the new value is 1 and the old value was not 2. So 0 to 1 raises, 1
            // to 1 raises again, 2 to 1 stays silent, and any value other than 1 never raises.
            if (PropertyChanged != null && openPinCodeLoginPage == 1 && temp != 2)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("OpenPinCodeLoginPage"));
            }
        }
    }

    public bool IncomingFileRecieved
    {
        get
        {
            return incomingFileRecieved;
        }
        set
        {
            incomingFileRecieved = value;
            // Only true raises. Assigning false clears the flag without notifying.
            if (PropertyChanged != null && value == true)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IncomingFileRecieved"));
            }
        }
    }

    public int NoOfCompanylessExpenses
    {
        get
        {
            return noOfCompanylessExpenses;
        }
        set
        {
            noOfCompanylessExpenses = value;
            // Only counts above zero raise. For example 2 notifies, while 0 or a negative number
            // is stored silently.
            if (value > 0 && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("NoOfCompanylessExpenses"));
            }
        }
    }

    /// <summary>
    /// Every assignment raises, whether the flag changes or not.
    /// </summary>
    public bool DocumentsAreDownloaded
    {
        get
        {
            return documentsAreDownloaded;
        }
        set
        {
            documentsAreDownloaded = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("DocumentsAreDownloaded"));
            }
        }
    }

    public string SettlementIdPair
    {
        get
        {
            return settlementIdPair;
        }
        set
        {
            settlementIdPair = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SettlementIdPair"));
            }
        }
    }

    /// <summary>
    /// Write-only triggers: the value is dropped and each assignment just fires the event.
    /// </summary>
    public bool DocumentUploadCompleted
    {
        set
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("DocumentUploadCompleted"));
            }
        }
    }

    public bool ActivityNeedUpdate
    {
        set
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ActivityNeedUpdate"));
            }
        }
    }

    /// <summary>
    /// Every assignment raises, so setting false also notifies listeners.
    /// </summary>
    public bool SynchronizeIsNeeded
    {
        get
        {
            return synchronizeIsNeeded;
        }
        set
        {
            synchronizeIsNeeded = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SynchronizeIsNeeded"));
            }
        }
    }

    public bool NotPossibleToAddAttachment
    {
        get
        {
            return notPossibleToAddAttachment;
        }
        set
        {
            notPossibleToAddAttachment = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("NotPossibleToAddAttachment"));
            }
        }
    }

    /// <summary>
    /// Write-only trigger for a document list refresh. Any assigned value fires the event.
    /// </summary>
    public bool RefreshDocumentList
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RefreshDocumentList"));
        }
    }

    /// <summary>
    /// Error text for a failed document send. Every assignment raises, including null.
    /// </summary>
    public string UnknownErrorSendingDocument
    {
        get
        {
            return unknownErrorDescriptionString;
        }
        set
        {
            unknownErrorDescriptionString = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("UnknownErrorSendingDocument"));
            }
        }
    }

    public string SettlementAlreadySentDescriptionString
    {
        get
        {
            return settlementAlreadySentDescriptionString;
        }
        set
        {
            settlementAlreadySentDescriptionString = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SettlementAlreadySentDescriptionString"));
            }
        }
    }

    /// <summary>
    /// Every assignment raises, so listeners see both true and false.
    /// </summary>
    public bool ThereAreDocumentsNotSend
    {
        get
        {
            return thereAreDocumentsNotSend;
        }
        set
        {
            thereAreDocumentsNotSend = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ThereAreDocumentsNotSend"));
            }
        }
    }

    public bool ReloadExpensesView
    {
        get
        {
            return reloadExpensesView;
        }
        set
        {
            reloadExpensesView = value;
            // Only true raises. Assigning false resets the flag silently.
            if (PropertyChanged != null && value == true)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ReloadExpensesView"));
            }
        }
    }

    public bool ShowStartupInfoMessage
    {
        get
        {
            return showStartUpInfoMessage;
        }
        set
        {
            showStartUpInfoMessage = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ShowStartupInfoMessage"));
            }
        }
    }

    public bool UpgradeIsNeeded
    {
        get
        {
            return upgradeIsNeeded;
        }
        set
        {
            upgradeIsNeeded = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("UpgradeIsNeeded"));
            }
        }
    }

    public bool RefreshingOnlineHistoryDocuments
    {
        get
        {
            return refreshingOnlineHistoryDocuments;
        }

        set
        {
            refreshingOnlineHistoryDocuments = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RefreshingOnlineHistoryDocuments"));
        }
    }

    /// <summary>
    /// Progress text for shared-image work. Every assignment raises, including null or an unchanged
    /// string.
    /// </summary>
    public string SharedImageFileIsStoppedProgressing
    {
        get
        {
            return sharedImageFileIsStoppedProgressing;
        }

        set
        {
            sharedImageFileIsStoppedProgressing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SharedImageFileIsStoppedProgressing"));
        }
    }

    public string SharedImageFileRescanStoppedProgressing
    {
        get
        {
            return sharedImageRescanStoppedProgressing;
        }

        set
        {
            sharedImageRescanStoppedProgressing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SharedImageFileRescanStoppedProgressing"));
        }
    }

    /// <summary>
    /// Every assignment raises regardless of the value.
    /// </summary>
    public bool SharedImageFileUpdateQuickImageList
    {
        get
        {
            return sharedImageFileUpdateQuickImageList;
        }

        set
        {
            sharedImageFileUpdateQuickImageList = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SharedImageFileUpdateQuickImageList"));
        }
    }

    public bool SharedImageStorageIsLoading
    {
        get
        {
            return sharedImageStorageIsLoading;
        }

        set
        {
            sharedImageStorageIsLoading = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SharedImageStorageIsLoading"));
        }
    }

    public bool MetadataIsLoading
    {
        get
        {
            // Any() enumerates DataStructure.pageFieldLookupValues on each read, so the result
            // reflects that collection at read time.
            bool anyLookupValues = DataStructure.pageFieldLookupValues.Any();
            // True when the flag is set, or when no lookup values exist yet while online retrieval
            // runs. For example, flag false, empty lookups and retrieving true gives true. Once
            // any lookup value exists, only the flag counts.
            return metadataIsLoading || ((!anyLookupValues) && retrievingMetadataFromOnline);
        }

        set
        {
            // Assigning false does not force the getter to return false. It can still return true
            // through the retrieval branch.
            metadataIsLoading = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MetadataIsLoading"));
        }
    }

    /// <summary>
    /// Write-only triggers: each assignment fires its own event name and nothing is stored.
    /// </summary>
    public bool RefreshAttachmentList
    {
        set
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("RefreshAttachmentList"));
            }
        }
    }

    public bool UpdateQuickImageFileList
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("UpdateQuickImageFileList"));
        }
    }

    public bool BackButtonIsPressed
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BackButtonIsPressed"));
        }
    }

    /// <summary>
    /// Every assignment raises, for both true and false.
    /// </summary>
    public bool CameraPictureIsProcessing
    {
        get
        {
            return cameraPictureIsProcessing;
        }
        set
        {
            cameraPictureIsProcessing = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("CameraPictureIsProcessing"));
            }
        }
    }

    public bool MileageEnabled
    {
        get
        {
            return mileageEnabled;
        }
        set
        {
            mileageEnabled = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("MileageEnabled"));
            }
        }
    }

    public bool UpdateHomepageGrid
    {
        get
        {
            return updateHomepageGrid;
        }
        set
        {
            updateHomepageGrid = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("UpdateHomepageGrid"));
            }
        }
    }

    /// <summary>
    /// Every assignment raises, even when the same index is assigned again.
    /// </summary>
    public int HomePageActionIndex
    {
        get
        {
            return homepageActionIndex;
        }
        set
        {
            homepageActionIndex = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("HomePageActionIndex"));
            }
        }
    }

    /// <summary>
    /// Login-state flags. Each assignment raises, whether or not the value changed.
    /// </summary>
    public bool UserLoggedOut
    {
        get
        {
            return userLoggedOut;
        }
        set
        {
            userLoggedOut = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("UserLoggedOut"));
            }
        }
    }

    public bool ForceLogin
    {
        get
        {
            return forceLogin;
        }
        set
        {
            forceLogin = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ForceLogin"));
            }
        }
    }

    /// <summary>
    /// Every assignment raises, including null or an unchanged message.
    /// </summary>
    public string GeneralSendErrorMessage
    {
        get
        {
            return generalSendErrorMessage;
        }
        set
        {
            generalSendErrorMessage = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("GeneralSendErrorMessage"));
            }
        }
    }

    public string SyncInfo
    {
        get
        {
            return syncInfo;
        }
        set
        {
            syncInfo = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SyncInfo"));
            }
        }
    }

    public string NoOfExpensesDownloaded
    {
        get
        {
            return noOfExpensesDownoaded;
        }
        set
        {
            noOfExpensesDownoaded = value;
            // A null or empty string is stored silently. For example "5" raises, while "" does
            // not.
            if (PropertyChanged != null && !string.IsNullOrEmpty(noOfExpensesDownoaded))
            {
                PropertyChanged(this, new PropertyChangedEventArgs("NoOfExpensesDownloaded"));
            }
        }
    }

    /// <summary>
    /// Each counter setter raises on every assignment, including null or the same text.
    /// </summary>
    public string DraftCounterAll
    {
        get
        {
            return draftCounterAll;
        }
        set
        {
            draftCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("DraftCounterAll"));
            }
        }
    }

    public string ReminderCounterAll
    {
        get
        {
            return reminderCounterAll;
        }
        set
        {
            reminderCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ReminderCounterAll"));
            }
        }
    }

    public string SettlementCounterAll
    {
        get
        {
            return settlementCounterAll;
        }
        set
        {
            settlementCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SettlementCounterAll"));
            }
        }
    }

    public string SubmittedCounterAll
    {
        get
        {
            return submittedCounterAll;
        }
        set
        {
            submittedCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SubmittedCounterAll"));
            }
        }
    }

    public string SentCounterAll
    {
        get
        {
            return sentCounterAll;
        }
        set
        {
            sentCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SentCounterAll"));
            }
        }
    }

    public string ApprovedCounterAll
    {
        get
        {
            return approvedCounterAll;
        }
        set
        {
            approvedCounterAll = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ApprovedCounterAll"));
            }
        }
    }

    /// <summary>
    /// Counters for new items follow the same rule: store, then always raise.
    /// </summary>
    public string DraftCounterNew
    {
        get
        {
            return draftCounterNew;
        }
        set
        {
            draftCounterNew = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("DraftCounterNew"));
            }
        }
    }

    public string ReminderCounterNew
    {
        get
        {
            return reminderCounterNew;
        }
        set
        {
            reminderCounterNew = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ReminderCounterNew"));
            }
        }
    }

    /// <summary>
    /// One event is shared by every property. The PropertyName in the event arguments is the only
    /// way listeners tell which one fired. RetrievingMetadataFromOnline reuses the
    /// MetadataIsLoading name.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// Carries a message text together with an allowed flag.
/// </summary>
public class MessageContainer
{
    public string messageStr;
    public bool isAllowed;
    /// <summary>
    /// Leaves isAllowed at its default of false and keeps the message as given.
    /// </summary>
    public MessageContainer(string msg)
    {
        messageStr = msg;
    }

    public MessageContainer(bool isAllowed, string msg)
    {
        this.isAllowed = isAllowed;
        // The message is kept only when not allowed. An allowed result carries string.Empty, so
        // (true, "x") gives an empty message and (false, "x") keeps "x".
        messageStr = !isAllowed ? msg : string.Empty;
    }
}
