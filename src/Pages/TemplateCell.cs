/*
 * Builds a list cell for an Expense template: a bound icon and a two-line title/description, drawn
 * over a thin underline and wrapped in a SwipeView that offers Delete and Edit. The Delete and
 * Edit actions cast the cell's BindingContext to Expense and pass it to the owning
 * TemplateListPage. A static field shared by every TemplateCell tracks the currently swiped view,
 * so starting a swipe on one row closes the one that was open. When a new item is bound, the cell
 * restyles itself in one of three ways: a fixed-id header row without description or actions, a
 * collapsed separator row, or a normal row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Cell for a document template, with swipe actions to delete and edit it.
    /// </summary>
    public class TemplateCell : ViewCell
    {
        Label searchHeaderLabel;
        Label searchDescriptionLabel;
        Microsoft.Maui.Controls.Image locationImage;
        Microsoft.Maui.Controls.Image favoriteImage;
        DalrodexUnderline cellUnderline;
        StackLayout descriptionStack;
        TemplateListPage routeTemmplatePage;
        StackLayout blockStack;
        SwipeItem deleteSwipeItem, editSwipeItem;
        List<SwipeItem> swipeItemsRight;
        /// <summary>
        /// Static, so a single field is shared by every TemplateCell. CreateSwipeMenu writes each
        /// new cell's SwipeView here, and the swipe handlers then reuse it to hold whichever view
        /// is currently open.
        /// </summary>
        static SwipeView swipeView;


        


        AbsoluteLayout searchCellLayout;

        Grid detailsGrid;
        /*
		 * Create a new TemplateCell for a document template.
		 * */
        public TemplateCell(TemplateListPage routeTemplatePage)
        {
            // Kept so the swipe actions can send the bound template back to the page.
            this.routeTemmplatePage = routeTemplatePage;
            searchHeaderLabel = new Label
            {
                Margin = new Microsoft.Maui.Thickness(0.0),
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Microsoft.Maui.Graphics.Colors.Black,
            };
            // The bindings here and below read RouteName, ExpenseLineDescription and
            // ElementTypeImage from the bound Expense.
            searchHeaderLabel.SetBinding(Label.TextProperty, "RouteName");
            searchDescriptionLabel = new Label
            {
                FontFamily = Device.RuntimePlatform == Device.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
                FontSize = Device.RuntimePlatform == Device.iOS ? 12 : 14,
                TextColor = DataStructure.CellDetailTextColor(),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = HelperConstants.DocumentElementHeight/2 -5 
            };
            searchDescriptionLabel.SetBinding(Label.TextProperty, "ExpenseLineDescription");
           
            locationImage = new Microsoft.Maui.Controls.Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = ( Device.RuntimePlatform == Device.iOS ? 18 : 28 ),
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                Source = ImageSource.FromFile(Device.RuntimePlatform == Device.iOS ? "currentlocation.png" : "currentlocation.png")
            };

            Microsoft.Maui.Controls.Image key_imag = new Microsoft.Maui.Controls.Image
            {
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Microsoft.Maui.Thickness(0.0),
                Aspect = Aspect.AspectFit,
                WidthRequest = 25,
                HeightRequest = 25
            };
            key_imag.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, "ElementTypeImage");
            new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
            }.Children.Add(searchHeaderLabel);
            // The two labels are stacked vertically. OnBindingContextChanged relies on the
            // description label being child index 1 here when it removes or restores it.
            descriptionStack = new StackLayout
            {
                Spacing = 0.0,
                Margin = new Microsoft.Maui.Thickness(0, 5, 0, 0),
                WidthRequest = App.PageWidth- 50,
                Orientation = StackOrientation.Vertical,
                HeightRequest = HelperConstants.DocumentElementHeight -10,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children = { searchHeaderLabel , searchDescriptionLabel }
            };
            StackLayout imgStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,                
                Padding = new Microsoft.Maui.Thickness(0.0),
                Children =
                { locationImage }                
            };
            blockStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Microsoft.Maui.Thickness(0),
                HeightRequest = 6,
                Children = { new DalrodexUnderline(6, App.PageWidth,HelperConstants.ColorListSeperatorLine) }
            };
            
            favoriteImage = new Microsoft.Maui.Controls.Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 20,
                WidthRequest = 20,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
                
            };
            
            favoriteImage.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, "FavoriteImage");

            StackLayout favImgStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = true,
                Children = { favoriteImage },
            };
            favImgStack.SetBinding(Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, "IsFavoriteImageVisible");

            // A one-unit separator line the full page width, placed beneath the row content inside
            // searchCellLayout.
            cellUnderline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            StackLayout newStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = App.PageWidth - 50 , 
                HeightRequest = HelperConstants.DocumentElementHeight,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Microsoft.Maui.Thickness(0, 5, 0, 0),
                Children = {
                           descriptionStack ,
                            },
            };
            // A two-column row: a fixed 30-unit column for the type icon and the rest of the width
            // for the text. For example, with PageWidth 400, width is 390, giving columns of 30
            // and 360.
            detailsGrid = new Grid { HeightRequest = 60, ColumnSpacing = 0 };
            var width = App.PageWidth - 10; 
            var columnWidth = 30;
            var firstColumWith = width - columnWidth;
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth, GridUnitType.Absolute) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(firstColumWith, GridUnitType.Absolute) });
            
            detailsGrid.Add(key_imag, 0, 0);
            detailsGrid.Add(newStack, 1, 0);
            searchCellLayout = new AbsoluteLayout()
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            };
            // Has to run after searchCellLayout exists, because the SwipeView takes it as its
            // content. The grid and underline are added afterwards to the same layout instance, so
            // they still appear inside the swipe view.
            CreateSwipeMenu();
            AbsoluteLayout.SetLayoutBounds(detailsGrid, new Microsoft.Maui.Graphics.Rect(5, 0 , AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The underline's vertical offset is platform dependent: DocumentElementHeight on iOS
            // and 59 elsewhere.
            AbsoluteLayout.SetLayoutBounds(cellUnderline, new Microsoft.Maui.Graphics.Rect(0.0,
                                                                                        (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? HelperConstants.DocumentElementHeight : 59), 
                                                                                        AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            searchCellLayout.Children.Add(detailsGrid);
            searchCellLayout.Children.Add(cellUnderline);
            // Uses the static field just set by CreateSwipeMenu, so it holds this cell's own
            // SwipeView at this point.
            View = swipeView;
            
        }
      
        /// <summary>
        /// Creates the Delete (red, destructive) and Edit (light grey) actions, wires their Clicked
        /// handlers, and wraps searchCellLayout in a new SwipeView with both actions as its
        /// right-side items.
        /// </summary>
        private void CreateSwipeMenu()
        {
            
            deleteSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Delete,                
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Red,
                IsDestructive = true,
            
                };
            editSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Edit,                
                BackgroundColor = Microsoft.Maui.Graphics.Colors.LightGray,                
            };    
            
            deleteSwipeItem.Clicked += deleteThis_Clicked;
            editSwipeItem.Clicked += editActions_Clicked ;
            swipeItemsRight = new List<SwipeItem>
                            {   deleteSwipeItem,
                                editSwipeItem 
                            };
            swipeView = new SwipeView
            {
                Content = searchCellLayout
            };
            // The swipe start and end handlers keep the shared field pointing at the open
            // SwipeView, so only one row stays swiped open at a time.
            swipeView.SwipeStarted += SwipeView_SwipeStarted;
            swipeView.SwipeEnded += SwipeView_SwipeEnded;
            swipeView.RightItems = new SwipeItems(swipeItemsRight);

        }


        private void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            // If a swipe starts on a different view than the one recorded, the recorded one is
            // closed first, and then the new sender becomes the tracked view.
            if (swipeView != null && sender != swipeView)
            {
                swipeView.Close();
            }
            swipeView = sender as SwipeView;
        }

        private void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // Once a swipe settles closed, nothing is tracked, so the next swipe start has nothing
            // to close.
            if (!e.IsOpen)
            {
                swipeView = null;
            }
        }

        
        void deleteThis_Clicked(System.Object sender, System.EventArgs e)
        {
            // A direct cast: an unbound cell is skipped by the null check, and the actual deletion
            // is left to the page.
            var template = (Expense)this.BindingContext;
            if (template != null)
                this.routeTemmplatePage.DeleteDocumentTemplate(template);

        }

        /// <summary>
        /// Detaches the item handlers and, if the shared field is set, the swipe handlers from
        /// whichever SwipeView it references at that moment.
        /// </summary>
        ~TemplateCell()
        {
            deleteSwipeItem.Clicked -= deleteThis_Clicked;
            editSwipeItem.Clicked -= editActions_Clicked;
            if (swipeView != null)
            {
                swipeView.SwipeStarted -= SwipeView_SwipeStarted;
                swipeView.SwipeEnded -= SwipeView_SwipeEnded;
            }
        }


        protected override  void OnAppearing()
        {
            base.OnAppearing();
         
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
           
        }

        private void editActions_Clicked(System.Object sender, System.EventArgs e)
        {
            // Same pattern as Delete, handing the bound template to the page's EditAddress.
            var template = (Expense)this.BindingContext;
            if (template != null)
                this.routeTemmplatePage.EditAddress(template);
        }


        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var _template = (Expense)this.BindingContext;
            if (_template != null) 
                { 
                    // A template with this fixed ExpenseId is drawn as a header row: the
                    // description line is dropped, the title is moved down and limited to 30
                    // units, and both swipe actions are hidden.
                    if (_template.ExpenseId == Guid.Parse ("64D05DBE-3019-461A-8C8D-BA6DE74C814F")) // -- Line Header
                    {
                        // The count check makes the removal happen only once per cell. A recycled
                        // cell that later binds a normal template gets the description label and
                        // the swipe items back in the branch for normal rows below.
                        if (descriptionStack.Children.Count >= 2)
                        { 
                            descriptionStack.Children.RemoveAt(1);                          
                            descriptionStack.Margin = new Microsoft.Maui.Thickness(0,10,0,0);
                            descriptionStack.HeightRequest = 30;
                        }
                        this.deleteSwipeItem.IsVisible = false;
                        this.editSwipeItem.IsVisible = false;
                    }
                else if (_template.IsSeparator)
                { 
                    // Separator templates hide their actions and collapse the whole row to zero
                    // height, disabled and invisible.
                    deleteSwipeItem.IsVisible = false;
                    editSwipeItem.IsVisible = false;
                    this.View.HeightRequest = 0;
                    this.View.IsEnabled = false;
                    this.View.IsVisible = false;
            }
            else
            {
                // Restores the description label if a header binding removed it earlier, along
                // with the normal margin and height.
                if (descriptionStack.Children.Count < 2)
                {
                    descriptionStack.Children.Add(searchDescriptionLabel);
                    descriptionStack.Margin = new Microsoft.Maui.Thickness(0, 5, 0, 0);
                    descriptionStack.HeightRequest = HelperConstants.DocumentElementHeight -10;
                }
                deleteSwipeItem.IsVisible = true;
                editSwipeItem.IsVisible = true;
                // A HeightRequest of -1 clears the explicit request, undoing the zero height set
                // when this recycled cell last showed a separator.
                this.View.HeightRequest = -1;
                this.View.IsEnabled = true;
                this.View.IsVisible = true;
            }

            } 
        }
    }
}
