/*
 * Bold, centered address label with a placeholder mode and stepwise font resizing. Setting
 * TextValue to null or empty shows the stored placeholder in faded blue italics and keeps
 * TextValue empty. Any other value shows in bold at full opacity. The font size moves one point
 * per call between 12 and 23 until StopChanging freezes it.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;


public class LabelAddressValue : Label
{
    #region Instance fields ***

    private const double maxFontSize = 23;
    private double minFontSize = 12;

    private string textValue;

    private bool allowChanging = true;
    private string placeholderString;
    #endregion

    #region Constructor ***

    public LabelAddressValue(string placeholderString) : base()
    {
        this.placeholderString = placeholderString;

        this.FontSize = maxFontSize;
        this.TextColor = HelperConstants.ColorTextBoxBig;
        this.BackgroundColor = Colors.Transparent;
        this.HorizontalTextAlignment = TextAlignment.Center;
        this.FontAttributes = FontAttributes.Bold;
    }
    #endregion

    #region Public methods and properties ***

    public void IncreaseFontSize()
    {
        if (allowChanging && this.FontSize < maxFontSize)
            this.FontSize = this.FontSize + 1;
    }

    public void DecreaseFontSize()
    {
        if (allowChanging && this.FontSize > minFontSize)
            this.FontSize = this.FontSize - 1;
    }

    public string TextValue
    {
        get
        {
            return this.textValue;
        }
        set
        {   
            // Every new value re-enables resizing, so StopChanging lasts only until the next text
            // is assigned.
            allowChanging = true;

            if (string.IsNullOrEmpty(value))
            {
                this.Opacity = 0.7;
                this.TextColor = HelperConstants.ColorForegroundBlue;
                this.FontAttributes = FontAttributes.Italic;

                this.Text = placeholderString;
                // Text holds the placeholder while textValue stays empty, so the getter never
                // returns the placeholder.
                this.textValue = string.Empty;
            }

            else
            {
                this.Opacity = 1;
                this.TextColor = HelperConstants.ColorTextBoxBig;
                this.FontAttributes = FontAttributes.Bold;

                this.Text = value;
                this.textValue = value;
            }
        }
    }

    public void StopChanging()
    {
        allowChanging = false;
    }
    #endregion
}
