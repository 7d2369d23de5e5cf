/*
 * Builds a tappable tile: a RoundedFrameBox background, a row or column with an image and caption
 * on top of it, and transparent BoxViews over both that carry the tap gestures. The constructor
 * creates and adds the box and the description. Setting ActionShape then restyles the image and
 * the orientation, reapplies the stored ActionSize to resize the box, positions the content in
 * SetupActionLayout and rebuilds the tap boxes. Setting MainAction or SecundaryAction also
 * rebuilds the tap boxes, each time removing them and adding them back as the last children so
 * they sit above the box and the description. When IsDobbeltActionIfOnlyOne is true and the shape
 * is Circle, the circle is split into a top half for MainAction and a bottom half for
 * SecundaryAction, with a second image drawn in the lower half.
 */
namespace ZennoRa.Custom_Controls
{
    public class StartPageAction : AbsoluteLayout
    {
        /// <summary>
        /// Kept in fields so AddTapBoxs can detach the previous recognizers from the tap boxes
        /// before it rebuilds them.
        /// </summary>
        TapGestureRecognizer actionItemImageRecognizerPrimary, actionItemImageRecognizerSecundary;

        /// <summary>
        /// Transparent overlays that receive the taps; the secundary box is shown only when a
        /// circle is split into two halves.
        /// </summary>
        BoxView tapBoxPrimary, tapBoxSecundary;
        /// <summary>
        /// PageWidth minus 45; for example, a page width of 400 gives 355 for Large tiles.
        /// </summary>
        double maxActionWidth;

        StackLayout actionDescription;
        RoundedFrameBox actionBox;
        /// <summary>
        /// actionHeight stays 72 for rectangular tiles, and actionWidth follows the box width
        /// chosen by the last ActionSize.
        /// </summary>
        double actionHeight, actionWidth;
        Image actionImagePrimary, actionImageSecundary;
        /// <summary>
        /// The normal source is used by Rectangular tiles and the Large source by Circle tiles; the
        /// ActionShape setter switches between them.
        /// </summary>
        ImageSource actionImageSourcePrimary, actionImageSourcePrimaryLarge;
        LabelActionCaption actionCaption;
        Action mainPageAction, secundaryPageAction;
        /// <summary>
        /// Hold the int constants from ActionStyle and ActionShapeStyle declared at the end of the
        /// class.
        /// </summary>
        int actionSize, actionShape;
        bool isCircle, highContrastShadow, keepSelected;

        /// <summary>
        /// Size starts as Small, but the box is not resized until ActionShape or ActionSize is set,
        /// so callers are expected to set ActionShape after construction. With keepSelected a
        /// tapped tile stays dimmed as selected; start page tiles draw the high contrast shadow.
        /// </summary>
        public StartPageAction(bool isCircle = false, bool highContrastShadow = false, bool keepSelected = false, bool isStartPageAction = false)
        {
            this.highContrastShadow = highContrastShadow || isStartPageAction;
            this.keepSelected = keepSelected;

            actionSize = ActionStyle.Small;
            this.isCircle = isCircle;

            // SetupStartPageAction adds the controls that InitializeStartPageAction creates, so
            // the two calls must run in this order.
            InitializeStartPageAction();
            SetupStartPageAction();
        }

