/*
 * Shows a given text in a scrolling label below a top bar whose back button pops the page. The
 * constructor builds every control, applies platform-specific title settings and places the
 * content in a DocumentPageTemplate.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Attention content page
    /// </summary>
    class AttentionPage : ContentPage
    {
        /// <summary>
        /// The top bar 
        /// </summary>
        private DocumentPageTopBar pageTopBar;

        /// <summary>
        /// The document page content 
        /// </summary>
        private DocumentPageTemplate documentPageContent;

        public AttentionPage(string textContent)
        {
            Shell.SetNavBarIsVisible(this, false);

            // iOS gets an empty back-button title, and Android gets a title made only of spaces.
            if (Device.RuntimePlatform == "iOS")
            {
                NavigationPage.SetBackButtonTitle(this, "");

			}

            if (Device.RuntimePlatform == "Android")
            {
                Title = "       ";
			}

            // Background page color
            BackgroundColor = HelperConstants.ColorBackgroundColor;


            // The localized title is used for both the top bar and the header label.
            string title = DalrodexResources.AttentionInfo_PageTitle;

            pageTopBar = new DocumentPageTopBar(title)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            Label headerWithLine = new Label();

            DataStructure.CreateTitleHeader(title, headerWithLine);

            Label label = new Label { Text = textContent };



            // Image height depends on the platform: 30 on iOS and 38 elsewhere.
            Image pageHeaderImage = new Image
            {
                Source = ImageSource.FromFile(
                        DeviceInfo.Platform == DevicePlatform.iOS ?
                    "dalrodexlogotitle.png" :
                    "dalrodexlogotitle.png"),

                BackgroundColor = DataStructure.HeadTitleColor(),
                HeightRequest = Device.RuntimePlatform == "iOS" ?
                30 : 38
            };

            StackLayout topTitleLayout = new StackLayout
            {
                BackgroundColor = DataStructure.HeadTitleColor(),
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0,
                Children = {
                    pageHeaderImage,
                    headerWithLine
                }
            };

            // The label sits in a ScrollView so that long text can scroll within the template.
            ScrollView scroll = new ScrollView
            {
                Content = label,
                Padding = new Thickness(5, 10, 5, 0)
            };

            StackLayout LabelLayout = new StackLayout
            {
                Children = {
                    scroll
                }
            };

            documentPageContent = new DocumentPageTemplate(
                pageTopBar,
                LabelLayout,
                false, true);

            Content = documentPageContent;
        }
    }
}
