/*
 * Single-line value label that truncates its tail and can measure its own text width on Android.
 * Header values get size 19, centered text and the big text-box color. Other values use 17 on
 * Android or 16 elsewhere, start-aligned and black.
 */
using Android.App;
using Android.Graphics;
using Android.Widget;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using System;

namespace ZennoRa.Custom_Controls;


public class LabelDocumenValue : Label
{
    private static bool labelMapperAdded;

    #region Constructor ***

    public LabelDocumenValue(string value, bool forHeaderValue = false): base()
    {
        // The header case overrides this on the next step, so only non-header labels keep 17 or
        // 16.
        this.FontSize = DeviceInfo.Platform == DevicePlatform.Android ? 17 : 16;

        if (forHeaderValue)
            this.FontSize = 19;

        this.Text = value;
        this.TextColor = forHeaderValue ? HelperConstants.ColorTextBoxBig : Colors.Black;
        this.VerticalTextAlignment = TextAlignment.Center;
        this.HorizontalTextAlignment = forHeaderValue ? TextAlignment.Center : TextAlignment.Start;
        this.BackgroundColor = Colors.Transparent;
        this.LineBreakMode = LineBreakMode.TailTruncation;

        // Appends an empty mapping to the shared LabelHandler mapper once.
        if (!labelMapperAdded)
        Microsoft.Maui.Handlers.LabelHandler.Mapper.AppendToMapping("MyLabelMappingHandler", (handler, view) => 
        {
        });
        // The static flag is shared by all instances, so only the first constructor call appends
        // the mapping.
        labelMapperAdded = true;
    }
    #endregion

    #region Public methods and properties ***

    /// <summary>
    /// Same measurement as DoneEntry but DataLength is not set; a null Text throws.
    /// </summary>
    public double GetDataLength()
    {
        Android.Content.Context context = Android.App.Application.Context;

        float scaledDensity = context.Resources.DisplayMetrics.ScaledDensity;

        var trunc = Math.Truncate(scaledDensity);

        double fontSize = this.FontSize;

        string textValue = this.Text;

        Android.Graphics.Rect stringSize = new Android.Graphics.Rect();

        // A new TextView supplies its default paint for the measurement, not this label's font
        // settings.
        TextView textView = new TextView(context);

        Android.Text.TextPaint paint = textView.Paint;

        // GetTextBounds fills stringSize with the tight pixel bounds of the whole string.
        paint.GetTextBounds(textValue, 0, textValue.Length, stringSize);

        // For example, 84 pixels at scaled density 2.1 gives 40.
        double textWidth = stringSize.Width() / scaledDensity;

        return textWidth;
    }

    public double DataLength { get; set; }
    #endregion
}
