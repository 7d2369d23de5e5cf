/*
 * Edits one DateTime with a hidden date picker, a hidden time picker and a visible label, all
 * stacked in an AbsoluteLayout. GiveFocus opens the native date dialog by clicking its Android
 * view. On Android, when the date picker loses focus, the time dialog opens. Each Time change then
 * rebuilds pickerDateTime from both pickers, refreshes the label through FormatDateTime and raises
 * DateTimeChangedHandler. pickerDateTime is the shared state that every setter and handler writes.
 * initDateTime and allowGetInitDate are set by GiveFocus(DateTime) and read by the date picker
 * through GetInitTimeFromDateTime.
 */
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Microsoft.Maui.Controls;
using System;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using ZennoRa.Pages;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics;
using ZennoRa.Resx;


namespace ZennoRa.Custom_Controls
{
	public class DalrodexDateTimePicker : AbsoluteLayout
	{
		TapGestureRecognizer dateTimeTapRecognizer;
		DalrodexDatePicker datePicker;
		DalrodexTimePicker timePicker;
		/// <summary>
		/// This is the first label text, from value.ToString(). FormatDateTime replaces it in the
		/// same constructor.
		/// </summary>
		string pickerDateTimeValueString;
		LabelDocumenValue elementValueLabel;

		string placeHolderString;
		double pickerWidth;
		double pickerHeight;
		System.DateTime pickerDateTime;
		/// <summary>
		/// Only GiveFocus(DateTime) sets this. Until then it stays default(DateTime).
		/// </summary>
		System.DateTime initDateTime;
		/// <summary>
		/// A one-shot flag. GiveFocus(DateTime) sets it, and the next GetInitTimeFromDateTime call
		/// clears it.
		/// </summary>
		bool allowGetInitDate;

		bool headerFieldType;
		string pickerDateTimeId;

		public event EventHandler<DateTimeChangedEventArgs> DateTimeChangedHandler;

		public event EventHandler<DateTimeUnfocusedEventArgs> DateTimeUnfocusedHandler;

		public void HandleDateTimeChanged(object sender, DateTimeChangedEventArgs e)
		{
			DateTimeChangedHandler?.Invoke(this, e);
		}

		public void HandlerDateTimeUnfocused(object sender, DateTimeUnfocusedEventArgs e)
		{
			DateTimeUnfocusedHandler?.Invoke(this, e);
		}

		public DalrodexDateTimePicker(double width, double height, System.DateTime value, bool forHeaderField, string dateTimePickerId)
		{
			this.pickerDateTimeId = dateTimePickerId;
			this.headerFieldType = forHeaderField;
			this.pickerDateTime = value;
			this.pickerDateTimeValueString = value.ToString();
			this.pickerWidth = width;
			this.pickerHeight = height;
			// Must run before CreateDalrodexDateTimePicker, which positions and adds the controls
			// built here.
			InitializeDalrodexDateTimePicker();
			CreateDalrodexDateTimePicker();
		}

		/// <summary>
		/// Detaches the picker event handlers, using the same method references that were attached.
		/// </summary>
		~DalrodexDateTimePicker()
		{
			if (datePicker != null)
			{
				datePicker.Unfocused -= DatePicker_Unfocused;
				datePicker.DateSelected -= DatePicker_DateSelected;
			}
			if (timePicker != null)
				timePicker.Unfocused -= TimePicker_Unfocused;
		}

