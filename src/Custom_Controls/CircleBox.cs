/*
 * Implements a box view whose Selected setter paints it white when true and the shared foreground
 * blue when false; Diameter and both color properties are only stored.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;

public class CircleBox : BoxView
{
    public CircleBox(double diameter)
    {
        Diameter = diameter;
    }

    public double Diameter { get; set; }

    public bool Selected
    {
        set
        {
            BackgroundColor = value ? Colors.White : HelperConstants.ColorForegroundBlue;
        }
    }

    public Color SelectedColor { get; set; }
    public Color NotSelectedColor { get; set; }
}
