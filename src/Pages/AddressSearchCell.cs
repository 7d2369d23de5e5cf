/*
 * Builds one row of the address search list as a swipeable cell. Its labels, favorite icon and
 * background are bound to an AddressSearchDescription, and user actions are routed back to the
 * owning AddressSearchPage. The constructor lays out a horizontal data row, a hidden separator
 * block and a bottom underline inside an AbsoluteLayout. CreateSwipeMenu then wraps that layout in
 * a SwipeView, which becomes the cell's View. Most handlers read the current BindingContext at
 * click time. OnBindingContextChanged resets the row on each rebinding, then picks a fixed-id row,
 * an empty separator row or a normal address row.
 */
using ZennoRa.Resx;
using System;
using System.Collections.Generic;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages
{
    public class AddressSearchCell : ViewCell
    {
        private Label searchHeaderLabel;
        private Label searchDescriptionLabel;
        private Label currentLocationDescriptionLabel;
        private Image locationImage;
        private Image favoriteImage;
        private Image editImage;
        private Image homeImage;
        private DalrodexUnderline cellUnderline;

        private StackLayout descriptionStack;
        private AbsoluteLayout searchCellLayout;
        /// <summary>
        /// Owning page that receives every action; the handlers dereference it without a null
        /// check, so the constructor must be given a real page.
        /// </summary>
        private AddressSearchPage addressSearchPage;

        /// <summary>
        /// Separator bar drawn in place of dataStack when the bound item is empty; it starts
        /// hidden.
        /// </summary>
        private StackLayout blockStack;
        private StackLayout dataStack;

        private MenuItem deleteThis;
        private MenuItem saveThis;
        private MenuItem editActions;
        private MenuItem openMapAction;
        private MenuItem favoriteAction;
        private MenuItem homeAddressAction;

        private SwipeItem deleteSwipeItem;
        private SwipeItem saveSwipeItem;
        private SwipeItem editSwipeItem;
        private SwipeItem openMapSwipeItem;
        private SwipeItem favoriteSwipeItem;
        private SwipeItem homeAddressSwipeItem;

        /// <summary>
        /// Static, so this one reference is shared by all cells. CreateSwipeMenu stores each new
        /// cell's SwipeView here just before the constructor reads it. The swipe handlers then
        /// reuse the field to track the SwipeView that is currently open.
        /// </summary>
        static SwipeView swipeView;
        /// <summary>
        /// Right-side swipe items in display order; HideAllSwipeItems walks this list.
        /// </summary>
        List<SwipeItem> swipeItemsRight;

        public AddressSearchCell(AddressSearchPage addrSearchPage)
        {
            addressSearchPage = addrSearchPage;

            currentLocationDescriptionLabel = new Label
            {
                FontFamily = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 12 : 14,
                TextColor = DataStructure.CellDetailTextColor()
            };
            currentLocationDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");

            searchHeaderLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 16 : 16,
                LineBreakMode = LineBreakMode.CharacterWrap,
                TextColor = Colors.Black
            };
            searchHeaderLabel.SetBinding(Label.TextProperty, "SearchHeader");
            // On Android the header gets a fixed 25-unit height; on iOS the layout sizes it.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                searchHeaderLabel.HeightRequest = 25;
            }

            searchDescriptionLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontFamily = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 12 : 14,
                TextColor = DataStructure.CellDetailTextColor(),
                LineBreakMode = LineBreakMode.CharacterWrap
            };
            searchDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");

            locationImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 28,
                BackgroundColor = Colors.Transparent,
                Source = ImageSource.FromFile("currentlocation.png")
            };

            editImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 28,
                BackgroundColor = Colors.Transparent,
                Source = ImageSource.FromFile("locationpin.png")
            };

            homeImage = new Image
            {
                Source = DataStructure.GetPaperClipImageSource(),
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 12 : 14,
            };
            // The binding replaces the paper clip source above with the item's HomeImage value.
            homeImage.SetBinding(Image.SourceProperty, "HomeImage");

            var openMapTap = new TapGestureRecognizer();
            openMapTap.Command = new Command<object>(async (o) =>
            {
                addressSearchPage.OpenMapCurrentLocation();
            });
            openMapTap.NumberOfTapsRequired = 1;

            // Header-over-details column. OnBindingContextChanged removes its second child
            // (searchDescriptionLabel) for the fixed-id row and adds it back later, so the child
            // order matters. The width leaves 70 units for the favorite column beside it.
            descriptionStack = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                Padding = DeviceInfo.Platform == DevicePlatform.Android ? new Thickness(10, 10, 0, 10) : new Thickness(10, 10, 0, 10),
                HeightRequest = 60,
                WidthRequest = App.PageWidth - 70,
                Children = {
                    searchHeaderLabel,
                    searchDescriptionLabel
                }
            };
     
            // Page-wide bar, 6 units high, holding one underline of the same height and colour;
            // hidden until an empty item is bound.
            blockStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Thickness(0),
                HeightRequest = 6,
                IsVisible = false,
                Children = {
                    new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine)
                }
            };

            favoriteImage = new Image
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 22,
                WidthRequest = 22,
                BackgroundColor = Colors.Transparent
            };
            favoriteImage.SetBinding(Image.SourceProperty, "FavoriteImage");

            StackLayout favoriteStackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 0,0,0),
                IsVisible = true,
                HeightRequest = 60,
                WidthRequest = 70,
                Children =
                {
                    favoriteImage
                }
            };
            // The item's IsVisibleMode decides whether the favorite column is shown at all.
            favoriteStackLayout.SetBinding(StackLayout.IsVisibleProperty, "IsVisibleMode");

            // Tapping the favorite icon asks the page to toggle the favorite state. Nothing
            // happens when there is no context or when the header equals
            // DalrodexResources.NoneValue. This is the same guard FavoriteAction_Clicked uses.
            var favotiteGesture = new TapGestureRecognizer
            {
                Command = new Command<object>(async (o) =>
                {
                    AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
                    if (addressSearchDescription != null && addressSearchDescription.SearchHeader != DalrodexResources.NoneValue)
                    {
                        addressSearchPage.FavoriteToggled(addressSearchDescription);
                    }
                }),
                NumberOfTapsRequired = 1
            };
            favoriteStackLayout.GestureRecognizers.Add(favotiteGesture);

            cellUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            // Text column (page width - 70) plus the 70-wide favorite column, so the row spans the
            // page width.
            dataStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 60,
                Margin = new Thickness(0),
                Spacing = 0,
                Children =
                {
                    descriptionStack,
                    favoriteStackLayout
                }
            };

            searchCellLayout = new AbsoluteLayout { WidthRequest = App.PageWidth, HeightRequest = HelperConstants.DocumentElementHeight, BackgroundColor = Colors.White };

            // The item's AddressBackgroundColor binding overrides the white default.
            searchCellLayout.SetBinding(AbsoluteLayout.BackgroundColorProperty, "AddressBackgroundColor");
            // dataStack and blockStack share the same origin (5, 0) and overlap.
            // OnBindingContextChanged toggles their visibility so that only one of them shows.
            AbsoluteLayout.SetLayoutBounds(dataStack, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(blockStack, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            searchCellLayout.Children.Add(dataStack);
            searchCellLayout.Children.Add(blockStack);

            // The underline sits 1 unit above the bottom edge on Android and at the edge on iOS.
            // For example, a layout height of 60 puts it at y = 59 on Android and y = 60 on iOS.
            int underlineXOfset = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 0;
            AbsoluteLayout.SetLayoutBounds(cellUnderline, new Rect(0, searchCellLayout.HeightRequest - underlineXOfset, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            searchCellLayout.Children.Add(cellUnderline);


            // CreateSwipeMenu leaves this cell's new SwipeView in the shared static field, which
            // is read right after. The two calls must stay in this order, because any later swipe
            // on any cell reassigns or clears that field.
            CreateSwipeMenu();
            View = swipeView;
        }

        /// <summary>
        /// Creates the six right-side swipe items and hooks up their click handlers. It wraps
        /// searchCellLayout in a new SwipeView and tracks swipe start and end. Save, Map and Home
        /// start hidden; OnBindingContextChanged sets the final visibility for each binding.
        /// </summary>
        void CreateSwipeMenu()
        {
            deleteSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Delete,
                BackgroundColor = Colors.Red,
                IsDestructive = true
            };
            favoriteSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Favorite,
                BackgroundColor = Colors.LightGrey
            };
            editSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Edit,
                BackgroundColor = Colors.LightGrey
            };
            saveSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Save,
                BackgroundColor = Colors.LightGrey,
                IsVisible = false
            };
            openMapSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Map,
                BackgroundColor = Colors.LightGrey,
                IsVisible = false
            };
            homeAddressSwipeItem = new SwipeItem
            {
                Text = "Home",
                BackgroundColor = Colors.LightGrey,
                IsVisible = false
            };
            deleteSwipeItem.Clicked += DeleteThis_Clicked;
            favoriteSwipeItem.Clicked += FavoriteAction_Clicked;
            editSwipeItem.Clicked += EditActions_Clicked;
            saveSwipeItem.Clicked += SaveActions_Clicked;
            openMapSwipeItem.Clicked += OpenMapAction_Clicked;
            homeAddressSwipeItem.Clicked += HomeAddressAction_Clicked;
    
            // The list order is the order the items appear in the swipe menu.
            swipeItemsRight = new List<SwipeItem>
            {
                deleteSwipeItem,
                editSwipeItem,
                saveSwipeItem,
                openMapSwipeItem,
                favoriteSwipeItem,
                homeAddressSwipeItem
            };

            swipeView = new SwipeView
            {
                RightItems = new SwipeItems(swipeItemsRight),
                Content = searchCellLayout
            };

            swipeView.SwipeStarted += SwipeView_SwipeStarted;
            swipeView.SwipeEnded += SwipeView_SwipeEnded;
        }

    
        /// <summary>
        /// When a swipe finishes closed, the shared reference is cleared, so no SwipeView is
        /// tracked as open.
        /// </summary>
        private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            if (!e.IsOpen)
            {
                swipeView = null;
            }
        }

        /// <summary>
        /// Keeps at most one row open. If a different SwipeView is tracked as open, it is closed
        /// before the SwipeView being swiped becomes the tracked one.
        /// </summary>
        private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            if (swipeView != null && sender != swipeView)
            {
                swipeView.Close();
            }

            swipeView = sender as SwipeView;
        }

        /// <summary>
        /// Finalizer that detaches the click handlers attached in CreateSwipeMenu.
        /// </summary>
        ~AddressSearchCell()
        {
            deleteSwipeItem.Clicked -= DeleteThis_Clicked;
            favoriteSwipeItem.Clicked -= FavoriteAction_Clicked;
            editSwipeItem.Clicked -= EditActions_Clicked;
            saveSwipeItem.Clicked -= SaveActions_Clicked;
            openMapSwipeItem.Clicked -= OpenMapAction_Clicked;
            homeAddressSwipeItem.Clicked -= HomeAddressAction_Clicked;
        }

        /// <summary>
        /// Asks the page to make the bound item the home address; ignored when there is no context.
        /// </summary>
        private void HomeAddressAction_Clicked(object sender, EventArgs e)
        {
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null)
            {
                addressSearchPage.SetAsHomeAddress(addressSearchDescription);
            }
        }

        /// <summary>
        /// Same NoneValue guard as the favorite tap gesture, but here the page call is awaited.
        /// </summary>
        private async void FavoriteAction_Clicked(object sender, EventArgs e)
        {
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null && addressSearchDescription.SearchHeader != DalrodexResources.NoneValue)
            {
                await addressSearchPage.FavoriteToggled(addressSearchDescription);
            }
        }

        /// <summary>
        /// Passes the bound item to the page for deletion; ignored when there is no context.
        /// </summary>
        private async void DeleteThis_Clicked(object sender, EventArgs e)
        {
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null)
            {
                await addressSearchPage.DeleteAddress(addressSearchDescription);
            }
        }

        /// <summary>
        /// Does not depend on the bound item; it always opens the map at the current location.
        /// </summary>
        private async void OpenMapAction_Clicked(object sender, EventArgs e)
        {
            await addressSearchPage.OpenMapCurrentLocation();
        }

        /// <summary>
        /// Hands the bound item to the page for editing; ignored when there is no context.
        /// </summary>
        private void EditActions_Clicked(object sender, EventArgs e)
        {
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null)
            {
                addressSearchPage.EditAddress(addressSearchDescription);
            }
        }

        /// <summary>
        /// Asks the page to save the bound item as a new address; ignored when there is no context.
        /// </summary>
        private async void SaveActions_Clicked(object sender, EventArgs e)
        {
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null)
            {
                await addressSearchPage.SaveAddressAsNew(addressSearchDescription);
            }
        }

        /// <summary>
        /// Used by the fixed-id and separator branches to clear every action before optionally
        /// re-showing one.
        /// </summary>
        private void HideAllSwipeItems()
        {
            foreach (var item in swipeItemsRight)
            {
                item.IsVisible = false;
            }
        }

        /// <summary>
        /// Re-applies layout and swipe-item visibility each time the cell is bound, because earlier
        /// bindings may have removed a label or shrunk the row.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A direct cast, so a null context passes through but a context of any other type
            // throws InvalidCastException.
            AddressSearchDescription addressSearchDescription = (AddressSearchDescription)BindingContext;
            if (addressSearchDescription != null)
            {
                // Restore the default row layout and swipe items, since this cell may be reused.
                if (descriptionStack.Children.Count < 2)
                {
                    // Puts the details label back if an earlier fixed-id binding removed it.
                    descriptionStack.Children.Add(searchDescriptionLabel);
                }
                dataStack.IsVisible = true;
                blockStack.IsVisible = false;
                blockStack.HeightRequest = 6;
                // -1 clears the explicit height, so the row sizes itself again after a separator
                // binding set it to 5.
                View.HeightRequest = -1;
                deleteSwipeItem.IsVisible = true;
                favoriteSwipeItem.IsVisible = true;
                editSwipeItem.IsVisible = true;
                saveSwipeItem.IsVisible = false;
                openMapSwipeItem.IsVisible = false;
                homeAddressSwipeItem.IsVisible = false;

                // A row whose Id equals this fixed Guid shows only its header and offers only the
                // Map swipe action.
                if (addressSearchDescription.Id == new Guid("64D05DBE-3019-461A-8C8D-BA6DE74C814F"))
                {
              
                    if (descriptionStack.Children.Count() >= 2)
                    {
                        descriptionStack.Children.RemoveAt(1);
                    }

                    HideAllSwipeItems();
                    openMapSwipeItem.IsVisible = true;
                }
                else if (String.IsNullOrEmpty(addressSearchDescription.SearchHeader) && String.IsNullOrEmpty(addressSearchDescription.SearchDetails) && addressSearchDescription.Id == Guid.Empty)
                {
                    // An item with no header, no details and an empty Id is drawn as a 5-unit
                    // separator bar with no swipe actions.
                    dataStack.IsVisible = false;
                    blockStack.IsVisible = true;
                    blockStack.HeightRequest = 5;
                    View.HeightRequest = 5;
                    HideAllSwipeItems();
                }
                
                //disable delete and favorite maintenance from google search
                if (addressSearchDescription.FromGoogle)
                {
                    deleteSwipeItem.IsVisible = false;
                    favoriteSwipeItem.IsVisible = false;
                }

                // These final checks run after the layout branch and only hide items, so they
                // never re-show an item hidden above.
                if (addressSearchDescription.HomeAddress || !DataStructure.AddressManagementEnabled)
                {
                    homeAddressSwipeItem.IsVisible = false;
                }
            }
        }
    }
}
