/*
 * Draws a vertical line as a BoxView of the given width, length and color, with no margin.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls
{
    public class VerticalLine : AbsoluteLayout
    {
        BoxView lineBox;

        public VerticalLine(double width, double length, Microsoft.Maui.Graphics.Color lineColor)
        {
            lineBox = new BoxView { WidthRequest = width, HeightRequest = length, BackgroundColor = lineColor };
            Margin = new Thickness(0d);
            Children.Add(lineBox);
        }
    }
}
