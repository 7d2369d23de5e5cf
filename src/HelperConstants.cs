/*
 * Static color and layout values shared by the app's pages, each read through a property getter so
 * every access builds a fresh value or forwards to another property. Many colors alias
 * ColorMainForegroudColor, directly or through ColorSecundaryForegroundColor, so changing that one
 * value recolors all of them. The size properties read App.PageHeight, App.PageWidth,
 * App.IsNotchPhone and App.StatusBarHeight when they are read, so they follow the current page
 * size and device. ContentAreaHeight is derived from CompanyBarHeight, ActionBarHeight and
 * OptionbarHeight.
 */
using System;

using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ZennoRa.Resx;

namespace ZennoRa
{
    static class HelperConstants
    {
        /// <summary>
        /// Base foreground RGB (5, 41, 117); ColorSecundaryForegroundColor, ColorOcrValue,
        /// ColorCompleted and ColorForegroundBlue all return this same value.
        /// </summary>
        public static Color ColorMainForegroudColor
        {
            get { return Color.FromRgb(5, 41, 117); }
        }

        /// <summary>
        /// Only forwards to the main foreground. The text box, underline, progress indicator,
        /// option bar, top line and the Android drop-down arrow colors read this property, so a
        /// literal here would detach them from the main color.
        /// </summary>
        public static Color ColorSecundaryForegroundColor
        {
            get
            {
                return ColorMainForegroudColor;
            }
        }

        public static Color ColorDelegateSession
        {
            get { return Color.FromRgb(232, 158, 99); }
        }

        /// <summary>
        /// Same RGB as the main foreground, with alpha 50 out of 255 (about 20 % opacity) for a
        /// dimmed backdrop.
        /// </summary>
        public static Color ColorOcrValueBackgroundDimed
        {
            get { return Color.FromRgba(5, 41, 117, 50); }
        }

        public static Color ColorLightGray
        {
            get { return Color.FromRgb(180, 180, 180); }
        }

        public static Color ColorOcrValue
        {
            get { return ColorMainForegroudColor; }
        }

        public static Color SelectedRowColor
        {
            get { return Color.FromRgb(230, 230, 230); }
        }

        public static Color ColorMainTextList
        {
            get { return Color.FromRgb(130, 130, 130); }
        }

        public static Color ColorSubmitted
        {
            get
            {
                return Color.FromRgb(188, 188, 188);
            }
        }

        public static Color ColorApproved
        {
            get
            {
                return Color.FromRgb(19, 175, 250);
            }
        }

        public static Color ColorRejected
        {
            get
            {
                return Color.FromRgb(206, 74, 0);
            }
        }

        public static Color ColorCompleted
        {
            get
            {
                return ColorMainForegroudColor;
            }
        }

        public static Color ColorJustAddedBackground
        {
            get
            {
                return Color.FromRgb(230, 242, 250);
            }
        }


        public static Color ColorBackgroundColor
        {
            get { return Color.FromRgb(242, 243, 247); }
        }

        public static Color ColorTextBoxBig
        {
            get { return ColorSecundaryForegroundColor; }
        }

        public static Color ColorUnderlineTextBoxBig
        {
            get { return ColorSecundaryForegroundColor; }
        }

        public static Color ColorProgressIndicatorBigBox
        {
            get { return ColorSecundaryForegroundColor; }
        }

        public static Color ColorDropDownTextBoxBig
        {
            get { return Colors.Black; }
        }

        /// <summary>
        /// Alpha 255 makes this fully opaque, the same as FromRgb(0, 100, 180).
        /// </summary>
        public static Color ColorFilterPopUpWindow
        {
            get
            {
                return Color.FromRgba(0, 100, 180, 255);

            }
        }

        public static Color ColorOptionListBar
        {
            get { return ColorSecundaryForegroundColor; }
        }

        /// <summary>
        /// Chosen each time it is read: Android gets the secondary foreground, and every other
        /// platform gets RGB (0, 111, 210).
        /// </summary>
        public static Color ColorDropDownArror
        {
            get
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    return ColorSecundaryForegroundColor;
                }
                else
                {
                    return Color.FromRgb(0, 111, 210);
                }
            }
        }

        public static Color ColorMainActionTextColor
        {
            get { return Colors.Black; }
        }

        public static Color ColorListSeperatorLine
        {
            get { return Color.FromRgb(232, 233, 237); }   // Separator line of list items
        }

        public static Color ColorTopLine
        {
            get { return ColorSecundaryForegroundColor; }
        }

        public static Color ColorForegroundBlue
        {
            get { return ColorMainForegroudColor; }
        }

        public static Color ColorForgroundBlueBorder
        {
            get { return Color.FromRgb(0, 90, 190); }
        }

        /// <summary>
        /// Forwards to DocumentPageTopBarHeight, so both give 60.
        /// </summary>
        public static double CompanyBarHeight
        {
            get { return DocumentPageTopBarHeight; }
        }

        /// <summary>
        /// What remains of the page after the top bar, action bar, option bar and a 10 unit gap.
        /// Example: PageHeight 800 on a non-notch device gives 800 - 60 - 100 - 55 - 10 = 575, and
        /// notched iOS gives 545. Nothing clamps the result, so a PageHeight under 225 gives a
        /// negative height.
        /// </summary>
        public static double ContentAreaHeight
        {
            get 
            { 
                return App.PageHeight - CompanyBarHeight - ActionBarHeight - OptionbarHeight - 10; 
            }   
        }

        /// <summary>
        /// Page width less 120, capped at 400. Example: width 360 gives 240, and width 600 gives
        /// 400.
        /// </summary>
        public static double OneSizeCircleActionDiameter
        {
            get { return Math.Min(App.PageWidth - 120, 400); }
        }

        public static double DocumentPageTopBarHeight
        {
            get
            {
                return App.IsNotchPhone ? 60 : 60;
            }
        }

        public static double DocumentElementHeight 
        {
            get { return 60; }
        }

        public static double StatusBarHeight
        {
            // Read live from App, not cached.
            get { return App.StatusBarHeight; }
        }

        /// <summary>
        /// 100 on every device, plus 30 only on notched iOS devices, giving 130.
        /// </summary>
        public static double ActionBarHeight
        {
            get
            {
                var notchHeight = 0.0;
                if (App.IsNotchPhone && DeviceInfo.Platform == DevicePlatform.iOS) notchHeight = 30.0;
                return 100.0 + notchHeight;
            }
        }

        public static double OptionbarHeight
        {
            get { return 55.0;  }
        }

        /// <summary>
        /// Size of the thumbnails in the saved images list; with the 15 + 15 margins it fills the
        /// 100 unit row.
        /// </summary>
        public static double ImagePreviewListHeight
        {
            get { return 70.0; }
        }

        public static double ImagePreviewListWidth
        {
            get { return 70.0; }
        }

        public static double ImageCheckBoxSize
        {
            get { return 25.0; }
        }

        /// <summary>
        /// Height of a MainBarAction button.
        /// </summary>
        public static double MainBarActionHeight
        {
            get { return 60.0; }
        }



        /// <summary>
        /// Holds only two int constants, Left = 1 and Right = 2, used as position codes; it has no
        /// instance data.
        /// </summary>
        public struct TopBarActionPosition
        {
            public const int Left = 1;
            public const int Right = 2;
        }

    }

}
