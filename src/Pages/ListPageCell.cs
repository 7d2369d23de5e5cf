/*
 * Builds one list row for a contact, bound to a ContactDescription, for one of two parent pages.
 * The constructor checks whether the parent is a ContactSearchPage or an AttendeesAddedPage. For
 * the search page the row shows a selection checkbox that adds or removes the contact on that
 * page. For the attendees page the row shows a tappable type label and sits inside a SwipeView
 * with Edit and Delete actions that call back into that page. A static SwipeView field is shared
 * by every cell so that starting a swipe on one row closes the row that was open before.
 * OnBindingContextChanged runs each time the cell is rebound, hiding separator rows and swapping
 * the header line for a red placeholder when the name is empty.
 */
using System;
using System.Collections.Generic;
using ZennoRa.Custom_Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{

    public class ListPageCell : ViewCell
    {
        /// <summary>
        /// 1 when the parent is a ContactSearchPage and 0 otherwise, including when the parent is
        /// neither page type; it selects which grid columns the constructor builds.
        /// </summary>
        int parentTypePage;
        Label contactHeaderLabel;
        Label contactDescriptionLabel;
        Label contactTypeLabel;
        SwipeItem editSwipeItem;
        SwipeItem deleteSwipeItem;
        List<SwipeItem> swipeItemsRight;
        /// <summary>
        /// Static, so one value is shared by all cells: CreateSwipeItems stores each new swipe view
        /// here, and the swipe handlers then overwrite it with the view being swiped or clear it
        /// when a swipe ends closed.
        /// </summary>
        static SwipeView swipeItemView;
        Image checkboxImage;
        ContactSearchPage contactSearchPage; //assigned for new documents
        AttendeesAddedPage attendeesAddedPage; //assigned for editting existing documents
        StackLayout blockStack;
        StackLayout addressStack;
        StackLayout descriptionStack;
        StackLayout headerStack;
        StackLayout missingNameStack;
        AbsoluteLayout addressLayout;
        /// <summary>
        /// Set true for both recognised parent types and left false otherwise; when true, long
        /// contact details are cut off with an ellipsis instead of wrapping.
        /// </summary>
        bool truncate;

        public ListPageCell(object parentPage)
        {
            // Only one of the two page fields is set here, and later code tests which one is
            // non-null to decide the layout, the swipe actions and the target of remove and edit
            // calls.
            if (parentPage is ContactSearchPage)
            {
                contactSearchPage = parentPage as ContactSearchPage;
                parentTypePage = 1;
                truncate = true;
            }
            else if (parentPage is AttendeesAddedPage)
            {
                attendeesAddedPage = parentPage as AttendeesAddedPage;
                parentTypePage = 0;
                truncate = true;
            }

            // header name missing
            Label missingHeaderLabel = new Label
            {
                FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 16 : 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Colors.Red,
                Text = $"<{DalrodexResources.Attendee_NameMissing_Err}>",
            };

            contactHeaderLabel = new Label
            {
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = HelperConstants.ColorForegroundBlue,
            };
            // The colour set above is only a starting value, because this binding replaces it with
            // the bound item's TextColor.
            contactHeaderLabel.SetBinding(Label.TextProperty, new Binding(nameof(ContactDescription.ContactHeader)));
            contactHeaderLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(ContactDescription.TextColor)));

            contactDescriptionLabel = new Label
            {
                FontFamily = DeviceInfo.Platform == DevicePlatform.iOS ? "Helvetica-Thin" : "Droid Sans Mono",
                FontSize = 12,
                TextColor = DataStructure.CellDetailTextColor(),
            };
            contactDescriptionLabel.SetBinding(Label.TextProperty, new Binding(nameof(ContactDescription.ContactDetails)));
            if (truncate)
            {
                contactDescriptionLabel.LineBreakMode = LineBreakMode.TailTruncation;
            }

            contactTypeLabel = new Label
            {
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                WidthRequest = 130,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.End
            };
            contactTypeLabel.SetBinding(Label.TextProperty, new Binding(nameof(ContactDescription.ContactTypeText)));

            // Toggles only between Organizer and Required: Organizer becomes Required, while
            // Required or any other level becomes Organizer.
            TapGestureRecognizer tapTypeGesture = new TapGestureRecognizer
            {
                Command = new Command(async (o) =>
                {
                    // A direct cast, so a binding context of any other non-null type throws
                    // InvalidCastException instead of being skipped.
                    var cdesc = (ContactDescription)BindingContext;
                    if (cdesc != null)
                    {
                        cdesc.ContactType = cdesc.ContactType == ContactDescription.ContactTypeLevel.Organizer ? ContactDescription.ContactTypeLevel.Required : ContactDescription.ContactTypeLevel.Organizer;
                    }
                }),
                NumberOfTapsRequired = 1
            };


            checkboxImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 20 : 25,
                BackgroundColor = Colors.Transparent,
                Source = ImageSource.FromFile("checkbox_unchecked.png")
            };
            // The source is bound to SelectedImage, but the tap handler below also sets Source
            // directly so the checkbox image changes as soon as it is tapped.
            checkboxImage.SetBinding(Image.SourceProperty, new Binding(nameof(ContactDescription.SelectedImage)));
            TapGestureRecognizer tapCheckBoxGesture = new TapGestureRecognizer
            {
                Command = new Command(async (o) =>
                {
                    var cdesc = (ContactDescription)BindingContext;
                    // Selection needs a search page to notify, so on an attendees row the tap does
                    // nothing.
                    if (cdesc != null && contactSearchPage != null)
                    {
                        cdesc.ContactSelected = !cdesc.ContactSelected;
                        if (cdesc.ContactSelected)
                        {
                            contactSearchPage.SetContact(cdesc);
                            checkboxImage.Source = ImageSource.FromFile("checkbox_checked.png");
                        }
                        else
                        {
                            // Unchecking always passes false as the second argument, whereas the
                            // delete actions pass the contact's IsFavorite value.
                            contactSearchPage.RemoveContact(cdesc, false);
                            checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked.png");
                        }
                    }
                }),
                NumberOfTapsRequired = 1
            };

            headerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Margin = new Thickness(0)
            };

            headerStack.Children.Add(contactHeaderLabel);

            missingNameStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
            };

            missingNameStack.Children.Add(missingHeaderLabel);

            // The width follows the page width, so a 400-unit page gives a 270-unit description
            // column here and a 330-unit header label below.
            descriptionStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 3,
                WidthRequest = App.PageWidth - 130,
            };
            descriptionStack.Children.Add(headerStack);
            descriptionStack.Children.Add(contactDescriptionLabel);

            contactHeaderLabel.WidthRequest = App.PageWidth - 70;

            StackLayout checkboxStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, DeviceInfo.Platform == DevicePlatform.iOS ? 3 : 0, 5, 0),
                HeightRequest = 60,
                WidthRequest = 35,
                Children = { checkboxImage },
            };

            StackLayout typeStack = new StackLayout
            {
                WidthRequest = 145,
                Padding = new Thickness(0, 0, 0, 0),
                Children = { contactTypeLabel }
            };
            typeStack.GestureRecognizers.Add(tapTypeGesture);
            checkboxStack.GestureRecognizers.Add(tapCheckBoxGesture);

            // grid needed to keep the typeStack from overlapping any truncated descriptionStack
            Grid grid = new Grid
            {
                ColumnSpacing = 0,
            };
            // Attendees layout: the description goes on the left in a star column, which, being
            // the only star column, takes all the width that is left after the fixed type column,
            // for example 250 units on a 400-unit Android page beside a 150-unit type column.
            if (parentTypePage == 0)
            {
                double typeStackWidth = (DeviceInfo.Platform == DevicePlatform.iOS) ? 130 : 150;
                double descriptionStackWidth = App.PageWidth - typeStackWidth;
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(descriptionStackWidth, GridUnitType.Star),
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(typeStackWidth, GridUnitType.Absolute),
                });

                descriptionStack.Padding = new Thickness(8, 0, 0, 0);
                grid.Add(descriptionStack, 0, 0);
                grid.Add(typeStack, 1, 0);
            }
            else
            {
                // Search layout: the checkbox comes first, and both columns are Auto, so each
                // column is sized to fit its content.
                double checkboxStackWidth = 40;
                double descriptionStackWidth = App.PageWidth - checkboxStackWidth - 10;
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(checkboxStackWidth, GridUnitType.Auto),
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(descriptionStackWidth, GridUnitType.Auto),
                });

                descriptionStack.Margin = new Thickness(3, 0, 0, 0);
                grid.Add(checkboxStack, 0, 0);
                grid.Add(descriptionStack, 1, 0);
            }

            blockStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Thickness(0),
                HeightRequest = 6,
            };

            // The separator block is given its own six-unit underline as a child, in the same
            // separator colour as its background.
            blockStack.Children.Add(new DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine));


            // The absolute layout fixes every row to DocumentElementHeight, so the content and the
            // underline are placed by coordinates and not stacked.
            addressLayout = new AbsoluteLayout
            {
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Colors.White,
            };

            addressStack = new StackLayout
            {
                WidthRequest = App.PageWidth,
                Orientation = StackOrientation.Vertical,
            };

            addressStack.Children.Add(grid);

            var underline = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                AbsoluteLayout.SetLayoutBounds(addressStack, new Rect(0, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // The one-unit underline is placed one unit above the bottom edge, so that with a
                // row height of 60 it would start at y = 59 and sit on the row's last line.
                AbsoluteLayout.SetLayoutBounds(underline, new Rect(0, (HelperConstants.DocumentElementHeight - 1), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                addressLayout.Children.Add(addressStack);
                addressLayout.Children.Add(underline);
            }
            else
            {
                addressStack.Margin = new Thickness(0);
                // On Android the content is offset 10 units from the left and 1 from the top,
                // while on iOS it starts at the left edge and 10 units down.
                AbsoluteLayout.SetLayoutBounds(addressStack, new Rect(10, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(underline, new Rect(0, (HelperConstants.DocumentElementHeight - 1), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                addressLayout.Children.Add(addressStack);
                addressLayout.Children.Add(underline);
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                addressStack.Padding = new Thickness(0, 4, 0, 2);
            }
            else
            {
                addressStack.Padding = new Thickness(3, 4, 0, 2);
            }

            // Swipe actions are only created for attendees rows, and CreateSwipeItems must run
            // before the next line because it sets the static swipeItemView that line reads.
            if (attendeesAddedPage != null)
            {
                CreateSwipeItems();
            }
            // Search rows use the plain absolute layout, while attendees rows use the swipe view
            // that wraps it.
            View = attendeesAddedPage == null ? addressLayout : swipeItemView;
        }

        /// <summary>
        /// Detaches the handlers that CreateSwipeItems attached. Because swipeItemView is static,
        /// the view it detaches from is whichever one the shared field holds when this finalizer
        /// runs.
        /// </summary>
        ~ListPageCell()
        {
            if (editSwipeItem != null)
            {
                editSwipeItem.Invoked -= EditSwipeItem_Invoked;
            }
            if (deleteSwipeItem != null)
            {
                deleteSwipeItem.Invoked -= DeleteSwipeItem_Invoked;
            }
            if (swipeItemView != null)
            {
                swipeItemView.SwipeStarted -= SwipeView_SwipeStarted;
                swipeItemView.SwipeEnded -= SwipeView_SwipeEnded;
            }
        }

        /// <summary>
        /// Builds two right-side actions in the order Edit then Delete, wraps addressLayout in a
        /// new SwipeView, and records that view in the shared static field.
        /// </summary>
        void CreateSwipeItems()
        {
            editSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Edit,
                BackgroundColor = Colors.LightGray
            };
            editSwipeItem.Invoked += EditSwipeItem_Invoked;

            deleteSwipeItem = new SwipeItem
            {
                Text = DalrodexResources.ActionMenu_Delete,
                BackgroundColor = Colors.Red
            };
            deleteSwipeItem.Invoked += DeleteSwipeItem_Invoked;

            swipeItemsRight = new List<SwipeItem>
            {
                editSwipeItem,
                deleteSwipeItem
            };

            swipeItemView = new SwipeView
            {
                RightItems = new SwipeItems(swipeItemsRight),
                Content = addressLayout
            };
            swipeItemView.SwipeStarted += SwipeView_SwipeStarted;
            swipeItemView.SwipeEnded += SwipeView_SwipeEnded;
        }

        /// <summary>
        /// When a swipe begins on a different row than the one recorded, that row is closed first,
        /// so no more than one row is left open through this handler; the swiped view is then
        /// recorded.
        /// </summary>
        void SwipeView_SwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            if (swipeItemView != null && sender != swipeItemView)
            {
                swipeItemView.Close();
            }

            swipeItemView = sender as SwipeView;
        }

        void SwipeView_SwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            // A swipe that ends closed clears the record, so the next swipe on any row has no
            // earlier row to close.
            if (!e.IsOpen)
                swipeItemView = null;
        }

        /// <summary>
        /// The search page removes the contact with its IsFavorite flag, while the attendees page
        /// receives only the contact; nothing happens when there is no binding context.
        /// </summary>
        void DeleteSwipeItem_Invoked(object sender, EventArgs e)
        {
            var cdesc = (ContactDescription)BindingContext;

            if (cdesc != null)
            {
                if (contactSearchPage != null)
                {
                    contactSearchPage.RemoveContact(cdesc, cdesc.IsFavorite);
                }
                else if (attendeesAddedPage != null)
                {
                    attendeesAddedPage.RemoveContact(cdesc);
                }
            }
        }

        /// <summary>
        /// Editing is offered only through the attendees page, so the call is skipped when that
        /// page is absent.
        /// </summary>
        void EditSwipeItem_Invoked(object sender, EventArgs e)
        {
            var cdesc = (ContactDescription)BindingContext;
            if (cdesc != null && attendeesAddedPage != null)
            {
                attendeesAddedPage.EditContact(cdesc);
            }
        }

        /// <summary>
        /// Same removal rule as the Delete swipe action: the search page receives the IsFavorite
        /// flag and the attendees page receives only the contact.
        /// </summary>
        void DeleteThis_Clicked(object sender, EventArgs e)
        {
            var cdesc = (ContactDescription)BindingContext;

            if (cdesc != null)
            {
                if (contactSearchPage != null)
                {
                    contactSearchPage.RemoveContact(cdesc, cdesc.IsFavorite);
                }
                else if (attendeesAddedPage != null)
                {
                    attendeesAddedPage.RemoveContact(cdesc);
                }
            }
        }
        /// <summary>
        /// Same as the Edit swipe action: the edit is sent only to an attendees page.
        /// </summary>
        void EditThis_Clicked(object sender, EventArgs e)
        {
            var cdesc = (ContactDescription)BindingContext;
            if (cdesc != null && attendeesAddedPage != null)
            {
                attendeesAddedPage.EditContact(cdesc);
            }
        }

        /// <summary>
        /// Cells can be rebound to different items, so every setting changed here is written in
        /// both branches; otherwise a row would keep a state left over from its previous item.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var cdesc = (ContactDescription)BindingContext;

            if (cdesc != null)
            {
                // Rows flagged as underline are collapsed to zero height and hidden instead of
                // being drawn as contacts. They are switched back when the cell is rebound to
                // a normal row.
                if (cdesc.IsUnderline)
                {
                    View.HeightRequest = 0;
                    View.IsEnabled = false;
                    View.IsVisible = false;
                }
                else
                {
                    // -1 clears the height request so the row returns to its normal size after
                    // having been collapsed as a separator.
                    View.HeightRequest = -1;
                    View.IsEnabled = true;
                    View.IsVisible = true;
                    if (String.IsNullOrEmpty(cdesc.ContactHeader))
                    {
                        // Index 0 holds the header line, either headerStack or missingNameStack,
                        // and index 1 holds the details label. Replacing the first child each time
                        // keeps exactly one header line in place, whichever one the earlier
                        // binding left there.
                        descriptionStack.Children.RemoveAt(0);
                        descriptionStack.Children.Insert(0, missingNameStack);
                    }
                    else
                    {
                        descriptionStack.Children.RemoveAt(0);
                        descriptionStack.Children.Insert(0, headerStack);
                    }
                }
            }
        }
    }
}
