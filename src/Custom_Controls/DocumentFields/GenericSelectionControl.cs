/*
 * Draws a tappable selection row of document-element height: a caption, a value label beneath it,
 * a right-arrow image near the right edge, and a separator at the bottom. The constructor records
 * the caption and value, derives IsAssigned from whether the value is non-empty, builds the views,
 * then arranges them and attaches a tap recognizer that has no command yet. Callers supply the tap
 * behaviour afterwards through ControlTabAction. SetControlValue later rewrites the value text,
 * the caption size and the inner stack's position according to whether a value is present.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;

namespace ZennoRa.Custom_Controls.DocumentFields
{ 
    public class GenericSelectionControl : AbsoluteLayout
    {
        /// <summary>
        /// Created by SetupTabGesture with no Command, so taps do nothing until ControlTabAction is
        /// assigned.
        /// </summary>
        TapGestureRecognizer focusFieldRecognizer;

        //elements
        private LabelDocumentCaption elementcaptionLabel;
        private LabelDocumenValue elementValueLabel;
        private AbsoluteLayout elementStack;
        private string elementCaption, elementValue;
        private StackLayout captionStack;
        private Image checkmarkImage;
        /// <summary>
        /// X offset used for the initial placement only; SetControlValue positions the stack at x
        /// 20 instead.
        /// </summary>
        private double valueStackXCoordinate;

        public GenericSelectionControl(string caption, string value)
        {
            valueStackXCoordinate = 33;
            elementCaption = caption;
            elementValue = value;
            // Uses IsNullOrEmpty, so a whitespace-only value still counts as assigned.
            IsAssigned = !string.IsNullOrEmpty(value);

            InitializeGenericSelectionControl();
            CreateGenericSelectionControl();
        }

        /*****************************************************/
        public bool IsAssigned { get; private set; }

        /*****************************************************/
        public System.Action ControlTabAction
        {
            set
            {
                SetTabAction(value);
            }
        }

        /*****************************************************/
        private void InitializeGenericSelectionControl()
        {
            this.HeightRequest = HelperConstants.DocumentElementHeight;
            this.BackgroundColor = Colors.White;
            elementStack = new AbsoluteLayout();
            elementcaptionLabel = new LabelDocumentCaption(elementCaption);
            elementcaptionLabel.LabelHeight = 30;
            // IsAssigned is already set by the constructor at this point, so the caption size
            // matches the starting value.
            elementcaptionLabel.CaptionSize = (IsAssigned ? "Small" : "Large");

            elementValueLabel = new LabelDocumenValue(elementValue, false);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            this.checkmarkImage = new Image
            {
                Source = ImageSource.FromFile("arrowright_lightblue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                Scale = 0.9
            };

            this.captionStack = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 25
            };
        }

        /*****************************************************/
        private void CreateGenericSelectionControl()
        {
            captionStack.Children.Add(elementcaptionLabel);

            // Inside elementStack, the value label sits below the caption: 28 down on Android, 18
            // down on other platforms.
            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, (DeviceInfo.Platform == DevicePlatform.Android ? 28 : 18), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            elementStack.Children.Add(elementValueLabel);

            elementStack.Children.Add(captionStack);

            // Both branches use x 33. An assigned value places the stack at y 10 with a small
            // caption; otherwise y 15 with a large caption.
            if (IsAssigned)
            {
                this.elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                this.Children.Add(elementStack);
            }
            else
            {
                this.elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(elementStack);
            }

            DalrodexUnderline seperatorLine =
                new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            // Places the arrow 45 in from the right edge; for example, a PageWidth of 400 gives x
            // 355.
            AbsoluteLayout.SetLayoutBounds(
                checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            
            // Puts the separator on the last pixel row of the element height.
            AbsoluteLayout.SetLayoutBounds(
                    seperatorLine, new Rect(0, this.HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


            this.Children.Add(checkmarkImage);
           
            this.Children.Add(seperatorLine);


            SetupTabGesture();
        }

        /*****************************************************/
        private void SetTabAction(System.Action action)
        {
            // Replaces any earlier command. It relies on SetupTabGesture having created the
            // recognizer during construction.
            focusFieldRecognizer.Command = new Command(action);
        }

        /*****************************************************/
        private void SetupTabGesture()
        {
            focusFieldRecognizer = new TapGestureRecognizer();
            focusFieldRecognizer.NumberOfTapsRequired = 1;
            this.GestureRecognizers.Add(focusFieldRecognizer);
        }

        public void SetControlValue(string controlValue)
        {
            // Null or empty clears the value, switches to the large caption, and gives the stack a
            // fixed 100×15 box at (20, 15).
            if (string.IsNullOrEmpty(controlValue))
            {
                this.IsAssigned = false;
                this.elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 15, 100, 15));
                elementValueLabel.Text = string.Empty;
            }
            else
            {
                this.IsAssigned = true;
                this.elementcaptionLabel.CaptionSize = "Small";
                elementValueLabel.Text = controlValue;
                // A taller 35-high box starting at y 5 leaves room for both the small caption and
                // the value line.
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(20, 5, 100, 35));
            }

            // The caption text is reset to the constructor's caption on every call.
            elementcaptionLabel.Text = elementCaption;
        }
    }
}
