/*
 * Shows a tappable allocation row on an expense document. The row has a caption, a value line with
 * the allocation count, an optional error icon beside the caption and an arrow image at the right
 * edge, all above a one-pixel underline. The constructor builds the child views and fills them
 * from the expense's HaveAllocations flag and allocationList count, then adds the arrow.
 * UpdateField later re-reads the same expense and re-places the text block. IsAssigned links the
 * value line's visibility to whether text is shown, and the caption switches between Large and
 * Small with it.
 */
namespace ZennoRa.Custom_Controls.DocumentFields;

public class AllocationSelectControl : AbsoluteLayout
{
    /// <summary>
    /// Setting this shows or hides the value line. During the constructor's first assignment the
    /// labels do not exist yet, so only the backing field changes.
    /// </summary>
    public bool IsAssigned
    {
        get { return isAssigned; }
        set { isAssigned = value;
                if (elementValueLabel != null)
                {
                    elementValueLabel.IsVisible = isAssigned;
                    if (checkmarkImage != null)
                    {
                        checkmarkImage.Source = ImageSource.FromFile("arrowright_lightblue.png");
                    }
                }
        }
    }

    private Expense DocumentExpense { get; set; }

    TapGestureRecognizer? focusFieldRecognizer;

    private LabelDocumentCaption elementcaptionLabel;
    private LabelDocumenValue elementValueLabel;
    private AbsoluteLayout elementStack;
    private StackLayout captionStack;

    private bool isAssigned;

    private string elementCaption;

    private string elementValue;

    private Image checkmarkImage;
    private Image haveErrorImage;
    /// <summary>
    /// Controls only whether the arrow image is visible; the image is still created and added
    /// either way.
    /// </summary>
    private readonly bool useCheckmark;
    /// <summary>
    /// Left inset of the caption-and-value block. UpdateField uses 16 instead on platforms other
    /// than iOS and Android.
    /// </summary>
    private readonly double valueStackXCoordinate;

    public AllocationSelectControl(Expense documentExpense, bool useCheckmark = true)
    {
        valueStackXCoordinate = 33;
        DocumentExpense = documentExpense;

        elementCaption = Resx.DalrodexResources.Allocation_AddAllocationCaption;

        // The value starts empty, so IsAssigned starts false and the caption starts Large until
        // CreateAllocationSelectControl checks the expense.
        elementValue = string.Empty;
        IsAssigned = !string.IsNullOrEmpty(elementValue);
        this.useCheckmark= useCheckmark;

        // The order matters: Initialize creates every child view that the next two calls place,
        // and the arrow is added last so it sits above the text block.
        InitializeAllocationSelectControl();
        CreateAllocationSelectControl();
        CreateCheckmark();
    }

    private void InitializeAllocationSelectControl()
    {
        HeightRequest = HelperConstants.DocumentElementHeight;
        BackgroundColor = Colors.White;
        elementStack = new AbsoluteLayout();
        elementcaptionLabel = new LabelDocumentCaption(elementCaption);
        elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";
        elementValueLabel = new LabelDocumenValue(elementValue, false);
        // Leaves 50 units at the right for the arrow, which CreateCheckmark places at PageWidth -
        // 45.
        elementValueLabel.WidthRequest = App.PageWidth - 50;
        elementValueLabel.HeightRequest = 25;
        haveErrorImage = new Image()
        {
            Source = ImageSource.FromFile("havesubmiterror.png"),
            WidthRequest = 15,
            HeightRequest = 15,
            IsVisible = false,
            Scale = 0.9,
        };
        checkmarkImage = new Image()
        {
            Source = ImageSource.FromFile("arrowright_lightblue.png"),
            WidthRequest = 25,
            HeightRequest = 25,
            IsVisible = useCheckmark,
            Scale = 0.9,
        };
        captionStack = new StackLayout()
        {
            Spacing = 0,
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 25,
        };

    }

    public void SetHaveErrorImage(bool isVisible)
    {
        haveErrorImage.IsVisible = isVisible;
    }

