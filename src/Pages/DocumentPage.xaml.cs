/*
 * Builds and runs the page that shows or edits one document: an expense, mileage, settlement, per
 * diem, per diem detail or allocation. The constructor works out whether editing is allowed and
 * picks the page title. It then builds field elements from the page field definitions for the
 * registration type and removes fields a template has no use for. It also subscribes to change
 * notifications on the shared expenses folder. Handlers for those notifications run on the main
 * thread and react to submit completion, upload status, camera processing and errors, often by
 * closing the page. ClosePage and the finalizer both unsubscribe from the shared notifiers so that
 * a closed page stops reacting.
 */
using System.ComponentModel;
using System.Xml.Linq;
using Color = Microsoft.Maui.Graphics.Color;
using ZennoRa;
using ZennoRa.Resx;
using ZennoRa.OCR;
using Microsoft.Maui;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using ZennoRa.Interface;
using Page = Microsoft.Maui.Controls.Page;
using MainThread = Microsoft.Maui.ApplicationModel.MainThread;
using Environment = System.Environment;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ZennoRa.Custom_Controls.DocumentFields;
using InputView = Microsoft.Maui.Controls.InputView;
using KeyboardExtensions = Microsoft.Maui.Platform.KeyboardExtensions;
using VisualElement = Microsoft.Maui.Controls.VisualElement;

namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    List<FieldDefinition> pageFields;
    DocumentPageTopBar pageTopBar;
    StackLayout fieldStack;
    /// <summary>
    /// Not read or written anywhere in this part of the class.
    /// </summary>
    readonly List<string> attachmentsToBeDeleted = new List<string>();
    readonly List<string> attachmentsToBeMoved = new List<string>();
    string pageOcrKey = string.Empty;
    ScrollView pageScrollView;
    ZennoRa.Custom_Controls.DocumentPageTemplate documentPageContent;
    EntryFieldElement templateNameField;
    ZennoRa.Custom_Controls.DocumentFields.CodeFieldElement companySelectionField;
    ZennoRa.Custom_Controls.SubmitControl submitControl;
    ZennoRa.Custom_Controls.SettlementElementsControl settlementControl;
    ZennoRa.Custom_Controls.SettlementDetailElementsControl settlementDetailControl;
    ZennoRa.Custom_Controls.PerDiemDetailElementsControl perDiemDetailControl;
    ZennoRa.Custom_Controls.PerDiemDetailsLocationControl perDiemDetailLocationControl;
    ZennoRa.Custom_Controls.SettlementSelectControl settlementSelectControl;
    ZennoRa.Custom_Controls.AttachmentsControl attachmentAndRouteControl;
    ZennoRa.Custom_Controls.DocumentFields.AllocationSelectControl allocationSelectControl;
    ZennoRa.Custom_Controls.DocumentFields.ToggleDetailLines toggleDetailLines;
    EntryFieldElement externalDocumentNumberField;
    EntryFieldElement historyStatusDocumentField;
    EntryFieldElement submittedByDeletageUser;
    InformationFieldElement attentionLogFieldElement;
    InformationFieldElement limitExceededFieldElement;
    InformationFieldElement settlementPreApprovalStatusFieldElement;
    DocumentPageElement distanceField;
    DocumentPageElement fromAddressField;
    DocumentPageElement toAddressField;
    DocumentPageElement perDiemDepartureField;
    DocumentPageElement perDiemReturnField;
    DocumentPageElement perDiemAmountField;
    DocumentPageElement settlementPreApprovalAmount;
    EntryFieldElement amountLcyField;
    TextFieldElement transactionDescriptionField;

    /// <summary>
    /// Not used in this part of the class.
    /// </summary>
    readonly Dictionary<Guid, bool> allocationInitVisibilityState = new();

    DateTime perDiemDepartureDateTimePreviousValue;
    DateTime perDiemReturnDateTimePreviousValue;

    public QuickImageHandling quickImageHandler;
    KlippaConnect klippaConnect;

    bool isQuickDocument;
    bool showNoRouteTemplateError = false;

    /// <summary>
    /// Public and set to an empty dictionary here; nothing in this part of the class reads or
    /// writes it.
    /// </summary>
    public Dictionary<Guid, int> selectionList = new Dictionary<Guid, int>();
    /// <summary>
    /// Checked and reset in the DocumentSubmitComplete handler. It tells a submit that this page
    /// started (the page closes) apart from a completion reported for other reasons (the page stays
    /// open and updates itself).
    /// </summary>
    bool isSubmitting;
    bool firstStartup = true;

    /// <summary>
    /// Keeps the expense amount as it was when the page opened, but only for expenses that are
    /// allocations; otherwise it stays null.
    /// </summary>
    string allocationAmountBefore = null;
    double amountValueAtStartup;
    string currencyAtStartup;
    double yScrollPos;
    /// <summary>
    /// Copy of the per diem detail location list taken at construction, so
    /// RestoreStartUpPerDiemDetailLocationList can put the list back as it was.
    /// </summary>
    Dictionary<TimeSpan, string> startPerDiemDetailLocationList = new Dictionary<TimeSpan, string>();
    bool askToSaveImageInPhotos;
    string accommodationTypeStart;
    bool accommodationTypeOverwriteValues = false;
    string codeValueBefore;

    bool ocrValuesAreInserted = false;

    int allocationIndex;
    int settlementIndex;
    int documentDatePaymentTypeIndex;
    bool isAllocationPageFromTemplate = false;

    bool finishReadingQuickImageList = false;
    double scrollViewHeight = 0;

    /// <summary>
    /// Version number captured when the page opens. It is refreshed after a settlement submit
    /// completes, so later checks compare against the newest saved version.
    /// </summary>
    Guid documentVersionNumberStart;

    public DocumentPage(Expense expense, bool isNewDocument, bool quickDocument = false, bool forceNotEditable = false,
        bool isTemplateDocument = false, AllocationsPage allocationsPage = null)
    {
        // The rest of the constructor dereferences expense without a null check; only this version
        // capture is skipped on null.
        if (expense != null)
        {
            documentVersionNumberStart = expense.DocumentVersionNo;
        }

        // When opened from an allocations page, the page inherits that page's template-session
        // flag.
        _AllocationsPage = allocationsPage;
        if (_AllocationsPage is not null)
        {   
            isAllocationPageFromTemplate = _AllocationsPage.isTemplateSession;
        }

        AllowOverWriteWithOCRData = true;
        MergeExpense = null;

        IsTemplateDocument = isTemplateDocument;

        IsModalPage = false;
        AllowFocusToAmountField = true;

        DocumentDataIsChanged = false;
        DescriptionJustChanged = false;

        askToSaveImageInPhotos = DataStructure.AskToSaveImageInPhotos;

        quickImageHandler = new QuickImageHandling();
        SetQuickImageActionButtonVisibility(true);

        // For an allocation expense, the amount at open is kept so it can be compared later.
        if (expense.IsExpense && expense.IsAllocation)
        {
            allocationAmountBefore = expense.Amount;
        }

        Shell.SetNavBarIsVisible(this, false);

        // Editing is allowed for documents that are ready to sync, overrule pre-approval or failed
        // to send. A document still marked Sending_ERP is editable only after more than 20 send
        // attempts; with 21 attempts it is editable, with 20 it is not.
        AllowEdit = expense.ExpenseStatus is Expense.ExpenseStatusEnum.Ready_To_Sync or Expense.ExpenseStatusEnum.OverrulePreApproval or Expense.ExpenseStatusEnum.Error_Sending
                    || expense.ExpenseStatus == Expense.ExpenseStatusEnum.Sending_ERP && expense.NumberOfSendAttempt > 20;
        // Of the documents allowed so far, only a settlement whose pre-approval is Pending loses
        // edit rights; a pending non-settlement stays editable.
        AllowEdit = AllowEdit ? expense.PreApprovalStatus != Expense.PreApprovalStatusEnum.Pending || !expense.IsSettlement : AllowEdit;
        // forceNotEditable overrides every rule above.
        AllowEdit = !forceNotEditable && AllowEdit;

        switch (expense.RegistrationType)
        {
            case (int)RegistrationType.Mileage:
                CurrentPageTitle = IsTemplateDocument ?  DalrodexResources.TemplateDetail_MileageDetail_Title :   DalrodexResources.PageTitle_Mileage;
                break;
            case (int)RegistrationType.Expense:
                CurrentPageTitle = IsTemplateDocument ? DalrodexResources.TemplateDetail_ExpenseDetail_Title : DalrodexResources.ExpensePageTitle;
                break;
            case (int)RegistrationType.Settlement:
                CurrentPageTitle = DalrodexResources.PageTitle_Settlement;
                break;
            case (int)RegistrationType.PerDiem:
                CurrentPageTitle = IsTemplateDocument ? DalrodexResources.PerDiemDetail_PageTitle : DalrodexResources.PageTitle_PerDiem;
                break;
            case (int)RegistrationType.PerDiemDetail:
                CurrentPageTitle = DalrodexResources.PageTitle_PerDiemDetail;
                break;
            default:
                CurrentPageTitle = string.Empty;
                break;
        }

        // An allocation always shows the allocation caption, whatever the registration type chose.
        CurrentPageTitle = expense.IsAllocation ? DalrodexResources.Allocation_AllocationCaption : CurrentPageTitle;

        isQuickDocument = quickDocument;
        NewDocument = isNewDocument;
        // Only a new document starts with its settlement range marked as needing validation.
        SettlementRangeNeedValidation = NewDocument;
        DocumentExpense = expense;

            
        pageFields = DataStructure.GetPageFields(DocumentExpense.RegistrationType).ToList();
        IsRefundPage = expense.IsNegativeAmount;

        // A new per diem detail is marked modified and then treated as an existing document from
        // here on. NewDocument is already false when the element-building calls below run.
        if ((NewDocument) && DocumentExpense.IsPerDiemDetail)
        {
            DocumentExpense.PerDiemDetailIsModified = true;
            NewDocument = false;
        }

        // These subscriptions live on shared, long-lived objects. ClosePage and the finalizer
        // remove them so that a closed page no longer handles events.
        App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
        App.ExpensesFolder.startPageMessageInfo.PropertyChanged += StartPageMessageInfo_PropertyChanged;
            
        InitializeDocumentPage();
        CreateDocumentPageElements();
        // Field removal searches fieldStack, so it has to run after the calls that build the page
        // elements.
        RemoveFieldsNotRelevantForTemplate();

        SetAllocationDefinition();

        SaveStartUpPerDiemDetailLocationList();
        if (DocumentExpense.IsMileage)
        {
            CheckGeoPermission();
        }

        // The page content is assigned last, after every element has been created and adjusted.
        this.Content = documentPageContent;
    }

    /// <summary>
    /// Only template documents lose fields. Expense and mileage templates drop the document date,
    /// and per diem templates drop the per diem currency and amount. Other registration types keep
    /// every field.
    /// </summary>
    void RemoveFieldsNotRelevantForTemplate()
    {
        if (IsTemplateDocument)
        {
            switch (DocumentExpense.RegistrationType)
            {
                case (int)RegistrationType.Expense:
                    RemoveFieldFromStack("DOCUMENT DATE");
                    break;
                case (int)RegistrationType.Mileage:
                    RemoveFieldFromStack("DOCUMENT DATE");
                    break;
                case (int)RegistrationType.PerDiem:
                    RemoveFieldFromStack("P-CURRENCY");
                    RemoveFieldFromStack("P-AMOUNT");
                    break;
            }
        }
    }

    /// <summary>
    /// Removes the first DocumentPageElement in fieldStack whose FieldName matches exactly.
    /// Children of other types are skipped but still counted, so the index stays in line with
    /// Children. If nothing matches, the stack is left unchanged, and only one match is ever
    /// removed.
    /// </summary>
    void RemoveFieldFromStack(string fieldName)
    {
        var index = 0;
        var found = false;
        foreach (var child in fieldStack.Children)
        {
            if ((child is DocumentPageElement) && ((DocumentPageElement)child).FieldName == fieldName)
            {
                found = true;
                // The loop stops here because removing during foreach would change the collection
                // while it is being enumerated; the removal happens after the loop.
                break;
            }

            ++index;  
        }

        if (found)
        {
            fieldStack.Children.RemoveAt(index);
        }
    }

    /// <summary>
    /// Snapshots the location list of a per diem detail, key by key, so that later edits to the
    /// document's own list do not change the snapshot.
    /// </summary>
    void SaveStartUpPerDiemDetailLocationList()
    {
        if (DocumentExpense.IsPerDiemDetail)
        {
            startPerDiemDetailLocationList.Clear();
            foreach (var location in DocumentExpense.perDiemDetailLocationList)
            {
                startPerDiemDetailLocationList.Add(location.Key, location.Value); 
            }
        }
    }

    /// <summary>
    /// Puts the snapshot back into the document's location list and clears the destinations text.
    /// Does nothing for other registration types.
    /// </summary>
    void RestoreStartUpPerDiemDetailLocationList()
    {
        if (DocumentExpense.IsPerDiemDetail)
        {
            DocumentExpense.perDiemDetailLocationList.Clear();
            foreach (var location in startPerDiemDetailLocationList)
            {
                DocumentExpense.perDiemDetailLocationList.Add(location.Key, location.Value);
            }

            DocumentExpense.PerDiemDetailDestinations = string.Empty;
        }
    }


    /// <summary>
    /// Fills the document date with today only when the field is optional, exists on the page, and
    /// the expense date is still DateTime.MaxValue.
    /// </summary>
    void SetDefaultFields()
    {
        if (!DataStructure.IsMandatoryField(DocumentExpense.RegistrationType, "DOCUMENT DATE"))
        {
            var documentElement = GetElementField("DOCUMENT DATE");
            if (documentElement is not null && DocumentExpense.DocumentDate == DateTime.MaxValue)
            {
                documentElement.Value = DateTime.Today.ToString();
                // Marks the date as not changed by the user, so the automatic default is not
                // treated as an edit.
                IsModifiedDocumentDate = false;
            }
        }
    }

    /// <summary>
    /// Safety net for pages that were never closed through ClosePage. It unsubscribes from the
    /// shared notifiers and from the scroll view events.
    /// </summary>
    ~DocumentPage()
    {
        if (App.ExpensesFolder.expenseInfoPart != null)
        {
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        }
            
        if (App.ExpensesFolder.startPageMessageInfo != null)
        {
            App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
        }

        pageScrollView.Scrolled -= PageScrollView_Scrolled;
        pageScrollView.PropertyChanged -= PageScrollView_PropertyChanged;
    }

    /// <summary>
    /// Records the new page size on the shared folder object and re-lays the sub content before the
    /// base layout runs.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        App.ExpensesFolder.SetAppPageDimensions(width, height);
        documentPageContent.AdjustSubContent();

        base.OnSizeAllocated(width, height);
    }

    protected override void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // Only height changes are passed on to the page content; other property changes go
        // straight to the base.
        if (propertyName == "Height")
        {
            documentPageContent.DocumentHeightChanged();
        }

        base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// When location permission is missing, this only broadcasts a GeoLocation message. Whoever
    /// receives it decides what to do, and nothing is awaited here.
    /// </summary>
    async void CheckGeoPermission()
    {
        if (!App.LocationPermissionGranted)
        {
            WeakReferenceMessenger.Default.Send<MessageContainer, string>(new MessageContainer("GeoLocation"), "GeoLocation");
        }
    }

    /// <summary>
    /// Reports a failed attachment download as an XML element carrying the document id, user id,
    /// error code and attachment link. Nothing is sent when the error code is 0, or when no access
    /// token could be obtained.
    /// </summary>
    async Task SendMissingAttachmentInfoToOnline()
    {
        if (DocumentExpense.AttachmentDownloadErrorCode != 0)
        {
            var attachmentNotFoundElem = new XElement("AttachmentNotFound");
            attachmentNotFoundElem.SetAttributeValue("DocumentGuid", DocumentExpense.ExpenseId.ToString());
            attachmentNotFoundElem.SetAttributeValue("UserId", DataStructure.AppUserId);
            attachmentNotFoundElem.SetAttributeValue("ExceptionMessage", DocumentExpense.AttachmentDownloadErrorCode.ToString());
            attachmentNotFoundElem.SetAttributeValue("AttachmentUrl", DocumentExpense.AttachmentLinkForMissingStorageInOnline);

            var accessToken = await DataStructure.GetAccessToken();
            if (!string.IsNullOrEmpty(accessToken))
            {
                var url =
                    $"{DataStructure.WebDalrodexOnlineUrl}/api/v2/company/{DataStructure.WebCompanyGuid}/App/HandleNoAttachmentInBlob";
                await WebServiceHelper.WebSendNoAttachmentInBlob(url,
                    attachmentNotFoundElem.ToString(), accessToken);
            }
        }
    }

    /// <summary>
    /// Decides whether the amount field may change currency. Without an AMOUNT field it does
    /// nothing.
    /// </summary>
    void AllowSelectCurrency()
    {
        var amountField = GetElementField("AMOUNT");

        if (amountField == null)
            return;

        // Before version 900, currency is locked to the default for cash-type documents. A missing
        // cash/private field counts as cash. With only-default-currency on and a default currency
        // set, a value of "1" or a missing field locks the currency, and "0" leaves it selectable.
        if (!DataStructure.EMVersionFrom900)
        {
            var cashPrivate = GetElementField("CASH/PRIVATE CARD");
            var isCashType = cashPrivate == null || cashPrivate.Value == "1";
            var fixedToDefault = DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency && isCashType;
            amountField.AllowSelectCurrency(!fixedToDefault);
        }
        else
        {
            // From version 900 on, the payment type value decides the currency; an empty or
            // missing payment type changes nothing.
            var paymentTypeField = GetElementField("PAYMENT TYPE");
            if (paymentTypeField != null)
            {
                var value = paymentTypeField.Value;
                if (!string.IsNullOrEmpty(value))
                    SetDefaultCurrencyForPaymentType(value);
            }
        }
    }

    /// <summary>
    /// Sets the payment kind for new documents, or for documents flagged to ask again. Allocations
    /// return at once and never reach the quick image flash at the end.
    /// </summary>
    async Task ShowCashPrivateDialog()
    {
        if (DocumentExpense.IsAllocation)
        {
            return;
        }

        if (NewDocument || DocumentExpense.CompanyLessAskCashPrivate)
        {
            if (AllowEdit && DataStructure.HaveCashPrivateCardField && DocumentExpense.IsExpense)
            {
                // Without a corporate credit card, payment is always cash/private ("1"). The
                // amount then gets the default currency when only the default currency may be
                // used.
                if (!DataStructure.CorporateCreditCard)
                {
                    SetFieldValue("CASH/PRIVATE CARD", "1", false, true);
                    if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
                    {
                        GetElementField("AMOUNT").SetDefaultCurrency(DataStructure.DefaultCurrency, false);
                    }
                }
                else if (DataStructure.CorporateCreditCard
                         && !DocumentExpense.IsMandatory("CASH/PRIVATE CARD"))
                {
                    SetFieldValue("CASH/PRIVATE CARD", "0", false, true);
                }
                else if (DataStructure.CorporateCreditCard && DocumentExpense.IsMandatory("CASH/PRIVATE CARD") && !IsTemplateDocument)
                {
                    string cashPrivateAction = DocumentExpense.GetFieldCaption("CASH/PRIVATE CARD");
                    string corporateCreditCardAction = DalrodexResources.PaymentType_CorporateCard_Cap;
                    string[] buttons = new string[] {cashPrivateAction, corporateCreditCardAction};
                    var peresponse = await DisplayActionSheet(
                       DalrodexResources.PaymentType_ActionTitle,
                       DalrodexResources.MileageSubmitAction_Cancel, null,
                       buttons);

                    if (peresponse == cashPrivateAction)
                    {
                        DocumentExpense.CompanyLessAskCashPrivate = false;
                        SetFieldValue("CASH/PRIVATE CARD", "1", false, true);
                        if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
                        {
                            GetElementField("AMOUNT").SetDefaultCurrency(DataStructure.DefaultCurrency, false);
                        }
                    }
                    else if (peresponse == corporateCreditCardAction)
                    {
                        DocumentExpense.CompanyLessAskCashPrivate = false;
                        SetFieldValue("CASH/PRIVATE CARD", "0", false, true);
                    }
                    else
                    {
                        await ClosePage();
                    }
                }
            }
        }

        // Runs after every non-allocation path, including after ClosePage has been awaited for a
        // cancelled choice.
        FlashQuickImageAction(true);
    }

    /// <summary>
    /// Notifications can arrive from other threads, so each one is handled on the main thread,
    /// where the UI can be changed.
    /// </summary>
    async void ExpenseInfoPart_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {   
            switch(e.PropertyName)
            {
                case "BackButtonIsPressed":
                    await CancelDocumentPage(false);
                break;
                case "UpdateQuickImageFileList":
                        await quickImageHandler.CreateQuickImageFileList(true, false, true);
                    break;
                case "PushNotificationReceivedWhenAppIsActive":
                    if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive)
                    {
                        WeakReferenceMessenger.Default.Send(new MessageContainer(
                            "You have updated document. Please synchronize"), "ToastMessage");
                    }
                break;
                // A submit this page started closes the page. Otherwise a new or pending
                // settlement stays open: it becomes a saved document, its version baseline is
                // refreshed and its pre-approval display is updated.
                case  "DocumentSubmitComplete":
                    if (isSubmitting)
                    {
                        isSubmitting = false;
                        documentPageContent.IsProgressing = false;
                        SetSubmitControlToMin();
                        await ClosePage(true);
                    }
                    else
                    {
                        if (NewDocument || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                        {
                            if (DocumentExpense.IsSettlement)
                            {
                                documentPageContent.IsProgressing = false;
                                NewDocument = false;
                                pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
                                documentVersionNumberStart = DocumentExpense.DocumentVersionNo;
                                // Sub content is shown only when the pre-approval is Approved or
                                // Unknown.
                                documentPageContent.SubContentVisibility(DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown);
                                SettlementPreApprovalUpdateStatus();
                                // While pre-approval is still pending, the page becomes read-only:
                                // the right action is hidden, the left action becomes Back and
                                // every field is locked.
                                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                                {
                                    pageTopBar.LeftButtonActionText =  DalrodexResources.HeaderAction_Back_Title;
                                    pageTopBar.RightButtonActionText = string.Empty;
                                    AllowEdit = false;
                                    SetEditablePropertyForAllFields(false);
                                }
                                if (externalDocumentNumberField is not null && !string.IsNullOrEmpty(DocumentExpense.ExternalDocumentNo))
                                {
                                    externalDocumentNumberField.IsVisible = true;
                                }
                            }
                        }
                    }

                break;
                // Settlement totals are recalculated only when an upload finishes or a document is
                // deleted; other upload states are ignored.
                case "DocumentUploadStatusChanged":
                    if (DocumentExpense.IsSettlement)
                    {
                        if (App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged ==
                            DataStructure.DocumentUploadStatus.FinishUploading ||
                            App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == DataStructure.DocumentUploadStatus.Deleted)
                        {
                            UpdateTotalAmountForSettlementDocuments();
                        }
                    }
                break;
                case "AmountChangedForSettelementExpense":
                        if (DocumentExpense.IsSettlement)
                        {
                            if (App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense)
                            {
                                UpdateTotalAmountForSettlementDocuments();
                            }
                        }
                break;
                case "SynchronizeIsNeeded":
                case "NotPossibleToAddAttachment":
                    // ClosePage is started without waiting for it to finish.
                    ClosePage();
                    break;
                case "UnknownErrorSendingDocument":
                    // The alert is not awaited, so processing and the submit control are reset
                    // while it is still on screen.
                    DisplayAlert( DalrodexResources.ExpenseListPageTitle,
                        DalrodexResources.SyncInfo_VeryPoorConnection_Err, DalrodexResources.Message_OK);
                    SetPageProcessing(false);
                    DocumentExpense.ClearExpenseAttentionLog();
                    SetSubmitControlToMin();
                    break;
                case "CameraPictureIsProcessing":
                    // Exceptions while updating the attachment control are swallowed, so a failure
                    // here cannot stop the handler.
                    try
                    {
                        if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                        {
                            attachmentAndRouteControl?.SetAttachmentProcessing(true, false);
                        }
                        else
                        {
                            if (attachmentAndRouteControl != null)
                            {
                                attachmentAndRouteControl.SetAttachmentProcessing(false, false);
                                attachmentAndRouteControl.UpdateAttachmentList(false);
                            }
                        }
                    }
                    catch { }
                    break;
            } });
    }

    /// <summary>
    /// Only a failed metadata download matters here. It resets processing, clears the attention log
    /// and shrinks the submit control, the same clean-up used for a send error.
    /// </summary>
    void StartPageMessageInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (e.PropertyName == "NotPossibleToDownloadMetadata")
            {
                SetPageProcessing(false);
                DocumentExpense.ClearExpenseAttentionLog();
                SetSubmitControlToMin();
            }
        });
    }

  

    /// <summary>
    /// Unsubscribes first so that no notification reaches a page that is leaving. It then picks how
    /// far to navigate back.
    /// </summary>
    async Task ClosePage(bool popToRootForIncomingFile = false)
    {
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
        var templateFound = TemplateSearchPageIsInStack();
        // Incoming files, or non-allocation documents opened from a template search, refresh the
        // document list before leaving, but only on a non-modal page.
        if ((IsFromIncomingFile || (templateFound && !DocumentExpense.IsAllocation)) && !IsModalPage)
        {
            RefreshDocumentList();
            // Pops to the root when asked or when a template search page is in the stack; an
            // incoming file without that request pops one page.
            if (popToRootForIncomingFile | templateFound)
            {
                await Navigation.PopToRootAsync();
            }
            else
            {
                await Navigation.PopAsync();
            }
        }
        else if (IsModalPage)
        {
            await Navigation.PopModalAsync();
        }
        else
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Clears the highlighting that marks a document as just added. It saves locally unless the
    /// document came from an incoming file, and does nothing if the flag is already off.
    /// </summary>
    async Task SaveExpenseJustAddedState()
    {
        if (DocumentExpense.ExpenseJustAdded)
        {
            DocumentExpense.ExpenseJustAdded = false;
            DocumentExpense.LineTextColor = null;
            DocumentExpense.LineFontAttribute = FontAttributes.None;
            DocumentExpense.DocumentJustAddedDot = ImageSource.FromFile("empty.png");

            if (!IsFromIncomingFile)
            {
                await DocumentExpense.SaveLocalAsync();
            }
        }
    }
        
    /// <summary>
    /// Available scroll height is the page height minus the requested heights of the top bar and
    /// submit bar; for example, 800 − 60 − 100 = 640.
    /// </summary>
    double GetScrollViewHeight()
    {
        double headerHeight = App.PageHeight + (DeviceInfo.Platform == DevicePlatform.Android ? 0 : 0);
        double topBarHeight = pageTopBar.HeightRequest;
        double bottomBarHeight = submitControl.HeightRequest;
        return headerHeight - topBarHeight - bottomBarHeight;
    }
}
