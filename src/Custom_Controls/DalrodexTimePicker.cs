/*
 * A TimePicker that can hold no time: NullableTime mirrors Time, and null shows "..." in place of
 * the format.
 */
using ZennoRa.Resx;
using System;
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls
{
    public class DalrodexTimePicker : TimePicker
    {
        private string localFormat;

        /// <summary>
        /// Declared as TimeSpan? with a null default and read back as TimeSpan?, so null stands for
        /// no time chosen.
        /// </summary>
        public static readonly BindableProperty NullableTimeProperty = BindableProperty.Create(
            propertyName: "NullableTime",
            returnType: typeof(TimeSpan?),
            declaringType: typeof(DalrodexTimePicker),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => ((DalrodexTimePicker)bindable).UpdateTime());

        public DalrodexTimePicker()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // Follows the device setting, using a 24-hour or a 12-hour pattern.
                Format = DataStructure.IsDeviceTimeFormat24() ? "HH:mm" : "hh:mm tt";
            }
        }

        public TimeSpan? NullableTime
        {
            get
            {
                return (TimeSpan?)GetValue(NullableTimeProperty);
            }

            set
            {
                SetValue(NullableTimeProperty, value);
            }
        }

        public string DoneCaption
        {
            get
            {
                return DalrodexResources.Action_Done_Caption;
            }
        }

        /// <summary>
        /// A null value saves the current Format and shows "..." instead. A non-null value restores
        /// the saved format and applies the time.
        /// </summary>
        void UpdateTime()
        {
            if (NullableTime != null)
            {
                if (localFormat != null)
                {
                    Format = localFormat;
                }

                // Setting Time triggers OnPropertyChanged("Time"), which writes the same value
                // back. propertyChanged fires only on a change, so this does not loop.
                Time = NullableTime.Value;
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
            UpdateTime();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Picking a time updates NullableTime through the two-way binding, which also restores
            // the format after a null state.
            if (propertyName == "Time")
            {
                NullableTime = Time;
            }
        }
    }
}
