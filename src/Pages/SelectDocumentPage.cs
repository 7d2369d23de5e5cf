/*
 * Lists the open documents so the user can pick some to add to the settlement held by
 * _DocumentPage; these are expense, mileage and per diem items with no settlement. Each tap flips
 * an expense's ExpenseSelected flag and mirrors it into _DocumentPage.selectionList, keyed by
 * expense id with the registration type as value. Cancel clears that list and leaves. Done checks
 * the selected ids against the settlement range, asks once if one falls outside, then has
 * _DocumentPage move the selection. The list is filled on first appearance only, and the tap
 * handler is attached only while the page is visible.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using System.Collections.ObjectModel;

namespace ZennoRa.Pages
{
    public class SelectDocumentPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        ListView listView;

        ObservableCollection<Expense> openExpenses = new ObservableCollection<Expense>();

        /// <summary>
        /// Still true while the first OnAppearing calls UpdateList, which reads it to reset
        /// selection flags.
        /// </summary>
        bool firstStartup = true;

        public SelectDocumentPage()
        {
            Shell.SetNavBarIsVisible(this, false);

            if (Device.RuntimePlatform == Device.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }
            if (Device.RuntimePlatform == Device.Android)
            {
                Title = "       ";
            }

            InitializeSelectDocumentPage();
            SetupSelectDocumentPage();

            Content = documentPageContent;
        }

        void InitializeSelectDocumentPage()
        {
            BackgroundColor = Colors.White;

            // Header
            pageTopBar = new DocumentPageTopBar(DalrodexResources.ExpensesSubTitle_OpenDocuments)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Done_Title
            };

            // Left button
            pageTopBar.LeftButtonAction = async () =>
            {
                // Cancel discards every selection made here, so nothing is moved.
                if (_DocumentPage != null)
                {
                    _DocumentPage.selectionList.Clear();
                }

                await Navigation.PopAsync(true);
            };

            // Right button
            pageTopBar.RightButtonAction = async () =>
            {
                // Stays true when nothing is selected or _DocumentPage is null, so the page then
                // just closes.
                bool documentMoveOk = true;

                if (_DocumentPage != null && _DocumentPage.selectionList.Any())
                {
                    foreach (KeyValuePair<Guid, int> item in _DocumentPage.selectionList)
                    {
                        // Stops at the first id outside the settlement range and asks once; the
                        // answer becomes documentMoveOk. "No" leaves the page open with the
                        // selection kept. "Yes" moves every selected document, including those not
                        // yet checked.
                        documentMoveOk = App.ExpensesFolder.DocumentWihtinSettlementRange(item.Key, _DocumentPage.DocumentExpense);
                        if (!documentMoveOk)
                        {
                            documentMoveOk = await DisplayAlert(DalrodexResources.ExpensesSubTitle_OpenDocuments, DalrodexResources.Settlement_OneOreMoreDocumentNotInRange_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            break;
                        }
                    }

                    if(documentMoveOk)
                    {
                        _DocumentPage.MoveSelectedDocumentsToSettlement();
                    }
                }

                if(documentMoveOk)
                {
                    await Navigation.PopAsync(true);
                }
            };

            listView = new ListView
            {
                ItemsSource = openExpenses,
                ItemTemplate = new DataTemplate(() =>
                {
                    // Both cell kinds get this page as ParentSelectDocumentPage, and
                    // ListItemClicked is public for them.
                    if(DataStructure.EMVersionFrom650)
                    {
                        return new ElementCell2(false, true, false, false, false)
                        {
                            ParentSelectDocumentPage = this,
                        };
                    }
                    else
                    {
                        return new ElementCell(false, true)
                        {
                            ParentSelectDocumentPage = this,
                        };
                    }
                }),
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                SeparatorVisibility = SeparatorVisibility.None,
            };
        }

        void SetupSelectDocumentPage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, listView, false, true);
        }

        /// <summary>
        /// Every use here checks it for null; without it, taps change nothing and Done only closes
        /// the page.
        /// </summary>
        public DocumentPage _DocumentPage { get; set; }

        void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var expense = (Expense)e.Item;
            ListItemClicked(expense);

            // Selection is tracked by ExpenseSelected, not by the ListView selection, which is
            // cleared after each tap.
            listView.SelectedItem = null;
        }

        public void ListItemClicked(Expense expense)
        {
            if (expense != null && _DocumentPage != null)
            {
                // Flips the flag, then adds or removes the id to match. Add runs only after the
                // flag goes from false to true. Removal checks ContainsKey first, so a missing id
                // is ignored.
                expense.ExpenseSelected = !expense.ExpenseSelected;

                if (expense.ExpenseSelected)
                {
                    _DocumentPage.selectionList.Add(expense.ExpenseId, expense.RegistrationType);
                }
                else
                {
                    if (_DocumentPage.selectionList.ContainsKey(expense.ExpenseId))
                    {
                        _DocumentPage.selectionList.Remove(expense.ExpenseId);
                    }
                }
            }
        }

        protected override void OnAppearing()
        {
            // Subscribing here and unsubscribing in OnDisappearing keeps one handler attached
            // across reappearances, so a tap is not handled twice.
            listView.ItemTapped += listView_ItemTapped;

            base.OnAppearing();

            // Later appearances keep the list and its selections unchanged.
            if (firstStartup)
            {
                UpdateList();
            }
            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            listView.ItemTapped -= listView_ItemTapped;

            base.OnDisappearing();
        }

        async void UpdateList()
        {
            // Rebuilds from the folder's reminderList, keeping only expense, mileage and per diem
            // items whose settlement Guid is empty.
            openExpenses.Clear();

            foreach (Expense item in App.ExpensesFolder.reminderList)
            {
                if(item.IsExpense || item.IsMileage || item.IsPerDiem)
                {
                    if (item.GetSettlementGuid() == Guid.Empty)
                    {
                        item.SelectedImage = ImageSource.FromFile("checkbox_unchecked.png");
                        // On the first fill this is false, clearing any flag the shared Expense
                        // objects already carry. On a later call the existing flag would be kept.
                        item.ExpenseSelected = !firstStartup && item.ExpenseSelected;
                        openExpenses.Add(item);
                    }
                }
            }

            documentPageContent.BackgroundMessage = DalrodexResources.SelectDocument_InfoMessageNoOpenDocuments_Text;
            // The no open documents message appears only when no item passed the filter.
            documentPageContent.ShowBackgroundMessage = !openExpenses.Any();
        }
    }
}
