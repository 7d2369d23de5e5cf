/*
 * Builds a bar button from a round colored box with an icon centered on it, a small notification
 * badge in its top-right corner, and a caption label stacked below. Selection swaps the icon
 * between the selected and not-selected sources and passes the state on to the box. Async methods
 * pulse the button or the icon, and two of them swap the icon after a delay. A shared flag lets
 * SetNotActivatedActionImage cancel a pending swap and restore the not-selected icon.
 */
using System;
namespace ZennoRa.Custom_Controls
{
	public class MainBarAction: StackLayout
    {
        /// <summary>
        /// SetNotActivatedActionImage clears this flag, and FlipImage and ScaleImageDownAndUp set
        /// it. Those two check it after their delay to decide whether to continue.
        /// </summary>
        bool allowRunAnimation = true;
        public MainBarAction(ImageSource actionImageSelected, ImageSource actionImageNotSelected, bool haveShadow = true, bool haveHighContrastShadow = true)
        {
            this.haveShadow = haveShadow;
            this.haveHighContrastShadow = haveHighContrastShadow;
            sourceSelected = actionImageSelected;
            sourceNotSelected = actionImageNotSelected;
            InitializeMainBarAction();
            SetupMainBarAction();
        }

        TapGestureRecognizer actionItemImageRecognizer;

        RoundedFrameBox actionButton;

        Image actionImage;

        ImageSource sourceSelected;
        ImageSource sourceNotSelected;

        AbsoluteLayout buttonLayout;

        Label actionCaption;

        bool isSelected;

        double actionButtonHeight;

        Image notificationImage;

        bool haveShadow;
        bool haveHighContrastShadow;

        Action mainBarAction;

        private void InitializeMainBarAction()
        {
            buttonLayout = new AbsoluteLayout();
            buttonLayout.HorizontalOptions = LayoutOptions.Center;

            var appProportion = App.PageHeight / App.PageWidth;

            // This is the width and height of the circular box, and the positions of the icon and
            // the badge below are worked out from it.
            actionButtonHeight = 60;
            actionButton = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, actionButtonHeight,
                actionButtonHeight, haveShadow, haveHighContrastShadow);
            actionButton.BoxColor = HelperConstants.ColorForegroundBlue;

            this.Spacing = 5;
            this.Orientation = StackOrientation.Vertical;

            actionImage = new Image();

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    actionImage.HeightRequest = 25;
                    actionImage.Source = sourceNotSelected;
                    break;
                case Device.Android:
                    // The icon ends up 25 high on both platforms, since 60 minus 35 is 25 on
                    // Android.
                    actionImage.HeightRequest = actionButtonHeight - 35;
                    actionImage.WidthRequest = actionButtonHeight - 35;
                    actionImage.VerticalOptions = LayoutOptions.Center;
                    actionImage.HorizontalOptions = LayoutOptions.Center;
                    actionImage.Source = sourceNotSelected;
                    break;
            }

            actionCaption = new Label();
            actionCaption.TextColor = HelperConstants.ColorMainActionTextColor;
            actionCaption.FontSize = 14;
            actionCaption.HorizontalTextAlignment = TextAlignment.Center;
            actionCaption.Text = "  ";

            notificationImage = new Image
            {
                WidthRequest = 15,
                HeightRequest = 15,
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                IsVisible = false,
                Source = ImageSource.FromFile("newdocumentsaredownloaded.png")
            };

