/*
 * Lays out a document page on an AbsoluteLayout: a top bar, an optional delegation strip, a
 * background box, the main content and a hidden message label, plus an optional sub content pinned
 * to the bottom. A busy overlay covers the page and can take a tap handler. A scan indicator shows
 * a message with dots that animate while scanning. The overlay is removed and added back whenever
 * the layout changes, so it stays the last child. TopContentHeight, derived from
 * ShowDelegationBar, is the shared top offset for every placement. SubContentHeight is the shared
 * height that the main-content and sub-content sizing methods both use.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using ZennoRa.Interface;
using ZennoRa.Pages;

namespace ZennoRa.Custom_Controls
{
    public class DocumentPageTemplate : AbsoluteLayout
    {

        #region Controls

        /// <summary>
        /// Created in the constructor and never replaced; the other methods rely on it being
        /// non-null.
        /// </summary>
        BusyOverlay busyOverlay;
        TapGestureRecognizer overlayTapRecognizer;

        /// <summary>
        /// Stays null until the SubContent setter runs; the sub-content sizing methods do nothing
        /// while it is null.
        /// </summary>
        View subContent;
        View mainContent;

        Label startInfoLabel;

        Label scanProgressLabel;
        Label scanIndicatorLabel;
        StackLayout scanLayout;
        /// <summary>
        /// Flag shared by ScanIndicatorStart, StartProgress and ScanIndicatorStop. The dot loop
        /// runs only while it is true, and a new indicator can start only while it is false.
        /// </summary>
        bool scanAllowRunning;

        bool isBusyProcessing;

        View pageTopBar;

        #endregion



        /// <summary>
        /// ShowDelegationBar is set before any bounds are computed, because TopContentHeight reads
        /// it. With a top bar height of H, a delegated session puts the content at H + 30;
        /// otherwise it starts at H.
        /// </summary>
        public DocumentPageTemplate(View topBar, View mainContent, bool allowDelegationLabel = false, bool showBusyIndicator = true)
        {
            this.mainContent = mainContent;

            busyOverlay = new BusyOverlay(true, showBusyIndicator);

            SubContentHeight = 0;

            pageTopBar = topBar;
            ShowDelegationBar = DataStructure.IsDelegateSession && allowDelegationLabel;

            // The top bar is added first, so the later children lie above it in drawing order
            // wherever they overlap.
            AbsoluteLayout.SetLayoutBounds(topBar, new Rect(0, 0, App.PageWidth, HelperConstants.DocumentPageTopBarHeight));

            Children.Add(topBar);

            double whileLoadingHight = App.PageHeight - HelperConstants.CompanyBarHeight - 220;
            startInfoLabel = new Label()
            {
                VerticalOptions = LayoutOptions.Start,
                TextColor = Colors.Gray,
                WidthRequest = App.PageWidth,
                HeightRequest = whileLoadingHight,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                FontSize = 20,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = false,
                Padding = new Thickness(15, 0, 15, 0)
            };

            BoxView backgroundBox = new BoxView()
            {
                WidthRequest = App.PageWidth,
                HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            // The background box, main content and message label all start right under the top
            // area. The label is 130 units shorter than the other two.
            AbsoluteLayout.SetLayoutBounds(backgroundBox, new Rect(0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight));
            AbsoluteLayout.SetLayoutBounds(this.mainContent, new Rect(0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight));
            AbsoluteLayout.SetLayoutBounds(startInfoLabel, new Rect(0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight - 130));

            Children.Add(backgroundBox);
            Children.Add(this.mainContent);
            Children.Add(startInfoLabel);

            // if delegated, add a label for that too under the navigation bar
            if (ShowDelegationBar)
            {
                var labelDelegateText = new Label()
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = App.PageWidth,
                    HeightRequest = 30,
                    BackgroundColor = HelperConstants.ColorDelegateSession,
                    Text = string.Format(Resx.DalrodexResources.Delegation_DelegateForTitle, DataStructure.DelegateNameText),
                    FontSize = 16
                };

                AbsoluteLayout.SetLayoutBounds(labelDelegateText, new Rect(0, HelperConstants.DocumentPageTopBarHeight, App.PageWidth, 30));
                Children.Add(labelDelegateText);
            }

            // The overlay is added last so it covers everything added before it.
            AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, HelperConstants.DocumentPageTopBarHeight, App.PageWidth, App.PageWidth));
            Children.Add(busyOverlay);
        }

        bool ShowDelegationBar { get; set; }

        /// <summary>
        /// Write-only. Besides dimming through the overlay, it disables the action buttons when the
        /// top bar is a DocumentPageTopBar, and re-enables them when set back to false.
        /// </summary>
        public bool DisableBackground
        {
            set
            {
                busyOverlay.DisableContentBackground(value);
                if (pageTopBar != null && pageTopBar is DocumentPageTopBar)
                {
                    ((pageTopBar as DocumentPageTopBar)).ActionButtonsEnabled = !value;
                }
            }
        }

        public string BackgroundMessage
        {
            get { return startInfoLabel.Text; }
            set { startInfoLabel.Text = value; }
        }

        public bool ShowBackgroundMessage
        {
            get { return startInfoLabel.IsVisible; }
            set { startInfoLabel.IsVisible = value; }
        }


        /// <summary>
        /// Loops until scanAllowRunning turns false, adding a dot each second and clearing after
        /// three. The text goes "." → ".." → "...", then empty with one extra second of pause, and
        /// then starts again. The flag is checked once per pass, so a stop takes effect only after
        /// the current delays end.
        /// </summary>
        async Task StartProgress()
        {
            if (scanProgressLabel != null)
            {
                while (true)
                {
                    if (!scanAllowRunning)
                    {
                        break;
                    }
                    scanProgressLabel.Text += ".";

                    await Task.Delay(1000);
                    if (scanProgressLabel.Text.Length >= 3)
                    {
                        scanProgressLabel.Text = string.Empty;
                        await Task.Delay(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Shows a message for four seconds and then removes it. It does nothing if a scan
        /// indicator is currently visible. A hidden indicator layout is dropped and replaced by a
        /// layout holding only the message, so the next ScanIndicatorStart finds that layout gone
        /// from Children and builds a fresh indicator.
        /// </summary>
        public async Task SmartScanMessage(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                if (scanLayout != null && Children.Contains(scanLayout))
                {
                    if (scanLayout.IsVisible)
                    {
                        return;
                    }
                    Children.Remove(scanLayout);
                }

                scanIndicatorLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Text = $"{message}",
                    FontSize = 13,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = HelperConstants.ColorOcrValue
                };

                scanLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 2,
                };

                scanLayout.Children.Add(scanIndicatorLabel);

                AbsoluteLayout.SetLayoutBounds(scanLayout, new Rect(5, TopContentHeight + 3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(scanLayout);


                await Task.Delay(4000);
                if (Children.Contains(scanLayout))
                {
                    Children.Remove(scanLayout);
                }
            }
        }

        /// <summary>
        /// Returns at once if an indicator is already running. Otherwise it shows the existing
        /// layout again if it is still a child, keeping its old text, so the message argument
        /// applies only when a new layout is built. The returned task finishes only after
        /// ScanIndicatorStop clears the flag.
        /// </summary>
        public async Task ScanIndicatorStart(string message)
        {
            if (!scanAllowRunning)
            {
                scanAllowRunning = true;
                if (scanLayout != null && Children.Contains(scanLayout))
                {
                    scanLayout.IsVisible = true;
                }
                else
                {
                    scanIndicatorLabel = new Label()
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        Text = message,
                        FontSize = 13,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = HelperConstants.ColorOcrValue
                    };

                    scanProgressLabel = new Label()
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        WidthRequest = 30,
                        FontSize = 13,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = HelperConstants.ColorOcrValue
                    };

                    scanLayout = new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 2,
                        IsVisible = true
                    };

                    scanLayout.Children.Add(scanIndicatorLabel);
                    scanLayout.Children.Add(scanProgressLabel);

                    AbsoluteLayout.SetLayoutBounds(scanLayout, new Rect(5, TopContentHeight + 3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    Children.Add(scanLayout);
                }

                await StartProgress();
            }
        }

        /// <summary>
        /// Clears the flag, then hides the layout after 1.3 seconds. The layout stays in Children
        /// so the next ScanIndicatorStart can reuse it.
        /// </summary>
        public async Task ScanIndicatorStop()
        {
            scanAllowRunning = false;

            await Task.Delay(1300);
            if (scanLayout != null)
            {
                scanLayout.IsVisible = false;
            }
        }


        /// <summary>
        /// Replaces any earlier handler first, so only one overlay tap action is active at a time.
        /// </summary>
        public void BusyOverlayTapAction(Action action)
        {
            RemoveBusyOverlayTapAction();
            TapGestureRecognizer tapRecognizer = new TapGestureRecognizer()
            {
                Command = new Command(action),
                NumberOfTapsRequired = 1
            };

            // The same recognizer goes on both the overlay and the whole template;
            // RemoveBusyOverlayTapAction takes it off both.
            overlayTapRecognizer = tapRecognizer;
            busyOverlay.GestureRecognizers.Add(tapRecognizer);
            GestureRecognizers.Add(tapRecognizer);
        }

        public void IsBusy(bool isBusy, bool showProcessIndicator = true)
        {
            busyOverlay.IsBusy(isBusy, showProcessIndicator);
        }


        /// <summary>
        /// Clears every recognizer on the overlay. From the template itself it removes only the
        /// recognizer stored by BusyOverlayTapAction.
        /// </summary>
        public void RemoveBusyOverlayTapAction()
        {
            busyOverlay.GestureRecognizers.Clear();
            if (overlayTapRecognizer != null)
            {
                GestureRecognizers.Remove(overlayTapRecognizer);
                overlayTapRecognizer = null;
            }
        }

        /// <summary>
        /// Unlike IsBusy, this also records the state, and the process indicator is shown exactly
        /// when busy.
        /// </summary>
        public bool IsProgressing
        {
            get { return isBusyProcessing; }
            set
            {
                isBusyProcessing = value;
                busyOverlay.IsBusy(value, value);
            }
        }


        public double TopContentHeight => HelperConstants.DocumentPageTopBarHeight + (ShowDelegationBar ? 30 : 0);

        /// <summary>
        /// Expanding gives the main content everything below the top area. Otherwise it also leaves
        /// SubContentHeight free at the bottom. On iOS the status bar height, plus 20 on notch
        /// phones, is subtracted as well.
        /// </summary>
        void AdjustMainContent(bool expand)
        {
            double topPadding = 0;

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                topPadding = (FileHelper.StatusBarHeight() + (App.IsNotchPhone ? 20 : 0));
            }

            double mainContentHeight = expand ? (App.PageHeight - TopContentHeight - topPadding) : (App.PageHeight - TopContentHeight - SubContentHeight - topPadding);

            AbsoluteLayout.SetLayoutBounds(mainContent, new Rect(0, TopContentHeight, App.PageWidth, mainContentHeight));
        }

        /// <summary>
        /// Pins the sub content to the bottom with a height of 0 while hidden. For example, with a
        /// page height of 800, SubContentHeight 60 and an extra of 24, it sits at y 716. The
        /// overlay is then removed and added back so it stays above the sub content.
        /// </summary>
        public void AdjustSubContent()
        {
            if (subContent != null)
            {
                double subContentHeight = subContent.IsVisible ? SubContentHeight : 0;

                double extra = 0;
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    extra = App.IsNotchPhone ? HelperConstants.DocumentPageTopBarHeight + 15 : (FileHelper.StatusBarHeight() + 15);
                }
                else
                {
                    extra = FileHelper.StatusBarHeight();
                }

                if (Children.Contains(busyOverlay))
                {
                    Children.Remove(busyOverlay);
                }

                // any sub content should be placed in the bottom of the page
                AbsoluteLayout.SetLayoutBounds(subContent, new Rect(0, App.PageHeight - SubContentHeight - extra, App.PageWidth, subContentHeight));
                AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, HelperConstants.DocumentPageTopBarHeight, App.PageWidth, App.PageWidth));

                Children.Add(busyOverlay);
            }
        }

        /// <summary>
        /// Re-places the sub content, resizes the main content to leave room for a visible sub
        /// content, and moves the overlay to y 0, unlike the other methods, which put it below the
        /// top bar.
        /// </summary>
        public void DocumentHeightChanged()
        {
            AdjustSubContent();

            double topPadding = 0;

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                topPadding = (FileHelper.StatusBarHeight() + (App.IsNotchPhone ? 20 : 0));
            }

            double mainContentHeight = (subContent != null && subContent.IsVisible) ? App.PageHeight - TopContentHeight - SubContentHeight : App.PageHeight - TopContentHeight;

            AbsoluteLayout.SetLayoutBounds(mainContent, new Rect(0, TopContentHeight, App.PageWidth, mainContentHeight - topPadding));

            if (Children.Contains(busyOverlay))
            {
                Children.Remove(busyOverlay);
            }
            AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, 0, App.PageWidth, App.PageWidth));

            Children.Add(busyOverlay);
        }


        /// <summary>
        /// When showing, visibility is set before AdjustSubContent so that it uses the full
        /// SubContentHeight. When hiding, the main content expands first, and AdjustSubContent then
        /// collapses the sub content to zero height.
        /// </summary>
        public void SubContentVisibility(bool isVisible)
        {
            if (subContent != null)
            {
                if (isVisible)
                {
                    subContent.IsVisible = true;
                    AdjustMainContent(false);
                    AdjustSubContent();
                    return;
                }

                AdjustMainContent(true);
                subContent.IsVisible = false;
                AdjustSubContent();
            }
        }


        /// <summary>
        /// Adds the view hidden; SubContentVisibility shows it. A HeightRequest of zero or less
        /// falls back to 60. The overlay goes back on top only if it was a child before the call.
        /// </summary>
        public View SubContent
        {
            set
            {
                subContent = value;
                subContent.IsVisible = false;

                bool busyOverlayWasVisible = false;
                if (Children.Contains(busyOverlay))
                {
                    busyOverlayWasVisible = true;
                    Children.Remove(busyOverlay);
                }

                double extra = 0;

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    extra = App.IsNotchPhone ? HelperConstants.DocumentPageTopBarHeight + 15 : (FileHelper.StatusBarHeight() + 15);
                }
                else
                {
                    extra = FileHelper.StatusBarHeight();
                }


                SubContentHeight = subContent.HeightRequest > 0 ? subContent.HeightRequest : 60;

                AbsoluteLayout.SetLayoutBounds(subContent, new Rect(0, App.PageHeight - SubContentHeight - extra, App.PageWidth, SubContentHeight));

                Children.Add(subContent);

                if (busyOverlayWasVisible)
                {
                    AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, HelperConstants.DocumentPageTopBarHeight, App.PageWidth, App.PageWidth));
                    Children.Add(busyOverlay);
                }
            }
        }


        /// <summary>
        /// Used for bottom placement even while the sub content is hidden; only the sub content's
        /// own height drops to 0 then.
        /// </summary>
        public double SubContentHeight { get; set; }

    }
}
