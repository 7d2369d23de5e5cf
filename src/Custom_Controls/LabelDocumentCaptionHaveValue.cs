/*
 * Small 11-point gray label that shows the caption passed to its constructor.
 */
using ZennoRa.Pages;
using Microsoft.Maui.Controls;

namespace ZennoRa.Custom_Controls;

public class LabelDocumentCaptionHaveValue : Label
{
    public LabelDocumentCaptionHaveValue(string caption) : base()
    {
        this.FontSize = 11;
        this.Text = caption;
        this.TextColor = Colors.Gray;
    }
}
