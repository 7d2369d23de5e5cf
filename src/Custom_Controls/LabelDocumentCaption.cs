/*
 * Gray, tail-truncated caption label with a large (17) or small (13) font size and a height that
 * depends on the platform. On Android the height request is always applied and the label is faded
 * to 0.6 opacity. On iOS a height is applied only after LabelHeight has been set explicitly.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;

public class LabelDocumentCaption : Label
{
    #region Statics ***
    public const string Large = "Large";
    public const string Small = "Small";

    private const double largeSize = 17;
    private const double smallSize = 13;
    #endregion

    /// <summary>
    /// Records whether LabelHeight was ever assigned, which decides the iOS height in CaptionSize.
    /// </summary>
    private bool labelHeightChangedFromDefault = false;

    #region Instance fields ***
    private double labelHeight = 35;
    #endregion

    #region Constructor ***

    public LabelDocumentCaption(string caption) : base()
    {
        this.FontSize = largeSize;
        this.Text = caption;
        this.TextColor = Colors.Gray;
        this.LineBreakMode = LineBreakMode.TailTruncation;
        this.BackgroundColor = Colors.Transparent;

        this.VerticalTextAlignment = TextAlignment.Center;

        switch (Microsoft.Maui.Controls.Device.RuntimePlatform)
        {
            case "Android":
                this.HeightRequest = labelHeight;
                this.Opacity = 0.6;
                break;

            case "iOS":

                break;
        }
    }
    #endregion

    #region Public methods and properties ***

    public double LabelHeight
    {
        get
        {
            return labelHeight;
        }
        set
        {
            this.labelHeight = value;
            // Once set, this stays true for the life of the label.
            this.labelHeightChangedFromDefault = true;

            this.HeightRequest = labelHeight;
        }
    }

    public double LabelWidth
    {
        set
        {
            this.WidthRequest = value;
        }
    }

    public string CaptionSize
    {
        get
        {
            // Exact comparison of doubles, so any other size, such as one set directly, returns
            // empty.
            if (this.FontSize == largeSize)
                return Large;

            if (this.FontSize == smallSize)
                return Small;

            return string.Empty;
        }
        set
        {
            // An unknown string leaves FontSize unchanged but still reapplies the height.
            if (value == Large)
                this.FontSize = largeSize;
            else if (value == Small)
                this.FontSize = smallSize;

            switch (Microsoft.Maui.Controls.Device.RuntimePlatform)
            {
                case "Android":
                    this.HeightRequest = labelHeight;
                    break;

                case "iOS":
                    // Without an explicit LabelHeight, iOS keeps the label's natural height.
                    if (labelHeightChangedFromDefault)
                        this.HeightRequest = labelHeight;
                    break;
            }
        }
    }
    #endregion
}