            // This runs last because the Selected setter uses both actionButton and actionImage,
            // which must already exist. It also gives the icon its not-selected source.
            Selected = false;
        }

        private void SetupMainBarAction()
        {
            buttonLayout.Children.Add(actionButton);

            // With the 60-high button and the 25-high icon: (60 - 25) / 2 + 1 = 18.5. The -1 below
            // then places the icon at 17.5, 17.5, which centers it in the circle.
            var spaceBetween = ((actionButtonHeight - actionImage.HeightRequest) / 2) + 1;
            AbsoluteLayout.SetLayoutBounds(actionImage, new Rect(spaceBetween - 1, spaceBetween + (DeviceInfo.Platform == DevicePlatform.iOS ? -1: -1), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The 15-wide badge sits at x = 60 - 15 = 45 and y = 4, so its right edge meets the
            // right edge of the button.
            AbsoluteLayout.SetLayoutBounds(notificationImage, new Rect(actionButtonHeight - 15, 4, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            buttonLayout.Children.Add(actionImage);
            // Added after the icon, so the badge is drawn on top of it.
            buttonLayout.Children.Add(notificationImage);

            this.Children.Add(buttonLayout);
            this.Children.Add(actionCaption);
        }

        private void SetupTabGesture(Action action)
        {
            //Sets up the tab gesture for Tab trigger
            actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            actionItemImageRecognizer.Command = new Command(action);
            this.GestureRecognizers.Add(actionItemImageRecognizer);
        }

        public async Task AnimateActionImage()
        {
            // Scales the whole button layout, so the box, icon and badge pulse together while the
            // caption stays the same size.
            await buttonLayout.ScaleTo(1.30, 400);
            
            await Task.Delay(200);

            await buttonLayout.ScaleTo(1, 400);        
        }

        public async Task SetNotActivatedActionImage()
        {
            allowRunAnimation = false;

            // Stops any running icon animation and undoes the 180-degree turn left by FlipImage.
            // The ScaleTo then brings the scale back to 1 in case a shrink was cut off.
            actionImage.CancelAnimations();
            actionImage.RotationY = 0;
            await actionImage.ScaleTo(1, 100);
            actionImage.Source = sourceNotSelected;        
        }

        public async Task FlipImage(ImageSource newImage)
        {
            allowRunAnimation = true;

            // If SetNotActivatedActionImage is called during this delay, it clears the flag and
            // the flip never starts.
            await Task.Delay(500);

            if (allowRunAnimation)
            {
                await actionImage.RotateYTo(90, 700, Easing.Linear);

                // Checked again so that a cancellation during the first half-turn keeps the old
                // image. The second half-turn leaves the icon at 180 degrees until something
                // resets it.
                if (allowRunAnimation)
                {
                    actionImage.Source = newImage;

                    await actionImage.RotateYTo(180, 700, Easing.Linear);
                }
            }
        }
        
        public async Task ScaleImageDownAndUp(ImageSource newImage)
        {
            allowRunAnimation = true;

            await Task.Delay(500);

            // The flag is only checked once here. If nothing cancels during the delay, the shrink,
            // swap and grow all run to the end.
            if (allowRunAnimation)
            {
                await actionImage.ScaleTo(0, 400);

                actionImage.Source = newImage;

                await actionImage.ScaleTo(1, 400);
            }
        }

        public async Task AnimateQuickImageAction()
        {
            if(actionImage != null)
            {
                await actionImage.ScaleTo(1.3, 400);

                await Task.Delay(200);

                await actionImage.ScaleTo(1, 400);
            }
        }

        public bool NotificationVisible
        {
            set
            {
                notificationImage.IsVisible = value;
            }
        }

        public string ActionCaption
        {
            set
            {
                actionCaption.Text = value;
            }
        }

        public bool Selected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;

                actionButton.Selected = value;
                // Only the icon changes here. The box gets the same state through its own Selected
                // property.
                actionImage.Source = (value) ? sourceSelected : sourceNotSelected; 
            }
        }

        public Action MainAction
        {
            get
            {
                return mainBarAction;
            }
            set
            {
                // Stored so the getter can return it. The tap itself runs the action through the
                // Command built in SetupTabGesture.
                mainBarAction = value;

                SetupTabGesture(value);
            }
        }

        public Color MainActionColor
        {
            set
            {
                actionButton.BoxColor = value;
            }
        }
    }
}
