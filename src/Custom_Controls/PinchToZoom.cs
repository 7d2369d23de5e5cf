/*
 * Zooms and pans the view's Content through pinch, double-tap and pan recognizers attached to the
 * wrapper on every platform. currentScale holds the accumulated zoom, and xOffset and yOffset hold
 * the translation committed when a gesture ends, which the next gesture starts from. A double-tap
 * toggles between the reset view and a 2.5 zoom at the tap point. Pinch measures its offsets
 * against the Content size and limits scale only from below, at 1.
 */
using System;

namespace ZennoRa.Custom_Controls
{
    public class PinchToZoom : ContentView
    {
        double xOffset;
        double yOffset;
        double currentScale = 1;
        double startScale = 1;

        public PinchToZoom()
        {
            var pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture);

            var doubleTapGesture = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 2
            };
            doubleTapGesture.Tapped += OnTap;
            GestureRecognizers.Add(doubleTapGesture);

            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGesture);
        }

        void OnTap(object sender, TappedEventArgs e)
        {
            // A double-tap undoes any zoom above 1; otherwise it zooms to 2.5.
            if (Content.Scale > 1)
            {
                Content.Scale = 1;
                Content.TranslationX = 0;
                Content.TranslationY = 0;

                xOffset = 0;
                yOffset = 0;

                this.AnchorX = 0.5;
                this.AnchorY = 0.5;
                this.currentScale = 1;
            }
            else
            {
                var tapCoordinates = e.GetPosition(null);
                // GetPosition(null) gives the tap point relative to the window; if it is null, (0,
                // 0) is used and no translation is applied. A tap at (120, 80) gives translation
                // (-120, -80) with a top-left anchor.
                var xCoord = -1 * (tapCoordinates ?? new Microsoft.Maui.Graphics.Point(0, 0)).X;
                var yCoord = -1 * (tapCoordinates ?? new Microsoft.Maui.Graphics.Point(0, 0)).Y;

                Content.Scale = 2.5;
                this.currentScale = 2.5;
                Content.AnchorX = 0;
                Content.AnchorY = 0;
                Content.TranslationX = xCoord;
                Content.TranslationY = yCoord;

                xOffset = xCoord;
                yOffset = yCoord;
            }
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                startScale = Content.Scale;
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }

            if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the last update, weighted by the scale at pinch
                // start: from 1, an update of 1.2 gives 1.2.
                currentScale += (e.Scale - 1) * startScale;
                currentScale = Math.Max(1, currentScale);

                double renderedX = Content.X + xOffset;
                double deltaX = renderedX / Width;
                // When Content is as wide as the wrapper, this equals 1 / startScale.
                double deltaWidth = Width / (Content.Width * startScale);
                double xOffsetVal = (e.ScaleOrigin.X - deltaX) * deltaWidth;
                double renderedY = Content.Y + yOffset;
                double deltaY = renderedY / Height;
                double deltaHeight = Height / (Content.Height * startScale);
                double yOffsetVal = (e.ScaleOrigin.Y - deltaY) * deltaHeight;
                var targetX = xOffset - xOffsetVal * Content.Width * (currentScale - startScale);
                var targetY = yOffset - yOffsetVal * Content.Height * (currentScale - startScale);

                // Translation is kept between minus the overflow and 0: Content 200 wide at scale
                // 2.5 allows -300 to 0.
                Content.TranslationX = Math.Clamp(targetX, -Content.Width * (currentScale - 1), 0);
                Content.TranslationY = Math.Clamp(targetY, -Content.Height * (currentScale - 1), 0);

                Content.Scale = currentScale;
            }

            if (e.Status == GestureStatus.Completed)
            {
                // Commits the final translation as the base for the next gesture.
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
            }
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    {
                        // The overflow is the scaled width beyond the unscaled width, used here as
                        // a negative limit.
                        double transX = -Math.Abs(Content.Width * Content.Scale - Content.Width);
                        // Drag distance is applied as is, and translation stays
                        // between minus the overflow and 0.
                        double convertedTransX = Math.Min(0, xOffset + e.TotalX);
                        double transY = -Math.Abs(Content.Height * Content.Scale - Content.Height);
                        double convertedTransY = Math.Min(0, yOffset + e.TotalY);

                        Content.TranslationX = Math.Max(convertedTransX, transX);
                        Content.TranslationY = Math.Max(convertedTransY, transY);
                    }
                    break;
                case GestureStatus.Completed:
                    xOffset = Content.TranslationX;
                    yOffset = Content.TranslationY;
                    break;
            }
        }
    }
}