    /// <summary>
    /// Recomputes the caption, value text and placement from the current expense. The final
    /// IsAssigned depends only on whether the value text ended up empty, so any value set inside
    /// the branches above is overwritten below.
    /// </summary>
    public void UpdateField() 
    {
        if (DocumentExpense.HaveAllocations)
        {
            int numberOfAllocations = DocumentExpense.allocationList.Count;
            // With allocations switched on but no lines, the count text is cleared, so
            // the field shows as not assigned.
            if (numberOfAllocations == 0)
            {
                elementcaptionLabel.Text = Resx.DalrodexResources.Allocation_AddAllocationCaption;
                elementCaption = Resx.DalrodexResources.Allocation_AddAllocationCaption;
                elementValueLabel.Text = string.Empty;
            }
            else
            {
                elementcaptionLabel.Text = Resx.DalrodexResources.Allocation_AllocationCaption;
                // With 3 allocation lines, the resource format string receives "3" as its
                // argument. The resulting text is not empty, so the block below picks the small
                // caption.
                string numberOfAllocationLines = string.Format(Resx.DalrodexResources.Allocation_NumberOfAllocationLines, numberOfAllocations.ToString());
                elementValueLabel.Text = numberOfAllocationLines;
                IsAssigned = true;
            }
        }
        else
        {
            elementcaptionLabel.Text = Resx.DalrodexResources.Allocation_AddAllocationCaption;
            elementCaption = Resx.DalrodexResources.Allocation_AddAllocationCaption;
			elementValueLabel.Text = string.Empty;
			IsAssigned = true;
        }

        if (string.IsNullOrEmpty(elementValueLabel.Text))
        {
            IsAssigned = false;
            elementcaptionLabel.CaptionSize = "Large";
			AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, 100, 15));
		}
        else
        {
            IsAssigned = true;
            elementcaptionLabel.CaptionSize = "Small";
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, 100, 15));
                    break;
                case "Android":
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, 100, 15));
                    break;
                default:
					// Platforms other than iOS and Android use x 16 here instead of
					// valueStackXCoordinate (33).
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, 100, 15));
					break;
            }
        }
    }

    private void CreateAllocationSelectControl()
    {
        // When allocations are enabled, the count is shown even if it is 0. UpdateField instead
        // clears the value text for an empty list, which makes the row unassigned.
        if (DocumentExpense.HaveAllocations)
        {
			int numberOfAllocations = DocumentExpense.allocationList.Count;
			elementcaptionLabel.Text = Resx.DalrodexResources.Allocation_AllocationCaption;
			string numberOfAllocationLines = string.Format(Resx.DalrodexResources.Allocation_NumberOfAllocationLines, numberOfAllocations.ToString());
			elementValueLabel.Text = numberOfAllocationLines;
			IsAssigned = true;
        }

        captionStack.Children.Add(elementcaptionLabel);
        captionStack.Children.Add(haveErrorImage);

        AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        
        elementStack.Children.Add(elementValueLabel);
        elementStack.Children.Add(captionStack);

        if (!IsAssigned)
        {
            elementcaptionLabel.CaptionSize = "Large";
			AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			Children.Add(elementStack);
		}
        else
        {
            elementcaptionLabel.CaptionSize = "Small";
			AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			Children.Add(elementStack);
		}

        DalrodexUnderline underlineControl = new(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
		// Relies on the HeightRequest set in InitializeAllocationSelectControl to draw the line
		// along the bottom unit of the row.
		AbsoluteLayout.SetLayoutBounds(underlineControl, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
		Children.Add(underlineControl);
		// Creates the recognizer that the AllocationAction setter needs. It is not attached to the
		// view until that setter runs.
		SetupTabGesture();
	}

    private void SetupTabGesture()
    {
        focusFieldRecognizer = new TapGestureRecognizer()
        {
            NumberOfTapsRequired = 1
        };
    }

    private void CreateCheckmark()
    {
        // Placed 45 units from the right edge and 15 down, the same height as the unassigned
        // caption.
        AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        Children.Add(checkmarkImage);
    }

    /// <summary>
    /// Each assignment wraps the action in a new Command on the same recognizer and clears any
    /// existing recognizers first, so only one tap handler stays attached.
    /// </summary>
    public Action AllocationAction
    {
        set
        {
            focusFieldRecognizer.Command = new Command(value);
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
            GestureRecognizers.Add(focusFieldRecognizer);
        }
    }

}
