/*
 * Shows and edits the allocation lines that split one document expense. Edits are made on the
 * shared AllocationDefinition.Allocations working list, while DocumentExpense.allocationList holds
 * the committed lines. Tapping a line or the plus action pushes a DocumentPage for that line with
 * this page passed in. RollBackLastAllocationChanges restores a saved copy of an edited line or
 * removes a new one. UpdateAllocationsList renumbers AllocationId from zero after each change and
 * rebinds the list. Save copies the working lines into DocumentExpense.allocationList and the
 * amount into the parent page; Cancel hands the committed lines back to AllocationDefinition.
 * Deleting the last line, or the bin action, clears both lists and leaves the page.
 */
using System.Collections.ObjectModel;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using Microsoft.Maui.Platform;

namespace ZennoRa.Pages
{
    public class AllocationsPage : ContentPage
    {
        private DocumentPageTemplate documentPageContent;
        private DocumentPageTopBar pageTopBar;
        private ListView listView;
        public DocumentPage documentPage;
        /// <summary>
        /// Replaced by a new collection on every UpdateAllocationsList, so a reference taken to an
        /// earlier instance sees no later lines.
        /// </summary>
        public ObservableCollection<Expense> SearchResult = [];
        private DetailsAmountFieldElement amountField;
        /// <summary>
        /// Copy of a line taken in ListItemClicked before its edit page opens.
        /// RollBackAllocationValues copies fields back from it. Only one copy exists, for the most
        /// recently opened line.
        /// </summary>
        private Expense RollBackExpense { get; set; }
        public bool isTemplateSession;
        public bool AllocationChanges { get; set; }

        /// <summary>
        /// Setting any value, true or false, marks the parent DocumentPage as changed; there is no
        /// getter.
        /// </summary>
        public bool DocumentDataIsChanged { set { documentPage.DocumentDataIsChanged = true; } }
        public bool AllowEdit { get { return documentPage.AllowEdit; } }

        Expense DocumentExpense { get; set; }
        private bool isNewAllocation;

        /// <summary>
        /// InitializeAllocationsPage must run first because it builds listView and amountField,
        /// which CreateAllocationsPage and UpdateAllocationsList then use.
        /// </summary>
        public AllocationsPage(DocumentPage documentPage, bool isNewAllocationSession = false, bool isTemplateSession = false)
        {
            Shell.SetNavBarIsVisible(this, false); // Hides title bar on navigation page. Only supported on iOS and Android platforms.
            this.isTemplateSession = isTemplateSession;
            AllocationChanges = false;
            isNewAllocation = isNewAllocationSession;
            this.documentPage = documentPage;
            DocumentExpense = documentPage.DocumentExpense;
            InitializeAllocationsPage();
            CreateAllocationsPage();
            UpdateAllocationsList();
        }

        /// <summary>
        /// Detaches the tap handler when the page is finalized.
        /// </summary>
        ~AllocationsPage()
        {
            if (listView != null)
                listView.ItemTapped -= ListView_ItemTapped;
        }

        /// <summary>
        /// Runs again on returning from a pushed line page, so edits made there show up in the
        /// renumbered list and in the warning icon.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateAllocationsList();
            UpdateAllocationWarningImage();
        }

        /// <summary>
        /// With two or more lines, removes the one with the given AllocationId without asking. With
        /// exactly one line, it asks first, then clears both lists, collapses the parent's
        /// allocation view and pops this page. With zero lines nothing happens.
        /// </summary>
        public async Task DeleteExpense(Expense expense)
        {
            if (AllocationDefinition.Allocations.Count > 1)
            {
                AllocationChanges = true;
                AllocationDefinition.Delete(expense.AllocationId);
                UpdateAllocationsList();
            }
            else if (AllocationDefinition.Allocations.Count == 1)
            {
                if (await DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.Allocation_DeleteAllLines_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    AllocationDefinition.Clear();
                    DocumentExpense.allocationList.Clear();
                    documentPage.UpdateAllocationView(toggleView: true);
                    Navigation.PopAsync();
                }
            }
        }

