namespace ZennoRa.Custom_Controls
{
	/// <summary>
	/// Slider used both for slide-to-submit and as the track of an on/off toggle; the object passed
	/// in decides which owner gets notified.
	/// </summary>
	public class SubmitSlider : Slider
	{
		SubmitControl submitControl;
		ToggleControl toggleControl;
		const int progressMin = 50, progressMax = 950;

        Android.Widget.SeekBar slider;

        public SubmitSlider (object submitControl, float width, float height, string thumbImageFilename)
		{
			if (submitControl is SubmitControl)
			{
				this.submitControl  = submitControl as SubmitControl;
			}
			else if (submitControl is ToggleControl)
			{
				this.toggleControl = submitControl as ToggleControl;
			}

			// On Android the rest position is 4 on the 1 to 100 scale set below.
			MinimumSliderValue = DeviceInfo.Platform == DevicePlatform.Android ? 4 : 0;
			Value = MinimumSliderValue;
			
			SliderWidth = width;
			SliderHeight = height;
			ThumbImageFilename = thumbImageFilename;

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				Minimum = 1;
				Maximum = 100;
				ThumbImageSource = thumbImageFilename;

				MaximumTrackColor = Colors.Transparent;
				MinimumTrackColor = Colors.Transparent;
				HeightRequest = height;
				WidthRequest = width;
				BackgroundColor = Colors.Transparent;
				ThumbColor = Colors.Transparent;

				DragCompleted += SubmitSlider_DragCompleted;

				SetSliderValue(MinimumSliderValue);
			}
			else
			{
				WidthRequest = width;
				HeightRequest = height;
			}

			// The touch hook goes on this slider's own native view whenever it gets a handler.
			HandlerChanged += (sender, e) =>
			{
#if ANDROID
				if (Handler is not Microsoft.Maui.Handlers.SliderHandler handler)
					return;
				slider = handler.PlatformView;

				if (IsToggleControl)
				{
                    slider.Touch += (sender, e) =>
					{
						// Flips the toggle on finger lift as well as on drag completion.
						if (e.Event.Action == Android.Views.MotionEventActions.Up && IsToggleControl)
						{
							SliderToggleTouchDown = true;
						}
					};
				}
#endif
            };
        }

		void SubmitSlider_DragCompleted (object sender, EventArgs e)
		{
			if (IsToggleControl)
			{
				SliderToggleTouchDown = true;
			}
			else
			{
				SliderStopDraging = true;
			}
		}

        ~SubmitSlider()
        {
			submitControl = null;
			toggleControl = null;
        }

        /// <summary>
        /// Releasing short of Maximum snaps the thumb back to rest; only a release at exactly
        /// Maximum submits.
        /// </summary>
        public bool SliderStopDraging
		{
            set
            {
                if (Value < Maximum)
                {
					Value = MinimumSliderValue;
				}
				else if (Value == Maximum)
				{
					MaxValueReached();
				}
			}
		}

		/// <summary>
		/// Flips between Maximum and MinimumSliderValue and reports the new value to the owning
		/// toggle; requires a ToggleControl owner.
		/// </summary>
		public bool SliderToggleTouchDown
		{
			set
			{
				if (IsToggleControl)
				{
					if (Value < Maximum)
					{
						Value = DeviceInfo.Platform == DevicePlatform.iOS ? Maximum : Maximum;
					}
					else
					{
						Value = DeviceInfo.Platform == DevicePlatform.iOS ? MinimumSliderValue : MinimumSliderValue;
					}

					toggleControl.IsToggledRight(Value);
				}
			}
		}

		public float SliderHeight { get; set; }

		public float SliderWidth { get; set; }

		public string ThumbImageFilename { get; set; }

		public bool IsToggleControl { get; set; }

		public double MinimumSliderValue { get; set; }
		
		/// <summary>
		/// Only a value below Maximum resets the thumb, and it always resets to MinimumSliderValue
		/// rather than to the given value.
		/// </summary>
		public void SetSliderValue(double value)
		{
			if (value < Maximum)
			{
				Value = MinimumSliderValue;
			}
		}

		public void MaxValueReached()
		{
			if (submitControl != null)
			{
				submitControl.Submit();
			}
		}
	}
}
