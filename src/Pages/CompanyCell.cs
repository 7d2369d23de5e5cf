/*
 * Renders one row of a company list: a logo slot, the company name with an optional delegate id
 * line, a checkmark for the current company and a separator line along the bottom. The constructor
 * builds two alternative views, a 60-unit company row (cellStack) and a 30-unit delegation header
 * (delegateHeaderStack). OnBindingContextChanged picks one of them for each bound
 * CompanyDescription. Text and visibility come from bindings to CompanyName, DelegateId,
 * HaveDelegateId and IsCurrent. The logo is rebuilt in code on every context change, because a
 * recycled cell shows different companies over time.
 */
namespace ZennoRa.Pages {

    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Graphics;

    /// <summary>
    /// Representation of a single company cell.
    /// </summary>
    public class CompanyCell : ViewCell {

        /// <summary>
        /// Holds the grid row and the bottom separator at fixed positions inside the 60-unit row.
        /// </summary>
        private AbsoluteLayout cellLayoutStack;

        /// <summary>
        /// Emptied and refilled with a new logo on each binding context change.
        /// </summary>
        private StackLayout companyLogoStack;
        private StackLayout cellStack;
        /// <summary>
        /// Shown in place of the whole row when the bound item is a delegation header.
        /// </summary>
        private StackLayout delegateHeaderStack;
        private StackLayout companyNameStack;

        private Image delegateImage;

        private Label headerLabel;

        /// <summary>
        /// Initializes a new company cell instance containing the company name, company logo and handle the 
        /// detection of the application delegation mechanism.
        /// </summary>
        public CompanyCell() {
            // A width of PageWidth minus 130 leaves room for the logo and checkmark columns;
            // longer names are cut off at the tail.
            Label companyNameLabel = new Label {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = App.PageWidth - 130
            };
            companyNameLabel.SetBinding(Label.TextProperty, "CompanyName");

            delegateImage = new Image {
                Source = ImageSource.FromFile("delegate_darkblue.png"),
                Margin = new Thickness(0),
                Aspect = Aspect.AspectFit,
                HeightRequest = 13,
                WidthRequest = 13,
                IsVisible = true
            };

            Label companyDelegateIdLabel = new Label {
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                TextColor = HelperConstants.ColorDelegateSession,
                FontAttributes = FontAttributes.Italic,
                FontSize = 14
            };
            companyDelegateIdLabel.SetBinding(Label.TextProperty, "DelegateId");

            // Setup delegator-id layout.
            StackLayout companyDelegateIdLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Spacing = 2,
                Margin = new Thickness(0),
                HeightRequest = 15,
                Children = { delegateImage, companyDelegateIdLabel }
            };
            // The whole delegate line, icon included, is hidden when HaveDelegateId is false.
            companyDelegateIdLayout.SetBinding(VisualElement.IsVisibleProperty, "HaveDelegateId");

            // On Android, the delegate line is given a taller height, wider spacing and bottom
            // padding on the label.
            if (DeviceInfo.Platform == DevicePlatform.Android) {
                companyDelegateIdLayout.HeightRequest = 20;
                companyDelegateIdLayout.Spacing = 4;
                companyDelegateIdLabel.Margin = new Thickness(0);
                companyDelegateIdLabel.Padding = new Thickness(0, 0, 0, 3);
                companyDelegateIdLabel.VerticalOptions = LayoutOptions.StartAndExpand;
                companyDelegateIdLabel.HeightRequest = 20;
            }
            
            Image checkmark = new Image {
                Source = ImageSource.FromFile("checkmark_darkblue.png"),
                IsVisible = false,
                Scale = .5
            };
            // Shown only for the company marked IsCurrent; the bottom margin lifts it within the
            // row.
            checkmark.SetBinding(VisualElement.IsVisibleProperty, "IsCurrent");
            checkmark.Margin = new Thickness(0, 0, 0, 11);

            // On iOS, the name uses the platform's named Medium size; on every other platform it
            // gets a fixed 18.
            if (DeviceInfo.Platform == DevicePlatform.iOS) {
                companyNameLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, companyNameLabel);
            }
            else {
                double relatedDensity = App.RelatedDensity;
                // It looks like textheights on Android phones are always more or less the same
                // no matter what screen sizes or platform.
                companyNameLabel.FontSize = 18;
            }
            companyNameLabel.TextColor = Colors.Black;

