/*
 * Partial members of DocumentPageElement, plus small view classes used on the document page. On
 * Android, width-change handlers copy each value control's measured width into a per-kind
 * text-length field and into the control's DataLength. Other properties show or enable the value
 * controls when the field is assigned, refresh the mandatory mark, and mark the page as changed.
 * The CurrencyCode setter passes a new code to the allocations, the AMOUNT mandatory mark, the OCR
 * background and the local-currency amount. The helper classes are event args, a tappable image
 * that routes taps to its owning element, and a top bar with a centred title between two text
 * buttons.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ZennoRa.Pages;

public partial class DocumentPageElement : AbsoluteLayout
{
    /// <summary>
    /// Runs only for Width changes on Android. DOCUMENT DATE stores the width plus 4 and AMOUNT
    /// stores the exact width. For example, a date label 80 wide gives dateTextLength 84, while its
    /// DataLength stays 80.
    /// </summary>
    void LabelTemp_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Width" && Device.RuntimePlatform == "Android")
        {
            switch (FieldName)
            {
                case "DOCUMENT DATE":
                    LabelDocumenValue tempDLabel = (LabelDocumenValue)sender;
                    double dwidth = tempDLabel.Width;
                    dateTextLength = dwidth + 4;
                    tempDLabel.DataLength = dwidth;
                    return;
                case "AMOUNT":
                    LabelDocumenValue tempLabel = (LabelDocumenValue)sender;
                    double width = tempLabel.Width;
                    currencyTextLength = width;
                    tempLabel.DataLength = width;
                    return;
            }
            // Reached only when FieldName matched neither case above, because both cases return. A
            // FieldType 2 field stores width plus 4 in codeFieldTextLength.
            if (FieldType == 2)
            {
                LabelDocumenValue tempLabel = (LabelDocumenValue)sender;
                double width = tempLabel.Width;
                codeFieldTextLength = width + 4;
                tempLabel.DataLength = width;
            }
        }
    }
    /// <summary>
    /// All the listed tax, fuel, distance and electricity fields write to the single
    /// esgFieldTextLength. AMOUNT entries write to amountTextLength instead, which is separate from
    /// the label-based currencyTextLength. Any other field name leaves both untouched.
    /// </summary>
    void EntryTemp_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Width" && Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android)
        {
            if (FieldName == "VAT AMOUNT" || FieldName == "TAX AMOUNT" || FieldName == "TAX AMOUNT" ||
               FieldName ==  DataStructure.FuelQuantity || FieldName == "DISTANCE TRAVELED" || FieldName == "ELECTRICITY KWH")
            {
                DoneEntry tempLabel = (DoneEntry)sender;
                double width = tempLabel.Width;
                esgFieldTextLength = width;
                tempLabel.DataLength = width;
            }
            else if (FieldName == "AMOUNT")
            {
                DoneEntry tempLabel = (DoneEntry)sender;
                double width = tempLabel.Width;
                amountTextLength = width;
                tempLabel.DataLength = width;
            }
        }
    }
    /// <summary>
    /// Only the DESCRIPTION editor is handled. Widths over 21 are cut by three times the Android
    /// scaled density. For example, width 200 at density 2.5 gives 192.5, and a width of 21 or less
    /// is kept as is. DataLength always receives the raw width.
    /// </summary>
    void TestEditor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Width" && Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android && FieldName == "DESCRIPTION")
        {
            DalrodexEditor tempLabel = (DalrodexEditor)sender;
            double width = tempLabel.Width;
            var density = Interface.FileHelper.GetAndroidScaledDensity();
            descriptionTextLength = width > 21 ? width - (density * 3) : width;
            tempLabel.DataLength = width;
        }
    }
    /// <summary>
    /// Each control is checked for null because only the controls built for this field's type
    /// exist. The call removes keyboard focus from whichever ones are present.
    /// </summary>
    public void UnFocusField()
    {
        if (settlementDescriptionValue != null)
            settlementDescriptionValue.Unfocus();
        if (editorValue != null)
            editorValue.Unfocus();
        if (decimalValue != null)
            decimalValue.Unfocus();
        if (integerValue != null)
            integerValue.Unfocus();
        if (amountPercentValue != null)
            amountPercentValue.Unfocus();
    }

    /// <summary>
    /// True only when the field name matches the kind of document currently open. For example, FROM
    /// or TO counts as a header field only when DocumentExpense.IsMileage is true, and every
    /// unlisted name is false.
    /// </summary>
    bool IsHeaderField
    {
        get
        {
            switch (FieldName)
            {
                //expense fields
                case "AMOUNT":
                    return DocumentExpense.IsExpense;
                //per diem detail fields
                case "PD-AMOUNT":
                    return DocumentExpense.IsPerDiemDetail;
                //Settlement fields
                case "DESCRIPTION":
                    return DocumentExpense.IsSettlement;
                //mileage fields
                case "FROM":
                case "TO":
                    return DocumentExpense.IsMileage;
                //per diem fields
                case "P-DEPARTURE DATETIME":
                case "P-RETURN DATETIME":
                    return DocumentExpense.IsPerDiem;
                default:
                    return false;
            }
        }
    }
    public bool IsMandatory
    {
        get { return isMandatoryField; }
        // Storing the flag alone would not update the UI, so FieldIsAssigned is re-run with the
        // current IsAssigned state to redraw the mandatory indication.
        set
        {
            isMandatoryField = value;
            FieldIsAssigned(IsAssigned);
        }
    }
    public bool DocumentDataIsChanged
    {
        // The assigned value is ignored, and any assignment marks the page as changed. For a per
        // diem detail, changing one of the listed allowance fields also clears the page's per diem
        // detail amount.
        set
        {
            documentPage.DocumentDataIsChanged = true;
            if (DocumentExpense.IsPerDiemDetail)
            {
                switch (this.FieldName)
                {
                    case "PD-ACCOMMODATION":
                    case "PD-ENTERTAINMENT":
                    case "PD-BREAKFAST":
                    case "PD-TRANSPORT":
                    case "PD-LUNCH":
                    case "PD-DINNER":
                    case "PD-DRINKS":
                        documentPage.ClearPerDiemDetailAmount();
                        break;
                }
            }
        }
    }
    public bool IsCreated { get; set; }
    public bool IsCurrencyCodeVisible
    {
        // Reports false when no currency stack was created, and the setter is a no-op in that
        // case.
        get { return currencyStack == null ? false : currencyStack.IsVisible; }
        set
        {
            if (currencyStack != null)
                currencyStack.IsVisible = value;
        }
    }
    public bool HaveValue { get { return !string.IsNullOrEmpty(Value); } }
    public string CurrencyCode
    {
        get { return currencyLabel.Text; }
        // Steps run in order: set the label, push the code to allocations, update AMOUNT's
        // mandatory and OCR state, then recompute the local-currency amount.
        set
        {
            currencyLabel.Text = value;
            if (DocumentExpense.HaveAllocations && documentPage != null)
            {
                documentPage.ChangeCurrencyCodeOnAllocations(value);
            }
            //Amount is mandatory field, check only Amount and CurrencyCode Change
            if (FieldName == "AMOUNT")
            {
                // The mandatory mark counts as satisfied only when a currency code is present and
                // the field is assigned. An empty code marks AMOUNT as incomplete.
                UpdateMandatoryMark(!String.IsNullOrEmpty(value) && IsAssigned);
                // During first startup the currency is not flagged as modified, so loading an
                // existing document does not count as a user edit.
                if (!documentPage.IsFirstStartUp)
                    documentPage.IsModifiedCurrency = !String.IsNullOrEmpty(value);

                //set ocr color background
                if (!String.IsNullOrEmpty(value))
                {
                    //ocr
                    SetOcrBackgrounColor("CURRENCY", false);
                }

            }

            // Skipped while the page is still starting up, so the local-currency amount is
            // recomputed only for later changes.
            if (documentPage != null)
                if (!documentPage.IsFirstStartUp)
                    documentPage.UpdateAmountLCY();
        }
    }
    public string ElementCaption
    {
        get { return elementcaptionLabel.Text; }
        set { elementcaptionLabel.Text = value; }
    }
    public string PlaceholderString
    {
        // Only field types 0 to 4 use the placeholder, and any other type ignores the value. An
        // empty value hides the label, and FormatValueStack then re-lays out the value area.
        set
        {
            if (FieldType == 3 || FieldType == 0 || FieldType == 1 || FieldType == 2 || FieldType == 4)
            {
                placeholderLabel.Text = value;
                placeholderLabel.IsVisible = !string.IsNullOrEmpty(value);
                FormatValueStack();
            }
        }
    }
    public bool AllowActionClick { get; set; }

    bool HavePlaceholder
    {
        // Whitespace-only text counts as no placeholder.
        get { return (!string.IsNullOrEmpty(placeholderLabel.Text) && !string.IsNullOrWhiteSpace(placeholderLabel.Text)); }
    }
    public string FieldName { get { return fieldName; } }
    public int FieldType { get; set; }
    /// <summary>
    /// The colour changes are not awaited, so they run alongside the scaling. The arrow grows to
    /// 2.5x over 400 ms, holds for 500 ms, then returns to normal size and colour. Nothing happens
    /// if the arrow image was not created.
    /// </summary>
    public async Task AnimateCurrencyArrow()
    {
        if (dropDownImage != null)
        {
            dropDownImage.ColorTo(HelperConstants.ColorDropDownArror, Colors.Red, c => dropDownImage.Foreground = c);
            await dropDownImage.ScaleTo(2.5, 400);
            await Task.Delay(500);
            dropDownImage.ColorTo(Colors.Red, HelperConstants.ColorDropDownArror, c => dropDownImage.Foreground = c);
            await dropDownImage.ScaleTo(1, 400);
        }
    }
    /// <summary>
    /// Pulses the quick-image action to 1.3x and back, with a 200 ms pause, only if that action
    /// exists.
    /// </summary>
    public async Task AnimateQuickImageAction()
    {
        if (browseQuickImagesAction != null)
        {
            await browseQuickImagesAction.ScaleTo(1.3, 400);
            await Task.Delay(200);
            await browseQuickImagesAction.ScaleTo(1, 400);
        }
    }
    public FieldDefinition FieldDefinition { get; set; }
    public bool IsAssigned
    {
        get { return isAssigned; }
        // Each value control that exists is shown and enabled only while the field is assigned.
        // The AMOUNT decimal control is left out, so its state is not changed here. The checkmark
        // is refreshed only when both the value label and the checkmark image exist.
        set
        {
            isAssigned = value;
            if (editorValue != null)
            {
                editorValue.IsVisible = isAssigned;
                editorValue.IsEnabled = isAssigned;
            }
            if (integerValue != null)
            {
                integerValue.IsVisible = isAssigned;
                integerValue.IsEnabled= isAssigned;
            }
            if (decimalValue != null && FieldName != "AMOUNT")
            {
                decimalValue.IsVisible = isAssigned;
                decimalValue.IsEnabled = isAssigned;
            }
            if (elementValueLabel != null)
            {
                elementValueLabel.IsVisible = isAssigned;
                if (checkmarkImage != null)
                {
                    FieldIsAssigned(isAssigned);
                }
            }
        }
    }
}
/// <summary>
/// DateTimeChanged Event's Object
/// </summary>
public class DateTimeChangedEventArgs : EventArgs { public bool DateTimeChanged { get; set; } }
/// <summary>
/// DateTimeUnfocused Event's Object
/// </summary>
public class DateTimeUnfocusedEventArgs : EventArgs
{
    public bool DateTimeUnfocused { get; set; }
    public DateTime DateTimeValue { get; set; }
}

/// <summary>
/// Long Press Image Tap sender
/// </summary>
public class LongPressImageBox : Image
{
    object parentObject;
    /// <summary>
    /// Shows a transparent placeholder image of the given size that responds to a single tap. The
    /// tap is routed by the parent's runtime type. A DocumentPageElement receives the field name,
    /// EntryFieldElement and TextFieldElement are called without it, and any other parent or null
    /// is ignored.
    /// </summary>
    public LongPressImageBox(string fieldName, object parentObject, double width, double height)
    {
        this.parentObject = parentObject;
        Source = "empty.png";
        WidthRequest = width;
        HeightRequest = height;
        Aspect = Aspect.AspectFit;
        VerticalOptions = LayoutOptions.CenterAndExpand;
        HorizontalOptions = LayoutOptions.CenterAndExpand;
	    BackgroundColor = Colors.Transparent;

        // The field name is set as the recognizer's AutomationId and is captured for the
        // DocumentPageElement call.
        GestureRecognizer longPressRecognizer = new TapGestureRecognizer
        {
            AutomationId = fieldName,
            Command = new Command(() => {
                if (this.parentObject != null && this.parentObject is DocumentPageElement)
                {
                    (parentObject as DocumentPageElement).LongPressElement(fieldName);
                }
                else if (this.parentObject != null && this.parentObject is EntryFieldElement)
                {
                    (this.parentObject as EntryFieldElement).LongPressElement();
                }
                else if (this.parentObject != null && this.parentObject is TextFieldElement)
                {
                    (this.parentObject as TextFieldElement).LongPressElement();
                }
            }),
            NumberOfTapsRequired = 1
        };
	    GestureRecognizers.Add(longPressRecognizer);
    }
}
/// <summary>
/// A tappable text label used as a top-bar button. Position 2 aligns the text to the right with
/// right padding, and any other position aligns it to the left with left padding.
/// </summary>
public class DocumentPageTopBarAction : AbsoluteLayout
{
    Label actionText;
    TapGestureRecognizer actionItemImageRecognizer;
    double actionWidth, actionHeight;
    Action topBarAction;
    public DocumentPageTopBarAction(int topBarPosition, double width, double height)
    {
        actionWidth = width;
        actionHeight = height;
        InitializeDocumentPageTopBarAction(topBarPosition: topBarPosition);
        SetupDocumentPageTopBarAction();
    }
    private void InitializeDocumentPageTopBarAction(int topBarPosition)
    {
        WidthRequest = actionWidth;
        HeightRequest = actionHeight;
        actionText = new Label
        {
            HeightRequest = HelperConstants.DocumentPageTopBarHeight,
            WidthRequest = actionWidth,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = topBarPosition == 2 ? TextAlignment.End : TextAlignment.Start,
            TextColor = HelperConstants.ColorForegroundBlue,
            FontSize = 14,
            Padding = topBarPosition == 2 ? new Thickness(0,0,8,0): new Thickness(8,0,0,0)
        };
    }
    private void SetupDocumentPageTopBarAction()
    {
        Children.Add(actionText);
    }
    /// <summary>
    /// Requires MainAction to have been set first, because the recognizer is only created there.
    /// Disabling clears the command, and enabling wraps the stored action in a new Command.
    /// </summary>
    public bool ActionEnabled { set { actionItemImageRecognizer.Command = value ? new Command(topBarAction) : null; } }
    /// <summary>
    /// Stores the action so ActionEnabled can rebuild the command later, then attaches a single-tap
    /// recognizer to the whole layout.
    /// </summary>
    private void SetupTabGesture(Action action)
    {
        topBarAction = action;
        actionItemImageRecognizer = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1,
            Command = new Command(action)
        };
        GestureRecognizers.Add(actionItemImageRecognizer);
    }
    public double ButtonWidthRequest
    {
        set { actionText.WidthRequest = value;}
    }
    public string ActionText { set { actionText.Text = value; } }
    public Action MainAction { set { SetupTabGesture(value); } }
}
/// <summary>
/// A white top bar with a centred title between left and right action buttons, and a one-unit line
/// along its bottom edge.
/// </summary>
public class DocumentPageTopBar : AbsoluteLayout
{
    DocumentPageTopBarAction leftButton, rightButton;
    Label titleCaption;
    Grid actionGrid;
    public DocumentPageTopBar(string titleStr)
    {
        InitializeDocumentTopBar(titleStr:titleStr);
        SetupDocumentTopBar();
    }
    
    private void InitializeDocumentTopBar(string titleStr)
    {
        HeightRequest = HelperConstants.DocumentPageTopBarHeight;
        titleCaption = new Label
        {
            Text = titleStr,
            TextColor = Colors.Black,
            FontSize = DeviceInfo.Platform == DevicePlatform.Android ? 20 : 16,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            WidthRequest = App.PageWidth / 2 + 25,
            HeightRequest = HelperConstants.DocumentPageTopBarHeight
        };
        actionGrid = new Grid()
        {
            WidthRequest = App.PageWidth,
            HeightRequest = HelperConstants.DocumentPageTopBarHeight,
            BackgroundColor = Colors.White
        };
        // The title takes half the page width plus 25, and the two side columns share the rest
        // equally. For example, PageWidth 400 gives a 225-wide title and two 87.5-wide button
        // columns.
        var titleSize = titleCaption.WidthRequest;
        var actionWidth = (App.PageWidth - titleSize) / 2;
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actionWidth, GridUnitType.Absolute) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(titleSize, GridUnitType.Absolute) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(actionWidth, GridUnitType.Absolute) });

        leftButton = new DocumentPageTopBarAction(topBarPosition: 1, width: actionWidth, height: HelperConstants.DocumentPageTopBarHeight);
        rightButton = new DocumentPageTopBarAction(topBarPosition: 2, width: actionWidth, height: HelperConstants.DocumentPageTopBarHeight);
        BackgroundColor = Colors.White;
        HeightRequest = HelperConstants.DocumentPageTopBarHeight;
    }
    private void SetupDocumentTopBar()
    {
        StackLayout leftStackLayout = new StackLayout
        {
            Margin = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0),
            Children = { leftButton }
        };
        StackLayout titleStackLayout = new StackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children = { titleCaption }
        };
        StackLayout rightStackLayout = new StackLayout
        {
            Margin = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0, 0, 0, 0),
            Children = { rightButton }
        };
        // Buttons go in the outer columns. The title is wrapped in a stack so it is vertically
        // centred in the middle column.
        actionGrid.Add(leftButton, 0, 0);
        actionGrid.Add(titleStackLayout, 1, 0);
        actionGrid.Add(rightButton, 2, 0);

        // The line is one unit high and placed at bar height minus 1, so it sits on the bar's
        // bottom edge.
        DalrodexUnderline topLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorTopLine);
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            AbsoluteLayout.SetLayoutBounds(actionGrid, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(topLine, new Rect(0, HelperConstants.DocumentPageTopBarHeight-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(actionGrid);
            Children.Add(topLine);
        }
        else
        {
	        AbsoluteLayout.SetLayoutBounds(actionGrid, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
	        AbsoluteLayout.SetLayoutBounds(topLine, new Rect(0, HelperConstants.DocumentPageTopBarHeight-1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
	        Children.Add(actionGrid);
	        Children.Add(topLine);
        }
    }
    /// <summary>
    /// Both buttons must have had their actions assigned first, since ActionEnabled needs each
    /// button's recognizer.
    /// </summary>
    public bool ActionButtonsEnabled
    {
        set { leftButton.ActionEnabled = value; rightButton.ActionEnabled = value; }
    }

    public string LeftButtonActionText { set { leftButton.ActionText = value; } }
    public string RightButtonActionText { set { rightButton.ActionText = value; } }
    public Action LeftButtonAction { set { leftButton.MainAction = value; } }
    public Action RightButtonAction { set { rightButton.MainAction = value; } }
    public bool RightButtonIsVisible { get { return rightButton.IsVisible; } set { rightButton.IsVisible = value; } }
    public bool LeftButtonIsVisible { get { return leftButton.IsVisible; } set { leftButton.IsVisible = value; } }
}
