/*
 * Builds the route detail page of a mileage expense. The page holds a route layout with map and
 * distances, then the start address, any via points and the destination, plus an action to add a
 * via point. Via point geolocations live in the shared GeoStructure.CurrentViapointList, seeded
 * from route 0 in the constructor. viapointStackList holds one container per via point in the same
 * order, and DeleteViapoint relies on that order to map a container to a list index. Adding a via
 * point rebuilds the address stack through UpdateAddressDetails and then calls RecalculateRoute,
 * which modifies the selected route and copies the new distances into the layout and the expense.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.OS;
using ZennoRa.Custom_Controls;
using static ZennoRa.App;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Pages;

/// <summary>
/// This class is used for visualizing the details of the distance object in Mileage documents
/// </summary>
public class AddressDistanceDetails : ContentPage
{
    /// <summary>
    /// Expense taken from the attachments control; it owns the route list, route images and
    /// distances that this page reads and changes.
    /// </summary>
    private Expense expense;
    /// <summary>
    /// Map and distance view; its RouteIndex selects which entry of expense.routeDetailList is
    /// saved on Done, recalculated and passed to the search page.
    /// </summary>
    private RouteDetailLayout routeLayout;
    private DocumentPageTopBar pageTopBar;
    private Label fromEntry;
    private Label toEntry;
    /// <summary>
    /// Add action placed inside the scrolled content below the addresses;
    /// ScrollContent_PropertyChanged shows it only when the content fits.
    /// </summary>
    private StackLayout addViaPointScrollViewStack;
    /// <summary>
    /// Add action inside the bar pinned to the bottom of the page; it is wrapped by
    /// addViaPointActionBottomStack, whose visibility the scroll listener flips.
    /// </summary>
    private StackLayout addViaPointBottomActionStack;
    private AttachmentsControl attachmentsControl;
    private DalrodexUnderline viaPointScrollViewUnderline;
    private StackLayout addViaPointActionBottomStack;
    private StackLayout addViaPointActionScrollViewStack;
    private StackLayout addressDetailsStack;
    private StackLayout fromEntryStack;
    private StackLayout toEntryStack;
    /// <summary>
    /// One container per via point, keyed by a fresh Guid. DeleteViapoint counts entries up to a
    /// key and uses that count as the index into CurrentViapointList.
    /// </summary>
    private Dictionary<Guid, ViaPointContainer> viapointStackList = new Dictionary<Guid, ViaPointContainer>();
    /// <summary>
    /// True until the first OnAppearing completes; lets the scroll listener place the add action
    /// during the first layout passes.
    /// </summary>
    private bool firstStartup = true;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
    public AddressDistanceDetails(AttachmentsControl attachmentsControl)
    {
        Shell.SetNavBarIsVisible(this, false);
        AllowChange = true;
        this.attachmentsControl = attachmentsControl;
        this.expense = attachmentsControl.DocumentExpense;
        this.AllowEdit = attachmentsControl.AllowEdit;
        MileageDistance mileageDistance = expense.Distance;
        MileageAddress fromAddress = expense.AddressFrom;
        MileageAddress toAddress = expense.AddressTo;
        this.BackgroundColor = HelperConstants.ColorBackgroundColor;
        double fontSize = 15f;

        // Must run before UpdateAddressDetails(true) at the end of the constructor, which turns
        // each seeded geolocation into a container; a null or empty route list leaves the shared
        // list empty.
        UpdateViaPoints(0);

        if (Device.RuntimePlatform == Device.iOS)
        {
            NavigationPage.SetBackButtonTitle(this, "");
        }

        if (Device.RuntimePlatform == Device.Android)
        {
            Title = "       ";
        }

        pageTopBar = new DocumentPageTopBar(ZennoRa.Resx.DalrodexResources.RouteDetail_PageTitle);
        pageTopBar.RightButtonActionText = ZennoRa.Resx.DalrodexResources.HeaderAction_Done_Title;
        // Done: unless the layout has pushed its detail map, stores the selected route index on
        // the expense and refreshes the attachment list before popping back.
        pageTopBar.RightButtonAction = async () =>
        {
            if (routeLayout != null && !routeLayout.DetailMapPushed)
            {
                await this.expense.SetRouteIndex(this.routeLayout.RouteIndex);
                this.attachmentsControl.UpdateAttachmentList(false);
            }
            await this.Navigation.PopAsync(true);
        };
        this.BackgroundColor = Colors.White;

        // Setting up page controls
        fromEntry = new Label()
        {
            Margin = new Thickness(0, 1, 0, 0),
            WidthRequest = App.PageWidth - 20,
            Text = fromAddress.AddressDetails,
            TextColor = HelperConstants.ColorForegroundBlue,
            FontSize = fontSize,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        Image fromAddressMarker = new Image()
        {
            Source = ImageSource.FromFile("circle_darkblue.png"),
            WidthRequest = 15,
            HeightRequest = 15,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start
        };

        fromEntryStack = new StackLayout()
        {
            Margin = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 4),
            Spacing = 4,
            Orientation = StackOrientation.Horizontal,
            Children =
            {
              fromAddressMarker,
              this.fromEntry
            }
        };

        toEntry = new Label()
        {
            WidthRequest = App.PageWidth - 20,
            Text = toAddress.AddressDetails,
            TextColor = HelperConstants.ColorForegroundBlue,
            FontSize = fontSize,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        Image toAddressMarker = new Image()
        {
            Source = ImageSource.FromFile("destination_darkblue.png"),
            WidthRequest = 16,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start
        };

        // Platform-specific padding for the address markers
        switch (Device.RuntimePlatform)
        {
            case Device.iOS:
                toAddressMarker.Margin = new Thickness(0, 2, 0, 0);
                fromAddressMarker.Margin = new Thickness(0, 3, 0, 0);
                break;
            case Device.Android:
                toAddressMarker.Margin = new Thickness(0, 4, 0, 0);
                fromAddressMarker.Margin = new Thickness(0, 5, 0, 0);
                break;
        }

        toEntryStack = new StackLayout()
        {
            Margin = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(0, 4, 0, 0),
            Spacing = 4,
            Orientation = StackOrientation.Horizontal,
            Children =
            {
               toAddressMarker,
               this.toEntry
            }
        };

        var addViaPointBottomActionCaption = new Label
        {
            Text = ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
            TextColor = HelperConstants.ColorForegroundBlue,
            Opacity = 0.8,
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.End
        };

        var addViaPointCaption = new Label
        {
            Text = ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
            TextColor = HelperConstants.ColorForegroundBlue,
            Opacity = 0.8,
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.End
        };

        var addViaPointActionBottomArrow = new Image
        {
            Source = ImageSource.FromFile("plus_darkblue.png"),
            HeightRequest = 18,
            WidthRequest = 18,
            Margin = new Thickness(0),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start
        };

        var addViaPointArrow = new Image
        {
            Source = ImageSource.FromFile("plus_darkblue.png"),
            HeightRequest = 18,
            WidthRequest = 18,
            Margin = new Thickness(0),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start
        };

        // Both add actions start hidden for read-only documents, and both tap handlers check
        // AllowEdit again before doing anything.
        this.addViaPointScrollViewStack = new StackLayout
        {
            Spacing = 5,
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.End,
            IsVisible = this.AllowEdit,
            Children =
            {
              addViaPointActionBottomArrow,
              addViaPointBottomActionCaption
            }
        };

        this.addViaPointBottomActionStack = new StackLayout
        {
            Spacing = 5,
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.End,
            IsVisible = this.AllowEdit,
            Children =
            {
                addViaPointArrow,
                addViaPointCaption
            }
        };

        // Pinned add action. With no route details yet, asks for confirmation, builds the routes
        // through RefreshAddressDetails and then opens the search page for the selected route;
        // declining does nothing. With routes present it opens the search page directly, passing
        // this page and the route entry.
        addViaPointBottomActionStack.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(async () =>
            {
                if (AllowEdit)
                {
                    AllowChange = true;
                    if (expense.routeDetailList == null || expense.routeDetailList.Any() == false)
                    {
                        bool answer = await this.DisplayAlert(ZennoRa.Resx.DalrodexResources.RouteDetail_PageTitle,
                          ZennoRa.Resx.DalrodexResources.RouteDetail_DetailsMissing_Confirm,
                          ZennoRa.Resx.DalrodexResources.MessageConfirm_Yes, ZennoRa.Resx.DalrodexResources.MessageConfirm_No);
                        if (answer)
                        {
                            await RefreshAddressDetails();
                            await Navigation.PushAsync(new AddressSearchPage(this, expense, ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                              expense.routeDetailList[this.routeLayout.RouteIndex], 0), true);
                        }
                    }
                    else
                    {
                        await Navigation.PushAsync(new AddressSearchPage(this, expense, ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                          expense.routeDetailList[this.routeLayout.RouteIndex], 0), true);
                    }
                }
            }),
            NumberOfTapsRequired = 1
        });

        // Same flow as the pinned action, for the add action shown inside the scrolled content.
        addViaPointScrollViewStack.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new Command(async () =>
            {
                if (AllowEdit)
                {
                    AllowChange = true;
                    if (expense.routeDetailList == null || expense.routeDetailList.Any() == false)
                    {
                        bool answer = await this.DisplayAlert(ZennoRa.Resx.DalrodexResources.RouteDetail_PageTitle,
                          ZennoRa.Resx.DalrodexResources.RouteDetail_DetailsMissing_Confirm,
                          ZennoRa.Resx.DalrodexResources.MessageConfirm_Yes, ZennoRa.Resx.DalrodexResources.MessageConfirm_No);
                        if (answer == true)
                        {
                            await RefreshAddressDetails();
                            await Navigation.PushAsync(new AddressSearchPage(this, expense, ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                              expense.routeDetailList[this.routeLayout.RouteIndex], 0), true);
                        }
                    }
                    else
                    {
                        await Navigation.PushAsync(new AddressSearchPage(this, expense, ZennoRa.Resx.DalrodexResources.RouteDetails_AddNewViapoint_Caption,
                          expense.routeDetailList[this.routeLayout.RouteIndex], 0), true);
                    }
                }
            }),
            NumberOfTapsRequired = 1
        });

        // The layout gets the expense's route list by reference. In read-only mode the stored
        // entered and measured distances are shown as they are, since no recalculation can happen.
        routeLayout = new RouteDetailLayout(this.expense, this, AllowEdit);
        routeLayout.RouteDetailList = this.expense.routeDetailList;

        if (this.AllowEdit == false)
        {
            routeLayout.EnteredDistance = mileageDistance.DistanceEntered;
            routeLayout.CalculatedDistance = mileageDistance.DistanceMeasured;
        }


        // Filled by UpdateAddressDetails in the order start, via points, destination.
        this.addressDetailsStack = new StackLayout() { Spacing = 4, Margin = new Thickness(5, 0, 0, 0), };

        this.viaPointScrollViewUnderline = new ZennoRa.Custom_Controls.DalrodexUnderline(1, App.PageWidth - 20, HelperConstants.ColorTopLine);
        this.addViaPointActionScrollViewStack = new StackLayout
        {
            HeightRequest = 30,
            Spacing = 5,
            Margin = new Thickness(5, 0, 0, 0),
            Children =
          {
            viaPointScrollViewUnderline,
            this.addViaPointScrollViewStack
          }
        };

        this.addViaPointActionBottomStack = new StackLayout
        {
            IsVisible = true,
            Spacing = 5,
            Children =
          {
            new ZennoRa.Custom_Controls.DalrodexUnderline(1, App.PageWidth - 20, HelperConstants.ColorTopLine),
            this.addViaPointBottomActionStack
          }
        };


        StackLayout bottomDetailsStack = new StackLayout
        {
            Margin = new Thickness(5, 5, 15, 5),
            Spacing = 8,
            WidthRequest = App.PageWidth - 20,
            Children =
        {
          addressDetailsStack,
          this.addViaPointActionScrollViewStack
        }
        };

        StackLayout contentDetailsStack = new StackLayout
        {
            VerticalOptions = LayoutOptions.Start,
            Spacing = 2,
            Padding = new Thickness(0, 5, 0, 5),
            BackgroundColor = HelperConstants.ColorBackgroundColor,
            Children =
            {
              this.routeLayout,
              bottomDetailsStack
            }
        };

        // Non-notch phones gain 40 units. Example: page height 800 and top bar 60 on a non-notch
        // phone give a scroll height of 800 - 60 - 116 + 40 = 664. The pinned bar then starts at y
        // = 800 - 60 - 115 + 40 = 665, just below it.
        double adjustPage = App.IsNotchPhone ? 0 : 40;
        ScrollView fixDetailView = new ScrollView
        {
            VerticalOptions = LayoutOptions.Start,
            HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 116 + adjustPage,
            Content = contentDetailsStack
        };

        // Content size changes drive where the add action is shown.
        fixDetailView.PropertyChanged += ScrollContent_PropertyChanged;

        AbsoluteLayout pageAbsoluteLayout = new AbsoluteLayout()
        {
            VerticalOptions = LayoutOptions.Start,
            HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 65 + adjustPage,
        };

        AbsoluteLayout.SetLayoutBounds(fixDetailView,
          new Rect(0, 0, App.PageWidth, App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 116 + adjustPage));
        AbsoluteLayout.SetLayoutBounds(this.addViaPointActionBottomStack,
          new Rect(10, App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 115 + adjustPage, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        pageAbsoluteLayout.Children.Add(fixDetailView);
        pageAbsoluteLayout.Children.Add(this.addViaPointActionBottomStack);

        Content = new DocumentPageTemplate(pageTopBar, pageAbsoluteLayout, false, true);
        // Not awaited, since a constructor cannot await. initList true looks up an address for
        // each seeded geolocation and creates its container.
        UpdateAddressDetails(true);
    }


    public int NumberOfViaPoints { get; set; }

    /// <summary>
    /// Event handling for the scroll content to determine where the add via point action is shown.
    /// If the content overflows the ScrollView, the action is shown fixed at the bottom of the page.
    /// Otherwise the action is shown inside the ScrollView below the addresses.
    /// </summary>
    private void ScrollContent_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only content size changes matter. Overflow is content height minus visible height:
        // content 700 in a 664 view gives 36, which is over 10, so the pinned action shows and the
        // in-scroll action and its underline hide. Content 670 gives 6, so the in-scroll action
        // shows instead.
        if (e.PropertyName == "ContentSize")
        {
            ScrollView changedForm = sender as ScrollView;
            if (changedForm != null)
            {
                double overflow = changedForm.ContentSize.Height - changedForm.Height;
                // AllowChange is set true by every path here that alters the content, so once set
                // the check passes on each later size change.
                if (AllowChange || firstStartup)
                {
                    AllowChange = true;
                    if (overflow > 10f)
                    {
                        addViaPointActionBottomStack.IsVisible = true;
                        addViaPointScrollViewStack.IsVisible = false;
                        viaPointScrollViewUnderline.IsVisible = false;
                    }
                    else
                    {
                        addViaPointActionBottomStack.IsVisible = false;
                        addViaPointScrollViewStack.IsVisible = true;
                        viaPointScrollViewUnderline.IsVisible = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gate for the scroll listener; the constructor, tap handlers, address rebuilds and deletes
    /// set it true, and nothing in this class sets it false.
    /// </summary>
    private bool AllowChange
    {
        get;
        set;
    }

    /// <summary>
    /// Replaces the shared list with the geolocations of the given route. An index at or beyond the
    /// route count, or a null route list, leaves the list empty.
    /// </summary>
    private async void UpdateViaPoints(int routeIndex)
    {
        GeoStructure.CurrentViapointList.Clear();
        int count = expense.routeDetailList?.Count ?? 0;
        if (routeIndex < count)
        {
            foreach (string viapoint in expense.routeDetailList[routeIndex].ViaPoints)
            {
                GeoStructure.CurrentViapointList.Add(viapoint);
            }
        }
    }

    /// <summary>
    /// Appends the geolocation to the shared list and a matching container to the end of
    /// viapointStackList, keeping both in the same order. It then hides the layout's tap box,
    /// redraws the addresses and recalculates the route. An empty geolocation only shows an error.
    /// A null layout with a non-empty geolocation does nothing.
    /// </summary>
    public async Task SetViaPointWithAddress(string addressDetails, string geolocation)
    {
        if (routeLayout != null && string.IsNullOrEmpty(geolocation) == false)
        {
            GeoStructure.CurrentViapointList.Add(geolocation);
            Guid viapointGuid = Guid.NewGuid();
            viapointStackList.Add(viapointGuid, new ViaPointContainer(this, addressDetails, AllowEdit, viapointGuid));
            routeLayout.SetTapBoxVisibility(false);
            await UpdateAddressDetails();
            // No confirmation dialog here, because the user has just picked the point.
            await RecalculateRoute(false);
        }
        else if (string.IsNullOrEmpty(geolocation))
        {
            await DisplayAlert(ZennoRa.Resx.DalrodexResources.ErrorMessageTitle,
              "The via point is not recognized as a valid Google address",
              ZennoRa.Resx.DalrodexResources.Message_OK);
            return;
        }
    }


    private void SetViaPointAddress(string viaPointAddress)
    {
    }

    /// <summary>
    /// Rebuilds the address stack from scratch: start, each via point container in dictionary
    /// order, then destination. The layout's tap box is visible only while there are no via points.
    /// </summary>
    public async Task UpdateAddressDetails(bool initList = false)
    {
        // Used by the constructor while viapointStackList is still empty, so each seeded
        // geolocation gets exactly one container.
        if (initList)
        {
            foreach (string viapoint in GeoStructure.CurrentViapointList)
            {
                Guid viapointGuid = Guid.NewGuid();
                string viaPointAddress = await GeoStructure.GetCurrentLocationAddress(viapoint);
                viapointStackList.Add(viapointGuid, new ViaPointContainer(this, viaPointAddress, AllowEdit, viapointGuid));
            }
        }
        // Clearing first keeps repeated rebuilds from stacking the same rows twice.
        addressDetailsStack.Children.Clear();
        addressDetailsStack.Children.Add(fromEntryStack);


        foreach (KeyValuePair<Guid, ViaPointContainer> viaPoint in viapointStackList)
        {
            AllowChange = true;
            addressDetailsStack.Children.Add(viaPoint.Value);
        }
        AllowChange = true;
        addressDetailsStack.Children.Add(toEntryStack);
        routeLayout.SetTapBoxVisibility(!GeoStructure.CurrentViapointList.Any());
    }

    /// <summary>
    /// Builds routes when the expense has none. It shows the layout's busy state, clears the map
    /// and stores the CreateRoutes result as the entered distance, with "-1" or "-2" stored as an
    /// empty string. It then downloads the static map for route 0.
    /// </summary>
    public async Task RefreshAddressDetails()
    {
        routeLayout.IsProcessing(true);
        routeLayout.MapFilename = null;
        string result = await expense.CreateRoutes(true, 0);
        expense.Distance.DistanceEntered = result == "-1" || result == "-2" ? string.Empty : result;
        routeLayout.firstEnteredDistance = expense.Distance.DistanceEntered;
        routeLayout.RouteDetailList = this.expense.routeDetailList;
        await routeLayout.DownloadStaticMap(0);
        // Image 0 matches route 0, whose map was downloaded just above.
        routeLayout.MapFilename = this.expense.GetOrgRouteImageFilename(this.expense.imageList[0]);
        routeLayout.IsProcessing(false);
    }

    /// <summary>
    /// With confirm true, a yes/no dialog is shown, and "no" leaves everything unchanged. Otherwise
    /// the selected route is rebuilt with the current via points, its map attachment is
    /// regenerated, and its distances are converted to local units and shown.
    /// </summary>
    public async Task RecalculateRoute(bool confirm)
    {
        bool answer;
        if (confirm)
        {
            answer = await this.DisplayAlert(ZennoRa.Resx.DalrodexResources.RouteDetail_PageTitle,
                ZennoRa.Resx.DalrodexResources.RouteDetail_RecalculateRoute_Confirm,
                ZennoRa.Resx.DalrodexResources.MessageConfirm_Yes, ZennoRa.Resx.DalrodexResources.MessageConfirm_No);
        }
        else
        {
            answer = true;
        }
        if (answer)
        {
            // Set before the route changes so the attachments control treats the document as
            // changed.
            this.attachmentsControl.DocumentDataIsChange = true;
            routeLayout.IsProcessing(true);
            await this.expense.ModifyRoute(routeLayout.RouteIndex, GeoStructure.CurrentViapointList);
            await this.expense.AddRouteMapToAttachments(this.expense.routeDetailList[routeLayout.RouteIndex], GeoStructure.CurrentViapointList, false, routeLayout.RouteIndex);
            routeLayout.RouteDetailList = this.expense.routeDetailList;
            routeLayout.MapFilename = this.expense.GetOrgRouteImageFilename(this.expense.imageList[routeLayout.RouteIndex]);
            // DistanceOrg becomes the calculated distance, which is written back below as the
            // expense's measured distance; Distance becomes the entered distance.
            routeLayout.CalculatedDistance = this.expense.GetDistanceInLocalUnit(this.expense.routeDetailList[routeLayout.RouteIndex].DistanceOrg);
            routeLayout.EnteredDistance = this.expense.GetDistanceInLocalUnit(this.expense.routeDetailList[routeLayout.RouteIndex].Distance);
            routeLayout.FerryDistance = this.expense.GetDistanceInLocalUnit(this.expense.routeDetailList[routeLayout.RouteIndex].FerryDistance);
            expense.Distance.DistanceEntered = routeLayout.EnteredDistance;
            expense.Distance.DistanceMeasured = routeLayout.CalculatedDistance;
            // Redraws the addresses before ending the busy state, so the spinner covers the whole
            // update.
            await UpdateAddressDetails();
            routeLayout.IsProcessing(false);
        }
    }

    /// <summary>
    /// Finds the container's position by counting the entries before its key, removes the
    /// geolocation at that position if it is in range, then removes the container. Example: keys A,
    /// B and C with id B give index 1, so the second geolocation is removed. An unknown id changes
    /// nothing.
    /// </summary>
    public void DeleteViapoint(Guid id)
    {
        if (viapointStackList.ContainsKey(id))
        {
            int indexCount = 0;
            foreach (KeyValuePair<Guid, ViaPointContainer> viaPoint in viapointStackList)
            {
                if (viaPoint.Key == id)
                {
                    break;
                }
                indexCount++;
            }
            if (indexCount < GeoStructure.CurrentViapointList.Count)
            {
                GeoStructure.CurrentViapointList.RemoveAt(indexCount);
            }
            AllowChange = true;
            viapointStackList.Remove(id);
            viapointStackList = new Dictionary<Guid, ViaPointContainer>(viapointStackList);
            routeLayout.SetTapBoxVisibility(!GeoStructure.CurrentViapointList.Any());
            // The rebuild runs as a discarded task; deleting does not recalculate the route here.
            _ = UpdateAddressDetails();
        }
    }


    /// <summary>
    /// Copied from the attachments control. It decides whether add actions show, how containers are
    /// created and whether stored distances are preset.
    /// </summary>
    private bool AllowEdit
    {
        get;
        set;
    }

    /// <summary>
    /// Also runs when returning from pushed pages. If the layout pushed its detail map and the
    /// expense reports a changed address, the flag is cleared and a confirmed recalculation starts
    /// without being awaited. DetailMapPushed is reset so that Done saves the route index again.
    /// </summary>
    protected override void OnAppearing()
    {
        if (routeLayout != null)
        {
            if (routeLayout.DetailMapPushed && expense.mileageAddressIsChanged)
            {
                expense.mileageAddressIsChanged = false;
                RecalculateRoute(true);
            }
            routeLayout.DetailMapPushed = false;
        }
        base.OnAppearing();
        // Cleared after the base call; from then on the scroll listener depends on AllowChange
        // alone.
        firstStartup = false;
    }

    protected override void OnDisappearing()
    {

        base.OnDisappearing();
    }

}
