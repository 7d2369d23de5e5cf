using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Android.Graphics.Drawables;
using System;
using Android.Widget;
using Android.Graphics;
using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls
{
	/// <summary>
	/// Control de Edición multilínea.
	/// </summary>
	public class DalrodexEditor : Editor
	{
		static bool editorMapperAdded;
		bool sized=false;
		public double lineHeight;
        public double lineWidth;
        /// <summary>
        /// Measures Text with a new TextView's default paint, not this editor's FontSize. The width
        /// is divided by scaledDensity - 1, so 300 px at density 3 gives 150. A density of 1
        /// divides by zero. Text must not be null.
        /// </summary>
        public double GetDataLength()
        {
            float scaledDensity = Android.App.Application.Context.Resources.DisplayMetrics.ScaledDensity;
            var truc = Math.Truncate(scaledDensity);
            var size = this.FontSize;
            string data = this.Text;
            var textView = new TextView(Android.App.Application.Context);
            var paint = textView.Paint;
            Android.Graphics.Rect bounds = new Android.Graphics.Rect();
            paint.GetTextBounds(data, 0, data.Length, bounds);
            double totalWidth = bounds.Width();
            double pixelLength = totalWidth / (scaledDensity - 1);
            DataLength = pixelLength;
            return DataLength;
        }

        public DalrodexEditor(string controlId)
		{
			AutomationId = controlId;
			BackgroundColor = Colors.Transparent;

			// Caracteristicas de Editor - https://docs.microsoft.com/en-us/dotnet/maui/platform-integration/appmodel/keyboard?view=net-maui-9.0
			Keyboard = Keyboard.Create(KeyboardFlags.All);
			VerticalOptions = LayoutOptions.CenterAndExpand;
			// Registered on the shared EditorHandler mapper, so it applies to every Editor handled
			// afterwards, once. Clearing the tint as well removes the underline.
			if (!editorMapperAdded)
			EditorHandler.Mapper.AppendToMapping("DalrodexEditor", (handler, view) =>
			{
#if ANDROID
				handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);
				handler.PlatformView.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
#endif
			});
			editorMapperAdded = true;
		}

		public bool FieldIsEnabled
		{
			set 
			{
				IsEnabled = value;
				// On Android a null color restores the platform default text color.
				if (DeviceInfo.Platform == DevicePlatform.Android)
				TextColor = (value == true ? null : Colors.LightGray);
				else
				TextColor = (value == true ? Colors.Black : HelperConstants.ColorLightGray);
			}
			get { return IsEnabled; }
		}

		/// <summary>
		/// Empty on a simulator.
		/// </summary>
		public string DoneCaption { get { if (!DataStructure.IsRunningSimulator) return DalrodexResources.Action_Done_Caption; else return string.Empty; } }
		public double LineHeight{get{return lineHeight;}}
		public double DataLength { get; set; }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Only the first allocation is kept. Later resizes leave LineHeight and lineWidth
            // unchanged.
            if (!sized)
            {
                lineHeight = height;
                lineWidth = width;
                sized = true;
            }
            base.OnSizeAllocated(width, height);
        }
    }
}
