/*
 * A DatePicker that adds a two-way NullableDate property and keeps it and Date in step. A "Date"
 * change is copied into NullableDate through OnPropertyChanged, and the NullableDate setter calls
 * UpdateDate. UpdateDate shows "..." while no date is held and puts the saved format back once one
 * arrives. Time queries and value writes go to an attached DalrodexDateTimePicker when one is set.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using System;
using Microsoft.Maui;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls
{
	public class DalrodexDatePicker : DatePicker
	{
		/// <summary>
		/// Static, so only the first constructor call appends the named mapping to the shared
		/// DatePickerHandler mapper.
		/// </summary>
		static bool datePickerMapperAdded;

        public static readonly BindableProperty NullableDateProperty =
         BindableProperty.Create(
         propertyName: "NullableDate",
         returnType: typeof(DateTime?),
         declaringType: typeof(DalrodexDatePicker),
         defaultValue: null,
         defaultBindingMode: BindingMode.TwoWay);

		public DalrodexDatePicker(string datePickerId, bool isDateTimePicker) : base()
		{
			AutomationId = datePickerId;
			if (!datePickerMapperAdded)
			DatePickerHandler.Mapper.AppendToMapping("DalrodexDatePickerMapper", (handler, view) =>
			{
			});
			datePickerMapperAdded = true;
		}

		public DateTime? NullableDate
		{
			get	{ return (DateTime?)GetValue(NullableDateProperty); }
			// A null value leaves the stored date as it was, but UpdateDate still runs either way.
			set
			{
				if (value != null)
					SetValue(NullableDateProperty, value);

				UpdateDate();
			}
        }

		/// <summary>
		/// Holds the Format that was in use before UpdateDate swapped in "...", so it can be put
		/// back later.
		/// </summary>
		private string localFormat;
		public string DoneCaption
		{
			get { return DalrodexResources.Action_Done_Caption; }
		}

		bool isDateTimePicker = false;
		private void SetDateTimePicker(bool isDateTimePicker)
		{

		}
		public bool IsDateTimePicker
		{
			get { return isDateTimePicker; }
			set {isDateTimePicker = value; SetDateTimePicker(value); }
		}

		public DalrodexDateTimePicker? _DateTimePicker {get; set;}
		public string GetInitTimeFromDateTime()
		{
			if (_DateTimePicker != null)
			 return _DateTimePicker.GetInitTimeFromDateTime();
			return string.Empty;
		}

		public void SetDateTimeValue(System.DateTime datetime)
		{
			if (_DateTimePicker != null)
			{
			 _DateTimePicker.SetDateTimeValue(datetime);
			}	
		}

		/// <summary>
		/// For example, with no date and Format "d", localFormat becomes "d" and the text shows
		/// "...". A later date puts "d" back and copies the value into Date.
		/// </summary>
		void UpdateDate()
		{
			if (NullableDate.HasValue)
			{
				if (localFormat != null)
				{
					Format = localFormat;
				}
				Date = NullableDate.Value;
			}
			else
			{
				localFormat = Format;
				Format = "...";
			}
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			UpdateDate();
		}

		/// <summary>
		/// This copies a user's selection into NullableDate, which lets the two-way binding carry
		/// it out.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == "Date")
				NullableDate = Date;
		}
	}
}
