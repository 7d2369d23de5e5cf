/*
 * Fixed-size key for a numeric pad, built around either a centered image or a bold text label. The
 * image variant sizes the image to half the key height in both directions and centers it. The text
 * variant fills the whole key with a centered label.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;

#region NumericKeyButton ***

public class NumericKeyButton : AbsoluteLayout
{
    private Label labelString;
    private Image imageKey;

    public NumericKeyButton(ImageSource imageKeySource, double keyWidth, double keyHeigh)
    {
        // Width comes from the height, so the image stays square even on wide keys.
        double imageKeyWidth = keyHeigh / 2;
        double imageKeyHeight = keyHeigh / 2;

        // For example, a 60 by 40 key gives a 20 by 20 image at left 20 and top 10.
        double imageKeyLeftMargin = keyWidth / 2 - imageKeyWidth / 2;
        double imageKeyTopMargin = keyHeigh / 2 - imageKeyHeight / 2;

        this.imageKey = new Image
        {
            Source = imageKeySource,
            WidthRequest = imageKeyWidth,
            HeightRequest = imageKeyHeight,
        };


        this.WidthRequest = keyWidth;
        this.HeightRequest = keyHeigh;

        AbsoluteLayout.SetLayoutBounds(this.imageKey, new Rect(imageKeyLeftMargin, imageKeyTopMargin, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        this.Children.Add(this.imageKey);
    }

    public NumericKeyButton(string labelString, double keyWidth, double keyHeigh)
    {
        this.labelString = new Label
        {
            Text = labelString,
            WidthRequest = keyWidth,
            HeightRequest = keyHeigh,
            BackgroundColor = Colors.Transparent,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        this.WidthRequest = keyWidth;
        this.HeightRequest = keyHeigh;

        this.Children.Add(this.labelString);
    }
}

#endregion
