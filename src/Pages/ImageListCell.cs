/*
 * Builds one row of the quick image list: a swipeable cell whose thumbnail, date, vendor, amount
 * and busy spinner are bound by property name to a QuickImageDescription binding context. The
 * constructor lays out the row in an absolute layout, wraps it in a SwipeView with edit actions on
 * the right and a view action on the left, and subscribes to the page's close-swipe event. Each
 * swipe action casts the binding context and hands it to the matching method on the
 * BrowseQuickImagePage passed in. A static swipe view field, shared by all cells, lets a swipe on
 * one row close the row left open before it. When the binding context changes, the mode given at
 * construction decides whether the select or the move swipe item is shown.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa.Pages;


public class ImageListCell : ViewCell
{
    private Image imageCell;

    private Image checkboxImage;

    private Label imageFileInfo;

    private Label dateInfoLabel;

    private Label locationInfoLabel;

    private Label amountInfoLabel;

    private Label VendorInfoLabel;

    private Frame imageFrame;

    /// <summary>
    /// Fixed at construction; OnBindingContextChanged reads it to reveal the select swipe item
    /// instead of the move one.
    /// </summary>
    private bool isSelectionMode;

    private MenuItem deleteAction;

    private MenuItem showAction;

    private MenuItem detailsAction;

    private MenuItem locationAction;

    private MenuItem moveAction;

    private MenuItem selectAction;

    private MenuItem viewAction;

    private SwipeItem deleteSwipeItem;

    private SwipeItem showSwipeItem;

    private SwipeItem detailsSwipeItem;

    private SwipeItem moveSwipeItem;

    private SwipeItem selectSwipeItem;

    private SwipeItem viewSwipeItem;

    /// <summary>
    /// Handed to the SwipeView's right side; holds five items, three of which start hidden.
    /// </summary>
    private List<SwipeItem> swipeItemsRight;

    private List<SwipeItem> swipeItemsLeft;

    /// <summary>
    /// Static, so every cell reads and writes the same field: during construction it briefly holds
    /// the cell's own new view, and afterwards it tracks the view most recently swiped open.
    /// </summary>
    private static SwipeView swipeView;

    private AbsoluteLayout imageListLayout;

    private ActivityIndicator indicator;

    /// <summary>
    /// Receives every action and raises the close-swipe event; the action handlers check it for
    /// null before calling it.
    /// </summary>
    private BrowseQuickImagePage imageBrowserPage;

	public ImageListCell(BrowseQuickImagePage imageListPage, bool selectionMode)
	{
        imageBrowserPage = imageListPage;

        isSelectionMode = selectionMode;

        // Must run before the indicator stack layout is built further down, because that layout's
        // Children initializer reads the indicator field at that moment.
        CreateProgressIndicator();

        imageCell = new Image { HeightRequest = HelperConstants.ImagePreviewListHeight, WidthRequest = HelperConstants.ImagePreviewListWidth, Aspect = Aspect.AspectFill };
        imageCell.SetBinding(Image.SourceProperty, "QuickThumbnailImageSource"); // Binding to the ImageSource property in the data model


        // Clipping together with the 4-point corner radius trims the aspect-filled thumbnail to
        // the rounded frame.
        imageFrame = new Frame
        {
            Content = imageCell,
            IsClippedToBounds = true,
            Padding = 0,
            HasShadow = false,
            CornerRadius = 4f,
            BorderColor = Colors.LightGray,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            HeightRequest = HelperConstants.ImagePreviewListHeight,
            WidthRequest = HelperConstants.ImagePreviewListWidth,
        };


        StackLayout imageStackLayout = new StackLayout
        {
            HeightRequest = HelperConstants.ImagePreviewListHeight,
            WidthRequest = HelperConstants.ImagePreviewListWidth,
            Margin = new Thickness(0, 15, 0, 15),
            Children	= { imageFrame}
        };

        checkboxImage = new Image
        {
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = HelperConstants.ImageCheckBoxSize,
            WidthRequest = HelperConstants.ImageCheckBoxSize,
            Source = ImageSource.FromFile("checkbox_unchecked.png"),
            BackgroundColor = Colors.Transparent
        };
        // Once a binding context supplies SelectedImage, this binding replaces the checkbox file
        // source set above.
        checkboxImage.SetBinding(Image.SourceProperty, "SelectedImage"); // Binding to the ImageSource property in the data model

        imageFileInfo = new Label {HeightRequest = 100,
            LineHeight = 1.3,
            FontSize = Device.RuntimePlatform == Device.iOS ? 14 : 13,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        imageFileInfo.SetBinding(Label.TextProperty, "ImageInformation"); // Binding to the Information property in the data model

        dateInfoLabel = new Label
        {
            FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 14 : 13,
            TextColor = Colors.Black,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 23,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        dateInfoLabel.SetBinding(Label.TextProperty, "DateInfo");

        locationInfoLabel = new Label
        {
            FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 14 : 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        locationInfoLabel.SetBinding(Label.TextProperty, "AddressLocationInfo");
        // The label hides whenever the model's visibility flag is false, so rows without an
        // address lose the line.
        locationInfoLabel.SetBinding(Label.IsVisibleProperty, "AddressLocationInfoVisible");

        amountInfoLabel = new Label
        {
            FontSize = Device.RuntimePlatform == Device.iOS ? 14 : 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 23,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        amountInfoLabel.SetBinding(Label.TextProperty, "AmountInfo");
        // Weight and colour come from the model, so each row can style its amount differently.
        amountInfoLabel.SetBinding(Label.FontAttributesProperty, "AmountFontAttribute");
        amountInfoLabel.SetBinding(Label.TextColorProperty, "AmountTextColor");

        VendorInfoLabel = new Label
        {
            FontSize = Device.RuntimePlatform == Device.iOS ? 14 : 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 23,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        VendorInfoLabel.SetBinding(Label.TextProperty, "VendorInfoListName");
        VendorInfoLabel.SetBinding(Label.FontAttributesProperty, "VendorFontAttribute");
        VendorInfoLabel.SetBinding(Label.TextColorProperty, "VendorTextColor");


        // A 70-point height plus 11-point top and bottom margins comes to 92, fitting three
        // 23-point labels (69) inside the 100-point row.
        StackLayout informationStackLayout = new StackLayout
        {
            HeightRequest = 70,
            Margin = new Thickness(0, 11, 0, 11),
            Children ={ dateInfoLabel, VendorInfoLabel, amountInfoLabel }
        };

        // Create a grid with two columns and one row
        var imageGrid = new Grid
        {
            ColumnSpacing = 20, 
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 100,
        };

        // Fixed width of the thumbnail column; the second column takes what remains.
        var itemSize = 55;
        var availableSizePageContent = App.PageWidth - 10; 

        imageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(itemSize, GridUnitType.Absolute)});
        // The second column is a star column, so the number is a weight, not a width: with
        // App.PageWidth 400 the weight is 390 - 55 = 335, yet as the only star column it still
        // fills all width left after 55 points and the 20-point spacing.
        imageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(availableSizePageContent - itemSize, GridUnitType.Star) });
        // Add the image and information stack layouts to the grid
        imageGrid.Add(imageStackLayout, 0, 0);
        imageGrid.Add(informationStackLayout, 1, 0);


        
        var indicatorStackLayout = new StackLayout
        {
            Padding = new Thickness(1, 1, 1, 1),
            Children ={ indicator}
        };


        var underlineItem = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

        imageListLayout = new AbsoluteLayout
        {
            BackgroundColor = Colors.White,
            WidthRequest = App.PageWidth,
            HeightRequest = 100,
        };
        // The bound ItemBackgroundColor overrides the white default; SwipeView_SwipeStarted sets
        // it back to white on the model.
        imageListLayout.SetBinding(AbsoluteLayout.BackgroundColorProperty, "ItemBackgroundColor");

        // Set the initial position and size for each stack layout
        imageListLayout.SetLayoutBounds(imageGrid, new Rect(15, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));        
        // Centres the spinner roughly horizontally: with a 400-point page it sits at x = 190, 40
        // points down.
        imageListLayout.SetLayoutBounds(indicatorStackLayout, new Rect((App.PageWidth / 2) - 10, 40, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // Puts the separator on the bottom edge of the 100-point row, one point higher on non-iOS
        // platforms.
        imageListLayout.SetLayoutBounds(underlineItem, new Rect(0, DeviceInfo.Platform == DevicePlatform.iOS ? 100 : 99, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        // Children added later are drawn above earlier ones, so the spinner and separator sit over
        // the grid.
        imageListLayout.Children.Add(imageGrid);
        imageListLayout.Children.Add(indicatorStackLayout);
        imageListLayout.Children.Add(underlineItem);
        // Must follow the creation of imageListLayout, which becomes the SwipeView content; called
        // earlier, the content would be null.
        CreateSwipeMenu();
        // The page keeps a reference to this cell through the event until the cell disappears.
        imageBrowserPage.CloseSwipeMenuHandler += CloseSwipeMenuHandler;

        // Reads the static field right after CreateSwipeMenu, while it still holds this cell's new
        // view; after a swipe elsewhere it could point at another row.
        View = swipeView;

    }

    /// <summary>
    /// Builds MenuItem counterparts of the swipe actions, wired to the same handlers, so either
    /// kind of trigger reaches the page the same way.
    /// </summary>
    private void CreateMenuActions()
    {
        viewAction = new MenuItem()
        {
            Text = DalrodexResources.SharedImage_ViewFile_Action
        };
        viewAction.Clicked += ViewAction_Clicked;
        selectAction = new MenuItem()
        {
            Text = DalrodexResources.HeaderAction_Select_Title
        };
        selectAction.Clicked += SelectAction_Clicked;
        moveAction = new MenuItem()
        {
            Text = DalrodexResources.HeaderAction_Add_Title
        };
        moveAction.Clicked += MoveAction_Clicked;
        deleteAction = new MenuItem
        {
            Text = DalrodexResources.ActionMenu_Delete,
            IsDestructive = true
        };
        deleteAction.Clicked += DeleteAction_Clicked;
        showAction = new MenuItem
        {
            Text = DalrodexResources.ActionMenu_Show,
        };
        showAction.Clicked += ShowAction_Clicked;
        detailsAction = new MenuItem
        {
            Text = DalrodexResources.ActionMenu_Edit,
        };
        detailsAction.Clicked += DetailsAction_Clicked;
    }

    /// <summary>
    /// Detaches this cell's handlers from its swipe items and from the page's close-swipe event
    /// when the cell is finalized.
    /// </summary>
    ~ImageListCell()
    {   
        deleteSwipeItem.Invoked -= DeleteAction_Clicked;
        showSwipeItem.Invoked -= ShowAction_Clicked;
        detailsSwipeItem.Invoked -= DetailsAction_Clicked;
        moveSwipeItem.Invoked -= MoveAction_Clicked;
        selectSwipeItem.Invoked -= SelectAction_Clicked;
        viewSwipeItem.Invoked -= ViewAction_Clicked;
        imageBrowserPage.CloseSwipeMenuHandler -= CloseSwipeMenuHandler;
    }

    /// <summary>
    /// Show, move and select items start hidden; OnBindingContextChanged reveals move or select,
    /// while delete, details and the left-side view item show from the start.
    /// </summary>
    private void CreateSwipeMenu()
    {
        deleteSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.ActionMenu_Delete,
            BackgroundColor = Colors.Red,
        };
        showSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.ActionMenu_Show,
            BackgroundColor = Colors.LightGray,
            IsVisible = false
        };
        detailsSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.ActionMenu_Edit,
            BackgroundColor = Colors.LightGray,
        };
        moveSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.HeaderAction_Add_Title,
            BackgroundColor = Colors.LightGray,
            IsVisible = false
        };
        selectSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.HeaderAction_Select_Title,
            BackgroundColor = Colors.LightGray,
            IsVisible = false
        };
        viewSwipeItem = new SwipeItem
        {
            Text = DalrodexResources.SharedImage_ViewFile_Action,
            BackgroundColor = Colors.LightGray,
            IsVisible = true
        };

        // SwipeItem.Invoked and MenuItem.Clicked both use the EventHandler signature, so one set
        // of handlers serves both kinds of action.
        deleteSwipeItem.Invoked += DeleteAction_Clicked;
        showSwipeItem.Invoked += ShowAction_Clicked;
        detailsSwipeItem.Invoked += DetailsAction_Clicked;
        moveSwipeItem.Invoked += MoveAction_Clicked;
        selectSwipeItem.Invoked += SelectAction_Clicked;
        viewSwipeItem.Invoked += ViewAction_Clicked;

        swipeItemsRight = new List<SwipeItem> { deleteSwipeItem, showSwipeItem, detailsSwipeItem, moveSwipeItem, selectSwipeItem };
        swipeItemsLeft = new List<SwipeItem> { viewSwipeItem };

        swipeView = new SwipeView
        {
            // Configure the right-side swipe items
            RightItems = new SwipeItems(swipeItemsRight),
            LeftItems = new SwipeItems(swipeItemsLeft),
            Content = imageListLayout
        };

        swipeView.SwipeStarted += SwipeView_SwipeStarted;
        swipeView.SwipeEnded += SwipeView_SwipeEnded;
    }

    /// <summary>
    /// Clears the row highlight on the model, closes any other row left open, then records this
    /// view as the open one.
    /// </summary>
    private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
    {
        // A context of another type throws InvalidCastException here, while a null context passes
        // through and is skipped.
        var quickPhoto = (QuickImageDescription)BindingContext;
        if (quickPhoto is not null)
        {
            quickPhoto.ItemBackgroundColor = Colors.White;
        }
        // Example: row A is open and the user starts swiping row B; the field still holds A,
        // sender is B, so A closes with animation and the field then becomes B.
        if (swipeView is not null && sender != swipeView)
        {
            swipeView.Close(animated: true);
        }
        // If the sender is not a SwipeView, the as cast stores null.
        swipeView = sender as SwipeView;
    }

    private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
    {
        // When a swipe ends with the menu closed, the field is cleared so later close requests and
        // swipes do not act on a closed view.
        if (!e.IsOpen)
        {
            swipeView = null;
        }
    }

    /// <summary>
    /// Closes whichever view the static field tracks, which may belong to another row; when several
    /// cells are subscribed, one event raise calls Close once per subscribed cell on that same
    /// view.
    /// </summary>
    private void CloseSwipeMenuHandler(object sender, EventArgs e)
    {
        if (swipeView is not null)
        {
            swipeView.Close(animated: true);
        }        
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding leaves exactly one subscription, since the constructor already
        // subscribed and a cell can appear more than once.
        imageBrowserPage.CloseSwipeMenuHandler -= CloseSwipeMenuHandler;
        imageBrowserPage.CloseSwipeMenuHandler += CloseSwipeMenuHandler;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // From here until the next OnAppearing, close requests from the page no longer reach this
        // cell.
        imageBrowserPage.CloseSwipeMenuHandler -= CloseSwipeMenuHandler;
    }

    private void CreateProgressIndicator()
    {
        indicator = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        // IsRunning and IsVisible share one model property, so the spinner is hidden whenever it
        // is not running.
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ActivityIsRunning", BindingMode.TwoWay);
        indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "ActivityIsRunning", BindingMode.TwoWay);

        // Only Android gets an explicit 20 by 20 size; other platforms keep the control's default
        // size.
        if (Device.RuntimePlatform == Device.Android)
        {
            indicator.WidthRequest = 20;
            indicator.HeightRequest = 20;
        }
    }

    /// <summary>
    /// Hands the bound item to the page's location map; skipped when there is no page.
    /// </summary>
    private void LocationAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.ShowImageLocationMap(quickPhoto);
        }

    }

    /// <summary>
    /// Opens the page's details view for the bound item; skipped when there is no page.
    /// </summary>
    private void DetailsAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.ShowQuickImageDetails(quickPhoto);
        }
    }

    /// <summary>
    /// Passes the bound item to the page's ShowImage.
    /// </summary>
    private void ShowAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.ShowImage(quickPhoto);
        }
    }
    
    /// <summary>
    /// Deleting is delegated entirely to the page, which receives the bound item.
    /// </summary>
    private void DeleteAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.DeleteQuickImage(quickPhoto);
        }
    }

    /// <summary>
    /// Passes the bound item to the page's MoveQuickImage.
    /// </summary>
    private void MoveAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.MoveQuickImage(quickPhoto);
     
        }
    }

    /// <summary>
    /// Triggered from the single left-side swipe item; the page's ViewQuickImage receives the bound
    /// item.
    /// </summary>
    private void ViewAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            imageBrowserPage.ViewQuickImage(quickPhoto);

        }
    }

    /// <summary>
    /// Sends the bound item to SetQuickImage with the fixed arguments true and false.
    /// </summary>
    private void SelectAction_Clicked(object sender, EventArgs e)
    {
        var quickPhoto = (QuickImageDescription)BindingContext;

        if (imageBrowserPage is not null)
        {
            // The two flags are passed as given here, the same on every select action.
            imageBrowserPage.SetQuickImage(quickPhoto, true, false);

        }
    }

    /// <summary>
    /// Runs whenever the cell is bound to a new item; a null context leaves the swipe items and
    /// frame as they are.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        var quickPhoto = (QuickImageDescription)BindingContext;

        if (quickPhoto is not null)
        {
            // Both branches reveal the same swipe item, select in selection mode and move
            // otherwise; the non-image branch also flattens the thumbnail frame.
            if (quickPhoto.IsImageFile)
            {
                if (isSelectionMode)
                {
                    // Visibility is only ever set to true here; nothing in this cell hides the
                    // item again.
                    selectSwipeItem.IsVisible = true;
                }
                else
                {
                    moveSwipeItem.IsVisible = true;
                }
            }
            else
            {
                // For non-image entries the frame drops its shadow, background, rounded corners
                // and border, so the thumbnail shows without the card look.
                imageFrame.HasShadow = false;
                imageFrame.BackgroundColor = Colors.Transparent;
                imageFrame.CornerRadius = 0;
                imageFrame.BorderColor = Colors.Transparent;
                if (isSelectionMode)
                {
                    selectSwipeItem.IsVisible = true;
                }
                else
                {
                    moveSwipeItem.IsVisible = true;
                }
            }
        }
    }

}