        private void InitializeStartPageAction()
        {
            actionHeight = 72;
            maxActionWidth = App.PageWidth - 45;

            // Both tap boxes start at full width and 72 high, and AddTapBoxs later resizes them to
            // the box.
            tapBoxPrimary = new BoxView { HeightRequest = actionHeight, WidthRequest = maxActionWidth, BackgroundColor = Colors.Transparent, Color = Colors.Transparent };
            tapBoxSecundary = new BoxView { HeightRequest = actionHeight, WidthRequest = maxActionWidth, BackgroundColor = Colors.Transparent, Color = Colors.Transparent };

            actionWidth = maxActionWidth;

            actionDescription = new StackLayout { Padding = new Thickness(0), Orientation = StackOrientation.Horizontal, Spacing = 5 };

            actionImagePrimary = new Image { WidthRequest = 25, HeightRequest = 25 };
            actionImageSecundary = new Image { WidthRequest = 50, HeightRequest = 50, IsVisible = false };

            actionCaption = new LabelActionCaption();
            actionCaption.VerticalTextAlignment = TextAlignment.Center;
            // The caption gets the tile width less 60; with a width of 355 that is 295.
            actionCaption.WidthRequest = actionWidth - 60;
            ActionCaption = string.Empty;

            // The box starts at full width until ActionSize resizes it, and the constructor's
            // highContrastShadow flag is passed through here.
            actionBox = new RoundedFrameBox(isCircle ? RoundedFrameBox.RoundedFrameBoxType.Circle : RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, actionWidth, actionHeight, true, highContrastShadow)
            { BoxColor = HelperConstants.ColorForegroundBlue };
        }

        private void SetupStartPageAction()
        {
            Children.Add(actionBox);
            actionDescription.Children.Add(actionImagePrimary);
            actionDescription.Children.Add(actionCaption);
            // The content starts 15 in from the left and actionHeight / 3 = 24 down.
            AbsoluteLayout.SetLayoutBounds(actionDescription, new Rect(15, (actionHeight / 3.0), AutoSize, AutoSize));
            Children.Add(actionDescription);
        }

        private void AddTapBoxs()
        {
            // Existing recognizers and boxes are removed first, so repeated calls do not stack
            // duplicate children or recognizers.
            if (actionItemImageRecognizerPrimary != null)
            {
                if (tapBoxPrimary.GestureRecognizers.Contains(actionItemImageRecognizerPrimary))
                {
                    tapBoxPrimary.GestureRecognizers.Remove(actionItemImageRecognizerPrimary);
                }
            }
            if (Children.Contains(tapBoxPrimary))
            {
                Children.Remove(tapBoxPrimary);
            }

            if (actionItemImageRecognizerSecundary != null)
            {
                if (tapBoxSecundary.GestureRecognizers.Contains(actionItemImageRecognizerSecundary))
                {
                    tapBoxSecundary.GestureRecognizers.Remove(actionItemImageRecognizerSecundary);
                }
            }
            if (Children.Contains(tapBoxSecundary))
            {
                Children.Remove(tapBoxSecundary);
            }

            // The tap boxes take the box's current requested size, so they follow whatever
            // ActionSize last set.
            double actionBoxHeight = actionBox == null ? actionHeight : actionBox.HeightRequest;
            double actionBoxWidth = actionBox == null ? actionWidth : actionBox.WidthRequest;

            // add extra tapBoxView for secundary action

            if (IsDobbeltActionIfOnlyOne && ActionShape == ActionShapeStyle.Circle)
            {
                tapBoxPrimary.WidthRequest = actionBoxWidth;
                tapBoxPrimary.HeightRequest = actionBoxHeight / 2;

                tapBoxSecundary.WidthRequest = actionBoxWidth;
                tapBoxSecundary.HeightRequest = actionBoxHeight / 2;
                tapBoxSecundary.IsVisible = true;

                Children.Add(tapBoxPrimary);
                AbsoluteLayout.SetLayoutBounds(tapBoxSecundary, new Rect(0, actionBoxHeight / 2, AutoSize, AutoSize));
                Children.Add(tapBoxSecundary);
            }
            else
            {
                tapBoxPrimary.WidthRequest = actionBoxWidth;
                tapBoxPrimary.HeightRequest = actionBoxHeight;

                // In the single case only the primary box is added, and it covers the whole tile.
                tapBoxSecundary.IsVisible = false;

                Children.Add(tapBoxPrimary);
            }

            // Each gesture is attached only when its action is non-null.
            SetupTabGesturePrimary();
            SetupTabGestureSecundary();
        }

