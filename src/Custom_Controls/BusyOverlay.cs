/*
 * Provides a gray overlay that covers the page and catches touches while work runs, with an
 * optional centred activity indicator. The two constructor flags are fixed for the instance.
 * showOverlayBox picks a half-transparent or nearly invisible overlay. showBusyIndicator decides
 * whether the indicator is added as a child and touched later. Callers switch the overlay through
 * IsBusy, which records the flag, shows or hides the overlay, and then sets the indicator's final
 * state.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using System.Windows;
using ZennoRa.Pages;
using Microsoft.AppCenter.Crashes;


namespace ZennoRa.Custom_Controls;

public class BusyOverlay : AbsoluteLayout
{
    #region Setup Overlay

    public BusyOverlay(bool showOverlayBox = true, bool showBusyIndicator = true)
    {
        this.showOverlayBox = showOverlayBox;
        this.showBusyIndicator = showBusyIndicator;
        // Order matters: SetupBusyOverlay positions and adds the indicator that
        // InitializeBusyOverlay creates.
        InitializeBusyOverlay();
        SetupBusyOverlay();
    }

    ActivityIndicator indicator;
    bool showOverlayBox;
    bool showBusyIndicator;
    bool isBusy;

    void InitializeBusyOverlay()
    {
        BackgroundColor = Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android ? Color.FromRgba(211, 211, 211, 120) : Colors.LightGray;
        // With showOverlayBox false the overlay is barely visible, but because InputTransparent is
        // false it still blocks touches.
        Opacity = showOverlayBox ? .5 : .01;
        WidthRequest = App.PageWidth;
        HeightRequest = App.PageHeight + 250;
        InputTransparent = false;

        IsEnabled = true;

        indicator = new ActivityIndicator
        {
            HeightRequest = 40,
            WidthRequest = 40,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Color = Colors.Black
        };

        if (showBusyIndicator)
        {
            // The binding path is "IsBusy", resolved against this control's BindingContext.
            indicator.SetBinding(IsVisibleProperty, nameof(App.CurrentApp.IsBusy), BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(App.CurrentApp.IsBusy), BindingMode.OneWay);
        }
        IsVisible = false;
    }

    void SetupBusyOverlay()
    {
        var offsetPosition = Microsoft.Maui.Devices.DeviceInfo.Platform == DevicePlatform.Android ? 0 : 100; // Put it a abit above center for iOS.

        if (showBusyIndicator)
        {
            // The indicator is 40 wide, so subtracting 20 centres it horizontally; for example,
            // with PageHeight 800 the top is 400 on Android and 350 on iOS.
            AbsoluteLayout.SetLayoutBounds(indicator,
                new Rect(App.PageWidth / 2 - 20,
                (App.PageHeight - offsetPosition) / 2,
                AbsoluteLayout.AutoSize,
                AbsoluteLayout.AutoSize));

            Children.Add(indicator);
        }
    }
    #endregion Setup Overlay

    public void IsBusy(bool isbusy, bool showProcessIndicator = true)
    {
        isBusy = isbusy;
        IsVisible = isbusy;
        // DisableContentBackground hides the indicator when busy, so the lines below must run
        // after it to apply showProcessIndicator.
        DisableContentBackground(isbusy);
        if (showBusyIndicator)
        {
            indicator.IsVisible = showProcessIndicator;
            indicator.IsRunning = isbusy && showProcessIndicator;
        }
    }

    public void DisableContentBackground(bool disable)
    {
        if (disable)
        {
            IsVisible = true;
            if (showBusyIndicator)
            {
                indicator.IsVisible = false;
            }
        } else
        {
            if (showBusyIndicator)
            {
                indicator.IsVisible = true;
            }
            IsVisible = false;
        }
    }

    /// <summary>
    /// Returns the last value passed to IsBusy; calling DisableContentBackground directly leaves it
    /// unchanged.
    /// </summary>
    public bool IsOverLayBusy
    {
        get
        {
            return isBusy;
        }
    }
}
