/*
 * Builds a tappable white row for a text value: a caption-and-value stack, an optional rounded box
 * with a dropdown arrow, an optional italic placeholder, and separator lines at top and bottom.
 * The constructor derives the box size from whether the caption is shown, initialization creates
 * the children, and creation positions them with iOS-specific or other offsets. UpdateField then
 * re-places the stack and shows or hides the placeholder, both at creation and whenever Value is
 * set. The caption is "Large" while the value label is empty and "Small" once it holds text.
 * Setting CodeAction replaces any tap gesture with one that runs the given action.
 */
using ZennoRa.Custom_Controls.DocumentFields;
using System;
using System.Linq;

namespace ZennoRa.Custom_Controls.DocumentFields;

public class CodeFieldElement : AbsoluteLayout
{
    #region Variables
    TapGestureRecognizer focusFieldRecognizer;
    private LabelDocumentCaption elementcaptionLabel;
    private LabelDocumenValue elementValueLabel;
    private DalrodexUnderline seperatorLineButtom;
    private DalrodexUnderline seperatorLineTop;
    private Label placeholderLabel;
    private AbsoluteLayout elementStack;
    /// <summary>
    /// Holds DocumentElementHeight when the caption is shown and 60 when it is hidden; the rounded
    /// box is 16 shorter than this.
    /// </summary>
    double noCaptionFieldHeight;
    double roundedFrameBoxHeight;
    double roundedFrameBoxWidth;
    bool showCaptionTitle;
    private string elementValue;
    private string captionValue;
    private RoundedFrameBox roundedFrameBox;
    private Image dropdownImage;
    /// <summary>
    /// Left inset of the value area; widths subtract it twice to leave equal margins on both sides.
    /// </summary>
    private double valueStackXCoordinate = 33;
    private AbsoluteLayout roundedFrameLayout;

    /// <summary>
    /// True for any non-empty value, including whitespace-only text.
    /// </summary>
    private bool IsAssigned
    {
        get { return !string.IsNullOrEmpty(elementValue); }
    }
    #endregion

    public CodeFieldElement(string caption, string value, bool showCaptionTitle = true)
    {
        this.captionValue = caption;
        this.elementValue = value;
        this.showCaptionTitle = showCaptionTitle;
        // Example: with the caption hidden the box is 60 - 16 = 44 high and PageWidth - 66 wide.
        this.noCaptionFieldHeight = showCaptionTitle ? HelperConstants.DocumentElementHeight : 60; 
        this.roundedFrameBoxHeight = noCaptionFieldHeight - 16;
        this.roundedFrameBoxWidth = App.PageWidth - (valueStackXCoordinate * 2);
        // Initialization must run first, since creation positions and adds the children it builds.
        InitializeCodeFieldElement();
        CreateCodeFieldElement();
    }

    #region Initialize
    private void InitializeCodeFieldElement()
    {
        // The row keeps the standard height even with the caption hidden; only the box uses the
        // smaller height.
        HeightRequest = HelperConstants.DocumentElementHeight;
        BackgroundColor = Colors.White;
        this.roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, roundedFrameBoxWidth, roundedFrameBoxHeight, true)
        {
            BoxColor = Colors.White,
            IsVisible = false
        };
        this.dropdownImage = new Image
        {
            Source = ImageSource.FromFile("arrowdown_darkblue.png"),
            WidthRequest = 25,
            HeightRequest = 25,
            IsVisible = false,
            Scale = 0.6
        };

        this.roundedFrameLayout = new AbsoluteLayout
        {
            WidthRequest = roundedFrameBoxWidth,
            HeightRequest = roundedFrameBoxHeight,
            BackgroundColor = Colors.Transparent
        };

