/*
 * A vertical layout with two parts: a distance summary row, and below it a square map image with
 * left and right arrows that cycle through alternative routes. The constructor builds the distance
 * row, the progress indicator and the map layer. The RouteDetailList setter must run after
 * construction, because it changes the arrow controls that are created there. The shared mapIndex
 * selects both the route in routeDetailList and the image in expense.imageList. Changing routes
 * uses the matching image if one exists, downloads a map through DownloadStaticMap when connected,
 * or otherwise keeps the old index, and then writes the selected route's distances back into
 * expense.Distance.
 */
using ZennoRa.Pages;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls;

public class RouteDetailLayout : StackLayout
{
    /// <summary>
    /// Zero-based selection, used as an index into routeDetailList and expense.imageList; the
    /// header shows it as mapIndex + 1.
    /// </summary>
    private int mapIndex;

    /// <summary>
    /// Controls whether the arrows appear, whether arrow and map taps do anything, and whether the
    /// route header is shown.
    /// </summary>
    private bool allowEditRoute;

    private List<RouteDetail> routeDetailList;

    private MapPage mapPage;

    /// <summary>
    /// Both map dimensions come from App.PageWidth, so the map area is a square as wide as the
    /// page.
    /// </summary>
    private readonly double mapHeight;

    private readonly double mapWidth;

    /// <summary>
    /// Assigned 50 in CreateTabBoxes and used as both the size and the centring offset of the arrow
    /// images.
    /// </summary>
    private double arrowIconHeight;

    private StackLayout distanceLayout2;

    private AbsoluteLayout mapLayout2;

    private Label distanceLabel;

    private Label distanceCalculatedLabel;

    /// <summary>
    /// A read-only Label that shows the formatted entered distance; only the EnteredDistance setter
    /// changes its text.
    /// </summary>
    private Label distanceEnteredEntry;

    private Label mapHeaderLabel;

    private Image mapImage;

    /// <summary>
    /// Drawn over mapImage in the absolute layout. Its colour turns the map grey while a download
    /// runs or when no image exists, and it also receives map taps.
    /// </summary>
    private BoxView backgroudBoxView;

    private Image ferryUsedImage;

    private StackLayout ferryUsedImageStack;

    private BoxView tabBoxLeft;

    private BoxView tabBoxRight;

    private Image tabImageLeft;

    private Image tabImageRight;

    private ActivityIndicator indicator;

    /// <summary>
    /// Attached to both mapImage and backgroudBoxView, so a tap works whichever of the two is on
    /// top.
    /// </summary>
    private TapGestureRecognizer openUrlTapRecognizer;

    /// <summary>
    /// Steps to the previous route; it is shared by the left arrow image and the left tap box.
    /// </summary>
    private TapGestureRecognizer tabRecognizer1;

    /// <summary>
    /// Steps to the next route; it is shared by the right arrow image and the right tap box.
    /// </summary>
    private TapGestureRecognizer tabRecognizer2;

    private Expense expense;

    private AddressDistanceDetails addressDistPage;

    /// <summary>
    /// Holds the formatted value, or empty when parsing or formatting failed.
    /// </summary>
    private string calculatedDistance = string.Empty;

    private string enteredDistance = string.Empty;

    private string attachmentFilename = string.Empty;

    private int LabelFontSize = Device.RuntimePlatform == "iOS" ? 14 : 16;

    /// <summary>
    /// Captured from the expense before SetDistanceFields can overwrite
    /// expense.Distance.DistanceEntered, so the RouteDetailList setter can restore the original
    /// entry.
    /// </summary>
    public string firstEnteredDistance = string.Empty;

    /// <summary>
    /// Stored exactly as assigned; unlike the other distances it is not parsed or reformatted.
    /// </summary>
    private string ferryDistance = string.Empty;

