/*
 * Shows a light-gray strip, 30 high, with a warning icon, a single-line message truncated at the
 * tail, and an underline. It can expand or collapse itself with a height animation. The
 * constructor builds the icon, label and underline, then stacks the icon and text and places them.
 * Setters let callers change the tap action, background colour, text and icon after creation.
 * InformationFieldIsVisible runs the show or hide animation.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class InformationFieldElement : AbsoluteLayout
    {
        private TapGestureRecognizer attentionTapGestureRecognizer;
        private Image attentionImage;
        private Label attentionTextLabel;
        private Expense documentExpense;
        private DalrodexUnderline underLine;

        public InformationFieldElement(Expense documentExpense, string textMessage)
        {
            this.documentExpense = documentExpense;
            InitializeAttentionLogFieldElement(textMessage);
            CreateAttentionLogFieldElement();
        }

        private void InitializeAttentionLogFieldElement(string textMessage)
        {
            this.BackgroundColor = Colors.LightGray;
            this.HeightRequest = 30;
            this.WidthRequest = App.PageWidth;
            underLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            attentionImage = new Image
            {
                Source = ImageSource.FromFile("warning.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                HeightRequest = 20,
                WidthRequest = 20
            };

            // The width PageWidth - 55 leaves room for the 20-pixel left offset, the 20-pixel icon
            // and the 5-pixel spacing, with 10 pixels to spare on the right.
            attentionTextLabel = new Label
            {
                HeightRequest = 20,
                VerticalTextAlignment = TextAlignment.Center,
                Text =textMessage,
                FontSize = 14,
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.TailTruncation,
                WidthRequest = App.PageWidth - 55
            };
        }

        private void CreateAttentionLogFieldElement()
        {
            StackLayout attentionTextStack =
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 5,
                    Children = { attentionImage, attentionTextLabel }
                };

            AbsoluteLayout.SetLayoutBounds(attentionTextStack, new Rect(20, 5, AutoSize, AutoSize));
            // The underline is placed at y = HeightRequest, which is 30 here, the bottom edge of
            // the strip.
            AbsoluteLayout.SetLayoutBounds(underLine, new Rect(0, HeightRequest, AutoSize, AutoSize));

            this.Children.Add(attentionTextStack);
            this.Children.Add(underLine);
        }

        public System.Action FieldClickAction
        {
            set
            {
                // Clearing first means repeated assignments replace the tap action instead of
                // stacking several recognizers.
                this.GestureRecognizers.Clear();

                attentionTapGestureRecognizer = new TapGestureRecognizer();
                attentionTapGestureRecognizer.NumberOfTapsRequired = 1;
                attentionTapGestureRecognizer.Command = new Command(value);
                this.GestureRecognizers.Add(attentionTapGestureRecognizer);
            }
        }

        public Color InformationBackgroundColor
        {
            set { BackgroundColor = value; }
        }

        public string InformationText
        {
            set { attentionTextLabel.Text = value; }
        }

        public ImageSource InformationImageSource
        {
            set { attentionImage.Source = value; }
        }

        public bool InformationFieldIsVisible
        {

            set
            {
                if (value)
                {
                    this.IsVisible = true;
                    // Height grows from 0 to 30. The icon, text and underline stay hidden until d
                    // equals exactly 30, so they appear only once the strip is fully open.
                    Animation attLogAnimation = new Animation(d =>
                    {
                        this.HeightRequest = d;
                        attentionImage.IsVisible = d == 30;
                        attentionTextLabel.IsVisible = d == 30;
                        underLine.IsVisible = d == 30;
                    }, 0, 30);

                    // Runs for 200 ms at a 16 ms frame rate with linear easing.
                    attLogAnimation.Commit(this, "ToggleAttentionLog", 16, 200, Easing.Linear, null, null);
                }
                else
                {
                    // Shrinks the height from 30 to 0 without changing the children's visibility.
                    Animation attLogAnimation = new Animation(d =>
                    {
                        this.HeightRequest = d;
                    }, 30, 0);

                    attLogAnimation.Commit(this, "ToggleAttentionLog", 16, 200, Easing.Linear, null, null);
                    // IsVisible is set as soon as the animation has been started, not when it
                    // ends.
                    this.IsVisible = false;
                }
            }
        }
    }
}
