/*
 * Shows the security settings: a password row (built but not added when Windows login is used), a
 * pin code switch, a change-pin row and a biometric unlock switch, above a user info block. The
 * constructor reads the biometry type once, then builds the controls and lays them out.
 * OnAppearing refreshes the masked values and clears startUp, so both switch handlers ignore
 * toggles raised while the initial values are assigned. The pin code handler records the state
 * from before the change in boolValueBefore and opens PinCodePage with a reference back to this
 * page. SetUsePinCode and SetUseTouchId let other code set the switches afterwards.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    public class SecuritySettingsPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        ScrollView settingsScrollContent;
        StackLayout settingsStack;

        UserInfoControl userInfoLayout;
        StackLayout userInfoLayoutStack;

        SettingsFieldElement passwordSettings;
        SettingsFieldElement usePinCodeSetting;
        SettingsFieldElement newPinCodeSetting;
        SettingsFieldElement useTouchIdSetting;

        /// <summary>
        /// Result of the first CanInvokeTouchId call. In TouchIdErrorParser the value 2 selects the
        /// Face ID texts and any other value selects the Touch ID texts.
        /// </summary>
        long authenticationBiometryType;
        /// <summary>
        /// True until the first OnAppearing, so the switch handlers skip the events raised while
        /// SettingsValue is first set in the constructor.
        /// </summary>
        bool startUp = true;
        /// <summary>
        /// Pin switch state recorded just before the pin code page opens, as 0 or 1; -1 means
        /// nothing is recorded.
        /// </summary>
        int boolValueBefore = -1;

        public SecuritySettingsPage()
        {
            Shell.SetNavBarIsVisible(this, false);

            long outErrorCode;

            // The error code is discarded here and only the returned type is kept. It is read
            // later when error texts are built.
            authenticationBiometryType = FileHelper.CanInvokeTouchId(out outErrorCode);

            InitializeSecuritySettingsPage();
            // InitializeSecuritySettingsPage must run first, because this call adds children to
            // settingsStack and uses userInfoLayoutStack, both created there.
            CreateSecuritySettingsPage();

            Content = documentPageContent;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Shows a mask rather than the stored values. An empty password gives a value of four
            // spaces and an empty pin code gives an empty string. Because this runs on every
            // appearance, changes made on the password and pin pages show after returning.
            passwordSettings.SettingsValue = string.IsNullOrEmpty(DataStructure.AppUserPassword) ? "    " : "* * * * * *";
            newPinCodeSetting.SettingsValue = string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? string.Empty : "* * * *";

            // Clearing startUp here, not in the constructor, means the handlers only act on
            // toggles made after the page is shown. Resetting boolValueBefore lets the next pin
            // switch change be handled even if the switch was reverted while the pin page was
            // open.
            startUp = false;
            boolValueBefore = -1;
        }

        void InitializeSecuritySettingsPage()
        {
            BackgroundColor = Colors.White;

            // Header
            pageTopBar = new DocumentPageTopBar(DalrodexResources.AppSikkerhedLabel)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
            };

            // Action: back button
            pageTopBar.LeftButtonAction = async () => await Navigation.PopAsync(true);

            // User Info Layout
            userInfoLayout = new UserInfoControl();
            // Bottom block of the settings stack; its bottom padding is 60 on notch phones and 30
            // otherwise.
            userInfoLayoutStack = new StackLayout()
            {
                Padding = new Thickness(0, 10, 0, App.IsNotchPhone ? 60 : 30),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children =
                {
                    userInfoLayout,
                }
            };

            settingsStack = new StackLayout()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 20,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            // Page content
            documentPageContent = new DocumentPageTemplate(pageTopBar, settingsStack, false, true);
        }

        void CreateSecuritySettingsPage()
        {
            StackLayout passwordElementsLayout = CreatePasswordElements();
            // The password row is always built, so passwordSettings is set for OnAppearing, but it
            // is only placed in the layout when Windows login is off.
            if (!DataStructure.UseWindowsLogin)
            {
                settingsStack.Children.Add(passwordElementsLayout);
            }

            StackLayout pinCodeElementsLayout = CreatePinCodeElements();
            settingsStack.Children.Add(pinCodeElementsLayout);

            settingsStack.Children.Add(userInfoLayoutStack);
        }

        StackLayout CreatePasswordElements()
        {
            // Password
            passwordSettings = new SettingsFieldElement(true, true, () =>
           {
               // Changing the password needs a connection; when offline only an alert is shown.
               // Neither PushAsync nor DisplayAlert is awaited, so the callback returns at once.
               if (DataStructure.IsConnected)
               {
                   Navigation.PushAsync(new ChangePasswordPage());
               }
               else
               {
                   DisplayAlert(DalrodexResources.AppSikkerhedLabel, DalrodexResources.AddressPage_NoInternet_Err, DalrodexResources.Message_OK);
               }
           })
            {
                SettingsImageSource = "lock_darkblue.png",
                SettingsTitle = DalrodexResources.PasswordLabel,
            };

            StackLayout passwordElementLayout = new StackLayout()
            {
                Spacing = 1,
                Children =
                {
                    passwordSettings
                }
            };

            return passwordElementLayout;
        }

        StackLayout CreatePinCodeElements()
        {
            // Use Pin Code
            usePinCodeSetting = new SettingsFieldElement(true, true, UsePinCodeSwitch_Toggled)
            {
                SettingsImageSource = "pincode_darkblue.png",
                SettingsTitle = DalrodexResources.PinCode_PinCodeLabel,
                SettingsValue = !string.IsNullOrEmpty(DataStructure.AppUserPinCode)
            };

            // Change Pin Code
            newPinCodeSetting = new SettingsFieldElement(true, true, () =>
            {
                // Tapping the row does nothing while no pin code is stored. When one is stored,
                // the ternary below yields "ChangePinCode".
                if (!string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                {
                    Navigation.PushAsync(new PinCodePage(string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? "NewPinCode" : "ChangePinCode", false));
                }
            })
            {
                SettingsImageSource = "pincode_darkblue.png",
                SettingsTitle = DalrodexResources.PinCode_NewPinCodeLabel
            };

            // Use Touch ID
            useTouchIdSetting = new SettingsFieldElement(true, true, UseTouchIdSwitch_Toggled)
            {
                SettingsImageSource = authenticationBiometryType == 2 ? "biometric_unlock_darkblue.png" : "biometric_unlock_darkblue.png",
                SettingsTitle = DalrodexResources.Security_BiometricUnlock_Title,
                SettingsValue = DataStructure.TouchIdEnabled
            };

            StackLayout settingsContent = new StackLayout()
            {
                Spacing = 1,
                Children =
                {
                    usePinCodeSetting,
                    newPinCodeSetting,
                    useTouchIdSetting
                }
            };

            return settingsContent;
        }

        string TouchIdErrorParser(long errorCode)
        {
            string retMessage = string.Empty;

            // Error code 1 maps to the missing hardware text, 2 to the nothing enrolled text, and
            // any other code to the not activated text, each in its Face ID or Touch ID form. For
            // example, code 2 with biometry type 2 picks FaceId_NoFaceAnrolled, which is then
            // placed into the FaceId_FaceAutNotAvailable_Err format string.
            switch (errorCode)
            {
                case 1:
                    retMessage = authenticationBiometryType == 2 ? DalrodexResources.FaceId_HardwareNotDetected_Err : DalrodexResources.Touch_HardwareNotDetected_Err;
                    break;
                case 2:
                    retMessage = authenticationBiometryType == 2 ? DalrodexResources.FaceId_NoFaceAnrolled : DalrodexResources.Touch_NoFingerprintAnrolled;
                    break;
                default:
                    retMessage = authenticationBiometryType == 2 ? DalrodexResources.FaceId_NotActivated : DalrodexResources.Touch_NotActivated;
                    break;
            }

            return string.Format(authenticationBiometryType == 2 ? DalrodexResources.FaceId_FaceAutNotAvailable_Err : DalrodexResources.Touch_TouchAutNotAvailable_Err, retMessage);
        }

        /// <summary>
        /// With too many failed pin attempts the switch is forced off. Otherwise the handler acts
        /// when nothing is recorded, or when the switch differs from the recorded state. It records
        /// !IsToggled, the state before the user's change, then opens PinCodePage: to create a pin
        /// when none is stored, or to confirm turning it off when one is. Example: the switch goes
        /// from on to off with a pin stored, so 1 is recorded. If the switch later reports on
        /// again, 1 converts to true, which equals IsToggled, so no second page is pushed until
        /// OnAppearing resets the value.
        /// </summary>
        async Task<bool> UsePinCodeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (!startUp) //Ignoring the first startup values
            {
                Switch pinCodeSwitch = sender as Switch;
                bool boolCcValueBefore = false;

                try
                {
                    // Convert.ToBoolean of an int is true for any nonzero value, so -1 gives true.
                    // That is why the -1 case is tested on its own before this value is compared.
                    boolCcValueBefore = Convert.ToBoolean(boolValueBefore);
                }
                catch { }

                if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
                {
                    // Display error
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.PinCode_WongPinCodeTurnOffPinCode_Msg, DalrodexResources.Message_OK);
                    // The switch is turned off from code only after the alert has been dismissed.
                    pinCodeSwitch.IsToggled = false;
                }
                else if (boolValueBefore == -1 || boolCcValueBefore != pinCodeSwitch.IsToggled)
                {
                    // Without a password and without Windows login the user is only told to log
                    // on; the switch is left as the user set it.
                    if (string.IsNullOrEmpty(DataStructure.AppUserPassword) && !DataStructure.UseWindowsLogin)
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, "You have to log on before changing Pin Code", DalrodexResources.Message_OK);
                    }
                    else if (string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                    {
                        boolValueBefore = Convert.ToInt32(!pinCodeSwitch.IsToggled);
                        // _SecuritySettingsPage gives PinCodePage this page, whose public
                        // SetUsePinCode and SetUseTouchId update the switches.
                        await Navigation.PushAsync(new PinCodePage(string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? "NewPinCode" : "ChangePinCode", false) { _SecuritySettingsPage = this } );
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                    {
                        boolValueBefore = Convert.ToInt32(!pinCodeSwitch.IsToggled);
                        await Navigation.PushAsync(new PinCodePage("AuthenticationDisablePin", false) { DisablePinCode = true, _SecuritySettingsPage = this });
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only turning the switch on is checked. Availability is read again, then a stored pin
        /// code is required, then a biometric prompt must succeed; any failure turns the switch
        /// off. Turning it off, or any event during startup, skips the checks. In every case the
        /// final switch state is written to TouchIdEnabled and saved.
        /// </summary>
        async Task<bool> UseTouchIdSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Switch thisSwitch = (Switch)sender;

            //Ignoring the first startup values
            if (thisSwitch != null)
            {
                if (!startUp) 
                {
                    if (thisSwitch.IsToggled)
                    {
                        long outErrorCode;

                        long isAvailable = FileHelper.CanInvokeTouchId(out outErrorCode);

                        // Any nonzero error code shows the text built by TouchIdErrorParser. The
                        // alert is not awaited, so the switch is turned off while the alert is
                        // still open.
                        if (outErrorCode != 0 && thisSwitch.IsToggled)
                        {
                            DisplayAlert(DalrodexResources.AppSikkerhedLabel, TouchIdErrorParser(outErrorCode), DalrodexResources.Message_OK);
                            thisSwitch.IsToggled = false;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(DataStructure.AppUserPinCode))  // No Pin Code set yet
                            {
                                DisplayAlert(DalrodexResources.AppSikkerhedLabel, DalrodexResources.BiometricLogin_PinCodeNeeded_Err, DalrodexResources.Message_OK);
                                thisSwitch.IsToggled = false;
                            }
                            else
                            {
                                // When the returned type is 0 and there is no error code, no
                                // prompt is shown and the switch stays on. The save below then
                                // stores it as enabled.
                                if (isAvailable != 0)
                                {
                                    if (!await FileHelper.InvokeTouchId(DalrodexResources.PinCode_AuthenticateToProceedTouchId_Msg))
                                    {
                                        thisSwitch.IsToggled = false;
                                    }
                                    DataStructure.TouchIdEnabled = thisSwitch.IsToggled;
                                }
                            }
                        }
                    }
                }
            }

            // Save settings in all cases
            DataStructure.TouchIdEnabled = thisSwitch.IsToggled; 
            // Runs for both on and off changes, so turning the switch off is persisted too.
            DataStructure.SaveDalrodexRegSettings();

            return true;
        }

        /// <summary>
        /// Sets the biometric switch for code outside this page and saves the value at once, as the
        /// Touch ID handler does.
        /// </summary>
        public async void SetUseTouchId(bool toggleValue)
        {
            useTouchIdSetting.SettingsValue = toggleValue;
            DataStructure.TouchIdEnabled = toggleValue;
            DataStructure.SaveDalrodexRegSettings();
        }
        /// <summary>
        /// Only updates the pin code switch; unlike SetUseTouchId it saves nothing.
        /// </summary>
        public async void SetUsePinCode(bool toggleValue)
        {
            usePinCodeSetting.SettingsValue = toggleValue;
        }
    }
}