        /// <summary>
        /// Stays false until the date picker loses focus on Android. Because of that, the Time
        /// assignment during construction is ignored by the Time handler and raises no change
        /// event.
        /// </summary>
        bool allowTimePickerValue;
        void InitializeDalrodexDateTimePicker()
		{
		 WidthRequest = pickerWidth;
		 HeightRequest = pickerHeight;
		 elementValueLabel = new LabelDocumenValue(pickerDateTimeValueString, headerFieldType)
		 {
			WidthRequest = pickerWidth,
		    HeightRequest = pickerHeight,
			VerticalTextAlignment = (headerFieldType == true ? Microsoft.Maui.TextAlignment.Center : Microsoft.Maui.TextAlignment.Start)
		};
		
		// Passing this as _DateTimePicker lets the date picker forward GetInitTimeFromDateTime and
		// SetDateTimeValue back to this control.
		datePicker = new DalrodexDatePicker(this.pickerDateTimeId, true)
		{
			WidthRequest = pickerWidth,
			HeightRequest = pickerHeight,

			NullableDate = null,
			Format = "d",

			HorizontalOptions = LayoutOptions.FillAndExpand,
			IsVisible = false,

			IsDateTimePicker = true,

			_DateTimePicker = this,
		};
		datePicker.Unfocused += DatePicker_Unfocused;

		timePicker = new DalrodexTimePicker()
		{
			WidthRequest = pickerWidth,
			HeightRequest = pickerHeight,

			NullableTime = null,


			HorizontalOptions = LayoutOptions.FillAndExpand,
			IsVisible = false
		};
		timePicker.Unfocused += TimePicker_Unfocused;
		timePicker.PropertyChanged += (sender, e) =>
		{
			if (e.PropertyName == "Time")
			{
				if (allowTimePickerValue)
				{
                    // Takes year, month and day from the date picker and hours, minutes and
                    // seconds from the time picker. Date.Value and Time.Value require both pickers
                    // to hold a value.
                    pickerDateTime = new System.DateTime(datePicker.Date.Value.Year, datePicker.Date.Value.Month, datePicker.Date.Value.Day,
						timePicker.Time.Value.Hours, timePicker.Time.Value.Minutes, timePicker.Time.Value.Seconds);
					FormatDateTime();

					DateTimeChangedEventArgs dateTimeEvent = new DateTimeChangedEventArgs();
					dateTimeEvent.DateTimeChanged = true;
					HandleDateTimeChanged(this, dateTimeEvent);
				}
			}
		};

		var maxDateTime = (datePicker.MaximumDate).ToString();
		 
		// Seeds both pickers from the constructor value. allowTimePickerValue is still false here,
		// so no change event is raised.
		datePicker.Date = pickerDateTime;
		timePicker.Time = new System.TimeSpan(pickerDateTime.Hour, pickerDateTime.Minute, pickerDateTime.Second);
		FormatDateTime();

		// The command opens the native date dialog in the same way GiveFocus does.
		dateTimeTapRecognizer = new TapGestureRecognizer
		{
		NumberOfTapsRequired = 1,
		Command = new Command(() => 
		{
			((datePicker.Handler as IDatePickerHandler).PlatformView as Android.Views.View).PerformClick();

			// No se necesita  limpiar el control del Time, no tiene enlace con el dataBinding
		})
		};
		}
		/// <summary>
		/// If DataStructure.DateTimeDatatypeContainData reports no data, the label shows
		/// placeHolderString in italic at 0.7 opacity; otherwise it shows
		/// DataStructure.FormatDateTime of the value. During construction placeHolderString is
		/// still null, so an empty value leaves the label blank until PlaceholderString fills it.
		/// </summary>
		public void FormatDateTime()
		{
			if (!DataStructure.DateTimeDatatypeContainData(pickerDateTime))
			{
				elementValueLabel.Text = placeHolderString;
				elementValueLabel.FontAttributes = FontAttributes.Italic;
               elementValueLabel.Opacity = 0.7;
			}
			else
			{
				if (headerFieldType)
				{
					elementValueLabel.FontAttributes = FontAttributes.Bold;
				}
                elementValueLabel.Opacity = 1;
				elementValueLabel.FontAttributes = FontAttributes.None;
                elementValueLabel.Opacity = 1;
                string pickerDateTimeString = DataStructure.FormatDateTime(pickerDateTime);

				elementValueLabel.Text = pickerDateTimeString;
			}
		}

