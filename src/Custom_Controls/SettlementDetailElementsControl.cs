/*
 * Builds a collapsible summary row for one settlement: a header with an icon, the total amount and
 * currency (or a pending caption), and a hidden list of up to four category rows for card
 * expenses, cash expenses, per diem and mileage. The constructor creates the views, then positions
 * them, then fills them, and that order matters. UpdateDetailControl picks an expense list from
 * App.ExpensesFolder by the settlement's status and counts the items that point at this
 * settlement, category by category. The amounts shown come from totals stored on the settlement
 * expense itself. The per-category counts and detailDocumentHeight are kept in fields, so a tap
 * anywhere on the control can expand or collapse the list afterwards. ToggleControlVisibility
 * shows or hides the whole row by animating its height.
 */
using ZennoRa.Pages;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls;

public class SettlementDetailElementsControl : AbsoluteLayout
{
    /// <summary>
    /// Tap handler on the whole control that expands or collapses the category list; it is kept in
    /// a field and added to GestureRecognizers once, in SetupTabGesture.
    /// </summary>
    TapGestureRecognizer clickFieldRecognizer;

    /// <summary>
    /// Header texts: label, total amount, currency and pending caption. The amount and currency
    /// pair and the pending caption are shown in turn, never together.
    /// </summary>
    LabelDocumentCaption headerTitleLabel, headerTitleAmountLabel, headerCurrencyLabel, headerPendingLabel;
    AbsoluteLayout headerTitleStack;
    LabelDocumentCaption expenseCardCounterLabel, expenseCashCounterLabel, mileageCounterLabel, perDiemCounterLabel;
    LabelDocumentCaption expenseCardAmountTitleLabel, expenseCashAmountTitleLabel, mileageAmountTitleLabel, perDiemAmountTitleLabel;
    LabelDocumentCaption expenseCardCurrencyLabel, expenseCashCurrencyLabel, mileageCurrencyLabel, perDiemCurrencyLabel;
    LabelDocumentCaption mileageDistanceUnitLabel, expenseCardPendingLabel, expenseCashPendingLabel, mileagePendingLabel, perDiemPendingLabel;
    LabelDocumentCaption mileageTotalDistanceLabel;
    Image expenseCardAmountImage, expenseCashAmountImage, mileageAmountImage, perDiemAmountImage, settlementIcon;
    AbsoluteLayout expenseCardDetailStack, expenseCashDetailStack, mileageDetailStack, perDiemDetailStack;

    StackLayout documentListStack;

    ExpandCollapseImage expandCollapseImage;

    ActivityIndicator indicator;

    DalrodexUnderline seperatorLine;

    DocumentPage documentPage;

    int detailElementHeight = 30;

    bool isExpanded;

    /// <summary>
    /// Results of the last UpdateDetailControl pass. The counts decide which category rows are
    /// visible and whether tapping can expand. detailDocumentHeight is the extra height needed to
    /// show every visible row.
    /// </summary>
    int detailDocumentHeight, noOfExpenses_Card, noOfExpenses_Cash, noOfMileage, noOfPerDiem;

    /// <summary>
    /// Taken from documentPage once, in the constructor; UpdateDetailControl writes the formatted
    /// settlement total back into it.
    /// </summary>
    Expense DocumentExpense { get; set; }

    public SettlementDetailElementsControl(DocumentPage documentPage)
    {
        // One category row is 35 units tall on Android and 30 elsewhere. This must be set before
        // UpdateDetailControl runs, because that method adds it up into detailDocumentHeight.
        detailElementHeight = Device.RuntimePlatform == Device.Android ? 35 : 30;
        this.documentPage = documentPage;
        DocumentExpense = documentPage.DocumentExpense;
        InitializeControl();
        CreateControl();
        UpdateDetailControl();
    }

