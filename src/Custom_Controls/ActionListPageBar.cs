/*
 * Builds a horizontal action bar on an absolute layout from several parts: a scrollable strip of
 * two tab labels, two ListBarAction buttons pinned near the right edge by offsets from
 * App.PageWidth, an optional header title and an activity indicator bound to ActivityIsRunning.
 * The constructor creates the indicator, then the controls, then positions them and adds them to
 * Children. Setup relies on that order, because it uses the fields the first two steps fill. A
 * "..." label appears while the tab strip's content is wider than its scroll view. The second
 * action can host a DoneSearchBar inside searchBarContext, with a rounded DalrodexBox under it on
 * Android, and the visibility methods keep the box, the context and the action's active state in
 * step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using ZennoRa.Pages;

namespace ZennoRa.Custom_Controls
{
    public class ActionListPageBar : AbsoluteLayout
    {
        /// <summary>
        /// Holds tab1 and tab2 side by side and is the content of tapLayoutScrollView.
        /// </summary>
        private StackLayout tapLayout;
        /// <summary>
        /// The "..." hint whose visibility the two scroll handlers recompute.
        /// </summary>
        private Label moreLabel;
        private ScrollView tapLayoutScrollView;
        /// <summary>
        /// Stays null until an AddListBarAction2 overload runs on Android, and each such call
        /// replaces it.
        /// </summary>
        private DalrodexBox roundedSearchBox;
        private Label tab1;
        private Label tab2;
        private Label headerContextLabel;
        private StackLayout headerContext;
        private StackLayout searchBarContext;
        private ListBarAction listBarAction1;
        private ListBarAction listBarAction2;
        private bool haveListTitle;
        private ActivityIndicator indicator;
        /// <summary>
        /// Lets the first activation of the search bar skip the margin change in
        /// ListBarActionActive2.
        /// </summary>
        private bool firstTimeVisible = true;

        public ActionListPageBar(bool haveListTitle = false)
        {
            // ActionBarHeight is set before initialization because InitialiazeActionListPageBar
            // reads it for HeightRequest.
            ActionBarHeight = HelperConstants.OptionbarHeight;
            this.haveListTitle = haveListTitle;

            CreateProgressIndicator();
            InitialiazeActionListPageBar();
            SetupActionListPageBar();
        }

        private void CreateProgressIndicator()
        {
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = Colors.White,
                Opacity = 0.8
            };

            // IsRunning and IsVisible both follow the same ActivityIsRunning source, so the
            // spinner is hidden whenever it is not running. With TwoWay mode, the direct sets in
            // SetIndicator can write back to that source.
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("ActivityIsRunning", BindingMode.TwoWay));
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, new Binding("ActivityIsRunning", BindingMode.TwoWay));

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // A fixed 20×20 size on Android matches the PageWidth / 2 - 10 x offset used
                // later, which centers the spinner.
                indicator.WidthRequest = 20;
                indicator.HeightRequest = 20;
            }
        }

        private void InitialiazeActionListPageBar()
        {
            HeightRequest = ActionBarHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = HelperConstants.ColorMainForegroudColor;

            // Takes half the page width, so a long title wraps or is cut rather than running under
            // the right-hand actions.
            headerContextLabel = new Label
            {
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.White,
                WidthRequest = App.PageWidth / 2,
                HeightRequest = HelperConstants.OptionbarHeight,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };

            headerContext = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                Children = { headerContextLabel }
            };

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                headerContextLabel.FontSize = 16;
            }

            searchBarContext = new StackLayout
            {
                HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 50 : 45,
                Spacing = 0,
                VerticalOptions = LayoutOptions.Start
            };

            listBarAction1 = new ListBarAction();
            listBarAction2 = new ListBarAction();

            tab1 = new Label
            {
                TextColor = Colors.White,
                HeightRequest = HelperConstants.OptionbarHeight,
                VerticalTextAlignment = TextAlignment.Center
            };

            tab2 = new Label
            {
                HeightRequest = HelperConstants.OptionbarHeight,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Colors.White,
                Opacity = 0.5
            };

            tapLayout = new StackLayout
            {
                Spacing = 15,
                Orientation = StackOrientation.Horizontal
            };
        }

        private void SetupActionListPageBar()
        {
            tapLayout.Children.Add(tab1);
            tapLayout.Children.Add(tab2);

            // The width of PageWidth - 130 keeps the strip clear of the right-hand controls. With
            // a width of 400 it runs from x 20 to 290, moreLabel sits at 295, listBarAction2 at
            // 300 and listBarAction1 at 338.
            tapLayoutScrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                WidthRequest = App.PageWidth - 130,
                Content = tapLayout
            };

            moreLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0),
                TextColor = HelperConstants.ColorForegroundBlue,
                FontAttributes = FontAttributes.Bold,
                Text = "..."
            };

            // Both handlers are needed: PropertyChanged catches content growing or shrinking, and
            // Scrolled catches the user reaching the end.
            tapLayoutScrollView.Scrolled += TapLayoutScrollView_Scrolled;

            tapLayoutScrollView.PropertyChanged += TapLayoutScrollView_PropertyChanged;

            AbsoluteLayout.SetLayoutBounds(tapLayoutScrollView, new Rect(20, 1,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(listBarAction2, new Rect(App.PageWidth - 100, 0,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(listBarAction1, new Rect(App.PageWidth - 62, 0,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(moreLabel, new Rect(App.PageWidth - 105, 20,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(tapLayoutScrollView);
            Children.Add(listBarAction2);
            Children.Add(listBarAction1);
            Children.Add(moreLabel);

            // The header is added after the tab strip, so when both are present it is drawn over
            // the strip's left part.
            if (haveListTitle)
            {
                AbsoluteLayout.SetLayoutBounds(headerContext, new Rect(8, 0,
                    AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                Children.Add(headerContext);
            }

            // The indicator is added last so it is drawn above every control added before it.
            AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2 - 10, 15,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(indicator);
        }

        private void TapLayoutScrollView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Compares content width with viewport width. For example, content 320 and view 270
            // gives 50, so "..." shows. If the content fits, it hides.
            if (e.PropertyName == "ContentSize")
            {
                double diferences = tapLayoutScrollView.ContentSize.Width - tapLayoutScrollView.Width;
                moreLabel.IsVisible = diferences > 0;
            }
        }

        private void TapLayoutScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Without a sender it falls back to the field and makes the same check as the
            // ContentSize handler.
            if (sender == null)
            {
                double differences = tapLayoutScrollView.ContentSize.Width - tapLayoutScrollView.Width;
                moreLabel.IsVisible = differences > 0;
            }
            else
            {
                ScrollView scrollSender = sender as ScrollView;
                double differences = scrollSender.ContentSize.Width - scrollSender.Width;
                // Hides "..." once the scroll offset covers the overflow. With an overflow of 50,
                // ScrollX 30 keeps it visible and ScrollX 50 hides it.
                moreLabel.IsVisible = differences > e.ScrollX;
            }
        }

        /// <summary>
        /// Sets the same two properties that the ActivityIsRunning bindings drive.
        /// </summary>
        public void SetIndicator(bool busy)
        {
            indicator.IsVisible = busy;
            indicator.IsRunning = busy;
        }

        /// <summary>
        /// Supplies the icon, its selected variant and the tap callback for the rightmost button.
        /// </summary>
        public void AddListBarAction1(ImageSource imageSource, ImageSource imageSourceSelected, Action action)
        {
            listBarAction1.MainAction = action;
            listBarAction1.MainActionSource = imageSource;
            listBarAction1.MainActionSourceSelected = imageSourceSelected;
        }

        public void ListBarActionActive1(bool isActive)
        {
            listBarAction1.ActionIsActive = isActive;
        }

        /// <summary>
        /// Switches the second action's active state and shows or hides the search area to match,
        /// and on Android the rounded box too.
        /// </summary>
        public void ListBarActionActive2(bool isActive)
        {
            if (listBarAction2 != null)
            {
                listBarAction2.ActionIsActive = isActive;
                if ((roundedSearchBox != null) && (DeviceInfo.Platform == DevicePlatform.Android))
                {
                    roundedSearchBox.IsVisible = isActive;
                }

                if (searchBarContext != null)
                {
                    searchBarContext.IsVisible = isActive;
                    if (isActive && searchBarContext.Children.Any())
                    {
                        // Only a DoneSearchBar placed first in searchBarContext gets the margin.
                        // Any other first child is left alone, but it still clears
                        // firstTimeVisible.
                        var searchBar = searchBarContext.Children[0] as DoneSearchBar;
                        if (searchBar != null)
                        {
                            // The first activation keeps the bar's existing margin. Later
                            // activations set a top margin of 3 on iOS and 0 elsewhere.
                            if (!firstTimeVisible)
                            {
                                searchBar.Margin = new Thickness(0, DeviceInfo.Platform == DevicePlatform.iOS ? 3 : 0, 0, 0);
                            }
                        }
                        firstTimeVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Hiding forces the search area and box off. Showing restores them only if the action is
        /// still active, rather than forcing them visible.
        /// </summary>
        public void ListBarActionIsVisible2(bool isVisible)
        {
            if (listBarAction2 != null)
            {
                listBarAction2.IsVisible = isVisible;
                if ((roundedSearchBox != null) && (DeviceInfo.Platform == DevicePlatform.Android))
                {
                    roundedSearchBox.IsVisible = isVisible ? listBarAction2.ActionIsActive : false;
                }

                if (searchBarContext != null)
                {
                    searchBarContext.IsVisible = isVisible ? listBarAction2.ActionIsActive : false;
                }
            }
        }

        /// <summary>
        /// Full-width variant: the search bar spans App.PageWidth, and no icon or callback is set
        /// on listBarAction2.
        /// </summary>
        public void AddListBarAction2(DoneSearchBar searchBar)
        {
            searchBar.WidthRequest = App.PageWidth;
            searchBar.IsVisible = true;
            searchBar.VerticalOptions = LayoutOptions.Start;
            searchBarContext.WidthRequest = App.PageWidth;
            searchBarContext.Children.Add(searchBar);

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Kept in the roundedSearchBox field, so ListBarActionActive2 and
                // ListBarActionIsVisible2 toggle this box too.
                roundedSearchBox = new DalrodexBox(0, App.PageWidth - 14, 39, true);
                AbsoluteLayout.SetLayoutBounds(roundedSearchBox, new Rect(7, 8,
                    AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                AbsoluteLayout.SetLayoutBounds(searchBarContext, new Rect(0, 0,
                    AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // The box is added before searchBarContext so the search bar is drawn on top of
                // it.
                Children.Add(roundedSearchBox);
                Children.Add(searchBarContext);
            }
            else
            {
                // Outside Android the bar is fixed at 45 high with a 4-unit bottom margin and
                // squashed vertically by ScaleY 0.9. The layout height of 45 matches.
                searchBar.Margin = new Thickness(0, 0, 0, 4);
                searchBar.HeightRequest = 45;
                searchBar.ScaleY = 0.9;
                AbsoluteLayout.SetLayoutBounds(searchBarContext, new Rect(0, 0,
                    AbsoluteLayout.AutoSize, 45));
                Children.Add(searchBarContext);
            }
        }

        /// <summary>
        /// Narrow variant: it wires the second button and fits the search bar into PageWidth - 90,
        /// leaving room for the buttons at the right.
        /// </summary>
        public void AddListBarAction2(ImageSource imageSource, ImageSource imageSourceSelected, DoneSearchBar searchBar, 
            bool startSearchBarVisible, Action searchAction)
        {
            listBarAction2.MainAction = searchAction;
            listBarAction2.MainActionSource = imageSource;
            listBarAction2.MainActionSourceSelected = imageSourceSelected;

            // The bar is removed first so calling this again with the same bar does not add it to
            // searchBarContext twice. The earlier searchBarContext and roundedSearchBox are also
            // taken out of Children, so each call leaves only one of each.
            if (searchBarContext.Children.Contains(searchBar))
            {
                searchBarContext.Children.Remove(searchBar);
            }
            Children.Remove(searchBarContext);
            if (roundedSearchBox != null)
            {
                Children.Remove(roundedSearchBox);
            }

            // The starting visibility sets the action's active state, the search bar and, on
            // Android, the box together, so later toggles begin in step.
            listBarAction2.ActionIsActive = startSearchBarVisible;
            searchBar.WidthRequest = App.PageWidth - 90;
            searchBarContext.WidthRequest = App.PageWidth - 90;
            searchBarContext.Children.Add(searchBar);
            searchBar.IsVisible = startSearchBarVisible;
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                searchBar.HeightRequest = 55;
                // This sets VerticalOptions on the bar itself, not on the search bar.
                VerticalOptions = LayoutOptions.Start;
                // The box width follows the narrower bar: PageWidth - 104, so 296 when PageWidth
                // is 400.
                roundedSearchBox = new DalrodexBox(0, App.PageWidth - 14 - 90, 39, true);
                searchBarContext.VerticalOptions = LayoutOptions.Start;
                AbsoluteLayout.SetLayoutBounds(roundedSearchBox, new Rect(7, 8,
                    AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(roundedSearchBox);
                roundedSearchBox.IsVisible = startSearchBarVisible;

                AbsoluteLayout.SetLayoutBounds(searchBarContext, new Rect(0, 0,
                    AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(searchBarContext);
            }
            else
            {
                // Same non-Android sizing as the full-width overload.
                searchBar.Margin = new Thickness(0, 0, 0, 4);
                searchBar.HeightRequest = 45;
                searchBar.ScaleY = 0.9;
                AbsoluteLayout.SetLayoutBounds(searchBarContext, new Rect(0, 0,
                    AbsoluteLayout.AutoSize, 45));
                Children.Add(searchBarContext);
            }
        }

        /// <summary>
        /// The text is only seen when the bar was built with haveListTitle, because only then is
        /// headerContext added to Children.
        /// </summary>
        public void UpdateHeaderTitle(string contextHeaderString)
        {
            headerContextLabel.Text = contextHeaderString;
        }


        /// <summary>
        /// Read during construction for the bar's HeightRequest, so setting it later does not
        /// resize the bar.
        /// </summary>
        public double ActionBarHeight { get; set; }

        public bool ForIncomingFile { get; set; }
    }
}