    /// <summary>
    ///     Initializes a new instance of the <see cref="RouteDetailLayout" /> class.
    /// </summary>
    /// <param name="exp"> The exp.</param>
    /// <param name="addrPage"> The detail page.</param>
    /// <param name="allowEdit"> Whether the route may be changed.</param>
    public RouteDetailLayout(Expense exp, AddressDistanceDetails addrPage, bool allowEdit)
    {
        // Height and width both equal the page width, so the map stays square at any screen width.
        mapHeight = App.PageWidth;
        mapWidth = App.PageWidth;
        addressDistPage = addrPage;
        expense = exp;
        DetailMapPushed = false;
        allowEditRoute = allowEdit;

        //Preferred layout settings
        Spacing = 15;

        // Read before any route selection writes back into expense.Distance.
        firstEnteredDistance = expense.Distance.DistanceEntered;

        distanceLayout2 = new StackLayout { Orientation = StackOrientation.Vertical, WidthRequest = App.PageWidth };
        //road map
        mapLayout2 = new AbsoluteLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            HeightRequest = App.PageWidth,
            WidthRequest = App.PageWidth,
            Margin = new Thickness(0)
        };
        // Created here so that CreateMapLayout can add it above the image and IsProcessing can
        // tint it.
        backgroudBoxView = new BoxView { WidthRequest = mapWidth, HeightRequest = mapHeight, BackgroundColor = Colors.Transparent };

        //progress
        CreateProgressIndicator();

        //Controls

        CreateDistanceLayout();
        // Must follow CreateProgressIndicator, because it positions and adds the indicator, and it
        // needs mapLayout2 and backgroudBoxView created above.
        CreateMapLayout();

        // Replaces the 15 set earlier, so 2 is the spacing in effect between the distance row and
        // the map.
        Spacing = 2;

