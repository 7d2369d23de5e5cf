/*
 * Builds one form row as an absolute layout: a caption with an optional mandatory mark, a
 * read-only value label, a placeholder, an optional checkmark, a lookup icon, a background frame,
 * a busy indicator and a bottom separator line. The constructor sets the row sizes, creates the
 * controls in InitializeLabelFieldElement and then places them in CreateLabelElement. That order
 * matters, because placement reads HeightRequest and the controls the first step creates.
 * UpdateField is the routine that keeps the state in line: each change of value or placeholder
 * makes it resize and move the caption, show or hide the value, checkmark and placeholder.
 * IsAssigned, derived from the value label's text, drives all of these choices. Disabling the row
 * lays a long-press overlay over it, and a long press can copy the value to the clipboard.
 */
using CommunityToolkit.Mvvm.Messaging;
using ZennoRa.Pages;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace ZennoRa.Custom_Controls.DocumentFields;

public class LabelFieldElement : AbsoluteLayout
{
    TapGestureRecognizer focusFieldRecognizer;
    LabelDocumentCaption elementcaptionLabel;
    AbsoluteLayout elementcaptionLayout;
    Label labelValue;
    Label placeholderLabel;

    /// <summary>
    /// Despite its name, this holds the full row height: HelperConstants.DocumentElementHeight when
    /// the caption title is shown, otherwise 60.
    /// </summary>
    double noCaptionFieldHeight;
    double roundedFrameBoxHeight;
    double roundedFrameBoxWidth;

    string fieldValue;
    string fieldCaption;
    StackLayout captionStack;
    Image checkmarkImage;
    Image mandatoryMarkImage;
    Image lookupIconImage;

    DalrodexUnderline seperatorLine;
    ActivityIndicator indicator;

    bool showCaptionTitle = false;
    RoundedFrameBox roundedFrameBox;

    Func<object, TextChangedEventArgs, Task<bool>> textChangedFunc;
    /// <summary>
    /// Left edge of the caption, value and placeholder column. It leaves room for the 22-wide
    /// lookup icon placed at x 5.
    /// </summary>
    double valueStackXCoordinate =  33;

    string fieldIconName;
    bool fieldIsEnabled = true;
    LongPressImageBox overlayLongPressBox;
    
    /// <summary>
    /// For example, with showCaptionTitle false the row is 60 high and the frame is 44 high (60 -
    /// 16) and App.PageWidth - 80 wide. The checkmark, when requested, is added after every other
    /// child.
    /// </summary>
    public LabelFieldElement(string fieldcaption, string fieldvalue, bool useCheckmark, bool showCaptionTitle = true,Func<object, TextChangedEventArgs, Task<bool>> f=null)
    {
        fieldCaption = fieldcaption;
        fieldValue = fieldvalue;
        textChangedFunc = f;
        this.showCaptionTitle = showCaptionTitle;

        noCaptionFieldHeight = showCaptionTitle ? HelperConstants.DocumentElementHeight : 60;
        roundedFrameBoxHeight = noCaptionFieldHeight - 16;
        roundedFrameBoxWidth = App.PageWidth - 80;

        InitializeLabelFieldElement();
        CreateLabelElement();

        if (useCheckmark)
            CreateCheckmark();

    }

    // Methods for LabelFieldElement

    void InitializeLabelFieldElement()
    {
        seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        elementcaptionLabel = new LabelDocumentCaption(fieldCaption);
        // LabelValue does not exist yet at this point, so FieldValue returns an empty string and
        // IsAssigned is false. The caption therefore starts as "Large", and CreateLabelElement and
        // UpdateField set it again later.
        elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

        HeightRequest = noCaptionFieldHeight;
        WidthRequest = App.PageWidth;
        BackgroundColor = Colors.White;

        roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, roundedFrameBoxWidth, roundedFrameBoxHeight, true, false)
        {
            BoxColor = Colors.White,
            IsVisible = false
        };


        LabelValue = new Label
        {
            WidthRequest = App.PageWidth - 40,
            VerticalOptions = LayoutOptions.Center,
            Text = fieldValue,
            FontSize = Device.RuntimePlatform == "Android" ? 16 : 15,
            TextColor = Colors.Black,
        };

