/*
 * Big, bold, centered header entry whose font size steps one point at a time between 12 and 26. It
 * starts at the maximum, so FontSizeChange begins at zero and turns negative as DecreaseFontSize
 * shrinks the text.
 */
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls;

public class EntryHeaderValue : DoneEntry
{
    #region Statics ***
    private const double maxFontSize = 26;
    #endregion

    #region Instance fields ***
    private double minFontSize = 12;
    #endregion

    #region Constructor ***
    public EntryHeaderValue() : base("EntryHeaderValue")
    {
        this.FontSize = maxFontSize;
        this.FontAttributes = FontAttributes.Bold;
        this.TextColor = HelperConstants.ColorTextBoxBig;
        this.HorizontalOptions = LayoutOptions.Center;
        this.HorizontalTextAlignment = TextAlignment.Center;
        this.BackgroundColor = Colors.Transparent;
        // This keyboard is not Numeric, so MyKeyboard leaves numeric mode off.
        this.MyKeyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence);

        this.VerticalTextAlignment = TextAlignment.Center;
    }

    #endregion

    #region Public methods and properties ***
    /// <summary>
    /// Hides the inherited DoneCaption with an identical expression.
    /// </summary>
    public string DoneCaption => DataStructure.IsRunningSimulator ? string.Empty : DalrodexResources.Action_Done_Caption;

    public double FontSizeChange
    {
        get
        {
            // For example, at 23 points this returns -3.
            return this.FontSize - maxFontSize;
        }
    }

    public void IncreaseFontSize()
    {
        if (this.FontSize < maxFontSize)
            this.FontSize = this.FontSize + 1;
    }

    public void DecreaseFontSize()
    {
        if (this.FontSize > minFontSize)
            this.FontSize = this.FontSize - 1;
    }

    #endregion
}
