/*
 * Draws a dimmed highlight box behind a document field's value and keeps it in step with that
 * value, and also builds the per-diem amount element with its entry, currency label and location
 * action. SetOcrBackgrounColor picks a box and sizes it from the field's current text, depending
 * on the element's FieldName and the platform. FindCurrentAddress wraps the page's address lookup
 * with SetAddressSearchProcess, so a spinner shows while the lookup runs.
 * CreateAmountPerDiemElement creates decimalValue and the layouts that SetOcrBackgrounColor later
 * reads for the AMOUNT case.
 */
using ZennoRa.Custom_Controls;
using System.Linq;
namespace ZennoRa.Pages
{
    public partial class DocumentPageElement : AbsoluteLayout
    {
        /// <summary>
        /// The switch runs on the element's own FieldName, and the fieldname argument matters only
        /// for AMOUNT, where it picks the amount box or the currency box. When
        /// activateOcrBackground is true and the value text is non-empty, the box is sized, dimmed
        /// and positioned. Otherwise it is hidden: the amount box is removed from its layout, and
        /// every other box is made transparent.
        /// </summary>
        public async Task SetOcrBackgrounColor(string fieldname, bool activateOcrBackground)
        {
            // The empty catch swallows any exception, so a failure partway through returns quietly
            // and leaves the box in whatever state it had reached.
            try
            {
                switch (FieldName)
                {
                    case "AMOUNT":
                        // An AMOUNT element owns two boxes, both hosted in valueLayout rather than
                        // on this element: one behind the number and one behind the currency code.
                        if (fieldname == "AMOUNT")
                        {
                            if (!string.IsNullOrEmpty(decimalValue.Text) && activateOcrBackground)
                            {
                                // Width is the text length times a platform factor plus padding.
                                // For a data length of 50, Android gives 50 × 1.4 + 1 = 71 and iOS
                                // gives 50 × 1 + 4 = 54.
                                double space = DeviceInfo.Platform == DevicePlatform.Android ? 1.4 : 1;
                                double additional = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 4;
                                double yCoor = DeviceInfo.Platform == DevicePlatform.iOS ? 0 : 8;
                                double boxLength = decimalValue.GetDataLength() * space + additional;
                                // This branch never adds the amount box, so it must already be a
                                // child of valueLayout for anything to be resized or shown.
                                if (amountOcrBackgrounBox != null && valueLayout.Children.Contains(amountOcrBackgrounBox))
                                {
                                    amountOcrBackgrounBox.WidthRequest = boxLength;
                                    // Unlike the other boxes, this fade is awaited, so the colour
                                    // and bounds are applied only after the 10 ms fade has
                                    // finished.
                                    await amountOcrBackgrounBox.FadeTo(100, 10);
                                    amountOcrBackgrounBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                    // The box is centred horizontally. With a page width of 400
                                    // and a box length of 71, x = 200 − 35.5 = 164.5.
                                    AbsoluteLayout.SetLayoutBounds(amountOcrBackgrounBox, new Rect((App.PageWidth / 2) - (boxLength / 2), yCoor, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                                }
                            }
                            else
                            {
                                // On deactivation the amount box is taken out of valueLayout,
                                // which is the opposite of the other boxes that stay in place and
                                // go transparent. Activating again therefore has no effect until
                                // the box is re-added.
                                if (amountOcrBackgrounBox != null && valueLayout.Children.Contains(amountOcrBackgrounBox))
                                    valueLayout.Children.Remove(amountOcrBackgrounBox);
                            }

                        }
                        else if (fieldname == "CURRENCY")
                        {
                            // The currency case tests CurrencyCode rather than the label's text.
                            if (!string.IsNullOrEmpty(CurrencyCode) && activateOcrBackground)
                            {
                                // The currency box is added on demand, so the Contains check below
                                // passes whenever the box exists.
                                if (currencyOcrBackgroundBox != null && !valueLayout.Children.Contains(currencyOcrBackgroundBox))
                                    valueLayout.Children.Add(currencyOcrBackgroundBox);
                                double space = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 1;
                                double additional = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 4;
                                double boxLength = currencyLabel.GetDataLength() * space + additional;
                                double yCoor = DeviceInfo.Platform == DevicePlatform.iOS ? 0 : 8;
                                // The box's right edge lands at the same spot on both platforms.
                                // With a page width of 400 and a data length of 30, Android gives
                                // 400 − 51 − 31 = 318 and iOS gives 400 − 52 − 30 = 318, while
                                // iOS's box is 3 units wider.
                                double posX = DeviceInfo.Platform == DevicePlatform.iOS ? App.PageWidth - 52 - currencyLabel.GetDataLength() * space : App.PageWidth - 51 - boxLength;
                                if (currencyOcrBackgroundBox != null && valueLayout.Children.Contains(currencyOcrBackgroundBox))
                                {
                                    currencyOcrBackgroundBox.WidthRequest = boxLength;
                                    currencyOcrBackgroundBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                    // This fade is not awaited, so the bounds are set at once
                                    // while the animation runs.
                                    currencyOcrBackgroundBox.FadeTo(100, 10);
                                    AbsoluteLayout.SetLayoutBounds(currencyOcrBackgroundBox, new Rect(posX, yCoor, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                                }
                            }
                            else
                            {
                                if (currencyOcrBackgroundBox != null && valueLayout.Children.Contains(currencyOcrBackgroundBox))
                                    currencyOcrBackgroundBox.BackgroundColor = Colors.Transparent;
                            }
                        }
                        break;
                    case "VAT AMOUNT":
                    case "TAX AMOUNT":
                    case "HST/GST AMOUNT":
                    case "DISTANCE TRAVELED":
                    case "FUEL LITERS":
                    case "FUEL QTY":
                    case "ELECTRICITY KWH":
                        // These numeric fields share fieldOcrBackgroundBox, which sits directly on
                        // this element rather than in valueLayout.
                        if (!string.IsNullOrEmpty(decimalValue.Text) && activateOcrBackground)
                        {
                            if (fieldOcrBackgroundBox != null && !this.Children.Contains(fieldOcrBackgroundBox))
                                this.Children.Add(fieldOcrBackgroundBox);
                            double space = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 1;
                            double yCoor = DeviceInfo.Platform == DevicePlatform.Android ? 5 : 4;
                            // The method waits 500 ms before it reads the text length, so the
                            // width reflects the entry as it stands after that pause.
                            await Task.Delay(500);
                            // Here yCoor is used as width padding, not as a coordinate. A data
                            // length of 60 gives 65 on Android and 64 on iOS.
                            double boxLength = decimalValue.GetDataLength() * space + yCoor;
                            if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                            {
                                fieldOcrBackgroundBox.WidthRequest = boxLength;
                                fieldOcrBackgroundBox.FadeTo(100, 10);
                                fieldOcrBackgroundBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                double yC = DeviceInfo.Platform == DevicePlatform.Android ? 26 : 28;
                                // The x position is fixed at 30, so only the width follows the
                                // text.
                                AbsoluteLayout.SetLayoutBounds(fieldOcrBackgroundBox, new Rect(30, yC, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            }
                        }
                        else
                        {
                            if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                                fieldOcrBackgroundBox.BackgroundColor = Colors.Transparent;
                        }
                        break;

                    case "DESCRIPTION":
                    case "INVOICE NO.":
                        // Text fields measure editorValue. Their Android y offset is 32, against
                        // 26 for the numeric fields.
                        if (!string.IsNullOrEmpty(editorValue.Text) && activateOcrBackground)
                        {
                            if (fieldOcrBackgroundBox != null && !this.Children.Contains(fieldOcrBackgroundBox))
                                this.Children.Add(fieldOcrBackgroundBox);
                            double space = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 1;
                            double yCoor = DeviceInfo.Platform == DevicePlatform.Android ? 5 : 4;
                            double boxLength = editorValue.GetDataLength() * space + yCoor;
                            if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                            {
                                fieldOcrBackgroundBox.WidthRequest = boxLength;
                                fieldOcrBackgroundBox.FadeTo(100, 10);
                                fieldOcrBackgroundBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                double yC = DeviceInfo.Platform == DevicePlatform.Android ? 32 : 28;
                                AbsoluteLayout.SetLayoutBounds(fieldOcrBackgroundBox, new Rect(30, yC, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            }
                        }
                        else
                        {
                            if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                                fieldOcrBackgroundBox.BackgroundColor = Colors.Transparent;
                        }
                        break;

                    case "DOCUMENT DATE":
                        // The date field measures elementValueLabel.
                        if (!string.IsNullOrEmpty(elementValueLabel.Text) && activateOcrBackground)
                        {
                            if (fieldOcrBackgroundBox != null && !this.Children.Contains(fieldOcrBackgroundBox))
                                this.Children.Add(fieldOcrBackgroundBox);
                            double space = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 1;
                            // On Android the padding is negative, so the box is narrower than the
                            // measured length: a length of 60 gives 52. On iOS the same length
                            // gives 64.
                            double yCoor = DeviceInfo.Platform == DevicePlatform.Android ? -8 : 4;
                            double boxLength = elementValueLabel.GetDataLength() * space + yCoor;
                            // Unlike the sibling cases, this check does not test for null first.
                            if (this.Children.Contains(fieldOcrBackgroundBox))
                            {
                                fieldOcrBackgroundBox.WidthRequest = boxLength;
                                fieldOcrBackgroundBox.FadeTo(100, 10);
                                fieldOcrBackgroundBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                double yC = DeviceInfo.Platform == DevicePlatform.Android ? 26 : 28;
                                AbsoluteLayout.SetLayoutBounds(fieldOcrBackgroundBox, new Rect(30, yC, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            }
                        }
                        else
                        {
                            if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                                fieldOcrBackgroundBox.BackgroundColor = Colors.Transparent;
                        }
                        break;
                    default:
                        // Only fields with FieldType 2 get a box here. Any other unlisted field is
                        // left untouched.
                        if (FieldType == 2)
                        {
                            if (!string.IsNullOrEmpty(elementValueLabel.Text) && activateOcrBackground)
                            {
                                if (fieldOcrBackgroundBox != null && !this.Children.Contains(fieldOcrBackgroundBox))
                                    this.Children.Add(fieldOcrBackgroundBox);
                                double space = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 1;
                                double yCoor = DeviceInfo.Platform == DevicePlatform.Android ? 1 : 4;
                                double boxLength = elementValueLabel.GetDataLength() * space + yCoor;
                                if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                                {
                                    fieldOcrBackgroundBox.WidthRequest = boxLength;
                                    fieldOcrBackgroundBox.FadeTo(100, 10);
                                    fieldOcrBackgroundBox.BackgroundColor = HelperConstants.ColorOcrValueBackgroundDimed;
                                    // The position is a fixed (30, 28) on both platforms.
                                    AbsoluteLayout.SetLayoutBounds(fieldOcrBackgroundBox, new Rect(30, 28, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                                }
                            }
                            else
                            {
                                if (fieldOcrBackgroundBox != null && this.Children.Contains(fieldOcrBackgroundBox))
                                    fieldOcrBackgroundBox.BackgroundColor = Colors.Transparent;
                            }
                        }
                        break;

                }
            }
            catch { }
        }
        /// <summary>
        /// The location image and the activity indicator are swapped, so exactly one of them is
        /// visible.
        /// </summary>
        public void SetAddressSearchProcess(bool isActive)
        {
            currentPositionImage.IsVisible = !isActive;
            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;

        }
        /// <summary>
        /// The spinner is shown before the lookup is awaited and is hidden only after the result
        /// has been written to the address label.
        /// </summary>
        public async Task FindCurrentAddress()
        {
            this.SetAddressSearchProcess(true);
            string findLocation = await documentPage.GetCurrentPositionAddress(FieldName);
            addresselementValueLabel.TextValue = findLocation;
            this.SetAddressSearchProcess(false);

        }

        /// <summary>
        /// Builds the visual tree once: a caption, an entry with an overlaid placeholder, an
        /// underline, an optional location button and an absolutely placed currency label.
        /// </summary>
        void CreateAmountPerDiemElement()
        {
            // IsCreated is set before any view is built.
            IsCreated = true;
            AbsoluteLayout mainLayout = new AbsoluteLayout();
            Label captionLabel = new Label
            {
                Text = elementCaption,
                TextColor = (Color)HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,

            };
            // The underline is 100 units narrower than the page, and the 40-unit margins on each
            // side below centre it within that width.
            DalrodexUnderline underline = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig) { Opacity = 0.6 };

            StackLayout underlineStackPerDiem = new StackLayout() { Margin = new Thickness(40, 0, 40, 0), Children = { underline } };
            // The entry is enabled only when the expense is not a bank transaction and the element
            // itself is enabled.
            decimalValue = new DoneEntry(FieldName)
            {
                MyKeyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = (Color)HelperConstants.ColorTextBoxBig,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = !DocumentExpense.BankTransaction && ElementIsEnabled,
                HorizontalTextAlignment = TextAlignment.Center
            };
            MainBarAction locationActionButtonPerDiem = new MainBarAction(ImageSource.FromFile("location_white.png"), ImageSource.FromFile("location_white.png"), true, true) { MainActionColor = HelperConstants.ColorForegroundBlue };
            locationActionButtonPerDiem.MainAction = async () =>
            {
                // AllowActionClick blocks repeat taps, and taps are ignored entirely when the page
                // does not allow edits.
                if (AllowActionClick && this.documentPage.AllowEdit)
                {
                    AllowActionClick = false;
                    DateTime currentDateTime = DateTime.Now;
                    // The current minute is rounded down to a multiple of five by integer
                    // division, so minute 37 gives 37 / 5 = 7, and 7 × 5 = 35.
                    int minuteGap = Convert.ToInt32(currentDateTime.Minute / 5) * 5;
                    // The date comes from PerDiemDetailDate and the time of day from now, then the
                    // page adjusts the result before it is passed to the picker.
                    DateTime perDiemDateTime = new DateTime(this.DocumentExpense.PerDiemDetailDate.Year, this.DocumentExpense.PerDiemDetailDate.Month, this.DocumentExpense.PerDiemDetailDate.Day, currentDateTime.Hour, minuteGap, 0);
                    perDiemDateTime = this.documentPage.ValidatePerDiemDetailDestinationTime(perDiemDateTime);
                    TimeSpan timeSpan = new TimeSpan(perDiemDateTime.Hour, perDiemDateTime.Minute, 0);
                    await Navigation.PushAsync(new LocationAndTimePicker(this.DocumentExpense, documentPage, timeSpan, string.Empty, false), true);
                    // Taps are re-enabled 3 seconds after the picker push completes.
                    await Task.Delay(3000);
                    AllowActionClick = true;
                }
            };
            StackLayout moreActionsLayout = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Padding = new Thickness(0, 0, 0, 0), Spacing = 20 };
            moreActionsLayout.Children.Add(locationActionButtonPerDiem);

            // amountValue stays empty when the expense is neither per diem nor per-diem detail,
            // which leaves the currency label hidden below.
            string amountValue = string.Empty;
            if (this.DocumentExpense.IsPerDiem)
                amountValue = DocumentExpense.FormatAmountValue("P-AMOUNT", elementValue, true, true, false);
            else if (DocumentExpense.IsPerDiemDetail)
            {
                // Whether the detail was modified is passed as the fourth formatting argument.
                bool umlautDotIsRemoved = DocumentExpense.PerDiemDetailIsModified;
                amountValue = DocumentExpense.FormatAmountValue("PD-AMOUNT", elementValue, true, umlautDotIsRemoved, false);

            }
            decimalValue.SetTextNoDelimiterValidate(amountValue);
            // Each platform sizes the entry so that width plus margins equals the page width; on
            // Android a page width of 400 gives 240 + 80 + 80. Any other platform keeps the
            // default size.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {

                decimalValue.WidthRequest = App.PageWidth - 160;
                decimalValue.Margin = new Thickness(80, 0, 80, 0);
                decimalValue.HeightRequest = 55;

            }
            else if (Device.RuntimePlatform == "iOS")
            {

                decimalValue.WidthRequest = App.PageWidth - 200;
                decimalValue.Margin = new Thickness(100, 0, 100, 0);
                decimalValue.HeightRequest = 40;
            }
            // The currency label is shown only when the formatted amount produced non-empty text.
            bool currencyIsVisible = !string.IsNullOrEmpty(decimalValue.Text);
            currencyStack = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 4, IsVisible = currencyIsVisible, Children = { currencyLabel } };
            AbsoluteLayout entryLayout = new AbsoluteLayout() { IsEnabled = false };
            AbsoluteLayout.SetLayoutBounds(decimalValue, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Both the entry and the placeholder sit at (0, 0), so the placeholder overlays the
            // entry.
            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            entryLayout.Children.Add(decimalValue);
            entryLayout.Children.Add(placeholderLabel);
            StackLayout elementLayout = new StackLayout() { Margin = new Thickness(0, 15, 0, 0), HorizontalOptions = LayoutOptions.Center, WidthRequest = App.PageWidth, Spacing = 11, Children = { captionLabel, entryLayout, underlineStackPerDiem } };
            // The location button is added only when multi-destination per-diem details are
            // allowed.
            if (DataStructure.PerDiemDetailMultiDestinationAllowed)
                elementLayout.Children.Add(moreActionsLayout);
            mainLayout.Children.Add(elementLayout);
            // The currency label is placed absolutely near the right edge, 120 units in from the
            // page width, at a y of 70 on Android and 60 otherwise.
            AbsoluteLayout.SetLayoutBounds(currencyStack, new Rect(App.PageWidth - 120, DeviceInfo.Platform == DevicePlatform.Android ? 70 : 60, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            mainLayout.Children.Add(currencyStack);
            AbsoluteLayout.SetLayoutBounds(mainLayout, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // The separator sits one unit above the requested height, and it is added last so it
            // is drawn over mainLayout.
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, (HeightRequest - 1), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            this.Children.Add(mainLayout);

            this.Children.Add(seperatorLine);
        }

    }
}
