/*
 * Zooms and pans an image by changing its Scale, Anchor and Translation properties. On iOS the
 * constructor wires pinch and pan recognizers to OnPinchUpdated and OnPanUpdated. On Android the
 * host feeds raw touch events to the Android methods: AndroidStart first, then AndroidPinchUpdate
 * or AndroidPanUpdate, then AndroidCompleted. Both paths share _currentScale and the committed
 * translation in _lastTransX and _lastTransY; each gesture starts from these values and writes
 * them back when it ends. Pan and pinch keep translation between minus the scaled overflow and 0,
 * and any re-measure resets everything.
 */
using System;
using Microsoft.Maui.Devices;

namespace ZennoRa.Custom_Controls
{
    public class PinchImage : Image
    {
        /// <summary>
        /// Accumulated zoom factor built up by pinch updates and assigned to Scale; ResetView sets
        /// it back to 1.
        /// </summary>
        double _currentScale;
        double _startPinchScale;
        /// <summary>
        /// Translation committed at the end of the last gesture; each new pan or pinch computes its
        /// offsets from these values.
        /// </summary>
        double _lastTransX;
        double _lastTransY;
        double _panStartX;
        double _panStartY;
        /// <summary>
        /// Android pinch offsets, fixed on the first update of a pinch and reused until
        /// AndroidCompleted clears the pinch flag.
        /// </summary>
        double _pinchStartX;
        double _pinchStartY;
        /// <summary>
        /// While set, a double-tap zoom is in progress and Android pan and pinch updates are
        /// ignored; AndroidCompleted and TouchCoordinates clear it.
        /// </summary>
        bool _clickZoomActive;
        bool _pinchZoomActive;

        public PinchImage()
        {
            // Only iOS gets gesture recognizers; on other platforms zoom and pan happen only
            // through the public Android methods.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                var pinchGesture = new PinchGestureRecognizer();
                pinchGesture.PinchUpdated += OnPinchUpdated;
                GestureRecognizers.Add(pinchGesture);

                var panGesture = new PanGestureRecognizer();
                panGesture.PanUpdated += OnPanUpdated;
                GestureRecognizers.Add(panGesture);
            }

            ResetView();
        }

        public void ResetView()
        {
            TranslationY = 0;
            TranslationX = 0;
            Scale = 1;
            // Returns to a centred anchor so Scale 1 lays out normally; zooming switches to a
            // top-left anchor.
            AnchorX = 0.5;
            AnchorY = 0.5;

            _currentScale = 1;
            _lastTransX = 0;
            _lastTransY = 0;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // Every measure pass discards the zoom and pan state, so any re-layout returns the
            // image to its unzoomed view.
            ResetView();

            return base.OnMeasure(widthConstraint, heightConstraint);
        }

