/*
 * Plain Entry subclass that adds no behavior of its own.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace ZennoRa.Custom_Controls;

public class TextField : Entry

{
    public TextField()
    {
    }
}
