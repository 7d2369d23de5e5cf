/*
 * Two row controls for a per diem document page, built as absolute layouts that read and edit the
 * page's current Expense. The first shows how many per diem detail entries exist and hides itself
 * when there are none; a tap either shows an alert or opens the details page. The second shows a
 * current-location header above an expandable list of location entries keyed by time, and rebuilds
 * that list from the expense on each update. Each rebuilt row can be tapped to edit its entry or
 * deleted through its remove icon. Both classes write changes back to the expense and call back
 * into the DocumentPage so it can refresh its own state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// Summary row for per diem details, with a calendar icon, a caption with the entry count, an
    /// arrow and a bottom separator line.
    /// </summary>
    public class PerDiemDetailElementsControl : AbsoluteLayout
    {
        TapGestureRecognizer clickFieldRecognizer;

        private LabelDocumentCaption controlLabel;
        private Pages.DocumentPage documentPage;

        Image assistImage;
        Label settlementDocumentsLabel;
        Image controlIcon;
        DalrodexUnderline seperatorLine;

        /// <summary>
        /// documentPage must be assigned before initialization, because UpdateControlLabel (called
        /// during initialization) reads the expense through it. The child views are created first
        /// and only then positioned and added to the layout.
        /// </summary>
        public PerDiemDetailElementsControl(Pages.DocumentPage documentPage)
        {
            this.documentPage = documentPage;

            InitializePerDiemDetailElementsControl();
            CreatePerDiemDetailElementsControl();
            App.ExpensesFolder.expenseInfoPart.PropertyChanged += (sender, args) =>
            {
                Device.BeginInvokeOnMainThread(() => { });
            };
        }

        private void InitializePerDiemDetailElementsControl()
        {
            assistImage = new Image
            {
                HeightRequest = 15,
                WidthRequest = 15,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                Source = ImageSource.FromFile("arrowright_white.png")
            };

            controlIcon = new Image()
            {
                Source = ImageSource.FromFile("calendar_empty_white.png"),
                WidthRequest = 22,
                HeightRequest = 22,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit
            };

            settlementDocumentsLabel = new Label();

            // The separator is 1 unit high and spans the full page width.
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            this.HeightRequest = HelperConstants.DocumentElementHeight;
            this.BackgroundColor = HelperConstants.ColorForegroundBlue;

            controlLabel = new LabelDocumentCaption(Resx.DalrodexResources.OpenList_Documents);
            controlLabel.LabelHeight = 60;
            controlLabel.CaptionSize = "Large";
            controlLabel.TextColor = Colors.White;
            // Called only after controlLabel exists; with an empty detail list this also collapses
            // the control right away.
            UpdateControlLabel();
            SetupTabGesture();
        }

        private void CreatePerDiemDetailElementsControl()
        {
            // The icon sits at x 6 and the caption at x 34. The arrow is placed 40 units from the
            // right edge. The separator is placed at DocumentElementHeight - 1 so it occupies the
            // last row of the control.
            AbsoluteLayout.SetLayoutBounds(controlIcon, new Rect(6, 19, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(controlLabel, new Rect(34, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(assistImage, new Rect(App.PageWidth - 40, 23, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            this.Children.Add(controlIcon);
            this.Children.Add(controlLabel);
            this.Children.Add(assistImage);
            this.Children.Add(seperatorLine);
        }

        /// <summary>
        /// The caption stays empty when the expense has no detail entries; otherwise the resource
        /// format gets the entry count, so 3 entries pass 3. Visibility follows the same emptiness
        /// test.
        /// </summary>
        public void UpdateControlLabel()
        {
            string perDiemDetailControlInfo = string.Empty;

            if (DocumentExpense.detailList.Any())
            {
                perDiemDetailControlInfo = string.Format(Resx.DalrodexResources.PerDiemDetail_ControlInfo, DocumentExpense.detailList.Count);
            }
            controlLabel.Text = perDiemDetailControlInfo;

            ToggleControlVisibility(DocumentExpense.detailList.Any());
        }

        /// <summary>
        /// Acts only when the requested state differs from the current one; repeated calls with the
        /// same value do nothing. A new view is visible by default in MAUI, so the first call with
        /// false takes the collapse branch. Being async void, callers cannot await the collapse.
        /// </summary>
        public async void ToggleControlVisibility(bool isVisible)
        {
            if (!this.IsVisible && isVisible)
            {
                this.IsVisible = true;
                if (Device.RuntimePlatform == "iOS")
                {
                    // On iOS the height grows from 0 to DocumentElementHeight in 16 ms steps over
                    // 300 ms; other platforms jump straight to the final height.
                    new Animation((d) => this.HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", 16, 300);
                }
                else
                {
                    this.HeightRequest = HelperConstants.DocumentElementHeight;
                }
            }
            else if (this.IsVisible && !isVisible)
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    new Animation((d) => this.HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", 16, 300);
                    // The 350 ms wait outlasts the 300 ms animation, so the view is hidden only
                    // after it has visibly shrunk to 0.
                    await Task.Delay(350);
                }
                else
                {
                    this.HeightRequest = 0;
                }

                this.IsVisible = false;
            }
        }

        private void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1
            };
            clickFieldRecognizer.Command = new Command(async () =>
            {
                // When multi-destination per diem is allowed but the page has no departure
                // location, an alert with the page title is shown instead of navigating.
                if (DataStructure.PerDiemDetailMultiDestinationAllowed && !documentPage.PerDiemDepartureLocationHaveValue())
                {
                    await documentPage.DisplayAlert(documentPage.CurrentPageTitle, Resx.DalrodexResources.PerDiem_DepartureLocationIsNeeded_Err, Resx.DalrodexResources.Message_OK);
                }
                else
                {
                    // Navigation here is this control's own navigation; the details page receives
                    // the same DocumentPage so it works on the same expense.
                    await Navigation.PushAsync(new Pages.PerDiemDetailsPage(documentPage));
                }
            });
            GestureRecognizers.Add(clickFieldRecognizer);
        }

        /// <summary>
        /// Read through the page on every access, so the control always sees whichever expense the
        /// page currently holds.
        /// </summary>
        private Expense DocumentExpense => documentPage.DocumentExpense;
        private string SettlementDescription => DocumentExpense.Description;
    }

    /// <summary>
    /// Location header with an expand/collapse arrow, and below it a stack of rows, one per entry
    /// in the expense's perDiemDetailLocationList (time key, location code value).
    /// </summary>
    public class PerDiemDetailsLocationControl : AbsoluteLayout
    {
        TapGestureRecognizer clickFieldRecognizer;

        private ExpandCollapseImage expandCollapseImage;
        private LabelDocumentCaption headerTitleLabel;
        private Expense DocumentExpense { get; set; }
        private Pages.DocumentPage perDiemDetailDocumentPage;

        private StackLayout documentListStack;
        private AbsoluteLayout headerTitleStack;

        /// <summary>
        /// Total height of the rows in documentListStack, 40 per row; added to
        /// DocumentElementHeight when the list is expanded.
        /// </summary>
        private int detailControlHeight = 0;

        private bool isExpanded = false;

         /// <summary>
         /// Maps each row layout's Id to the time key of its entry, so the tap handlers can find
         /// the matching entry in the expense.
         /// </summary>
         private Dictionary<Guid, TimeSpan> locationList = new Dictionary<Guid, TimeSpan>();

        /// <summary>
        /// DocumentExpense is set first because InitializeControl builds the header text from it.
        /// The final UpdateLocationControl fills the rows and forces the list open.
        /// </summary>
        public PerDiemDetailsLocationControl(Expense perDiemDetailExpense, Pages.DocumentPage documentPage)
        {
            DocumentExpense = perDiemDetailExpense;
            perDiemDetailDocumentPage = documentPage;
            InitializeControl();
            SetupControl();
            UpdateLocationControl();
        }

        private void InitializeControl()
        {
            expandCollapseImage = new ExpandCollapseImage();

            this.HeightRequest = HelperConstants.DocumentElementHeight;
            this.BackgroundColor = HelperConstants.ColorForegroundBlue;

            // This initial header text uses only the lookup description; UpdateLocationControl
            // replaces it right after construction.
            string departureLocationCode = LocationDescription(DocumentExpense.PerDiemDetailCurrentLocationCode);
            headerTitleLabel = new LabelDocumentCaption(Resx.DalrodexResources.PerDiemDetail_CurrentLocationCaption + ": " + departureLocationCode)
            {
                CaptionSize = "Large",
                WidthRequest = App.PageWidth - 50,
                Opacity = 1,
                FontAttributes = FontAttributes.Bold,
                LabelHeight = 60,
                TextColor = Colors.White
            };

            headerTitleStack = new AbsoluteLayout() { WidthRequest = App.PageWidth - 20 };

            // Rows are spaced 12 units apart on Android and 10 elsewhere.
            documentListStack = new StackLayout {Spacing = Device.RuntimePlatform == "Android" ? 12 : 10};
           
            SetupTabGesture();
        }

        private void SetupControl()
        {
            headerTitleStack.Children.Add(headerTitleLabel);
            // The header is inset 20 units and the arrow sits 40 from the right edge. The list
            // starts just below the header at y = DocumentElementHeight, which is why the expanded
            // height is DocumentElementHeight + detailControlHeight.
            AbsoluteLayout.SetLayoutBounds(headerTitleStack, new Rect(20, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(expandCollapseImage, new Rect(App.PageWidth - 40, 23, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(documentListStack, new Rect(20, HelperConstants.DocumentElementHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(headerTitleStack);
            this.Children.Add(expandCollapseImage);
            this.Children.Add(documentListStack);
        }

        /// <summary>
        /// Resolves a location code to its description from the "PD-DEST. COUNTRY/REG" lookup.
        /// </summary>
        private string LocationDescription(string locationCode)
        {
            return DataStructure.GetLookupDescription("PD-DEST. COUNTRY/REG", locationCode);
        }

        public void UpdateLocationControl()
        {
            // The arrow is shown only while at least one location entry exists.
            expandCollapseImage.IsVisible = DocumentExpense.perDiemDetailLocationList.Count > 0;

            var currentPerDiemDetailLocation = perDiemDetailDocumentPage.GetCurrentPerDiemDetailLocation(DocumentExpense, true);
            string perDiemDetailLocationCaption = LocationDescription(DocumentExpense.PerDiemDetailCurrentLocationCode);

            // The page's current-location string is preferred; when it is null or empty, the
            // description of PerDiemDetailCurrentLocationCode is used instead.
            var headerLocationAndTime = string.IsNullOrEmpty(currentPerDiemDetailLocation) ? perDiemDetailLocationCaption : currentPerDiemDetailLocation;
            headerTitleLabel.Text = Resx.DalrodexResources.PerDiemDetail_CurrentLocationCaption + ": " + headerLocationAndTime;

            // The height and the rows are reset together so that detailControlHeight matches the
            // rows about to be rebuilt.
            detailControlHeight = 0;
            documentListStack.Children.Clear();

            // Each entry's key is a TimeSpan formatted as a time, and its value is a location code
            // shown through the lookup.
            foreach (var item in DocumentExpense.perDiemDetailLocationList)
            {
                var timeLabel = new Label { Text = DataStructure.FormatTime(item.Key), TextColor = Colors.White };
                var locationIdLabel = new Label { Text = LocationDescription(item.Value), TextColor = Colors.White }; 

                var imgTrashBin_x1 = new Image
                {
                    Source = ImageSource.FromFile("cancel.png"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 0, 0, 0),
                    HeightRequest = 20,
                    WidthRequest = 20,
                    BackgroundColor = Colors.Transparent

                };
                var stackLayoutImageRemovePost_x1 = new StackLayout();
                stackLayoutImageRemovePost_x1.Padding = new Thickness(5, 5, 5, 5);
                stackLayoutImageRemovePost_x1.Children.Add(imgTrashBin_x1);

                // The time label is at x 0 and the location label at x 100 inside a row narrower
                // than the page by 200.
                var detailItemMainLayout = new AbsoluteLayout() { WidthRequest = App.PageWidth - 200 };
                detailItemMainLayout.Children.Add(timeLabel);
                AbsoluteLayout.SetLayoutBounds(locationIdLabel, new Rect(100, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                detailItemMainLayout.Children.Add(locationIdLabel);

                // The command parameter is the row layout, whose Id leads through locationList
                // back to the entry's time key. Nothing happens unless the page allows editing.
                var tapRemoveImgGesture = new TapGestureRecognizer() { Command = new Command(async (o) =>
                        {
                            AbsoluteLayout mainLayout = (AbsoluteLayout)o;
                            if (mainLayout != null && perDiemDetailDocumentPage.AllowEdit)
                            {
                                if (locationList.TryGetValue(mainLayout.Id, out TimeSpan locationTimeKey))
                                {
                                    // MinValue is only a placeholder; foundIndex decides whether
                                    // the key is used.
                                    TimeSpan detailKey = TimeSpan.MinValue;
                                    bool foundIndex = false;
                                    foreach (var detailListItem in DocumentExpense.perDiemDetailLocationList)
                                    {
                                        if (detailListItem.Key == locationTimeKey)
                                        {
                                            detailKey = detailListItem.Key;
                                            foundIndex = true;
                                            break;
                                        }
                                    }
                                    if (foundIndex)
                                    {
                                        // After removal, the stored destinations string is
                                        // cleared, the page refreshes its details and clears the
                                        // per diem amount, the document is marked changed, and the
                                        // rows are rebuilt.
                                        DocumentExpense.perDiemDetailLocationList.Remove(detailKey);
                                        detailControlHeight -= 40;
                                        DocumentExpense.PerDiemDetailDestinations = string.Empty;
                                        perDiemDetailDocumentPage.UpdateDetailsList();
                                        perDiemDetailDocumentPage.ClearPerDiemDetailAmount();
                                        perDiemDetailDocumentPage.DocumentDataIsChanged = true;
                                        UpdateLocationControl();
                                    }
                                }
                            }
                        }), CommandParameter = detailItemMainLayout, NumberOfTapsRequired = 1 };
                stackLayoutImageRemovePost_x1.GestureRecognizers.Add(tapRemoveImgGesture);

                // Editing looks up the entry's key and value the same way and passes both to the
                // location and time picker.
                var tapEditGesture = new TapGestureRecognizer()
                {
                    Command = new Command((async (o) =>
                    {
                        AbsoluteLayout mainLayout = (AbsoluteLayout)o;

                        if (mainLayout != null && perDiemDetailDocumentPage.AllowEdit)
                        {
                            if (locationList.TryGetValue(mainLayout.Id, out TimeSpan timeKey))
                            {
                                var detailKey = TimeSpan.MinValue;
                                var detailValue = string.Empty;
                                bool foundIndex = false;
                                foreach (var detailListItem in DocumentExpense.perDiemDetailLocationList)
                                {
                                    if (detailListItem.Key == timeKey)
                                    {
                                        detailKey = detailListItem.Key;
                                        detailValue = detailListItem.Value;
                                        foundIndex = true;
                                        break;
                                    }
                                }
                                if (foundIndex)
                                {
                                    await Navigation.PushAsync(new Pages.LocationAndTimePicker(DocumentExpense, perDiemDetailDocumentPage, detailKey, detailValue, true), true);
                                    // The old entry is removed right after the picker page is
                                    // pushed, then the list is forced open and rebuilt.
                                    DocumentExpense.perDiemDetailLocationList.Remove(detailKey);
                                    detailControlHeight -= 40;
                                    ExpandCollapseLocationControlList(true);
                                    UpdateLocationControl();
                                }
                            }
                        }
                    })),
                    CommandParameter = detailItemMainLayout,
                    NumberOfTapsRequired = 1
                };
                detailItemMainLayout.GestureRecognizers.Add(tapEditGesture);

                // Element Ids are unique Guids, so each row maps to exactly one time key.
                locationList.Add(detailItemMainLayout.Id, item.Key);

                // An outer layout holds the row and the remove icon, which sits 62 units from the
                // right edge.
                AbsoluteLayout mainDetailItemLayout = new AbsoluteLayout();
                mainDetailItemLayout.Children.Add(detailItemMainLayout);
                AbsoluteLayout.SetLayoutBounds(stackLayoutImageRemovePost_x1, new Rect(App.PageWidth - 62, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                mainDetailItemLayout.Children.Add(stackLayoutImageRemovePost_x1);
                documentListStack.Children.Add(mainDetailItemLayout);
                // Three entries, for example, give detailControlHeight = 120.
                detailControlHeight += 40;
            }
            // Forcing runs the expand branch whenever entries exist, so the list is open after
            // each rebuild; with no entries it takes the collapse branch instead.
            ExpandCollapseLocationControlList(true);
        }

        /// <summary>
        /// Tapping anywhere on the control toggles the location list.
        /// </summary>
        private void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1
            };
            clickFieldRecognizer.Command = new Command(async () =>
            {
                await ExpandCollapseLocationControlList();
            });
            GestureRecognizers.Add(clickFieldRecognizer);
        }

        /// <summary>
        /// Same show/hide logic as the summary row, but it animates on every platform and always
        /// waits 350 ms before hiding.
        /// </summary>
        public async void ToggleControlVisibility(bool isVisible)
        {
            if (!this.IsVisible && isVisible)
            {
                this.IsVisible = true;
                new Animation((d) => this.HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", 16, 300);
            }
            else if (this.IsVisible && !isVisible)
            {
                new Animation((d) => this.HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", 16, 300);
                await Task.Delay(350);
                this.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs only when entries exist or when forced; forcing resets isExpanded to false so the
        /// expand branch is chosen. The list collapses when it is already expanded or has no
        /// entries. Example: with 2 rows the control grows from DocumentElementHeight to
        /// DocumentElementHeight + 80.
        /// </summary>
        private async Task ExpandCollapseLocationControlList(bool forceExpanded = false)
        {
            if (HaveDetailLocations || forceExpanded)
            {
                if (forceExpanded)
                {
                    isExpanded = false;
                }

                if (isExpanded || (DocumentExpense.perDiemDetailLocationList.Count == 0))
                {
                    expandCollapseImage.ToggleArrow();
                    if (Device.RuntimePlatform == "iOS")
                    {
                        // On iOS the height shrinks from the expanded height over 200 ms; the 350
                        // ms wait below lets that finish before the list is hidden.
                        new Animation((d) => this.HeightRequest = d, HelperConstants.DocumentElementHeight + detailControlHeight, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "CollapseList", 16, 200);
                    }
                    else
                    {
                        this.HeightRequest = HelperConstants.DocumentElementHeight;
                    }

                    await Task.Delay(350);
                    documentListStack.IsVisible = false;
                    isExpanded = false;
                }
                else
                {
                    expandCollapseImage.ToggleArrow();
                    // The list must be visible before growing, so the rows appear during the
                    // animation.
                    documentListStack.IsVisible = true;
                    if (Device.RuntimePlatform == "iOS")
                    {
                        new Animation((d) => this.HeightRequest = d, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + detailControlHeight, Easing.Linear).Commit(documentListStack, "ExpandList", 16, 200);
                        await Task.Delay(200);
                    }
                    // Set on every platform, so the final height is exact even after the iOS
                    // animation.
                    this.HeightRequest = HelperConstants.DocumentElementHeight + detailControlHeight;
                    isExpanded = true;
                }
            }
        }

        /// <summary>
        /// Writes the given text straight into the header, without the lookup used elsewhere.
        /// </summary>
        public void SetLocation(string location)
        {
            headerTitleLabel.Text = "Current location: " + location;
        }

        /// <summary>
        /// True when the expense has at least one location entry.
        /// </summary>
        bool HaveDetailLocations => DocumentExpense.perDiemDetailLocationList.Count > 0;
    }
}