        void OnTapped(object sender, EventArgs e)
        {
            if (Scale != 1)
            {
                ResetView();
            }
            else
            {
                Scale = 2.5;
            }
        }

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    {
                        // The lower limit is minus the overflow: with Width 300 and Scale 2 it is
                        // -300. The drag distance is multiplied by Scale, so with _lastTransX -100
                        // and TotalX 50 the result is 0, which stays 0.
                        double transX = -Math.Abs(Width * Scale - Width);
                        double convertedTransX = Math.Min(0, _lastTransX + e.TotalX * Scale);
                        double transY = -Math.Abs(Height * Scale - Height);
                        double convertedTransY = Math.Min(0, _lastTransY + e.TotalY * Scale);

                        TranslationX = Math.Max(convertedTransX, transX);
                        TranslationY = Math.Max(convertedTransY, transY);
                    }
                    break;
                case GestureStatus.Completed:
                    // Commits where the pan ended so the next pan continues from there.
                    _lastTransX = TranslationX;
                    _lastTransY = TranslationY;
                    break;
            }
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // Remembers the scale at pinch start, because each update's increment is weighted
                // by it.
                _startPinchScale = Scale;
                AnchorX = 0;
                AnchorY = 0;
            }

            if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the previous update, so (e.Scale - 1) is added,
                // weighted by the starting scale: from 1, an update of 1.1 gives 1.1. Only a lower
                // limit of 1 is applied here.
                _currentScale += (e.Scale - 1) * _startPinchScale;
                _currentScale = Math.Max(1, _currentScale);

                double renderedX = X + _lastTransX;
                double deltaX = renderedX / Width;
                double deltaWidth = Width / (Width * _startPinchScale);
                // ScaleOrigin is a 0 to 1 fraction of the view. The offset is that fraction minus
                // the rendered position, divided by the starting scale, since deltaWidth reduces
                // to 1 / _startPinchScale.
                double xOffset = (e.ScaleOrigin.X - deltaX) * deltaWidth;
                double renderedY = Y + _lastTransY;
                double deltaY = renderedY / Height;
                double deltaHeight = Height / (Height * _startPinchScale);
                double yOffset = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

                // Translation shifts left in proportion to the growth since pinch start. With
                // Width 200, X 0, no prior translation, start scale 1, origin 0.5 and current
                // scale 1.5, xOffset is 0.5 and the target is -50, which lies inside the range
                // -100 to 0.
                var targetX = _lastTransX - xOffset * Width * (_currentScale - _startPinchScale);
                var targetY = _lastTransY - yOffset * Height * (_currentScale - _startPinchScale);

                TranslationX = Clamp(targetX, -Width * (_currentScale - 1), 0);
                TranslationY = Clamp(targetY, -Height * (_currentScale - 1), 0);

                // Scale is set after the translation, from the accumulated value that was already
                // limited to at least 1.
                Scale = _currentScale;
            }

            if (e.Status == GestureStatus.Completed)
            {
                _lastTransX = TranslationX;
                _lastTransY = TranslationY;
            }
        }

        /*****
         * ANDROID ZOOM AND SINGLE TAP
         */
        public void AndroidStart(double xCoor, double yCoor)
        {
            // Raw coordinates are divided by App.PageDensity and negated, the same way
            // AndroidPanUpdate converts them, so their difference is the drag distance.
            xCoor = -1 * (xCoor / App.PageDensity);
            yCoor = -1 * (yCoor / App.PageDensity);

            _startPinchScale = this.Scale;

            // A double-tap zoom has already set a top-left anchor, so the anchor is left as is.
            if (!_clickZoomActive)
            {
                this.AnchorX = 0;
                this.AnchorY = 0;
            }
            _panStartX = xCoor;
            _panStartY = yCoor;
        }

        public void AndroidCompleted(double xCoor, double yCoor)
        {
            // In either case the current translation becomes the base for the next gesture, and
            // both flags are then cleared so pan and pinch work again.
            if (_pinchZoomActive)
            {
                _lastTransX = TranslationX;
                _lastTransY = TranslationY;
            }
            else
            {
                _lastTransX = TranslationX;
                _lastTransY = TranslationY;
            }

            _pinchZoomActive = false;
            _clickZoomActive = false;
        }

        public async Task AndroidDoubleTouch(double xCoor, double yCoor)
        {
            xCoor = -1 * (xCoor / App.PageDensity);
            yCoor = -1 * (yCoor / App.PageDensity);
            // Setting the flag blocks Android pan and pinch until AndroidCompleted or
            // TouchCoordinates clears it.
            _clickZoomActive = true;

            if (this.Scale != 1)
            {
                ResetView();
            }
            else
            {
                // Zooms to 2.5 with a top-left anchor and moves by minus the tap point: a tap at
                // pixel 300 with density 3 gives TranslationX -100.
                this.Scale = 2.5;
                _currentScale = 2.5;
                this.AnchorX = 0;
                this.AnchorY = 0;
                this.TranslationY = yCoor;
                this.TranslationX = xCoor;
                _lastTransX = xCoor;
                _lastTransY = yCoor;
            }
        }

        public async Task AndroidPanUpdate(double xCoor, double yCoor)
        {
            // Pans only when zoomed in and when no pinch or double-tap zoom is in progress.
            if (this.Scale > 1 && !_pinchZoomActive && !_clickZoomActive)
            {
                xCoor = -1 * (xCoor / App.PageDensity);
                yCoor = -1 * (yCoor / App.PageDensity);

                // Both values were negated, so this gives the current point minus the start point,
                // in density-scaled units.
                double deltaY = _panStartY - yCoor;
                double deltaX = _panStartX - xCoor;

                // The lower limit here is the overflow, the same as in the iOS pan.
                this.TranslationX = Math.Max(Math.Min(0, _lastTransX + deltaX), -this.Width * (this.Scale - 1));
                this.TranslationY = Math.Max(Math.Min(0, _lastTransY + deltaY), -this.Height * (this.Scale - 1));
            }
        }

        public async Task AndroidPinchUpdate(double xPoint, double yPoint, double scale)
        {
            if (!_clickZoomActive)
            {
                xPoint /= App.PageDensity;
                yPoint /= App.PageDensity;

                _currentScale += (scale - 1) * _startPinchScale;
                // Android zoom is held between 1 and 4.
                _currentScale = Math.Max(1, Math.Min(4, _currentScale));

                var renderedX = (this.X + _lastTransX);
                var deltaX = renderedX / Width;
                var deltaWidth = Width / (Width * _startPinchScale);

                var xOffset = ((xPoint) - deltaX) * deltaWidth;
                var renderedY = (this.Y + _lastTransY);
                var deltaY = renderedY / Height;
                var deltaHeight = Height / (Height * _startPinchScale);

                var yOffset = ((yPoint) - deltaY) * deltaHeight;

                if (!_pinchZoomActive)
                {
                    // On the first update of a pinch the offsets are made non-positive and kept
                    // for later updates: an xOffset of 30 becomes -30, and at scale 2 TranslationX
                    // is -30.
                    _pinchStartX = xOffset > 0 ? -1 * xOffset : xOffset;
                    _pinchStartY = yOffset > 0 ? -1 * yOffset : yOffset;
                }

                _pinchZoomActive = true;

                this.TranslationX = _pinchStartX * (_currentScale - 1);
                this.TranslationY = _pinchStartY * (_currentScale - 1);

                this.Scale = _currentScale;
            }
        }

        public async Task TouchCoordinates(double xCoor, double yCoor)
        {
            // Waits 200 ms, then applies the point only if the double-tap flag is still set; the
            // coordinates are negated but not divided by App.PageDensity.
            await Task.Delay(200);
            if (_clickZoomActive)
            {
                this.TranslationX = -1 * xCoor;
                this.TranslationY = -1 * yCoor;
                this.AnchorX = 0;
                this.AnchorY = 0;

                _clickZoomActive = false;
            }
        }

        private double Clamp(double val, double minVal, double maxVal)
        {
            // Returns minVal below the range and maxVal above it; callers pass a range from minus
            // the overflow to 0.
            if (val.CompareTo(minVal) < 0)
                return minVal;
            else if (val.CompareTo(maxVal) > 0)
                return maxVal;
            else
                return val;
        }

        /*****
        * iOS ZOOM AND SINGLE TAP
        */
        public async Task DoubleTouch(double xCoor, double yCoor)
        {
            // Same steps as AndroidDoubleTouch: toggles between the reset view and a 2.5 zoom at
            // the tap point.
            xCoor = -1 * (xCoor / App.PageDensity);
            yCoor = -1 * (yCoor / App.PageDensity);
            _clickZoomActive = true;

            if (this.Scale != 1)
            {
                ResetView();
            }
            else
            {
                this.Scale = 2.5;
                _currentScale = 2.5;
                this.AnchorX = 0;
                this.AnchorY = 0;
                this.TranslationY = yCoor;
                this.TranslationX = xCoor;
                _lastTransX = xCoor;
                _lastTransY = yCoor;
            }
        }
    }
}
