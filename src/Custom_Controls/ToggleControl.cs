/*
 * Builds an on/off toggle from a white rounded frame with a SubmitSlider placed on it at 4,2. The
 * frame is 8 wider and 4 taller, which leaves that margin on each side. The slider is created as a
 * toggle, so drags, touches and, on iOS, taps on a transparent overlay flip it between 0 and 10.
 * Each new value goes back through IsToggledRight to the function passed to the constructor.
 */
namespace ZennoRa.Custom_Controls
{
	public class ToggleControl : AbsoluteLayout
	{
		SubmitSlider submitSlider;
		RoundedFrameBox submitFrameBox;
		BoxView tapBoxView;

		float toggleWidth, toggleHeight;

		Func<double, bool> toggleFunc;

		public ToggleControl(float width, float height, Func<double, bool> f)
		{
			toggleFunc = f;

			toggleWidth = width;
			toggleHeight = height;

			InitialiazeToggleControl();
			SetupToggleControl();
		}

		public void SetToMinimum()
		{
			// Because 1 is below the slider's Maximum of 10, the slider resets to its
			// MinimumSliderValue of 0.
			submitSlider.SetSliderValue(1);
		}

		private void InitialiazeToggleControl()
		{
			// The initializer runs after the SubmitSlider constructor, so these values replace its
			// Android range of 1 to 100.
			submitSlider = new SubmitSlider(this, toggleWidth, toggleHeight, "thumpslidertoggleimage.png")
							{ Minimum = 0, Maximum = 10, Value = 0, IsToggleControl = true, MinimumSliderValue = 0 };

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				submitFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, toggleWidth + 8, toggleHeight + 4, true)
													{ BoxColor = Colors.White, IsSliderBackground = true };
			}
			else
			{
				submitFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, toggleWidth + 8, toggleHeight + 4, true)
													{ BoxColor = Colors.White, IsTextBox = true };
			}

			tapBoxView = new BoxView { WidthRequest = toggleWidth, HeightRequest = toggleHeight, BackgroundColor = Colors.Transparent };

			TapGestureRecognizer tapGestureRecognizerHelpDynamic = new TapGestureRecognizer()
			{				
				Command = new Command(async () => submitSlider.SliderToggleTouchDown = true),
				NumberOfTapsRequired = 1
			};
			
			tapBoxView.GestureRecognizers.Add(tapGestureRecognizerHelpDynamic);			
		}

		private void SetupToggleControl()
		{
			Children.Add(submitFrameBox);
			AbsoluteLayout.SetLayoutBounds(submitSlider, new Rect(4, 2, AutoSize, AutoSize));
			Children.Add(submitSlider);
			
			if (DeviceInfo.Platform == DevicePlatform.iOS)
			{
				AbsoluteLayout.SetLayoutBounds(tapBoxView, new Rect(4, 2, AutoSize, AutoSize));
				Children.Add(tapBoxView);
			}
		}

		public void IsToggledRight(double toggleValue)
		{
			// The bool returned by the function is discarded.
			toggleFunc(toggleValue);
		}
    }
}
