/*
 * A MAUI layout that shows an expense's amount as a centered numeric entry, with a caption, a
 * warning icon, a currency code, a placeholder and up to three action buttons. The constructor
 * records the owning page, builds the controls with InitializeEditorFieldElement and then
 * CreateAmountFieldElement, and only then assigns FieldValue, whose setter needs the entry and
 * DocumentExpense to exist. The fieldValue field holds the raw amount string while the entry shows
 * a formatted version of it. Focusing the entry reformats it for editing. Leaving it parses the
 * text, checks its range and sign, stores it, and for allocated expenses updates the shared
 * AllocationDefinition state, sometimes after asking the user.
 */
using ZennoRa.Pages;
using ZennoRa.Resx;
using System;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class DetailsAmountFieldElement : Microsoft.Maui.Controls.AbsoluteLayout
    {
        /// <summary>
        /// Tap recognizer on the whole element; SetupTabGesture replaces it together with any other
        /// recognizers on this layout.
        /// </summary>
        TapGestureRecognizer focusFieldRecognizer;
        LabelDocumentCaption elementcaptionLabel;
        DoneEntry decimalValue;
        MainBarAction action1, action2, action3;

        Label currencyLabel;
        Label placeholderLabel;
        StackLayout currencyStack;
        StackLayout actionStack;
        Image warningImage;
        StackLayout warningImageStack;
        /// <summary>
        /// Raw amount string as stored; the entry shows the formatted form, and focus/unfocus
        /// handlers convert between the two.
        /// </summary>
        string fieldValue;
        string fieldCaption;

        /// <summary>
        /// At most one of these two page fields is set, chosen by the constructor's type check; for
        /// any other page type both stay null.
        /// </summary>
        AllocationsPage allocationsPage;
        PerDiemDetailsPage perDiemDetailsPage;

        bool showZero;
        /// <summary>
        /// If parentPage is neither page type, no page field is set and IsEnabled keeps its
        /// default. DocumentExpense must be assigned before CreateAmountFieldElement, which reads
        /// FormatAmountValue and BankTransaction from it.
        /// </summary>
        public DetailsAmountFieldElement(Page parentPage, Expense expense, string fieldcaption, string fieldvalue, bool showZero = false)
        {
            if (parentPage is AllocationsPage)
            {
                this.allocationsPage = parentPage as AllocationsPage;
                this.IsEnabled = this.allocationsPage.AllowEdit;
            }
            else if (parentPage is PerDiemDetailsPage)
            {
                this.perDiemDetailsPage = parentPage as PerDiemDetailsPage;
                this.IsEnabled = true;
            }
            this.fieldCaption = fieldcaption;
            this.DocumentExpense = expense;
            // Must run before CreateAmountFieldElement, which places the warning stack, currency
            // stack and placeholder label created here.
            this.InitializeEditorFieldElement();
            this.CreateAmountFieldElement();
            this.showZero = showZero;
            // Runs last because the setter writes to decimalValue and toggles placeholder and
            // currency visibility; it also overwrites showZero from the value just given.
            this.FieldValue = fieldvalue;
        }

        void InitializeEditorFieldElement()
        {
            this.elementcaptionLabel = new LabelDocumentCaption(this.fieldCaption);
            // decimalValue is still null here, so FieldValue returns empty, IsAssigned is false
            // and the caption always starts as "Large".
            this.elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

            // Base height 150 on iOS, 165 elsewhere; the first added action raises it by 55 to
            // make room for the action row.
            this.HeightRequest = Device.RuntimePlatform == "iOS" ? 150 : 165;
            this.BackgroundColor = HelperConstants.ColorBackgroundColor;
            this.WidthRequest = App.PageWidth;

            this.currencyLabel = new Label
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.7,
                FontSize = 18,
                WidthRequest = 50,
                HorizontalTextAlignment = TextAlignment.End
            };
            this.placeholderLabel = new Label
            {
                WidthRequest = App.PageWidth,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontAttributes = FontAttributes.Italic,
                FontSize = 24,
                IsVisible = false,
                Opacity = 0.5,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            // IsPageEnabled is read once here, during construction, so setting it afterwards does
            // not change this image.
            this.warningImage = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = this.IsPageEnabled,
                HeightRequest = 20,
                WidthRequest = 20,
                Source = FileImageSource.FromFile("empty.png"),
                IsVisible = true
            };
            this.warningImageStack = new StackLayout
            {
                Padding = new Thickness(10, 0, 10, 5),
                Children =
                {
                    this.warningImage
                }
            };
            this.currencyStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    this.currencyLabel
                }
            };

        }
        /// <summary>
        /// Write-only; each assignment adds a new recognizer without removing earlier ones, so
        /// every action assigned so far runs on a single tap.
        /// </summary>
        public System.Action ActionPressWarningImage
        {
            set
            {
                var tapGestureH = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(value)
                };
                this.warningImageStack.GestureRecognizers.Add(tapGestureH);
            }
        }
        /// <summary>
        /// Write-only; swaps the image source between the warning icon and the blank one while
        /// keeping the image visible.
        /// </summary>
        public bool ShowWarning
        {
            set
            {
                if (value)
                {
                    warningImage.Source = FileImageSource.FromFile("warning.png");
                }
                else
                {
                    warningImage.Source = FileImageSource.FromFile("empty.png");
                }
            }
        }
        /// <summary>
        /// Clears only this layout's own recognizers; those on warningImageStack are separate and
        /// stay.
        /// </summary>
        private void ClearTabGesture()
        {
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }

        /// <summary>
        /// Leaves exactly one tap recognizer on the layout, running the given action.
        /// </summary>
        private void SetupTabGesture(System.Action action, bool isAmountField = false)
        {
            ClearTabGesture();
            this.focusFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };
            this.focusFieldRecognizer.Command = new Command(action);
            GestureRecognizers.Add(this.focusFieldRecognizer);
        }

        private void CreateAmountFieldElement()
        {
            var amountCaption = new Label
            {
                Text = fieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };

            this.decimalValue = new DoneEntry(string.Empty)
            {
                MyKeyboard = Keyboard.Numeric,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // At this point FieldValue returns the backing field, which the constructor has not
            // yet assigned; the constructor's later FieldValue assignment replaces this text.
            this.decimalValue.SetTextNoDelimiterValidate(this.DocumentExpense.FormatAmountValue("AMOUNT", this.FieldValue, true, true));

            // Focus and unfocus drive the edit cycle: focus turns the displayed text into an
            // editable form, unfocus parses and commits it.
            this.decimalValue.Focused += AmountValue_Focused;
            this.decimalValue.Unfocused += AmountValue_Unfocused;
            // Only Android and iOS get explicit sizes; the entry and placeholder share the same
            // size so the placeholder covers the entry exactly.
            if (Device.RuntimePlatform == "Android")
            {
                decimalValue.WidthRequest = App.PageWidth;
                placeholderLabel.WidthRequest = App.PageWidth;
                decimalValue.HeightRequest = 55;
                placeholderLabel.HeightRequest = 55;
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                decimalValue.WidthRequest = App.PageWidth;
                placeholderLabel.WidthRequest = App.PageWidth;
                decimalValue.HeightRequest = 40;
                placeholderLabel.HeightRequest = 40;
            }

            var underlineValue = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6
            };

            var underlineValueLayout = new StackLayout
            {
                Margin = new Thickness(40, 0, 40, 0),
                Children =
                {
                    underlineValue
                }
            };
            this.actionStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 20
            };

            var amountStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(40, 0, 0, 0),
                Children =
                {
                    amountCaption,
                    this.warningImageStack
                }
            };
            // Entry and placeholder get no layout bounds, so both sit at the origin and overlap.
            // Input is enabled only on the allocations page and only for non-bank-transaction
            // expenses; on the per-diem page this part stays disabled.
            var lay = new AbsoluteLayout
            {
                Children =
                    {
                        this.decimalValue,this.placeholderLabel
                    },
                IsEnabled = this.allocationsPage != null && !this.DocumentExpense.BankTransaction
            };
            var amountLayout = new StackLayout
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 11,
                Children =
                {
                    amountStackLayout,lay,underlineValueLayout
                }
            };


            // History documents get no action row, so actions added later stay off screen.
            if (!this.DocumentExpense.IsHistoryDocument)
            {
                amountLayout.Children.Add(this.actionStack);
            }
            this.Children.Add(amountLayout);
            // The currency code is positioned absolutely to sit at the right of the entry: x is
            // PageWidth minus 100, y is 65 on iOS and 71 elsewhere.
            AbsoluteLayout.SetLayoutBounds(this.currencyStack,
                          new Rect(App.PageWidth - 100,
                          Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 65 : 71,
                          AbsoluteLayout.AutoSize,
                          AbsoluteLayout.AutoSize));
            this.Children.Add(this.currencyStack);
            this.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine));
            // Tapping anywhere on the element either explains that bank-transaction amounts can't
            // change, or shrinks the caption when no amount is set yet.
            this.SetupTabGesture(() =>
            {
                if (this.DocumentExpense.BankTransaction)
                {
                    // The alert goes to whichever page field is set; if neither is set, the
                    // null-conditional call shows nothing.
                    var message = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, this.DocumentExpense.GetFieldCaption("AMOUNT"));
                    ((Page)this.allocationsPage ?? this.perDiemDetailsPage)?.DisplayAlert(DalrodexResources.ExpenseAllocation_PageTitle, message, DalrodexResources.Message_OK);
                }
                else
                {
                    if (!IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        // Moves the caption to a small 100x15 box at (20, 10), the position used
                        // once the field has a value.
                        AbsoluteLayout.SetLayoutBounds(this.elementcaptionLabel, new Rect(20, 10, 100, 15));
                    }
                }
            });
        }
        public string PlaceHolderText
        {
            set
            {
                this.placeholderLabel.Text = value;
            }
        }
        /// <summary>
        /// Fills action1, action2 and action3 in that order; a fourth call is ignored. Only the
        /// first call raises the height, for example from 165 to 220 on Android.
        /// </summary>
        public void AddAmountAction(ImageSource actionIcon, System.Action action)
        {

            if (this.action1 == null)
            {
                this.action1 = new MainBarAction(actionIcon, actionIcon, true, true)
                {
                    MainActionColor = HelperConstants.ColorForegroundBlue
                };

                this.action1.MainAction = action;
                this.HeightRequest = Device.RuntimePlatform == "iOS" ? 205 : 220;
                this.actionStack.Children.Add(this.action1);
            }
            else
            {
                if (this.action2 == null)
                {
                    this.action2 = new MainBarAction(actionIcon, actionIcon, true, true)
                    {
                        MainActionColor = HelperConstants.ColorForegroundBlue
                    };

                    this.action2.MainAction = action;
                    this.actionStack.Children.Add(this.action2);
                }
                else
                {
                    if (this.action3 == null)
                    {
                        this.action3 = new MainBarAction(actionIcon, actionIcon, true, true)
                        {
                            MainActionColor = HelperConstants.ColorForegroundBlue
                        };

                        this.action3.MainAction = action;
                        this.actionStack.Children.Add(this.action3);
                    }
                }
            }
        }

        public Expense DocumentExpense { get; set; }

        /// <summary>
        /// currencyStack is created during construction, so after the constructor the null check
        /// always passes.
        /// </summary>
        public bool IsCurrencyCodeVisible
        {
            set
            {
                if (this.currencyStack != null)
                {
                    this.currencyStack.IsVisible = value;
                }
            }
        }

        public bool IsPageEnabled { get; set; }

        /// <summary>
        /// False for null, empty or whitespace values, and always false while decimalValue is null.
        /// </summary>
        public bool IsAssigned
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.FieldValue);
            }
        }

        public Color ValueColor
        {
            get
            {
                return decimalValue.TextColor;
            }
            set
            {
                decimalValue.TextColor = value;
            }
        }

        /// <summary>
        /// The getter returns empty until the entry exists, which keeps IsAssigned false during
        /// construction.
        /// </summary>
        public string FieldValue
        {
            get
            {
                if (this.decimalValue == null)
                {
                    return string.Empty;
                }
                return this.fieldValue;
            }
            set
            {
                this.fieldValue = value;
                // showZero is true for any non-empty value and is passed inverted to
                // FormatAmountValue, so only an empty value gets the last argument true.
                this.showZero = !string.IsNullOrEmpty(value);

                this.decimalValue.Text = this.DocumentExpense.FormatAmountValue("AMOUNT", this.fieldValue, true, !this.showZero);
                // Empty or null shows the placeholder and hides the currency; a whitespace-only
                // value counts as non-empty here even though IsAssigned treats it as unassigned.
                if (string.IsNullOrEmpty(this.fieldValue))
                {
                    this.placeholderLabel.IsVisible = true;
                    this.currencyLabel.IsVisible = false;
                }
                else
                {
                    this.placeholderLabel.IsVisible = false;
                    this.currencyLabel.IsVisible = true;
                }
            }
        }

        public string CurrencyCode
        {
            get
            {
                return this.currencyLabel.Text;
            }
            set
            {
                this.currencyLabel.Text = value;
            }
        }

        bool IsPerDiemDetailsAmount
        {
            get
            {
                return this.perDiemDetailsPage != null;
            }
        }
        /// <summary>
        /// Any exception is swallowed, leaving the entry text as it was when focus arrived.
        /// </summary>
        void AmountValue_Focused(object sender, FocusEventArgs e)
        {
            Entry valueEntry = (Entry)sender;

            double tempAmountDec = 0;
            try
            {
                tempAmountDec = DataStructure.GetDoubleFromString(valueEntry.Text);
                DocumentExpense.GetMinDecimalPlaces("AMOUNT");

                try
                {
                    var nmbrformat = App.AppLocalCultureInfo;
                }
                catch
                {
                    var nmbrformat = System.Globalization.CultureInfo.CurrentCulture;
                }

                // A zero amount becomes empty so the user types from scratch, or "-" for a
                // negative-amount expense so the sign is already there; non-zero amounts are
                // reformatted with third argument false for editing.
                this.FieldValue = tempAmountDec == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty : DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, false, true);
            }
            catch { }
        }

        /// <summary>
        /// async void event handler: awaited alerts let the rest of the method continue after focus
        /// has already moved on. amountFieldBefore is kept so a rejected edit can be restored.
        /// </summary>
        async void AmountValue_Unfocused(object sender, FocusEventArgs e)
        {
            Entry valueEntry = (Entry)sender;

            double tempAmountDec = 0;
            var amountFieldBefore = this.fieldValue;
            try
            {
                var amountText = valueEntry.Text;

                // On iOS both comma and dot are mapped to the app's decimal separator before
                // parsing, so either key can be used as the decimal mark.
                if (Device.RuntimePlatform == "iOS")
                {
                    amountText = valueEntry.Text.Replace(",", DataStructure.DecimalSeparator);
                    amountText = amountText.Replace(".", DataStructure.DecimalSeparator);
                }

                tempAmountDec = DataStructure.GetDoubleFromString(amountText);
                // Over-limit input triggers a non-awaited alert on the allocations page and clears
                // the entry text.
                if (tempAmountDec > DataStructure.MaxAmount)
                {
                    this.allocationsPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
                    this.decimalValue.Text = string.Empty;
                }
                else
                {
                    DocumentExpense.GetMaxDecimalPlaces("AMOUNT");
                    this.decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, true, true));
                }
            }
            catch
            {
                // Parse failure clears the field; tempAmountDec then stays 0, so the zero branch
                // below clears it again.
                this.FieldValue = string.Empty;
            }

            // The sign of the amount must match IsNegativeAmount. A matching value goes straight
            // into the backing field as an AppNumberCultureInfo string, so the formatted entry
            // text and the placeholder state stay as they are. Example: typing 12 on a
            // negative-amount expense is neither a match nor zero, so the previous value comes
            // back.
            if ((tempAmountDec > 0 && !DocumentExpense.IsNegativeAmount) || (tempAmountDec < 0 && DocumentExpense.IsNegativeAmount))
            {
                this.fieldValue = tempAmountDec.ToString(App.AppNumberCultureInfo);
            }
            else if (tempAmountDec == 0)
            {
                this.FieldValue = string.Empty;
            }
            else
            {
                this.FieldValue = amountFieldBefore;
            }

            // For an allocation line, UpdateAmountFromId returning false means the new amount is
            // rejected: the master amount is shown and the previous value restored.
            if (DocumentExpense.IsAllocation)
            {
                if (!AllocationDefinition.UpdateAmountFromId())
                {
                    var masterAmount = DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true);
                    await this.allocationsPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, masterAmount), DalrodexResources.Message_OK);
                    this.FieldValue = amountFieldBefore;
                }
            }
            else
            {
                // A header expense with allocations changes them only when the new amount has the
                // correct sign.
                if (DocumentExpense.HaveAllocations && ((tempAmountDec > 0 && !DocumentExpense.IsNegativeAmount) || (tempAmountDec < 0 && DocumentExpense.IsNegativeAmount)))
                {
                    bool changeHeaderAmount;
                    // With a single allocation the header change is applied without asking; with
                    // several the user confirms.
                    if (AllocationDefinition.Allocations.Count == 1)
                    {
                        changeHeaderAmount = true;
                    }
                    else
                    {
                        // Ask the user
                        changeHeaderAmount = await this.allocationsPage.DisplayAlert("Expense", DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                    }
                    if (changeHeaderAmount)
                    {
                        // The allocation list is rebuilt as one copy of this expense, marked as
                        // allocation 0, carrying the whole new amount.
                        AllocationDefinition.Clear();
                        var tempE = new Expense(DocumentExpense)
                        {
                            IsAllocation = true,
                            AllocationId = 0
                        };
                        tempE.Amount = tempAmountDec.ToString(App.AppNumberCultureInfo);
                        // The entry shows the new amount formatted from the copy's Amount string.
                        this.decimalValue.Text = DocumentExpense.FormatAmountValue("AMOUNT", tempE.Amount, true, true);

                        AllocationDefinition.Clear();
                        try
                        {
                            // If assigning the header amount throws, it falls back to 0 so the
                            // allocation list is still rebuilt.
                            AllocationDefinition.HeaderAmount = tempAmountDec;
                        }
                        catch
                        {
                            AllocationDefinition.HeaderAmount = 0;
                        }

                        var percentage = 100;
                        // The single allocation is 100 percent, written with two decimals in the
                        // app number culture, for example "100.00", or "100,00" where comma is the
                        // decimal mark.
                        tempE.AmountPct = percentage.ToString("0.00", App.AppNumberCultureInfo);
                        AllocationDefinition.Add(tempE);
                        this.allocationsPage.UpdateAllocationsList();
                    }
                    else
                    {
                        // Declining the confirmation restores the amount shown before the edit and
                        // leaves the allocations untouched.
                        this.FieldValue = amountFieldBefore;
                    }
                }
            }
        }

        public bool ElementIsEnabled { get; set; }
    }
}
