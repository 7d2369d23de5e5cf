
/*
 * Draws a horizontal gray line with a text label centered on it. A second, invisible-to-the-user
 * label is added first so its text width can be measured. Once a positive width is assigned to
 * LabelWith, the separator lays itself out once: it hides the measuring label, places the
 * underline at y=12 and centers the visible label, whose background covers the line behind the
 * text.
 */
namespace ZennoRa.Custom_Controls
{
    public class SeperatorLineLabel : Label {
        SeperatorLineWithText seperatorContainer;
        double paddingWidth;
        double labelWith;
        public SeperatorLineLabel (string text, SeperatorLineWithText container) {
            paddingWidth = 10;
			seperatorContainer = container;
            HorizontalTextAlignment = TextAlignment.Center;
            Padding = new Thickness(paddingWidth, 0, paddingWidth, 0);
			BackgroundColor = HelperConstants.ColorBackgroundColor;
			Text = text;
            TextColor = Colors.Black;
		}

        public double LabelWith
        {
            get { return labelWith; }
            set {
                // The stored width includes both side paddings, so text 80 wide becomes 100.
                labelWith = value + 2 * paddingWidth;
                seperatorContainer.SetupSeperatorLine (labelWith);
            }
        }
	}

    public class SeperatorLineWithText : AbsoluteLayout
    {
        SeperatorLineLabel seperatorTextLabel;
        SeperatorLineLabel seperatorTextLabel2;
		double lineWidth;
		bool isSetupDone;
		public SeperatorLineWithText(string text, double width)
        {
            HeightRequest = 20;
            seperatorTextLabel = new SeperatorLineLabel( text, this);
			seperatorTextLabel2 = new SeperatorLineLabel( text, this);

			//Add text label to find text width
			Children.Add (seperatorTextLabel2);

			lineWidth = width;

			// labelWith is still 0 here, so this call does nothing and layout waits for a later
			// positive width.
			SetupSeperatorLine (seperatorTextLabel2.LabelWith);
		}

		public void SetupSeperatorLine(double labelWidth) {
			// isSetupDone makes the layout run at most once, and widths of zero or less are
			// ignored.
			if (!isSetupDone && labelWidth > 0) {
				isSetupDone = true;
				seperatorTextLabel2.IsVisible = false;
				DalrodexUnderline underline = new DalrodexUnderline(1, lineWidth, Colors.Gray);
				AbsoluteLayout.SetLayoutBounds(underline, new Rect(0, 12, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				Microsoft.Maui.Controls.AbsoluteLayout.SetLayoutBounds(seperatorTextLabel, new Rect((lineWidth/2 - labelWidth/2), 0, labelWidth, 20));
				Children.Add(underline);
				Children.Add(seperatorTextLabel);
			}
		}
    }
}
