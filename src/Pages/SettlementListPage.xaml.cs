/*
 * Shows the expenses, mileages and other documents that belong to one settlement, and lets the
 * user open, add, detach, reconcile or delete them, or pick one to receive an incoming file. The
 * constructor builds the header and the list, then fills an observable collection from the
 * app-wide folder lists. A document is kept when its settlement GUID equals the settlement's own
 * ExpenseId. An open settlement reads the submitted and reminder lists, and other settlements read
 * the sent or approved list. Every refill replaces the collection, so the list view's ItemsSource
 * must be reassigned each time, and the list view must exist before the first sorted fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using System.Web;
using Microsoft.Maui.Devices;
using System.Net.Mime;

using CommunityToolkit.Mvvm.Messaging;
using ExifLib;

namespace ZennoRa.Pages
{
    public class SettlementListPage : ContentPage
    {
        /// <summary>
        /// When true, the page picks a document for an incoming file: the add button is blanked,
        /// cells are built in incoming mode, and a tap toggles selection or attaches the file
        /// instead of only opening the document.
        /// </summary>
        public bool IsForIncomingFile { get; set; }

        // Our list binding
        private ObservableCollection<Expense> elements = new ObservableCollection<Expense>();
        /// <summary>
        /// Supplies the document to highlight on the first appearance, and is told to refresh its
        /// attachment state after each selection toggle.
        /// </summary>
        internal IncomingFileSelectExistingExpense _IncomingFileSelectedPage { get; set; }
        /// <summary>
        /// Passed on to the select-document page opened from the add menu.
        /// </summary>
        public DocumentPage _DocumentPage { get; set; }

        private ListView listView;

        /// <summary>
        /// Separates the first OnAppearing, which only highlights, from later ones, which reload
        /// the list.
        /// </summary>
        private bool firstStartup = true;

        // Page header and content
        private DocumentPageTopBar pageTopBar;

        // Basic Settlement page
        private bool isOpenSettlement;
        /// <summary>
        /// The settlement whose ExpenseId every listed document must carry as its settlement GUID;
        /// its status also picks the source list for a closed settlement.
        /// </summary>
        private Expense documentExpense;
        private DocumentPageTemplate documentPageContent;

        /// <summary>
        /// Set by DetachDocument so that OnDisappearing refreshes the main view's folder list when
        /// the user leaves.
        /// </summary>
        private bool UpdateDocumentListIsNeeded;

        // List initialization
        public SettlementListPage(String settlementDescription, Expense expense, bool isIncomingFileMode, bool isOpenSettlement)
        {
            Shell.SetNavBarIsVisible(this, false);
            documentExpense = expense;
            IsForIncomingFile = isIncomingFileMode;
            this.isOpenSettlement = isOpenSettlement;

            // Order matters: listView is created here before UpdateList(true) sorts, because
            // SortElementList writes listView.ItemsSource without a null check.
            InitializeSettlementListPage(settlementDescription);
            CreateSettlementListPage();
            // UpdateList contains no await, so the list is filled and sorted before the next line
            // runs; ItemsSource is then set once more to the final collection.
            UpdateList(true);

            listView.ItemsSource = elements;

            Content = documentPageContent;
        }

        /// <summary>
        /// Refreshes only the folder list that matches the main view's active button, submitted
        /// expenses or reminders; for any other button nothing is refreshed.
        /// </summary>
        async Task UpdateDocumentList()
        {
            switch (ActiveMainView.ActiveButtonAction)
            {
                case ActionButtonSelected.SubmittedExpenses:
                    await App.ExpensesFolder.RefreshDocumentList(DocumentList.Submitted, false);
                    break;
                case ActionButtonSelected.Reminders:
                    await App.ExpensesFolder.RefreshDocumentList(DocumentList.ReminderList, false);
                    break;
            }
        }

        /// <summary>
        /// Gives matching rows a white background: a row matches when its id equals the target
        /// document's id, or when it is a settlement whose id equals the target's non-empty
        /// settlement GUID, so the target's parent settlement is highlighted as well.
        /// </summary>
        private void SetHighlightingExpense()
        {
            if (_IncomingFileSelectedPage != null)
            {
                if (_IncomingFileSelectedPage.ExpenseToHighlight != null)
                {
                    foreach (Expense expense in elements)
                    {
                        if (expense.ExpenseId == _IncomingFileSelectedPage.ExpenseToHighlight.ExpenseId
                            || ((expense.IsSettlement) && (_IncomingFileSelectedPage.ExpenseToHighlight.SettlementGuid == expense.ExpenseId) && (_IncomingFileSelectedPage.ExpenseToHighlight.SettlementGuid != Guid.Empty)))
                        {
                            expense.cellIsHighlighted = true;
                            expense.BackgroundCellColor = Colors.White;
                        }
                    }
                }
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Later appearances reload and sort the list, and the reload clears cellIsHighlighted
            // on each row, so the first-appearance highlight is not restored on return.
            if (!firstStartup)
            {
                UpdateList(true);
            }
            // Only the first appearance highlights, because the constructor has already filled the
            // list.
            if (firstStartup)
            {
                SetHighlightingExpense();
            }
            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            if (UpdateDocumentListIsNeeded)
            {
                UpdateDocumentList();
            }
            base.OnDisappearing();
        }


        /// <summary>
        /// Set up settlement list page
        /// </summary>
        private void InitializeSettlementListPage(String settlementDescription)
        {

            // Header whose left button pops this page.
            pageTopBar = new DocumentPageTopBar(settlementDescription)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
            };
            pageTopBar.LeftButtonAction = new Action(async () =>
            {
                await Navigation.PopAsync(true);
            });

            if (isOpenSettlement)    // Only if it's created from master file
            {
                // In incoming-file mode the add button gets an empty text and its action does
                // nothing, so documents can only be picked here, not created.
                string rightButtonText = (IsForIncomingFile) ? String.Empty : DalrodexResources.HeaderAction_Add_Title;
                pageTopBar.RightButtonActionText = rightButtonText;
                {
                    pageTopBar.RightButtonAction = new Action(async () =>
                    {
                        if (!IsForIncomingFile)
                        {
                            AddNewDocument();
                        }
                    });
                }
            }

            // List with settlement information
            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    // The cell class depends on the version flag; both variants get the
                    // incoming-mode flag and a reference back to this page.
                    if (DataStructure.EMVersionFrom650)
                    {
                        return new ElementCell2(false, false, false, IsForIncomingFile, false) { _SettlementListPage = this };
                    }
                    else
                    {
                        return new ElementCell(false, IsForIncomingFile) { _SettlementListPage = this };
                    }
                }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };
            listView.ItemTapped += ListView_ItemTapped;

            // Content
            var stackLayout = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 0,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };
            stackLayout.Children.Add(listView);

            // The top bar and the stack holding the list become the page content assigned in the
            // constructor.
            documentPageContent = new DocumentPageTemplate(pageTopBar, stackLayout, false, true);
        }

        /// <summary>
        /// Adds a document to this settlement and does nothing unless the page's document is a
        /// settlement. The file name is Exp_ followed by 17 UTC timestamp digits (four for the
        /// year, two each for month, day, hour, minute and second, three for milliseconds) and the
        /// .expense extension.
        /// </summary>
        async Task AddNewDocument()
        {
            // Create new expense or mileage. This option are only available if the settlement is not yet submitted

            if (documentExpense.IsSettlement)
            {
                // Create an expense on settlement
                string cFilename;
                string cFileExtension = ".expense";
                DateTime tNow = DateTime.UtcNow;
                cFilename = tNow.ToString("Exp_yyyyMMddHHmmssfff") + cFileExtension;

                // The menu always offers expense, select document and create from template;
                // mileage and per diem appear only when their features are enabled, so the sheet
                // shows three to five entries.
                List<string> docTypeItems = new List<string>();
                docTypeItems.Add(DalrodexResources.SettlementList_CreateExpense);
                if (DataStructure.MileageEnabled)
                {
                    docTypeItems.Add(DalrodexResources.SettlementList_CreateMileage);
                }
                if (DataStructure.PerDiemEnabled)
                {
                    docTypeItems.Add(DalrodexResources.SettlementList_CreatePerDiem);
                }
                docTypeItems.Add(DalrodexResources.SettlementList_SelectDocument);
                docTypeItems.Add(DalrodexResources.SettlementList_CreateFromTemplate);

                string action;
                    
                if (IsForIncomingFile)
                {
                    // Only create new expenses if this page is selected from New Attachment button
                    action = DalrodexResources.SettlementList_CreateExpense;
                }
                else
                {
                    action = await DisplayActionSheet(string.Empty, DalrodexResources.MileageSubmitAction_Cancel, null, docTypeItems.ToArray());
                }

                // The chosen entry is matched by its localized text and mapped to a code: 2
                // expense, 1 mileage, 8 per diem, 100 select document, 200 template; -1 remains
                // for cancel, an unmatched text, or an expense blocked by the payment-type check,
                // and then nothing is created.
                int docType = -1;
                if (action == DalrodexResources.SettlementList_CreateExpense)
                {
                    // When no payment type can be selected, an alert is shown and no expense is
                    // created.
                    if (DataStructure.PaymentTypesAllNotSelectable(2))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.PaymentType_AllNotSelectable_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        docType = 2;
                    }
                }
                else if (action == DalrodexResources.SettlementList_CreateMileage)
                {
                    docType = 1;
                }
                else if (action == DalrodexResources.SettlementList_CreatePerDiem)
                {
                    docType = 8;
                }
                else if (action == DalrodexResources.SettlementList_SelectDocument)
                {
                    docType = 100;
                }
                else if (action == DalrodexResources.SettlementList_CreateFromTemplate)
                {
                    docType = 200;
                }

                if (docType == 100)   // Seleckt document
                {
                    await Navigation.PushAsync(new SelectDocumentPage() { _DocumentPage = _DocumentPage });
                }
                else if (docType == 200)   // Create from template
                {
                    // The template list is given this settlement as SettlementDocument.
                    await Navigation.PushAsync(new TemplateListPage(null, false, DocumentList.Expense) { SettlementDocument = documentExpense }, true);
                }
                else if (docType != -1)
                {
                    Expense newExpense = new Expense(cFilename, docType);

                    // The incoming file is attached as an image or as a document depending on its
                    // type; an empty file name attaches nothing.
                    if (IsForIncomingFile)
                    {
                        string incomingFilename = await App.ExpensesFolder.SetIncomingFile(false);
                        if (!String.IsNullOrEmpty(incomingFilename))
                        {
                            // File attached
                            if (DataStructure.IsImageFile(incomingFilename))
                                newExpense.SetImage(incomingFilename, "OtherAttachment");
                            else
                                newExpense.SetDocument(incomingFilename);
                        }
                    }

                    // Defaults are loaded first, then the settlement's id and dynamic field values
                    // are inserted, then lookups with a single possible value are filled.
                    await newExpense.LoadDefaultValuesAsync();
                    newExpense.InsertSettlementDefaultValues(DocumentExpense.ExpenseId, DocumentExpense.dynFieldValues);
                    newExpense.InsertLookupValuesIfOnlyOne();

                    if (!IsForIncomingFile) // Document created for settlemennt, insert defaultvalue from settlement on created new expense
                    {
                        // Only outside incoming mode is the new document opened, flagged as
                        // created from a settlement.
                        await Navigation.PushAsync(new DocumentPage(newExpense, true, false, false, false, null) { IsFromIncomingFile = IsForIncomingFile, DocumentCreatedFromSettlement = true });
                    }
                }

            }
        }

        /// <summary>
        /// Action when a line is clicked
        /// </summary>
        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Taps are ignored while folder metadata is still loading; the tapped item is cast to
            // Expense, so the list must hold only Expense objects.
            if (!App.ExpensesFolder.expenseInfoPart.MetadataIsLoading)
            {
                if (e.Item != null)
                {
                    Expense expense = (Expense)e.Item;

                    // Expense clicked. Go to detail page
                    ListItemClicked(expense);
                }
            }
        }

        // Expense from row is clicked
        public async Task ListItemClicked(Expense expense)
        {
            // In incoming mode only expenses, and mileages when mileage attachments are allowed,
            // are selectable; a tap flips the folder's selection state for that file name.
            if (IsForIncomingFile && (expense.IsExpense || (DataStructure.AllowMileageAttachment && expense.IsMileage)))
            {
                App.ExpensesFolder.SetSelectedExpense(expense.Filename, !expense.ExpenseSelected);

                // Update Selected label in incoming file page. Walkaround, no property change is received in the incoming file page
                foreach (Expense element in elements)
                {
                    // Selection state lives in the folder, so every row is re-read from it, not
                    // only the tapped one.
                    element.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected(element.Filename);
                }

                if (_IncomingFileSelectedPage != null)
                {
                    _IncomingFileSelectedPage.SetExpenseAttachment();
                }

                // Clear the selected row 
                listView.SelectedItem = null;
            }
            else
            {
                // Reminder, rejected, unreconciled, import error, automatic import and approved
                // documents can be opened or receive the incoming file; their pinned values are
                // loaded first.
                if (expense.ExpenseStatus == DocumentStatus.Reminder || expense.ExpenseStatus == DocumentStatus.Rejected || expense.ExpenseStatus == DocumentStatus.Unreconciled || expense.ExpenseStatus == DocumentStatus.ImportError || expense.ExpenseStatus == DocumentStatus.AutomaticImport || expense.ExpenseStatus == DocumentStatus.Approved)
                {
                    await expense.LoadPinnedValuesAsync();

                    // Clear the selected row - do that before push
                    listView.SelectedItem = null;

                    if (IsForIncomingFile)
                    {
                        // After the user confirms, the incoming file is attached as an image or a
                        // document, and the attachments are marked as changed.
                        if (await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.IncomingFile_AddToExisting_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                        {
                            String incomingFilename = await App.ExpensesFolder.SetIncomingFile(false);
                            if (!String.IsNullOrEmpty(incomingFilename))
                            {
                                // File attached
                                if (DataStructure.IsImageFile(incomingFilename))
                                    expense.SetImage(incomingFilename, "OtherAttachment");
                                else
                                    expense.SetDocument(incomingFilename);
                                expense.AttachmentsIsChanged = true;

                                // With API version 1 the status becomes Sending, is saved, and the
                                // document is moved out of the group of its previous status,
                                // captured before the change. Otherwise it is saved and queued for
                                // upload. Both paths then send a CloseApp message on Android, or
                                // return to the root page on other platforms.
                                if (DataStructure.DalrodexApiVersion == 1)    // User action not needed, set status to sending
                                {
                                    int expenseStatusBefore = expense.ExpenseStatus;
                                    expense.ExpenseStatus = DocumentStatus.Sending;
                                    await expense.SaveLocalAsync();
                                    await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);

                                    if (DeviceInfo.Platform == DevicePlatform.Android)
                                    {
                                        WeakReferenceMessenger.Default.Send(new MessageContainer("CloseApp"), "CloseApp");
                                    }
                                    else
                                    {
                                        await Navigation.PopToRootAsync();
                                    }
                                }
                                else // Expense is not submitted in queue yet, add to upload queue
                                {
                                    await expense.SaveLocalAsync();
                                    await App.ExpensesFolder.AddDocumentToUploadQueue(expense, false);

                                    if (DeviceInfo.Platform == DevicePlatform.Android)
                                    {
                                        WeakReferenceMessenger.Default.Send(new MessageContainer("CloseApp"), "CloseApp");
                                    }
                                    else
                                    {
                                        await Navigation.PopToRootAsync();
                                    }

                                }
                            }
                            else
                            {
                                // Without an incoming file the user is told the attachment is
                                // unavailable and sent back to the root page.
                                await DisplayAlert(DalrodexResources.ExpensePageTitle, DalrodexResources.SelectionPage_AttachmentNoAvailable_Err, DalrodexResources.Message_OK);
                                Navigation.PopToRootAsync();
                            }
                        }
                    }
                    else
                    {
                        // Outside incoming mode the document simply opens in a document page.
                        await Navigation.PushAsync(new DocumentPage(expense, false, false, false, false, null), true);
                    }
                }
                else if (!DataStructure.IsConnected && expense.ExpenseStatus == DocumentStatus.Sending && !DataStructure.IsApiVersion1 && !expense.DocumentCompleted)  // Status is Sending and Api is ver. 2.0 and document not in upload queue
                {
                    // User has to open the document and submit again
                    if (await App.ExpensesFolder.RemoveDocumentFromUploadQueue(expense, false))
                    {
                        // Only when removal from the upload queue succeeds is the document
                        // reloaded, set to Unreconciled, saved and reinserted into the folder,
                        // then opened so it can be submitted again.
                        await expense.LoadLocalAsync();
                        await expense.LoadPinnedValuesAsync();
                        expense.ExpenseStatus = DocumentStatus.Unreconciled;
                        await expense.SaveLocalAsync();
                        await App.ExpensesFolder.InsertExpense(expense, true);

                        // Clear the selected row
                        listView.SelectedItem = null;
                        await Navigation.PushAsync(new DocumentPage(expense, false, false, false, false, null), true);
                    }
                }
                else
                {
                    // All other cases, for example a New or Update document, or a Sending document
                    // while connected, only show that synchronization is not complete.
                    DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.ExpenseList_SynchronizationNotComplete_Msg, DalrodexResources.Message_OK);
                    listView.SelectedItem = null;
                }
            }
        }

        private void CreateSettlementListPage()
        {
        }

        /// <summary>
        /// List initialization
        /// </summary>
        private async void UpdateList(bool sortList = false)
        {

            // A fresh collection is built on each call, so the list view keeps showing the old one
            // until ItemsSource is reassigned below or in SortElementList. The method has no await
            // and runs to completion synchronously.
            elements = new ObservableCollection<Expense>();

            if (isOpenSettlement) // This page is used to display an open settlement, which can be changed
            {
                // Populate list with existing expenses from submitted and reminder lists
                foreach (Expense exp in App.ExpensesFolder.submittedList)
                {
                    // Submitted documents of this settlement are listed only while New, Sending or
                    // Update (see IsSending); settlements and deleted documents are skipped.
                    if (!exp.IsSettlement && exp.ExpenseStatus != DocumentStatus.Deleted)
                    {
                        if ((exp.GetSettlementGuid() == SettlementGuid) && (IsSending(exp)))
                        {
                            exp.cellIsHighlighted = false;
                            elements.Add(exp);
                        }
                    }
                }

                foreach (Expense rem in App.ExpensesFolder.reminderList)
                {
                    if (!rem.IsSettlement && rem.GetSettlementGuid() == SettlementGuid)
                    {
                        // In incoming mode, reminders are limited to expenses, and to mileages
                        // when mileage attachments are allowed, the same rule ListItemClicked uses
                        // for selection.
                        if (!IsForIncomingFile || (IsForIncomingFile && ((rem.IsExpense) || (DataStructure.AllowMileageAttachment && rem.IsMileage))))
                        {
                            rem.cellIsHighlighted = false;
                            elements.Add(rem);
                        }
                    }
                }
            }
            else if (DocumentExpenseStatus != DocumentStatus.Approved &&
                     DocumentExpenseStatus != DocumentStatus.Rejected &&
                     DocumentExpenseStatus != DocumentStatus.AutomaticImport)  // This page is used to display the closed settlement view
            {
                // Populate list with submitted expenses
                foreach (Expense exp in App.ExpensesFolder.sentList)
                {
                    // A closed settlement whose status is not approved, rejected or automatic
                    // import lists its documents from the sent list.
                    if (!exp.IsSettlement && exp.GetSettlementGuid() == SettlementGuid)
                    {
                        exp.cellIsHighlighted = false;
                        elements.Add(exp);
                    }
                }
            }
            else
            {
                // Populate list with approved expenses
                foreach (Expense exp in App.ExpensesFolder.approvedList)
                {
                    // Approved, rejected and automatic-import settlements take their documents
                    // from the approved list.
                    if (!exp.IsSettlement && exp.GetSettlementGuid() == SettlementGuid)
                    {
                        exp.cellIsHighlighted = false;
                        elements.Add(exp);
                    }
                }
            }

            // A sorted fill assigns ItemsSource inside SortElementList; an unsorted fill assigns
            // it here, but only once the list view exists.
            if (sortList)
            {
                SortElementList();
            }
            else if (listView != null)
            {
                listView.ItemsSource = elements;
            }

            // Set expense selected state for incoming file
            if (IsForIncomingFile)
            {
                // Selection flags are copied from the folder's selection state, looked up by file
                // name.
                foreach (Expense element in elements)
                {
                    element.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected(element.Filename);
                }
            }
        }

        /// <summary>
        /// Copies the rows into a List, sorts them with ExpenseCompare, and rebuilds a new
        /// observable collection. Inserting at index i, which always equals the current count,
        /// appends, so the sorted order is kept. Needs listView to be non-null.
        /// </summary>
        private async void SortElementList()
        {
            // Need to sort manually, elements.Sort() is not valid
            List<Expense> list = new List<Expense>();
            foreach (Expense exp in elements)
            {
                list.Add(exp);
            }

            ExpenseCompare expenseCompare = new ExpenseCompare();
            list.Sort(expenseCompare);

            // Clear elements - XAML is updated then UI may update
            elements = new ObservableCollection<Expense>();

            // Deliver elements back to observable collection
            int i = 0;
            foreach (Expense exp in list)
            {
                elements.Insert(i, exp);
                i++;
            }
            listView.ItemsSource = elements;
        }

        /// <summary>
        /// True for New, Sending and Update, the submitted-list statuses shown for an open
        /// settlement.
        /// </summary>
        bool IsSending(Expense expense)
        {
            if (expense.ExpenseStatus == DocumentStatus.New || expense.ExpenseStatus == DocumentStatus.Sending || expense.ExpenseStatus == DocumentStatus.Update)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the settlement GUID, sets Sending, saves, moves the document out of the group of
        /// its previous status, starts the upload, flags the settlement amount as changed, and
        /// refills the list unsorted. A null document does nothing.
        /// </summary>
        public async Task DetachDocument(Expense expense)
        {
            // Detach document from settlement

            if (expense != null)
            {
                // Update document list after settlemnt is closed
                UpdateDocumentListIsNeeded = true;

                // The old status is read before it is overwritten and passed to
                // MoveExpenseFromGroup as the previous status.
                int expenseStatusBefore = expense.ExpenseStatus;
                expense.SettlementGuid = Guid.Empty;
                expense.ExpenseStatus = DocumentStatus.Sending;

                await expense.SaveLocalAsync();

                await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
                App.ExpensesFolder.UploadExpensesAsync();
                App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;

                UpdateList(false);
            }
        }

        /// <summary>
        /// Toggles IsReconciled, stores the current status in ExpenseStatusBeforeSubmit, sets
        /// Reconciled, clears the indicator image and the reconcile exception text, saves, moves
        /// the document between groups, and starts uploads. The status becomes Reconciled on either
        /// toggle direction.
        /// </summary>
        public async Task ReconcileDocument(Expense expense)
        {
            // Mark / unmark document as reconciled
            expense.IsReconciled = !expense.IsReconciled;
            int expenseStatusBefore = expense.ExpenseStatus;
            expense.ExpenseStatusBeforeSubmit = expense.ExpenseStatus;
            expense.ExpenseStatus = DocumentStatus.Reconciled;

            // Reconcile indicator
            expense.DocumentJustAddedDot = ImageSource.FromFile("empty.png");

            // Remove reconcile excaption if present - should not be present at this point
            expense.ReconcileLineActionDescription = string.Empty;

            await expense.SaveLocalAsync();
            await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, false);

            App.ExpensesFolder.UploadExpensesAsync();
        }

        public async Task DeleteExpense(Expense expense)
        {
            // An unreconciled bank transaction cannot be deleted; only an alert is shown.
            if (expense.BankTransaction && expense.ExpenseStatus == DocumentStatus.Unreconciled)
            {
                string title = (expense.IsMileage) ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;
                await DisplayAlert(title, DalrodexResources.ExpensePage_CannotDeleteExpenseFromBank, DalrodexResources.Message_OK);

                return;
            }

            string title2 = (expense.IsMileage) ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;
            string question = (expense.IsMileage) ? DalrodexResources.DeleteMileage_Confirm : DalrodexResources.DeleteExpense_Confirm;

            if (await DisplayAlert(title2, question, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
            {
                int expenseStatusBefore = expense.ExpenseStatus;
                // The row is removed from the bound collection directly, so the list updates
                // without a refill; the status captured before Deleted is passed when moving
                // groups.
                if (elements.Contains(expense))
                {
                    elements.Remove(expense);
                }
                expense.ExpenseStatus = DocumentStatus.Deleted;
                expense.SaveLocalAsync();

                await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
                App.ExpensesFolder.UploadExpensesAsync();
            }
        }

        /// <summary>
        /// Every list filter compares a document's settlement GUID with this value.
        /// </summary>
        private Guid SettlementGuid
        {
            get
            {
                return DocumentExpense.ExpenseId;
            }
        }

        private Expense DocumentExpense { get { return documentExpense; } }

        private int DocumentExpenseStatus { get { return DocumentExpense.ExpenseStatus; } }
    }
}
