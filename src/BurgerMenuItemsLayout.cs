/*
 * Builds the side-menu settings list as a vertical stack of SettingsFieldElement rows in three
 * groups: security and home address, network usage, and system and about links. Tapping a row
 * either pushes a page on Navigation or runs a toggle handler that writes the choice into
 * DataStructure. Some handlers then start an expense upload through App.ExpensesFolder. The rows
 * are kept in fields so that UpdateHomeAddress and SetAddressFromLookupPage can refresh the home
 * address row later. Both of those methods need the constructor to have run first.
 */
using Microsoft.Maui.Authentication;
using ZennoRa.Pages;
using System.Diagnostics;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using Microsoft.Maui.Platform;
using ZennoRa.Custom_Controls.DocumentFields;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using ZennoRa.Interface;

namespace ZennoRa
{
    public class BurgerMenuItemsLayout : StackLayout
    {
        /// <summary>
        /// Owner of the menu. Its _BurgerMenuPage shows the photo permission alert, and its network
        /// status display is updated by the offline toggle.
        /// </summary>
        MainPageTemplate mainPageTemplate;
        SettingsFieldElement userSettings,
            appSecurity,
            homeAddressSettings,
            deleteHistorySettings,
            savePictureInFotosSetting,
            useOnlyWifiSetting,
            OSSystemSettings,
            aboutExpenseManagement;

        //Prevent toggles from activating the confirm alerts.
        private bool isProgrammaticToggle=false;

        /// <summary>
        /// The rows are built first. Then the new-documents flag is cleared and App.ExpensesFolder
        /// is told to update its downloaded-documents counter.
        /// </summary>
        public BurgerMenuItemsLayout(MainPageTemplate mainPageTemplate)
        {
            this.mainPageTemplate = mainPageTemplate;
            InitializeBurgerMenuItemsLayout();
            CreateBurgerMenuItemsLayout();
            DownloadDocumentsDetails.HaveNewDocuments = false;
            App.ExpensesFolder.expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
        }

        private void InitializeBurgerMenuItemsLayout()
        {
            BackgroundColor = Colors.Transparent;
            Margin = new Thickness(0, 0, 0, 0);
            Padding = new Thickness(0, 0, 0, 0);
            Spacing = 15;
            // Overrides the transparent colour set above, so the menu shows
            // HelperConstants.ColorBackgroundColor.
            BackgroundColor = HelperConstants.ColorBackgroundColor;
        }

        private void CreateBurgerMenuItemsLayout()
        {
            // The order of the groups here is the order they appear on screen, from top to bottom.
            Children.Add(CreateLoginSettingsElements());
            Children.Add(CreatePrivateDataSettingsElements());
            Children.Add(CreateSystemSettingsElements());
        }

        /// <summary>
        /// Both rows are tap-only links: one opens the operating system's settings for the app, the
        /// other pushes AboutPage.
        /// </summary>
        private StackLayout CreateSystemSettingsElements()
        {
            OSSystemSettings = new SettingsFieldElement(false, true, () =>
            {
                FileHelper.OpenGeneralAppSettings();
            })
            {
                SettingsImageSource = "settings_darkblue.png",
                SettingsTitle = DalrodexResources.SystemAppSettings,
                SettingsValue = string.Empty,
            };

            aboutExpenseManagement = new SettingsFieldElement(false, true, () =>
            {
                Navigation.PushAsync(new AboutPage());
            })
            {
                SettingsImageSource = "infocircle_darkblue.png",
                SettingsTitle = DalrodexResources.AboutExpenseAppLabel,
                SettingsValue = string.Empty,
            };

            return new StackLayout
            {
                Spacing = 1,
                Children =
                {
                    OSSystemSettings,
                    aboutExpenseManagement
                }
            };
        }

        /// <summary>
        /// Resolves the picked search result to a full mileage address, saves it as the home
        /// address and shows its AddressDetails in the home address row. homeAddressSettings must
        /// already exist, so call this only after construction.
        /// </summary>
        public async Task SetAddressFromLookupPage(AddressSearchDescription addressDetails)
        {
            var newAddress = await GeoStructure.GetFullMileageAddress(addressDetails, true);

            DataStructure.AddHomeAddress(newAddress);

            homeAddressSettings.SettingsValue = newAddress.AddressDetails;
        }

