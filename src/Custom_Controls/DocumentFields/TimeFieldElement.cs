using System;
using Microsoft.Maui.Layouts;
using ZennoRa;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls.DocumentFields
{
	public class TimeFieldElement : AbsoluteLayout
	{
		TapGestureRecognizer focusFieldRecognizer;
		DalrodexTimePicker timePicker;
		TimeSpan timeFieldValue;
		LabelDocumentCaption elementcaptionLabel;
		LabelDocumenValue elementValueLabel;
		AbsoluteLayout elementcaptionLayout;
		AbsoluteLayout elementStack;
		Label placeholderLabel;
		string fieldValue;
		string fieldCaption;
		Image checkmarkImage;
		Image mandatoryMarkImage;
        DalrodexUnderline seperatorLine;
        ActivityIndicator indicator;

		public TimeFieldElement(TimeSpan fieldValue, string fieldCaption)
		{
			this.timeFieldValue = fieldValue;
			this.fieldCaption = fieldCaption;
			InitializeTimeFieldElement();
			SetupTimeFieldElement();
        }

        ~TimeFieldElement()
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                timePicker.Unfocused -= TimePicker_Unfocused;
            }

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
                timePicker.PropertyChanged -= TimePicker_PropertyChanged;
			}
		}

        void InitializeTimeFieldElement()
        {
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

			elementcaptionLabel = new LabelDocumentCaption(this.fieldCaption);
			elementcaptionLabel.CaptionSize = this.IsAssigned ? "Small" : "Large";

            string fieldValueString = DataStructure.FormatTime(timeFieldValue);
            elementValueLabel = new LabelDocumenValue(fieldValueString, false);
			elementValueLabel.WidthRequest = App.PageWidth - 50;
			elementValueLabel.HeightRequest = 25;

			elementStack = new AbsoluteLayout();
			this.HeightRequest = HelperConstants.DocumentElementHeight;
			this.WidthRequest = App.PageWidth;
			this.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;

			this.timePicker = new DalrodexTimePicker
			{
				WidthRequest = App.PageWidth - 50,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
				BackgroundColor = Colors.LightGreen
			};

			if (DeviceInfo.Platform == DevicePlatform.iOS)
			{
                timePicker.Unfocused += TimePicker_Unfocused;
			}

			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
                timePicker.PropertyChanged += TimePicker_PropertyChanged;
			}

            checkmarkImage = new Image
            {
                Source = ImageSource.FromFile("checkmark_darkblue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                IsVisible = this.IsAssigned,
                Scale = 0.9
            };

            indicator = new ActivityIndicator()
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = HelperConstants.ColorProgressIndicatorBigBox,
                IsVisible = false
            };
			indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);


            placeholderLabel = new Label
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.3,
                FontSize = 17,
                FontAttributes = FontAttributes.Italic,
                WidthRequest = App.PageWidth - 70,
				HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                IsVisible = false
            };

			mandatoryMarkImage = new Image
			{
				Source = ImageSource.FromFile("mandatorymark.png"),
				WidthRequest = 20,
				HeightRequest = 20,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start,
				Opacity = 0.7,
				IsVisible = false
			};

			elementcaptionLayout = new AbsoluteLayout
			{
				Margin = new Thickness(0,0,0,0),
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Start,
				HeightRequest = 20
			};

			this.elementcaptionLayout.Children.Add(
				new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Spacing = 0,
					Margin = new Thickness(0,0,0,0),
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Start,
					HeightRequest = 20,
					Children ={ this.elementcaptionLabel, this.mandatoryMarkImage}
				}
			);
		}

		void TimePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Time")
			{
                this.elementValueLabel.Text = DataStructure.FormatTime(timePicker.Time.Value);
                this.timeFieldValue = this.timePicker.Time.Value;
            }
		}

		void SetupTimeFieldElement()
		{
            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(20,
                                                                      20,
                                                                      AutoSize,
                                                                      AutoSize));

            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 20, AutoSize, AutoSize));

            elementStack.Children.Add(elementcaptionLayout);
			elementStack.Children.Add(timePicker);
			elementStack.Children.Add(placeholderLabel);
			elementStack.Children.Add(elementValueLabel);

			if (this.IsAssigned)
			{
				this.elementcaptionLabel.CaptionSize = "Small";
			}
			else
			{
				this.elementcaptionLabel.CaptionSize = "Large";
			}

			if (this.IsAssigned)
			{
				timePicker.Time = timeFieldValue;
				this.elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33,
                                                                      8,
                                                                      AutoSize,
                                                                      AutoSize));

                this.Children.Add(elementStack);
                this.FieldIsAssigned(true);
                this.elementValueLabel.Text = DataStructure.FormatTime(this.timePicker.Time.Value);
			}
			else
			{
                timePicker.Time = timeFieldValue;
				this.elementcaptionLabel.CaptionSize = "Large";
				AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33,
																	  18,
																	  AutoSize,
																	  AutoSize));
                this.Children.Add(elementStack);
				this.FieldIsAssigned(false);
			}

			AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0,
																   this.HeightRequest - 1,
																   AutoSize,
																   AutoSize));

			this.Children.Add(seperatorLine);

            //Set gesture for tab
            SetupTabGesture(() =>
            {
				if (!this.IsAssigned)
				{
                    this.elementcaptionLabel.CaptionSize = "Small";
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(20,
                                                                                  8,
										                                          100,
							                                                      15));
				}

#if __ANDROID__
                ((ITimePickerHandler)timePicker.Handler).PlatformView.PerformClick();
#endif

				if (DeviceInfo.Platform == DevicePlatform.iOS)
				{
                    timePicker.Focus();
				}
            });
		}

        void TimePicker_Unfocused(System.Object sender, Microsoft.Maui.Controls.FocusEventArgs e)
        {
			this.elementValueLabel.Text = DataStructure.FormatTime(this.timePicker.Time.Value);
            this.timeFieldValue = this.timePicker.Time.Value;

		}

        public TimeSpan Time 
		{ 
			get 
			{
                return timeFieldValue;
            } 
		}

        public void FieldIsAssigned(bool isAssigned)
		{
			checkmarkImage.IsVisible = isAssigned;
		}

        void ClearTabGesture()
        {
			if (this.GestureRecognizers.Any())
			{
				this.GestureRecognizers.Clear();
			}
		}

        void SetupTabGesture(Action action)
        {
            //Clear the old one
            ClearTabGesture();

			focusFieldRecognizer = new TapGestureRecognizer
			{
				NumberOfTapsRequired = 1
			};

			focusFieldRecognizer.Command = new Command(() =>
			{
				action();
			});

			this.GestureRecognizers.Add(focusFieldRecognizer);
        }

        public bool IsAssigned 
		{ 
			get 
			{
                //always assigned...
                return true;
            } 
		}

		public string FieldValue 
		{ 
			set 
			{
                fieldValue = value;
            } 
			get 
			{
                return fieldValue;
            } 
		}
	}
}
