using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Text.Method;
using Android.Widget;
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using System;

namespace ZennoRa.Custom_Controls;

/// <summary>
/// Entry with numeric-key filtering, sign toggling and separator cleanup on Android, plus
/// text-width measurement.
/// </summary>
public class DoneEntry : Entry
{
    #region Instance fields ***
    private bool validateInput;
    private Microsoft.Maui.Graphics.Color textColor;
    private static bool entryMapperAdded;

    #endregion

    #region Constructor ***
    public DoneEntry(string fieldName = "")
    {
        // Starts true so typed text is cleaned up; only SetTextNoDelimiterValidate turns it off,
        // for one change.
        validateInput = true;

        AutomationId = fieldName;

        textColor = Colors.Black;

        PlaceholderColor = DeviceInfo.Platform == DevicePlatform.iOS ? Colors.LightGray : Colors.LightGray;

        // The mapping is appended once to the shared EntryHandler mapper, so every Entry runs it;
        // the DoneEntry check limits the key filter to DoneEntry fields and reads each one's own
        // settings.
        if (!entryMapperAdded)
        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("MyEntryMapper", (handler, view) =>
        {
#if ANDROID
            EditText platformEntry = handler.PlatformView;

            if (platformEntry is not null)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                if (view is DoneEntry entry)
                {
                    // The minus key is allowed only when negative numbers are enabled; both comma
                    // and dot are accepted, and the TextChanged handler settles the separator.
                    if (entry.IsNumericKeyboard && entry.NegativeNumberEnabled)
                        platformEntry.KeyListener = DigitsKeyListener.GetInstance("1234567890,.-");
                    else if (entry.IsNumericKeyboard)
                        platformEntry.KeyListener = DigitsKeyListener.GetInstance("1234567890,.");

                    if (!entry.IsNumericKeyboard)
                        platformEntry.Gravity = Android.Views.GravityFlags.CenterVertical;

                    // Reads the alignment of the DoneEntry being mapped.
                    if (entry.HorizontalTextAlignment == TextAlignment.Center)
                        platformEntry.Gravity = Android.Views.GravityFlags.CenterHorizontal;
                }

                // Fjerne underlinen på Entry-feltene:
                platformEntry.Background = null;
                platformEntry.SetBackgroundColor(Android.Graphics.Color.Transparent);
                platformEntry.BackgroundTintList = ColorStateList.ValueOf(Colors.Transparent.ToAndroid());
#pragma warning restore CS0618 // Type or member is obsolete
            }
#endif
        });
        entryMapperAdded = true;

        this.IsNumericKeyboard = false;

        this.TextColor = Colors.Black;
        this.BackgroundColor = Colors.Transparent;

        if (DeviceInfo.Platform == DevicePlatform.Android)
            this.TextChanged += DoneEntry_TextChanged;
    }

    #endregion

    #region Public methods and properties ***

    /// <summary>
    /// Adds or removes a leading minus; on an empty field it inserts just "-" so the user can type
    /// the digits after it.
    /// </summary>
    public void ToggleOperationalSign()
    {
        if (IsNumericKeyboard)
        {
            if (string.IsNullOrEmpty(this.Text))
            {
                this.Text = "-";
            }
            else if (this.Text.Length > 0)
            {
                if (this.Text[0] == '-')
                {
                    this.Text = this.Text.Remove(0, 1);
                }
                else
                {
                    this.Text = "-" + this.Text;
                }
            }
        }
    }

    /// <summary>
    /// Sets text without the separator cleanup; the flag goes back to true in the next TextChanged
    /// call.
    /// </summary>
    public void SetTextNoDelimiterValidate(string value)
    {
        validateInput = false;

        Text = value;
    }

    ~DoneEntry()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
            this.TextChanged -= DoneEntry_TextChanged;
    }

    private void DoneEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (IsNumericKeyboard && validateInput)
        {
            DoneEntry doneEntry = (DoneEntry)sender;

            if (doneEntry != null)
            {
                // Rewriting happens only when the text contains the thousand separator; then every
                // comma and dot becomes the decimal separator, e.g. "12,5" turns into "12.5" when
                // the decimal separator is ".".
                if (doneEntry.Text != null && doneEntry.Text.Contains(DataStructure.ThousandSeparator))
                {
                    string value = doneEntry.Text.Replace(",", DataStructure.DecimalSeparator);
                    value = value.Replace(".", DataStructure.DecimalSeparator);

                    // Setting Text fires TextChanged again; by then the thousand separator is
                    // usually gone, so nothing more is replaced.
                    doneEntry.Text = value;
                }
            }
        }
        // Reset on every change, so a skipped validation covers only one text update.
        validateInput = true;
    }

    public double GetDataLength()
    {
        Android.Content.Context context = Android.App.Application.Context;

        float scaledDensity = context.Resources.DisplayMetrics.ScaledDensity;

        var trunc = Math.Truncate(scaledDensity);

        double fontSize = this.FontSize;

        string textValue = this.Text ?? string.Empty;

        Android.Graphics.Rect stringSize = new Android.Graphics.Rect();

        TextView textView = new TextView(context);

        Android.Text.TextPaint paint = textView.Paint;

        // A null Text is measured as empty.
        paint.GetTextBounds(textValue, 0, textValue.Length, stringSize);

        // The pixel width is divided by the scaled density.
        double textWidth = stringSize.Width() / scaledDensity;

        DataLength = textWidth;

        return DataLength;
    }

    public double DataLength { get; set; }

    public bool NegativeNumberEnabled { get; set; }

    /// <summary>
    /// Empty when running in the simulator, so no done caption shows there.
    /// </summary>
    public string DoneCaption => DataStructure.IsRunningSimulator ? string.Empty : DalrodexResources.Action_Done_Caption;

    public bool FieldIsEnabled
    {
        get
        {
            return this.IsEnabled;
        }
        set
        {
            this.IsEnabled = value;

            if (DeviceInfo.Platform == DevicePlatform.Android)
                TextColor = value ? null : Colors.Black;
        }

    }

    public Microsoft.Maui.Keyboard MyKeyboard
    {
        get
        {
            return base.Keyboard;
        }
        set
        {
            // Setting Numeric turns numeric mode on, but no other keyboard ever turns it off.
            if (value == Microsoft.Maui.Keyboard.Numeric)
                this.IsNumericKeyboard = true;

            base.Keyboard = value;
        }
    }

    public bool IsNumericKeyboard { get; set; }

    #endregion
}