        private void SetActionIconForSmall()
        {
            // Runs only while the description is a child. It replaces the description with a new
            // row that holds just the image, placed at x 25, so the caption is not part of it.
            if (Children.Contains(actionDescription))
            {
                Children.Remove(actionDescription);

                actionDescription = new StackLayout { Orientation = StackOrientation.Horizontal };
                actionDescription.Children.Add(actionImagePrimary);
                AbsoluteLayout.SetLayoutBounds(actionDescription, new Rect(25, (actionHeight / 3.0), AutoSize, AutoSize));
                Children.Add(actionDescription);
            }
        }

        private void SetupTabGesturePrimary()
        {
            if (mainPageAction != null)
            {
                // Clearing the recognizers drops the pair from the previous call before a fresh
                // pair is added.
                tapBoxPrimary.GestureRecognizers.Clear();

                actionItemImageRecognizerPrimary = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // A second single-tap recognizer with an empty command is added next to the real
                // one.
                TapGestureRecognizer emptyGestureHackRecognizer = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(async () => { })
                };

                // With keepSelected, the whole tile is dimmed to 0.5 before the action runs;
                // nothing in this class sets the opacity back.
                actionItemImageRecognizerPrimary.Command = new Command(() => { if (keepSelected) Opacity = 0.5; mainPageAction(); });

                tapBoxPrimary.GestureRecognizers.Add(actionItemImageRecognizerPrimary);
                tapBoxPrimary.GestureRecognizers.Add(emptyGestureHackRecognizer);
            }
        }

