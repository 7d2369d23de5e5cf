// Stands in for CommunityToolkit.Maui's StatusBar (CommunityToolkit.Maui.Core.Platform) and
// StatusBarStyle (CommunityToolkit.Maui.Core): the phone's status bar colour and style are kept.
namespace CommunityToolkit.Maui.Core
{
    public enum StatusBarStyle
    {
        Default,
        LightContent,
        DarkContent
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    using CommunityToolkit.Maui.Core;
    using Microsoft.Maui.Graphics;

    public static class StatusBar
    {
        /// <summary>The status bar's colour as last set.</summary>
        public static Color Color { get; private set; }

        /// <summary>The status bar's content style as last set.</summary>
        public static StatusBarStyle Style { get; private set; }

        public static void SetColor(Color color)
        {
            Color = color;
        }

        public static void SetStyle(StatusBarStyle statusBarStyle)
        {
            Style = statusBarStyle;
        }
    }
}
