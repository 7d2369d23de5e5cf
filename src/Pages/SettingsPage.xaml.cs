/*
 * Builds the settings screen entirely in code, as three grouped sections of SettingsFieldElement
 * rows inside a page template with its own top bar. The constructor calls InitializeSettingsPage
 * to create the top bar, the outer stack and the template, and then CreateSettingsPage, which
 * appends the login, private-data and system section stacks in that order. Each row gets an action
 * delegate: plain rows open another page or launch something, and switch rows use handlers that
 * write the new state into DataStructure. Leaving the page asks DataStructure to save its
 * settings.
 */
using Microsoft.Maui.Graphics;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using System.Threading.Tasks;


namespace ZennoRa.Pages;


public class SettingsPage : ContentPage
{
    /// <summary>
    /// Built once in InitializeSettingsPage; settingsStack is the container the section stacks are
    /// appended to, and documentPageContent wraps it together with the top bar.
    /// </summary>
    DocumentPageTopBar pageTopBar;
    DocumentPageTemplate documentPageContent;
    ScrollView settingsScrollContent;
    StackLayout settingsStack;

    // Login Settings
    SettingsFieldElement userSettings;
    /// <summary>
    /// Row fields are assigned by the Create methods, not the constructor, so they stay null until
    /// CreateSettingsPage has run.
    /// </summary>
    SettingsFieldElement appSecurity;

    // Private Data settings.
    SettingsFieldElement deleteHistorySettings;

    // Photo settings for how images are saved
    SettingsFieldElement savePictureInFotosSetting;
    // WiFi settings. Only WiFi or any connection
    SettingsFieldElement useOnlyWifiSetting;

    // System Settings
    SettingsFieldElement OSSystemSettings;
    SettingsFieldElement emailFeedbackSettings;
    SettingsFieldElement aboutExpenseManagement;

    public SettingsPage()
    {
        // The Shell bar is hidden because pageTopBar supplies the title and back action instead.
        Shell.SetNavBarIsVisible(this, false);

        // This has to run first, because CreateSettingsPage adds into settingsStack, which is
        // still null before this call.
        InitializeSettingsPage();
        CreateSettingsPage();

        Content = documentPageContent;
    }

    /// <summary>
    /// The order of these calls is the top-to-bottom order of the sections on screen.
    /// </summary>
    void CreateSettingsPage()
    {
        // User Settings.
        settingsStack.Children.Add(CreateLoginSettingsElements());

        // Private data settings
        settingsStack.Children.Add(CreatePrivateDataSettingsElements());

        // System Settings
        settingsStack.Children.Add(CreateSystemSettingsElements());
      }

    void InitializeSettingsPage()
    {
        BackgroundColor = HelperConstants.ColorBackgroundColor;

        pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.SettingsPage_Title);
        pageTopBar.LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Back_Title;
        // The back button pops to the root of the navigation stack, not just one page back.
        pageTopBar.LeftButtonAction = async () => { await Navigation.PopToRootAsync(true); };