        AbsoluteLayout.SetLayoutBounds(roundedFrameBox, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        // The arrow sits 30 in from the box's right edge and is centred vertically; for a 44-high
        // box its top is 22 - 12 = 10.
        AbsoluteLayout.SetLayoutBounds(dropdownImage, new Rect(roundedFrameBoxWidth - 30, roundedFrameBoxHeight / 2 - 12, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        roundedFrameLayout.Children.Add(roundedFrameBox);
        roundedFrameLayout.Children.Add(dropdownImage);
        // Starts hidden; ShowBackgroundRectangle reveals it together with the box and arrow.
        roundedFrameLayout.IsVisible = false;


        this.placeholderLabel = new Label
        {
            TextColor = HelperConstants.ColorDropDownTextBoxBig,
            Opacity = 0.3,
            FontSize = 17,
            FontAttributes = FontAttributes.Italic,
            WidthRequest = App.PageWidth - (valueStackXCoordinate * 2),
            HeightRequest = 35,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start,
            IsVisible = false
        };
        // The placeholder gets text only when the caption is hidden, so HavePlaceholder can be
        // true only in that case.
        if (!showCaptionTitle)
        { 
            placeholderLabel.Text = captionValue;
        }

        // Starts with the initial value, because UpdateField tests this label's Text rather than
        // the stored value.
        this.elementValueLabel = new LabelDocumenValue(elementValue)
        {
            WidthRequest = App.PageWidth - (valueStackXCoordinate * 2),
            HeightRequest = 25
        };
        this.seperatorLineButtom = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        this.seperatorLineTop = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        this.elementcaptionLabel = new LabelDocumentCaption(captionValue)
        {
            IsVisible = showCaptionTitle
        };
        this.elementStack = new AbsoluteLayout();

    }
    #endregion
    #region Creation
    private void CreateCodeFieldElement()
    {
        // Checked with DeviceInfo here, while UpdateField switches on Device.RuntimePlatform.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            // On iOS the box is offset from the bottom: for row height H and a 44-high box, yCoord
            // is H - 22 and the box top is H - 52.
            var yCoord = HeightRequest - (roundedFrameBoxHeight / 2);
            AbsoluteLayout.SetLayoutBounds(roundedFrameLayout, new Rect(valueStackXCoordinate, yCoord - 30, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The placeholder sits at 20 when the caption is shown, otherwise 25 above yCoord.
            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate, showCaptionTitle ? 20 : yCoord - 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(roundedFrameLayout);
            Children.Add(placeholderLabel);


            AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            elementStack.Children.Add(elementcaptionLabel);
            elementStack.Children.Add(elementValueLabel);

            // The iOS branch also takes the small-caption layout when the caption is shown, even
            // with no value. The other branch tests the value alone. UpdateField at the end of
            // creation re-applies the caption size and stack position in both cases.
            if (IsAssigned || showCaptionTitle)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Add(elementStack);
            }
        }
        else
        {
            // On other platforms the box is centred: yCoord is half of the row height minus the
            // box height.
            var yCoord = (HeightRequest - roundedFrameBoxHeight) / 2;
            AbsoluteLayout.SetLayoutBounds(roundedFrameLayout, new Rect(valueStackXCoordinate, yCoord, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate, showCaptionTitle ? 22 : yCoord + 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(roundedFrameLayout);
            Children.Add(placeholderLabel);


            AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            elementStack.Children.Add(elementcaptionLabel);
            elementStack.Children.Add(elementValueLabel);
            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }
        }

        // The separators are added after the other children, and UpdateField runs last, so its
        // stack position replaces the one set above.
        AbsoluteLayout.SetLayoutBounds(seperatorLineTop, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(seperatorLineButtom, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(seperatorLineTop);
        Children.Add(seperatorLineButtom);
        UpdateField();
    }
    #endregion
    #region Logic
    private void ClearTabGesture()
    {
        // Clearing removes every recognizer on the row, not only one added by SetupTabGesture.
        if (GestureRecognizers.Any())
            GestureRecognizers.Clear();
    }

    private void SetupTabGesture(Action action)
    {
        // Clearing first keeps exactly one tap recognizer, so setting CodeAction again replaces
        // the earlier action instead of adding a second one.
        ClearTabGesture();
        focusFieldRecognizer = new TapGestureRecognizer();
        focusFieldRecognizer.NumberOfTapsRequired = 1;
        // The action is wrapped in a Command and runs on a single tap anywhere on the row.
        focusFieldRecognizer.Command = new Command(action);
        GestureRecognizers.Add(focusFieldRecognizer);
    }

    public void UpdateField()
    {
        // Tests the label text, which the Value setter keeps equal to the stored value.
        if (string.IsNullOrEmpty(elementValueLabel.Text))
        {
            elementcaptionLabel.CaptionSize = "Large";
            // With no value, the stack goes to (33, 18) at 100 by 15 on every platform.
            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33, 18, 100, 15));
        }
        else
        {
            elementcaptionLabel.CaptionSize = "Small";
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33, showCaptionTitle ? 10 : 0, 100, 15));
                    break;
                case Device.Android:
                    // The height of 50 covers the value label's offset of 25 plus its height of 25
                    // used in the non-iOS layout.
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33, showCaptionTitle ? 3 : 0, 100, 50));
                    break;
                default:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33, 10, 100, 15));
                    break;
            }
        }

        if (HavePlaceholder)
        {
            // The placeholder shows only while no value is assigned.
            placeholderLabel.IsVisible = IsAssigned ? false : true;
        }
    }
    #endregion

    #region Properties
    public string FieldName { get; set; }

    public Action CodeAction
    {
        set
        {
            SetupTabGesture(value);
        }
    }

    private bool HavePlaceholder
    {
        // Requires at least one non-whitespace character, so a blank caption yields no
        // placeholder.
        get { return !string.IsNullOrEmpty(placeholderLabel.Text) && !string.IsNullOrWhiteSpace(placeholderLabel.Text); }
    }
    public bool CenterTextData
    {
        set
        {
            // Applies the same alignment to the placeholder and the value so they line up.
            placeholderLabel.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
            elementValueLabel.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
        }
    }

    public Color FieldColor
    {
        set
        {
            // Replaces the white background set during initialization.
            BackgroundColor = value;
        }
    }

    public Color FieldSeperatorColor
    {
        set
        {
            seperatorLineTop.LineColor = value;
            seperatorLineButtom.LineColor = value;
        }
    }

    public bool ShowBackgroundRectangle
    {
        set
        {
            // All three are set because the box and arrow were each created hidden, apart from
            // their container.
            roundedFrameLayout.IsVisible = value;
            roundedFrameBox.IsVisible = value;
            dropdownImage.IsVisible = value;
        }
    }

    public string Value
    {
        get { return elementValue; }
        set
        {
            // Keeps the stored value and the label in step, then re-runs the layout so the caption
            // size and placeholder follow the new value.
            elementValue = value;
            elementValueLabel.Text = value;
            UpdateField();
        }
    }
    #endregion
}
