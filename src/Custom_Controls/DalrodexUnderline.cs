/*
 * Draws a thin line as a sized BoxView inside an AbsoluteLayout, in a default grey or a given
 * color.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls
{
    public class DalrodexUnderline : AbsoluteLayout
    {
        BoxView lineBox;

        /// <summary>
        /// Semi-transparent grey, used only by the two-argument constructor.
        /// </summary>
        Microsoft.Maui.Graphics.Color defaultColor = Microsoft.Maui.Graphics.Color.FromRgba(170, 170, 170, 150);

        public DalrodexUnderline(double lineHeight, double lineWidth)
        {
            lineBox = new BoxView { WidthRequest = lineWidth, HeightRequest = lineHeight, BackgroundColor = defaultColor };
            Children.Add(lineBox);
        }

        /// <summary>
        /// Unlike the first constructor, this one also zeroes the margin and sizes the layout to
        /// the line height.
        /// </summary>
        public DalrodexUnderline(double lineHeight, double lineWidth, Microsoft.Maui.Graphics.Color lineColor)
        {
            lineBox = new BoxView { WidthRequest = lineWidth, HeightRequest = lineHeight, BackgroundColor = lineColor };
            Margin = new Thickness(0d);
            Children.Add(lineBox);
            HeightRequest = lineHeight;
        }

        public Microsoft.Maui.Graphics.Color LineColor
        {
            set
            {
                lineBox.BackgroundColor = value;
            }
        }

        public double LineWidth
        {
            set
            {
                lineBox.SetValue(BoxView.WidthRequestProperty, value);
            }
        }
    }
}