        // Sections are spaced 20 apart, while rows inside each section stack are only 1 apart.
        settingsStack = new StackLayout() { Padding = new Thickness(0, 20, 0, 0), Spacing = 20, BackgroundColor = HelperConstants.ColorBackgroundColor };
        documentPageContent = new DocumentPageTemplate(pageTopBar, settingsStack, false, true);
    }

    /// <summary>
    /// The toggle handlers only assign DataStructure properties. Saving here, each time the page
    /// disappears, also covers leaving through a row that pushes another page.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Lets make sure we save the changes when we leave the Settings page.
        DataStructure.SaveDalrodexRegSettings();
    }


    /// <summary>
    /// Each system row has an icon and no value field, so SettingsValue is set to an empty string.
    /// </summary>
    StackLayout CreateSystemSettingsElements()
    {
        // Eg. Language etc.
        OSSystemSettings = new SettingsFieldElement(haveValueField: false, haveFieldIcon: true, action: () =>
        {
            FileHelper.OpenGeneralAppSettings();
        })
        { SettingsImageSource = "settings_svg.png", SettingsTitle = Resx.DalrodexResources.SystemAppSettings, SettingsValue = string.Empty };

        emailFeedbackSettings = new SettingsFieldElement(haveValueField: false, haveFieldIcon: true, action: () =>
        {
            // emailURL is set only for iOS and Android; on any other platform it stays empty, and
            // the check below skips the launch. The subject carries the platform name followed by
            // App.AppVersionNumber.
            string emailURL = string.Empty;
           
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    emailURL = "mailto:appfeedback@expenses.example?subject=iOS version - " + App.AppVersionNumber;
                    break;
                case Device.Android:
                    emailURL = "mailto:appfeedback@expenses.example?subject=Android version - " + App.AppVersionNumber;
                    break;
            }

            if (!string.IsNullOrEmpty(emailURL))
            {
                Launcher.OpenAsync(emailURL);
            }
        })
        { SettingsImageSource = "email_darkblue.png", SettingsTitle = Resx.DalrodexResources.Settings_SendEmailFeedback_FieldCaption, SettingsValue = string.Empty };

        aboutExpenseManagement = new SettingsFieldElement(haveValueField: false, haveFieldIcon: true, action: () =>
        {
            Navigation.PushAsync(new AboutPage());
        })
        { SettingsImageSource = "infocircle_darkblue.png", SettingsTitle = Resx.DalrodexResources.AboutExpenseAppLabel, SettingsValue = string.Empty };

        return new StackLayout()
        {
            Spacing = 1,
            Children =
            {
                OSSystemSettings, emailFeedbackSettings, aboutExpenseManagement
            }
        };

    }


    /// <summary>
    /// The profile row shows a value field filled with DataStructure.AppUserId, which is read once
    /// when the section is built.
    /// </summary>
    StackLayout CreateLoginSettingsElements()
    {
        // User Settings
        userSettings = new SettingsFieldElement(haveValueField: true, haveFieldIcon: true, action: () => { Navigation.PushAsync(new LoginPage(true)); });
        userSettings.SettingsImageSource = "profile_darkblue.png";
        userSettings.SettingsTitle = Resx.DalrodexResources.Settings_UserProfile_FieldCaption;
        userSettings.SettingsValue = DataStructure.AppUserId;

        appSecurity = new SettingsFieldElement(haveValueField: false, haveFieldIcon: true, action: () => { Navigation.PushAsync(new SecuritySettingsPage()); });
        appSecurity.SettingsImageSource = "lock_darkblue.png";
        appSecurity.SettingsTitle = Resx.DalrodexResources.AppSikkerhedLabel;

        return new StackLayout()
        {
            Spacing = 1,
            Children =
            {
                userSettings,
                appSecurity
            }
        };

    }

    StackLayout CreatePrivateDataSettingsElements()
    {
        // Delete History Settings.
        // Here we decide, after how many days we will intern delete data from the device.

        // History Settings
        deleteHistorySettings = new SettingsFieldElement(haveValueField: true, haveFieldIcon: true, action: () =>  {  });
        deleteHistorySettings.SettingsImageSource = "history_darkblue.png";
        deleteHistorySettings.SettingsTitle = Resx.DalrodexResources.DeleteHistoryLabel;
        deleteHistorySettings.SettingsValue = DataStructure.GetDeleteHistoryString();


        // Save pictures in the devcie's camera roll
        savePictureInFotosSetting = new SettingsFieldElement(true, true, saveImageLocallySwitch_Toggled);
        savePictureInFotosSetting.SettingsImageSource = "camera_darkblue.png";
        savePictureInFotosSetting.SettingsTitle = Resx.DalrodexResources.SaveImagesLocallyLabel;
        savePictureInFotosSetting.SettingsValue = DataStructure.SaveImageInCameraRoll;


        // Wifi settings
        useOnlyWifiSetting = new SettingsFieldElement(true, true, wifiConnectionSwitch_Toggled);
        useOnlyWifiSetting.SettingsImageSource = "wifi_darkblue.png";
        useOnlyWifiSetting.SettingsTitle = Resx.DalrodexResources.UseOnlyWiFi_Caption;
        useOnlyWifiSetting.SettingsValue = DataStructure.WiFiOnlyConnection;

        return new StackLayout()
        {
            Spacing = 1,
            Children =
            {
                useOnlyWifiSetting,
            }
        };
        
    }



    /// <summary>
    /// The new state comes from the sender's IsToggled, so the sender must be a Switch or the cast
    /// throws InvalidCastException. The method returns an already completed true.
    /// </summary>
    async Task<bool> saveImageLocallySwitch_Toggled(object sender, ToggledEventArgs e)
    {
        DataStructure.SaveImageInCameraRoll = (bool)((Switch)sender).IsToggled;
        return await Task.FromResult(true);
    }

    /// <summary>
    /// The new state is taken from e.Value. Only switching Wi-Fi-only off, which allows cellular
    /// data, starts an upload; switching it on just stores the value.
    /// </summary>
    async Task<bool> wifiConnectionSwitch_Toggled(object sender, ToggledEventArgs e)
    {
        DataStructure.WiFiOnlyConnection = e.Value;

        // If we change from Wifi Only to Alloe Cellular Data on then we upload data.
        if (!DataStructure.WiFiOnlyConnection)
        {
            // The returned task is not awaited, so the handler returns true without waiting for
            // the upload to finish.
            App.ExpensesFolder.UploadExpensesAsync();
        }

        return await Task.FromResult(true);
    }
}
