/*
 * Preset label styles: bold black important text, small data text, white action captions, blue
 * top-bar captions and black burger-menu captions. LabelData reads the delegate-session flag once,
 * at construction, to choose the delegate color and italics. IsDelegateForSession can switch that
 * look later.
 */
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;

public class LabelImportant : Label
{
    public LabelImportant() : base()
    {
        this.FontAttributes = FontAttributes.Bold;
        this.FontSize = 13;

        this.HorizontalTextAlignment = TextAlignment.Start;
        // Long text is cut at the end instead of wrapping.
        this.LineBreakMode = LineBreakMode.TailTruncation;

        this.TextColor = Colors.Black;
    }
}

public class LabelData : Label
{
    public LabelData() : base()
    {
        this.FontSize = 12;
        // The session flag is read only at creation, so a later change needs IsDelegateForSession.
        this.TextColor = DataStructure.IsDelegateSession ? HelperConstants.ColorDelegateSession : Colors.Gray;
        this.FontAttributes = DataStructure.IsDelegateSession ? FontAttributes.Italic : FontAttributes.None;
        this.HorizontalTextAlignment = TextAlignment.Start;
        this.LineBreakMode = LineBreakMode.TailTruncation;
    }

    /// <summary>
    /// Write-only: true applies the delegate color with italics, and false restores plain gray.
    /// </summary>
    public bool IsDelegateForSession
    {
        set
        {
            TextColor = value ? HelperConstants.ColorDelegateSession : Colors.Gray;
            FontAttributes = value ? FontAttributes.Italic : FontAttributes.None;
        }
    }
}

public class LabelActionCaption : Label
{
    public LabelActionCaption() : base()
    {
        this.FontSize = 16;
        this.TextColor = Colors.White;
    }
}

public class LabelTopBarActionCaption : Label
{
    public LabelTopBarActionCaption() : base()
    {
        this.FontSize = 12;
        this.TextColor = HelperConstants.ColorForegroundBlue;
    }
}

public class LabelBurgerMenuItemCaption : Label
{
    public LabelBurgerMenuItemCaption() : base()
    {
        this.FontSize = 16;
        this.TextColor = Colors.Black;
    }
}
