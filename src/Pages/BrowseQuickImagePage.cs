/*
 * Lists stored quick images and lets the user add new ones from the camera, the camera roll or the
 * file system. From the list the user can view, delete or attach an entry to a new or existing
 * expense or mileage document, or pick one for the DocumentPage that opened the page.
 * ImageListResult is a filtered, sorted copy of quickImageHandler.quickImageSelectionList, rebuilt
 * by UpdateQuickImageFileList only when ChangesInImageList reports a difference, with
 * allowUpdateList keeping rebuilds from overlapping. Every add path runs capture or browse,
 * insert, list update and then StopImageProgressing, which reloads the entry's saved data and
 * highlights it. Background progress reaches the page through expenseInfoPart property changes,
 * which it follows from OnAppearing until OnDisappearing or ClosePage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Messaging;
using ZennoRa.Custom_Controls;
using ZennoRa.Interface;
using ZennoRa.Resx;
using Microsoft.AppCenter.Analytics;


namespace ZennoRa.Pages
{
    /// <summary>
    /// The page builds its whole UI in code. quickImageHandler must be non-null, since every list
    /// operation reads its quickImageSelectionList. documentPage may be null, which turns selection
    /// mode off.
    /// </summary>
    public class BrowseQuickImagePage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        /// <summary>
        /// Wraps the top bar and the list layout, and owns the busy indicator, the progress
        /// indicator and the empty-list background message that the methods below toggle.
        /// </summary>
        DocumentPageTemplate documentPageContent;

        MainBarAction captureImageAction;
        MainBarAction browseImageAction;
        StackLayout quickImageListLayout;
        Grid actionGrid;

        /// <summary>
        /// The document that opened the page, or null when the page is only for browsing.
        /// IsSelectionMode and SetQuickImage depend on it.
        /// </summary>
        DocumentPage documentPage = null;
        /// <summary>
        /// Copied from the document in the constructor. QuickImageMatchExpenseSelectionOk checks
        /// date, amount and currency only when this is true.
        /// </summary>
        public bool IsBankTransactionExpense { get; set; }
        ListView imageListView;
        /// <summary>
        /// Set by SetQuickImage when it is told not to close the page at once. The next OnAppearing
        /// then pops the page instead of subscribing to updates.
        /// </summary>
        bool closeQuickImageList = false;

        /// <summary>
        /// Owner of the shared quickImageSelectionList. This page reads and edits that list, but
        /// the list exists independently of the page.
        /// </summary>
        QuickImageHandling quickImageHandler;

        /// <summary>
        /// Keeps the constructor's readFileQuickImages choice. UpdateQuickImageFileList passes its
        /// negation to CreateQuickImageFileList on every re-read.
        /// </summary>
        bool reReadFileList = false;
        /// <summary>
        /// Raised by CloseAllSwipeMenus with this page as the sender, so any listener can close its
        /// open swipe menu.
        /// </summary>
        public event EventHandler<EventArgs> CloseSwipeMenuHandler;
        public void HandleCloseSwipeMenu(object sender, EventArgs e)
        {
            CloseSwipeMenuHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Gate for UpdateQuickImageFileList and RefreshData. It is false while a rebuild runs, so
        /// a second request during that time is dropped rather than queued.
        /// </summary>
        bool allowUpdateList = true;
        /// <summary>
        /// True until the end of the first OnAppearing. That first call restores the requested
        /// highlight and skips the OCR rescan, which the constructor already started.
        /// </summary>
        private bool firstStartup = true;
        /// <summary>
        /// One-shot gate for RescanOcrIfMissing. A running scan clears it, and setting it back to
        /// true makes that scan's loop stop at its next item.
        /// </summary>
        private bool allowRescanImages = true;
        /// <summary>
        /// Shared by all progress displays. Each caller cancels it to stop the previous watchdog,
        /// and EscapeProgressStateIfRunning then replaces it with a fresh source.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Bound as the ListView's ItemsSource. Changes here show up in the list directly, so it is
        /// edited only through Add, Remove and Clear on the same instance.
        /// </summary>
        public ObservableCollection<QuickImageDescription> ImageListResult = new ObservableCollection<QuickImageDescription>();

        /// <summary>
        /// Entry to highlight when the page first appears. SetHighlightingQuickImage matches it by
        /// reference or by filename and clears it once it has been applied.
        /// </summary>
        public QuickImageDescription HighlightQuickImage { get; set; }

        /// <summary>
        /// Builds the controls, wraps them in the template and starts the first list load with OCR
        /// rescan and online sync turned on. That load is not awaited, so Content is set while it
        /// may still be running.
        /// </summary>
        public BrowseQuickImagePage(DocumentPage documentPage, QuickImageHandling quickImageHandler, bool readFileQuickImages = true)
        {
            Shell.SetNavBarIsVisible(this, false);

            this.quickImageHandler = quickImageHandler;

            this.documentPage = documentPage;
            this.reReadFileList = readFileQuickImages;
            if (documentPage != null)
                IsBankTransactionExpense = documentPage.DocumentExpense.BankTransaction;

            InitializeBrowseQuickImagePage();
            SetupBrowseQuickImagePage();

            // Not awaited: the constructor cannot await. The result appears through the bound
            // ObservableCollection.
            UpdateQuickImageFileList(readFileQuickImages, true, true);

            Content = documentPageContent;
        }

        /// <summary>
        /// Runs only when the object is collected. It re-opens the rescan gate and detaches the tap
        /// handler from the ListView.
        /// </summary>
        ~BrowseQuickImagePage()
        {
            allowRescanImages = true;
            if (imageListView != null)
                imageListView.ItemTapped -= ImageListView_ItemTapped;
        }

        public void CloseAllSwipeMenus()
        {
            EventArgs e = new EventArgs();
            HandleCloseSwipeMenu(this, e);
        }

        /// <summary>
        /// Creates the top bar, the ListView, the two action buttons and the layout that holds
        /// them. It must run before SetupBrowseQuickImagePage, which wraps pageTopBar and
        /// quickImageListLayout.
        /// </summary>
        private void InitializeBrowseQuickImagePage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.QuickExpenseImage_PageBrowser_Title)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
            };
            pageTopBar.LeftButtonAction = async () =>
            {
                // Clears any highlight before leaving so the shared entries do not keep the grey
                // background or the matching flag on their next display.
                RemoveHighlightingQuickImage();
                await ClosePage();
            };

            // Leaves room below the list for the action grid. For example, a page height of 800
            // and a top-bar height of 60 on a notch phone give 800 − 60 − 220 = 520.
            double listHeight = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - (App.IsNotchPhone ? 220 : 170);

            imageListView = new ListView
            {
                VerticalOptions = LayoutOptions.Start,
                // Define the ItemTemplate
                ItemTemplate = new DataTemplate(() =>
                {
                    // Each cell gets the page so it can call back into the public show, delete,
                    // move and select methods. It also gets the selection mode at the moment the
                    // cell is created.
                    var viewCell = new ImageListCell(this, IsSelectionMode);

                    return viewCell;
                }),
                Margin = new Thickness(0, 2, 0, 0),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,

                // Bind the collection of results to the ItemsSource property of the ListView
                ItemsSource = ImageListResult,
                HeightRequest = listHeight,
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(async () => await RefreshData())
            };
            // Removed again in the finalizer.
            imageListView.ItemTapped += ImageListView_ItemTapped;


            captureImageAction = new ZennoRa.Custom_Controls.MainBarAction(
                    ImageSource.FromFile("camera_lightblue.png"),
                    ImageSource.FromFile("camera_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            // Camera flow: check simulator mode, check permission, show progress, un-highlight
            // every item, capture, insert into the receipt list and, on success, mark the new
            // entry busy and append it to the shared list before rebuilding.
            captureImageAction.MainAction = async () =>
            {

            // Don't allow Camera to capture in Simulator
            if (DataStructure.ClickLearnEnabled) { 
                    await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err, DalrodexResources.Message_OK); 
                    return;
                }

                // Without camera permission, Android gets a messenger message with the "Camera"
                // token, iOS shows a text alert, and the capture is not started.
                bool allowed = await FileHelper.CameraPermissionAllowed();
                if (!allowed)
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                        WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                    else if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        string msg = string.Format(DalrodexResources.Permission_NotGranted_Err, DalrodexResources.Permission_Camera);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    return;
                }

                // Stops the watchdog from any earlier action before starting a new one, so its
                // delayed reset cannot switch off this new progress display.
                cts.Cancel();
                documentPageContent.IsProgressing = true;
                _ = EscapeProgressStateIfRunning();

                foreach (QuickImageDescription image in ImageListResult)
                    image.ItemBackgroundColor = Colors.White;

                QuickImageDescription quickImageDesc = await App.ExpensesFolder.QuickCaptureImage(false, false, this);
                bool added = await App.ExpensesFolder.InsertQuickImageInReceiptList(quickImageDesc, this);
                if (added)
                {
                    // Marked busy and highlighted before the rebuild so the row shows activity.
                    // StopImageProgressing later clears the busy flag after reloading the saved
                    // data.
                    quickImageDesc.ActivityIsRunning = true;
                    quickImageDesc.ItemBackgroundColor = Colors.LightGray;
                    quickImageHandler.quickImageSelectionList.Add(quickImageDesc);

                    await UpdateQuickImageFileList(false, false);
                    // Not awaited. It runs on after this handler hides the page progress indicator
                    // on the next line.
                    StopImageProgressing(quickImageDesc.QuickImageFilename, true);
                }
                documentPageContent.IsProgressing = false;

            };
            captureImageAction.HorizontalOptions = LayoutOptions.Center;
            captureImageAction.VerticalOptions = LayoutOptions.Center;

            browseImageAction = new ZennoRa.Custom_Controls.MainBarAction(
                    ImageSource.FromFile("attachment_lightblue.png"),
                    ImageSource.FromFile("attachment_lightblue.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };
            // Same permission handling as the camera action, followed by a choice between camera
            // roll and file browsing. Cancel or any other answer does nothing.
            browseImageAction.MainAction = async () =>
            {

                bool allowed = await FileHelper.PhotosPermissionAllowed();
                if (!allowed)
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                        WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                    else if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        string msg = string.Format(DalrodexResources.Permission_NotGranted_Err, "Photos");
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    return;
                }

                List<string> actionButtonItem = new List<string>() {
                                            DalrodexResources.ToolbarButton_BrowseCameraRoll,
                                            DalrodexResources.ToolbarButton_BrowseFiles,
                                            };

                // DisplayActionSheet returns the tapped button's text, which is compared with the
                // same resource strings to pick a branch.
                string action = await DisplayActionSheet(null, DalrodexResources.MessageConfirm_Cancel, null, actionButtonItem.ToArray<string>());

                if (action == DalrodexResources.ToolbarButton_BrowseCameraRoll)
                {
                    cts.Cancel();
                    documentPageContent.IsProgressing = true;
                    _ = EscapeProgressStateIfRunning();

                    foreach (QuickImageDescription image in ImageListResult)
                        image.ItemBackgroundColor = Colors.White;

                    QuickImageDescription quickImageDesc = await App.ExpensesFolder.QuickBrowseCameraRoll(this);
                    bool added = await App.ExpensesFolder.InsertQuickImageInReceiptList(quickImageDesc, this);
                    if (added)
                    {
                        quickImageDesc.ActivityIsRunning = true;
                        quickImageDesc.ItemBackgroundColor = Colors.LightGray;
                        quickImageHandler.quickImageSelectionList.Add(quickImageDesc);
                        // Also added straight to the bound collection so it shows at once. The
                        // rebuild that follows clears and re-sorts the list only if
                        // ChangesInImageList still finds a difference.
                        ImageListResult.Add(quickImageDesc);

                        await UpdateQuickImageFileList(false, false);
                        StopImageProgressing(quickImageDesc.QuickImageFilename, true);
                    }
                    documentPageContent.IsProgressing = false;
                }
                else if (action == DalrodexResources.ToolbarButton_BrowseFiles)
                {
                    cts.Cancel();
                    documentPageContent.IsProgressing = true;
                    _ = EscapeProgressStateIfRunning();

                    foreach (QuickImageDescription image in ImageListResult)
                        image.ItemBackgroundColor = Colors.White;

                    QuickImageDescription quickImageDesc = await App.ExpensesFolder.QuickBrowseFile(this);
                    bool added = await App.ExpensesFolder.InsertQuickImageInReceiptList(quickImageDesc, this);
                    if (added)
                    {
                        quickImageDesc.ActivityIsRunning = true;
                        quickImageDesc.ItemBackgroundColor = Colors.LightGray;
                        quickImageHandler.quickImageSelectionList.Add(quickImageDesc);

                        await UpdateQuickImageFileList(false, false);
                        StopImageProgressing(quickImageDesc.QuickImageFilename, true);
                    }
                    documentPageContent.IsProgressing = false;
                }


            };
            browseImageAction.HorizontalOptions = LayoutOptions.Center;
            browseImageAction.VerticalOptions = LayoutOptions.Center;

            // Two equal columns, camera on the left and file browsing on the right. iOS gets wider
            // side margins than other platforms.
            actionGrid = new Grid()
            {
                WidthRequest = App.PageWidth - 130,
                HeightRequest = 108,
                Margin = DeviceInfo.Platform == DevicePlatform.iOS ? new Thickness(35d, 35, 35, 0) : new Thickness(15d, 35, 15, 0)
            };
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.Add(captureImageAction, 0, 0);
            actionGrid.Add(browseImageAction, 1, 0);

            quickImageListLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start
            };
            // The list goes above the action buttons, so the buttons sit right below the list's
            // requested height.
            quickImageListLayout.Children.Add(imageListView);
            quickImageListLayout.Children.Add(actionGrid);
        }

        /// <summary>
        /// Accepts image files, as judged by DataStructure.IsImageFile, and PDFs, whose extension
        /// is compared case-insensitively. Null or empty names are rejected.
        /// </summary>
        private bool ValidFileForOcrScan(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            return DataStructure.IsImageFile(filename) || Path.GetExtension(filename).ToUpper() == ".PDF";
        }

        private void BreakProgressStateIfRunning()
        {
        }

        /// <summary>
        /// Watchdog for the progress indicator. It installs a new token source and, every 10
        /// seconds for up to 3 rounds, forces IsProgressing off. Cancelling the source makes
        /// Task.Delay throw, which ends the loop silently, so only an uncancelled watchdog ever
        /// resets the indicator.
        /// </summary>
        private async Task EscapeProgressStateIfRunning()
        {
            cts = new CancellationTokenSource();
            cts.Token.ThrowIfCancellationRequested();

            try
            {
                for (int count = 0; count < 3; count++)
                {
                    await Task.Delay(10000, cts.Token);
                    documentPageContent.IsProgressing = false;
                }
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// Sends an entry for OCR only if it has no OcrProviderId yet, the device is online, an OCR
        /// key exists and simulator mode is off. The entry is marked busy before the send.
        /// </summary>
        private async Task OcrRescanSharedImage(QuickImageDescription quickImageDesc)
        {
            string OCRKey = await DataStructure.GetOcrKey();
            if (quickImageDesc != null && string.IsNullOrEmpty(quickImageDesc.OcrProviderId) && DataStructure.IsConnected &&
                !string.IsNullOrEmpty(OCRKey) && !DataStructure.ClickLearnEnabled)
            {
                string filepath = FileHelper.GetQuickImageFilePath(quickImageDesc.QuickImageFilename, DataStructure.DelegateForId);
                quickImageDesc.ActivityIsRunning = true;
                await App.ExpensesFolder.SetOcrValuesAndSendQuickImage(quickImageDesc, filepath, quickImageHandler, true);
            }
        }

        /// <summary>
        /// Pull-to-refresh handler. If no rebuild is running, it checks the stored login and loads
        /// the shared images from online only when the login check returns 0 and the device is
        /// connected. Otherwise it just drops the progress flag.
        /// </summary>
        public async Task RefreshData()
        {
            if (allowUpdateList)
            {
                cts.Cancel();
                documentPageContent.IsBusy(true, false);
                _ = EscapeProgressStateIfRunning();

                await App.ExpensesFolder.VerifyStoredLoginCredentials(true);
                int ServiceLoginOk = DataStructure.IsLoginToServiceErrorCode(true);
                if (ServiceLoginOk == 0 && DataStructure.IsConnected)
                    await App.ExpensesFolder.LoadSharedStoargeImagesFromOnlineAsync();
                else
                    documentPageContent.IsProgressing = false;
            }

            // Runs on every path, including the one where allowUpdateList blocked the reload, so
            // the pull-to-refresh spinner and busy state are always cleared.
            imageListView.IsRefreshing = false;
            documentPageContent.IsBusy(false, true);
        }

        /// <summary>
        /// Highlights the tapped entry. Image files open in the image viewer. Other files are
        /// offered only when the file exists locally, with a choice between viewing it and either
        /// selecting it (selection mode) or adding it to a document.
        /// </summary>
        private async void ImageListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                QuickImageDescription itemSelected = (QuickImageDescription)e.Item;
                // Clear highlighted items
                foreach (QuickImageDescription qid in ImageListResult)
                    qid.ItemBackgroundColor = Colors.White;
                // Set highlight on selected entry
                itemSelected.ItemBackgroundColor = Colors.LightGray;

                if (itemSelected.IsImageFile)
                    ShowImage(itemSelected);
                else if (FileHelper.ExistsQuickImage(Path.GetFileName(itemSelected.QuickImageFilename), DataStructure.DelegateForId))
                {
                    string viewAttachment = DalrodexResources.SharedImage_ViewFile_Action;
                    string moveAttachment = DalrodexResources.HeaderAction_Add_Title;
                    string selectAttachment = DalrodexResources.HeaderAction_Select_Title;

                    // The second button depends on the mode, so only one of moveAttachment and
                    // selectAttachment can ever be returned by the sheet.
                    var actionButtonItems = new List<string>() { viewAttachment, IsSelectionMode ? selectAttachment : moveAttachment };

                    string action = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, actionButtonItems.ToArray<string>());
                    if (action == viewAttachment)
                    {
                        await FileHelper.OpenDocument(FileHelper.GetQuickImageFilePath(itemSelected.QuickImageFilename, DataStructure.DelegateForId));
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                            App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
                    }
                    else if (action == moveAttachment)
                    {
                        MoveQuickImage(itemSelected);
                    }
                    else if (action == selectAttachment)
                    {
                        // Closes the page right after the selection is applied.
                        await SetQuickImage(itemSelected, true);
                    }
                }
            }
        }
           
        /// <summary>
        /// A missing location, or one starting with "0.0000", counts as unavailable. The map opens
        /// only if parsing yields two non-zero coordinates.
        /// </summary>
        public async Task ShowImageLocationMap(QuickImageDescription item)
        {
            if (string.IsNullOrEmpty(item.ImageGeoLocation) || item.ImageGeoLocation.StartsWith("0.0000"))
                await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.GPSLocationNotAvailable_Err, DalrodexResources.Message_OK);
            else
            {
                double[] latlong = DataStructure.GetLatitudLontitudFromString(item.ImageGeoLocation);
                if (latlong != null && latlong.Length == 2 && latlong[0] != 0 && latlong[1] != 0)
                    await Navigation.PushAsync(new MapPage(this, null, null, item.ImageGeoLocation, string.Empty, false));
                else
                    await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.GPSLocationNotAvailable_Err, DalrodexResources.Message_OK);
            }
        }
        
        public async Task ShowQuickImageDetails(QuickImageDescription item)
        {

            await Navigation.PushAsync(new QuickImageDetailsPage(this, item));
        }

        /// <summary>
        /// Opens the thumbnail file, not the full image, in ImagePage, with a back link to this
        /// page and the entry. Delete and move actions are allowed only outside selection mode.
        /// Navigation errors are swallowed.
        /// </summary>
        public async Task ShowImage(QuickImageDescription item)
        {
            try
            {

                string filepath = FileHelper.GetQuickImageFilePath(item.ThmbnailFilename, DataStructure.DelegateForId);
                await Navigation.PushAsync(new ImagePage(null, filepath, null, null, true, true, !IsSelectionMode)
                {
                    _BrowseQuickImagePage = this,
                    QuickImageDetails = item
                });
            }
            catch
            {
                ;
            }
        }

        /// <summary>
        /// After the user confirms, the entry is flagged Deleted and saved, then removed from the
        /// shared list and the visible list. The online delete follows. Only when it succeeds are
        /// the local file and any remaining list entries removed, and the file list is rebuilt when
        /// a document is attached.
        /// </summary>
        public async Task DeleteQuickImage(QuickImageDescription item)
        {
            if (await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.DeleteQuickImage_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
            {
                // Saving the Deleted flag first keeps the entry out of later list rebuilds even if
                // the online delete fails, because UpdateQuickImageFileList skips deleted entries.
                item.Deleted = true;
                await quickImageHandler.SaveQuickImageDataFile(item);

                try
                {
                    QuickImageDescription removedImage = quickImageHandler.quickImageSelectionList.Find(x => x.QuickImageFilename == item.QuickImageFilename);
                    if (removedImage != null)
                    {
                        quickImageHandler.quickImageSelectionList.Remove(removedImage);
                        if (ImageListResult.Contains(removedImage))
                            ImageListResult.Remove(removedImage);
                    }
                }
                catch (Exception)
                {
                    ;
                }

                bool deletedInOnlineOk = await quickImageHandler.DeleteSavedImageInOnlineAsync(item);
                await Task.Delay(500);
                if (deletedInOnlineOk)
                {
                    // Searches by filename instead of by reference, because the first removal
                    // above only covered the shared list's own instance. The last matching index
                    // wins.
                    int indexToRemove = -1;

                    int count = 0;
                    foreach (QuickImageDescription qid in ImageListResult)
                    {
                        if (qid.QuickImageFilename == item.QuickImageFilename)
                            indexToRemove = count;
                        count++;
                    }

                    if (indexToRemove != -1)
                        ImageListResult.RemoveAt(indexToRemove);

                    documentPageContent.ShowBackgroundMessage = !ImageListResult.Any();

                    // Appending item guarantees at least one match, so the local file is always
                    // deleted once the online delete has succeeded. The loop stops at the first
                    // match.
                    foreach (QuickImageDescription imgsel in quickImageHandler.quickImageSelectionList.Append(item))
                    {
                        if (imgsel.QuickImageFilename == item.QuickImageFilename)
                        {
                            await quickImageHandler.DeleteQuickImageFile(imgsel.QuickImageFilename);
                            if (documentPage != null)
                                await quickImageHandler.CreateQuickImageFileList();
                            break;
                        }
                    }
                    try
                    {
                        QuickImageDescription q = quickImageHandler.quickImageSelectionList.Find(x => x.QuickImageFilename == item.QuickImageFilename);
                        if (q != null)
                        {
                            quickImageHandler.quickImageSelectionList.Remove(q);
                        }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the entry to a document. The user picks new expense, new mileage or existing
        /// document from the options the settings allow. The checks for the chosen option end in a
        /// docType, where -1 means stop. The entry must be in the shared list; otherwise nothing
        /// happens.
        /// </summary>
        public async void MoveQuickImage(QuickImageDescription item)
        {
            QuickImageDescription quickImage = null;

            try
            {
                quickImage = quickImageHandler.quickImageSelectionList.First(x => x.QuickImageFilename == item.QuickImageFilename);
            }
            catch
            {
                ;
            }
            if (quickImage != null)
            {
                DateTime dateTime = DateTime.UtcNow;
                string startFilename = "Exp_";
                // Unknown characters pass through a custom date format, so this gives "Exp_"
                // followed by 17 digits of UTC time to the millisecond. The ".expense" extension
                // is added below.
                string FilenameDate = dateTime.ToString(startFilename + "yyyyMMddHHmmssfff");
                string fileExtension = ".expense";
                string filename = FilenameDate + fileExtension;
                List<string> panelAttachments = new List<string>();
                if (!DataStructure.OnlyUseSettlement)
                    panelAttachments.Add(DalrodexResources.IncomingFile_AddToNewExpense_Caption);

                if ((DataStructure.MileageEnabled && DataStructure.AllowMileageAttachment) && !DataStructure.OnlyUseSettlement)
                    panelAttachments.Add(DalrodexResources.IncomingFile_AddToNewMileage_Caption);

                string existingCaption = string.Empty;
                if (App.ExpensesFolder.AnyOpenExpenses || (DataStructure.MileageEnabled && DataStructure.AllowMileageAttachment && App.ExpensesFolder.AnyOpenMileage))
                {
                    // The caption depends on AllowMileageAttachment. It is kept in existingCaption
                    // because the branch test below compares against it.
                    existingCaption = DataStructure.AllowMileageAttachment ? DalrodexResources.IncomingFile_AddToExistingDocument_Caption : DalrodexResources.IncomingFile_AddToExistingExpense_Caption;
                    panelAttachments.Add(existingCaption);
                }

                string activity;
                // With a single option there is nothing to choose, so the sheet is skipped.
                if (panelAttachments.Count == 1)
                    activity = panelAttachments[0];
                else
                    activity = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, panelAttachments.ToArray<string>());

                int docType = -1;
                // Looked up before the branches because both the new-expense prompt and the
                // existing-document page use it.
                Expense matchingExpense = App.ExpensesFolder.FindExpenseFromQuickImageDescription(item);
                if (DalrodexResources.IncomingFile_AddToNewExpense_Caption == activity)
                {
                    if (DataStructure.PaymentTypesAllNotSelectable(2))
                        await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.PaymentType_AllNotSelectable_Err, DalrodexResources.Message_OK);
                    else if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                        await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string dublicated = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, dublicated, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        var panelAlerts = new List<string> { DalrodexResources.Action_CreateNewExpense_Title };

                        string existMessage = matchingExpense != null && matchingExpense.IsHistoryDocument ? DalrodexResources.SharedImage_MatchingReceiptExistInHistory_Confirm : DalrodexResources.SharedImage_MatchingReceiptExist_Confirm;
                        if (App.ExpensesFolder.AnyOpenExpenses || (App.ExpensesFolder.AnyOpenMileage && DataStructure.AllowMileageAttachment))
                            panelAlerts.Add(DalrodexResources.Action_SelectExistingExpense_Title);

                        string alert;
                        // When no matching expense exists, a new expense is chosen without asking.
                        // Otherwise the user confirms, and the message differs when the match is a
                        // history document.
                        if (matchingExpense == null)
                            alert = DalrodexResources.Action_CreateNewExpense_Title;
                        else

                            alert = await DisplayActionSheet(existMessage, DalrodexResources.MessageConfirm_Cancel, null, panelAlerts.ToArray<string>());
                        if (alert == DalrodexResources.Action_CreateNewExpense_Title)
                            docType = (int)DataStructure.DocumentTypeOption.Expense;
                        else if (alert == DalrodexResources.Action_SelectExistingExpense_Title)
                            docType = (int)DataStructure.DocumentTypeOption.RetriewExisting;
                        else
                            docType = -1;
                    }
                }
                else if (DalrodexResources.IncomingFile_AddToNewMileage_Caption == activity)
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                        await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string dublicated = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, dublicated, DalrodexResources.Message_OK);
                    }
                    else
                        docType = (int)DataStructure.DocumentTypeOption.Mileage;
                }
                else if (activity == existingCaption)
                {
                    docType = (int)DataStructure.DocumentTypeOption.RetriewExisting;
                }
                // The existing-document path hands over the file through IncomingFileHandler's
                // static name and path, then lets the next page pick the target. The matching
                // expense, if any, is preselected.
                if (docType == (int)DataStructure.DocumentTypeOption.RetriewExisting)
                {
                    IncomingFileHandler.IncomingFilename = quickImage.QuickImageFilename;
                    IncomingFileHandler.IncomingFilepath = FileHelper.GetQuickImageFilePath(quickImage.QuickImageFilename, DataStructure.DelegateForId);
                    await Navigation.PushAsync(new IncomingFileSelectExistingExpense(DataStructure.DocumentSelectionType.QuickImage)
                    {
                        ExpenseToHighlight = matchingExpense,
                        QuickImage = quickImage,
                    }
                    );
                }
                else if (docType != -1)
                {
                    // New-document path. The expense is created with the generated name and type,
                    // the event is logged, the file is copied in through SetIncomingFile and
                    // attached as an image or as a document, defaults are filled, and the
                    // DocumentPage opens.
                    Expense expense = new Expense(filename, docType);
                    string activitystr = expense.IsExpense ? "Expense" : "Mileage";
                    Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> { { "Added From", "SavedReceipts" }, { "DocumentType", activitystr } });
                    IncomingFileHandler.IncomingFilename = quickImage.QuickImageFilename;
                    IncomingFileHandler.IncomingFilepath = FileHelper.GetQuickImageFilePath(quickImage.QuickImageFilename, DataStructure.DelegateForId);
                    string filenameWithExt = await App.ExpensesFolder.SetIncomingFile(true);
                    if (!string.IsNullOrEmpty(filenameWithExt))
                    {
                        if (DataStructure.IsImageFile(filenameWithExt))
                            expense.SetImage(filenameWithExt, "OtherAttachment", true);
                        else
                            expense.SetDocument(filenameWithExt);
                    }

                    await expense.LoadDefaultValuesAsync();
                    expense.InsertLookupValuesIfOnlyOne();
                    await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false)
                    {
                        IsFromIncomingFile = true,
                        IncomingFilename = Path.GetFileName(quickImage.QuickImageFilename)
                    });
                }

            }
        }
        
        /// <summary>
        /// Same view logic as tapping a row, minus highlighting. Image files go to ShowImage; other
        /// files open externally with no local-existence check. A null item does nothing.
        /// </summary>
        public async Task ViewQuickImage(QuickImageDescription item)
        {

            if (item != null && item.IsImageFile)
                ShowImage(item);
            else if (item != null)
            {
                await FileHelper.OpenDocument(FileHelper.GetQuickImageFilePath(item.QuickImageFilename, DataStructure.DelegateForId));
                if (Device.RuntimePlatform == Device.Android)
                    App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
            }
        }

        /// <summary>
        /// Returns true unless the document is a bank-transaction expense, the image has a non-zero
        /// amount, and date, amount or currency differ. In that case it returns the user's Yes/No
        /// answer. For example, an expense in EUR with an image in USD triggers the prompt.
        /// </summary>
        public async Task<bool> QuickImageMatchExpenseSelectionOk(QuickImageDescription quickImage)
        {
            bool continueWithSelection = true;
            if (documentPage != null && documentPage.DocumentExpense != null)
            {
                double expenseAmount = DataStructure.GetDoubleValueFromString(documentPage.DocumentExpense.Amount);
                double quickImageAmount = quickImage.Amount;
                string expenseCurrency = documentPage.DocumentExpense.CurrencyCode;
                string quickImageCurrency = quickImage.Currency;
                if (IsBankTransactionExpense && quickImageAmount != 0)
                {
                    if (!App.ExpensesFolder.ExpenseDateMatchQuickImageDate(documentPage.DocumentExpense, quickImage) || !App.ExpensesFolder.ExpenseAmountMatchQuickImageAmount(documentPage.DocumentExpense, quickImage) || expenseCurrency != quickImageCurrency)
                        continueWithSelection = await DisplayAlert(DalrodexResources.ImagePageTitle, DalrodexResources.SharedImage_SelectionDoNotMatch_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                }
            }
            return continueWithSelection;
        }

        /// <summary>
        /// Only acts in selection mode and only for entries found by filename in the shared list.
        /// forceMatch skips the bank-transaction check. The entry is flagged ImageSelected, which
        /// hides it from this list, and the document refreshes its image.
        /// </summary>
        public async Task SetQuickImage(QuickImageDescription item, bool closePage = false, bool forceMatch = false)
        {
            if (documentPage != null)
            {
                QuickImageDescription quickImage = null;

                item.ItemBackgroundColor = Colors.White;

                try
                {
                    quickImage = quickImageHandler.quickImageSelectionList.First(x => x.QuickImageFilename == item.QuickImageFilename);
                }
                catch
                {
                    ;
                }
                if (quickImage != null)
                {
                    bool continueWithSelection = forceMatch ? forceMatch : await QuickImageMatchExpenseSelectionOk(item);
                    if (continueWithSelection)
                    {
                        quickImage.ImageSelected = true;
                        quickImage.ItemBackgroundColor = Colors.White;

                        await documentPage.UpdateQuickImageForExpense();
                        if (closePage)
                            await ClosePage();
                        else
                            closeQuickImageList = true;
                    }
                }
            }
        }

        public async Task SelectQuickImageAndSetInDocument()
        {
            ;
        }

        /// <summary>
        /// Reverses a selection by clearing ImageSelected on the shared entry, found by thumbnail
        /// name. The next list rebuild shows it again.
        /// </summary>
        public void RemoveQuickImage(QuickImageDescription item)
        {
            QuickImageDescription quickImage = null;
            try
            {
                quickImage = quickImageHandler.quickImageSelectionList.First(x => x.ThmbnailFilename == item.ThmbnailFilename);
            }
            catch
            {
                ;
            }
            if (quickImage != null)
                quickImage.ImageSelected = false;
        }

        private void SetupBrowseQuickImagePage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, quickImageListLayout, false, false)
            {
                BackgroundMessage = DalrodexResources.QuickExpenseImage_BackgroundInfo_Text
            };
        }

        /// <summary>
        /// Reports a change when the counts differ, when any new entry's ImageGuid is missing from
        /// the visible list, or when a found entry differs in Amount, MerchantName or
        /// CreateDateTime. quickImage returns the last unmatched new entry. For example, 3 visible
        /// and 4 new with one unknown guid gives true and that entry.
        /// </summary>
        private bool ChangesInImageList(IList<QuickImageDescription> newImageList, out QuickImageDescription quickImage)
        {
            quickImage = null;
            bool bChanged = false;
            if (ImageListResult.Count != newImageList.Count)
                bChanged = true;


            foreach (QuickImageDescription newImageElement in newImageList)
            {  // check if item is new or updated
                QuickImageDescription quickImg = null;

                try
                {
                    // First throws when no guid matches. The catch turns that into null, which is
                    // the "new entry" case below.
                    quickImg = ImageListResult.First(x => x.ImageGuid == newImageElement.ImageGuid);
                }
                catch
                {
                    ;
                }
                if (quickImg != null) // Found in current list
                {
                    if (quickImg.Amount != newImageElement.Amount ||
                        quickImg.MerchantName != newImageElement.MerchantName ||
                        quickImg.CreateDateTime != newImageElement.CreateDateTime)
                        bChanged = true;
                }
                else
                {
                    bChanged = true;
                    quickImage = newImageElement;
                }
            }

            return bChanged;
        }

        /// <summary>
        /// Matches by filename. First throws when there is no match, so the catch path leaves the
        /// result false.
        /// </summary>
        private bool ImageIsInList(QuickImageDescription quickImage)
        {
            bool isInList = false;
            try
            {
                QuickImageDescription q = ImageListResult.First(x => x.QuickImageFilename == quickImage.QuickImageFilename);
                if (q != null)
                    isInList = true;
            }
            catch
            {
                ;
            }

            return isInList;
        }

        /// <summary>
        /// Walks the visible list and sends OCR for each PDF or image entry that has no provider id
        /// and is not busy. The gate is closed on entry, and setting it back to true from elsewhere
        /// stops the loop at its next item.
        /// </summary>
        private async Task RescanOcrIfMissing()
        {
            if (DataStructure.IsConnected && allowRescanImages && !DataStructure.ClickLearnEnabled)
            {
                allowRescanImages = false;
                foreach (QuickImageDescription quickImageDesc in ImageListResult)
                {
                    if (allowRescanImages)
                        break;

                    if (string.IsNullOrEmpty(quickImageDesc.OcrProviderId) && !quickImageDesc.ActivityIsRunning && ValidFileForOcrScan(quickImageDesc.QuickImageFilename))
                        await OcrRescanSharedImage(quickImageDesc);
                }
            }
        }
        
        /// <summary>
        /// Rebuilds the visible list from the shared list. It can first re-read the files
        /// (reReadFileList), then drops selected and deleted entries and, when something changed,
        /// clears, sorts and refills ImageListResult. Optionally it starts an OCR rescan, or
        /// highlights and scrolls to a newly found entry when markNewReceipt is set.
        /// </summary>
        private async Task UpdateQuickImageFileList(bool reReadFileList, bool reScanOcrIfMissing = false, bool sendUnsynckedToOnline = true, bool markNewReceipt = false)
        {
            try
            {

                if (allowUpdateList)// Prevent re-read while scanning
                {
                    allowUpdateList = false;
                    List<QuickImageDescription> imageListTemp = new List<QuickImageDescription>();
                    if (reReadFileList)
                    {
                        cts.Cancel();
                        documentPageContent.IsBusy(true, false);
                        _ = EscapeProgressStateIfRunning();

                        // This re-read shows the busy state and starts a watchdog that forces
                        // progress off after 10 seconds if this call never does it itself.
                        await quickImageHandler.CreateQuickImageFileList(!this.reReadFileList, false, sendUnsynckedToOnline);
                        documentPageContent.IsProgressing = false;
                    }

                    foreach (QuickImageDescription quickImg in quickImageHandler.quickImageSelectionList)
                    {
                        // Those selected are not to be shown
                        // those deleted are not to be shown
                        if (quickImg != null && !quickImg.ImageSelected && !quickImg.Deleted)
                        {
                            imageListTemp.Add(quickImg);
                        }
                    }
                    QuickImageDescription? newAddedQuickImage = null;
                    if (ChangesInImageList(imageListTemp, out newAddedQuickImage))
                    {
                        // Clearing and refilling in sorted order keeps the display order set by
                        // QuickImageCompare. The ImageIsInList check below drops duplicate
                        // filenames.
                        ImageListResult.Clear();

                        QuickImageCompare quickImgComparer = new QuickImageCompare();
                        imageListTemp.Sort(quickImgComparer);

                        foreach (QuickImageDescription qid in imageListTemp)
                        {
                            if (!ImageIsInList(qid))
                                ImageListResult.Add(qid);
                        }
                    }
                    documentPageContent.ShowBackgroundMessage = !ImageListResult.Any();

                    // Reopened before the rescan and the highlight below, so other updates are not
                    // blocked by them.
                    allowUpdateList = true;

                    if (reScanOcrIfMissing)
                    {
                        // Not awaited: the rescan waits 3 seconds and runs in the background.
                        RescanOcrFromUpdate();
                    }

                    // The bitwise & evaluates both sides, which is harmless here because both are
                    // plain values.
                    if (newAddedQuickImage != null & markNewReceipt)
                    {
                        try
                        {
                            QuickImageDescription q = ImageListResult.First(x => x.QuickImageFilename == newAddedQuickImage.QuickImageFilename);
                            if (q != null)
                            {
                                q.ItemBackgroundColor = Colors.LightGray;
                                imageListView.ScrollTo(q, ScrollToPosition.End, true);
                            }
                        }
                        catch
                        {
                            ;
                        }

                    }

                }
            }
            catch
            {
                // Reopens the gate after any failure so later updates are not blocked forever.
                allowUpdateList = true;
            }
        }

        /// <summary>
        /// Reopening the gate first stops a scan that is already running. The 3-second delay gives
        /// that scan time to notice before the new pass starts.
        /// </summary>
        private async Task RescanOcrFromUpdate()
        {
            allowRescanImages = true;
            await Task.Delay(3000);
            await RescanOcrIfMissing();
        }

        /// <summary>
        /// On first appearance it mirrors the storage-loading state in the progress indicator and
        /// applies any requested highlight. Every appearance either closes a page whose selection
        /// is already done or subscribes to expenseInfoPart changes. Only later appearances start
        /// an OCR rescan, which is not awaited.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (firstStartup)
            {
                cts.Cancel();
                documentPageContent.IsProgressing = App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading ? true : false;
                _ = EscapeProgressStateIfRunning();
                SetHighlightingQuickImage();
            }
            if (closeQuickImageList)
            {
                ClosePage();
            }
            else
            {
                App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;

            }

            if (!firstStartup)
                RescanOcrIfMissing();

            documentPageContent.ShowBackgroundMessage = !ImageListResult.Any();

            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Cancels the watchdog so its delayed reset does not fire while the page is hidden.
            cts.Cancel();
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;

        }

        /// <summary>
        /// Unsubscribes before popping so no change notification reaches a page that is leaving.
        /// </summary>
        private async Task ClosePage()
        {
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
            await Navigation.PopAsync(true);
        }

        /// <summary>
        /// Returns the first visible entry whose filename contains fileName, ignoring case, or
        /// null. A null name is caught and also gives null.
        /// </summary>
        private QuickImageDescription FindQuickImageFromFileName(string fileName)
        {
            try
            {
                foreach (QuickImageDescription imageItem in ImageListResult)
                {
                    if (imageItem.QuickImageFilename.ToUpper().Contains(fileName.ToUpper()))
                        return imageItem;
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Finishes an add or a scan for a file. It reads the entry's data file, copies currency,
        /// merchant, amount and date into the visible entry, un-highlights the others, clears the
        /// busy flag, saves, and scrolls to the entry. When rescan is false it also re-reads the
        /// list and highlights the entry.
        /// </summary>
        private async void StopImageProgressing(string filename, bool rescan)
        {
            try
            {
                QuickImageDescription quickImageDesc = FindQuickImageFromFileName(filename);
                if (quickImageDesc != null)
                {
                    // Image files keep their data in a file with the extension replaced, so
                    // "a.jpg" reads "a.dat". Other files append the extension, so "a.pdf" reads
                    // "a.pdf.dat".
                    QuickImageDescription qid = await QuickImageHandling.ReadQuickImageDataFile(quickImageDesc.IsImageFile ? Path.GetFileNameWithoutExtension(filename) + ".dat" : filename + ".dat", quickImageDesc.IsImageFile);

                    quickImageDesc.Currency = qid.Currency;
                    quickImageDesc.MerchantName = qid.MerchantName;
                    quickImageDesc.Amount = qid.Amount;
                    quickImageDesc.CreateDateTime = qid.CreateDateTime;
                    quickImageDesc.DateInfo = string.Empty;

                    foreach (QuickImageDescription item in ImageListResult)
                        if (item.QuickImageFilename != filename)
                            item.ItemBackgroundColor = Colors.White;
                    quickImageDesc.ActivityIsRunning = false;
                    await quickImageHandler.SaveQuickImageDataFile(quickImageDesc);
                    if (!rescan)
                    {
                        await UpdateQuickImageFileList(true, false);
                        // Looked up again after the rebuild, since the old reference may no longer
                        // be in ImageListResult.
                        quickImageDesc = ImageListResult.First(x => x.QuickImageFilename == filename);
                        quickImageDesc.ItemBackgroundColor = Colors.LightGray;
                    }
                    imageListView.ScrollTo(quickImageDesc, ScrollToPosition.End, true);
                }
            }
            catch
            {
                ;
            }
        }


        /// <summary>
        /// Property changes can come from background work, so each one is handled on the main
        /// thread. A list-update signal re-reads and highlights the new entry; the storage-loading
        /// flag drives the busy state; either stopped-progress name finishes that file.
        /// </summary>
        private void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                switch (e.PropertyName)
                {
                    case nameof(App.ExpensesFolder.expenseInfoPart.SharedImageFileUpdateQuickImageList):
                        await UpdateQuickImageFileList(true, false, true, true);
                        break;
                    case nameof(App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading):
                        if (App.ExpensesFolder.expenseInfoPart.SharedImageStorageIsLoading)
                            documentPageContent.IsBusy(true, false);
                        else
                            documentPageContent.IsBusy(false, false);
                        break;
                    case nameof(App.ExpensesFolder.expenseInfoPart.SharedImageFileIsStoppedProgressing):
                        if (!string.IsNullOrEmpty(App.ExpensesFolder.expenseInfoPart.SharedImageFileIsStoppedProgressing))
                            StopImageProgressing(App.ExpensesFolder.expenseInfoPart.SharedImageFileIsStoppedProgressing, true);
                        break;
                    case nameof(App.ExpensesFolder.expenseInfoPart.SharedImageFileRescanStoppedProgressing):
                        if (!string.IsNullOrEmpty(App.ExpensesFolder.expenseInfoPart.SharedImageFileRescanStoppedProgressing))
                            StopImageProgressing(App.ExpensesFolder.expenseInfoPart.SharedImageFileRescanStoppedProgressing, true);
                        break;
                }
            });
        }

        /// <summary>
        /// Clears the highlight and matching flag on every visible entry and drops any pending
        /// HighlightQuickImage.
        /// </summary>
        private void RemoveHighlightingQuickImage()
        {
            foreach (QuickImageDescription image in ImageListResult)
            {
                image.ItemBackgroundColor = Colors.White;
                image.IsMatchingQuickImage = false;
                HighlightQuickImage = null;
            }
        }

        /// <summary>
        /// Applies HighlightQuickImage to the first entry that matches by reference or filename,
        /// scrolls it to the top without animation, and clears the request so it happens only once.
        /// </summary>
        private void SetHighlightingQuickImage()
        {
            if (HighlightQuickImage != null)
            {
                foreach (QuickImageDescription qid in ImageListResult)
                {
                    if (qid == HighlightQuickImage || HighlightQuickImage.QuickImageFilename == qid.QuickImageFilename)
                    {
                        qid.ItemBackgroundColor = Colors.LightGray;
                        qid.IsMatchingQuickImage = true;
                        imageListView.ScrollTo(qid, ScrollToPosition.Start, false);
                        HighlightQuickImage = null;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// True when the page was opened from a document. Cells, ImagePage and the tap menu then
        /// offer Select instead of Add, and delete and move are hidden in the viewer.
        /// </summary>
        bool IsSelectionMode
        {
            get
            {
                return documentPage != null;
            }
        }

        public bool IsRefreshing { get; set; }
    }

}
