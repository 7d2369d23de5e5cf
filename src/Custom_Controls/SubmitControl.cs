/*
 * Slide-to-submit bar for a document page. A slider with a thumb image sits over a white rounded
 * box, and a blue title label spans the page width. The constructor stores the sizes and the page,
 * then builds the parts and places them, with Android using different offsets from other
 * platforms. Submit hands off to the page's SubmitDocument, and SetToMinimum moves the slider to
 * value 1.
 */
using ZennoRa.Pages;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls;

public class SubmitControl : AbsoluteLayout
{
    private SubmitSlider submitSlider;
    private RoundedFrameBox submitFrameBox;
    private Label sliderTitle;
    private DocumentPage documentPage;
    private float sliderWidth;
    private float sliderHeight;

    public SubmitControl(DocumentPage documentPage, float sliderWidth, float sliderHeight)
    {
        this.sliderHeight = sliderHeight;
        this.sliderWidth = sliderWidth;
        this.documentPage = documentPage;

        // Setup reads the WidthRequest and HeightRequest that initialization sets, so this order
        // is required.
        InitialiazeSubmitControl();
        SetupSubmitControl();
    }

    public void SetToMinimum()
    {
        submitSlider.SetSliderValue(1);
    }

    private void InitialiazeSubmitControl()
    {
        // For example, a slider 40 high gives a control and title 52 high.
        double sliderContainerHeight = sliderHeight + 12;

        submitSlider = new SubmitSlider(this, this.sliderWidth, sliderHeight, "thumpsliderimage.png")
        {
            Minimum = 0,
            Maximum = 100
        };

        if (DeviceInfo.Platform == DevicePlatform.Android)
            submitFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, sliderWidth + 8, sliderHeight + 4, true)
            {
                BoxColor = Colors.White,
                IsSliderBackground = true
            };
        else
            submitFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, sliderWidth + 8, sliderHeight + 4, true)
            {
                BoxColor = Colors.White,
                IsTextBox = true
            };

        sliderTitle = new Label
        {
            Text = DalrodexResources.ToolbarButton_SubmitExpense,
            WidthRequest = App.PageWidth,
            HeightRequest = sliderContainerHeight,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 20,
            TextColor = HelperConstants.ColorForegroundBlue
        };


        this.BackgroundColor = HelperConstants.ColorBackgroundColor;
        this.WidthRequest = App.PageWidth;
        this.HeightRequest = sliderContainerHeight;
    }

    private void SetupSubmitControl()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // On Android the slider is narrowed by 14, so a width of 300 becomes 286.
            submitSlider.WidthRequest = (double)(sliderWidth - 14f);

            // With page width 360, a slider of 300 by 40 and a control height of 52, the box lands
            // at left 28, top 4.
            AbsoluteLayout.SetLayoutBounds(submitFrameBox, new Rect((WidthRequest - sliderWidth - 4) / 2, (HeightRequest - sliderHeight) / 2 - 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The same example puts the slider at left 34, top 6.
            AbsoluteLayout.SetLayoutBounds(submitSlider, new Rect((WidthRequest - sliderWidth + 8) / 2, (HeightRequest - sliderHeight) / 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // The slider is added last, so it draws above the title and the box.
            this.Children.Add(submitFrameBox);
            this.Children.Add(sliderTitle);
            this.Children.Add(submitSlider);
        }
        else
        {
            // Here the box gets the page width and control height as its explicit size instead of
            // autosize.
            AbsoluteLayout.SetLayoutBounds(submitFrameBox, new Rect((this.WidthRequest - sliderWidth - 8) / 2, (this.HeightRequest - sliderHeight) / 2 - 2, App.PageWidth, this.HeightRequest));
            AbsoluteLayout.SetLayoutBounds(submitSlider, new Rect((this.WidthRequest - sliderWidth - 2) / 2, (this.HeightRequest - sliderHeight + 4) / 2 - 2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            this.Children.Add(submitFrameBox);
            this.Children.Add(sliderTitle);
            this.Children.Add(submitSlider);
        }
    }

    public void Submit()
    {
        documentPage.SubmitDocument();
    }
}