    void InitializeControl()
    {
        expandCollapseImage = new ExpandCollapseImage();

        // The collapsed height is exactly one header row; expanding adds detailDocumentHeight
        // under it.
        HeightRequest = HelperConstants.DocumentElementHeight;
        BackgroundColor = HelperConstants.ColorForegroundBlue;

        // Each amount and pending label is half a page wide. CreateControl places the currency
        // column just past the right edge of the amount label, so these widths also fix where that
        // column sits.
        var halfPageWidth = App.PageWidth / 2;
        var currencyLabelWidth = 150;

        indicator = new ActivityIndicator
        {
            HeightRequest = 40,
            WidthRequest = 40,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Color = Colors.White,
            IsVisible = false
        };
        // IsVisible and IsRunning follow an IsBusy property on the BindingContext this control is
        // given. SettlementControlProcessing can also set both directly.
        indicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

        // Bottom border. It starts one unit above the collapsed bottom edge, and the expand and
        // collapse code moves it to whatever the current bottom is.
        seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

        // The header labels are 60 units tall, unlike the detail labels, so their text lines up
        // vertically with the icon and the arrow in the header band.
        headerTitleLabel = new LabelDocumentCaption($"{DalrodexResources.Document_TotalTitle}:") { CaptionSize = "Large", Opacity = 1, FontAttributes = FontAttributes.Bold, LabelHeight = 60, TextColor = Colors.White };
        headerTitleAmountLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Bold, LabelHeight = 60, TextColor = Colors.White };
        headerCurrencyLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 1, WidthRequest = currencyLabelWidth, FontAttributes = FontAttributes.Bold, LabelHeight = 60, TextColor = Colors.White };
        // Bold italic pending caption. It takes the place of the header amount and currency
        // whenever the computed total is zero.
        headerPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Bold | FontAttributes.Italic, LabelHeight = 60, TextColor = Colors.White };

        headerTitleStack = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth - 20
        };

        settlementIcon = new Image
        {
            Source = "settlementicon_white.png",
            WidthRequest = 22,
            HeightRequest = 22,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Aspect = Aspect.AspectFit
        };

        expenseCardAmountImage = new Image
        {
            WidthRequest = 20,
            HeightRequest = 20,
            Source = "credit_card_lightblue.png"
        };
        expenseCashAmountImage = new Image
        {
            WidthRequest = 20,
            HeightRequest = 20,
            Source = "expensecashprivateicon_white.png"
        };
        mileageAmountImage = new Image
        {
            WidthRequest = 20,
            HeightRequest = 20,
            Source = "car_lightblue.png"
        };
        perDiemAmountImage = new Image
        {
            WidthRequest = 20,
            HeightRequest = 20,
            Source = "perdiemicon_white.png"
        };

        // These labels show "(n)", the number of matched documents in each category.
        expenseCardCounterLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", Opacity = 0.6, WidthRequest = 100, TextColor = Colors.White };
        expenseCashCounterLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", Opacity = 0.6, WidthRequest = 100, TextColor = Colors.White };
        mileageCounterLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", Opacity = 0.6, WidthRequest = 100, TextColor = Colors.White };
        perDiemCounterLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", Opacity = 0.6, WidthRequest = 100, TextColor = Colors.White };
        // Second line of the mileage row. It shows the total distance, or the pending caption when
        // the distance is zero.
        mileageTotalDistanceLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 0.6, WidthRequest = halfPageWidth, TextColor = Colors.White };

        expenseCardAmountTitleLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, TextColor = Colors.White };
        expenseCashAmountTitleLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, TextColor = Colors.White };
        mileageAmountTitleLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, TextColor = Colors.White };
        perDiemAmountTitleLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, TextColor = Colors.White };

        // Each category has a pending caption that takes the place of its amount and currency when
        // the stored total is zero.
        expenseCardPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Italic, TextColor = Colors.White };
        expenseCashPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Italic, TextColor = Colors.White };
        mileagePendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Italic, TextColor = Colors.White };
        perDiemPendingLabel = new LabelDocumentCaption(DalrodexResources.PendingLabel_Caption) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.End, Opacity = 1, WidthRequest = halfPageWidth, FontAttributes = FontAttributes.Italic, TextColor = Colors.White };

        expenseCardCurrencyLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 1, WidthRequest = currencyLabelWidth, TextColor = Colors.White };
        expenseCashCurrencyLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 1, WidthRequest = currencyLabelWidth, TextColor = Colors.White };
        mileageCurrencyLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 1, WidthRequest = currencyLabelWidth, TextColor = Colors.White };
        perDiemCurrencyLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 1, WidthRequest = currencyLabelWidth, TextColor = Colors.White };
        // Distance unit caption beside the mileage distance; its text comes from
        // DataStructure.DistanceUnit when the row is filled.
        mileageDistanceUnitLabel = new LabelDocumentCaption(string.Empty) { CaptionSize = "Large", HorizontalTextAlignment = TextAlignment.Start, Opacity = 0.6, WidthRequest = currencyLabelWidth, TextColor = Colors.White };

        expenseCardDetailStack = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth - 20
        };
        expenseCashDetailStack = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth - 20
        };
        mileageDetailStack = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth - 20
        };
        perDiemDetailStack = new AbsoluteLayout
        {
            WidthRequest = App.PageWidth - 20
        };

        // Vertical container for the four category rows. It is positioned just under the header
        // and stays hidden until the row is expanded.
        documentListStack = new StackLayout();
        if (Device.RuntimePlatform == Device.Android) 
        { 
            documentListStack.Spacing = 0; 
        }
 
        // A tap on the category list pushes a SettlementListPage for this settlement and gives it
        // the owning DocumentPage.
        var tapGestureRecognizer = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1,
        };
        tapGestureRecognizer.Command = new Command(async () =>
        {
            Navigation.PushAsync(new SettlementListPage(SettlementDocument.Description, documentPage.DocumentExpense, documentPage.IsFromIncomingFile, documentPage.AllowEdit)
            {
                _DocumentPage = documentPage
            });
        });
        documentListStack.GestureRecognizers.Add(tapGestureRecognizer);

        // Adds the control-wide tap recognizer that handles expand and collapse.
        SetupTabGesture();
    }

    void CreateControl()
    {
        double heightFirstLine = 0;
        // Columns are placed relative to the page centre. For example, with PageWidth 400 the
        // amount starts at x=80, the pending caption at 120, and the currency at 80+200+5=285,
        // just right of the 200-wide right-aligned amount label.
        double widthAmountTitle = (App.PageWidth / 2) - 120;
        // The pending caption is right-aligned and 40 units further right than the amount, so its
        // right edge sits 40 units beyond the amount's right edge.
        double widthPendingTitle = widthAmountTitle + 40;
        // This reads expenseCardAmountTitleLabel.WidthRequest, so InitializeControl must have run
        // first.
        double widthCurrency = widthAmountTitle + expenseCardAmountTitleLabel.WidthRequest + 5;

        double marginLeftAmountImage = 25;
        double marginLeftAmountTitle = 0;

        // On Android the category icons move 8 units down so they line up with the label text.
        double amountImageHeightOffset = (Device.RuntimePlatform == Device.Android) ? heightFirstLine + 8 : heightFirstLine;

        AbsoluteLayout.SetLayoutBounds(expenseCardAmountImage, new Rect(marginLeftAmountImage, amountImageHeightOffset, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The counter starts 25 units after the icon's left edge, which is just past the 20-wide
        // icon.
        AbsoluteLayout.SetLayoutBounds(expenseCardCounterLabel, new Rect(marginLeftAmountImage + 25, heightFirstLine - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCardAmountTitleLabel, new Rect(widthAmountTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCardPendingLabel, new Rect(widthPendingTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCardCurrencyLabel, new Rect(widthCurrency, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        expenseCardDetailStack.Children.Add(expenseCardAmountImage);
        expenseCardDetailStack.Children.Add(expenseCardCounterLabel);
        expenseCardDetailStack.Children.Add(expenseCardAmountTitleLabel);
        expenseCardDetailStack.Children.Add(expenseCardPendingLabel);
        expenseCardDetailStack.Children.Add(expenseCardCurrencyLabel);

        AbsoluteLayout.SetLayoutBounds(expenseCashAmountImage, new Rect(marginLeftAmountImage, amountImageHeightOffset, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCashCounterLabel, new Rect(marginLeftAmountImage + 25, heightFirstLine - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCashAmountTitleLabel, new Rect(widthAmountTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCashPendingLabel, new Rect(widthPendingTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expenseCashCurrencyLabel, new Rect(widthCurrency, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        expenseCashDetailStack.Children.Add(expenseCashAmountImage);
        expenseCashDetailStack.Children.Add(expenseCashCounterLabel);
        expenseCashDetailStack.Children.Add(expenseCashAmountTitleLabel);
        expenseCashDetailStack.Children.Add(expenseCashPendingLabel);
        expenseCashDetailStack.Children.Add(expenseCashCurrencyLabel);

        AbsoluteLayout.SetLayoutBounds(mileageAmountImage, new Rect(marginLeftAmountImage, amountImageHeightOffset, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileageCounterLabel, new Rect(marginLeftAmountImage + 25, heightFirstLine - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileageAmountTitleLabel, new Rect(widthAmountTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileagePendingLabel, new Rect(widthPendingTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileageCurrencyLabel, new Rect(widthCurrency, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileageTotalDistanceLabel, new Rect(widthAmountTitle, heightFirstLine + 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(mileageDistanceUnitLabel, new Rect(widthCurrency, heightFirstLine + 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        mileageDetailStack.Children.Add(mileageAmountImage);
        mileageDetailStack.Children.Add(mileageCounterLabel);
        mileageDetailStack.Children.Add(mileageAmountTitleLabel);
        mileageDetailStack.Children.Add(mileagePendingLabel);
        mileageDetailStack.Children.Add(mileageCurrencyLabel);
        mileageDetailStack.Children.Add(mileageTotalDistanceLabel);
        mileageDetailStack.Children.Add(mileageDistanceUnitLabel);

        AbsoluteLayout.SetLayoutBounds(perDiemAmountImage, new Rect(marginLeftAmountImage, amountImageHeightOffset, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(perDiemCounterLabel, new Rect(marginLeftAmountImage + 25, heightFirstLine - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(perDiemAmountTitleLabel, new Rect(widthAmountTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(perDiemPendingLabel, new Rect(widthPendingTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(perDiemCurrencyLabel, new Rect(widthCurrency, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        perDiemDetailStack.Children.Add(perDiemAmountImage);
        perDiemDetailStack.Children.Add(perDiemCounterLabel);
        perDiemDetailStack.Children.Add(perDiemAmountTitleLabel);
        perDiemDetailStack.Children.Add(perDiemPendingLabel);
        perDiemDetailStack.Children.Add(perDiemCurrencyLabel);

        // Rows appear in this order: card, cash, per diem, mileage. Hidden rows leave no gap
        // because the StackLayout skips invisible children.
        documentListStack.Children.Add(expenseCardDetailStack);
        documentListStack.Children.Add(expenseCashDetailStack);
        documentListStack.Children.Add(perDiemDetailStack);
        documentListStack.Children.Add(mileageDetailStack);
        // The control starts collapsed; ExpandCollapseSettlementList shows the list.
        documentListStack.IsVisible = false;

        var headerStackLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
        headerStackLayout.Children.Add(headerTitleLabel);
        headerStackLayout.Children.Add(indicator);

        AbsoluteLayout.SetLayoutBounds(headerStackLayout, new Rect(marginLeftAmountTitle, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // Header columns use the same offsets as the detail rows minus 14. headerTitleStack sits
        // at x=34 and documentListStack at x=20, so this keeps the header amount, pending and
        // currency columns aligned with the rows below.
        AbsoluteLayout.SetLayoutBounds(headerTitleAmountLabel, new Rect((App.PageWidth / 2) - 120 - 14, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(headerPendingLabel, new Rect(widthPendingTitle - 14, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(headerCurrencyLabel, new Rect(widthCurrency - 14, heightFirstLine, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        headerTitleStack.Children.Add(headerStackLayout);
        headerTitleStack.Children.Add(headerTitleAmountLabel);
        headerTitleStack.Children.Add(headerPendingLabel);
        headerTitleStack.Children.Add(headerCurrencyLabel);

        // Fixed offsets place the icon, the header block and the arrow inside the collapsed header
        // band.
        AbsoluteLayout.SetLayoutBounds(settlementIcon, new Rect(6, 19, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(headerTitleStack, new Rect(34, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(expandCollapseImage, new Rect(App.PageWidth - 40, 23, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The list starts at the collapsed height, directly under the header.
        AbsoluteLayout.SetLayoutBounds(documentListStack, new Rect(20, HelperConstants.DocumentElementHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        
        // The separator is added last, so it is drawn over the other children.
        Children.Add(settlementIcon);
        Children.Add(headerTitleStack);
        Children.Add(expandCollapseImage);
        Children.Add(documentListStack);
        Children.Add(seperatorLine);
    }

    /// <summary>
    /// Refreshes counts, row visibility, amounts and the header total from the current data. It
    /// also shows or hides the whole control depending on whether any matching documents exist. It
    /// can be called again after construction.
    /// </summary>
    public void UpdateDetailControl()
    {
        IList<Expense> DocumentList = null;
        // The settlement's status picks the source list. Status 3 uses reminderList, 4 uses
        // sentList, and 7, 8 or 19 use approvedList. Any other status leaves the list null, and
        // the control is hidden.
        switch (documentPage.DocumentExpense.ExpenseStatus)
        {
            case 3:
                DocumentList = App.ExpensesFolder.reminderList;
                break;
            case 4:
                DocumentList = App.ExpensesFolder.sentList;
                break;
            case 7:
            case 8:
            case 19:
                DocumentList = App.ExpensesFolder.approvedList;
                break;
            case 5:
                break;
            case 6:
                break;
        }

        // The counters and the height are reset only when a list exists; otherwise they keep their
        // values from the previous pass.
        if (DocumentList != null)
        {
            noOfExpenses_Card = 0;
            noOfExpenses_Cash = 0;
            noOfMileage = 0;
            noOfPerDiem = 0;
            detailDocumentHeight = 0;

            foreach (var item in DocumentList)
            {
                // Only items whose SettlementGuid equals this settlement's ExpenseId are counted.
                if (item.SettlementGuid == SettlementDocumentId)
                {
                    if (item.IsExpense)
                    {
                        // An expense counts as card when it is a bank transaction or not private
                        // cash; only private-cash expenses without a bank transaction count as
                        // cash. Items that are not expense, mileage or per diem are ignored.
                        if (item.BankTransaction || !item.IsExpenseCashPrivate)
                        {
                            // Height is added only for the first item in each category, because
                            // each category gets one row however many items it has. For example,
                            // two card expenses and one mileage on Android give 35 + 70 = 105.
                            if (noOfExpenses_Card == 0)
                            {
                                detailDocumentHeight += detailElementHeight;
                            }
                            noOfExpenses_Card += 1;
                        }
                        else
                        {
                            if (noOfExpenses_Cash == 0)
                            {
                                detailDocumentHeight += detailElementHeight;
                            }
                            noOfExpenses_Cash += 1;
                        }
                    }
                    else if (item.IsMileage)
                    {
                        if (noOfMileage == 0)
                        {
                            // Mileage adds two row heights because its row also has the distance
                            // line.
                            detailDocumentHeight += detailElementHeight + detailElementHeight;
                        }
                        noOfMileage += 1;
                    }
                    else if (item.IsPerDiem)
                    {
                        if (noOfPerDiem == 0)
                        {
                            detailDocumentHeight += detailElementHeight;
                        }
                        noOfPerDiem += 1;
                    }
                }
            }

            // When already expanded, the height and separator follow the new counts right away.
            // When collapsed, the new height is used on the next expand.
            if (isExpanded) {
                HeightRequest = HelperConstants.DocumentElementHeight + detailDocumentHeight;
                AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, (HelperConstants.DocumentElementHeight + detailDocumentHeight) - 1, App.PageWidth, 1));
            }

            expenseCardDetailStack.IsVisible = noOfExpenses_Card > 0;
            expenseCashDetailStack.IsVisible = noOfExpenses_Cash > 0;
            mileageDetailStack.IsVisible = noOfMileage > 0;
            perDiemDetailStack.IsVisible = noOfPerDiem > 0;

            // hasAmount stays true only while every visible category has a non-zero stored total.
            var totalAmount = (double)0;
            var hasAmount = true;

            if (noOfExpenses_Card > 0)
            {
                // Amounts come from the totals stored on the settlement, not from the matched
                // items; the items only give the counts.
                var doubleAmount = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalExpenseCardAmount);

                var txt = SettlementDocument.FormatDoubleValue("AMOUNT", doubleAmount);
                expenseCardAmountTitleLabel.Text = txt;
                expenseCardCurrencyLabel.Text = DataStructure.DefaultCurrency;
                // A zero amount shows the pending caption in place of the amount and currency.
                expenseCardAmountTitleLabel.IsVisible = doubleAmount != 0;
                expenseCardCurrencyLabel.IsVisible = doubleAmount != 0;
                expenseCardPendingLabel.IsVisible = doubleAmount == 0;

                expenseCardCounterLabel.Text = "(" + noOfExpenses_Card.ToString() + ")";

                totalAmount = doubleAmount;
                // For example, card 12.5 and mileage 0 make hasAmount false, so the header shows
                // pending rather than 12.5.
                hasAmount = doubleAmount != 0 && hasAmount;
            }
            if (noOfExpenses_Cash > 0)
            {
                var doubleAmount = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalExpenseCashAmount);

                var txt = SettlementDocument.FormatDoubleValue("AMOUNT", doubleAmount);
                expenseCashAmountTitleLabel.Text = txt;
                expenseCashCurrencyLabel.Text = DataStructure.DefaultCurrency;
                expenseCashAmountTitleLabel.IsVisible = doubleAmount != 0;
                expenseCashCurrencyLabel.IsVisible = doubleAmount != 0;
                expenseCashPendingLabel.IsVisible = doubleAmount == 0;

                expenseCashCounterLabel.Text = "(" + noOfExpenses_Cash.ToString() + ")";

                totalAmount += doubleAmount;
                hasAmount = doubleAmount != 0 && hasAmount;
            }
            if (noOfMileage > 0)
            {
                var doubleAmount = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalMileageAmount);

                var txt = SettlementDocument.FormatDoubleValue("AMOUNT", doubleAmount);
                mileageAmountTitleLabel.Text = txt;
                mileageCurrencyLabel.Text = DataStructure.DefaultCurrency;
                mileageAmountTitleLabel.IsVisible = doubleAmount != 0;
                mileageCurrencyLabel.IsVisible = doubleAmount != 0;
                mileagePendingLabel.IsVisible = doubleAmount == 0;

                totalAmount += doubleAmount;
                hasAmount = doubleAmount != 0 && hasAmount;

                mileageCounterLabel.Text = "(" + noOfMileage.ToString() + ")";

                // The distance total is read and shown apart from the amount, so a mileage row can
                // have an amount and still show the distance as pending, or the reverse.
                var doubleDistance = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalMileageDistance);

                var txtDistance = SettlementDocument.FormatDoubleValue("DISTANCE", doubleDistance, false, true, true);
                mileageTotalDistanceLabel.Text = doubleDistance == 0 ? DalrodexResources.PendingLabel_Caption : txtDistance;

                mileageDistanceUnitLabel.Text = DataStructure.GetDistanceUnitCaption(DataStructure.DistanceUnit);
            }
            if (noOfPerDiem > 0)
            {
                var doubleAmount = DataStructure.GetDoubleValueFromString(SettlementDocument.TotalPerDiemAmount);
                var txt = SettlementDocument.FormatDoubleValue("AMOUNT", doubleAmount);

                perDiemAmountTitleLabel.Text = txt;
                perDiemCurrencyLabel.Text = DataStructure.DefaultCurrency;
                perDiemAmountTitleLabel.IsVisible = doubleAmount != 0;
                perDiemCurrencyLabel.IsVisible = doubleAmount != 0;
                perDiemPendingLabel.IsVisible = doubleAmount == 0;

                totalAmount += doubleAmount;
                hasAmount = doubleAmount != 0 && hasAmount;

                perDiemCounterLabel.Text = "(" + noOfPerDiem.ToString() + ")";
            }

            // If any visible category is still zero, the whole total is forced to 0, so the header
            // shows the pending caption.
            totalAmount = hasAmount ? totalAmount : 0;
            var totalAmountTxt = SettlementDocument.FormatDoubleValue("AMOUNT", totalAmount);
            headerTitleAmountLabel.Text = totalAmountTxt;

            headerCurrencyLabel.Text = DataStructure.DefaultCurrency;
            headerTitleAmountLabel.IsVisible = totalAmount != 0;
            headerCurrencyLabel.IsVisible = totalAmount != 0;
            headerPendingLabel.IsVisible = totalAmount == 0;

            // The formatted total, including the forced zero, is stored on the settlement expense.
            DocumentExpense.TotalSettlementAmount = totalAmountTxt;

            // True when at least one matched item was counted, which is the same test
            // HaveSettlementDocuments makes.
            var havePerchases = noOfExpenses_Card > 0 || noOfExpenses_Cash > 0 || noOfMileage > 0 || noOfPerDiem > 0;

            ToggleControlVisibility(havePerchases);
        }
        else
        {
            // With no source list the control is hidden, and the counts and the expanded height
            // stay as they were.
            ToggleControlVisibility(false);
        }
    }

    void SetupTabGesture()
    {
        // A single tap anywhere on the control runs the expand or collapse logic.
        clickFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        clickFieldRecognizer.Command = new Command(async () =>
        {
            await ExpandCollapseSettlementList();
        });
        GestureRecognizers.Add(clickFieldRecognizer);
    }

    /// <summary>
    /// Shows or hides the whole row with a 300 ms height animation, and acts only when the
    /// requested state differs from IsVisible. The animation always runs between 0 and the
    /// collapsed height, even if the list is expanded.
    /// </summary>
    public async void ToggleControlVisibility(bool isVisible)
    {
        // The row is made visible before the animation starts so the growth from height 0 can be
        // seen.
        if (!IsVisible && isVisible)
        {
            IsVisible = true;

            new Animation((d) =>
            {
                this.HeightRequest = d;
            }, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", length: 300);
        }
        else if (IsVisible && !isVisible)
        {
            // When hiding, the height shrinks first. The 350 ms wait outlasts the 300 ms
            // animation, and only then is IsVisible cleared.
            new Animation((d) =>
            {
                this.HeightRequest = d;
            }, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", length: 300);

            await Task.Delay(350);

            IsVisible = false;
        }
    }

    /// <summary>
    /// Flips the list between collapsed and expanded. The arrow, the height, the separator position
    /// and isExpanded change together.
    /// </summary>
    async Task ExpandCollapseSettlementList()
    {
        // Nothing happens when the last UpdateDetailControl pass counted no items.
        if (HaveSettlementDocuments)
        {

            if (isExpanded)
            {
                expandCollapseImage.ToggleArrow();

                seperatorLine.IsVisible = false;
                // On iOS the height shrinks over 200 ms; other platforms jump straight to the
                // collapsed height.
                if (Device.RuntimePlatform == Device.iOS) {
                    new Animation((d) => {
                        this.HeightRequest = d;
                    }, HelperConstants.DocumentElementHeight + detailDocumentHeight, (HelperConstants.DocumentElementHeight), Easing.Linear).Commit(this, "CollapseList", length: 200);
                }else {
                    this.HeightRequest = HelperConstants.DocumentElementHeight;
                   
                }
                // The wait lets the collapse finish before the separator returns to the collapsed
                // bottom edge and the list is hidden.
                await Task.Delay(350);
                AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HelperConstants.DocumentElementHeight - 1, App.PageWidth, 1));
                seperatorLine.IsVisible = true;
                documentListStack.IsVisible = false;

                isExpanded = false;
            }
            else
            {
                expandCollapseImage.ToggleArrow();

                // The list is shown before the height grows so the rows appear as space opens up.
                documentListStack.IsVisible = true;
                seperatorLine.IsVisible = false;
                if (Device.RuntimePlatform == Device.iOS) {
                    // The iOS expand animation is committed on documentListStack but changes this
                    // control's height. The 200 ms wait lets it finish before the final height is
                    // set.
                    new Animation((d) => {
                        this.HeightRequest = d;
                    }, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + detailDocumentHeight, Easing.Linear).Commit(documentListStack, "ExpandList", length: 200);

                    await Task.Delay(200);
                }
                // Every platform ends at the same expanded height, and the separator moves to the
                // new bottom edge.
                this.HeightRequest = HelperConstants.DocumentElementHeight + detailDocumentHeight;
                AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, (HelperConstants.DocumentElementHeight + detailDocumentHeight) - 1, App.PageWidth, 1));
                seperatorLine.IsVisible = true;

                isExpanded = true;
            }
        }
    }

    /// <summary>
    /// Uses the counts from the last UpdateDetailControl pass.
    /// </summary>
    bool HaveSettlementDocuments => noOfExpenses_Card > 0 || noOfExpenses_Cash > 0 || noOfMileage > 0 || noOfPerDiem > 0;

    /// <summary>
    /// True for the same status value that makes UpdateDetailControl read reminderList.
    /// </summary>
    bool IsOpenSettlement => documentPage != null && documentPage.DocumentExpense.ExpenseStatus == 3;

    /// <summary>
    /// Matched against each item's SettlementGuid, and it is also the settlement whose stored
    /// totals are displayed.
    /// </summary>
    Guid SettlementDocumentId => documentPage.DocumentExpense.ExpenseId;
    Expense SettlementDocument => documentPage.DocumentExpense;

    /// <summary>
    /// Shows or hides the activity indicator beside the header title and starts or stops its
    /// spinning.
    /// </summary>
    public void SettlementControlProcessing(bool processing) {
        indicator.IsVisible = processing;
        indicator.IsRunning = processing;
    }
}