        public bool IsAllocationLinesFine()
        {
            // isOk becomes true when a problem is found: a non-zero difference between the lines
            // and the header amount, or a line with the wrong sign. The method returns its
            // negation, so true means either no allocations or no problem.
            bool isOk = false;
            if (DocumentExpense.HaveAllocations)
            {
                isOk = (DocumentExpense.HaveAllocations && (DocumentExpense.AlloctionLinesDifference(AllocationDefinition.Allocations) != 0 || DocumentExpense.AllocationLineHaveWrongOperationalSign(AllocationDefinition.Allocations)));
            }
            return !isOk;
        }

        private void UpdateAllocationWarningImage()
        {
            // The warning shows only when allocations exist and the line check fails.
            amountField.ShowWarning = (DocumentExpense.HaveAllocations && !IsAllocationLinesFine());
        }

        private void InitializeAllocationsPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.ExpenseAllocation_PageTitle);
            // With no pending AllocationChanges the page closes at once; otherwise the user must
            // confirm the discard. In edit mode, committed lines and the document amount are then
            // passed back to AllocationDefinition and the master amounts are recomputed. With no
            // committed lines, the committed list is cleared instead.
            pageTopBar.LeftButtonAction = () =>
            {
                // Wrapped in an async Action so the dialog can be awaited from the synchronous
                // button callback; that callback returns before the user answers.
                Action message = async () =>
                {
                    bool isOk = !AllocationChanges;
                    if (!isOk)
                        isOk = await DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.DocumentPage_SureToCancel_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                    if (isOk)
                    {
                        if (documentPage.AllowEdit)
                        {
                            if (DocumentExpense.allocationList.Count > 0)
                            {
                                AllocationDefinition.UpdateAllocationList(DocumentExpense.allocationList, DocumentExpense.Amount);
                                AllocationDefinition.UpdateMasterAmount();
                                AllocationDefinition.UpdateMasterPctAmount();
                            }
                            else
                                DocumentExpense.allocationList.Clear();
                        }

                        Navigation.PopAsync();
                    }
                };
                message();
            };
            if (documentPage.AllowEdit)
            {
                pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
                pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;

                pageTopBar.RightButtonAction = () =>
                {
                    Action message = async () =>
                    {
                        // In a new-allocation session with fewer than two lines, saving asks for
                        // confirmation. For example, Count 1 triggers the question, while Count 2
                        // saves directly. Editing an existing allocation never asks.
                        bool isOk = !isNewAllocation || AllocationDefinition.Allocations.Count > 1;
                        if (!isOk)
                            isOk = await DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.AllocationSave_OnlyOneAllocationLine_Msg, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                        if (isOk)
                        {
                            // The committed list is rebuilt from scratch from the working lines,
                            // so lines deleted here also disappear from the document.
                            DocumentExpense.allocationList.Clear();
                            documentPage.ClearAllocationLinesifCancel = false;
                            documentPage.SetAmountFieldFromAllocationsPage(amountField.FieldValue);
                            documentPage.DocumentDataIsChanged = true;

                            if (AllocationDefinition.Allocations.Count > 0)
                            {
                                foreach (Expense allocation in AllocationDefinition.Allocations)
                                    DocumentExpense.allocationList.Add(allocation);
                            }

                            // The parent's allocation view toggles only when no lines remain after
                            // saving.
                            documentPage.UpdateAllocationView(toggleView: AllocationDefinition.Allocations.Count < 1);
                            Navigation.PopAsync();
                        }
                    };
                    message();
                };
            }
            else
            {
                pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
            }

            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    // The cell type depends on DataStructure.EMVersionFrom650. The newer cell also
                    // receives isTemplateSession and has list actions forced off when editing is
                    // not allowed.
                    if (DataStructure.EMVersionFrom650)
                        return new ElementCell2(false, false, true, false, isTemplateSession) { _AllocationsPage = this, ForceNoListAction = !AllowEdit };
                    else
                        return new ElementCell(false, false) { _AllocationsPage = this };
                }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };
            listView.ItemsSource = SearchResult;
            listView.ItemTapped += ListView_ItemTapped;

            string amountCaption = DocumentExpense.GetFieldCaption("AMOUNT");
            bool isCurrencyVisible = documentPage.IsCurrencyCodeVisible;
            amountField = new DetailsAmountFieldElement(this, DocumentExpense, amountCaption, DocumentExpense.Amount)
            {
                ValueColor = HelperConstants.ColorTextBoxBig,
                CurrencyCode = DocumentExpense.CurrencyCode,
                IsCurrencyCodeVisible = isCurrencyVisible,
                ActionPressWarningImage = () =>
                {
                    // A wrong sign is reported before any amount mismatch, with the message chosen
                    // by whether the parent is a refund page. Otherwise the difference is
                    // formatted into the mismatch message.
                    if (DocumentExpense.AllocationLineHaveWrongOperationalSign())
                    {
                        if (documentPage.IsRefundPage)
                            DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.AllocationSubmit_LineWithPositiveAmount_Err, DalrodexResources.Message_OK);
                        else
                            DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.AllocationSubmit_LineWithNegativeAmount_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        double diff = DocumentExpense.AlloctionLinesDifference();
                        string txt = string.Format(DalrodexResources.AllocationSubmit_AmountsOnLinesNotMatchHeader_Err, diff);
                        DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, txt, DalrodexResources.Message_OK);
                    }
                }
            };

            // Plus and bin actions exist only for expense documents that are not history
            // documents.
            if (DocumentExpense.IsExpense && !DocumentExpense.IsHistoryDocument)
            {
                amountField.AddAmountAction(ImageSource.FromFile("plus_white.png"), AddNewAllocation_Clicked());
                amountField.AddAmountAction(ImageSource.FromFile("bin_white.png"), DeleteAllocations_Clicked());
            }

            var DocumentFields = new StackLayout
            {
                Spacing = 0,
                Children = { amountField, listView }
            };
            documentPageContent = new DocumentPageTemplate(pageTopBar, DocumentFields, false, true);
        }

        void CreateAllocationsPage()
        {
            Content = documentPageContent;
        }

        public async void UpdateAllocationsList()
        {
            // Assigns AllocationId 0, 1, 2 and so on in list order, overwriting earlier ids. For
            // example, after id 1 is deleted from three lines, the remaining two become 0 and 1.
            // Lookups by AllocationId in DeleteExpense, RollBackAllocationValues and
            // CancelNewAllocation depend on this numbering being current.
            SearchResult = new ObservableCollection<Expense>();
            int id_no = 0;
            foreach (Expense expense in AllocationDefinition.Allocations)
            {
                expense.AllocationId = id_no++;
                SearchResult.Add(expense);
            }

            listView.ItemsSource = SearchResult;
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                Expense valueSelected = (Expense)e.Item;
                // Not awaited, so the handler returns before the edit page is pushed.
                ListItemClicked(valueSelected);
            }
        }

        public async Task ListItemClicked(Expense valueSelected)
        {
            // Snapshot taken before navigation, for RollBackAllocationValues. The pushed page is
            // read-only when the parent disallows editing. Amount focus is allowed only for lines
            // above id 0, so the first line opens without it.
            RollBackExpense = new Expense(valueSelected, null, false, true);
            await Navigation.PushAsync(new DocumentPage(valueSelected, false, false, !documentPage.AllowEdit, false, this) { _AllocationsPage = this, IsModalPage = false, AllowFocusToAmountField = valueSelected.AllocationId > 0 }, true);
        }

        /// <summary>
        /// Restores description, description2, country region, expense type and dynamic field
        /// values from RollBackExpense for the first line with that id. Dynamic keys on the line
        /// that are absent from the copy are left as they are.
        /// </summary>
        private void RollBackAllocationValues(int allocationId)
        {
            foreach (Expense expense in AllocationDefinition.Allocations)
            {
                if (expense.AllocationId == allocationId)
                {
                    expense.Description = RollBackExpense.Description;
                    expense.Description2 = RollBackExpense.Description2;
                    expense.CountryRegion = RollBackExpense.CountryRegion;
                    expense.ExpenseType = RollBackExpense.ExpenseType;

                    foreach (var item in RollBackExpense.dynFieldValues)
                    {
                        if (expense.dynFieldValues.ContainsKey(item.Key))
                            expense.dynFieldValues[item.Key] = item.Value;
                        else
                            expense.dynFieldValues.Add(item.Key, item.Value);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Whichever path runs, the list is renumbered afterwards and the master amounts are
        /// recomputed from the remaining lines.
        /// </summary>
        public async void RollBackLastAllocationChanges(bool isNewAllocation, int allocationId)
        {
            if (isNewAllocation)
                await CancelNewAllocation(allocationId);
            else
                RollBackAllocationValues(allocationId);

            UpdateAllocationsList();
            AllocationDefinition.UpdateMasterAmount();
            AllocationDefinition.UpdateMasterPctAmount();
        }

        async Task CancelNewAllocation(int allocationId)
        {
            int numberOfAllocations = AllocationDefinition.Allocations.Count;
            int objectToDelete = -1;
            // Keeps the last index whose id matches. When none matches, objectToDelete stays -1
            // and the list is unchanged.
            for (int i = 0; i < numberOfAllocations; i++)
            {
                if (AllocationDefinition.Allocations[i].AllocationId == allocationId)
                    objectToDelete = i;
            }

            if (objectToDelete != -1)
                AllocationDefinition.Allocations.RemoveAt(objectToDelete);
        }

        /// <summary>
        /// Same clear-and-leave path as deleting the last line in DeleteExpense, but offered at any
        /// line count after one confirmation.
        /// </summary>
        private Action DeleteAllocations_Clicked()
        {
            Action action = async () =>
            {
                if (await DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.Allocation_DeleteAllLines_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    AllocationDefinition.Clear();
                    DocumentExpense.allocationList.Clear();
                    documentPage.UpdateAllocationView(toggleView: true);
                    Navigation.PopAsync();
                }
            };
            return action;
        }

        private void SetFieldValuesForAllocationExpense(out Expense allocationExpense)
        {
            int allocationId = AllocationDefinition.NextId();

            Expense MasterExpense = DocumentExpense;
            // Starts from a copy of the document expense, marked as an allocation, carrying the
            // document's date, currency and payment type. The cash/private-card field is copied,
            // and the amount is left empty for the user to fill.
            allocationExpense = new Expense(MasterExpense, string.Empty, false, true)
            {
                IsAllocation = true,
                AllocationId = allocationId,
                DocumentDate = DocumentExpense.DocumentDate,
                CurrencyCode = DocumentExpense.CurrencyCode,
                PaymentType = DocumentExpense.PaymentType
            };

            // Set startvalues for allocationline dependent on available information on document line.
            allocationExpense.SetFieldValue("CASH/PRIVATE CARD", DocumentExpense.GetFieldValue("CASH/PRIVATE CARD"));
            allocationExpense.Amount = string.Empty;
        }

        private Action AddNewAllocation_Clicked()
        {
            Action action = async () =>
            {
                Expense newExpense;
                SetFieldValuesForAllocationExpense(out newExpense);

                // The line joins the working list before renumbering, so the NextId value is
                // replaced by its list index before the edit page opens.
                AllocationDefinition.Add(newExpense);
                UpdateAllocationsList();
                DocumentDataIsChanged = true;

                AllocationChanges = true;
                // IsNewAllocation lets a later cancel remove this line rather than restore it, and
                // the negative-amount flag follows the document's own sign.
                await Navigation.PushAsync(new DocumentPage(newExpense, false, false, false, false, this) { IsNewAllocation = true, IsModalPage = false, IsNegativAllocationAmount = DocumentExpense.IsNegativeAmount });
            };

            return action;
        }
    }
}
