/*
 * Builds the main screen as an absolute layout that places a background, top bar, action rows,
 * document list, company picker, bottom action bar and busy overlay at fixed page coordinates, in
 * one of two arrangements chosen by the burger-menu flag. The constructor creates every child in
 * InitializeMainPage and then positions and adds them in SetupMainPage, so the add order sets
 * which controls draw above others. The tabPage field is written by ShowPageContent and read by
 * IsBusy, SetBackgroundInfoMessage and SetCompanyListVisibility to decide what to show. Action
 * rows added through AddAction start hidden, are shown through SetActionRowEnabled, and
 * AdjustActionPos re-centers them after each change. Document loading, push-notification routing
 * and historic-data copy progress are passed on to App.ExpensesFolder, the document list control
 * and a progress window created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using ZennoRa.Interface;
using ZennoRa.Pages;
using ZennoRa.Resx;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// Page body shared by the start page and the burger menu page; all children are positioned in
    /// absolute page coordinates taken from App.PageWidth and App.PageHeight.
    /// </summary>
    public class MainPageTemplate : AbsoluteLayout
    {
        #region Public Variables
        /// <summary>
        /// Set only when the parent page is a StartPage; otherwise it stays null, so
        /// OpenPinCodePage and the push-notification alert branch do nothing.
        /// </summary>
        public StartPage startPage;
        #endregion

        #region Private Variables
        private BoxView backgroundBox;
        private Label infoMessageLabel;
        private StackLayout actionLayout;
        private OpenElementsList openElementsList;
        private ProductVersionInfo productVersionInfoStack;
        private BurgerMenuItemsLayout burgerMenuItemsStack;
        private UserInfoControl userInfoLayout;
        /// <summary>
        /// Counts rows added through AddAction; the NumberOfActionRows setter overwrites it and
        /// also rebuilds the action column.
        /// </summary>
        private int actionRowIndex = 0;
        /// <summary>
        /// Current view: 0 is the open document list, 1 the action rows and 2 the history list.
        /// Non-burger pages start at 1 (set in InitializeMainPage).
        /// </summary>
        private int tabPage = 0;
        private AbsoluteLayout companySelectLayout;
        private CompanyListView companyList;
        /// <summary>
        /// Backing flag for the company picker; changed only through CompanyListVisible and
        /// ToggleCompanyList, which then apply it in SetCompanyListVisibility.
        /// </summary>
        private bool companyListIsVisible = false;
        private BusyOverlay busyOverlay;
        private ScrollView burgerMenuScrollView;
        private MessageDialog messageDialog;
        private StackLayout messageDialogStackLayout;
        private TransportHistoricData historicDataTransportWindow;
        /// <summary>
        /// Must be set before InitializeActionLayout runs, because the action column and the
        /// two-action rows copy it as their spacing when they are created.
        /// </summary>
        private int actionSpacing = 0;

        #endregion

        #region Public Property

        private bool IsBurgerMenu { get; set; }
        /// <summary>
        /// Passes straight through to infoMessageLabel, which exists once the constructor has
        /// finished.
        /// </summary>
        public string BackgroundMessage
        {
            set { infoMessageLabel.Text = value; }
            get { return infoMessageLabel.Text; }
        }

        public bool ShowBackgroundMessage
        {
            set { infoMessageLabel.IsVisible = value; }
            get { return infoMessageLabel.IsVisible; }
        }

        public bool CompanyListIsVisible
        {
            get { return companyListIsVisible; }
        }

        public bool AllowAnimateLeftButtonAction { get; set; }

        public BurgerMenuPage _BurgerMenuPage { get; set; }

        public bool OneActionLayout { get; set; }
        public double OneSizeCircleActionDiameter
        {
            get
            {
                return HelperConstants.OneSizeCircleActionDiameter;
            }
        }
        #endregion

        #region Public Controls and Layouts

        public CompanySelectTopBar TopBar { get; set; }

        public ActionMainBar ButtonActionBar { get; set; }
        #endregion

        #region Page Layout Constructor
        /// <summary>
        /// The parent page is checked against both page types, so at most one of startPage and
        /// _BurgerMenuPage is set. The steps must stay in this order: spacing first, then control
        /// creation, then SetupMainPage, which reads every control that InitializeMainPage creates.
        /// </summary>
        public MainPageTemplate(Page parentPage, bool isBurgerMenu = false)
        {
            if (parentPage is StartPage)
            {
                startPage = parentPage as StartPage;
            }

            if (parentPage is BurgerMenuPage)
            {
                _BurgerMenuPage = parentPage as BurgerMenuPage;
            }

            actionSpacing = DeviceInfo.Platform == DevicePlatform.iOS ? 20 : 15;
            IsBurgerMenu = isBurgerMenu;
            InitializeMainPage(parentPage);
            SetupMainPage();
        }

        ~MainPageTemplate()
        {

        }

        /// <summary>
        /// Re-hosts the current dialog in a fresh stack and adds it as the newest child, so it
        /// draws above everything added before it. InitializeMessageStackLayout first removes the
        /// previous host, so only one host is ever in Children. The host's top is placed 100 above
        /// the vertical middle. Does nothing until UpdateMessageBoxMessage has created a dialog.
        /// </summary>
        private void RePositionMessageControl()
        {
            if (messageDialog != null)
            {
                InitializeMessageStackLayout();
                messageDialogStackLayout.Children.Add(messageDialog);
                AbsoluteLayout.SetLayoutBounds(messageDialogStackLayout, new Rect(0, App.PageHeight / 2 - 100, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(messageDialogStackLayout);
            }
        }

        /// <summary>
        /// Re-centers the action column vertically after rows are added or shown. It also re-hosts
        /// the message dialog so the dialog stays above the column.
        /// </summary>
        public void AdjustActionPos()
        {
            if (OneActionLayout == true)
            {
                // Single-action mode centers one circle. With a diameter of 100 and a page width
                // of 400, x = 200 - 50 = 150, and the top sits 55 above the vertical middle.
                double actionHeight = OneSizeCircleActionDiameter / 2 + 5;
                double actionWidth = App.PageWidth / 2 - OneSizeCircleActionDiameter / 2;

                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rect(actionWidth, App.PageHeight / 2 - actionHeight, App.PageWidth - 50, OneSizeCircleActionDiameter));
            }
            else
            {
                // Only visible rows count. Rows from AddAction start hidden, so before any
                // SetActionRowEnabled(..., true) the count is 0 and the height below comes out as
                // -actionSpacing.
                int visibleActions = 0;
                foreach (IView actionItem in actionLayout.Children)
                {
                    if (actionItem.Visibility == Visibility.Visible)
                    {
                        visibleActions++;
                    }
                }
                // Height is 72 per row plus spacing between rows. For example, 3 rows on Android
                // give 3*72 + 2*15 = 246, and on a non-notch phone the top is PageHeight/2 - (123
                // + 20).
                double stackHieght = (double)(visibleActions * 72 + ((visibleActions - 1) * actionSpacing));
                double actionHeight = stackHieght / 2 + (App.IsNotchPhone ? 60 : 20);
                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rect(25, App.PageHeight / 2 - actionHeight, App.PageWidth - 50, stackHieght));
            }
            RePositionMessageControl();
        }

        /// <summary>
        /// Positions and adds the controls created by InitializeMainPage. Later adds draw above
        /// earlier ones, and busyOverlay is added last in both branches so it can cover the whole
        /// page.
        /// </summary>
        private void SetupMainPage()
        {

            if (IsBurgerMenu)
            {
                // The scroll height leaves room for the top bar, the bottom action bar, a 20
                // margin and the 55 strip that userInfoLayout takes just above the action bar.
                burgerMenuScrollView.HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight - HelperConstants.ActionBarHeight - 20 - 55;
                burgerMenuScrollView.WidthRequest = App.PageWidth;
                burgerMenuScrollView.Padding = new Thickness(0, 0, 0, 0);
                burgerMenuScrollView.Content = burgerMenuItemsStack;

                AbsoluteLayout.SetLayoutBounds(backgroundBox, new Rect(0, 0, App.PageWidth, App.PageHeight));
                AbsoluteLayout.SetLayoutBounds(TopBar, new Rect(0, 0, TopBar.WidthRequest, TopBar.HeightRequest));
                this.Children.Add(backgroundBox);
                this.Children.Add(TopBar);
                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rect(25, App.PageHeight / 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(openElementsList, new Rect(0, HelperConstants.CompanyBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(burgerMenuScrollView, new Rect(0, HelperConstants.CompanyBarHeight, App.PageWidth, AbsoluteLayout.AutoSize));
                this.Children.Add(actionLayout);
                this.Children.Add(openElementsList);

                this.Children.Add(burgerMenuScrollView);

                double platformStatusBarHeight = FileHelper.StatusBarHeight();
                // The bottom bar sits 10 above the page bottom minus the platform status bar. For
                // example, 800 - 60 - 10 - 24 = 706 for a 60 high bar and a 24 high status bar.
                double yPosActionBar = App.PageHeight - HelperConstants.ActionBarHeight - 10 - platformStatusBarHeight;
                
                AbsoluteLayout.SetLayoutBounds(ButtonActionBar, new Rect(0, yPosActionBar, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                // The user info strip sits 55 above the action bar, the same 55 that the scroll
                // view height leaves free.
                AbsoluteLayout.SetLayoutBounds(userInfoLayout, new Rect(0, yPosActionBar - 55, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(companySelectLayout, new Rect(0, HelperConstants.CompanyBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(ButtonActionBar);
                this.Children.Add(userInfoLayout);
                this.Children.Add(companySelectLayout);
                this.Children.Add(busyOverlay);
            }
            else
            {
                // Matches tabPage = 1 set in InitializeMainPage, so a non-burger page opens on the
                // action rows.
                ActiveMainView.ActiveButtonAction = 1;
                AbsoluteLayout.SetLayoutBounds(backgroundBox, new Rect(0, 0, App.PageWidth, App.PageHeight));
                AbsoluteLayout.SetLayoutBounds(TopBar, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(backgroundBox);
                this.Children.Add(TopBar);
                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rect(25, App.PageHeight / 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(infoMessageLabel, new Rect(0, HelperConstants.CompanyBarHeight + HelperConstants.OptionbarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(openElementsList, new Rect(0, HelperConstants.CompanyBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(actionLayout);
                this.Children.Add(infoMessageLabel);
                this.Children.Add(openElementsList);

                double platformStatusBarHeight = FileHelper.StatusBarHeight();
                double yPosActionBar = App.PageHeight - HelperConstants.ActionBarHeight - 10 - platformStatusBarHeight;
                AbsoluteLayout.SetLayoutBounds(ButtonActionBar, new Rect(0, yPosActionBar, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(companySelectLayout, new Rect(0, HelperConstants.CompanyBarHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // In this branch the overlay covers everything below the company bar; the burger
                // branch adds it without setting bounds here.
                AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, HelperConstants.CompanyBarHeight, App.PageWidth, App.PageHeight - HelperConstants.CompanyBarHeight));

                this.Children.Add(ButtonActionBar);
                this.Children.Add(companySelectLayout);
                // The dialog host is added before the overlay so the busy overlay still draws
                // above the dialog.
                RePositionMessageControl();
                this.Children.Add(busyOverlay);
            }
        }

        /// <summary>
        /// Creates all child controls. It does not add them to the layout; SetupMainPage does that
        /// afterwards.
        /// </summary>
        private void InitializeMainPage(Page parentPage)
        {
            if (IsBurgerMenu == false)
            {
                // Not awaited, so the constructor continues once the load reaches its first
                // pending await. LoadOpenDocuments checks openElementsList for null for this
                // reason.
                LoadOpenDocuments(0);
                tabPage = 1;
            };

            // Reads actionSpacing, which the constructor has already set.
            InitializeActionLayout();

            productVersionInfoStack = new ProductVersionInfo();
            infoMessageLabel = new Label
            {
                TextColor = Colors.Gray,
                WidthRequest = App.PageWidth,
                HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight - HelperConstants.ActionBarHeight - HelperConstants.OptionbarHeight,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                FontSize = 20,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = false,
                Padding = new Thickness(15, 0, 15, 0)
            };

            backgroundBox = new BoxView
            {
                WidthRequest = App.PageWidth,
                HeightRequest = App.PageHeight,
                Color = HelperConstants.ColorBackgroundColor
            };
            BackgroundColor = Colors.White;

            // Both bars get this template so they can call back into it, for example through
            // ShowPageContent or ToggleCompanyList.
            TopBar = new CompanySelectTopBar(this, IsBurgerMenu);
            ButtonActionBar = new ActionMainBar(this, IsBurgerMenu);
            openElementsList = new OpenElementsList(parentPage, false, IsBurgerMenu)
            {
                _MainPageTemplate = this
            };

            App.ExpensesFolder.expenseInfoPart.ReassignExpensesList = true;
            // Stays hidden until ShowPageContent shows page 0 or 2.
            openElementsList.IsVisible = false;

            companySelectLayout = new AbsoluteLayout
            {
                HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight,
                WidthRequest = App.PageWidth,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            companyList = new CompanyListView(this) { IsModalPage = false };

            userInfoLayout = new UserInfoControl();

            burgerMenuItemsStack = new BurgerMenuItemsLayout(this);
            burgerMenuItemsStack.IsVisible = IsBurgerMenu;
            burgerMenuScrollView = new ScrollView();
            burgerMenuScrollView.IsVisible = IsBurgerMenu;

            // The company list is shortened by 65 on notched iOS phones, by 15 on other iOS
            // devices, and by 0 elsewhere.
            double xOffset = DeviceInfo.Platform == DevicePlatform.iOS ? (App.IsNotchPhone ? 65 : 15) : 0;
            AbsoluteLayout.SetLayoutBounds(companyList, new Rect(0, 0, App.PageWidth, App.PageHeight - HelperConstants.CompanyBarHeight - xOffset));

            companySelectLayout.Children.Add(companyList);
            // Starts hidden because companyListIsVisible is false at construction.
            companySelectLayout.IsVisible = companyListIsVisible;

            // Creates the first empty dialog host. messageDialog is still null here, so nothing is
            // placed inside it yet.
            InitializeMessageStackLayout();

            busyOverlay = new BusyOverlay(true, true);
        }

        /// <summary>
        /// Removes the old host from Children if it is there, then always creates a new one. Any
        /// dialog inside the old host leaves the page with it.
        /// </summary>
        private void InitializeMessageStackLayout()
        {
            if (messageDialogStackLayout != null && this.Children.Contains(messageDialogStackLayout))
            {
                this.Children.Remove(messageDialogStackLayout);
            }

            messageDialogStackLayout = new StackLayout
            {
                Margin = new Thickness(0, 0, 30, 0),
                Padding = new Thickness(0),
                WidthRequest = App.PageWidth
            };
        }

        /// <summary>
        /// Replaces actionLayout with an empty column, so rows added earlier are dropped.
        /// NumberOfActionRows relies on this to rebuild the column.
        /// </summary>
        private void InitializeActionLayout()
        {
            actionLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = actionSpacing
            };
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds a new dialog on every call. The text depends on
        /// DataStructure.AllowMileageAttachment, and the dialog is then re-hosted on top of the
        /// page; the previous dialog goes away with its old host.
        /// </summary>
        public void UpdateMessageBoxMessage()
        {
            string messageBoxMessage = DataStructure.AllowMileageAttachment ? DalrodexResources.QuickExpenseMileageImage_Message: DalrodexResources.QuickExpenseImage_Message;
            messageDialog = new MessageDialog(
                DalrodexResources.QuickExpenseImage_Title,
                messageBoxMessage,
                DalrodexResources.Message_OK)
            {
                _MainPageTemplate = this
            };

            RePositionMessageControl();
        }

        /// <summary>
        /// No-op when the template is not hosted by a StartPage.
        /// </summary>
        public void OpenPinCodePage()
        {
            startPage?.LoginConfirmation();
        }

        /// <summary>
        /// No-op until UpdateMessageBoxMessage has created a dialog.
        /// </summary>
        public async void MessageDialogVisibility(bool isVisible)
        {
            if (messageDialog != null)
            {
                messageDialog.DialogVisibility(isVisible);
            }
        }
        public void SetNetworkConnectionStatus(bool isConnected)
        {
            TopBar.SetNetworkConnectionStatus(isConnected);
        }

        /// <summary>
        /// Non-burger pages only. It re-reads the status bar height, resizes the list, and moves
        /// the bottom bar with the same formula SetupMainPage uses.
        /// </summary>
        public void UpdateControlLayout()
        {
            if (ButtonActionBar != null && IsBurgerMenu == false)
            {
                double platformStatusBarHeight = FileHelper.StatusBarHeight();
                openElementsList.UpdateListHeight(platformStatusBarHeight);
                AbsoluteLayout.SetLayoutBounds(ButtonActionBar, new Rect(0, App.PageHeight - HelperConstants.ActionBarHeight - 10 - platformStatusBarHeight, ButtonActionBar.WidthRequest, ButtonActionBar.HeightRequest));
            }
        }

        /// <summary>
        /// Opens the notified document in place when it belongs to the signed-in session; otherwise
        /// it shows an alert on the start page naming the company and, where known, the user.
        /// </summary>
        public async Task OpenPushNotificationDocumentFromDocumentList(bool refreshData, Guid expenseId, Guid companyGuid, int notificationStatus, string documentOwnerId)
        {
            // An empty owner id means the document belongs to the app user.
            string ownerId = string.IsNullOrEmpty(documentOwnerId) ? DataStructure.AppUserId : documentOwnerId;
            // All three must hold: the service login check, the same company as
            // DataStructure.WebCompanyGuid, and the owner equal to DataStructure.SessionAppId. The
            // id comparisons ignore case through ToUpper.
            if (DataStructure.IsLoginToService(true) && companyGuid.ToString().ToUpper() == DataStructure.WebCompanyGuid.ToUpper() && ownerId.ToUpper() == DataStructure.SessionAppId.ToUpper())
            {
                if (refreshData)
                {
                    //Synchronize the data. Sometime the service can be slow to update it self so wait 5 seconds for android
                    await openElementsList.RefreshDocument(expenseId, notificationStatus == 0);

                    // On Android the flag is set before showing the overlay, so any IsBusy(false)
                    // from elsewhere during the 5 second wait is ignored. The flag is cleared
                    // before the final IsBusy(false, true) so that call can hide the overlay.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        overControlBusyScreen = true;
                        IsBusy(true, true);
                        await Task.Delay(5000);
                        overControlBusyScreen = false;
                        IsBusy(false, true);
                    }
                }

                // If the expense is not in the local folder, nothing is opened and the view is not
                // switched.
                Expense openExpense = App.ExpensesFolder.GetExpense(expenseId);
                if (openExpense != null)
                {
                    await openElementsList.OpenExpense(openExpense, true);

                    // Status 1 switches to the open list (index 0); any other status switches to
                    // the history list (index 3).
                    if (notificationStatus == 1)
                    {
                        SetButtomActionIndex(0);
                    }
                    else
                    {
                        SetButtomActionIndex(3);
                    }
                }
            }
            else
            {
                // Without a hosting StartPage there is nowhere to show the alert, so the
                // notification is dropped.
                if(startPage != null)
                {
                    string userName; 
                    // Passes an empty owner when the owner is the app user, otherwise the original
                    // documentOwnerId; the lookup also returns the user name through userName.
                    string companyName = DataStructure.GetCompanyNameFromGuid(companyGuid.ToString(), ownerId.ToUpper() == DataStructure.AppUserId.ToUpper() ? string.Empty : documentOwnerId, out userName); 

                    // An empty user name selects the company-only message; otherwise both company
                    // and user are formatted in.
                    if (string.IsNullOrEmpty(userName))
                    {
                        string pushMessage2 = string.Format(DalrodexResources.PushNotification_UpdateInCompany_Msg, companyName);
                        await startPage.DisplayAlert(DalrodexResources.PushNotification_Title, pushMessage2, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        string pushMessage = string.Format(DalrodexResources.PushNotification_UpdateInCompanyForUser_Msg, companyName, userName);
                        await startPage.DisplayAlert(DalrodexResources.PushNotification_Title, pushMessage, DalrodexResources.Message_OK);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the metadata loading flag and marks the progress window finished. Does nothing if
        /// no progress call ever created the window.
        /// </summary>
        public void DoneCopyingHistoryData()
        {
            if (historicDataTransportWindow != null)
            {
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                historicDataTransportWindow.SetCopyDataDone();
            }
        }

        /// <summary>
        /// Same as DoneCopyingHistoryData but closes the window. The field keeps the instance, so a
        /// later progress call reuses it rather than creating another.
        /// </summary>
        public void CloseCopyHistoryDataDialog()
        {
            if (historicDataTransportWindow != null)
            {
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                historicDataTransportWindow.CloseDialog();
            }
        }

        /// <summary>
        /// Creates the progress window on first use. It is PageWidth - 60 wide at x = 30, which
        /// centers it; for example a 400 wide page gives a 340 wide window. Its top is 120 above
        /// the vertical middle.
        /// </summary>
        public void SetHistoricProgressCount(int count)
        {
            if(historicDataTransportWindow == null)
            {
                historicDataTransportWindow = new TransportHistoricData(App.ExpensesFolder.NumberOfHistoricDataDocuments, App.PageWidth - 60, 150);
                AbsoluteLayout.SetLayoutBounds(historicDataTransportWindow, new Rect(30, App.PageHeight / 2 - 120, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(historicDataTransportWindow);
            }
            
            historicDataTransportWindow.SetProgressValue(count, App.ExpensesFolder.NumberOfHistoricDataDocuments); 
        }

        /// <summary>
        /// Shares the lazy creation with SetHistoricProgressCount, so whichever of the two runs
        /// first creates the window.
        /// </summary>
        public void SetHistoricInitializingText()
        {
            if (historicDataTransportWindow == null)
            {
                historicDataTransportWindow = new TransportHistoricData(App.ExpensesFolder.NumberOfHistoricDataDocuments, App.PageWidth - 60, 150);
                AbsoluteLayout.SetLayoutBounds(historicDataTransportWindow, new Rect(30, App.PageHeight / 2 - 120, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(historicDataTransportWindow);
            }

            historicDataTransportWindow.SetInitializingValue();
        }

        /// <summary>
        /// Updates the list's online-refresh indicator, then recomputes the empty-list message for
        /// the current tabPage.
        /// </summary>
        public void ProcessIndicatorListActionBar(bool isProcessing)
        {
            openElementsList.UpdatingDataFromOnline(isProcessing);
            SetBackgroundInfoMessage();
        }

        public void UpdateNewDocumentsNotification()
        {
            ButtonActionBar.UpdateNewDocumentsNotification();
        }

        /// <summary>
        /// When the picker is shown, it refreshes the company list and hides the action rows and
        /// the document list. When it is hidden, the current tab is restored without reloading
        /// documents. The container's visibility is set last.
        /// </summary>
        private void SetCompanyListVisibility()
        {
            if (companyListIsVisible == true)
            {
                companyList.UpdateCompanyList();
                SetActionLayoutVisibility(false);
                openElementsList.IsVisible = false;
            }
            else
            {
                ShowPageContent(tabPage, false, true);
            }

            companySelectLayout.IsVisible = companyListIsVisible;
        }
        public void CompanyListVisible(bool isVisible)
        {
            companyListIsVisible = isVisible;
            SetCompanyListVisibility();
        }
        /// <summary>
        /// forceHide true always hides; otherwise the flag flips, for example true becomes false.
        /// </summary>
        public void ToggleCompanyList(bool forceHide = false)
        {
            companyListIsVisible = forceHide ? false : (companyListIsVisible == true ? false : true);
            SetCompanyListVisibility();
        }

        /// <summary>
        /// The label's visibility is set first because the message text is then chosen by reading
        /// that visibility back. Values of tabPage other than 0, 1 and 2 leave the label unchanged.
        /// </summary>
        public void SetBackgroundInfoMessage()
        {
            switch (tabPage)
            {
                case 0:
                    infoMessageLabel.IsVisible = App.ExpensesFolder.AnyOpenDocumentsIncludeSettlements ? false : true;
                    BackgroundMessage = infoMessageLabel.IsVisible == true ? DalrodexResources.OpenDocumentList_InfoMessage_Text : string.Empty;
                    break;
                case 1:
                    BackgroundMessage = string.Empty;
                    infoMessageLabel.IsVisible = false;
                    break;
                case 2:
                    infoMessageLabel.IsVisible = App.ExpensesFolder.AnyHistoryDocuments ? false : true;
                    BackgroundMessage = infoMessageLabel.IsVisible == true ? DalrodexResources.HistoryDocumentList_InfoMessage_Text : string.Empty;
                    break;
            }
        }

        private void SetActionLayoutVisibility(bool isVisible)
        {
            actionLayout.IsVisible = isVisible;
        }

        /// <summary>
        /// While true, IsBusy ignores requests to hide the overlay; show requests still pass.
        /// </summary>
        private bool overControlBusyScreen = false;
        /// <summary>
        /// The overlay's progress indicator appears only when requested and either the action rows
        /// view (tabPage 1) is active or the list is pull-refreshing on iOS. The top bar mirrors
        /// the busy state.
        /// </summary>
        public void IsBusy(bool isBusy, bool showProcessIndicator = true)
        {
            if (!isBusy && overControlBusyScreen)
            {
                return;
            }

            busyOverlay.IsBusy(isBusy, showProcessIndicator && (tabPage == 1 || (openElementsList.DocumentListView.IsRefreshing && DeviceInfo.Platform == DevicePlatform.iOS)));
            TopBar.IsBusy = isBusy;
        }

        /// <summary>
        /// Runs the list's online refresh first and the company logo update only after it
        /// completes.
        /// </summary>
        public async Task SynchronizeWithDalrodexOnline(bool getHistoricData = false, bool getCompanyLogos = false)
        {
            await openElementsList.RefreshWithOnline(getHistoricData);
            await DataStructure.UpdateCompaniesLogoList();
        }
        /// <summary>
        /// Each view number maps to a fixed refresh code that depends on the API version. View
        /// numbers with no case, such as 2, load nothing, but the filter popup is still closed at
        /// the end.
        /// </summary>
        public async Task LoadDocuments(int pageView)
        {
            switch (pageView)
            {
                case 0:
                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.RefreshDocumentList(0, false);
                    }
                    else
                    {
                        await App.ExpensesFolder.RefreshDocumentList(3, false);
                    }
                    break;
                case 1:
                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.AddExpensesToListView(3, true);
                    }
                    else
                    {
                        await App.ExpensesFolder.AddExpensesToListView(9, true);
                    }
                    break;
                // Views 3 to 6 share one history load. Both last-history markers are cleared
                // before the refresh, and the section headers are rebuilt after it.
                case 3:
                case 4:
                case 5:
                case 6:
                    {
                        App.ExpensesFolder.LastHistoryDocument_Approved = null;
                        App.ExpensesFolder.LastHistoryDocument_Sent = null;
                        await App.ExpensesFolder.RefreshDocumentList(16, false);
                        openElementsList.UpdateHeaderSections(true);
                        break;
                    }
            }

            openElementsList.SetListFilterPopupVisibility(false, true);
        }

        /// <summary>
        /// Closes the list search bar. It then reloads the remembered open page for button 0 or the
        /// remembered history page for button 2; other buttons only close the search bar.
        /// </summary>
        public async Task LoadLastActiveDocuments(int actionButton)
        {
            openElementsList.CloseActionListSearchBar();
            switch (actionButton)
            {
                case 0:          //open documents
                    LoadDocuments(ActiveMainView.LastActiveOpenPage);
                    break;
                case 2:          //history documents
                    LoadDocuments(ActiveMainView.LastActiveHistoryPage);
                    break;
            }
        }
        /// <summary>
        /// Skipped entirely while App.ExpensesFolder is already loading. Otherwise the list is
        /// reset, then refilled for tab 0 or tab 2; any other tab leaves the list reset. The list
        /// control is re-bound if it already exists.
        /// </summary>
        public async Task LoadOpenDocuments(int tabSelected)
        {
            if (App.ExpensesFolder.IsLoadingData == false)
            {
                App.ExpensesFolder.ResetExpensesList();
                if (tabSelected == 0)
                {
                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.RefreshDocumentList(0, false);
                    }
                    else
                    {
                        await App.ExpensesFolder.RefreshDocumentList(3, false);
                    }
                }
                else if (tabSelected == 2)
                {
                    await App.ExpensesFolder.RefreshDocumentList(4, false);
                }

                if (openElementsList != null)
                {
                    openElementsList.ReassignDocumentList();
                }
            }
        }

        /// <summary>
        /// Does nothing unless AllowAnimateLeftButtonAction is set; otherwise it waits 500 ms
        /// before starting the bar's animation.
        /// </summary>
        public async Task AnimateLeftActionButton()
        {
            if (AllowAnimateLeftButtonAction)
            {
                await Task.Delay(500);
                await ButtonActionBar.AnimateLeftActionButton();
            }
        }

        /// <summary>
        /// Maps an external action index to a bar slot and a page: 0 and 1 go to slot 0 with page
        /// 0, 2 goes to slot 1 with page 1, and 3 to 6 go to slot 2 with page 2. Other indexes do
        /// nothing, and force is passed on only for index 2.
        /// </summary>
        public void SetButtomActionIndex(int index, bool force = false)
        {
            switch (index)
            {
                case 2: //Quick
                    ButtonActionBar.HighlightActionSelected(1, force);
                    ShowPageContent(1, true, true);
                    break;
                case 0:
                case 1:
                    ButtonActionBar.HighlightActionSelected(0);
                    ShowPageContent(0);
                    break;
                case 3:
                case 4:
                case 5:
                case 6:
                    ButtonActionBar.HighlightActionSelected(2);
                    ShowPageContent(2);
                    break;
            }
        }

        /// <summary>
        /// Setting this rebuilds an empty action column whose top is PageHeight/2 - rows*80/2. For
        /// example, 3 rows on an 800 high page give 400 - 120 = 280. The overlay is removed and
        /// re-added after the column so it stays on top.
        /// </summary>
        public int NumberOfActionRows
        {
            get
            {
                return actionRowIndex;
            }
            set
            {
                actionRowIndex = value;

                if (this.Children.Contains(actionLayout))
                {
                    this.Children.Remove(actionLayout);
                }

                if (this.Children.Contains(busyOverlay))
                {
                    this.Children.Remove(busyOverlay);
                }

                InitializeActionLayout();
                double actionHeight = App.PageHeight / 2 - (actionRowIndex * 80) / 2;
                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rect(25, actionHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(actionLayout);
                AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, HelperConstants.CompanyBarHeight, App.PageWidth, App.PageHeight));
                this.Children.Add(busyOverlay);
            }
        }

        /// <summary>
        /// tabPage is written first because ProcessIndicatorListActionBar, called at the end of
        /// each case, reads it through SetBackgroundInfoMessage.
        /// </summary>
        public async void ShowPageContent(int page, bool loadDocuments = true, bool forceCloseQuickImage = false)
        {
            tabPage = page;

            switch (page)
            {
                case 0: //Open Expense list
                    ActiveMainView.ActiveButtonAction = 0;
                    // The open list is reloaded only when loading is requested and the active page
                    // is not 0. The active page is then set to the remembered open page.
                    if (loadDocuments && ActiveMainView.ActivePage != 0)
                    {
                        App.ExpensesFolder.SetSubmittedByList();
                        LoadLastActiveDocuments(page);
                    }
                    ActiveMainView.ActivePage = ActiveMainView.LastActiveOpenPage;

                    openElementsList.SetButtonActionIndex(0);
                    SetActionLayoutVisibility(false);
                    openElementsList.IsVisible = true;
                    openElementsList.SetListActionBarHeader(DalrodexResources.StartPage_OpenLabel);

                    // The empty-list message is decided from the expenses currently in the folder.
                    if (App.ExpensesFolder.Expenses.Any() == false)
                    {
                        BackgroundMessage = DalrodexResources.OpenDocumentList_InfoMessage_Text;
                        ShowBackgroundMessage = true;
                    }
                    else
                    {
                        ShowBackgroundMessage = false;
                    }

                    ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
                    break;
                case 1: //Action bar

                    // The submitted-by list is refreshed only when the action rows view was
                    // already active.
                    if (ActiveMainView.ActiveButtonAction == 1)
                    {
                        App.ExpensesFolder.SetSubmittedByList();
                    }
                    ActiveMainView.ActiveButtonAction = 1;
                    ActiveMainView.ActivePage = 2;

                    openElementsList.SetButtonActionIndex(1);
                    SetActionLayoutVisibility(true);
                    ShowBackgroundMessage = false;
                    BackgroundMessage = string.Empty;
                    openElementsList.IsVisible = false;
                    break;
                case 2: //History Expense list
                    ActiveMainView.ActiveButtonAction = 2;
                    
                    // The history list is reloaded only when loading is requested and the active
                    // page is not 5.
                    if(loadDocuments && ActiveMainView.ActivePage != 5)
                    {
                        App.ExpensesFolder.SetSubmittedByList();
                        LoadLastActiveDocuments(page);
                    }

                    ActiveMainView.ActivePage = ActiveMainView.LastActiveHistoryPage;

                    SetActionLayoutVisibility(false);
                    openElementsList.SetButtonActionIndex(2);
                    openElementsList.IsVisible = true;
                    openElementsList.SetListActionBarHeader(DalrodexResources.StartPage_HistoryLabel);

                    if (App.ExpensesFolder.Expenses.Any() == false)
                    {
                        BackgroundMessage = DalrodexResources.HistoryDocumentList_InfoMessage_Text;
                        ShowBackgroundMessage = true;
                    }
                    else
                    {
                        ShowBackgroundMessage = false;
                    }

                    // The history tab reports the online history refresh flag, while the open tab
                    // above reports the metadata loading flag.
                    ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                    break;
            }
        }

        /// <summary>
        /// Wraps the action in a hidden row, counts it and re-centers the column. The returned
        /// wrapper Id is the key that SetActionRowEnabled needs to show the row.
        /// </summary>
        public Guid AddAction(StartPageAction action)
        {
            actionRowIndex++;

            var stack = new StackLayout
            {
                IsVisible = false
            };

            stack.Children.Add(action);
            actionLayout.Children.Add(stack);
            AdjustActionPos();
            return stack.Id;
        }

        /// <summary>
        /// Places the two actions side by side in one hidden row, using the same spacing as the
        /// column.
        /// </summary>
        public Guid AddAction(StartPageAction actionMain, StartPageAction actionQuick)
        {
            actionRowIndex++;
            var stack = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                Spacing = actionSpacing ,
            };

            stack.Children.Add(actionMain);
            stack.Children.Add(actionQuick);
            actionLayout.Children.Add(stack);
            AdjustActionPos();
            return stack.Id;
        }

        /// <summary>
        /// Shows or hides every row whose Id matches, then re-centers the column. An unknown Id
        /// changes no row but still triggers the re-centering.
        /// </summary>
        public void SetActionRowEnabled(Guid actionStackId, bool isEnabled)
        {
            foreach (View stackLayout in actionLayout.Children)
            {
                if ((stackLayout as View).Id == actionStackId)
                {
                    (stackLayout as View).IsVisible = isEnabled;
                }
            }
            AdjustActionPos();
        }
        #endregion
    }
}