        /// <summary>
        /// Re-reads the stored home address string into its row, for when the address was changed
        /// elsewhere.
        /// </summary>
        public void UpdateHomeAddress()
        {
            homeAddressSettings.SettingsValue = DataStructure.GetHomeAddress();
        }

        /// <summary>
        /// Returns the security row and, only when DataStructure.AddressManagementEnabled is true,
        /// the home address row below it. The home address row opens AddressSearchPage with this
        /// layout passed in.
        /// </summary>
        private StackLayout CreateLoginSettingsElements()
        {
            userSettings = new SettingsFieldElement(true, true, () =>
            {
                Navigation.PushAsync(new LoginPage(true));
            })
            {
                SettingsImageSource = "profile_darkblue.png",
                SettingsTitle = DalrodexResources.Settings_UserProfile_FieldCaption,
                SettingsValue = DataStructure.AppUserId,
            };

            appSecurity = new SettingsFieldElement(false, true, () =>
            {
                Navigation.PushAsync(new SecuritySettingsPage());
            });

            appSecurity.SettingsImageSource = "appsecurity_darkblue.png";
            appSecurity.SettingsTitle = DalrodexResources.AppSikkerhedLabel;

            homeAddressSettings =
                new SettingsFieldElement(true, true, () =>
                {
                    Navigation.PushAsync(new AddressSearchPage(this, null, DalrodexResources.AddressPage_HomeAddress, null, 0));
                })
                {
                    SettingsImageSource = "homeaddress_darkblue.png",
                    SettingsTitle = DalrodexResources.AddressPage_HomeAddress,
                    SettingsValue = DataStructure.GetHomeAddress(),
                };

            StackLayout stackLayout = new StackLayout
            {
                Spacing = 1,
                Children =
                {
                    appSecurity
                }
            };
            if (DataStructure.AddressManagementEnabled)
            {
                stackLayout.Children.Add(homeAddressSettings);
            }
            return stackLayout;
        }

        /// <summary>
        /// Of the rows set up here, only the WiFi-only row is added to the returned stack. Each row
        /// is still initialised from its DataStructure value.
        /// </summary>
        private StackLayout CreatePrivateDataSettingsElements()
        {
            deleteHistorySettings = new SettingsFieldElement(true, true, () =>
            {
            });

            deleteHistorySettings.SettingsImageSource = "history_darkblue.png";
            deleteHistorySettings.SettingsTitle = DalrodexResources.DeleteHistoryLabel;
            deleteHistorySettings.SettingsValue = DataStructure.GetDeleteHistoryString();

            savePictureInFotosSetting = new SettingsFieldElement(true, true, saveImageLocallySwitch_Toggled);

            savePictureInFotosSetting.SettingsImageSource = "camera_darkblue.png";
            savePictureInFotosSetting.SettingsTitle = DalrodexResources.SaveImagesLocallyLabel;

            // The flag is raised around this assignment so that saveImageLocallySwitch_Toggled
            // returns at once if setting the value fires the toggle handler.
            isProgrammaticToggle = true;
            savePictureInFotosSetting.SettingsValue = DataStructure.SaveImageInCameraRoll;
            isProgrammaticToggle = false;

            useOnlyWifiSetting = new SettingsFieldElement(true, true, wifiConnectionSwitch_Toggled);
            useOnlyWifiSetting.SettingsImageSource = "wifi_darkblue.png";
            useOnlyWifiSetting.SettingsTitle = DalrodexResources.UseOnlyWiFi_Caption;
            useOnlyWifiSetting.SettingsValue = DataStructure.WiFiOnlyConnection;
            return new StackLayout
            {
                Spacing = 1,
                Children =
                {
                    useOnlyWifiSetting,
                }
            }; ;
        }

