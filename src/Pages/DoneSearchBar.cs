using System;
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace ZennoRa.Pages;

/// <summary>
/// Search bar pinned to the top of its layout, with platform-specific height and colours and a dark
/// grey Android search icon.
/// </summary>
public class DoneSearchBar : SearchBar
{
    private static bool searchBarMapperAdded;

    public DoneSearchBar()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            HeightRequest = 60;
        }
        else
        {
            HeightRequest = 45;
        }

        VerticalOptions = LayoutOptions.Start;
        Placeholder = DalrodexResources.SearchPlaceholder;
        TextColor = DeviceInfo.Platform == DevicePlatform.iOS ? Colors.Black : Colors.Black;
        BackgroundColor = DeviceInfo.Platform == DevicePlatform.Android ? Colors.Transparent : HelperConstants.ColorMainForegroudColor;

        // AppendToMapping changes the shared SearchBarHandler mapper, so this runs for every
        // SearchBar; it is appended once.
        if (!searchBarMapperAdded)
        Microsoft.Maui.Handlers.SearchBarHandler.Mapper.AppendToMapping("MySearchBarMappingHandler", (handler, view) =>
        {
            var platformSearchBar = handler.PlatformView;

            if (platformSearchBar != null)
            {
                try
                {
                    var textColor = view.TextColor.ToPlatform();
                    // Looks up the framework's magnifier icon by name at runtime; if nothing is
                    // found, searchIcon is null and no tint is applied.
                    var searchIconId = Android.App.Application.Context.Resources.GetIdentifier("android:id/search_mag_icon", null, null);
#if ANDROID
                    var searchIcon = platformSearchBar.FindViewById<Android.Widget.ImageView>(searchIconId);
                    searchIcon?.SetColorFilter(Android.Graphics.Color.DarkGray, Android.Graphics.PorterDuff.Mode.SrcIn);
#endif
                }
                catch (Exception e)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                }
            }
        });
        searchBarMapperAdded = true;
    }

    /// <summary>
    /// Empty when running in a simulator, otherwise the localized Done caption.
    /// </summary>
    public string DoneCaption => DataStructure.IsRunningSimulator ? "" : DalrodexResources.Action_Done_Caption;
}