        // The distance row is added first, so it appears above the map.
        Children.Add(distanceLayout2);
        Children.Add(mapLayout2);
    }

    /// <summary>
    ///     Gets or sets a value indicating whether the detail map page was pushed.
    /// </summary>
    /// <value> True if the detail map page was pushed.</value>
    public bool DetailMapPushed { get; set; }

    /// <summary>
    ///     Gets the route index.
    /// </summary>
    /// <value> The route index.</value>
    public int RouteIndex { get => mapIndex; }

    /// <summary>
    ///     Gets or sets the route detail list.
    /// </summary>
    /// <value> The route detail list.</value>
    public IList<RouteDetail> RouteDetailList
    {
        get => routeDetailList;
        set
        {
            //only pick the actual route list
            routeDetailList = value.ToList();

            //disable if Viapoints
            bool isViaPointsRoute = GeoStructure.CurrentViapointList.Any();
            // With one route or none there is nothing to cycle through, so both arrows and both
            // transparent tap boxes are hidden.
            if (routeDetailList == null || routeDetailList.Count() <= 1)
            {
                tabImageLeft.IsVisible = false;
                tabImageRight.IsVisible = false;
                tabBoxLeft.IsVisible = false;
                tabBoxRight.IsVisible = false;
            }
            else
            {
                // With several routes the arrows show only when editing is allowed and there are
                // no via points. For example, 3 routes, allowEdit true and an empty via point list
                // give visible arrows.
                tabImageLeft.IsVisible = allowEditRoute && !isViaPointsRoute;
                tabImageRight.IsVisible = allowEditRoute && !isViaPointsRoute;
                tabBoxLeft.IsVisible = allowEditRoute && !isViaPointsRoute;
                tabBoxRight.IsVisible = allowEditRoute && !isViaPointsRoute;
            }

            if (routeDetailList != null && routeDetailList.Any())
            {
                // Reassigning the list keeps the current selection while it is still below the new
                // list's count; otherwise the first route is selected.
                if (mapIndex >= routeDetailList.Count)
                {
                    mapIndex = 0;
                }

                // Distances come from the selected route, converted to the expense's local unit
                // and then formatted by the property setters.
                CalculatedDistance = expense.GetDistanceInLocalUnit(routeDetailList[mapIndex].DistanceOrg);
                FerryDistance = expense.GetDistanceInLocalUnit(routeDetailList[mapIndex].FerryDistance);
                // This shows the distance captured at construction, not the route's own Distance
                // as SetDistanceFields does.
                EnteredDistance = firstEnteredDistance;
                // The image at the same index is used if one exists; otherwise the placeholder
                // image is shown.
                MapFilename = expense.imageList.Count() > mapIndex ? expense.GetOrgRouteImageFilename(expense.imageList[mapIndex]) : string.Empty;
            }
            else
            {
                // Without routes, the view falls back to the expense's first attachment and its
                // stored measured distance.
                mapIndex = 0;
                MapFilename = expense.imageList.Any() ? expense.GetOrgRouteImageFilename(expense.imageList[0]) : string.Empty;
                EnteredDistance = firstEnteredDistance;
                CalculatedDistance = expense.Distance.DistanceMeasured;
            }

            // Runs last because NoOfRoutes depends on the list that was just assigned.
            SetMapHeader();
        }
    }

    /// <summary>
    ///     Gets the no of route images.
    /// </summary>
    /// <value> The no of route images.</value>
    public int NoOfRouteImages
    {
        get
        {
            int count = 0;
            foreach (string imageFilename in expense.imageList)
            {
                // Only attachments that IsMileageRouteImage accepts are counted; other attachments
                // are skipped.
                if (expense.IsMileageRouteImage(imageFilename))
                {
                    count += 1;
                }
            }

            return count;
        }
    }

    /// <summary>
    ///     Gets the no of routes.
    /// </summary>
    /// <value> The no of routes.</value>
    public int NoOfRoutes
    {
        get
        {
            // A null list counts as zero routes.
            int rdCount = routeDetailList == null ? 0 : routeDetailList.Count();
            int count = 0;
            foreach (string imageFilename in expense.imageList)
            {
                if (expense.IsMileageRouteImage(imageFilename))
                {
                    count += 1;
                }
            }

            // The larger of the two counts. For example, 2 stored route images and 3 routes give
            // 3; a null list with 2 images gives 2.
            return Math.Max(count, rdCount);
        }
    }

    /// <summary>
    ///     Gets or sets the calculated distance.
    /// </summary>
    /// <value> The calculated distance.</value>
    public string CalculatedDistance
    {
        get => calculatedDistance;
        set
        {
            string formattedDistance = string.Empty;
            try
            {
                // Any exception while parsing or formatting is swallowed, so unreadable input
                // leaves an empty string in the label.
                double realValue = DataStructure.GetDoubleValueFromString(value);
                formattedDistance = expense.FormatDoubleValue("DISTANCE", realValue, false, true);
            }
            catch
            {
            }

            calculatedDistance = formattedDistance;
            // Refreshes the label text, which combines this value with the unit caption.
            SetCalculatedDistance();
        }
    }

    /// <summary>
    ///     Gets or sets the entered distance.
    /// </summary>
    /// <value> The DistanceEntered.</value>
    public string EnteredDistance
    {
        get => enteredDistance;
        set
        {
            string formattedDistance = string.Empty;
            try
            {
                double realValue = DataStructure.GetDoubleValueFromString(value);
                formattedDistance = expense.FormatDoubleValue("DISTANCE", realValue, false, true);
            }
            catch
            {
            }

            enteredDistance = formattedDistance;
            // The label is updated as soon as the value is set; there is no separate refresh call
            // for it.
            distanceEnteredEntry.Text = formattedDistance;
        }
    }

    /// <summary>
    ///     Gets or sets the ferry distance.
    /// </summary>
    /// <value> The Ferry distance.</value>
    public string FerryDistance
    {
        get => ferryDistance;
        set
        {
            ferryDistance = value;
            // The warning icon is visible only when the value is neither empty nor exactly "0".
            ferryUsedImage.IsVisible = !(string.IsNullOrEmpty(value)) && value != "0";
        }
    }

    /// <summary>
    ///     Gets or sets the filename of the map.
    /// </summary>
    /// <value> The filename of the map image.</value>
    public string MapFilename
    {
        get => attachmentFilename;
        set
        {
            attachmentFilename = value;
            if (!string.IsNullOrEmpty(value))
            {
                // Stored names carry no extension, so ".jpg" is appended when loading; an empty
                // name shows "empty.png".
                mapImage.Source = ImageSource.FromFile(attachmentFilename + ".jpg");
            }
            else
            {
                mapImage.Source = ImageSource.FromFile("empty.png");
            }
        }
    }

    /// <summary>
    ///     Checks as processing in progress.
    /// </summary>
    /// <param name="isProcessing"> If processing.</param>
    public void IsProcessing(bool isProcessing)
    {
        bool isViaPointsRoute = GeoStructure.CurrentViapointList.Any();
        // Arrow visibility depends only on the processing state, a route count above one and the
        // absence of via points. The transparent tap boxes are left as they are.
        tabImageLeft.IsVisible = !isProcessing && RouteDetailList != null && RouteDetailList.Count() > 1 && !isViaPointsRoute;
        tabImageRight.IsVisible = !isProcessing && RouteDetailList != null && RouteDetailList.Count() > 1 && !isViaPointsRoute;
        // A translucent grey overlay dims the map while work is in progress.
        backgroudBoxView.Color = isProcessing ? Color.FromRgba(200, 200, 200, 120) : Colors.Transparent;
        indicator.IsVisible = isProcessing;
        indicator.IsRunning = isProcessing;
    }

    /// <summary>
    ///     Downloads the static map.
    /// </summary>
    /// <param name="index"> The index.</param>
    /// <returns> The <see cref="Task" />.</returns>
    public async Task DownloadStaticMap(int index)
    {
        // The old image is cleared first, so the previous route's map is not shown during the
        // download.
        MapFilename = string.Empty;
        IsProcessing(true);
        // The route and its via points come from routeDetailList[mapIndex], while index is passed
        // separately; both callers pass mapIndex.
        await expense.AddRouteMapToAttachments(routeDetailList[mapIndex], routeDetailList[mapIndex].ViaPoints, true, index);

        IsProcessing(false);

        // Reads the image back at mapIndex after the download. If none is found, the next line
        // keeps the grey overlay so the empty area stays visible.
        MapFilename = expense.imageList.Count() > mapIndex ? expense.GetOrgRouteImageFilename(expense.imageList[mapIndex]) : string.Empty;
        backgroudBoxView.Color = string.IsNullOrEmpty(MapFilename) ? Color.FromRgba(200, 200, 200, 120) : Colors.Transparent;
    }

    /// <summary>
    ///     Sets the calculated distance.
    /// </summary>
    private void SetCalculatedDistance()
    {
        // Calculated distance
        string labelText = "(" + DalrodexResources.RouteDetail_CalculatedDistanceTemplate + ")";
        string unit = DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit);
        // The resource template receives the formatted distance as its first argument and the unit
        // caption as its second.
        labelText = string.Format(labelText, calculatedDistance, unit);
        distanceCalculatedLabel.Text = labelText;
    }

    /// <summary>
    ///     Sets the next route.
    /// </summary>
    /// <returns> The <see cref="Task" />.</returns>
    private async Task SetNextRoute()
    {
        // Counts route images as well as route details, so images without a matching route are
        // included in the cycle.
        int mapCount = Math.Max(NoOfRouteImages, routeDetailList.Count());
        int currentIndex = mapIndex;

        // Wraps to the first route after the last one. For example, with mapCount 3, index 2
        // becomes 0.
        mapIndex = (mapIndex < mapCount - 1) ? mapIndex + 1 : 0;

        // A stored mileage image at the new index is reused without a download.
        if (expense.imageList != null && expense.imageList.Count() > mapIndex && expense.IsMileageRouteImage(expense.imageList[mapIndex]))
        {
            // The header is updated before loading the image, so it shows the new position at
            // once.
            SetMapHeader();
            MapFilename = expense.GetOrgRouteImageFilename(expense.imageList[mapIndex]);
            backgroudBoxView.Color = Colors.Transparent;
        }
        else if (DataStructure.IsConnected)
        {
            SetMapHeader();
            // The header already shows the new index while the download runs.
            await DownloadStaticMap(mapIndex);
        }
        else
        {
            // When offline with no stored image, the previous index is restored. The alert is not
            // awaited, so the distance refresh below runs straight away.
            mapIndex = currentIndex;
            SetMapHeader();
            _ = addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, "You are not connected", DalrodexResources.Message_OK);
        }

        // Runs in every branch; the index may point past the route list, in which case
        // SetDistanceFields clears the distances.
        SetDistanceFields();
    }

    /// <summary>
    ///     Sets the previous route.
    /// </summary>
    /// <returns> The <see cref="Task" />.</returns>
    private async Task SetPreviousRoute()
    {
        int mapCount = Math.Max(NoOfRouteImages, routeDetailList.Count());
        int currentIndex = mapIndex;

        // Wraps from the first route to the last. For example, with mapCount 3, index 0 becomes 2.
        mapIndex = (mapIndex > 0) ? mapIndex - 1 : mapCount - 1;

        if (expense.imageList != null && expense.imageList.Count() > mapIndex && expense.IsMileageRouteImage(expense.imageList[mapIndex]))
        {
            MapFilename = expense.GetOrgRouteImageFilename(expense.imageList[mapIndex]);
            backgroudBoxView.Color = Colors.Transparent;
        }
        else if (DataStructure.IsConnected)
        {
            // Unlike SetNextRoute, the header is updated only after the download finishes.
            await DownloadStaticMap(mapIndex);
        }
        else
        {
            mapIndex = currentIndex;
            _ = addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, "You are not connected", DalrodexResources.Message_OK);
        }

        // Fields and then the header are refreshed for whichever index remains after the branches
        // above.
        SetDistanceFields();
        SetMapHeader();
    }

    /// <summary>
    ///     Sets the distance fields.
    /// </summary>
    private void SetDistanceFields()
    {
        // Only a route that exists in the list supplies distances; an index reached through a
        // stored image alone falls to the else branch.
        if (routeDetailList != null && mapIndex < routeDetailList.Count())
        {
            CalculatedDistance = expense.GetDistanceInLocalUnit(routeDetailList[mapIndex].DistanceOrg);
            EnteredDistance = expense.GetDistanceInLocalUnit(routeDetailList[mapIndex].Distance);
            FerryDistance = expense.GetDistanceInLocalUnit(routeDetailList[mapIndex].FerryDistance);
            // Writes the formatted getter values back, so the displayed route becomes the
            // expense's distance.
            expense.Distance.DistanceEntered = EnteredDistance;
            expense.Distance.DistanceMeasured = CalculatedDistance;
        }
        else
        {
            // Clears both the display and the expense's distances when the selected index has no
            // route.
            CalculatedDistance = String.Empty;
            EnteredDistance = string.Empty;
            expense.Distance.DistanceEntered = string.Empty;
            expense.Distance.DistanceMeasured = string.Empty;
        }
    }

    /// <summary>
    ///     Sets the map header.
    /// </summary>
    private void SetMapHeader()
    {
        // Shown only when there is more than one route and editing is allowed.
        if (NoOfRoutes > 1 && allowEditRoute)
        {
            mapHeaderLabel.IsVisible = true;
            // The template receives the one-based position and the total. For example, mapIndex 1
            // with 3 routes passes 2 and 3.
            mapHeaderLabel.Text = string.Format(DalrodexResources.RouteDetail_RouteMapHeaderLabel, mapIndex + 1, NoOfRoutes);
        }
        else
        {
            mapHeaderLabel.IsVisible = false;
        }
    }

    /// <summary>
    ///     Visualizes the left tab.
    /// </summary>
    /// <returns> The <see cref="Task" />.</returns>
    private async Task VisualizeLeftTab()
    {
        // Gives the arrow a brief 300 ms highlight as tap feedback.
        tabImageLeft.BackgroundColor = Color.FromRgba(170, 170, 170, 70);
        await Task.Delay(300);
        tabImageLeft.BackgroundColor = Colors.Transparent;
    }

    /// <summary>
    ///     Visualizes the right tab.
    /// </summary>
    /// <returns> The <see cref="Task" />.</returns>
    private async Task VisualizeRightTab()
    {
        tabImageRight.BackgroundColor = Color.FromRgba(170, 170, 170, 70);
        await Task.Delay(300);
        tabImageRight.BackgroundColor = Colors.Transparent;
    }

    /// <summary>
    ///     Creates the progress indicator.
    /// </summary>
    private void CreateProgressIndicator()
    {
        indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, WidthRequest = 20, HeightRequest = 20 };
        // Visibility and running state are bound to "IsBusy" on the binding context; IsProcessing
        // also sets both properties directly.
        indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
    }

    /// <summary>
    ///     Sets the visibility.
    /// </summary>
    /// <param name="isVisible"> The is visible.</param>
    public void SetTapBoxVisibility(bool isVisible)
    {
        // Only the header label's visibility changes here.
        mapHeaderLabel.IsVisible = isVisible;
    }

    /// <summary>
    ///     Create tab boxes
    /// </summary>
    private void CreateTabBoxes()
    {
        arrowIconHeight = 50;
        tabRecognizer1 = new TapGestureRecognizer
        {
            Command = new Command(
            async () =>
            {
                // Taps are ignored when route editing is not allowed.
                if (allowEditRoute)
                {
                    // The highlight is not awaited, so it runs at the same time as the route
                    // change.
                    VisualizeLeftTab();
                    await this.SetPreviousRoute();
                }
            }),
            NumberOfTapsRequired = 1
        };

        tabRecognizer2 = new TapGestureRecognizer
        {
            Command = new Command(
            async () =>
            {
                if (allowEditRoute)
                {
                    VisualizeRightTab();
                    await this.SetNextRoute();
                }
            }),
            NumberOfTapsRequired = 1
        };

        tabImageLeft = new Image { Source = ImageSource.FromFile("arrowleft.png"), HeightRequest = arrowIconHeight, WidthRequest = arrowIconHeight, Opacity = 0.6 };
        tabImageLeft.GestureRecognizers.Add(tabRecognizer1);

        tabImageRight = new Image { Source = ImageSource.FromFile("arrowright.png"), HeightRequest = arrowIconHeight, WidthRequest = arrowIconHeight, Opacity = 0.6 };
        tabImageRight.GestureRecognizers.Add(tabRecognizer2);

        // Transparent 60 by 300 boxes give a taller tap area than the 50-pixel arrow image.
        tabBoxLeft = new BoxView { WidthRequest = 60, HeightRequest = 300, BackgroundColor = Colors.Transparent };
        tabBoxLeft.GestureRecognizers.Add(tabRecognizer1);

        tabBoxRight = new BoxView { WidthRequest = 60, HeightRequest = 300, BackgroundColor = Colors.Transparent };
        tabBoxRight.GestureRecognizers.Add(tabRecognizer2);
    }

    /// <summary>
    ///     Creates the map layout.
    /// </summary>
    private void CreateMapLayout()
    {
        // Must come first, because the layout bounds and child list below use the tab controls it
        // creates.
        CreateTabBoxes();

        //OpenUrlTapRecognizer
        openUrlTapRecognizer = new TapGestureRecognizer
        {
            Command = new Command(
            async () =>
            {
                if (allowEditRoute)
                {
                    // A tap opens the detail map only for a route that exists in the list;
                    // otherwise the user is asked whether to refresh the address details.
                    if (mapIndex < routeDetailList.Count())
                    {
                        IList<string> routePoints = GeoStructure.DecodePolylineList(routeDetailList[mapIndex].PolyLineData);
                        double distance = Convert.ToDouble(routeDetailList[mapIndex].Distance, System.Globalization.CultureInfo.InvariantCulture);

                        // The flag is set before pushing, so the page state reflects the open
                        // detail map.
                        DetailMapPushed = true;

                        // MapPage receives this layout, the expense and the selected route.
                        mapPage = new MapPage(this, expense, routeDetailList[mapIndex], null, null, false) { ShowAddressStatus = false };
                        bool isPushed = true;
                        await Navigation.PushAsync(mapPage, isPushed);
                    }
                    else if (await addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, DalrodexResources.RouteDetail_DetailsMissing_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                    {
                        addressDistPage.RefreshAddressDetails();
                    }
                }
            }),
            NumberOfTapsRequired = 1
        };

        mapImage = new Image
        {
            WidthRequest = mapWidth,
            HeightRequest = mapHeight,
            Aspect = Aspect.AspectFill,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0)
        };
        // Children are drawn in the order added: image first, then the overlay, tap boxes, arrows
        // and the indicator on top.
        mapLayout2.Children.Add(mapImage);
        mapLayout2.Children.Add(backgroudBoxView);

        //add layout bounds
        AbsoluteLayout.SetLayoutBounds(tabBoxLeft, new Rect(0, ((double)mapHeight - 150) / 2f, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The right box's x position equals the map width minus its 60-pixel width. With a page
        // width of 400, both boxes start at y = (400 - 150) / 2 = 125.
        AbsoluteLayout.SetLayoutBounds(tabBoxRight, new Rect((double)mapWidth - 60, ((double)mapHeight - 150) / 2f, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The arrows are centred vertically. With a page width of 400, y = (400 - 50) / 2 = 175.
        AbsoluteLayout.SetLayoutBounds(tabImageLeft, new Rect(0, (mapHeight - arrowIconHeight) / 2f, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(tabImageRight, new Rect((double)mapWidth - arrowIconHeight, (mapHeight - arrowIconHeight) / 2f, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The offset of 10 is half the indicator's 20-pixel size, which centres it on the map.
        AbsoluteLayout.SetLayoutBounds(indicator, new Rect((double)mapWidth / 2f - 10, (double)mapHeight / 2f - 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        mapLayout2.Children.Add(tabBoxLeft);
        mapLayout2.Children.Add(tabBoxRight);
        mapLayout2.Children.Add(tabImageLeft);
        mapLayout2.Children.Add(tabImageRight);

        mapLayout2.Children.Add(indicator);

        // The same recognizer goes on both image and overlay, so taps reach it even while the
        // overlay covers the image.
        mapImage.GestureRecognizers.Add(openUrlTapRecognizer);
        backgroudBoxView.GestureRecognizers.Add(openUrlTapRecognizer);
    }

    /// <summary>
    ///     Creates the distance layout.
    /// </summary>
    private void CreateDistanceLayout()
    {
        //top label
        mapHeaderLabel = new Label { TextColor = HelperConstants.ColorForegroundBlue, VerticalTextAlignment = TextAlignment.Center };

        // The caption includes the expense's distance unit, resolved once at construction.
        distanceLabel = new Label { Text = DalrodexResources.RouteDetail_DistanceLabel + " (" + DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit) + "): ", FontSize = 16, HorizontalOptions = LayoutOptions.End, VerticalTextAlignment = TextAlignment.Center, TextColor = HelperConstants.ColorForegroundBlue };
        distanceEnteredEntry = new Label { VerticalTextAlignment = TextAlignment.Center, TextColor = HelperConstants.ColorForegroundBlue, FontSize = 16, HorizontalOptions = LayoutOptions.End };

        // calculatedDistance is still empty at this point, so the label starts with a blank
        // distance.
        string labelText = string.Format("(" + DalrodexResources.RouteDetail_CalculatedDistanceTemplate + ")", calculatedDistance, DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit));

        distanceCalculatedLabel = new Label { Text = labelText, TextColor = Color.FromRgba(150, 150, 150, 200), FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 14 : 16 };

        ferryUsedImage = new Image
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 0),
            IsEnabled = true,
            HeightRequest = 20,
            WidthRequest = 20,
            Source = ImageSource.FromFile("warning.png"),
            IsVisible = false
        };

        // The 10-pixel margin around the 20-pixel icon makes it easier to tap.
        ferryUsedImageStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(10, 10, 10, 10),
            HeightRequest = 20,
            WidthRequest = 20,
            Children =
           {
                    this.ferryUsedImage
                }
        };

        TapGestureRecognizer ferryRecognizer = new TapGestureRecognizer
        {
            Command = new Command(
               async () =>
               {
                   // Only a ferry distance that is neither empty nor "0" produces the explanatory
                   // alert.
                   if (!string.IsNullOrEmpty(FerryDistance) && FerryDistance != "0")
                   {
                       string warning = string.Format(DalrodexResources.RouteDetail_FerryDetail_Msg, FerryDistance, DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit));
                       await addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, warning, DalrodexResources.Message_OK);
                   }
               }),
            NumberOfTapsRequired = 1
        };

        ferryUsedImageStack.GestureRecognizers.Add(ferryRecognizer);

        StackLayout labelStack = new StackLayout
        {
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Children =
           {
               this.mapHeaderLabel
           }
        };

        // Right-aligned row in the order: ferry warning icon, caption, then entered distance.
        StackLayout distanceStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.End,
            Orientation = StackOrientation.Horizontal,
            Spacing = 1,
            Margin = new Thickness(0, 0, 5, 0),
            Children =
            {
                ferryUsedImageStack,
                distanceLabel,
                distanceEnteredEntry
            }
        };

        //Grid to always align to right
        Grid distanceGrid = new Grid { WidthRequest = App.PageWidth };
        // These are star widths, so the two columns split the width in a 1 to 2 ratio whatever the
        // page width.
        distanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(App.PageWidth / 3, GridUnitType.Star) });
        distanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2 * App.PageWidth / 3, GridUnitType.Star) });
        // The route header goes in the left third and the distance row in the right two thirds.
        distanceGrid.Add(labelStack, 0, 0);
        distanceGrid.Add(distanceStack, 1, 0);

        distanceLayout2.Children.Add(distanceGrid);
    }
}