        // LabelValue now exists and holds the constructor value, so IsAssigned here reflects
        // whether that value has any non-whitespace text.
        checkmarkImage = new Image
        {
            Source = ImageSource.FromFile("checkmark_darkblue.png"),
            WidthRequest = 25,
            HeightRequest = 25,
            IsVisible =  IsAssigned,
            Scale = 0.9
        };

        indicator = new ActivityIndicator
        {
            HeightRequest = 40,
            WidthRequest = 40,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Color = HelperConstants.ColorProgressIndicatorBigBox,
            IsVisible = false
        };

        // Both indicator properties are bound two-way to IsBusy on whatever BindingContext this
        // element receives. SetProcessIndicator also sets them directly.
        indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", BindingMode.TwoWay);
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.TwoWay);

        placeholderLabel = new Label
        {
            TextColor = HelperConstants.ColorDropDownTextBoxBig,
            Opacity = 0.3,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = App.PageWidth - 40,
            HeightRequest = 35,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start,
            IsVisible = false
        };

        // Without a caption title, the caption text becomes the placeholder. HavePlaceholder is
        // then true, and UpdateField shows the caption in place of an empty value.
        if(!showCaptionTitle)
            placeholderLabel.Text = fieldCaption;

        lookupIconImage = new Image
        {
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0),
            HeightRequest = 22,
            WidthRequest = 22,
            IsVisible = false
        };

        mandatoryMarkImage = new Image
        {
            Source = ImageSource.FromFile("mandatorymark.png"),
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Opacity = 0.7,
            IsVisible = false
        };

        elementcaptionLayout = new AbsoluteLayout
        {
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 20
        };

        captionStack = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 0,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 28
        };

        captionStack.Children.Add(elementcaptionLabel);
        captionStack.Children.Add(mandatoryMarkImage);

        elementcaptionLayout.Children.Add(captionStack);
        // The caption layout is always built but is hidden when no caption title is wanted, so the
        // later placement code does not need a separate branch.
        elementcaptionLayout.IsVisible = showCaptionTitle;

    }

    /// <summary>
    /// Removes every recognizer on the element, not only the tap recognizer created below.
    /// </summary>
    void ClearTabGesture()
    {
        if (GestureRecognizers.Any())
            GestureRecognizers.Clear();
    }

    /// <summary>
    /// Clearing first leaves at most one tap recognizer, so calling this again replaces the action
    /// instead of adding a second handler.
    /// </summary>
    void SetupTabGesture(Action action)
    {
        ClearTabGesture();

        focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

        focusFieldRecognizer.Command = new Command(action);
        GestureRecognizers.Add(focusFieldRecognizer);


    }
   
    void CreateCheckmark()
    {
        // Sets the checkmark 45 in from the right page edge and 15 from the top.
        AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect((App.PageWidth - 45), 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(checkmarkImage);
    }

    /// <summary>
    /// Places every child with platform-specific offsets, attaches the tap handler and finishes
    /// with UpdateField so that the first display matches the value.
    /// </summary>
    void CreateLabelElement()
    {
        UpdateLookupIconImage();
        LabelValue.Text = FieldValue;

        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
             // On iOS the frame and placeholder are placed relative to pos. For a 60-high row with
             // a 44-high frame, pos = 60 - 22 = 38, so the frame sits at y 8 and the placeholder
             // at y 13.
             var pos = HeightRequest - (roundedFrameBoxHeight / 2);

            AbsoluteLayout.SetLayoutBounds(roundedFrameBox, new Rect(valueStackXCoordinate + 20,
                pos - 30,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8,
                   AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(labelValue, new Rect(valueStackXCoordinate, showCaptionTitle ? 32 : 20,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate,
                showCaptionTitle ? 20 : pos - 25,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(roundedFrameBox);
            Children.Add(elementcaptionLayout);
            Children.Add(labelValue);
            Children.Add(placeholderLabel);
            Children.Add(indicator);

            // This caption size is provisional: UpdateField, called at the end of this method,
            // sets it again along with its position.
            if (IsAssigned)
                elementcaptionLabel.CaptionSize = "Small";
            else
                elementcaptionLabel.CaptionSize = "Large";
        }
        else
        {
            // Centres the frame vertically. For a 60-high row with a 44-high frame, pos = (60 -
            // 44) / 2 = 8, so the frame sits at y 8 and the placeholder at y 13, the same as on
            // iOS.
            var pos = (HeightRequest - roundedFrameBoxHeight) / 2;

            AbsoluteLayout.SetLayoutBounds(roundedFrameBox, new Rect(valueStackXCoordinate + 20,
                pos,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 14,
                   AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(labelValue, new Rect(valueStackXCoordinate, showCaptionTitle ? 32 : 10,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate,
                showCaptionTitle ? 22 : pos + 5,
                AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(roundedFrameBox);
            Children.Add(elementcaptionLayout);
            Children.Add(labelValue);
            Children.Add(placeholderLabel);
            Children.Add(indicator);

            if (IsAssigned)
                elementcaptionLabel.CaptionSize = "Small";
            else
                elementcaptionLabel.CaptionSize = "Large";
        }

        // The lookup icon stays hidden until UpdateLookupIconImage finds an icon name.
        AbsoluteLayout.SetLayoutBounds(lookupIconImage, new Rect(5, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(lookupIconImage);

        // The one-pixel separator is placed at HeightRequest - 1, so it lies along the bottom edge
        // of the row.
        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(seperatorLine);

        // A tap does nothing while the row is disabled. On an empty value it shrinks the caption
        // to its small size and moves it up before focusing the label.
        SetupTabGesture(() =>
        {
            if (fieldIsEnabled)
            {
                if (!IsAssigned)
                {
                    LabelValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, 100, 15));
                }

                LabelValue.Focus();
            }
            
        });

        UpdateField();
    }

    /// <summary>
    /// Does nothing until the icon image exists, or when DataStructure.EMVersionFrom900 is false.
    /// An empty or null icon name clears the source and hides the icon.
    /// </summary>
    void UpdateLookupIconImage()
    {
        if (lookupIconImage != null && DataStructure.EMVersionFrom900)
        {
            bool show = !string.IsNullOrEmpty(FieldIconName);
            
            lookupIconImage.Source = !show ? null : ImageSource.FromFile(FieldIconName);
            lookupIconImage.IsVisible = show;
        }
           
    }

    public string FieldIconName
    {
        get { return fieldIconName; }
        set
        {
            fieldIconName = value;
            UpdateLookupIconImage();
        }
    }

    /// <summary>
    /// The visibility set here holds only until the next UpdateField, which sets the checkmark
    /// again from the label text.
    /// </summary>
    public void SetFilledCheckmark(bool isFilled)
    {
        checkmarkImage.IsVisible = isFilled;
    }

    /// <summary>
    /// The iOS and Android branches differ only in the caption's top offset: 6 on iOS, 8 on
    /// Android. On any other RuntimePlatform no case matches, so only the placeholder step at the
    /// end runs.
    /// </summary>
    public void UpdateField()
    {

        switch (Device.RuntimePlatform)
        {
            case "iOS":

                if (IsAssigned || HavePlaceholder)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    LabelValue.IsVisible = IsAssigned;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 6, 100, 15));
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    LabelValue.IsVisible = false;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 18, 100, 15));
                }

                // Whitespace-only text counts as empty, which matches IsAssigned, so the checkmark
                // shows exactly when a value is present.
                checkmarkImage.IsVisible = !string.IsNullOrWhiteSpace(LabelValue.Text);
                break;

            case "Android":

                if (IsAssigned || HavePlaceholder)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    LabelValue.IsVisible = IsAssigned;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, 100, 15));
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    LabelValue.IsVisible = false;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 18, 100, 15));
                }

                checkmarkImage.IsVisible = !string.IsNullOrWhiteSpace(LabelValue.Text);
                break;
        }

        // With no placeholder text, the placeholder's visibility is left as it was.
        if (HavePlaceholder)
            placeholderLabel.IsVisible = !IsAssigned;
    }

    public void UnFocusField()
    {
        LabelValue.Unfocus();
    }

    public void SetProcessIndicator(bool isActive)
    {
        indicator.IsVisible = isActive;
        indicator.IsRunning = isActive;
    }

    /// <summary>
    /// Copies only when the label has text and AllowCopyValue is set. A toast request is then sent
    /// through the default WeakReferenceMessenger with the token "ClipboardToastMessage".
    /// </summary>
    public async void LongPressElement()
    {
        if (labelValue != null && !string.IsNullOrEmpty(labelValue.Text) && AllowCopyValue)
        {
            await Clipboard.SetTextAsync(labelValue.Text);
            WeakReferenceMessenger.Default.Send(new MessageContainer("Value copied to clipboard"), "ClipboardToastMessage");
        }
    }

    public Label Field
    {
        get { return this.LabelValue; }
    }

    public object ParentObject { get; set; }
    public bool SmallValueFontSize
    {
        set { this.labelValue.FontSize = 13; }
    }

    public bool AllowCopyValue { get; set; }

    public bool ElementIsEnabled
    {
        get { return fieldIsEnabled; }
        // Each assignment of false adds a long-press overlay, 60 high and full page width, after
        // any earlier overlay is removed, so at most one is present. Since LongPressImageBox
        // receives this element, a long press on the overlay presumably calls LongPressElement.
        set
        {
            this.fieldIsEnabled = value;
            if (overlayLongPressBox != null)
            {
                Children.Remove(overlayLongPressBox);
                overlayLongPressBox = null;
            }

            if(!fieldIsEnabled)
            {
                overlayLongPressBox = new LongPressImageBox("FieldLabel", this, App.PageWidth, 60);
                AbsoluteLayout.SetLayoutBounds(overlayLongPressBox, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(overlayLongPressBox);
            }
        }
    }

    public double FontSize
    {
        get { return this.labelValue.FontSize; }
        set{ this.labelValue.FontSize = value; }
    }

    /// <summary>
    /// Sets only the visibility of the frame created hidden in InitializeLabelFieldElement.
    /// </summary>
    public bool ShowBackgroundRectangle
    {
        set { this.roundedFrameBox.IsVisible = value; }
    }

    public bool CopyToClipboardAllowed { get; set; }

    /// <summary>
    /// Reads the label text through FieldValue, so whitespace-only text counts as unassigned.
    /// </summary>
    public bool IsAssigned
    {
        get
        {
            return !string.IsNullOrWhiteSpace(FieldValue);
        }
    }

    /// <summary>
    /// True when the placeholder text contains at least one non-whitespace character.
    /// </summary>
    bool HavePlaceholder
    {
        get => !string.IsNullOrEmpty(placeholderLabel.Text) && !string.IsNullOrWhiteSpace(placeholderLabel.Text);
    }

    /// <summary>
    /// The visibility set on the next lines is provisional, because UpdateField overrides it
    /// whenever a placeholder exists. For example, "Select" on an empty field gives false at first,
    /// then UpdateField sets it to !IsAssigned, which is true.
    /// </summary>
    public string PlaceholderString
    {
        set {
            placeholderLabel.Text = value;
            placeholderLabel.IsVisible = !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fieldValue);
            UpdateField();
        }
    }

    

    /// <summary>
    /// Aligns the placeholder and the value the same way, so both stay in one column whether
    /// centred or left-aligned.
    /// </summary>
    public bool CenterTextData
    {
        set {
            placeholderLabel.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
            LabelValue.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
        }
    }

    /// <summary>
    /// The getter returns the label's current text, not the stored fieldValue. It returns an empty
    /// string while the label is not yet created.
    /// </summary>
    public string FieldValue
    {
        get
        {
            return LabelValue is null ? string.Empty : LabelValue.Text;
        }
        set
        {
            // Stores the value, updates the label, then re-runs UpdateField so the caption size,
            // checkmark and placeholder follow the new value.
            this.fieldValue = value;
            LabelValue.Text = value;
            UpdateField();
        }
    }

    /// <summary>
    /// Shows or hides the mark beside the caption inside captionStack. It is hidden by default.
    /// </summary>
    public bool IsMandatory
    {
        set {this.mandatoryMarkImage.IsVisible = value; }

    }

    public Color FieldTextColor
    {
        set
        {
            this.LabelValue.TextColor = value;
        }
    }

    public FontAttributes FieldFontAttribute
    {
        set
        {
            this.LabelValue.FontAttributes = value;
        }
    }

    /// <summary>
    /// Recolours the bottom separator line only, not the row background, which FieldColor sets.
    /// </summary>
    public Color FieldSeperatorColor
    {
        set
        {
            this.seperatorLine.LineColor = value;
        }
    }

    public Color FieldColor
    {
        set
        {
            BackgroundColor = value;
        }
    }

    public Label LabelValue { get => labelValue; set => labelValue = value; }
}
