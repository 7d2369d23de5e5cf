/*
 * Builds a static information page entirely in code: a top bar with a back button, a logo header,
 * rows for the app version and creator, an optional company-info link and a privacy-policy link.
 * These parts go into a four-row grid inside a scroll view, and the whole is wrapped in a
 * DocumentPageTemplate. All sizes are computed once in the constructor from App.PageWidth,
 * App.PageHeight and the platform. The company-info section is shown only when
 * DataStructure.CompanyInfoUrl is non-empty at construction time.
 */
using System;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

using ZennoRa.Custom_Controls;
using ZennoRa.Interface;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
  public class AboutPage : ContentPage
  {
    private DocumentPageTopBar pageTopBar;
    private DocumentPageTemplate documentPageContent;

    public AboutPage()
    {
      //setup simulated navBar
      Shell.SetNavBarIsVisible(this, false);
      //Placing a simulated navButton in navigationpage (back-arrow) does not work as expected (content pages do not display the same way)
      if(DeviceInfo.Platform == DevicePlatform.iOS)
        NavigationPage.SetBackButtonTitle(this, "");

      // On iOS the space taken above the content depends on the notch: 200 on notch phones and 120
      // otherwise. Android always subtracts 120. For example, an iOS notch phone with PageHeight
      // 800 gives (800 - 200) / 4 = 150. All four page rows use this same star weight, so the
      // value sets no proportions between them.
      double topOfContent = App.IsNotchPhone ? 200 : 120;
      double extendToCenter = (App.PageHeight - (DeviceInfo.Platform == DevicePlatform.iOS ? topOfContent : 120)) / 4;

      BackgroundColor = Colors.White;

      //setup topbar
      pageTopBar = new(DalrodexResources.AboutPage_Title)
      {
        LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
      };

      // The back button pops this page with animation, returning to whichever page pushed it.
      pageTopBar.LeftButtonAction = async delegate ()
      {
        await Navigation.PopAsync(true);
      };

      // With PageWidth 400, top is 20, so the logo is 360 wide and has 20 on each side. With
      // PageHeight 900, the header gets 60 above it. The 75 bottom padding on iOS keeps the
      // privacy link clear of the lower screen edge inside the scroll view.
      double top = App.PageWidth > 500 ? 30 : 20;
      double bottom = App.PageHeight > 800 ? 60 : 15;
      double bottomSpace = DeviceInfo.Platform == DevicePlatform.iOS ? 75 : 0;

      #region "Common Header"

      Image dalrodexImage = new()
      {
        Source = "expensemanagement.png",
        WidthRequest = App.PageWidth - 2 * top,
        Aspect = Aspect.AspectFit
      };

      StackLayout headerLayout = new()
      {
        Margin = new Thickness(top, bottom, top, 0),
        Spacing = 0,
        BackgroundColor = HelperConstants.ColorBackgroundColor,
        Children = { dalrodexImage },
      };

      #endregion

      #region "Company Info"
      Label companyInfoLabel = new()
      {
        Text = DalrodexResources.CompanyInfoLabel,
        HorizontalTextAlignment = TextAlignment.Center,
        HorizontalOptions = LayoutOptions.Center,
      };

      Label companyInfoButton = new()
      {
        Text = DalrodexResources.CompanyInfoButton,
        HorizontalOptions = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.Center,
        TextColor = Colors.Blue,
      };

      // The URL is checked again when the label is tapped, not only when the page is built. An
      // empty value shows an alert instead of building a Uri from it.
      TapGestureRecognizer tap = new()
      {
        AutomationId = "CompanyInfoTap",
        NumberOfTapsRequired = 1,
        Command = new Command(async () =>
        {
          if(string.IsNullOrEmpty(DataStructure.CompanyInfoUrl))
          {
            await DisplayAlert(DalrodexResources.AboutPage_Title, DalrodexResources.AboutPage_NoCompnayUrl_Err, DalrodexResources.Message_OK);
            return;
          }
          else
            await Launcher.OpenAsync(new Uri(DataStructure.CompanyInfoUrl));
        })
      };

      companyInfoButton.GestureRecognizers.Add(tap);

      StackLayout companyInfoLayout = new()
      {
        Padding = new Thickness(30, 0, 30, 0),
        HorizontalOptions = LayoutOptions.Center,
        IsVisible = !string.IsNullOrEmpty(DataStructure.CompanyInfoUrl),
        Spacing = 0,
        Children = { companyInfoLabel, companyInfoButton }
      };
      #endregion

      #region "Versions"

      Label versionLabel = new() { Text = DalrodexResources.AboutPage_VersionLabel, TextColor = Colors.Black, HorizontalOptions = LayoutOptions.Start, FontAttributes = FontAttributes.Bold };

      Label clientVersionLabel = new() { Text = App.AppVersionNumber, TextColor = Colors.Black, HorizontalOptions = LayoutOptions.End };

      Label createLabel = new() { Text = DalrodexResources.AboutPage_CreatedBy, TextColor = Colors.Black, HorizontalOptions = LayoutOptions.Start, FontAttributes = FontAttributes.Bold };

      Label createCompanyLabel = new() { Text = DalrodexResources.AboutPage_DalrodexSoftware, TextColor = Colors.Black, HorizontalOptions = LayoutOptions.End };

      // Both columns get the same star weight, so they split the padded width equally. For
      // example, PageWidth 400 gives (400 - 60) / 2 = 170 for each.
      Double gridWidth = (App.PageWidth - 60) / 2;

      Grid versionGrid = new()
      {
        Padding = new Thickness(30, 0, 30, 0),
        RowSpacing = 2,
        ColumnSpacing = 0,
        RowDefinitions =
        {
          new RowDefinition() {Height = new GridLength(15, GridUnitType.Star)},
          new RowDefinition() {Height = new GridLength(15, GridUnitType.Star)},
        },
        ColumnDefinitions =
        {
          new ColumnDefinition() {Width = new GridLength(gridWidth, GridUnitType.Star)},
          new ColumnDefinition() {Width = new GridLength(gridWidth, GridUnitType.Star)},
        },
      };

      versionGrid.Add(versionLabel, 0, 0);
      versionGrid.Add(clientVersionLabel, 1, 0);

      versionGrid.Add(createLabel, 0, 1);
      versionGrid.Add(createCompanyLabel, 1, 1);

      #endregion

      #region "Privacy"
      Label privacyPolicyLabel = new()
      {
        Text = DalrodexResources.PrivacyPolicy_Caption,
        TextColor = Colors.Blue,
        HorizontalOptions = LayoutOptions.Center,
        FontSize = 10
      };

      TapGestureRecognizer tapPrivacyPolicy = new()
      {
        AutomationId = "PrivacyPolicyTap",
        NumberOfTapsRequired = 1,
        Command = new Command(async () =>
        {
          await Launcher.OpenAsync(new Uri("https://www.expensevendor.example/legal/cookies-and-privacy-policy"));
        })
      };

      privacyPolicyLabel.GestureRecognizers.Add(tapPrivacyPolicy);

      StackLayout privacyPolicyLayout = new()
      {
        Padding = new Thickness(0, 10, 0, 10),
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.End,
        Children = { privacyPolicyLabel }
      };

      #endregion

      // Pages taller than 500 get 40 above the version rows; very short screens get only 6.
      double headerPadding = App.PageHeight > 500 ? 40 : 6;

      StackLayout contentLayout = new()
      {
        Padding = new Thickness(0, headerPadding, 0, 0),
        Spacing = 10,
        VerticalOptions = LayoutOptions.Start,
        Children = { versionGrid },
      };

      Grid pageGrid = new()
      {
        Padding = new Thickness(0, 0, 0, 0),
        RowSpacing = 0,
        ColumnSpacing = 0,
        RowDefinitions =
        {
          new RowDefinition() {Height = new GridLength(extendToCenter, GridUnitType.Star)},
          new RowDefinition() {Height = new GridLength(extendToCenter, GridUnitType.Star)},
          new RowDefinition() {Height = new GridLength(extendToCenter, GridUnitType.Star)},
          new RowDefinition() {Height = new GridLength(extendToCenter, GridUnitType.Star)}
        },
        ColumnDefinitions =
        {
          new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)},
        },
      };

      // Row order sets the vertical order: header, version rows, company info, then the privacy
      // link in the bottom row.
      pageGrid.Add(headerLayout, 0, 0);
      pageGrid.Add(contentLayout, 0, 1);
      pageGrid.Add(companyInfoLayout, 0, 2);
      pageGrid.Add(privacyPolicyLayout, 0, 3);

      ScrollView pageView = new()
      {
        Padding = new Thickness(0, 0, 0, bottomSpace),
        Content = pageGrid,
      };

      //template
      documentPageContent = new DocumentPageTemplate(pageTopBar, pageView, false, true);
      // The template receives the top bar and the scroll view together and becomes the page's only
      // content.
      Content = documentPageContent;
    }

  }
}