		private void CreateDalrodexDateTimePicker()
		{
			AbsoluteLayout.SetLayoutBounds(datePicker, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutBounds(timePicker, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

			this.Children.Add(datePicker);
			this.Children.Add(timePicker);
			this.Children.Add(elementValueLabel);
		}

		/// <summary>
		/// Restores initDateTime and raises a change, but updates neither picker.
		/// </summary>
		public void SetToInitDateTimeValue()
		{
			 pickerDateTime = initDateTime;
			FormatDateTime();
			DateTimeChangedEventArgs dateTimeEvent = new DateTimeChangedEventArgs();
			dateTimeEvent.DateTimeChanged = true;
			HandleDateTimeChanged(this, dateTimeEvent);
		}

		/// <summary>
		/// Updates the value and the label and raises a change, but unlike the NullableDateTime
		/// setter it does not move the pickers.
		/// </summary>
		public void SetDateTimeValue(System.DateTime datetime)
        {
            pickerDateTime = datetime;
            FormatDateTime();
            DateTimeChangedEventArgs dateTimeEvent = new DateTimeChangedEventArgs();
            dateTimeEvent.DateTimeChanged = true;
            HandleDateTimeChanged(this, dateTimeEvent);
		}

        public void SetDateTimeUnfocused(System.DateTime datetime)
        {
            DateTimeUnfocusedEventArgs dateTimeEvent = new DateTimeUnfocusedEventArgs();
            dateTimeEvent.DateTimeUnfocused = true;
			dateTimeEvent.DateTimeValue = datetime;
            HandlerDateTimeUnfocused(this, dateTimeEvent);
        }

        /// <summary>
        /// Returns hour and minute without zero padding, so 9:05 gives "9,5". Later calls return an
        /// empty string until GiveFocus(DateTime) sets the flag again.
        /// </summary>
        public string GetInitTimeFromDateTime()
		{
			if (allowGetInitDate)
			{
				allowGetInitDate = false;
				string strHour = (this.initDateTime.Hour).ToString();
				string strMinute = this.initDateTime.Minute.ToString();
				string initDateTime = strHour + "," + strMinute;
				return initDateTime;
			}
			else
				return string.Empty;
		}

		#region Event Handlers
		/// <summary>
		/// On Android, closing the date dialog opens the time dialog, which makes choosing a value
		/// a two-step flow. Time changes are accepted from this point on.
		/// </summary>
		private void DatePicker_Unfocused(object sender, FocusEventArgs e)
		{
			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
			   ((timePicker.Handler as ITimePickerHandler)?.PlatformView as Android.Views.View)?.PerformClick();
				 allowTimePickerValue = true;
				// Este código es para que siempre despliegue con los valores Inciales
				// cuando no se inician en Cero
				timePicker.Time = new System.TimeSpan(this.initDateTime.Hour, this.initDateTime.Minute, 1);
				timePicker.Time = new System.TimeSpan(this.initDateTime.Hour, this.initDateTime.Minute, 0);
            }
			else if (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS")
			{
				// On iOS no time dialog is chained; the current value is reported through
				// DateTimeUnfocusedHandler instead.
				SetDateTimeUnfocused(NullableDateTime);
			}
        }

        /// <summary>
        /// Acts only on iOS, where it reports the current value as unfocused.
        /// </summary>
        private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
			if (DeviceInfo.Platform == DevicePlatform.iOS)
			{
				SetDateTimeUnfocused(NullableDateTime);
				var dp = sender as DalrodexDatePicker;
				if (dp != null)
				{
					var d = dp.Date.ToString();
				}
			}
        }

        /// <summary>
        /// Runs on every platform whatever allowTimePickerValue holds, rebuilding the value from
        /// both pickers and raising a change.
        /// </summary>
        private void TimePicker_Unfocused(object sender, FocusEventArgs e)
		{
			pickerDateTime = new System.DateTime(datePicker.Date.Value.Year, datePicker.Date.Value.Month, datePicker.Date.Value.Day,
						timePicker.Time.Value.Hours, timePicker.Time.Value.Minutes, timePicker.Time.Value.Seconds);
			FormatDateTime();
			DateTimeChangedEventArgs dateTimeEvent = new DateTimeChangedEventArgs();
			dateTimeEvent.DateTimeChanged = true;
			HandleDateTimeChanged(this, dateTimeEvent);
		}
        #endregion

		/// <summary>
		/// A value at or past DataStructure.MaxDateTime is replaced in the pickers by the current
		/// time before the dialog opens. The null-conditional chain does nothing when there is no
		/// handler or no Android view.
		/// </summary>
		public void GiveFocus()
		{
			if (pickerDateTime >= DataStructure.MaxDateTime)
			{
				var dt = System.DateTime.Now;
                datePicker.Date = dt;
				timePicker.Time = new System.TimeSpan(dt.Hour, dt.Minute, dt.Second);
			}
			((datePicker.Handler as IDatePickerHandler)?.PlatformView as Android.Views.View)?.PerformClick();
		}

		/// <summary>
		/// Records the start value and sets the one-shot flag. iOS always seeds the pickers with
		/// it; other platforms seed them only when the current value is at or past MaxDateTime.
		/// </summary>
		public void GiveFocus(System.DateTime initDateTime)
		{
			this.initDateTime = initDateTime;
			allowGetInitDate = true;
			if (DeviceInfo.Platform == DevicePlatform.iOS || pickerDateTime >= DataStructure.MaxDateTime)
			{
				datePicker.Date = initDateTime;
				timePicker.Time = new System.TimeSpan(initDateTime.Hour, initDateTime.Minute, initDateTime.Second);
			}
			((datePicker.Handler as IDatePickerHandler)?.PlatformView as Android.Views.View)?.PerformClick();
		}


		/// <summary>
		/// The label is written only while it is empty, so a value already shown stays.
		/// FormatDateTime still uses the stored string later.
		/// </summary>
		public string PlaceholderString
		{
			get { return placeHolderString; }
			set 
			{ 
				placeHolderString = value;
				if (string.IsNullOrEmpty(elementValueLabel.Text))
				{
                   elementValueLabel.Text = value;
                   elementValueLabel.FontAttributes = FontAttributes.Italic;
                   elementValueLabel.Opacity = 0.7;
                }
			}
		}


		/// <summary>
		/// The setter raises no change event itself. Once allowTimePickerValue is set, though, the
		/// Time assignment goes through the Time handler, which can raise one.
		/// </summary>
		public System.DateTime NullableDateTime
		{
			get
			{
				return pickerDateTime;
			}
			set
			{
				pickerDateTime = value;
				datePicker.Date = pickerDateTime;
				timePicker.Time = new System.TimeSpan(pickerDateTime.Hour, pickerDateTime.Minute, pickerDateTime.Second);
				FormatDateTime();
			}
		}
	}
}
