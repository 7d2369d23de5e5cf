/*
 * Builds the amount field of a document page in two forms, both of which put a numeric entry in
 * decimalValue and attach the same focus and text handlers to it. CreateAmountAllocationElement
 * shows a toggle that switches between an amount entry and a percentage entry, and
 * AmountPercent_Toggled swaps which of the two is visible and focused. CreateAmountElement builds
 * the full amount field: a currency selector, a transparent rounded box behind the entry, and
 * action buttons for camera, attachment, quick images and templates. It adds a read-only overlay
 * for history documents that cannot be edited. AmountValue_TextChanged forces a leading minus sign
 * when the page asks for negative allocation amounts, and it flags the amount as modified. Both
 * builders place shared fields such as currencyLabel, percentLabel, placeholderLabel,
 * seperatorLine and mandatoryMarkImage into layouts without constructing them.
 */
using System;
using System.Timers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using ZennoRa.Custom_Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace ZennoRa.Pages 
{
    public partial class DocumentPageElement : AbsoluteLayout
    {
        /// <summary>
        /// Builds the allocation form. It starts in amount mode, so decimalValue is visible, the
        /// percentage entry is hidden, and the percent caption is dimmed to match the toggleValue
        /// == 0 branch of AmountPercent_Toggled.
        /// </summary>
        void CreateAmountAllocationElement()
        {
            IsCreated = true;

            AbsoluteLayout layout = new AbsoluteLayout();

            // AmountPercent_Toggled is passed as the callback, so switching the toggle swaps the
            // amount entry and the percentage entry.
            var toggleControl = new ToggleControl(100, 40, AmountPercent_Toggled);

            // The stored percentage string is parsed and then reformatted with two decimals in the
            // app number culture. For example, "12.5" becomes "12.50" in a culture that uses a dot
            // as the decimal separator.
            double valueAsDouble = DataStructure.GetDoubleFromString(DocumentExpense.AmountPct, false);
            elementPercentValue = valueAsDouble.ToString("0.00", App.AppNumberCultureInfo);

            string amountCaption = DocumentExpense.GetFieldCaption("AMOUNT");
            amountTitleLabel = new Label
            {
                Text = amountCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // Starts at half opacity because amount mode is active first, and
            // AmountPercent_Toggled sets the inactive caption to 0.5.
            percentTitleLabel = new Label
            {
                Text = ZennoRa.Resx.DalrodexResources.ExpenseAllocation_Percent_FieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                Opacity = 0.5,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // The width of PageWidth - 80 equals the page width minus the 40-point left and right
            // margins of the wrapping stack. For example, a 400-wide page gives a 320-wide line.
            DalrodexUnderline mainSeperatorLine = new DalrodexUnderline(2, App.PageWidth - 80, HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6
            };

            StackLayout mainSeperatorLineStack = new StackLayout
            {
                Margin = new Thickness(40, 0, 40, 20),
                Children = { mainSeperatorLine }
            };

            decimalValue = new DoneEntry(FieldName)
            {
                MyKeyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };


            // The text is assigned before the handlers below are attached. Filling in the stored
            // amount therefore does not run AmountValue_TextChanged, so it adds no minus sign and
            // does not set IsModifiedAmount.
            decimalValue.Text = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.Amount);

            decimalValue.Focused += AmountValue_Focused;
            decimalValue.TextChanged += AmountValue_TextChanged;
            decimalValue.Unfocused += AmountValue_Unfocused;

            // The percentage entry gets focus and unfocus handlers but no TextChanged handler, so
            // the negative-sign rule in AmountValue_TextChanged never applies to percentages.
            amountPercentValue = new DoneEntry(FieldName)
            {
                MyKeyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = HelperConstants.ColorTextBoxBig,
                Text = elementPercentValue,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false,
            };
            

            amountPercentValue.Focused += AmountPercentValue_Focused;
            amountPercentValue.Unfocused += AmountPercentValue_Unfocused;

            // Only Android and iOS get explicit sizes: a height of 55 on Android and 40 on iOS,
            // with the same width on both. Other platforms keep default sizing.
            if (Microsoft.Maui.Controls.Device.RuntimePlatform == Microsoft.Maui.Controls.Device.Android)
            {
                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.HeightRequest = 55;

                amountPercentValue.WidthRequest = App.PageWidth - 200;
                amountPercentValue.HeightRequest = 55;
            }
            else if (Microsoft.Maui.Controls.Device.RuntimePlatform == Microsoft.Maui.Controls.Device.iOS)
            {
                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.HeightRequest = 40;

                amountPercentValue.WidthRequest = App.PageWidth - 200;
                amountPercentValue.HeightRequest = 40;
            }

            // The stack holds both currencyLabel and percentLabel, and AmountPercent_Toggled shows
            // exactly one of them, so the unit beside the entry follows the toggle.
            currencyStack = new StackLayout
            {
                Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
                Spacing = 4,
                Children = { currencyLabel, percentLabel, }
            };

            // Tapping the element always focuses decimalValue, whichever mode the toggle is in.
            SetupTabGesture(() =>
            {
                decimalValue.Focus();
            }, true);

            Microsoft.Maui.Controls.StackLayout secondLayer = new Microsoft.Maui.Controls.StackLayout
            {
                Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    amountTitleLabel,
                    toggleControl,
                    percentTitleLabel,
                },
                Spacing = 11
            };

            Microsoft.Maui.Controls.StackLayout stack = new Microsoft.Maui.Controls.StackLayout
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 11,
                Children =
                {
                    secondLayer,
                    decimalValue,
                    amountPercentValue,
                    mainSeperatorLineStack,
                }
            };

            // currencyStack is added after the main stack, so it is drawn above it at the absolute
            // position set below.
            layout.Children.Add(stack);
            layout.Children.Add(currencyStack);

            // Places the unit label near the right edge at PageWidth - 110, with a vertical offset
            // of 72 on iOS and 80 elsewhere, so it lines up with the entry row under the captions.
            AbsoluteLayout.SetLayoutBounds(
                currencyStack,
                new Rect(
                    App.PageWidth - 110,
                    Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.iOS ? 72 : 80,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );
            
            // The y value uses this element's HeightRequest as it is at this moment, so the height
            // must already be set for the line to land on the bottom edge. For example, a height
            // of 200 puts the line at y = 199.
            AbsoluteLayout.SetLayoutBounds(
                seperatorLine,
                new Rect(
                    0,
                    HeightRequest - 1,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );

            Children.Add(layout);

            // seperatorLine is added to this element directly, not to the inner layout, so the
            // bounds above are measured against the whole element and the line is drawn over the
            // layout.
            Children.Add(seperatorLine);
        }

        /// <summary>
        /// A toggleValue of 0 selects amount mode and any other value selects percent mode. In each
        /// branch the outgoing entry loses focus, the visible entry, unit label and caption
        /// opacities are swapped, and then the incoming entry gets focus. The method always returns
        /// true.
        /// </summary>
        public bool AmountPercent_Toggled(double toggleValue)
        {
            if (toggleValue == 0)
            {
                // Unfocusing before hiding lets AmountPercentValue_Unfocused run for the entry
                // being left, before decimalValue takes focus.
                amountPercentValue.Unfocus();
                percentLabel.IsVisible = false;
                currencyLabel.IsVisible = true;
                decimalValue.IsVisible = true;
                amountPercentValue.IsVisible = false;
                amountTitleLabel.Opacity = 1;
                percentTitleLabel.Opacity = 0.5;
                decimalValue.Focus();
            }
            else
            {
                decimalValue.Unfocus();
                percentLabel.IsVisible = true;
                currencyLabel.IsVisible = false;
                decimalValue.IsVisible = false;
                amountPercentValue.IsVisible = true;
                amountTitleLabel.Opacity = 0.5;
                percentTitleLabel.Opacity = 1;
                amountPercentValue.Focus();
            }
            return true;
        }

        /// <summary>
        /// Builds the full amount form. It is made of a caption with a mandatory mark, a value row
        /// layered in valueLayout, an underline, amountLCYLabel and, except in templates, a row of
        /// action buttons.
        /// </summary>
        void CreateAmountElement()
        {
            IsCreated = true;

            // Both boxes start transparent, so they cannot be seen until their background color is
            // changed. The amount box is later layered behind the entry at x = 100.
            amountOcrBackgrounBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.SmallRoundedRectangle, 120, 40)
            {
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            };
            currencyOcrBackgroundBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.SmallRoundedRectangle, 80, 40)
            {
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            };

            AbsoluteLayout layout = new AbsoluteLayout();

            Microsoft.Maui.Controls.Label amountCaptionLabel = new Microsoft.Maui.Controls.Label
            {
                Text = elementCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            Microsoft.Maui.Controls.StackLayout amountCaptionLayout = new Microsoft.Maui.Controls.StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0),
                Children =
                {
                    amountCaptionLabel,
                    mandatoryMarkImage
                },
            };

            // The width of PageWidth - 100 matches the 50-point left and right margins of its
            // stack.
            DalrodexUnderline mainSeperatorLine = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6
            };

            StackLayout mainSeperatorLineStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(50, 0, 50, 0),
                Children = { mainSeperatorLine }
            };


            // When clicks are allowed, the camera action first checks for a matching quick image.
            // If one matches, the user chooses between a new picture and the existing quick image;
            // Cancel or any other answer matches neither button, so nothing happens. With no match
            // it goes straight to CapturePicture.
            MainBarAction addCameraAction = new MainBarAction(
                ImageSource.FromFile("camera_lightblue.png"),
                ImageSource.FromFile("camera_lightblue.png"),
                true,
                true
                )
            {
                MainActionColor = HelperConstants.ColorForegroundBlue,
                MainAction = async () =>
                {
                    if (AllowActionClick)
                    {
                        QuickImageDescription matchedQuickImage = documentPage.CheckIfQuickImageIsMatching();
                        if (matchedQuickImage != null)
                        {
                            string[] buttons = new string[]
                            {
                                ZennoRa.Resx.DalrodexResources.Action_CreateNewReceipt_Title,
                                ZennoRa.Resx.DalrodexResources.Action_SelectExistingReceipt_Title,
                            };

                            string action = await this.documentPage.DisplayActionSheet(ZennoRa.Resx.DalrodexResources.SharedImage_MatchingQuickImage_Confirm, ZennoRa.Resx.DalrodexResources.MessageConfirm_Cancel, null, buttons);
                            if (action == ZennoRa.Resx.DalrodexResources.Action_CreateNewReceipt_Title)
                            {
                                await documentPage.CapturePicture();
                            }
                            else if (action == ZennoRa.Resx.DalrodexResources.Action_SelectExistingReceipt_Title)
                            {
                                await this.Navigation.PushAsync(new BrowseQuickImagePage(documentPage, documentPage.quickImageHandler, false) { HighlightQuickImage = matchedQuickImage });
                            }
                        }
                        else
                        {
                            await documentPage.CapturePicture();
                        }
                    }
                }
            };

            // Follows the same flow as the camera action, but the new-receipt path calls
            // BrowsePicture to pick a file instead of taking a picture.
            MainBarAction addAttachmentAction = new MainBarAction(
                ImageSource.FromFile("attachment_lightblue.png"),
                ImageSource.FromFile("attachment_lightblue.png"),
                true,
                true
                )
            {
                MainActionColor = HelperConstants.ColorForegroundBlue,
                MainAction = async () =>
                {
                    if (AllowActionClick)
                    {
                        QuickImageDescription matchedQuickImage = documentPage.CheckIfQuickImageIsMatching();
                        if (matchedQuickImage != null)
                        {
                            string[] buttons = new string[]
                            {
                                ZennoRa.Resx.DalrodexResources.Action_CreateNewReceipt_Title,
                                ZennoRa.Resx.DalrodexResources.Action_SelectExistingReceipt_Title,
                            };

                            string action = await this.documentPage.DisplayActionSheet(ZennoRa.Resx.DalrodexResources.SharedImage_MatchingQuickImage_Confirm, ZennoRa.Resx.DalrodexResources.MessageConfirm_Cancel, null, buttons);
                            if (action == ZennoRa.Resx.DalrodexResources.Action_CreateNewReceipt_Title)
                            {
                                await documentPage.BrowsePicture();
                            }
                            else if (action == ZennoRa.Resx.DalrodexResources.Action_SelectExistingReceipt_Title)
                            {
                                await this.Navigation.PushAsync(new BrowseQuickImagePage(documentPage, documentPage.quickImageHandler, false) { HighlightQuickImage = matchedQuickImage });
                            }
                        }
                        else
                        {
                            await documentPage.BrowsePicture();
                        }
                    }
                }
            };

            // Opens the template list for this document page when clicks are allowed.
            MainBarAction addQuickImageTemplateAction = new MainBarAction(
                ImageSource.FromFile("quickexpensetemplate_white.png"),
                ImageSource.FromFile("quickexpensetemplate_white.png"),
                true,
                true
                )
            {
                MainActionColor = HelperConstants.ColorForegroundBlue,
                MainAction = async () =>
                {
                    if (AllowActionClick)
                    {
                        await this.Navigation.PushAsync(new TemplateListPage(documentPage, false, 2));
                    }
                }
            };

            // Kept in a field so its visibility can be read and changed outside this method. The
            // quick image list is rebuilt before matching so the highlight reflects current files;
            // if nothing matches, HighlightQuickImage is null.
            browseQuickImagesAction = new MainBarAction(
                ImageSource.FromFile("quickimagelist_white.png"),
                ImageSource.FromFile("quickimagelist_white.png"),
                true,
                true
                )
            {
                MainActionColor = HelperConstants.ColorForegroundBlue,
                MainAction = async () =>
                {
                    if (AllowActionClick)
                    {
                        await documentPage.quickImageHandler.CreateQuickImageFileList(true, false, false);
                        QuickImageDescription matchedQuickImage = documentPage.CheckIfQuickImageIsMatching();
                        await this.Navigation.PushAsync(new BrowseQuickImagePage(documentPage, documentPage.quickImageHandler, false) { HighlightQuickImage = matchedQuickImage });
                    }
                }
            };

            // Starts visible only when the document page reports that quick images exist.
            browseQuickImagesAction.IsVisible = documentPage.QuickImagesExists;

            StackLayout actionStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 4, 0, 0),
                Spacing = 20,
            };

            // The three image actions appear only when the element is enabled. The template action
            // is added for any expense that is not Companyless, whatever the enabled state, and
            // always comes last in the row.
            if (ElementIsEnabled)
            {
                actionStack.Children.Add(browseQuickImagesAction);
                actionStack.Children.Add(addCameraAction);
                actionStack.Children.Add(addAttachmentAction);
            }

            if (!DocumentExpense.Companyless)
            {
                actionStack.Children.Add(addQuickImageTemplateAction);
            }

            // Unlike the allocation entry, this one allows negative numbers.
            decimalValue = new DoneEntry(FieldName)
            {
                MyKeyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = HelperConstants.ColorTextBoxBig,
                HorizontalTextAlignment = TextAlignment.Center,
                NegativeNumberEnabled = true,
            };
            // Filled before the handlers are attached, so loading the stored amount neither runs
            // AmountValue_TextChanged nor marks the amount as modified.
            string amountValueText = DocumentExpense.FormatAmountValue("AMOUNT", DocumentExpense.Amount);
            decimalValue.SetTextNoDelimiterValidate(amountValueText);

            decimalValue.Focused += AmountValue_Focused;
            decimalValue.Unfocused += AmountValue_Unfocused;
            decimalValue.TextChanged += AmountValue_TextChanged;

            // The drop-down triangle is shown only when the currency can be changed. currencyStack
            // uses the same flag for IsEnabled, so a fixed currency shows just the label and
            // cannot be used.
            dropDownImage = new CustomImageView
            {
                Source = "triangle_darkblue.png",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Margin = 0,
                HeightRequest = 10,
                WidthRequest = 10,
                Foreground = HelperConstants.ColorDropDownArror,
                IsVisible = CurrencyIsEnabled,
            };

            currencyStack = new StackLayout // Lokala Valutakod
            {
                Padding = new Thickness(0, 0, 20, 0),
                Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
                Spacing = 4,
                IsEnabled = CurrencyIsEnabled,
                Children = { currencyLabel, dropDownImage }
            };

            // The width of PageWidth - 160 plus margins of 80 on each side adds up to exactly the
            // page width. For example, a 400-wide page gives a 240-wide entry centred between the
            // margins. Android also gets taller controls of 55 and 50, with centred text.
            if (Microsoft.Maui.Controls.Device.RuntimePlatform == Microsoft.Maui.Controls.Device.Android)
            {
                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 55;
                decimalValue.VerticalTextAlignment = TextAlignment.Center;

                currencyLabel.HeightRequest = 50;
                currencyLabel.VerticalTextAlignment = TextAlignment.Center;
                currencyStack.HeightRequest = 50;
            }
            else if (Microsoft.Maui.Controls.Device.RuntimePlatform == Microsoft.Maui.Controls.Device.iOS)
            {
                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 40;
            }

            // On an enabled element, the tap is refused for bank transactions with an alert naming
            // the amount caption, and the method returns before focusing. DisplayAlert is not
            // awaited, so the gesture handler finishes at once.
            SetupTabGesture(() =>
            {
                if (ElementIsEnabled)
                {
                    if (DocumentExpense.BankTransaction)
                    {
                        string errorString = string.Format(ZennoRa.Resx.DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("AMOUNT"));
                        documentPage.DisplayAlert(documentPage.CurrentPageTitle, errorString, ZennoRa.Resx.DalrodexResources.Message_OK);
                        return;
                    }
                    decimalValue.Focus();
                }
            }, true);

            // valueLayout stacks its children in the order they are added: the OCR box at the
            // back, then the entry, the placeholder over the entry at (0, 0), and the currency
            // selector on top at the right.
            valueLayout = new AbsoluteLayout();

            AbsoluteLayout.SetLayoutBounds(
                amountOcrBackgrounBox,
                new Rect(
                    100,
                    0,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );
            AbsoluteLayout.SetLayoutBounds(
                decimalValue,
                new Rect(
                    0,
                    0,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );
            AbsoluteLayout.SetLayoutBounds(
                placeholderLabel,
                new Rect(
                    0,
                    0,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );

            // The currency selector sits at PageWidth - 120, at y = 0 on Android and y = 2
            // elsewhere, to line up with the entry text on each platform.
            AbsoluteLayout.SetLayoutBounds(
                currencyStack,
                new Rect(
                    App.PageWidth - 120,
                    Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android ? 0 : 2,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );

            valueLayout.Children.Add(amountOcrBackgrounBox);
            valueLayout.Children.Add(decimalValue);
            valueLayout.Children.Add(placeholderLabel);
            valueLayout.Children.Add(currencyStack);
            // The whole value row, including the currency selector, is disabled for bank
            // transactions and for disabled elements. This matches the guard in the tap gesture
            // above.
            valueLayout.IsEnabled = !DocumentExpense.BankTransaction && ElementIsEnabled;


            Microsoft.Maui.Controls.StackLayout displayStack = new Microsoft.Maui.Controls.StackLayout
            {
                Margin = new Thickness(0, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 11,
                Children = {
                            amountCaptionLayout,
                            valueLayout,
                            mainSeperatorLineStack,
                            amountLCYLabel,
                        }
            };

            // Template documents get no action buttons, so they cannot capture, attach or browse
            // images from here.
            if (!documentPage.IsTemplateDocument)
            {
                displayStack.Children.Add(actionStack);
            }

            layout.Children.Add(displayStack);

            AbsoluteLayout.SetLayoutBounds(
                layout,
                new Rect(
                    0,
                    0,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
                );

            Children.Add(layout);

            // Read-only history documents get a LongPressImageBox sized to the page width and
            // AmountFieldHeight() - 80. It is added after the layout, so it sits above the field
            // content.
            if (!documentPage.AllowEdit && DocumentExpense.IsHistoryDocument)
            {
                overlayBoxView = new LongPressImageBox(FieldName, this, App.PageWidth, AmountFieldHeight() - 80);

                AbsoluteLayout.SetLayoutBounds(
                    overlayBoxView,
                    new Rect(
                        0,
                        0,
                        AbsoluteLayout.AutoSize,
                        AbsoluteLayout.AutoSize)
                    );

                Children.Add(overlayBoxView);
            }
        }

        /// <summary>
        /// When the page requires negative allocation amounts, a missing leading minus is added, so
        /// "25" becomes "-25". Setting Text raises TextChanged again, but the new text starts with
        /// "-", so the handler does not loop. While unfocusingField is set, the prefix is skipped.
        /// Any change to the field named AMOUNT then flags the page amount as modified.
        /// </summary>
        private void AmountValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(documentPage.IsNegativAllocationAmount && !decimalValue.Text.StartsWith("-") && !unfocusingField)
            {
                decimalValue.Text = "-" + decimalValue.Text;
            }

            if(FieldName == "AMOUNT")
            {
                documentPage.IsModifiedAmount = true;
            }
        }
    }

}
