using ZennoRa;
namespace ZennoRa.Custom_Controls
{
    public class ProductVersionInfo : StackLayout
    {
        Label productNameLabel;
        Label versionNumberLabel;
        Label copyRightLabel;
        StackLayout versionCopyrightStack;

        double widthRequest;

        public ProductVersionInfo()
        {
            InitializeProductVersionInfo();
            SetupProductVersionInfo();
        }

        private void InitializeProductVersionInfo()
        {
            // Read once here, so later changes to the page width are not picked up.
            widthRequest = App.PageWidth;

            versionCopyrightStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
            };

            productNameLabel = new Label
            {
                Text = "ZennoRa",
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center
            };

            versionNumberLabel = new Label
            {
                Text = App.AppVersionNumber,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 8
            };

            copyRightLabel = new Label
            {
                Text = "(c) 2018",
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 8
            };

            Spacing = 1;
            Margin = new Thickness(0, 0, 0, 0);

            HeightRequest = 70;
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.EndAndExpand;
            BackgroundColor = Colors.Transparent;
            WidthRequest = widthRequest;
        }

        private void SetupProductVersionInfo()
        {
            versionCopyrightStack.Children.Add(versionNumberLabel);
            versionCopyrightStack.Children.Add(copyRightLabel);

            Children.Add(productNameLabel);
            Children.Add(versionCopyrightStack);
        }

        public double ProductVersionHeight
        {
            get
            {
                // Reports the requested height, 70 unless changed, not the measured height.
                return this.HeightRequest;
            }
        }

        public double ProductVersionWidth
        {
            get
            {
                return this.widthRequest;
            }
        }
    }
}
