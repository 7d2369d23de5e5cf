/*
 * Builds the start and destination address rows of a document page element and handles the
 * element's OCR confidence icon, clipboard copy on long press and OCR highlight fading. Both row
 * builders set IsCreated, fill the shared addresselementValueLabel from DocumentExpense and reuse
 * the fields homeAddressImage, indicator and currentPositionImage. Each nests stack layouts into
 * one outer stack, adds it to this AbsoluteLayout, and pins the indicator and a tappable icon near
 * the right edge with absolute bounds. Each then registers a tap that pushes AddressSearchPage for
 * this element, so address editing goes through that page and the owning documentPage.
 */
using System;
using ZennoRa.Custom_Controls;
using Microsoft.Maui.Controls;
using ZennoRa.Resx;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace ZennoRa.Pages
{
    //This one contains the Actual Row Field
    public partial class DocumentPageElement : AbsoluteLayout
    {
        #region Methods
        /// <summary>
        /// Builds the start address row: a caption with the mandatory mark, the value row with its
        /// underline, and a toggle arrow that asks the page to swap addresses. With App.PageWidth
        /// 400, the indicator sits at x 340 and the toggle arrow at x 320.
        /// </summary>
        private void CreateFromAddressElement()
        {
            this.IsCreated = true;

            //Create FROM Address field
            Label addresselementSubjectLabel = new Label
            {
                Text = DalrodexResources.AttachmentDetails_RouteFieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            StackLayout addressHeader = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(20, 0, 0, 0)
            };
            addressHeader.Children.Add(addresselementSubjectLabel);
            // mandatoryMarkImage is a shared field, so it is placed in this header next to the
            // caption rather than built here.
            addressHeader.Children.Add(this.mandatoryMarkImage);

            // The width App.PageWidth - 100 matches the WidthRequest of the wrapper and outer
            // stacks, so the underline spans the same width as the value row.
            DalrodexUnderline addresselementUnderline = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6,
            };

            // The currentPositionImage field is reassigned to the toggle arrow here;
            // CreateToAddressElement assigns it the GPS icon instead, so the field holds whichever
            // image the last builder created.
            this.currentPositionImage = new Image()
            {
                HeightRequest = 20,
                WidthRequest = 20,
                Source = ImageSource.FromFile("toggle_arrow_lightblue.png"),
                Margin = new Thickness(25, 5, 15, 15)
            };

            // The tap recognizer is attached to this wrapper rather than to the image itself.
            StackLayout toggleAddressImage = new StackLayout()
            {
                Margin = new Thickness(5, 5, 5, 5),
                Children = { this.currentPositionImage },            
            };

            // A single tap only calls ToggleAddresses on the owning page; this element does not
            // change its own label here.
            TapGestureRecognizer toggleAddressTap = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {                    
                    this.documentPage.ToggleAddresses();
                })
            };

            toggleAddressImage.GestureRecognizers.Add(toggleAddressTap);
            // The start address text comes from AddressFrom.GetName(false), while the destination
            // row chooses between name and details itself.
            string fromName = DocumentExpense.AddressFrom.GetName(false);
            this.addresselementValueLabel.TextValue = fromName;

            // Only iOS (35) and Android (38) get a fixed label height; any other platform keeps
            // the label's default height.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    this.addresselementValueLabel.HeightRequest = 35;
                    break;
                case Device.Android:
                    this.addresselementValueLabel.HeightRequest = 38;
                    break;
            }

            StackLayout innerStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 5,
                Children = {  this.homeAddressImage, addresselementValueLabel},
            };

            StackLayout innerWrapperStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = App.PageWidth - 100,
                HorizontalOptions = LayoutOptions.Center,
                Children = { innerStackLayout }
            };

            // The children order sets the vertical order: header, value row, underline. The 15 top
            // margin is not used in the destination row, which has no header.
            StackLayout outerStackLayout = new StackLayout
            {
                Margin = new Thickness(50, 15, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth - 100,
                Spacing = 11,
                Children = { addressHeader, innerWrapperStackLayout, addresselementUnderline }
            };

            this.Children.Add(outerStackLayout);

            // Both branches differ only in the y offset (48 on iOS, 55 elsewhere). AutoSize width
            // and height mean only the position is fixed. The toggle image is added after the
            // indicator, so it is drawn on top of it where they overlap.
            if (Device.RuntimePlatform == Device.iOS)
            {
                AbsoluteLayout.SetLayoutBounds(this.indicator, new Rect(App.PageWidth - 60, 48, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(toggleAddressImage, new Rect(App.PageWidth - 80, 48, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.indicator);
                this.Children.Add(toggleAddressImage);
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(this.indicator, new Rect(App.PageWidth - 60, 55, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(toggleAddressImage, new Rect(App.PageWidth - 80, 55, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.indicator);
                this.Children.Add(toggleAddressImage);
            }

            // The search page gets this element, the expense and the field name. This row opens it
            // without reading ElementIsEnabled, unlike the destination row.
            this.SetupTabGesture(action: () => { this.Navigation.PushAsync(new AddressSearchPage(this, DocumentExpense, this.FieldName)); });
        }

        /// <summary>
        /// Builds the destination address row: the value row with its underline, an optional action
        /// bar, and a GPS icon that fills the label from the device's current position.
        /// </summary>
        private void CreateToAddressElement()
        {
            this.IsCreated = true;

            DalrodexUnderline addresselementUnderline = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6,
            };

            StackLayout addresselementUnderlineStack = new StackLayout
            {
                Margin = new Thickness(40, 0, 40, 0),
                Children = { addresselementUnderline }
            };

            this.currentPositionImage = new Image()
            {
                HeightRequest = 20,
                WidthRequest = 20,
                Source = ImageSource.FromFile("gpslocation.png"),
                Margin = new Thickness(25, 5, 15, 15)
            };

            // This local wrapper shares its name with the field; this.currentPositionImage is the
            // GPS image placed inside it. The wrapper is hidden when
            // DataStructure.HaveGoogleMapAccess is false, so the position tap cannot be reached
            // then.
            StackLayout currentPositionImage = new StackLayout()
            {
                Margin = new Thickness(5, 5, 5, 5),
                Children = { this.currentPositionImage },
                IsVisible = DataStructure.HaveGoogleMapAccess
            };
            
            MainBarAction RouteTemplateAction = new MainBarAction(ImageSource.FromFile("routetemplate_lightblue.png"), ImageSource.FromFile("routetemplate_lightblue.png"), true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };

            // Every action reads AllowActionClick when it is tapped, not when it is built, so
            // later changes to that flag take effect without rebuilding the row.
            RouteTemplateAction.MainAction = new Action(async () =>
            {
                if (this.AllowActionClick)
                {
                    // Opens the template list filtered to route templates, whose enum value is
                    // passed as an int.
                    await this.Navigation.PushAsync(new TemplateListPage(documentPage, false, (int)DalrodexResources.TemplateType.Route));
                }
            });

            MainBarAction CapturePictureAction = new MainBarAction(ImageSource.FromFile("camera_lightblue.png"), ImageSource.FromFile("camera_lightblue.png"), true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };

            CapturePictureAction.MainAction = new Action(async () =>
            {
                if (this.AllowActionClick)
                {
                    await this.documentPage.CapturePicture();
                }
            });

            MainBarAction BrowseAttachmentAction = new MainBarAction(ImageSource.FromFile("attachment_lightblue.png"), ImageSource.FromFile("attachment_lightblue.png"), true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };

            BrowseAttachmentAction.MainAction = new Action(async () =>
            {
                if (this.AllowActionClick)
                {
                    await this.documentPage.BrowsePicture();
                }
            });

            // Unlike the other three actions, this one is kept in a field, so it can still be
            // reached after this method returns. It starts visible only when the page reports
            // existing quick images.
            browseQuickImagesAction = new MainBarAction(ImageSource.FromFile("quickimagelist_white.png"), ImageSource.FromFile("quickimagelist_white.png"), true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };

            browseQuickImagesAction.MainAction = new Action(async () =>
            {
                if (this.AllowActionClick)
                {
                    await this.Navigation.PushAsync(new BrowseQuickImagePage(documentPage, documentPage.quickImageHandler, false));
                }
            });

            browseQuickImagesAction.IsVisible = documentPage.QuickImagesExists;

            StackLayout attachementStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 3, 0, 0),
                Spacing = 20
            };

            // The quick images, camera and browse actions are added only when mileage attachments
            // are allowed and the element is enabled. The route template action is always added,
            // and added last, so it sits at the right end.
            if (DataStructure.AllowMileageAttachment && this.ElementIsEnabled)
            {
                attachementStackLayout.Children.Add(browseQuickImagesAction);
                attachementStackLayout.Children.Add(CapturePictureAction);
                attachementStackLayout.Children.Add(BrowseAttachmentAction);
            }

            attachementStackLayout.Children.Add(RouteTemplateAction);

            // Works only when the element is enabled and map access is granted. The search state
            // is set on before the lookup is awaited and off after the label is filled, and the
            // page is then flagged as changed.
            TapGestureRecognizer CurrentPostionTap = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    if (this.ElementIsEnabled && DataStructure.HaveGoogleMapAccess)
                    {
                        this.SetAddressSearchProcess(true);                        
                        var addresselementValue = await this.documentPage.GetCurrentPositionAddress(this.FieldName);
                        this.addresselementValueLabel.TextValue = addresselementValue;
                        this.SetAddressSearchProcess(false);
                        documentPage.DocumentDataIsChanged = true;
                    }
                })
            };

            currentPositionImage.GestureRecognizers.Add(CurrentPostionTap);

            // A null or empty AddressName falls back to AddressDetails, so an address saved
            // without a name still shows text.
            string toName = string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressName) ? DocumentExpense.AddressTo.AddressDetails : DocumentExpense.AddressTo.AddressName;

            this.addresselementValueLabel.TextValue = toName;

            // The destination label is 34 high on Android, against 38 in the start row; iOS uses
            // 35 in both rows.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    this.addresselementValueLabel.HeightRequest = 35;
                    break;
                case Device.Android:
                    this.addresselementValueLabel.HeightRequest = 34;
                    break;
            }

            StackLayout innerStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = { this.homeAddressImage, addresselementValueLabel },
            };

            StackLayout innerWrapperStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = App.PageWidth - 100,
                HorizontalOptions = LayoutOptions.Center,
                Children = { innerStackLayout }
            };

            StackLayout outerStackLayout = new StackLayout
            {
                Margin = new Thickness(50, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth - 100,
                Spacing = 11,
                Children = { innerWrapperStackLayout, addresselementUnderline }
            };

            // Template documents get no attachment or route action bar; only the value row and
            // underline are shown.
            if (!documentPage.IsTemplateDocument)
            {
                outerStackLayout.Children.Add(attachementStackLayout);
            }

            this.Children.Add(outerStackLayout);

            // Here y is 0 on every platform, because the outer stack has no header and no top
            // margin. The indicator is at PageWidth - 60 and the GPS icon 20 units to its left.
            AbsoluteLayout.SetLayoutBounds(this.indicator, new Rect(App.PageWidth - 60, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(currentPositionImage, new Rect(App.PageWidth - 80, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(this.indicator);
            this.Children.Add(currentPositionImage);

            // Unlike the start row, the search page opens only while ElementIsEnabled is true.
            this.SetupTabGesture(action: () =>
            {
                if (this.ElementIsEnabled)
                {
                    this.Navigation.PushAsync(new AddressSearchPage(this, DocumentExpense, this.FieldName));
                }
            });
        }

        /// <summary>
        /// Shows a checkmark for confident OCR results and a warning icon otherwise, using the
        /// checkmarkImage field.
        /// </summary>
        public void SetOcrConfidence(bool isConfidence)
        {
            checkmarkImage.Source = isConfidence == true ? ImageSource.FromFile("checkmark_darkblue.png") : ImageSource.FromFile("warning_low_confidence.png");
        }

        /// <summary>
        /// Copies a value to the clipboard and sends a toast message with the token
        /// "ClipboardToastMessage". Plain fields copy editorValue; expense amounts copy
        /// decimalValue only when fieldName is "AMOUNT". A null editor or empty text copies nothing
        /// and sends no toast. Being async void, the caller cannot await it or catch its
        /// exceptions.
        /// </summary>
        public async void LongPressElement(string fieldName)
        {
            if (this.FieldType == (int)DalrodexResources.DocumentField.Field)
            {
                if (this.editorValue != null)
                {
                    if (!String.IsNullOrEmpty(this.editorValue.Text))
                    {
                        await Clipboard.SetTextAsync(this.editorValue.Text);
                        WeakReferenceMessenger.Default.Send(new MessageContainer("Value copied to clipboard"), "ClipboardToastMessage");
                    }
                }
            }
            else if (this.DocumentExpense.IsExpense && fieldName == "AMOUNT" && this.FieldType == (int)DalrodexResources.DocumentField.Amount && this.decimalValue != null)
            {
                if (!string.IsNullOrEmpty(this.decimalValue.Text))
                {
                    await Clipboard.SetTextAsync(this.decimalValue.Text);
                    WeakReferenceMessenger.Default.Send(new MessageContainer("Value copied to clipboard"), "ClipboardToastMessage");
                }
            }
        }

        /// <summary>
        /// Fades the highlight box for the given field to opacity 0 over 1500 ms without awaiting
        /// the animation, and the box stays in the layout. The match order matters. If fieldName is
        /// "AMOUNT" but amountOcrBackgrounBox is null, the "CURRENCY" test fails too, and the
        /// general fieldOcrBackgroundBox is faded if it exists.
        /// </summary>
        public void FadeOcrBackgroundIfVisible(string fieldName)
        {
            if (fieldName == "AMOUNT" && this.amountOcrBackgrounBox != null)
            {
                this.amountOcrBackgrounBox.FadeTo(0, 1500);
            }
            else if (fieldName == "CURRENCY" && this.currencyOcrBackgroundBox != null)
            {
                this.currencyOcrBackgroundBox.FadeTo(0, 1500);
            }
            else if (this.fieldOcrBackgroundBox != null)
            {
                this.fieldOcrBackgroundBox.FadeTo(0, 1500);
            }
        }
        #endregion

    }
}
