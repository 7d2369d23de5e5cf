/*
 * Lists the settlements a document can be assigned to, and lets the user pick one, pick none, or
 * create a new settlement. Each entry of the given collection is a string array of code,
 * description and GUID text, which UpdateSettlementList turns into rows in SearchResult, the list
 * view's source. A tap writes the chosen GUID to the document and to the select control, then pops
 * the page. A listener on the folder's info part rebuilds the collection when the upload status
 * changes and hides progress when an upload completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Microsoft.Maui.Controls;

using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages
{
    public class SettlementSearchPage : ContentPage
    {
        DocumentPageTemplate documentPageContent;
        DocumentPageTopBar pageTopBar;

        /// <summary>
        /// Optional; when set, it receives the chosen value and refreshes its field on cancel and
        /// on selection.
        /// </summary>
        public SettlementSelectControl _SettlementSelectControl { get; set; }
        /// <summary>
        /// Bound to the list view once and refreshed by clearing and adding, so the binding stays
        /// valid.
        /// </summary>
        public ObservableCollection<SettlementDescription> SearchResult = new ObservableCollection<SettlementDescription>();

        // Settlement list page
        private ListView listView;

        /// <summary>
        /// The document whose settlement GUID is shown as selected and is overwritten by a tap.
        /// </summary>
        private Expense expenseTmp;
        private Expense settlementExpense;

        /// <summary>
        /// Rows of three strings, namely code, description and GUID text; rebuilt in place when the
        /// upload status changes.
        /// </summary>
        private IList<string[]> settlementCollection;

        private string pageCaption;

        /// <summary>
        /// When set, cancelling replaces a document page directly below this page with a template
        /// list before popping.
        /// </summary>
        public bool ForceSelcetionMode { get; set; }

        /// <summary>
        /// Taps change nothing unless this is true.
        /// </summary>
        public bool AllowEdit { get; set; }

        /// <summary>
        /// Lets only the first request to show progress take effect; see SetProcessingStatus.
        /// </summary>
        private bool firstTimeStart = true;

        public SettlementSearchPage(IList<string[]> collection, Expense exp, String fieldCaption, bool showMessage)
        {
            Shell.SetNavBarIsVisible(this, false);

            expenseTmp = exp;

            settlementCollection = collection;
            pageCaption = fieldCaption;

            InitializeSettlementSearchPage();
            // Listening starts at construction; OnNavigatedTo removes before adding, so the
            // handler stays attached once.
            App.ExpensesFolder.expenseInfoPart.PropertyChanged += expenseInfoPart_PropertyChanged;
            UpdateSettlementList();

            Content = documentPageContent;

        }

        /// <summary>
        /// The property-changed subscription is removed when the page leaves the navigation stack;
        /// this finalizer remains as a last cleanup.
        /// </summary>
        ~SettlementSearchPage()
        {
            if (listView != null)
            {
                listView.ItemTapped -= ListView_ItemTapped;
            }

            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= expenseInfoPart_PropertyChanged;
        }


        private void InitializeSettlementSearchPage()
        {
            pageTopBar = new DocumentPageTopBar(pageCaption)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Add_Title
            };
            pageTopBar.LeftButtonAction = new Action(async () =>
            {
                if (_SettlementSelectControl != null)
                {
                    _SettlementSelectControl.UpdateField();
                }

                // ForceSelcetionMode ar used for existing expenses if no settlement is set in the expense
                if (ForceSelcetionMode)
                {
                    // Get the number of pages in the stack
                    int index = Navigation.NavigationStack.Count;
                    // Example: with four pages on the stack, index 2 is the page directly below
                    // this one; only a DocumentPage there is replaced by a template list, so
                    // popping lands on the template list.
                    if (index > 2)
                    {
                        Page page = Navigation.NavigationStack[index - 2];


                        if (page is DocumentPage)
                        {
                            Navigation.RemovePage(page);
                            TemplateListPage templateListPage = new TemplateListPage(null, true, DocumentList.None);
                            Navigation.InsertPageBefore(templateListPage, this);
                        }
                    }
                }

                await Navigation.PopAsync(true);
            });
            // The add button runs the action built by AddNewSettlement_Clicked.
            pageTopBar.RightButtonAction = AddNewSettlement_Clicked();


            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    return new SettlementCell(this);
                }),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                Margin = new Thickness(0),
            };

            listView.ItemsSource = SearchResult;

            listView.ItemTapped += ListView_ItemTapped;

            documentPageContent = new DocumentPageTemplate(pageTopBar, listView, false, true);
        }
        private async void ShowStartupMessage()
        {
            documentPageContent.BackgroundMessage = DalrodexResources.SettlementSearchList_MessageInfo_Text;
            // The info message is shown only while there are no rows.
            documentPageContent.ShowBackgroundMessage = (SearchResult.Any()) ? false : true;
        }
        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                if (AllowEdit)
                {
                    // Settlements whose pre-approval is pending or rejected cannot be chosen.
                    Expense.PreApprovalStatusEnum preApprovalStatus = ((SettlementDescription)e.Item).SettlementPreApprovalStatus;
                    Guid settlementGuid = ((SettlementDescription)e.Item).SettlementGuid;

                    if (preApprovalStatus == Expense.PreApprovalStatusEnum.Pending || preApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                    {
                        await DisplayAlert(pageCaption, DalrodexResources.Settlement_PreApproval_CannotSelect_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        if (_SettlementSelectControl != null)
                        {
                            // Only update if value has been changed
                            if (settlementGuid != expenseTmp.SettlementGuid)
                            {
                                _SettlementSelectControl.SetControlValue(settlementGuid);
                            }
                        }

                        if (_SettlementSelectControl != null)
                        {
                            _SettlementSelectControl.UpdateField();
                        }

                        // First item is a dummy description for none / new / search
                        if (settlementGuid == Guid.Empty)
                        {

                            expenseTmp.SettlementGuid = Guid.Empty;
                        }
                        else
                        {
                            expenseTmp.SettlementGuid = settlementGuid;
                        }
                        await Navigation.PopAsync();
                    }
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ShowStartupMessage();
        }

        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);

            // Removing before adding keeps a single subscription however often the page is
            // navigated to.
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= expenseInfoPart_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged += expenseInfoPart_PropertyChanged;
        }

        protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
        {
            base.OnNavigatedFrom(args);

            // A page pushed on top leaves this page in the stack, so the listener is kept; it is
            // removed only after this page has been popped.
            if (!Navigation.NavigationStack.Contains(this))
            {
                App.ExpensesFolder.expenseInfoPart.PropertyChanged -= expenseInfoPart_PropertyChanged;
            }
        }


        /// <summary>
        /// Action / button to create new settlement
        /// </summary>
        private Action AddNewSettlement_Clicked()
        {
            // The new document gets type 4 and the same timestamped file-name pattern as the
            // settlement list; its page gets a reference back to this page.
            return new Action(async () =>
            {
                // Create new settlement

                String cFilename;
                String cFileExtension = ".expense";
                DateTime tNow = DateTime.UtcNow;
                cFilename = tNow.ToString("Exp_yyyyMMddHHmmssfff") + cFileExtension;

                settlementExpense = new Expense(cFilename, 4);
                await Navigation.PushAsync(new DocumentPage(settlementExpense, true, false, false, false, null) { _SettlementSearchPage = this });
            });
        }

        void expenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs on the main thread because SearchResult is bound to the list view.
            Device.BeginInvokeOnMainThread(() =>
            {
                String aString = e.PropertyName;

                switch (aString)
                {
                    case "DocumentUploadStatusChanged":
                        {
                            settlementCollection.Clear();

                            // The first row is the none entry, with an empty code and the empty
                            // GUID, followed by the first three values of each lookup entry.
                            settlementCollection.Add(new String[] { string.Empty, DalrodexResources.NoneValue, Guid.Empty.ToString() });
                            foreach (String[] items in DataStructure.GetSettlementLookupValues())
                            {
                                settlementCollection.Add(new String[] { items[0], items[1], items[2] });
                            }

                            UpdateSettlementList();


                            break;
                        }
                    case "DocumentUploadCompleted":
                        {
                            SetProcessingStatus(false);
                            break;
                        }
                }
            });
        }

        /// <summary>
        /// A request to show progress takes effect only while firstTimeStart is true, and a request
        /// to hide always takes effect; either one clears firstTimeStart. Example: true, true,
        /// false shows the indicator once and hides it at the end.
        /// </summary>
        public void SetProcessingStatus(bool isProcessing)
        {
            // First time start, are we waiting for uploaded data
            if ((firstTimeStart && isProcessing) || !isProcessing)
            {
                firstTimeStart = false;
                documentPageContent.IsProgressing = isProcessing;
            }
        }

        /// <summary>
        /// List initialization
        /// </summary>
        private async void UpdateSettlementList()
        {
            SearchResult.Clear();

            for (int i = 0; i < settlementCollection.Count; i++)
            {
                string codeText = settlementCollection[i][0];
                string descriptionText = settlementCollection[i][1];
                // Guid.Parse throws a FormatException when the third string is not a valid GUID.
                Guid settlementGuid = Guid.Parse(settlementCollection[i][2]);

                // Only a non-empty GUID equal to the document's settlement GUID is marked, so the
                // none row is never marked as selected.
                bool isSelected = (settlementGuid == expenseTmp.SettlementGuid && settlementGuid != Guid.Empty) ? true : false;

                if (settlementCollection.Count > 1 || settlementGuid != Guid.Empty)	// Do not show none / new / search if no records exists
                {
                    // Example: a collection holding only the none row has count 1 and the empty
                    // GUID, so nothing is added and the background message appears.
                    SearchResult.Add(new SettlementDescription(codeText, descriptionText, settlementGuid, isSelected));
                }
            }
        }



    }

}
