/*
 * Presents the shared document collection `App.ExpensesFolder.Expenses` in a ListView, topped by
 * an action bar with filter and search actions, with a filter popup and a floating scroll-to-top
 * image laid over it. The constructor first builds every control in InitializeOpenElementsList and
 * then places them in SetupOpenElementsList. After that it listens to property changes on the
 * folder's info parts and turns them into list reloads, alerts or syncs on the UI thread. Search,
 * section expand and collapse, and deletion all rewrite that shared collection in place.
 * RefreshData and RefreshDocument share the allowSync flag, so only one online sync runs at a
 * time. Taps flow from listView_ItemTapped through ListItemClicked to OpenExpense, or to the
 * incoming-file selection page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZennoRa.ActiveMainView;
using System.Linq;
using Microsoft.Identity.Client;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// An AbsoluteLayout whose children are added in a fixed order: action bar (main list only),
    /// document list, filter popup, then scroll-to-top image (main list only). Later children are
    /// drawn above earlier ones, so the popup and the image float over the list.
    /// </summary>
    public class OpenElementsList : AbsoluteLayout
    {


        // Events
        public event EventHandler<EventArgs> CloseSwipeMenuHandler;

        /// <summary>
        /// Re-raises the swipe-menu close request with this list as sender, whatever sender was
        /// passed in. With no subscriber it does nothing.
        /// </summary>
        public void HandleCloseSwipeMenu(object sender, EventArgs e)
        {
            CloseSwipeMenuHandler?.Invoke(this, e);
        }
        // Gesture recognizers. 
        private TapGestureRecognizer viewGestureRecognizer;
        /// <summary>
        /// Attached to the floating image only; its command hides the image, jumps to the first
        /// item and blocks the image from reappearing for two seconds.
        /// </summary>
        private TapGestureRecognizer scrollToTopGestureRecognizer;

        // Declare the variables to hold custom controls in the layout
        private ActionListPageBar actionListBar;
        /// <summary>
        /// Replaced by a fresh instance whenever the selected company or user changes, so any other
        /// reference to the old popup goes stale.
        /// </summary>
        private FilterPopupWindow filterPopupWindow;
        private Label headerLabel;
        private StackLayout headerStackLayout;

        private Image scrollToTopImage;
        private Pages.DoneSearchBar searchBar;

        // Variables to hold sections ExpenseList
        private Expense activeHistorySection = null;
        private Expense approvedExpenseSection = null;
        private Expense sentExpenseSection = null;
        /// <summary>
        /// Starts as the folder's own value and is later overwritten by UpdateHeaderSections with
        /// the last item in list order whose status is 7 or 8.
        /// </summary>
        private Expense LastApprovedDocumentInList = null;

        /// <summary>
        /// Gate shared by RefreshData and RefreshDocument: each clears it on entry and sets it
        /// again only when its run reaches the end, so a second call made meanwhile returns without
        /// doing anything.
        /// </summary>
        private bool allowSync = true;
        private bool isRefreshingData = false;
        /// <summary>
        /// Re-entrancy flag for the direction tracking in DocumentListView_Scrolled; it is true
        /// only while that block is running.
        /// </summary>
        private bool calculateScrollDirection = false;
        /// <summary>
        /// Cleared for two seconds after the scroll-to-top tap, so that Scrolled events raised by
        /// the jump cannot bring the image straight back.
        /// </summary>
        private bool allowScrollButton = true;
        private Page parentPage = null;
        private bool settlementDelete = false;
        private double lastY = 0;
        /// <summary>
        /// Used both as the header label's height and as the offset GetScrollingIndex subtracts
        /// before converting a scroll position into a row number.
        /// </summary>
        private double headerSectionHeight = 30;
        private double indexSubHeight = 30.0;
        /// <summary>
        /// Holds "Up" or "Down" once the direction has been tracked, and null before the first
        /// tracked scroll. The legacy appearing and disappearing handlers compare against these
        /// exact strings.
        /// </summary>
        private string scrollingDirection;
        /// <summary>
        /// Row index that was last computed while tracking scroll direction, clamped to the list
        /// size; DeleteExpense scrolls back to it after removing a document.
        /// </summary>
        private int scrollingIndex = 0;
        private double scrollToTopImageSize = 62.0;
        /// <summary>
        /// Seconds left before the floating image hides. Every Scrolled event resets it to 3, and
        /// the loop in ScrollToTopButtonVisibility counts it down once per second.
        /// </summary>
        int scrollCountDown = 0;
        /// <summary>
        /// Cycles 0, 1, 2, so only every third Scrolled event re-evaluates whether the floating
        /// image should show.
        /// </summary>
        private int noOfScrollsBeforeButtonIsVisible = 0;
        /// <summary>
        /// Lower-cased words of the current search text, or null when the text is empty.
        /// </summary>
        private string[] searchToken;
        /// <summary>
        /// The tokens from the previous filtering pass. While either this or searchToken is null,
        /// the next keystroke reloads the list from the folder instead of filtering the existing
        /// snapshot.
        /// </summary>
        private string[] searchTokenBefore;
        /// <summary>
        /// Set each time the search action is toggled and consumed by the next text change, so one
        /// analytics event is sent per opening.
        /// </summary>
        private bool searchActionOpened = false;
        private DelayAccessHelper accessHelper;
        /// <summary>
        /// Snapshot that search filters against. The visible collection is overwritten with
        /// matches, so filtering must never read from the visible collection itself.
        /// </summary>
        private List<Expense> searchCollection;

        // Constructor
        public OpenElementsList(Page parentPage, bool incomingFileSelection = false, bool isBurgerMenu = false)
        {
			// Taken from the folder before any control exists, so the legacy scroll handlers have
			// a reference even before UpdateHeaderSections runs.
			this.LastApprovedDocumentInList = App.ExpensesFolder.LastApprovedDocumentInList;
            this.IsBurgerMenu = isBurgerMenu;
            this.parentPage = parentPage;
            // SelectionForIncomingFile must be set before InitializeOpenElementsList, which
            // decides pull-to-refresh and search from it. Initialization must then precede setup,
            // because setup positions controls that initialization creates.
            this.SelectionForIncomingFile = incomingFileSelection;

			// Initialize the custom controls.
			this.InitializeOpenElementsList();

            // Setup the ExpenseList.
            this.SetupOpenElementsList();

            // A burger-menu instance never subscribes to folder changes, so reloads and alerts
            // driven by those notifications do not reach it.
            if (!this.IsBurgerMenu)
            {
                // Hookup up property changed functions to expense info.
                App.ExpensesFolder.startPageInfoPart.PropertyChanged += StartPageInfoPart_PropertyChanged;
                App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
                // A list shown for an incoming file comes and goes with its page, so it listens
                // only while loaded; the start page's list listens while covered too.
                if (incomingFileSelection)
                {
                    // The constructor has already subscribed both handlers. Because
                    // SetFolderEventsAttached removes before adding, the first Loaded leaves one
                    // subscription of each rather than two.
                    this.Loaded += (s, e) => this.SetFolderEventsAttached(true);
                    this.Unloaded += (s, e) => this.SetFolderEventsAttached(false);
                }
            }

        }

        /// <summary>
        /// Remove-then-add keeps this idempotent: removing a handler that is not subscribed is a
        /// no-op for .NET events, and repeated attach calls still leave exactly one subscription
        /// per handler.
        /// </summary>
        private void SetFolderEventsAttached(bool attach)
        {
            App.ExpensesFolder.startPageInfoPart.PropertyChanged -= StartPageInfoPart_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
            if (attach)
            {
                App.ExpensesFolder.startPageInfoPart.PropertyChanged += StartPageInfoPart_PropertyChanged;
                App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
            }
        }

        /// <summary>
        /// Detaches the list, search bar and folder handlers that this instance attached, checking
        /// the controls for null first.
        /// </summary>
        ~OpenElementsList()
        {
            if (DocumentListView != null)
            {
                this.DocumentListView.ItemTapped -= this.listView_ItemTapped;
                this.DocumentListView.ItemDisappearing -= DocumentListView_ItemDisappearing;
                this.DocumentListView.ItemAppearing -= DocumentListView_ItemAppearing;
                this.DocumentListView.Scrolled -= DocumentListView_Scrolled;
            }

            if (this.searchBar != null)
            {
                this.searchBar.TextChanged -= this.SearchBar_TextChanged;
            }

            App.ExpensesFolder.startPageInfoPart.PropertyChanged -= StartPageInfoPart_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;

        }

        /// <summary>
        /// Runs the work through this view's Dispatcher, so UI changes happen on the UI thread. If
        /// Dispatcher is null the notification is dropped. Property names not listed in the switch
        /// are ignored.
        /// </summary>
        private void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.Dispatcher != null)
            {
                this.Dispatcher.Dispatch(async () =>
                {
                    switch (e.PropertyName)
                    {
                        case "ReassignExpensesList":
                            if (this.DocumentListView != null)
                            {
                                // After the half-second wait, binds the list to whatever
                                // collection instance `App.ExpensesFolder.Expenses` holds at that
                                // moment.
                                await Task.Delay(500);
                                this.DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;
                            }
                            break;
                        case "SynchronizeIsNeeded":
                            // The alert is awaited, so the reload starts only after the user
                            // dismisses it.
                            await parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.SyncInfo_NewerVersionInOnline_Err, Resx.DalrodexResources.Message_OK);
                            await ReReadDocumentList();
                            break;
                        case "NotPossibleToAddAttachment":
                            await parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.Attachment_NotAccessable_Err, Resx.DalrodexResources.Message_OK);
                            await ReReadDocumentList();
                            break;
                        case "RefreshDocumentList":
                            // A sync runs only with a user id and either a password or Windows
                            // login. For example, an empty password passes when UseWindowsLogin is
                            // true, while an empty user id always blocks.
                            if (!(string.IsNullOrEmpty(DataStructure.AppUserId) ||
                                    (string.IsNullOrEmpty(DataStructure.AppUserPassword) && !DataStructure.UseWindowsLogin)))
                            {
                                await this.RefreshData(true);
                            }
                            break;
                        case "ReloadExpensesView":
                            // Reacts only when the flag is true. ReReadDocumentList clears the
                            // flag itself once the reloaded list turns out empty.
                            if (App.ExpensesFolder.expenseInfoPart.ReloadExpensesView)
                            {
                                await this.ReReadDocumentList();
                            }
                            break;
                        case "UnknownErrorSendingDocument":
                            await ReReadDocumentList();
                            break;
                        case "DocumentUploadStatusChanged":
                            // settlementDelete is set by DeleteExpense after it marks a settlement
                            // for deletion. The flag stays set, and the list is not reloaded,
                            // until the upload status reaches FinishUploadingAndAllowAutoSync or
                            // Deleted. Exceptions inside are swallowed, which also leaves the flag
                            // set.
                            if (this.settlementDelete)
                            {
                                try
                                {
                                    if (App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == DataStructure.DocumentUploadStatus.FinishUploadingAndAllowAutoSync ||
                                        App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == DataStructure.DocumentUploadStatus.Deleted)
                                    {
                                        App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
                                        await this.ReReadDocumentList();
                                        this.settlementDelete = false;
                                    }
                                }
                                catch { }
                            }
                            // Independent of the settlement branch: a plain FinishUploading status
                            // only refreshes the main template's background message, and only when
                            // a template is attached.
                            if (App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == DataStructure.DocumentUploadStatus.FinishUploading && this._MainPageTemplate is not null)
                            {
                                this._MainPageTemplate.SetBackgroundInfoMessage();
                            }
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Reloads the active group from the folder, then resets the bar: the filter popup is
        /// closed with its icon recomputed, the search action is shown only on the EMVersionFrom650
        /// path, and the search action is marked inactive.
        /// </summary>
        private async Task ReReadDocumentList()
        {
            await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            // An empty reload clears ReloadExpensesView, so a later change of that flag back to
            // true is needed before the handler reloads again.
            if (!App.ExpensesFolder.Expenses.Any())
            {
                App.ExpensesFolder.expenseInfoPart.ReloadExpensesView = false;
            }
            this.SetListFilterPopupVisibility(false, true);
            this.actionListBar.ListBarActionIsVisible2(DataStructure.EMVersionFrom650);
            this.actionListBar.ListBarActionActive2(false);
        }

        /// <summary>
        /// Marks the bar's search action inactive without touching the search bar control or its
        /// text.
        /// </summary>
        public void CloseActionListSearchBar()
        {
            this.actionListBar.ListBarActionActive2(false);
        }

        /// <summary>
        /// When setfilterIcon is true, the filter icon is lit if the popup is shown or a filter is
        /// active. For example, with ActiveButtonAction 0 and FilterAllDefinedDocumentList
        /// returning false, the icon stays lit even as the popup closes. For any action other than
        /// 0 or 2 it simply follows isVisible.
        /// </summary>
        public void SetListFilterPopupVisibility(bool isVisible, bool setfilterIcon = true)
        {
            if (setfilterIcon)
            {
                bool allLinesShown = false;
                switch (ActiveMainView.ActiveButtonAction)
                {
                    case 0:
                        allLinesShown = !App.ExpensesFolder.FilterAllDefinedDocumentList();
                        break;
                    case 2:
                        allLinesShown = !App.ExpensesFolder.FilterAllDefinedHistoryList();
                        break;
                }
                this.actionListBar.ListBarActionActive1(isVisible || allLinesShown);
            }
            this.filterPopupWindow.SetFilterPopupVisibility(isVisible);
        }

        /// <summary>
        /// Runs on the main thread through Device.BeginInvokeOnMainThread rather than the
        /// Dispatcher used by the other folder handler.
        /// </summary>
        void StartPageInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {

                switch (e.PropertyName)
                {
                    case "CompanyNameSelected":
                    case "UserNameSelected":
                        // The old popup is removed first, so the layout never holds two popups.
                        if (this.Children.Contains(this.filterPopupWindow))
                            this.Children.Remove(this.filterPopupWindow);
                        // The new popup is placed under the action bar at the same spot as in
                        // setup, but it is added at the end of Children, so it now draws above the
                        // scroll-to-top image as well.
                        this.filterPopupWindow = new FilterPopupWindow() { IsVisible = false, _OpenElementsList = this };
                        AbsoluteLayout.SetLayoutBounds(this.filterPopupWindow, new Rect(0, this.actionListBar.ActionBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        this.Children.Add(this.filterPopupWindow);
                        break;
                }
            });
        }

        private bool IsBurgerMenu { get; set; } = false;
        /// <summary>
        /// Public and settable; the event handlers attached in InitializeOpenElementsList are bound
        /// to the instance created there, not to one assigned later.
        /// </summary>
        public ListView DocumentListView { get; set; }

        /// <summary>
        /// Creates the controls and wires their handlers but adds nothing to the layout;
        /// SetupOpenElementsList does the placement.
        /// </summary>
        private void InitializeOpenElementsList()
        {
			accessHelper = new DelayAccessHelper(1500);
			// Instantiate the open elements list gesture recognizer.
			this.viewGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    // item is tapped
                    if (this.filterPopupWindow.IsVisible)
                    {
                        // A tap on the list surface only closes an open filter popup and
                        // recomputes the icon; otherwise it does nothing.
                        this.SetListFilterPopupVisibility(false, true);
                    }
                })
            };

            // Instantiate the open elements header Labels and StackLayout.
            this.headerLabel = new Label
            {
                TextColor = Colors.White,
                HeightRequest = headerSectionHeight,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 16.0
            };

            this.headerStackLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 4 };
            this.headerStackLayout.Children.Add(this.headerLabel);
            // Instantiate the main elements list layout and the element cell.
            this.DocumentListView = new ListView
            {
                IsRefreshing = false
            };
            // The factory runs each time a cell is created, so EMVersionFrom650 and
            // ActiveButtonAction are read at cell-creation time, not when the template is
            // assigned. ElementCell2's first argument is true only while action 0 is active.
            this.DocumentListView.ItemTemplate = new DataTemplate(() =>
            {
                if (DataStructure.EMVersionFrom650)
                {
                    return new Pages.ElementCell2(ActiveMainView.ActiveButtonAction == 0, false, false, this.SelectionForIncomingFile)
                    {
                        _OpenElementsList = this
                    };
                }
                else
                {
                    return new Pages.ElementCell(false, this.SelectionForIncomingFile)
                    {
                        _OpenElementsList = this
                    };
                }
            });
            this.DocumentListView.SeparatorVisibility = SeparatorVisibility.None;
            this.DocumentListView.HasUnevenRows = true;
            this.DocumentListView.BackgroundColor = Colors.Transparent;
            // With selection disabled, taps still arrive through ItemTapped, which then clears
            // SelectedItem anyway.
            this.DocumentListView.SelectionMode = ListViewSelectionMode.None;

            // Two-way binding resolved against the list's inherited BindingContext;
            // IsRefreshingData below raises change notifications under this exact property name.
            this.DocumentListView.SetBinding(ListView.IsRefreshingProperty, "IsRefreshingData", BindingMode.TwoWay);

            this.DocumentListView.ItemTapped += this.listView_ItemTapped;

            this.DocumentListView.ItemDisappearing += DocumentListView_ItemDisappearing;
            this.DocumentListView.ItemAppearing += DocumentListView_ItemAppearing;

            this.DocumentListView.Scrolled += DocumentListView_Scrolled;

            // Pull-to-refresh exists only on the main list. It runs a quick sync through
            // RefreshList, not a full one.
            if (!this.SelectionForIncomingFile)
            {
                this.DocumentListView.IsPullToRefreshEnabled = true;
                this.DocumentListView.RefreshCommand = this.RefreshList;
            }
            this.DocumentListView.GestureRecognizers.Add(this.viewGestureRecognizer);

            // The same size is used in SetupOpenElementsList to centre the image and lift it above
            // the list's bottom edge.
            this.scrollToTopImageSize = 62.0;
            this.scrollToTopImage = new Image()
            {
                Source = ImageSource.FromFile("scrolltotop.png"),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                WidthRequest = scrollToTopImageSize,
                HeightRequest = scrollToTopImageSize,
                Opacity = 0.7,
                Scale = 0.1,
                IsVisible = false
            };

            // The two-second block starts after the jump request, so Scrolled events fired by the
            // jump find allowScrollButton false and leave the image hidden.
            this.scrollToTopGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    // item is tapped
                    this.allowScrollButton = false;
                    this.ScrollToTopButtonVisibility(false);
                    this.ScrollToTopOfList();
                    await Task.Delay(2000);
                    this.allowScrollButton = true;
                })
            };
            this.scrollToTopImage.GestureRecognizers.Add(this.scrollToTopGestureRecognizer);

            // Instantiate of the class that contain the labels action for the expense list.
            this.actionListBar = new ActionListPageBar(true);

            // A list opened for an incoming file gets neither a search bar nor filter and search
            // actions, so searchBar stays null there.
            if (!this.SelectionForIncomingFile)
            {
                this.searchBar = new Pages.DoneSearchBar();
                this.searchBar.TextChanged += this.SearchBar_TextChanged;

                // Opening the filter first hides the search bar. The popup is then toggled without
                // the icon recomputation, and the icon is set here from the popup's own visibility
                // or an active filter.
                this.actionListBar.AddListBarAction1(imageSource: ImageSource.FromFile("filtericon_white.png"), imageSourceSelected: null, action: () =>
                  {
                      if (this.searchBar.IsVisible)
                      {
                          this.searchBar.IsVisible = false;
                          this.actionListBar.ListBarActionActive2(false);
                      }

                      bool allLinesShown = false;
                      switch (ActiveMainView.ActiveButtonAction)
                      {
                          case 0:
                              allLinesShown = !App.ExpensesFolder.FilterAllDefinedDocumentList();
                              break;
                          case 2:
                              allLinesShown = !App.ExpensesFolder.FilterAllDefinedHistoryList();
                              break;
                      }
                      this.SetListFilterPopupVisibility(!this.filterPopupWindow.IsVisible, false);
                      this.actionListBar.ListBarActionActive1(this.filterPopupWindow.PopUpIsVisible || allLinesShown);
                  });
                // The search action is wired to the action built by MyAction, and the bar is given
                // the search bar to host.
                this.actionListBar.AddListBarAction2(ImageSource.FromFile("search_white.png"), null, this.searchBar, false, MyAction());
            }
            // Created last, and in every mode. Setup reads actionListBar.ActionBarHeight to place
            // it even when the bar itself is not added to the layout.
            this.filterPopupWindow = new FilterPopupWindow()
            {
                IsVisible = false,
                _OpenElementsList = this
            };
        }

        /// <summary>
        /// Toggles search. It closes the filter popup, clears the text and both token arrays,
        /// reloads the active group, and snapshots the result into searchCollection before flipping
        /// the bar's visibility. Because searchTokenBefore is null, the first keystroke afterwards
        /// reloads and re-snapshots; only later keystrokes filter the snapshot.
        /// </summary>
        private Action MyAction()
        {
            return new Action(async () =>
                {
                    if (this.filterPopupWindow.IsVisible)
                    {
                        this.SetListFilterPopupVisibility(false, false);
                        this.actionListBar.ListBarActionActive1(false);
                    }

                    this.searchBar.Text = string.Empty;
                    this.searchToken = null;
                    this.searchTokenBefore = null;

                    await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                    this.searchCollection = App.ExpensesFolder.Expenses.ToList();

                    this.searchBar.IsVisible = !this.searchBar.IsVisible;
                    this.actionListBar.ListBarActionActive2(this.searchBar.IsVisible);
                    if (this.searchBar.IsVisible)
                    {
                        this.searchBar.Focus();
                    }
                    else
                    {
                        this.searchBar.Text = string.Empty;
                    }
                    // Set on both opening and closing, so the next text change while the bar is
                    // visible sends the analytics event.
                    this.searchActionOpened = true;
            });
        }

        /// <summary>
        /// Every token must match at least one field for the registration type; the first token
        /// that matches nothing returns false. For example, "taxi 12" matches a default-type entry
        /// described "Taxi to airport" with AmountLCY "12.50". Description is lower-cased, amounts
        /// are compared as stored. A null or empty token array matches everything.
        /// </summary>
        private bool FindSearchToken(Expense exp)
        {
            bool result = false;
            if (this.searchToken != null && this.searchToken.Any())
            {
                foreach (string oneToken in this.searchToken)
                {
                    switch (exp.RegistrationType)
                    {
                        // Adjacent spaces in the search text produce an empty token, and an empty
                        // token is contained in any description, so for the types that check
                        // Description it never rules an item out.
                        case 2:
                            result = exp.Description.ToLower().Contains(oneToken) ||
                                    exp.Amount != null && exp.Amount.Contains(oneToken) ||
                                    exp.AmountLCY != null && exp.AmountLCY.Contains(oneToken);
                            break;
                        case 1:
                            // A mileage entry without an address is matched on its amount and
                            // distance only.
                            result = exp.AddressTo != null && exp.AddressTo.AddressDetails != null && exp.AddressTo.AddressDetails.ToLower().Contains(oneToken) ||
                                    exp.AmountLCY != null && exp.AmountLCY.Contains(oneToken) ||
                                    exp.Distance != null && exp.Distance.DistanceEntered.Contains(oneToken);
                            break;
                        // Type 4 is matched on description and its totals instead of the
                        // single-entry amount fields.
                        case 4:
                            result = exp.Description.ToLower().Contains(oneToken) ||
                                    exp.TotalSettlementAmount != null && exp.TotalSettlementAmount.Contains(oneToken) ||
                                    exp.TotalMileageDistance != null && exp.TotalMileageDistance.Contains(oneToken);
                            break;
                        default:
                            result = exp.Description.ToLower().Contains(oneToken) ||
                                    exp.AmountLCY != null && exp.AmountLCY.Contains(oneToken);
                            break;
                    }
                    // Stops at the first unmatched token, so later tokens are never evaluated for
                    // this item.
                    if (!result)
                    {
                        return result;
                    }
                }
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Broadcasts the close request through HandleCloseSwipeMenu with a fresh EventArgs.
        /// </summary>
        public void CloseAllSwipeMenus()
        {
            EventArgs eventArgs = new EventArgs();
            HandleCloseSwipeMenu(this, eventArgs);
        }

        /// <summary>
        /// Only runs while the search bar exists and is visible. The visible collection is replaced
        /// only when fewer than 70 items match. For example, 90 matches out of 120 leave the list
        /// showing whatever it held before. Any exception is swallowed after the busy indicator is
        /// cleared.
        /// </summary>
        private async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (this.searchBar != null)
                {
                    if (this.searchBar.IsVisible)
                    {
                        if (this.searchActionOpened)
                        {
                            this.searchActionOpened = false;
                            // The event labels group 16 as the history list and every other group
                            // as the open list.
                            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SearchActive", new Dictionary<string, string>()
                            {
                                { "List", App.ExpensesFolder.ActiveGroupDefinition == 16 ? "History List" : "Open List" }
                            });
                        }
                        this.SetBusy(true);
                        // Splits on single spaces after lower-casing, so "Hotel  Rome" yields
                        // "hotel", "" and "rome".
                        this.searchToken = string.IsNullOrEmpty(this.searchBar.Text) ? null : this.searchBar.Text.ToLower().Split(' ');
                        if (this.searchToken is null || this.searchTokenBefore is null)
                        {
                            // Reset the list
                            await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
                            // On the EMVersionFrom650 history group with documents to pick from,
                            // that list itself becomes the search source rather than a copy of the
                            // visible collection.
                            this.searchCollection = DataStructure.EMVersionFrom650 && App.ExpensesFolder.ActiveGroupDefinition == 16 && App.ExpensesFolder.HistoryDocumentsToPickFrom.Any()
                                                ? App.ExpensesFolder.HistoryDocumentsToPickFrom
                                                : App.ExpensesFolder.Expenses.ToList();
                        }

                        if (this.searchCollection != null)
                        {
                            // Remembering these tokens means the next keystroke filters the
                            // existing snapshot instead of reloading from the folder.
                            this.searchTokenBefore = this.searchToken;

                            // With empty text the token array is null, so every item matches and
                            // the full snapshot is written back when it holds fewer than 70 items.
                            List<Expense> resultList = this.searchCollection.Where(FindSearchToken).ToList();
                            if (resultList != null && resultList.Count < 70)
                            {
                                App.ExpensesFolder.Expenses.Clear();
                                foreach (Expense e1 in resultList)
                                {
                                    App.ExpensesFolder.Expenses.Add(e1);
                                }
                            }
                        }
                        this.SetBusy(false);

                    }
                }
            }
            catch
            {
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// Needs at least two items. Animation is used only on iOS, and any failure is reported to
        /// crash tracking with an area tag instead of being thrown.
        /// </summary>
        private void ScrollToTopOfList()
        {
            try
            {
                if (App.ExpensesFolder.Expenses.Count > 1)
                {
                    this.DocumentListView.ScrollTo(item: App.ExpensesFolder.Expenses[0], position: ScrollToPosition.Start, animated: Device.RuntimePlatform == Device.iOS);
                }
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new Dictionary<string, string>() {
                    { "Area", "ScrollToTopfList" } });
            }
        }

        // Method for setting up the Open ElementsList.
        private void SetupOpenElementsList()
        {
            // Setup the positions
            double actionBarHeight = this.SelectionForIncomingFile ? 0.0 : (HelperConstants.ActionBarHeight + 20.0);

            // Height left for the list after the company bar, the action bar plus 20, and the
            // option bar. For example, with PageHeight 800, CompanyBarHeight 60, ActionBarHeight
            // 50 and OptionbarHeight 70 this gives 800 - 60 - 70 - 70 = 600. For an incoming file
            // only the company bar is subtracted.
            double scrollListHeight = App.PageHeight - HelperConstants.CompanyBarHeight - actionBarHeight - (this.SelectionForIncomingFile ? 0.0 : HelperConstants.OptionbarHeight);

            if (!this.SelectionForIncomingFile)
            {
                this.Children.Add(this.actionListBar);
            }
            // The list's top is the bar's own ActionBarHeight property, while its height uses the
            // constant plus 20 from above. In incoming-file mode the list starts at the top.
            AbsoluteLayout.SetLayoutBounds(this.DocumentListView, new Rect(0, this.SelectionForIncomingFile ? 0.0 : this.actionListBar.ActionBarHeight, App.PageWidth, scrollListHeight));

            // The popup is auto-sized and anchored at the left edge under the action bar,
            // overlapping the top of the list.
            AbsoluteLayout.SetLayoutBounds(this.filterPopupWindow, new Rect(0, this.actionListBar.ActionBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(this.DocumentListView);
            Children.Add(this.filterPopupWindow);

            if (!this.SelectionForIncomingFile)
            {
                // Centres the image horizontally and puts it 10 units above the list's bottom
                // edge. For example, with PageWidth 400 and size 62, x = 200 - 31 = 169.
                AbsoluteLayout.SetLayoutBounds(this.scrollToTopImage, new Rect(App.PageWidth / 2 - this.scrollToTopImageSize / 2, this.actionListBar.ActionBarHeight + scrollListHeight - this.scrollToTopImageSize - 10.0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                this.Children.Add(this.scrollToTopImage);
            }
        }

        /// <summary>
        /// Changes only the first item whose IsListSectionBox is 2; any later section box of that
        /// kind is left untouched.
        /// </summary>
        public void UpdateApprovedListHeaderSection(bool isExpanded)
        {
            for (int i = 0, max = App.ExpensesFolder.Expenses.Count; i < max; i++)
            {
                if (App.ExpensesFolder.Expenses[i].IsListSectionBox == 2)
                {
                    App.ExpensesFolder.Expenses[i].ListSectionBoxExpanded = isExpanded;
                    break;
                }
            }
        }

        /// <summary>
        /// Only acts on the path where EMVersionFrom650 is false. It re-snapshots the search source
        /// and rescans the list: the last status 7 or 8 item becomes LastApprovedDocumentInList,
        /// and the last box of each kind is kept. An expanded box 2 becomes the active section, and
        /// box 1 only if nothing was chosen yet.
        /// </summary>
        public void UpdateHeaderSections(bool initActivate = false)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                this.searchCollection = App.ExpensesFolder.Expenses.ToList();
                // Without initActivate the previous active section survives, so an expanded box 1
                // cannot replace it; only an expanded box 2 can.
                if (initActivate)
                {
                    this.activeHistorySection = null;
                }
                foreach (Expense exp in App.ExpensesFolder.Expenses)
                {
                    if (exp.ExpenseStatus == 7 || exp.ExpenseStatus == 8)
                    {
                        this.LastApprovedDocumentInList = exp;
                    }
                    if (exp.IsListSectionBox == 2)
                    {
                        this.approvedExpenseSection = exp;
                        if (exp.ListSectionBoxExpanded)
                        {
                            this.activeHistorySection = this.approvedExpenseSection;
                        }
                    }
                    else if (exp.IsListSectionBox == 1)
                    {
                        this.sentExpenseSection = exp;
                        if (this.activeHistorySection == null && exp.ListSectionBoxExpanded)
                        {
                            this.activeHistorySection = this.sentExpenseSection;
                        }
                    }
                }
            }
        }

        // Set button visibility
        private async Task ScrollToTopButtonVisibility(bool isVisible)
        {
            if (isVisible)
            {
                if (!this.scrollToTopImage.IsVisible && allowScrollButton)
                {
                    this.scrollToTopImage.IsVisible = true;
                    await this.scrollToTopImage.ScaleTo(1, 200);
                    do
                    {
                        await Task.Delay(1000);
                        this.scrollCountDown--;
                    } while (this.scrollCountDown > 0);
                    await this.scrollToTopImage.ScaleTo(0.1, 200);
                    this.scrollToTopImage.IsVisible = false;
                    // Resetting Scale after hiding means the next show animates from the same
                    // small size again.
                    this.scrollToTopImage.Scale = 0.1;
                }
            }
            else
            {
                // Zeroing the countdown also ends a running show loop on its next tick; the image
                // is hidden here immediately, without animation.
                this.scrollCountDown = 0;
                this.scrollToTopImage.IsVisible = false;
                this.scrollToTopImage.Scale = 0.1;
            }
        }

        // Methods added for scrolltotop button.
        private void DocumentListView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Every scroll event pushes the hide deadline back to three seconds.
            this.scrollCountDown = 3;
            // Only every third event is evaluated. For example, ScrollY 450 gives index (450 - 30)
            // / 60 + 1 = 8, so with more than 20 items the image shows. The same evaluation with a
            // smaller index calls the hide path and removes a showing image at once.
            if (this.noOfScrollsBeforeButtonIsVisible == 2)
            {
                this.noOfScrollsBeforeButtonIsVisible = 0;
                int scrollIndex = this.GetScrollingIndex(e.ScrollY);

                this.ScrollToTopButtonVisibility(App.ExpensesFolder.Expenses.Count > 20 && scrollIndex > 6);
            }
            else
            {
                this.noOfScrollsBeforeButtonIsVisible += 1;
            }

            // Direction is tracked only while ButtonActionIndex is 2, and lastY is updated only
            // then. For example, lastY 300 and ScrollY 420 give "Down".
            if (!this.calculateScrollDirection)
            {
                if (this.ButtonActionIndex == 2)
                {
                    this.calculateScrollDirection = true;
                    double scrollY = e.ScrollY;
                    if (scrollY > lastY)
                    {
                        this.scrollingDirection = "Down";
                    }
                    else
                    {
                        this.scrollingDirection = "Up";
                    }

                    this.lastY = scrollY;

                    if (App.ExpensesFolder.Expenses.Count > 1)
                    {
                        int item1 = this.GetScrollingIndex(scrollY);
                        // Clamps to the last index. With 5 items and a computed index of 8,
                        // scrollingIndex becomes 4.
                        this.scrollingIndex = item1 < App.ExpensesFolder.Expenses.Count ? item1 : App.ExpensesFolder.Expenses.Count - 1;
                    }
                    this.calculateScrollDirection = false;
                }
            }

        }

        /// <summary>
        /// Assumes a 30-unit header followed by 60-unit rows. It returns 0 when the list has at
        /// most one item and 1 while still inside the header. For example, ScrollY 200 gives (200 -
        /// 30) / 60 + 1 = 3 after integer truncation.
        /// </summary>
        private int GetScrollingIndex(double scrollYCoordinate)
        {
            int item = 0;
            double scrollInDocumentList = scrollYCoordinate - this.headerSectionHeight;
            try
            {
                if (App.ExpensesFolder.Expenses.Count > 1)
                {
                    if (scrollInDocumentList <= 0)
                    {
                        item = 1;
                    }
                    else
                    {
                        item = (int)((scrollYCoordinate - this.headerSectionHeight) / 60) + 1;
                    }
                }
            }
            catch { }

            return item;
        }

        /// <summary>
        /// True only when no history update is running and the item is, by id, the last loaded
        /// approved or sent history document. Those last documents are where paging continues.
        /// </summary>
        private bool DoLoadMoreFields(Expense expense)
        {
            return !App.ExpensesFolder.UpdatingHistoryList &&
                   ((App.ExpensesFolder.LastHistoryDocument_Approved != null && App.ExpensesFolder.LastHistoryDocument_Approved.ExpenseId == expense.ExpenseId) ||
                    (App.ExpensesFolder.LastHistoryDocument_Sent != null && App.ExpensesFolder.LastHistoryDocument_Sent.ExpenseId == expense.ExpenseId));
        }

        /// <summary>
        /// The legacy path marks the approved section active when scrolling up onto an approved
        /// item or its header. It then loads more history when the last loaded document appears.
        /// The newer path loads more only in group 16, when the appearing item equals
        /// LastLoadedHistoryDocument.
        /// </summary>
        private async void DocumentListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                Expense expItem = (Expense)e.Item;
                if (expItem != null)
                {
                    if (App.ExpensesFolder.approvedList.Any())
                    {
                        if (expItem.ExpenseStatus == 7 || expItem.ExpenseStatus == 8 || expItem.IsListSectionBox == 2)
                        {
                            if (this.scrollingDirection == "Up")
                            {
                                this.activeHistorySection = this.approvedExpenseSection;
                            }
                        }
                    }
                    if (DoLoadMoreFields(expItem))
                    {
                        // The flag is set before the load starts, so further appearances of the
                        // same item fail DoLoadMoreFields; this handler does not clear it again.
                        App.ExpensesFolder.UpdatingHistoryList = true;
                        await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                    }
                }
            }
            else
            {
                Expense expItem = (Expense)e.Item;
                if (expItem != null)
                {
                    if (App.ExpensesFolder.ActiveGroupDefinition == 16 && Expense.AreEqual(App.ExpensesFolder.LastLoadedHistoryDocument, expItem))
                    {
                        await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                    }
                }
            }
        }

        /// <summary>
        /// Legacy path only. It judges the item that follows the one leaving view, or the leaving
        /// item itself when it is last. While scrolling down, the sent section becomes active
        /// first, and the approved check that runs after it can override that choice.
        /// </summary>
        private void DocumentListView_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                Expense expItem = (Expense)e.Item;
                if (expItem != null)
                {
                    int indexInList = App.ExpensesFolder.Expenses.IndexOf(expItem);
                    if (indexInList >= 0 && indexInList + 1 < App.ExpensesFolder.Expenses.Count)
                    {
                        expItem = App.ExpensesFolder.Expenses[indexInList + 1];
                    }
                    if (this.scrollingDirection == "Down")
                    {
                        if (App.ExpensesFolder.sentList.Any())
                        {
                            // Any one of these switches to the sent section: reaching the last
                            // approved document, a collapsed approved header, a status 4 item, or
                            // the sent header itself.
                            if ((this.LastApprovedDocumentInList != null && expItem.ExpenseId == this.LastApprovedDocumentInList.ExpenseId) ||
                                (this.approvedExpenseSection != null && this.approvedExpenseSection.ListSectionBoxExpanded == false) ||
                                expItem.ExpenseStatus == 4 || expItem.IsListSectionBox == 1
                                )
                            {
                                this.activeHistorySection = this.sentExpenseSection;
                            }
                        }
                        if (App.ExpensesFolder.approvedList.Any())
                        {
                            if (expItem.ExpenseStatus == 7 || expItem.ExpenseStatus == 8)
                            {
                                this.activeHistorySection = this.approvedExpenseSection;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the title straight to the action bar's header.
        /// </summary>
        public void SetListActionBarHeader(string contextHeaderString)
        {
            this.actionListBar.UpdateHeaderTitle(contextHeaderString);
        }

        /// <summary>
        /// The bar indicator is shown only while processing and when the pull-to-refresh spinner is
        /// not already showing, so the two never appear together.
        /// </summary>
        public void UpdatingDataFromOnline(bool isProcessing)
        {
            this.actionListBar.SetIndicator(isProcessing && !this.DocumentListView.IsRefreshing);
        }

        private bool SelectionForIncomingFile { get; set; } = false;

        public MainPageTemplate _MainPageTemplate { get; set; }
        internal Pages.IncomingFileSelectExistingExpense _IncomingFileSelectedPage { get; set; }

        /// <summary>
        /// Raises PropertyChanged under "IsRefreshingData", the same name the list's IsRefreshing
        /// binding uses.
        /// </summary>
        public bool IsRefreshingData
        {
            get { return this.isRefreshingData; }
            set
            {
                this.isRefreshingData = value;
                OnPropertyChanged("IsRefreshingData");
            }
        }

        /// <summary>
        /// Value 2 turns on scroll-direction tracking in DocumentListView_Scrolled; no other value
        /// does.
        /// </summary>
        public int ButtonActionIndex { get; set; } = 0;
        public void SetButtonActionIndex(int buttonActionIndex) { this.ButtonActionIndex = buttonActionIndex; }

        /// <summary>
        /// Rebinding picks up a replaced collection instance held by the folder.
        /// </summary>
        public void ReassignDocumentList()
        {
            this.DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;
        }

        /// <summary>
        /// Runs a full sync with the list spinner shown. If another sync holds the gate,
        /// RefreshData returns at once and the spinner only flickers.
        /// </summary>
        public async Task RefreshWithOnline(bool getHistoricData = false)
        {
            this.DocumentListView.IsRefreshing = true;
            await this.RefreshData(true, getHistoricData);
            this.DocumentListView.IsRefreshing = false;
        }

        /// <summary>
        /// Each read returns a new Command; it is read once during initialization for
        /// pull-to-refresh, which runs a quick sync (fullSync false).
        /// </summary>
        public ICommand RefreshList
        {
            get
            {
                return new Command(async () =>
                {
                    this.DocumentListView.IsRefreshing = true;
                    await this.RefreshData(false);
                    this.DocumentListView.IsRefreshing = false;
                });
            }
        }

        /// <summary>
        /// Shares the allowSync gate with RefreshData, so a single-document fetch never overlaps a
        /// list sync. The document id is sent as an upper-case string, and only while logged in and
        /// connected. The busy flags are cleared whether or not the fetch ran.
        /// </summary>
        public async Task RefreshDocument(Guid documentId, bool isHistoryDocument)
        {
            if (allowSync)
            {
                allowSync = false;
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = true;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = true;
                await App.ExpensesFolder.VerifyStoredLoginCredentials(true);
                if (DataStructure.IsLoginToService(true) && DataStructure.IsConnected)
                {
                    await App.ExpensesFolder.LoadRemindersFromOnlineAsync(false, false, false, false, isHistoryDocument, documentId.ToString().ToUpper());
                }
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = false;
                this.allowSync = true;
            }
        }

        /// <summary>
        /// Serialized by allowSync. It shows a busy screen (with indicator for full sync, without
        /// for quick), verifies credentials, and on success downloads metadata, documents and
        /// history. It always ends by clearing the busy flags, re-reading the list and reopening
        /// the gate.
        /// </summary>
        public async Task RefreshData(bool fullSync, bool getTransferedHistoricData = false)
        {
            if (allowSync)
            {
                if (fullSync)
                {
                    // The sync time is recorded at the start of a full sync, before anything is
                    // known about whether it succeeds.
                    DataStructure.lastSyncWithOnline = DateTime.Now;
                }
                this.allowSync = false;
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = true;
                App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading = true;
                if (fullSync)
                {
                    // Show downloading android page.
                    App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = true;
                }
                else
                {
                    App.ExpensesFolder.startPageMessageInfo.ShowBusyScreenNoProcessIndicator = true;
                }
                // The validation flag is cleared before verifying, so VerifyStoredLoginCredentials
                // starts from a clean state.
                DataStructure.ClearLoginValidationIsNeeded();
                await App.ExpensesFolder.VerifyStoredLoginCredentials(true);
                // Code 0 means logged in. Codes 1 and 2 set the "NotLoggedIn" or "NoCompany"
                // message; code 1 does so only when historic data was not requested. Any other
                // code just falls through to the cleanup.
                int isLoggedIn = DataStructure.IsLoginToServiceErrorCode(true);
                if (isLoggedIn == 0)
                {
                    if (DataStructure.IsConnected)
                    {
                        // Not awaited, so the shared image download runs alongside the metadata
                        // request.
                        App.ExpensesFolder.LoadSharedStoargeImagesFromOnlineAsync();
                        // An empty result means success. "Connection Not Allowed" is reported as a
                        // connection error only when Wi-Fi is unavailable; with Wi-Fi available,
                        // the same text falls into the generic download-error message.
                        string metadataSync = await DataStructure.LoginServiceRequest(!fullSync, true);
                        if (metadataSync == "Connection Not Allowed" && !DataStructure.IsWifiAvailable)
                        {
                            App.ExpensesFolder.startPageMessageInfo.ConnectionNotAllowed = "Error";
                        }
                        else if (!string.IsNullOrEmpty(metadataSync))
                        {
                            string errorMessage = string.Format(Resx.DalrodexResources.NotPossibleToDownloadMetadata_Err, metadataSync);
                            App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata = errorMessage;
                        }
                        else
                        {
                            // A historic-data request loads only that data and signals completion
                            // through FinishDownloadingHistoricData, skipping the regular document
                            // download.
                            if (getTransferedHistoricData)
                            {
                                await App.ExpensesFolder.LoadRemindersFromOnlineAsync(true, false, true, false, false, "");
                                App.ExpensesFolder.expenseInfoPart.FinishDownloadingHistoricData = true;
                            }
                            else
                            {
                                if (fullSync)
                                {
                                    // Only a full sync reloads the page structure before documents
                                    // are fetched.
                                    await DataStructure.LoadPageDatastructureAsync();
                                }
                                App.ExpensesFolder.ClearReminderJustTreated();
                                int noOfReminders = await App.ExpensesFolder.LoadRemindersFromOnlineAsync(true, false, false, false, false, "");
                                // A result of -1 from the first load skips the rest of the
                                // download. Otherwise the counts are summed; for example, 3 + 2
                                // gives 5, reported as "5". A total of 0 leaves
                                // NoOfExpensesDownloaded unchanged.
                                if (noOfReminders != -1)
                                {
                                    noOfReminders += await App.ExpensesFolder.LoadRemindersFromOnlineAsync(false, false, false, false, false, "");
                                    await App.ExpensesFolder.MoveRemindersNotSyncedToSent();
                                    await App.ExpensesFolder.GetHistoryDataFromOnline();

                                    if (noOfReminders > 0)
                                    {
                                        App.ExpensesFolder.expenseInfoPart.NoOfExpensesDownloaded = noOfReminders.ToString();
                                    }

                                    if (fullSync && !getTransferedHistoricData)
                                    {
                                        // After a full sync the settings are saved and the upload
                                        // is started without awaiting it.
                                        await DataStructure.SaveDalrodexRegSettings();
                                        // Call upload data.
                                        App.ExpensesFolder.UploadExpensesAsync();
                                    }
                                }
                            }
                        }
                    }
                    else
                        App.ExpensesFolder.startPageMessageInfo.ConnectionNotAllowed = "Error";
                }
                else
                {
                    switch (isLoggedIn)
                    {
                        case 1:
                            if (!getTransferedHistoricData)
                                App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NotLoggedIn";
                            break;
                        case 2:
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NoCompany";
                            break;
                    }
                }
                // Runs on every outcome, success or failure, so the busy flags and the gate are
                // always restored before the list is re-read.
                App.ExpensesFolder.expenseInfoPart.SyncInfo = "";

                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading = false;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreenNoProcessIndicator = false;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = false;
                await this.ReReadDocumentList();
                this.allowSync = true;
            }
        }


        /// <summary>
        /// Closes swipe menus first. A tap while the filter popup is open only closes the popup.
        /// Taps are ignored during refresh, for null, and for section headers. For an incoming
        /// file, an expense or an allowed mileage toggles attachment selection, and a settlement
        /// opens its own list for picking. Anything else opens the document, including a mileage
        /// when mileage attachments are not allowed.
        /// </summary>
        public async Task ListItemClicked(Expense expense)
        {
            this.CloseAllSwipeMenus();
            if (filterPopupWindow.IsVisible)
            {
                this.SetListFilterPopupVisibility(false, true);
            }
            else if (!this.DocumentListView.IsRefreshing && expense != null && expense.IsListSectionBox == 0)
            {
                if (this.SelectionForIncomingFile && (expense.IsExpense || (expense.IsMileage && DataStructure.AllowMileageAttachment)))
                {
                    if (await this._IncomingFileSelectedPage.QuickImageAndExpenseMatch(expense))
                    {
                        // Passes the negation of the current flag, so each accepted tap toggles
                        // the selection.
                        App.ExpensesFolder.SetSelectedExpense(expense.Filename, !expense.ExpenseSelected, true);
                        await this._IncomingFileSelectedPage.UpdateSelection();
                        await this._IncomingFileSelectedPage.SetAttachment();
                    }
                }
                else if (this.SelectionForIncomingFile && expense.IsSettlement)
                {
                    // The incoming-file page is handed on so the settlement list can complete the
                    // attachment itself.
                    await this.Navigation.PushAsync(new Pages.SettlementListPage(expense.Description, expense, true, true) {_IncomingFileSelectedPage = this._IncomingFileSelectedPage }, true);
                }
                else
                {
                    await this.OpenExpense(expense);
                }
            }
        }

        /// <summary>
        /// Resets the scroll counter, then routes the tap like ListItemClicked does, and always
        /// clears SelectedItem afterwards.
        /// </summary>
        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            this.noOfScrollsBeforeButtonIsVisible = 0;
            if (this.filterPopupWindow.IsVisible)
            {
                this.SetListFilterPopupVisibility(false, true);
            }
            else if (!this.DocumentListView.IsRefreshing)
            {
                if (e.Item != null)
                {
                    Expense expense = (Expense)e.Item;
                    await ListItemClicked(expense);
                }
            }
            // Deselect the item.
            if (this.DocumentListView != null)
            {
                this.DocumentListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Recomputes the list height minus extraHeight. Unlike setup, it always subtracts
        /// OptionbarHeight and places the list under the bar's ActionBarHeight in both modes. With
        /// the setup example, an extraHeight of 100 gives 500.
        /// </summary>
        public async Task UpdateListHeight(double extraHeight)
        {
            double actionBarHeight = this.SelectionForIncomingFile ? 0.0 : (HelperConstants.ActionBarHeight + 20.0);
            double scrollListHeight = App.PageHeight - HelperConstants.CompanyBarHeight - actionBarHeight - HelperConstants.OptionbarHeight - extraHeight;
            AbsoluteLayout.SetLayoutBounds(this.DocumentListView, new Rect(0, this.actionListBar.ActionBarHeight, App.PageWidth, scrollListHeight));
        }

        /// <summary>
        /// Checks run in order and the first match wins. Sent unreconciled documents, settlements
        /// pending pre-approval, bank transactions with status 3, and documents with status 1 are
        /// refused with a message. Everything else asks for confirmation and is then either deleted
        /// locally or marked with status 10 and uploaded.
        /// </summary>
        public async Task DeleteExpense(Expense expense)
        {
            if (expense.ExpenseStatus == 4 && !expense.IsReconciled)
            {
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.Document_DeleteSentDocument_Err, Resx.DalrodexResources.Message_OK);
            }
            else if (expense.IsSettlement && expense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
            {
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.Settlement_CannotDeletePendingPreApprovalSettlement_Err, Resx.DalrodexResources.Message_OK);
            }
            else if (expense.IsSettlement)
            {
                // The history wording is used for status 4, 7 or 8 only when history is not kept
                // online.
                string s = (expense.ExpenseStatus == 4 ||
                           expense.ExpenseStatus == 7 ||
                           expense.ExpenseStatus == 8)
                           && !DataStructure.HistoryInOnlineEnabled
                           ? Resx.DalrodexResources.DeleteHistorySettlement_Confirm
                           : Resx.DalrodexResources.DeleteSettlement_Confirm;
                if (await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, s, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No))
                {
                    // Re-checks membership after the awaited dialog, since the list may have
                    // changed while the dialog was open.
                    if (App.ExpensesFolder.Expenses.Contains(expense))
                    {
                        await App.ExpensesFolder.DeleteSettlementItems(expense);
                        // Settlements with status 4 or 7 are deleted locally along with their
                        // attachment files. Any other status, including 8, is marked for deletion
                        // and uploaded. settlementDelete makes the later upload-status event
                        // re-read the list.
                        if (expense.ExpenseStatus == 4 || expense.ExpenseStatus == 7)
                        {
                            await expense.DeleteAsync(); // Will delete it from the local database.
                            App.ExpensesFolder.RemoveExpense(expense);
                            foreach (string fileName in expense.imageList)
                            {
                                await DataStructure.DeleteAttachmentFileAsync(fileName);
                            }
                        }
                        else
                        {
                            this.settlementDelete = true;
                            int expenseStatusBefore = expense.ExpenseStatus;
                            expense.ExpenseStatus = 10; // Mark the document to be deleted.
                            // Not awaited, so the group move and the upload can start before the
                            // local save finishes.
                            expense.SaveLocalAsync();
                            await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
                            App.ExpensesFolder.UploadExpensesAsync();
                        }
                        App.ExpensesFolder.UpdateSectionNumbers();
                        this.DocumentListView.ScrollTo(item: this.scrollingIndex, position: ScrollToPosition.Start, animated: true);
                    }
                }
            }
            else if (expense.BankTransaction && expense.ExpenseStatus == 3)
            {
                string pageTitle = expense.IsMileage ? Resx.DalrodexResources.PageTitle_Mileage : Resx.DalrodexResources.ExpensePageTitle;
                await this.parentPage.DisplayAlert(pageTitle, Resx.DalrodexResources.ExpensePage_CannotDeleteExpenseFromBank, Resx.DalrodexResources.Message_OK);
            }
            else if (expense.ExpenseStatus == 1)
            {
                string pageTitle = expense.IsMileage ? Resx.DalrodexResources.PageTitle_Mileage : Resx.DalrodexResources.ExpensePageTitle;
                await this.parentPage.DisplayAlert(pageTitle, Resx.DalrodexResources.Document_DeleteDocumentWhileSynchronizing, Resx.DalrodexResources.Message_OK);
            }
            else
            {
                // Kind precedence is mileage, then per diem, then expense, for both the title and
                // the confirmation text.
                string pageTitle = expense.IsMileage ? Resx.DalrodexResources.PageTitle_Mileage : expense.IsPerDiem ? Resx.DalrodexResources.PageTitle_PerDiem : Resx.DalrodexResources.ExpensePageTitle;
                string confirmMessage = expense.IsMileage ? Resx.DalrodexResources.DeleteMileage_Confirm : expense.IsPerDiem ? Resx.DalrodexResources.DeletePerDiem_Confirm : Resx.DalrodexResources.DeleteExpense_Confirm;
                if ((expense.ExpenseStatus == 4 || expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8)
                    && !DataStructure.HistoryInOnlineEnabled)
                {
                    pageTitle = expense.IsMileage ? Resx.DalrodexResources.PageTitle_Mileage : expense.IsPerDiem ? Resx.DalrodexResources.PageTitle_PerDiem : Resx.DalrodexResources.ExpensePageTitle;
                    confirmMessage = expense.IsMileage ? Resx.DalrodexResources.DeleteHistoryMileage_Confirm : expense.IsPerDiem ? Resx.DalrodexResources.DeleteHistoryPerDiem_Confirm : Resx.DalrodexResources.DeleteHistoryExpense_Confirm;
                }
                if (await this.parentPage.DisplayAlert(pageTitle, confirmMessage, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No))
                {
                    if (App.ExpensesFolder.Expenses.Contains(expense))
                    {
                        // API version 1 always deletes locally. Version 2 deletes locally only for
                        // history documents when history is not online, and otherwise marks the
                        // document with status 10 and uploads it.
                        if (DataStructure.DalrodexApiVersion == 1)
                        {   // Version 1
                            await expense.DeleteAsync(); // Will delete it from the local database.
                            App.ExpensesFolder.RemoveExpense(expense);
                            foreach (string fileName in expense.imageList)
                            {
                                await DataStructure.DeleteAttachmentFileAsync(fileName);
                            }
                        }
                        else
                        {   // Version 2
                            if (expense.IsSettlement)
                            {
                                await App.ExpensesFolder.DeleteSettlementItems(expense);
                            }
                            if ((expense.ExpenseStatus == 4 || expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8)
                                && !DataStructure.HistoryInOnlineEnabled)
                            {
                                await expense.DeleteAsync(); // Will delete it from the local database.
                                App.ExpensesFolder.RemoveExpense(expense);
                                foreach (string fileName in expense.imageList)
                                {
                                    await DataStructure.DeleteAttachmentFileAsync(fileName);
                                }
                                // After a local history delete, the background message appears
                                // once no history documents remain.
                                _MainPageTemplate.ShowBackgroundMessage = !App.ExpensesFolder.AnyHistoryDocuments;
                                _MainPageTemplate.BackgroundMessage = App.ExpensesFolder.AnyHistoryDocuments ? string.Empty : Resx.DalrodexResources.HistoryDocumentList_InfoMessage_Text;
                            }
                            else
                            {
                                int expenseStatusBefore = expense.ExpenseStatus;
                                expense.ExpenseStatus = 10; // Mark the document to be deleted.
                                expense.SaveLocalAsync();
                                await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);

                                // After marking for deletion, the open-list message appears once
                                // no open documents or settlements remain.
                                _MainPageTemplate.ShowBackgroundMessage = !App.ExpensesFolder.AnyOpenDocumentsIncludeSettlements;
                                _MainPageTemplate.BackgroundMessage = App.ExpensesFolder.AnyOpenDocumentsIncludeSettlements ? string.Empty : Resx.DalrodexResources.OpenDocumentList_InfoMessage_Text;

                                App.ExpensesFolder.UploadExpensesAsync();
                            }
                        }
                        App.ExpensesFolder.UpdateSectionNumbers();
                        this.DocumentListView.ScrollTo(item: this.scrollingIndex, position: ScrollToPosition.Start, animated: true);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when no main page template is attached.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            if (this._MainPageTemplate is not null)
            {
                this._MainPageTemplate.IsBusy(isBusy, true);
            }
        }

        /// <summary>
        /// Removes every sent header and every status 4 item. The index advances only when nothing
        /// was removed, so the item that shifts into the slot is checked too. For example, [A, S1,
        /// S2, B] removes S1 and then S2 at index 1, leaving [A, B].
        /// </summary>
        private void RemoveSentItemsFromList()
        {
            bool isSent = false;
            int i = 0;
            int maxIndex = App.ExpensesFolder.Expenses.Count;
            while (i < maxIndex)
            {
                if (App.ExpensesFolder.Expenses[i].IsListSectionBox == 1 ||
                    App.ExpensesFolder.Expenses[i].ExpenseStatus == 4)
                {
                    isSent = true;
                    App.ExpensesFolder.Expenses.RemoveAt(i);
                    maxIndex--;
                }
                else
                {
                    isSent = false;
                }

                if (!isSent)
                {
                    i += 1;
                }
            }
            // Clears the sent-history paging marker, since the document it pointed at is no longer
            // in the list.
            App.ExpensesFolder.LastHistoryDocument_Sent = null;
        }

        /// <summary>
        /// An empty id shows an alert without awaiting it and returns. An id that does not parse
        /// leaves the Guid empty and nothing happens. Out-of-range documents need the user's
        /// confirmation. Any failure inside, including no document with that id, is swallowed
        /// silently.
        /// </summary>
        public async Task MoveDocumentToSettlement(string documentId, Expense distanceSettlement)
        {
            if (string.IsNullOrEmpty(documentId))
            {
                parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, "The document do is not syncronized with online.", Resx.DalrodexResources.Message_OK);
                return;
            }
            Guid docId = Guid.Empty;
            try
            {
                docId = Guid.Parse(documentId);
            }
            catch { }
            if (docId != Guid.Empty)
            {
                try
                {
                    Expense expense = App.ExpensesFolder.Expenses.First(x => x.ExpenseId == docId);
                    if (expense is not null)
                    {
                        bool moveDocument = true;
                        if (!App.ExpensesFolder.DocumentWihtinSettlementRange(expense, distanceSettlement))
                        {
                            moveDocument = await parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.Settlement_DocumentNotInRange_Confirm, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
                        }
                        if (moveDocument)
                        {
                            // Change selected to Moved
                            Dictionary<Guid, int> items = new Dictionary<Guid, int>
                            {
                                { expense.ExpenseId, expense.RegistrationType }
                            };

                            await App.ExpensesFolder.MoveSelectedDocumentsToSettlement(distanceSettlement, items, distanceSettlement.ExpenseId, distanceSettlement.DocumentVersionNo);
                            await App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
                            App.ExpensesFolder.RemoveExpenseFromListView(expense);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Detaches the scroll and visibility handlers while rows are removed and inserted, then
        /// reattaches each once at the end. Headers of type 2 swap the approved block for the sent
        /// elements; headers of type 1 collapse or expand their own block.
        /// </summary>
        public async Task ExpandCollapseSectionHeader(Expense expense)
        {
            this.SetBusy(true);
            // So no calls is made ScrollToPosition that throws exceptions.
            this.DocumentListView.Scrolled -= DocumentListView_Scrolled;
            this.DocumentListView.ItemDisappearing -= DocumentListView_ItemDisappearing;
            this.DocumentListView.ItemAppearing -= DocumentListView_ItemAppearing;

            if (expense != null)
            {
                if (expense.IsListSectionBox == 2)
                {
                    if (App.ExpensesFolder.Expenses.Count > 2)
                    {
                        this.DocumentListView.ScrollTo(item: App.ExpensesFolder.Expenses[2], position: ScrollToPosition.Start, animated: false);
                        await Task.Delay(500);
                    }
                    this.DocumentListView.SelectedItem = null;
                    // Stays -1 when no header of this kind is in the list.
                    int indexForSectionBox = -1;
                    int i = 0;
                    foreach (Expense exp in App.ExpensesFolder.Expenses)
                    {
                        if (exp.IsListSectionBox == 2)
                        {
                            indexForSectionBox = i;
                            break;
                        }
                        i++;
                    }
                    if (expense.ListSectionBoxExpanded)
                    {
                        expense.ListSectionBoxExpanded = false;

                        // The block size is the count of all status 7 or 8 items in the list.
                        int noOfElements = 0;
                        foreach (Expense exp in App.ExpensesFolder.Expenses)
                        {
                            if (exp.ExpenseStatus == 7 || exp.ExpenseStatus == 8)
                            {
                                noOfElements += 1;
                            }
                        }
                        // remove all elements.
                        if (indexForSectionBox + noOfElements < App.ExpensesFolder.Expenses.Count)
                        {
                            for (int j = (indexForSectionBox + noOfElements); j > indexForSectionBox; j--)
                            {
                                App.ExpensesFolder.Expenses.RemoveAt(j);
                            }
                            App.ExpensesFolder.AddSentElementsToList(2, true, true);
                        }

                        await Task.Delay(200);
                        if (App.ExpensesFolder.Expenses.Count > 2)
                        {
                            this.DocumentListView.ScrollTo(item: App.ExpensesFolder.Expenses[1], position: ScrollToPosition.Start, animated: false);
                            await Task.Delay(500);
                        }
                    }
                    else
                    {
                        expense.ListSectionBoxExpanded = true;
                        App.ExpensesFolder.AddApprovedElementsToList(indexForSectionBox);

                        // Expanding the approved block drops the sent rows, so only one of the two
                        // blocks is shown at a time.
                        this.RemoveSentItemsFromList();

                        await Task.Delay(200);
                        if (App.ExpensesFolder.Expenses.Count > 2)
                        {
                            this.DocumentListView.ScrollTo(item: App.ExpensesFolder.Expenses[1], position: ScrollToPosition.Start, animated: false);
                            await Task.Delay(500);
                        }
                    }
                    // The header flag and the section references are refreshed after the list has
                    // been rewritten.
                    this.UpdateApprovedListHeaderSection(expense.ListSectionBoxExpanded);
                    this.UpdateHeaderSections();
                }
                else if (expense.IsListSectionBox == 1)
                {
                    this.DocumentListView.SelectedItem = null;
                    int indexForSectionBox = -1;
                    int i = 0;
                    foreach (Expense exp in App.ExpensesFolder.Expenses)
                    {
                        if (exp.IsListSectionBox == 1)
                        {
                            indexForSectionBox = i;
                            break;
                        }
                        i++;
                    }
                    if (expense.ListSectionBoxExpanded)
                    {
                        expense.ListSectionBoxExpanded = false;

                        // The sent block uses the header's own element count rather than counting
                        // statuses.
                        int noOfElements = expense.NoOfElementsInSection;
                        // remove all elements.
                        if (indexForSectionBox + noOfElements < App.ExpensesFolder.Expenses.Count)
                        {
                            for (int j = (indexForSectionBox + noOfElements); j > indexForSectionBox; j--)
                                App.ExpensesFolder.Expenses.RemoveAt(j);
                        }
                    }
                    else
                    {
                        expense.ListSectionBoxExpanded = true;
                        App.ExpensesFolder.AddSentElementsToList(indexForSectionBox);

                    }
                }
            }

            // Each handler was detached once at the start, so reattaching here leaves one
            // subscription of each.
            this.DocumentListView.Scrolled += DocumentListView_Scrolled;
            this.DocumentListView.ItemDisappearing += DocumentListView_ItemDisappearing;
            this.DocumentListView.ItemAppearing += DocumentListView_ItemAppearing;
            this.SetBusy(false);
        }

        /// <summary>
        /// Checks run in order: settlements need the feature enabled; metadata must come from the
        /// service or the company cache, unless the document comes from a push notification; no
        /// field name may be duplicated; and fields must exist for the registration type. Statuses
        /// 0, 3, 4, 7, 8 and 19 then open directly. An offline, incomplete status 1 document is
        /// pulled back from the upload queue first. Anything else gets a "synchronization not
        /// complete" message.
        /// </summary>
        public async Task OpenExpense(Expense expense, bool isPushNotificationDocument = false)
        {
            if (expense.IsSettlement && !DataStructure.SettlementEnabled)
            {
                await parentPage.DisplayAlert(Resx.DalrodexResources.ErrorMessageTitle, Resx.DalrodexResources.Settlement_NotEnabled_Err, Resx.DalrodexResources.Message_OK);
            }
            else if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid) && !isPushNotificationDocument)
            {
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.NoMetadataForExpense_Err, Resx.DalrodexResources.Message_OK);
            }
            else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
            {
                this.DocumentListView.SelectedItem = null;
                string errorMessage = string.Format(Resx.DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, errorMessage, Resx.DalrodexResources.Message_OK);
            }
            else if (!DataStructure.HavePageFields(expense.RegistrationType))
            {
                this.DocumentListView.SelectedItem = null;
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ErrorMessageTitle, Resx.DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, Resx.DalrodexResources.Message_OK);
            }
            else if (expense.ExpenseStatus == 3
                || expense.ExpenseStatus == 4
                || expense.ExpenseStatus == 8
                || expense.ExpenseStatus == 0
                || expense.ExpenseStatus == 19
                || expense.ExpenseStatus == 7)
            {
                // Pinned values are loaded before the page is built, with the busy indicator
                // covering both steps.
                SetBusy(true);
                await expense.LoadPinnedValuesAsync();
                this.DocumentListView.SelectedItem = null;
                Pages.DocumentPage expensePage = new Pages.DocumentPage(expense, false);
                await this.Navigation.PushAsync(expensePage, true);
                SetBusy(false);
            }
            else if (!DataStructure.IsConnected && expense.ExpenseStatus == 1 && !DataStructure.IsApiVersion1 && !expense.DocumentCompleted)
            {
                // When the document cannot be taken out of the upload queue, nothing happens and
                // no message is shown.
                if (await App.ExpensesFolder.RemoveDocumentFromUploadQueue(expense, false))
                {
                    await expense.LoadLocalAsync();
                    await expense.LoadPinnedValuesAsync();
                    // Returns the document to status 3 and sets allocation status 3 before saving
                    // and reinserting it, so it is listed again as editable.
                    expense.ExpenseStatus = 3;
                    expense.SetAllocationStatus(3);
                    await expense.SaveLocalAsync();
                    await App.ExpensesFolder.InsertExpense(expense, true);
                    this.DocumentListView.SelectedItem = null;
                    Pages.DocumentPage expensePage = new Pages.DocumentPage(expense, false);
                    await this.Navigation.PushAsync(expensePage, true);
                }
            }
            else
            {
                this.DocumentListView.SelectedItem = null;
                await this.parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.ExpenseList_SynchronizationNotComplete_Msg, Resx.DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Toggles reconciliation and clears the dot image, the reconciled image and the action
        /// text. Nothing is saved here, and the method itself is synchronous.
        /// </summary>
        public void ReconcileDocumentAsync(Expense expense)
        {

            // Toggle reconciled status
            expense.IsReconciled = !expense.IsReconciled;
            expense.DocumentJustAddedDot = ImageSource.FromFile("empty.png");
            expense.DocumentIsReconciledImageSource = null;
            expense.ReconcileLineActionDescription = null;
        }

        /// <summary>
        /// Only "OK" and "DOC-COULD-NOT-OPEN" are recognised; any other server response shows the
        /// generic error. On success the document is unreconciled, saved, opened, and the main
        /// template switches to the Open tab.
        /// </summary>
        public async Task ReopenDocument(Expense expense)
        {
            if (await parentPage.DisplayAlert(Resx.DalrodexResources.ReOpenDocument_Title_Confirm, Resx.DalrodexResources.ReOpenDocument_ConfirmMessage, Resx.DalrodexResources.MessageConfirm_Continue, Resx.DalrodexResources.MessageConfirm_Cancel))
            {
                SetBusy(true);

                string response = await App.ExpensesFolder.ReopenHistoryDocument(expense);
                if (response == "OK")
                {
                    expense.IsReconciled = false;
                    await expense.SaveLocalAsync();
                    await OpenExpense(expense);
                    _MainPageTemplate.SetButtomActionIndex(ActionBarPageEnum.Open, false);
                }
                else if (response == "DOC-COULD-NOT-OPEN")
                {
                    expense.AllowReOpen = false;
                    await expense.SaveLocalAsync();
                    // Call remove and add elements to force an event on the xaml page to disable the button.
                    this.DocumentListView.ItemsSource = null;
                    this.DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;
                    await parentPage.DisplayAlert(Resx.DalrodexResources.ReOpenDocument_Title_Confirm, Resx.DalrodexResources.ReOpenDocument_NotEditable_Err, Resx.DalrodexResources.Message_OK);
                }
                else
                {
                    await parentPage.DisplayAlert(Resx.DalrodexResources.ReOpenDocument_Title_Confirm, Resx.DalrodexResources.ReOpenDocument_CannotOpenDocument_Err, Resx.DalrodexResources.Message_OK);
                }

                SetBusy(false);
            }
        }

        /// <summary>
        /// Acts only on status 3 or 0. A settlement first needs confirmation and a clean settlement
        /// check, where code 5 asks the user instead of blocking. Then the document check blocks
        /// sending, except codes 18 and 19, which ask. For example, a settlement confirmed, check 5
        /// accepted and document check 0 is sent.
        /// </summary>
        public async Task SendExpense(Expense expense)
        {
            if (expense.ExpenseStatus == 3
                || expense.ExpenseStatus == 0)
            {
                bool sendExpense = true;
                int submitStatusCode = 0;

                if (expense.IsSettlement)
                {
                    sendExpense = await parentPage.DisplayAlert(Resx.DalrodexResources.ExpensePageTitle, Resx.DalrodexResources.Settlement_Complete_Confirm, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
                    if (sendExpense)
                    {
                        submitStatusCode = await App.ExpensesFolder.SettlementStatusAreAllFine(expense);
                        if (submitStatusCode != 0)
                        {
                            sendExpense = false;
                            string message = App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode);
                            if (submitStatusCode == 5)
                            {
                                sendExpense = await parentPage.DisplayAlert(Resx.DalrodexResources.ExpensePageTitle, message, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
                            }
                            else
                            {
                                await parentPage.DisplayAlert(Resx.DalrodexResources.ExpensePageTitle, message, Resx.DalrodexResources.Message_OK);
                            }
                        }
                    }
                }

                // This check runs only while the document is still to be sent, so a declined or
                // rejected settlement is not submitted.
                submitStatusCode = sendExpense ? await App.ExpensesFolder.DocumentStatusIsFine(expense) : 0;
                if (submitStatusCode != 0)
                {
                    sendExpense = false;
                    double lineDifference = 0.0;
                    // For code 16 the allocation line difference is calculated, and a non-zero
                    // difference selects the message overload that includes it.
                    if (submitStatusCode == 16)
                    {
                        lineDifference = expense.AlloctionLinesDifference();
                    }
                    string message = lineDifference != 0.0 ? App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode, lineDifference) : App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode);

                    if (submitStatusCode == 18 || submitStatusCode == 19)
                    {
                        sendExpense = await parentPage.DisplayAlert(Resx.DalrodexResources.ExpensePageTitle, message, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
                    }
                    else
                    {
                        await parentPage.DisplayAlert(Resx.DalrodexResources.ExpensePageTitle, message, Resx.DalrodexResources.Message_OK);
                    }
                }

                if (sendExpense)
                {
                    // Save the expense before uploading
                    expense.DocumentCompleted = true;
                    int expenseStatusBefore = expense.ExpenseStatus;
                    // Completion flag and status are set and saved before the group move, so the
                    // document is stored locally as waiting before the unawaited upload starts.
                    expense.ExpenseStatus = 1; // Waiting for synchronization.
                    await expense.SaveLocalAsync();
                    await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
                    App.ExpensesFolder.UploadExpensesAsync();
                }
            }
        }
    }
}