        private void SetupTabGestureSecundary()
        {
            if (secundaryPageAction != null)
            {
                tapBoxSecundary.GestureRecognizers.Clear();

                actionItemImageRecognizerSecundary = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                TapGestureRecognizer emptyGestureHackRecognizer = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(async () => { })
                };

                actionItemImageRecognizerSecundary.Command = new Command(() => { if (keepSelected) Opacity = 0.5; secundaryPageAction(); });

                tapBoxSecundary.GestureRecognizers.Add(actionItemImageRecognizerSecundary);
                tapBoxSecundary.GestureRecognizers.Add(emptyGestureHackRecognizer);
            }
        }

        public bool ActionCaptionRightAlignment
        {
            set
            {
                // Rebuilds the row so the caption comes before the image when right aligned, and
                // after it otherwise.
                actionDescription.Children.Clear();

                if (value)
                {
                    actionCaption.HorizontalTextAlignment = TextAlignment.End;
                    actionDescription.Children.Add(actionCaption);
                    actionDescription.Children.Add(actionImagePrimary);
                }
                else
                {
                    actionCaption.HorizontalTextAlignment = TextAlignment.Start;
                    actionDescription.Children.Add(actionImagePrimary);
                    actionDescription.Children.Add(actionCaption);
                }
            }
        }

        /// <summary>
        /// This is read only when ActionShape, MainAction or SecundaryAction is set, so it must be
        /// assigned before them.
        /// </summary>
        public bool IsDobbeltActionIfOnlyOne { get; set; }

        private void SetupActionLayout()
        {
            if (ActionShape == ActionShapeStyle.Circle)
            {
                actionBox.SetDividedColor(IsDobbeltActionIfOnlyOne);

                // The secundary image is removed first and added back only in split mode, so it
                // never appears twice.
                if (Children.Contains(actionImageSecundary))
                {
                    Children.Remove(actionImageSecundary);
                }

                if (IsDobbeltActionIfOnlyOne)
                {
                    // For an example diameter of 200, 200 / 4 - 60 = -10, which clamps to 0, so
                    // the primary content sits at the top of the circle.
                    double xposPrimary = Math.Max((HelperConstants.OneSizeCircleActionDiameter / 4) - 60, 0); ;
                    double yposPrimary = Math.Max((HelperConstants.OneSizeCircleActionDiameter / 4) - 60, 0); ;

                    // The x and y formulas are the same, so the platform check picks the same
                    // value on either platform.
                    actionDescription.Padding = new Thickness(15, DeviceInfo.Platform == DevicePlatform.iOS ? yposPrimary : xposPrimary, 0, 0);
                    actionImageSecundary.IsVisible = true;

                    // With D = 200, 3 * 50 - 30 = 120 down. xShift = 100 - 25 = 75, which centres
                    // the 50-wide image. _MainPageTemplate must already be assigned at this point.
                    double xpos = Math.Max(3 * (HelperConstants.OneSizeCircleActionDiameter / 4) - 30, 0);
                    double ypos = Math.Max(3 * (HelperConstants.OneSizeCircleActionDiameter / 4) - 30, 0);
                    double xShift = (_MainPageTemplate.OneSizeCircleActionDiameter / 2) - 25;
                    AbsoluteLayout.SetLayoutBounds(actionImageSecundary, new Rect(xShift, DeviceInfo.Platform == DevicePlatform.iOS ? ypos : xpos, AutoSize, AutoSize));
                    Children.Add(actionImageSecundary);
                }
                else
                {
                    // With D = 200 the padding is 100 - 60 = 40, which lowers the single content
                    // block toward the middle; the left padding is 15.
                    double xpos = Math.Max((HelperConstants.OneSizeCircleActionDiameter / 2) - 60, 0);
                    double ypos = Math.Max((HelperConstants.OneSizeCircleActionDiameter / 2) - 60, 0);
                    double yShift = 15;
                    actionDescription.Padding = new Thickness(yShift, DeviceInfo.Platform == DevicePlatform.iOS ? ypos : xpos, 0, 0);
                }
            }
            else
            {
                if (Children.Contains(actionImageSecundary))
                {
                    Children.Remove(actionImageSecundary);
                }

                // Rectangular tiles always draw the box undivided.
                actionBox.SetDividedColor(false);
            }
        }

        public int ActionShape
        {
            get { return actionShape; }
            set
            {
                // The value is stored first because SetupActionLayout and AddTapBoxs read
                // ActionShape.
                actionShape = value;

                switch (value)
                {
                    case ActionShapeStyle.Rectangular:
                        actionDescription.Padding = new Thickness(0);
                        actionCaption.HorizontalTextAlignment = TextAlignment.Start;
                        actionBox.IsCircle = false;
                        actionImagePrimary.Source = actionImageSourcePrimary;
                        actionImagePrimary.WidthRequest = 25;
                        actionImagePrimary.HeightRequest = 25;
                        actionDescription.Orientation = StackOrientation.Horizontal;
                        // The stored size is reapplied after IsCircle changes, so the box takes
                        // the dimensions for the new shape.
                        ActionSize = actionSize;
                        actionBox.SetCircleCornerRadius();
                        break;

                    case ActionShapeStyle.Circle:
                        actionCaption.HorizontalTextAlignment = TextAlignment.Center;
                        actionBox.IsCircle = true;
                        actionImagePrimary.Source = actionImageSourcePrimaryLarge;
                        actionImagePrimary.WidthRequest = 50;
                        actionImagePrimary.HeightRequest = 50;
                        actionImagePrimary.Aspect = Aspect.AspectFit;
                        actionDescription.Orientation = StackOrientation.Vertical;
                        // When IsCircle is true, ActionSize makes the box a square of the
                        // template's circle diameter, whatever the size.
                        ActionSize = actionSize;
                        actionBox.SetCircleCornerRadius();
                        break;
                }

                // Layout runs first, then the tap boxes, which read the box size that ActionSize
                // has just set. A value matching neither case still runs both steps.
                SetupActionLayout();
                AddTapBoxs();
            }
        }

        public int ActionSize
        {
            set
            {
                // Setting this alone does not rebuild the tap boxes; they keep their old size
                // until ActionShape or an action is set again.
                actionSize = value;

                switch (value)
                {
                    case ActionStyle.Small:
                        // Small makes a 72 by 72 square, or a circle of the template diameter.
                        // Unlike the other sizes, it does not change the caption width.
                        actionBox.WidthRequest = actionHeight;
                        actionBox.HeightRequest = actionHeight;
                        if (actionBox.IsCircle)
                        {
                            actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
                            actionBox.HeightRequest = actionBox.WidthRequest;
                        }
                        actionWidth = actionBox.WidthRequest;
                        SetActionIconForSmall();
                        break;

                    case ActionStyle.Medium:
                        // With maxActionWidth 355 this gives 355 - 72 - 15 = 268 on Android and
                        // 263 on iOS; the caption then gets 208 or 203.
                        actionBox.WidthRequest = maxActionWidth - actionHeight - (DeviceInfo.Platform == DevicePlatform.iOS ? 25 : 15);
                        actionBox.HeightRequest = actionHeight;
                        if (actionBox.IsCircle)
                        {
                            actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
                            actionBox.HeightRequest = actionBox.WidthRequest;
                        }
                        actionWidth = actionBox.WidthRequest;
                        actionCaption.WidthRequest = actionWidth - 60;
                        break;

                    case ActionStyle.Large:
                        // Large uses the full 355, and the caption gets 295.
                        actionBox.WidthRequest = maxActionWidth;
                        actionBox.HeightRequest = actionHeight;
                        if (actionBox.IsCircle)
                        {
                            actionBox.WidthRequest = _MainPageTemplate.OneSizeCircleActionDiameter;
                            actionBox.HeightRequest = actionBox.WidthRequest;
                        }
                        actionWidth = actionBox.WidthRequest;
                        actionCaption.WidthRequest = actionWidth - 60;
                        break;
                }
            }
        }

        public System.Action MainAction
        {
            get { return mainPageAction; }
            set
            {
                mainPageAction = value;
                // Assigning null skips the new recognizer, so the primary box is left without the
                // action recognizer.
                AddTapBoxs();
            }
        }

        public Color ActionBoxBorderColor
        {
            set
            {
                actionBox.FrameBorderColor = value;
            }
        }

        public System.Action SecundaryAction
        {
            get { return secundaryPageAction; }
            set
            {
                secundaryPageAction = value;
                AddTapBoxs();
            }
        }

        public ImageSource ActionImageSourcePrimary
        {
            set
            {
                actionImageSourcePrimary = value;
                // Applied at once for the rectangular look; a later ActionShape Circle replaces it
                // with the Large source.
                actionImagePrimary.Source = value;
            }
        }

        public ImageSource ActionImageSourcePrimaryLarge
        {
            set
            {
                // Only stored here; it is shown when ActionShape is set to Circle.
                actionImageSourcePrimaryLarge = value;
            }
        }

        public ImageSource ActionImageSourceSecundaryLarge
        {
            set
            {
                // The secundary image is visible only in a split circle.
                actionImageSecundary.Source = value;
            }
        }

        public string ActionCaption
        {
            set
            {
                actionCaption.Text = value;
            }
        }

        public double ActionWidth { get { return actionWidth; } }
        public double ActionHeight { get { return actionHeight; } }

        public bool BoldText
        {
            set
            {
                // Any assignment, true or false, makes the caption bold.
                actionCaption.FontAttributes = FontAttributes.Bold;
            }
        }

        /// <summary>
        /// Supplies the circle diameter used by ActionSize and by the split layout.
        /// </summary>
        public MainPageTemplate _MainPageTemplate { get; set; }

        public struct ActionShapeStyle{ public const int Rectangular = 1, Circle = 2; }

        public struct ActionStyle{ public const int Small = 1, Medium = 2, Large = 3; }
    }
}