            // Name and delegate line are stacked vertically, 2 apart on iOS and touching
            // elsewhere.
            companyNameStack = new StackLayout {
                Margin = new Thickness(0),
                Padding = new Thickness(0, 0, 0, 10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Spacing = (DeviceInfo.Platform == DevicePlatform.iOS) ? 2 : 0,
                Children = { companyNameLabel, companyDelegateIdLayout }
            };

            companyLogoStack = new StackLayout {
                Margin = new Thickness(0),
                Padding = new Thickness(0, 3, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 50,
                WidthRequest = 50,
            };

#region -- Setting up delegation mark off stack

            Grid spaceDivider = new Grid {
                HeightRequest = 60,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };

            // Setup absolute layout grid widths spacings.
            double standardWidth = 50;
            // For PageWidth 400: 400 - 2*50 - 25 = 275. The middle column is a star column next to
            // two absolute 50-unit columns, so it takes the width left over and 275 only serves as
            // its weight.
            double contentWidth = App.PageWidth - (2 * standardWidth) - 25;
            spaceDivider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(standardWidth, GridUnitType.Absolute) });
            spaceDivider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(contentWidth, GridUnitType.Star) });
            spaceDivider.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(standardWidth, GridUnitType.Absolute) });

            // Add company logo, company description and delegation mark off stack.
            spaceDivider.Add(companyLogoStack, column:0, row:0);
            spaceDivider.Add(companyNameStack, column:1, row:0);
            spaceDivider.Add(checkmark, column:2, row:0);
#endregion

#region -- Setting up absolute layout page content with divider

            cellLayoutStack = new AbsoluteLayout {
                HeightRequest = 60,
                WidthRequest = App.PageWidth,
                BackgroundColor = Colors.White
            };

            Custom_Controls.DalrodexUnderline companyLogoDevider = new Custom_Controls.DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            // The grid is placed at x 20, y 5 and sized to its content.
            AbsoluteLayout.SetLayoutBounds(spaceDivider, new Rect(20, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // The underline's y is HeightRequest - 1 (59 for a 60-unit row), so it runs along the
            // bottom edge of the row.
            AbsoluteLayout.SetLayoutBounds(companyLogoDevider, new Rect(0, cellLayoutStack.HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            cellLayoutStack.Children.Add(spaceDivider);
            cellLayoutStack.Children.Add(companyLogoDevider);
#endregion

            headerLabel = new Label {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                WidthRequest = App.PageWidth,
                HeightRequest = 30,
                BackgroundColor = HelperConstants.ColorDelegateSession,
                Text = Resx.DalrodexResources.Delegation_DelegatenTitle,
                FontSize = 16
            };

            // The header view is disabled so it does not respond to input like a company row.
            delegateHeaderStack = new StackLayout {
                Margin = new Thickness(0),
                HeightRequest = 30,
                Spacing = 0,
                BackgroundColor = HelperConstants.ColorDelegateSession,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsEnabled = false,
                Children = { headerLabel }
            };

            cellStack = new StackLayout {
                Margin = new Thickness(0),
                HeightRequest = 60,
                Spacing = 0,
                BackgroundColor = Colors.White,
                VerticalOptions = LayoutOptions.Center,
                Children = { cellLayoutStack }
            };
            // Starts with the company row; OnBindingContextChanged may swap in the header view.
            View = cellStack;
        }


        /// <summary>
        /// Called when binding context changes so the cell can update the UI with new data.
        /// </summary>
        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();

            // The binding context must be a CompanyDescription, otherwise the cast throws; when it
            // is null, the current view is left unchanged.
            Custom_Controls.CompanyDescription c = (Custom_Controls.CompanyDescription)BindingContext;
            if (c != null) {
                // Header items return early, so they get no logo and keep the header view.
                if (c.IsDelegateForHeader) {
                    headerLabel.TextColor = Colors.Black;
                    View = delegateHeaderStack;
                    return;
                }

                // The row view is set again because a recycled cell may have shown the header for
                // an earlier item.
                View = cellStack;
                string companyName = c.CompanyName;
                string companyGuid = c.CompanyGuid;
                // A recycled cell drops the logo of its previous company first.
                companyLogoStack.Children.Clear();
                // A new logo is built from the name and GUID, with fromList set to true.
                companyLogoStack.Children.Add(new Custom_Controls.CompanyLogoLayout(companyName, companyGuid, fromList: true));
            }
        }
    }
}
