using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls;

/// <summary>
/// Coloured box with rounded corners, drawn as a Border: a rectangle, a rounded rectangle, a
/// rectangle with small rounded corners or a circle, with an optional shadow. BoxColor is the
/// fill, FrameBorderColor the outline.
/// </summary>
public class RoundedFrameBox : Border
{
    public enum RoundedFrameBoxType
    {
        Rectangle,
        RoundedRectangle,
        SmallRoundedRectangle,
        Circle
    }

    readonly RoundedFrameBoxType boxType;
    bool isDivided;
    bool isTextBox;
    bool isSliderBackground;
    bool selected;

    public RoundedFrameBox(RoundedFrameBoxType boxType, double width, double height, bool haveShadow = false, bool highContrastShadow = false)
    {
        this.boxType = boxType;
        WidthRequest = width;
        HeightRequest = height;
        Padding = new Thickness(0);
        StrokeThickness = 0;
        Stroke = Colors.Transparent;
        IsCircle = boxType == RoundedFrameBoxType.Circle;

        if (haveShadow)
        {
            Shadow = new Shadow
            {
                Brush = Colors.Black,
                Offset = new Point(1, 2),
                Radius = highContrastShadow ? 6 : 4,
                Opacity = highContrastShadow ? 0.6f : 0.3f
            };
        }

        SetCircleCornerRadius();
    }

    /// <summary>
    /// A circle takes half its width as corner radius, so SetCircleCornerRadius must run again
    /// after the size or this flag changes.
    /// </summary>
    public bool IsCircle { get; set; }

    /// <summary>
    /// Sets the corners from the shape: half the width for a circle, otherwise the radius of the
    /// box type (0, 4 or 8).
    /// </summary>
    public void SetCircleCornerRadius()
    {
        double radius;
        if (IsCircle)
        {
            radius = WidthRequest > 0 ? WidthRequest / 2 : 0;
        }
        else
        {
            switch (boxType)
            {
                case RoundedFrameBoxType.RoundedRectangle:
                    radius = 8;
                    break;
                case RoundedFrameBoxType.SmallRoundedRectangle:
                    radius = 4;
                    break;
                default:
                    radius = 0;
                    break;
            }
        }

        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(radius) };
    }

    public Color BoxColor
    {
        get { return BackgroundColor; }
        set
        {
            BackgroundColor = value;
            SetDividedColor(isDivided);
        }
    }

    public Color FrameBorderColor
    {
        get { return Stroke is SolidColorBrush brush ? brush.Color : null; }
        set
        {
            Stroke = value;
            StrokeThickness = value == null || value == Colors.Transparent ? 0 : 1;
        }
    }

    /// <summary>
    /// A divided box (a circle with two actions) shows its upper half in BoxColor and its lower
    /// half a little darker; otherwise the whole box is BoxColor.
    /// </summary>
    public void SetDividedColor(bool divided)
    {
        isDivided = divided;
        if (divided && BackgroundColor != null)
        {
            var lower = BackgroundColor.WithLuminosity(BackgroundColor.GetLuminosity() * 0.85f);
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(BackgroundColor, 0f),
                new GradientStop(BackgroundColor, 0.5f),
                new GradientStop(lower, 0.5f),
                new GradientStop(lower, 1f)
            }, new Point(0, 0), new Point(0, 1));
        }
        else
        {
            ClearValue(BackgroundProperty);
        }
    }

    /// <summary>
    /// A selected box is outlined in white.
    /// </summary>
    public bool Selected
    {
        get { return selected; }
        set
        {
            selected = value;
            FrameBorderColor = value ? Colors.White : Colors.Transparent;
        }
    }

    /// <summary>
    /// The frame of a text field: a thin grey outline.
    /// </summary>
    public bool IsTextBox
    {
        get { return isTextBox; }
        set
        {
            isTextBox = value;
            FrameBorderColor = value ? Colors.LightGray : Colors.Transparent;
        }
    }

    /// <summary>
    /// The track of a slider: outlined in the border blue.
    /// </summary>
    public bool IsSliderBackground
    {
        get { return isSliderBackground; }
        set
        {
            isSliderBackground = value;
            FrameBorderColor = value ? HelperConstants.ColorForgroundBlueBorder : Colors.Transparent;
        }
    }
}
