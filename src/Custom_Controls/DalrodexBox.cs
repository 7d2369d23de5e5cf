/*
 * Provides a bordered box with centred text. DalrodexBox stacks a Frame, which supplies the
 * border, background, corner radius and optional shadow, under a same-sized Label at the top-left
 * of an absolute layout. It also creates two RoundedBoxView instances, whose colours the
 * FrameColor and BoxColor getters return; the setters copy each colour onto the frame as well.
 */
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls
{
    public class RoundedBoxView : BoxView
    {
        /// <summary>
        /// Stores only whether corners should be rounded; the flag is read back through
        /// HaveRoundedCorners.
        /// </summary>
        public RoundedBoxView(bool haveRoundedCorners = false)
        {
            roundedCorners = haveRoundedCorners;
        }

        public bool HaveRoundedCorners
        {
            get
            {
                return roundedCorners;
            }
        }

        private bool roundedCorners;
    }

    /// <summary>
    /// Dalrodex Box
    /// </summary>
    public class DalrodexBox : AbsoluteLayout
    {
        public DalrodexBox(double borderWidth, double width, double height, bool roundedCorner = false)
        {
            roundedCorners = roundedCorner;

            outerBox = new RoundedBoxView(roundedCorner)
            {
                WidthRequest = width,
                HeightRequest = height,
                BackgroundColor = Color.FromRgba(11, 64, 112, 120)
            };

            // The inner box is smaller by the border on each side: width 100 with border 2 gives
            // 96.
            innerBox = new RoundedBoxView(roundedCorner)
            {
                WidthRequest = width - 2 * borderWidth,
                HeightRequest = height - 2 * borderWidth,
                BackgroundColor = Colors.White
            };

            // Corner radius is 8 when rounded and 0 otherwise; the RoundedCorners setter applies
            // the same rule later.
            shadowFrame = new Microsoft.Maui.Controls.Frame()
            {
                WidthRequest = width,
                HeightRequest = height,
                BorderColor = Color.FromRgba(11, 64, 112, 120),
                BackgroundColor = Colors.White,
                CornerRadius = roundedCorners ? 8 : 0,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0)
            };

            boxLabel = new Microsoft.Maui.Controls.Label
            {
                WidthRequest = width ,
                HeightRequest = height,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Both children sit at the origin at their requested size, so the label covers the
            // whole frame and centres its text in it.
            AbsoluteLayout.SetLayoutBounds(shadowFrame, new Rect(0, 0, AutoSize, AutoSize));
            AbsoluteLayout.SetLayoutBounds(boxLabel, new Rect(0, 0, AutoSize, AutoSize));

            Children.Add(shadowFrame);
            Children.Add(boxLabel);
        }

        /// <summary>
        /// The shadow flag is read and written directly on the frame.
        /// </summary>
        public bool HaveShadow { get { return shadowFrame.HasShadow; } set { shadowFrame.HasShadow = value; } }

        public Color FrameColor { get { return outerBox.BackgroundColor; } 
            set {
                    outerBox.BackgroundColor = value;
                    shadowFrame.BorderColor = value;
            } 
        }

        public Color BoxColor { get { return innerBox.BackgroundColor; } 
            set {
                innerBox.BackgroundColor = value;
                shadowFrame.BackgroundColor = value;
            }
        }

        public string BoxLabelText
        {
            get { return boxLabel.Text; }
            set {
                boxLabel.Text = value;
            }
        }

        /// <summary>
        /// Write-only: the font size can be set but not read back.
        /// </summary>
        public double BoxLabelFontSize { set { boxLabel.FontSize = value; } }

        public bool RoundedCorners
        {
            set
            {
                roundedCorners = value;
                shadowFrame.CornerRadius = roundedCorners ? 8 : 0;
            }
            get
            {
                return roundedCorners;
            }
        }

        private RoundedBoxView outerBox;
        private RoundedBoxView innerBox;
        private Label boxLabel;
        private Microsoft.Maui.Controls.Frame shadowFrame;

        private bool roundedCorners;
    }
}