        /// <summary>
        /// Keeps DataStructure.SaveImageInCameraRoll in step with the photo permission. Example: on
        /// Android with StorageWrite Denied, permission is requested, and the switch and setting
        /// follow whether it was granted. With permission Granted and the setting off, the switch's
        /// state is stored. With the setting already on, both the setting and the switch are turned
        /// off. Always returns true.
        /// </summary>
        async Task<bool> saveImageLocallySwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (!isProgrammaticToggle)
            {
                Microsoft.Maui.Controls.Switch thisSwitch = (Microsoft.Maui.Controls.Switch)sender;
                //Permission is unknown at this time, since it is an ON/OFF switch!
                bool permissionIsUnknown = false;

                PermissionStatus permissionStatus;
                
                // iOS needs photo library access; other platforms need storage write access.
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    permissionStatus = await Permissions.CheckStatusAsync<Permissions.Photos>();
                else
                    permissionStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                
                // Unknown on any platform, or Denied on Android, means a request can still be
                // made, so the result of the request decides the switch instead of the user's tap.
                if (permissionStatus == PermissionStatus.Unknown || 
                   (DeviceInfo.Platform == DevicePlatform.Android && permissionStatus == PermissionStatus.Denied))
                {
                    permissionIsUnknown = true; //Request permission below, an ignore the switch value

                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                        permissionStatus = await Permissions.RequestAsync<Permissions.Photos>();
                    else
                    {
                        // If the request throws, permissionStatus keeps the checked value, which
                        // is not Granted, so the switch ends up off.
                        try
                        {
                            permissionStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                        }
                        catch (Exception) //Just in case...
                        {
                            //On Android 14, then StorageWrite is not available...
                        }
                    }
                    thisSwitch.IsToggled = (permissionStatus == PermissionStatus.Granted);
                    DataStructure.SaveImageInCameraRoll = thisSwitch.IsToggled;
                }

                // Reached only when no permission request was made above.
                if (!permissionIsUnknown)
                {
                    // Turning the switch on with permission granted stores the switch's new state.
                    // Any other case, including turning it off, resets the setting to off.
                    if (!DataStructure.SaveImageInCameraRoll && permissionStatus == PermissionStatus.Granted)
                    {
                        //User has approved
                        DataStructure.SaveImageInCameraRoll = thisSwitch.IsToggled;
                    }
                    else //Revert back to default setting
                    {
                        //User has rejected?
                        DataStructure.SaveImageInCameraRoll = false;
                        thisSwitch.IsToggled = false;

                        // The alert is shown only when permission is missing and the burger menu
                        // page exists to show it.
                        if (permissionStatus != PermissionStatus.Granted && 
                            mainPageTemplate != null && mainPageTemplate._BurgerMenuPage != null)
                        {
                             await mainPageTemplate._BurgerMenuPage.DisplayAlert(DalrodexResources.SettingsPage_Title,
                                DalrodexResources.Settings_ChangePermissionsForPhotos_Msg, DalrodexResources.Message_OK);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only sets the expense info text shown for push data; the switch value is not read.
        /// </summary>
        async Task<bool> pushNotificationSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg = "Show Push Data";
            return true;
        }

        /// <summary>
        /// Stores the switch value. When WiFi-only is turned off, expenses are uploaded straight
        /// away, since any connection may now be used.
        /// </summary>
        async Task<bool> wifiConnectionSwitch_Toggled(object sender, ToggledEventArgs e)
        {
             DataStructure.WiFiOnlyConnection = e.Value;
             if (!DataStructure.WiFiOnlyConnection)
             {
                 await App.ExpensesFolder.UploadExpensesAsync();
             }
             return true;
        }
        /// <summary>
        /// Follows the same pattern as the WiFi handler, but for forced offline mode. It then shows
        /// the connection as online when offline is not forced, and flags the start page message to
        /// reflect the forced state.
        /// </summary>
        async Task<bool> offlineStatusSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            DataStructure.ForceConnectionOffline = e.Value;
            if (!DataStructure.ForceConnectionOffline)
            {
                await App.ExpensesFolder.UploadExpensesAsync();
            }
            mainPageTemplate.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
            App.ExpensesFolder.startPageMessageInfo.ForceOfflineConnectionState = true;
            return true;
        }
    }
}
