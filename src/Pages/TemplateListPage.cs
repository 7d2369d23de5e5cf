/*
 * Lists saved expense, route and per-diem templates and lets the user apply one, create one or
 * start a new document from one. The constructor picks the mode: a DocumentPage argument means
 * tapped templates are written into that open document, a null page shows every category in one
 * list, and the listBelongsTo code selects the category. It then builds the controls, wraps them
 * in a DocumentPageTemplate and fills SearchResult from the category collections in
 * App.ExpensesFolder, in that order, because each step uses fields the one before sets.
 * SaveTemplate, EditAddress and DeleteDocumentTemplate are public so that code holding this page
 * can call them, such as the TemplateCell and TemplateDetailsPage instances created here with this
 * page as an argument.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using ZennoRa.Resx;


namespace ZennoRa.Pages
{
    public class TemplateListPage : ContentPage
    {
        /// <summary>
        /// Category codes compared against listBelongsTo and against the Is...Template flags of
        /// each Expense; the same numbers are also passed to the Expense constructor as the
        /// document type.
        /// </summary>
        private const int ListOfTemplates_Route = 1;
        private const int ListOfTemplates_Expense = 2;
        private const int ListOfTemplates_PerDiem = 8;
        /// <summary>
        /// Has the same value as ListOfTemplates_Expense; it is only used as the document type of
        /// the extra element built in the constructor.
        /// </summary>
        private const int ExpenseInquiryDocument_Expense = 2;

        DocumentPageTopBar pageTopBar;
        Custom_Controls.DocumentPageTemplate documentPageContent;
        private ListView _listView;

        DoneSearchBar _searchBar;
        Custom_Controls.ActionListPageBar actionListBar;

        public Expense DocumentExpense { get; set; }
        public Expense SettlementDocument { get; set; }
        /// <summary>
        /// Fixed id given to setCurrentTemplateListElement, so that element always carries the same
        /// ExpenseId.
        /// </summary>
        private Guid setCurrentTemplateId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");
        /// <summary>
        /// Extra list element built in the constructor, whose RouteName is the category's
        /// save-template title and whose flags mark the page's category.
        /// </summary>
        Expense setCurrentTemplateListElement;
        /// <summary>
        /// Set only when the page was opened from a DocumentPage; tapping a template then writes
        /// into this document, and the create-from-document choice copies its DocumentExpense.
        /// </summary>
        DocumentPage documentPage = null;
        /// <summary>
        /// searchBar_TextChanged uses this source and the flag below to cancel a running search
        /// before it starts another.
        /// </summary>
        CancellationTokenSource cts = null;
        bool assigningCancellationToken = false;
        /// <summary>
        /// Set while a tapped row is handled; it blocks a second tap and stops OnDisappearing from
        /// updating the address location when the page closes because of the tap.
        /// </summary>
        bool itemIsSelected = false;
        /// <summary>
        /// When true, OnAppearing pops this page as soon as it shows again.
        /// </summary>
        bool popToParentPage = false;
        bool isFromQuickDocumentStartUp = false;
        bool allTemplatesInOneList = false;
        /// <summary>
        /// Set by AddActionChoice so that the list is rebuilt when the user comes back from the
        /// pages it pushes.
        /// </summary>
        bool refreshList = false;
        int listBelongsTo = 0;
        /// <summary>
        /// Stops a second press of the add button from opening another action sheet while the first
        /// choice is still running.
        /// </summary>
        private bool allowAddButtonHit = true;


        /// <summary>
        /// Bound to the ListView; UpdateTemplateList may replace this instance, so ItemsSource is
        /// set again after each replacement.
        /// </summary>
        ObservableCollection<Expense> SearchResult = new ObservableCollection<Expense>();

        /// <summary>
        /// A page that is neither null nor a DocumentPage leaves documentPage null and
        /// allTemplatesInOneList false, giving a single-category list with no document to write
        /// into.
        /// </summary>
        public TemplateListPage(Page page, bool isQuickDocumentStartup, int listBelongsTo)
        {
            Shell.SetNavBarIsVisible(this, false);
            if(page != null && page is DocumentPage)
            {
                documentPage = page as DocumentPage;
                DocumentExpense = documentPage.DocumentExpense;
            }
            else if(page == null)
            {
                this.allTemplatesInOneList = true;
            }
            this.listBelongsTo = listBelongsTo;
            isFromQuickDocumentStartUp = isQuickDocumentStartup;
            // Stays empty in the all-templates mode and for any code other than the three category
            // codes.
            string setCurrentTemplateFieldText = string.Empty;
            if (this.allTemplatesInOneList)
            {
                setCurrentTemplateFieldText = string.Empty;
            }
            else
            {
                switch (this.listBelongsTo)
                {
                    case ListOfTemplates_Expense:
                        setCurrentTemplateFieldText = DalrodexResources.ExpenseTemplate_SaveTemplateField_Title;
                        break;
                    case ListOfTemplates_Route:
                        setCurrentTemplateFieldText = DalrodexResources.RouteTemplate_SaveTemplateField_Title;
                        break;
                    case ListOfTemplates_PerDiem:
                        setCurrentTemplateFieldText = DalrodexResources.PerDiemTemplate_SaveTemplateField_Title;
                        break;
                }
            }
            // For example, listBelongsTo 1 gives IsRouteTemplate true and the other two flags
            // false; in the all-templates mode the title is empty.
            setCurrentTemplateListElement = new Expense(string.Empty, ExpenseInquiryDocument_Expense)
            {
                ExpenseId = setCurrentTemplateId,
                RouteName = setCurrentTemplateFieldText,
                IsFavoriteImageVisible = true,
                IsRouteTemplate = (this.listBelongsTo == ListOfTemplates_Route),
                IsExpenseTemplate = (this.listBelongsTo == ListOfTemplates_Expense),
                IsPerDiemTemplate = (this.listBelongsTo == ListOfTemplates_PerDiem)
            };

            // Initialize builds pageTopBar and _listView, Create wraps them in
            // documentPageContent, and Update then needs both _listView and documentPageContent.
            InitializeTemplateListPage();
            CreateTemplateListPage();
            UpdateTemplateList();
            Content = documentPageContent;
        }

        /// <summary>
        /// Detaches the handlers attached in InitializeTemplateListPage; it runs only when the
        /// garbage collector finalizes the page, so the handlers stay attached while the page is
        /// alive.
        /// </summary>
        ~TemplateListPage()
        {
            if (_searchBar != null)
            {
                _searchBar.TextChanged -= searchBar_TextChanged;
            }
            if (_listView != null)
            {
                _listView.ItemTapped -= listView_ItemTapped;
            }
        }
        /// <summary>
        /// Rebuilds the list only after the add button has been used, and then pops the page if
        /// popToParentPage asks for it.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Also build template list
            if (refreshList)
            {
                UpdateTemplateList();
            }
            if (popToParentPage)
            {
                // Not awaited, so the lines below run before the pop completes.
                Navigation.PopAsync();
            }
            // Shows the start-info message whenever the list has no rows.
            documentPageContent.ShowBackgroundMessage = !SearchResult.Any();
            refreshList = false;


        }
        /// <summary>
        /// Chooses the title from the mode and category, then builds the top bar, search bar, list
        /// view and action bar, and subscribes the search and tap handlers.
        /// </summary>
        private void InitializeTemplateListPage()
        {
            this.BackgroundColor = Colors.White;
            string titleText = string.Empty;
            if (this.allTemplatesInOneList)
            {
                titleText = DalrodexResources.TemplateList_AllTemplates_Title;
            }
            else
            {
                switch (this.listBelongsTo)
                {
                    case ListOfTemplates_Expense:
                        titleText = DalrodexResources.ExpenseTemplate_PageTitle_Title;
                        break;
                    case ListOfTemplates_Route:
                        titleText = DalrodexResources.RouteTemplate_PageTitle_Title;
                        break;
                    case ListOfTemplates_PerDiem:
                        titleText = DalrodexResources.PerDiemTemplate_PageTitle_Title;
                        break;
                }
            }

            // Opened from the quick-document start the left button reads Close and pops to the
            // root page; otherwise it reads Back and pops one page.
            pageTopBar = new DocumentPageTopBar(titleText)
            {
                LeftButtonActionText = isFromQuickDocumentStartUp ? DalrodexResources.ActionMenu_Close : DalrodexResources.HeaderAction_Back_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Add_Title
            };
            pageTopBar.LeftButtonAction = new Action(async () =>
            {
                if (isFromQuickDocumentStartUp)
                {
                    await Navigation.PopToRootAsync();

                }
                else
                {
                    await Navigation.PopAsync();
                }
            });
            pageTopBar.RightButtonAction = new Action(AddActionChoice);


            _searchBar = new DoneSearchBar
            {
                Placeholder = DalrodexResources.AddressList_SearchbarPlaceholder,
                BackgroundColor = HelperConstants.ColorOptionListBar
            };

            // Each cell receives this page, so a cell can reach the public methods of the page.
            _listView = new ListView
            {
                ItemTemplate = new DataTemplate(() => { return new TemplateCell(this); }),
                RowHeight = 60,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                Margin = new Thickness(0)
            };
            _listView.ItemsSource = SearchResult;

            _searchBar.TextChanged += searchBar_TextChanged;
            _listView.ItemTapped += listView_ItemTapped;

            // Bar holding an edit icon with an empty action and the search bar.
            actionListBar = new Custom_Controls.ActionListPageBar(false);
            actionListBar.AddListBarAction1(ImageSource.FromFile("edit_white.png"), null, new Action(() => { }));
            actionListBar.AddListBarAction2(_searchBar);
        }

        /// <summary>
        /// async void because it is an Action for the top bar; the flag is reset at the end, so the
        /// button works again once the chosen path has finished or the sheet was cancelled.
        /// </summary>
        async void AddActionChoice()
        {
            if (allowAddButtonHit)
            {
                allowAddButtonHit = false;
                refreshList = true;
                // The two-choice sheet is offered only when the page is tied to a category and not
                // opened from the quick start; in every other case a new blank document is started
                // at once.
                if (!isFromQuickDocumentStartUp && !this.allTemplatesInOneList)
                {
                    List<string> addActionChoiceList = new List<string>() { DalrodexResources.TemplateList_CreateFromDocument_Text, DalrodexResources.TemplateList_CreateNew_Text };
                    // A cancelled sheet returns a value equal to neither choice, so nothing is
                    // created.
                    string result = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, addActionChoiceList.ToArray());
                    if (result == DalrodexResources.TemplateList_CreateFromDocument_Text)
                    {
                        Expense newRouteTemplate;
                        if (listBelongsTo == ListOfTemplates_Route)
                        {
                            // Compiles the open document before its DocumentExpense is copied into
                            // the template.
                            await documentPage.CompileDocumentElements(false);

                            // The name is built from the current UTC time with the route
                            // extension; a fresh Guid then keeps the copy apart from the source
                            // document.
                            string templateId = DateTime.UtcNow.ToString("Template_yyyyMMddHHmmssfff") + ".routetemplate";
                            newRouteTemplate =
                               new Expense(DocumentExpense, templateId, false, true) { IsRouteTemplate = true, IsExpenseTemplate = false, IsPerDiemTemplate = false, ExpenseId = Guid.NewGuid(), AlternativeRoutesNeedValidate = 0 };
                            // Route templates also copy the document's route image files.
                            await newRouteTemplate.CopyRouteImageFiles(DocumentExpense, true);
                            // Passes true as the third argument, where EditAddress passes false
                            // for an existing template.
                            await Navigation.PushAsync(new TemplateDetailsPage(this, newRouteTemplate, true), true);
                        }
                        else if (listBelongsTo == ListOfTemplates_Expense)
                        {
                            await documentPage.CompileDocumentElements(false);
                            string templateId = DateTime.UtcNow.ToString("Template_yyyyMMddHHmmssfff") + ".expensetemplate";
                            newRouteTemplate =
                               new Expense(DocumentExpense, templateId, false, true) { IsRouteTemplate = false, IsExpenseTemplate = true, IsPerDiemTemplate = false, ExpenseId = Guid.NewGuid() };
                            // Expense templates copy the allocation lines of the document.
                            await newRouteTemplate.CopyAllocationLines(DocumentExpense);
                            await Navigation.PushAsync(new TemplateDetailsPage(this, newRouteTemplate, true), true);
                        }
                        else if (listBelongsTo == ListOfTemplates_PerDiem)
                        {
                            await documentPage.CompileDocumentElements(false);
                            string templateId = DateTime.UtcNow.ToString("Template_yyyyMMddHHmmssfff") + ".perdiemtemplate";
                            Expense newPerDiemTemplate =
                               new Expense(DocumentExpense, templateId, false, true) { IsRouteTemplate = false, IsExpenseTemplate = false, IsPerDiemTemplate = true, ExpenseId = Guid.NewGuid() };
                            await Navigation.PushAsync(new TemplateDetailsPage(this, newPerDiemTemplate, true), true);
                        }
                    }
                    else if (result == DalrodexResources.TemplateList_CreateNew_Text)
                    {
                        await NewDocumentAction();
                    }
                }
                else
                {
                    await NewDocumentAction();
                }
                allowAddButtonHit = true;
            }
        }

        /// <summary>
        /// In the all-templates mode the user picks a type first; otherwise listBelongsTo is the
        /// type. The new document is opened only when logged in and metadata is usable.
        /// </summary>
        private async Task NewDocumentAction()
        {
            int documentType = listBelongsTo;
            if (allTemplatesInOneList)
            {
                // Expense is always offered; mileage and per diem are added only when enabled.
                // With mileage on and per diem off the sheet shows two choices, and picking
                // mileage gives type 1.
                List<string> addActionChoiceList = new List<string>() { DalrodexResources.TemplateDetail_ExpenseDetail_Title };

                if (DataStructure.MileageEnabled)
                {
                    addActionChoiceList.Add(DalrodexResources.TemplateDetail_MileageDetail_Title);
                }
                if (DataStructure.PerDiemEnabled)
                {
                    addActionChoiceList.Add(DalrodexResources.PerDiemDetail_PageTitle);
                }
                string result;
                // With only the expense choice there is nothing to pick, so no sheet is shown.
                if (addActionChoiceList.Count == 1)
                {
                    result = DalrodexResources.TemplateDetail_ExpenseDetail_Title;
                }
                else
                {
                    result = await DisplayActionSheet(DalrodexResources.StartPage_CreatLabel, DalrodexResources.MileageSubmitAction_Cancel, null, addActionChoiceList.ToArray());
                }

                if (result == DalrodexResources.TemplateDetail_ExpenseDetail_Title)
                {
                    documentType = ListOfTemplates_Expense;
                }
                else if (result == DalrodexResources.TemplateDetail_MileageDetail_Title)
                {
                    documentType = ListOfTemplates_Route;
                }
                else if (result == DalrodexResources.PerDiemDetail_PageTitle)
                {
                    documentType = ListOfTemplates_PerDiem;
                }
                else
                {
                    // Marks a cancelled sheet; the check below then creates nothing.
                    documentType = -1;
                }
            }
            // Login is checked before the type, so IsLoginToService is called even when the sheet
            // was cancelled.
            if (DataStructure.IsLoginToService(true) && documentType != -1)
            {
                // Fails only when reading metadata from the service returns false and no cached
                // metadata exists for the current company guid.
                if (DataStructure.ReadXmlMetadataFromService() == false && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                {
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                }
                else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                {
                    string errMsg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, errMsg, DalrodexResources.Message_OK);
                }
                else
                {
                    // The extension defaults to the expense one for any type that is not one of
                    // the three codes.
                    string addType = ".expensetemplate";
                    switch (documentType)
                    {
                        case ListOfTemplates_Expense:
                            addType = ".expensetemplate";
                            break;
                        case ListOfTemplates_Route:
                            addType = ".routetemplate";
                            break;
                        case ListOfTemplates_PerDiem:
                            addType = ".perdiemtemplate";
                            break;
                    }

                    string fileName = DateTime.UtcNow.ToString("Template_yyyyMMddHHmmssfff") + addType;
                    Expense newDocument =
                        new Expense(fileName, documentType) { IsRouteTemplate = (documentType == ListOfTemplates_Route), IsExpenseTemplate = (documentType == ListOfTemplates_Expense), IsPerDiemTemplate = (documentType == ListOfTemplates_PerDiem), ExpenseId = Guid.NewGuid()};
                    // Default values are loaded before the document page opens, so the page shows
                    // them.
                    await newDocument.LoadDefaultValuesAsync();
                    await Navigation.PushAsync(new DocumentPage(newDocument, true, false, false, true, null), true);
                }
            }
        }

        /// <summary>
        /// Decides by ExpenseId whether the template is already in the collection of the page's
        /// category, saves it locally, adds it only when new, and rebuilds the list. If
        /// listBelongsTo is none of the three codes the template is saved but added to no
        /// collection.
        /// </summary>
        public async Task SaveTemplate(Expense templateDetails)
        {
            bool editExisting = false;
            if (listBelongsTo == ListOfTemplates_Expense)
            {
                editExisting = App.ExpensesFolder.ExpenseTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
            }
            else if (listBelongsTo == ListOfTemplates_Route)
            {
                editExisting = App.ExpensesFolder.RouteTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
            }
            else if (listBelongsTo == ListOfTemplates_PerDiem)
            {
                editExisting = App.ExpensesFolder.PerDiemTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
            }
            await templateDetails.SaveLocalAsync();
            if (!editExisting)
            {
                if (listBelongsTo == ListOfTemplates_Expense)
                {
                    App.ExpensesFolder.ExpenseTemplates.Add(templateDetails);
                }
                else if (listBelongsTo == ListOfTemplates_Route)
                {
                    App.ExpensesFolder.RouteTemplates.Add(templateDetails);
                }
                else if (listBelongsTo == ListOfTemplates_PerDiem)
                {
                    App.ExpensesFolder.PerDiemTemplates.Add(templateDetails);

                }
            }
            UpdateTemplateList();
        }

        /// <summary>
        /// Opens the details page for an existing template, passing false as the third argument.
        /// </summary>
        public async void EditAddress(Expense routeDesc)
        {
            await Navigation.PushAsync(new TemplateDetailsPage(this, routeDesc, false));

        }

        /// <summary>
        /// Removes the template from the displayed list only; any exception from the collection is
        /// ignored.
        /// </summary>
        private void RemoveTemplateFromList(Expense templateDocument)
        {
            try
            {
                if (SearchResult.Contains(templateDocument))
                {
                    SearchResult.Remove(templateDocument);
                }
            }
            catch { }
        }
        /// <summary>
        /// Deletes from the expenses folder first, then drops the row from the list.
        /// </summary>
        public async Task DeleteDocumentTemplate(Expense routeDesc)
        {
            await App.ExpensesFolder.DeleteDocumentTemplate(routeDesc);
            RemoveTemplateFromList(routeDesc);
        }
        /// <summary>
        /// Also runs when another page is pushed over this one, so the address location is updated
        /// then too unless a row tap is in progress.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (!itemIsSelected && documentPage != null)
            {
                documentPage.UpdateAddressLocation(false);
            }
        }

        /// <summary>
        /// async void because it is an event handler; itemIsSelected stays set until the navigation
        /// has finished.
        /// </summary>
        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection lets the same row be tapped again.
            _listView.SelectedItem = null;
            if (e.Item != null && !itemIsSelected)
            {
                itemIsSelected = true;
                Expense valueSelected = (Expense)e.Item;

                // A document that allows editing gets the template values and this page pops back
                // to it; itemIsSelected is already true, so OnDisappearing skips its update.
                if(documentPage != null && documentPage.AllowEdit)
                {
                    // use the templatedocument to update data on existing document
                    documentPage.SetTemplateValueFromTemplate(valueSelected);
                    await Navigation.PopAsync(true);
                }
                else
                {
                    // Create a new Expense document and apply the template values to it
                    int documentType = 0;
                    if(valueSelected.IsRouteTemplate)
                    {
                        documentType = ListOfTemplates_Route;
                    }
                    else if(valueSelected.IsExpenseTemplate)
                    {
                        documentType = ListOfTemplates_Expense;
                    }
                    else if(valueSelected.IsPerDiemTemplate)
                    {
                        documentType = ListOfTemplates_PerDiem;
                    }

                    // A new expense file name built from the current UTC time.
                    string fileName = DateTime.UtcNow.ToString("Exp_yyyyMMddHHmmssfff") + ".expense";
                    Expense newDocument =
                       new Expense(fileName, documentType);
                    // Links the new document to the settlement document when one was set on this
                    // page.
                    if(SettlementDocument != null)
                    {
                        newDocument.SetSettlementValue(SettlementDocument.ExpenseId);
                    }
                    await newDocument.LoadDefaultValuesAsync();
                    // Default and single-choice lookup values are filled in before the pending
                    // expense-type field is cleared and the template values are applied.
                    newDocument.InsertLookupValuesIfOnlyOne();
                    List<string> removeFieldName = new List<string>();
                    newDocument.ClearPendingField("EXPENSE TYPE", removeFieldName);
                    removeFieldName.Clear();

                    DocumentPage newDocumentPage = new DocumentPage(newDocument, true, true, false, false, null);
                    newDocumentPage.DocumentCreatedFromSettlement = true;
                    // The settlement selection list opens only when no settlement document was
                    // supplied.
                    newDocumentPage.OpenSettlementSelectionList = (SettlementDocument != null) ? false : true;
                    newDocumentPage.SetTemplateValueFromTemplate(valueSelected);
                    await Navigation.PushAsync(newDocumentPage, true);
                }
                this.itemIsSelected = false;
            }
        }

        /// <summary>
        /// Uses pageTopBar and _listView, so InitializeTemplateListPage must run first.
        /// </summary>
        private void CreateTemplateListPage()
        {
            documentPageContent = new Custom_Controls.DocumentPageTemplate(pageTopBar, _listView, false, true)
            {
                BackgroundMessage = DalrodexResources.TemplateList_StartInfo_Text
            };
        }

        /// <summary>
        /// Each text change cancels any running search source after a 50 ms pause and creates a new
        /// one. The flag keeps a second change from replacing the source while the first is still
        /// doing so. Non-empty text runs DoSearch on a worker thread; empty text cancels, waits 500
        /// ms and rebuilds the full list. For example, clearing the box creates a source, then
        /// cancels it and rebuilds the list.
        /// </summary>
        private async void searchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!assigningCancellationToken)
                {
                    assigningCancellationToken = true;
                    if (cts != null)
                    {
                        cts.Cancel();
                        await Task.Delay(50);
                        cts = null;
                    }
                    if (cts == null)
                    {
                        cts = new CancellationTokenSource();
                    }
                    assigningCancellationToken = false;
                }
            }
            catch { assigningCancellationToken = false; }

            if (cts != null && !assigningCancellationToken && !string.IsNullOrEmpty(_searchBar.Text))
            {
                try
                {
                    // Cancellation and every other exception from the search are ignored, and the
                    // source is dropped afterwards.
                    await Task.Run(async () => { await DoSearch(cts.Token); }, cts.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }

                cts = null;
            }
            else if (cts != null)
            {
                cts.Cancel();
                await Task.Delay(500);
                UpdateTemplateList();
                cts = null;
            }
        }

        /// <summary>
        /// isEmpty is true when SearchResult already holds rows; then a new collection is bound,
        /// otherwise the current one is filled. Rows are added in this order: expense templates,
        /// then route templates when mileage is enabled, then per-diem templates when per diem is
        /// enabled. For example, the all-templates mode with mileage on and per diem off lists
        /// expense templates followed by route templates.
        /// </summary>
        void UpdateTemplateList()
        {
            bool isEmpty = SearchResult.Any();
            if (isEmpty)
            {
                SearchResult = new ObservableCollection<Expense>();
                _listView.ItemsSource = SearchResult;
            }

            if (this.listBelongsTo == ListOfTemplates_Expense || this.allTemplatesInOneList)
            {
                foreach (Expense templateDoc in App.ExpensesFolder.ExpenseTemplates)
                {
                    SearchResult.Add(templateDoc);
                }
            }
            if (DataStructure.MileageEnabled)
            {
                if (this.listBelongsTo == ListOfTemplates_Route || this.allTemplatesInOneList)
                {
                    foreach (Expense templateDoc in App.ExpensesFolder.RouteTemplates)
                    {
                        SearchResult.Add(templateDoc);
                    }
                }
            }
            if (DataStructure.PerDiemEnabled)
            {
                if (this.listBelongsTo == ListOfTemplates_PerDiem || this.allTemplatesInOneList)
                {
                    foreach (Expense templateDoc in App.ExpensesFolder.PerDiemTemplates)
                    {
                        SearchResult.Add(templateDoc);
                    }
                }
            }

            if (isEmpty)
            {
                // Binds the filled collection again when a new instance replaced the old one.
                _listView.ItemsSource = SearchResult;
            }
            documentPageContent.ShowBackgroundMessage = !SearchResult.Any();
        }

        private async Task DoSearch(CancellationToken ct)
        {
        }
    }
}
