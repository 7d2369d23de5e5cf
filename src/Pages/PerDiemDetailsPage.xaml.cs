/*
 * Shows the per diem detail lines of the parent DocumentPage's expense under a read-only total
 * amount field that has a reset action. UpdateDetailList copies DocumentExpense.detailList into
 * SearchResult, fills each line's current location and rebinds the list. Tapping a line opens it
 * in a new DocumentPage, with a backup copy for rollback. The reset action opens
 * ResetDetailLinesPage, which calls back into ClearAllDetailLines; that method regenerates the
 * lines through the parent page with the chosen deduction flags and can apply an accommodation
 * type to every line.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Page with the list of per diem detail lines
    /// </summary>
    public partial class PerDiemDetailsPage : ContentPage
    {
        public Expense DocumentExpense { get; private set; }

        private DocumentPageTemplate documentPageContent;
        private DocumentPageTopBar pageTopBar;
        private ListView listView;
        private DetailsAmountFieldElement amountField;
        public ObservableCollection<Expense> SearchResult = new ObservableCollection<Expense>();
        private DocumentPage documentPage;
        private bool allowEdit;

        /// <summary>
        /// Initialization of the per diem details page
        /// </summary>
        public PerDiemDetailsPage(DocumentPage documentPage)
        {
            Shell.SetNavBarIsVisible(this, false);

            // The expense and the edit permission are taken from the parent page once; most later
            // work still goes through documentPage.
            this.documentPage = documentPage;
            DocumentExpense = documentPage.DocumentExpense;
            allowEdit = documentPage.AllowEdit;

            InitializePerDiemDetailsPage();
            CreatePerDiemDetailsPage();
            UpdateDetailList();
        }

        /// <summary>
        /// Deconstructor
        /// </summary>
        ~PerDiemDetailsPage()
        {
            listView.ItemTapped -= ListView_ItemTapped;
        }

        /// <summary>
        /// Initialization of variables for the Page
        /// </summary>
        private void InitializePerDiemDetailsPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.PerDiemDetails_PageTitel);
            pageTopBar.LeftButtonAction = delegate
            {
                Navigation.PopAsync(true);
            };
            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;

            // A caption equal to the key itself is treated as no caption defined for P-AMOUNT, so
            // the generic AMOUNT caption is used instead.
            string totalAmtCaption = DocumentExpense.GetFieldCaption("P-AMOUNT");
            if (totalAmtCaption == "P-AMOUNT")
            {
                totalAmtCaption = DataStructure.GetFieldCaption("AMOUNT", 2);
            }
            string totalAmt = string.Empty;
            string adjustedAmtCurrency = string.Empty;
            // Choice of total: with both PerDiemAmount and PerDiemCurrencyCode set, those are
            // shown; otherwise, if either the currency or AmountLCY is set, AmountLCY (or "0" when
            // empty) is shown in the default currency; with neither, the field stays empty and
            // shows the pending placeholder.
            if (!string.IsNullOrEmpty(DocumentExpense.PerDiemAmount) && !string.IsNullOrEmpty(DocumentExpense.PerDiemCurrencyCode))
            {
                totalAmt = DocumentExpense.PerDiemAmount;
                adjustedAmtCurrency = DocumentExpense.PerDiemCurrencyCode;
            }
            else if (!string.IsNullOrEmpty(DocumentExpense.PerDiemCurrencyCode) || !string.IsNullOrEmpty(DocumentExpense.AmountLCY))
            {
                totalAmt = string.IsNullOrEmpty(DocumentExpense.AmountLCY) ? "0" : DocumentExpense.AmountLCY;
                adjustedAmtCurrency = DataStructure.DefaultCurrency;
            }
            amountField = new DetailsAmountFieldElement(this, DocumentExpense, totalAmtCaption, totalAmt, (!string.IsNullOrEmpty(DocumentExpense.PerDiemCurrencyCode)))
            {
                ElementIsEnabled = false,
                CurrencyCode = adjustedAmtCurrency,
                PlaceHolderText = DalrodexResources.PendingLabel_Caption
            };
            // ResetDetailLines_Clicked is called here and returns the delegate that the button
            // runs.
            amountField.AddAmountAction(ImageSource.FromFile("reset_white.png"), ResetDetailLines_Clicked());

            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    return new DetailElement();
                }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };
            listView.ItemTapped += new EventHandler<ItemTappedEventArgs>(ListView_ItemTapped);

            // Only an initial binding; UpdateDetailList replaces SearchResult and rebinds
            // ItemsSource.
            listView.ItemsSource = SearchResult;

            StackLayout listStack = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    amountField,
                    listView
                }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, listStack, false, true);
        }

        /// <summary>
        /// Creation of layout for the page
        /// </summary>
        private void CreatePerDiemDetailsPage()
        {
            Content = documentPageContent;
        }

        /// <summary>
        /// Action when a detail line is selected. Opens the detail line in a document page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                Expense item = (Expense)e.Item;
                // The copy is handed over as RollbackExpense so that the opened page can restore
                // the line's values.
                Expense backUpExpense = new Expense(item, string.Empty, false, true);

                // The opened page is read-only exactly when the parent does not allow editing.
                await Navigation.PushAsync(new DocumentPage(item, IsNewDocument, false, !documentPage.AllowEdit, false, null)
                {
                    IsModalPage = false,
                    AllowFocusToAmountField = item.AllocationId > 0,
                    _DetailListPage = this,
                    RollbackExpense = backUpExpense
                }, true);
            }
            // Clearing the selection lets the same row be tapped again.
            listView.SelectedItem = null;
        }

        private Action ResetDetailLines_Clicked()
        {
            return async delegate
            {
                // When editing is not allowed, the reset button does nothing.
                if (allowEdit)
                {
                    await Navigation.PushAsync(new ResetDetailLinesPage(this));
                }
            };
        }
        public async void ClearAllDetailLines(IList<BooleanFieldElement> listOfBoolElements, IList<CodeFieldElement> listOfCodeElements)
        {
            // From version 2500 on, each deduction starts from its own default choice; before
            // that, all of them start from the single PerDiemUserChoosesDeductions flag.
            bool updateAccommodation = DataStructure.EMVersionFrom2500 ? DataStructure.PDAccommodationDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateBreakfast = DataStructure.EMVersionFrom2500 ? DataStructure.PDBreakfastDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateLunch = DataStructure.EMVersionFrom2500 ? DataStructure.PDLunchDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateDinner = DataStructure.EMVersionFrom2500 ? DataStructure.PDDinnerDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateEntertainment = DataStructure.EMVersionFrom2500 ? DataStructure.PDDrinksDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateTransport = DataStructure.EMVersionFrom2500 ? DataStructure.PDTransportDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            bool updateOtherExp = DataStructure.EMVersionFrom2500 ? DataStructure.PDEntertainmentDefaultChoice : DataStructure.PerDiemUserChoosesDeductions;
            // Values from the reset page override those defaults by field name; unknown names are
            // ignored, and for a repeated name the last element wins.
            foreach (BooleanFieldElement element in listOfBoolElements)
            {
                switch (element.FieldName)
                {
                    case "PD-ACCOMMODATION":
                        updateAccommodation = element.FieldValue;
                        break;
                    case "PD-BREAKFAST":
                        updateBreakfast = element.FieldValue;
                        break;
                    case "PD-LUNCH":
                        updateLunch = element.FieldValue;
                        break;
                    case "PD-DINNER":
                        updateDinner = element.FieldValue;
                        break;
                    case "PD-DRINKS":
                        updateEntertainment = element.FieldValue;
                        break;
                    case "PD-TRANSPORT":
                        updateTransport = element.FieldValue;
                        break;
                    case "PD-ENTERTAINMENT":
                        updateOtherExp = element.FieldValue;
                        break;
                    default:
                        break;
                }
            }
            // updateOtherExp is passed ahead of updateEntertainment here, unlike the order in
            // which the flags are set above.
            await documentPage.UpdateDetailLines(null, true, updateAccommodation, updateBreakfast, updateLunch, updateDinner, updateOtherExp, updateEntertainment, updateTransport);
            ClearAmountField();
            UpdateDetailList();
            foreach (CodeFieldElement e in listOfCodeElements)
            {
                // The first line's own date is passed so the first-day check in
                // UpdateAccommodationTypeList passes, and includeFirstDay makes the type apply to
                // every line.
                if ((e.FieldName == "PD-ACC. TYPE") && (SearchResult != null) && (SearchResult.Count > 0))
                {
                    UpdateAccommodationTypeList(e.Value, true, SearchResult[0].PerDiemDetailDate, true);
                }
            }
        }

        public void ClearAmountField()
        {
            amountField.FieldValue = string.Empty;
            amountField.CurrencyCode = string.Empty;
            // Clears the amount stored on the parent page as well, then rebuilds the list.
            documentPage.ClearPerDiemAmount();
            UpdateDetailList();
        }
        /// <summary>
        /// True only when the date matches the first line in SearchResult; false for an empty list.
        /// </summary>
        public bool IsFirstPerDiemDetailDay(DateTime perDiemDetailDate)
        {
            if ((SearchResult != null) && (SearchResult.Count > 0) && (perDiemDetailDate == SearchResult[0].PerDiemDetailDate))
            {
                return true;
            }
            return false;
        }
        public void UpdateAccommodationTypeList(string accommodationType, bool overwrite, DateTime perDiemDetailDate, bool includeFirstDay = false)
        {
            bool firstDay = true;
            // Nothing changes unless the given date is the first line's date, so only the first
            // day can set the type for the later days.
            if ((SearchResult != null) && (SearchResult.Count > 0) && (perDiemDetailDate == SearchResult[0].PerDiemDetailDate))
            {
                foreach (Expense expense in SearchResult)
                {
                    // The first line is skipped unless includeFirstDay is true.
                    if ((!firstDay) || includeFirstDay)
                    {
                        // With overwrite false, only lines that have no type yet are filled; for
                        // example, types "", "HOTEL" and a new "FLAT" give "FLAT", "HOTEL".
                        expense.PerDiemDetailAccommocationType = overwrite || string.IsNullOrEmpty(expense.PerDiemDetailAccommocationType) ? accommodationType : expense.PerDiemDetailAccommocationType;
                    }
                    firstDay = false;
                }
            }
        }
        public async void UpdateDetailList()
        {
            // A new collection is built on every call, so code that still holds the old
            // SearchResult instance sees no later changes.
            SearchResult = new ObservableCollection<Expense>();
            string validFromLocationCode = documentPage.GetPerDiemDepartureLocationCode();
            foreach (Expense expense in DocumentExpense.detailList)
            {
                string locationStr = documentPage.GetCurrentPerDiemDetailLocation(expense, false);
                // A line without its own location inherits the last known one; with departure A
                // and line locations "", B, "", the codes become A, B, B.
                validFromLocationCode = string.IsNullOrEmpty(locationStr) ? validFromLocationCode : locationStr;
                expense.PerDiemDetailCurrentLocationCode = validFromLocationCode;
                // Each line copies NavIsLastActor from the parent expense.
                expense.NavIsLastActor = DocumentExpense.NavIsLastActor;
                SearchResult.Add(expense);
            }

            // Rebinding is needed because the list view still points at the previous collection.
            listView.ItemsSource = SearchResult;
        }
        public bool IsNewDocument
        {
            get
            {
                return documentPage.NewDocument;
            }
        }
        public Expense PerDiemDetailDocumentExpense
        {
            get
            {
                // Null when there are no detail lines; otherwise the first line.
                return ((SearchResult == null) || (SearchResult.Count <= 0)) ? null : SearchResult[0];
            }
        }
        public DateTime PerDiemDepartureDateTime
        {
            get
            {
                return documentPage.PerDiemDepartureDateTime;
            }
        }
        public DateTime PerDiemReturnDateTime
        {
            get
            {
                return documentPage.PerDiemReturnDateTime;
            }
        }
    }
}
