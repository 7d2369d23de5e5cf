/*
 * Builds a login page in code: user id and password boxes, one action button that switches between
 * login and logout, a password reset link, a Microsoft sign-in tap target and a hidden demo-mode
 * switch reached by tapping the logo. The constructor reads launch parameters and stored
 * credentials, creates every control, then arranges them in an absolute layout inside a scroll
 * view. The action button, the password box's Completed event, auto-login from parameters and a
 * Microsoft sign-in with UseWindowsLogin set all lead to ActionRequest. ActionRequest uses the
 * isLogin flag to choose logout or login and, after a login, routes to the single company or to a
 * company selection page. Taps on cancel, reset, Microsoft sign-in and the logo do nothing while
 * the busy overlay reports busy.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using System;
using CommunityToolkit.Mvvm.Messaging;

using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

using static ZennoRa.HelperConstants;

namespace ZennoRa.Pages
{
    public partial class LoginPage : ContentPage
    {
        #region variables
        /// <summary>
        /// Copy of the login box text taken by ActionRequest just before a request; LoginRequest
        /// trims it into DataStructure.AppUserId.
        /// </summary>
        string userLoginData;
        /// <summary>
        /// Password handed to LoginRequest; set from the password box only when a newly typed
        /// password is present, and cleared on logout.
        /// </summary>
        string userPasswordData;
        /// <summary>
        /// Shown in the password box instead of the stored password when one exists. ActionRequest
        /// treats this exact text as "no new password typed", so an untouched box does not trigger
        /// a login unless a Windows access token exists.
        /// </summary>
        const string passwordStart = "***1@3#5A*";
        /// <summary>
        /// True while logged in. It picks the action caption, disables the password box and makes
        /// ActionRequest log out instead of log in; LoginRequest, LogoutRequest and the demo switch
        /// keep it in step.
        /// </summary>
        bool isLogin;

        Label demoLabel;
        /// <summary>
        /// Counts consecutive logo taps toward the demo switch; it is reset to 0 at the seventh
        /// tap, when ClickLearnEnabled is set, or when data loading blocks the switch.
        /// </summary>
        int numberOfImageHit;
        /// <summary>
        /// Set just before the company selection page is pushed from the settings route;
        /// OnAppearing clears it and pops a modal page when the page shows again.
        /// </summary>
        bool popPage;

        readonly string requestButtonLoginStr = DalrodexResources.Button_Login;
        readonly string requestButtonLogoutStr = DalrodexResources.Button_Logout;

        /// <summary>
        /// Launch-parameter credentials, copied only when both App values are non-empty;
        /// AutoLoginFromParameter uses them once and then empties them.
        /// </summary>
        string parameterLogin = string.Empty;
        string parameterPassword = string.Empty;

        #endregion

        #region controls
        Label? cancelLabel;
        Label? newPasswordLabel;
        Label? microsoftLoginLabel;

        // logoLayout
        Image? expenseLogo;

        // valueStack
        Image? microsoftLogoImage;
        StackLayout? microsoftLoginStack;
        StackLayout? expenseLogoStack;
        StackLayout? valueStack;
        DalrodexUnderline? loginSeperatorLineLayout;
        StackLayout? seperatorLineStack;
        AbsoluteLayout? contentLayout;

        // ProductName and version info
        ProductVersionInfo? productNameAndVersionInfo;

        StackLayout? contentStack;
        RoundedTextBox? loginTextBox;
        RoundedTextBox? passwordTextBox;

        StartPageAction? loginAction;
        BusyOverlay? busyOverlay;
        #endregion

        #region Constructor

        /// <summary>
        /// Estimated height of the login block, summed in InitializeLoginPage from both text boxes,
        /// the action control and ten times the stack spacing; SetupLoginPage uses it to center
        /// contentStack vertically.
        /// </summary>
        double loginBoxStackHeight;

        /// <summary>
        /// The order of the three calls matters: SetupLoginPage adds the controls that
        /// InitializeLoginPage creates, and InitializeLoginPage relies on fields being set first,
        /// so the layout step must come last.
        /// </summary>
        public LoginPage(bool fromSettingsPage)
        {
            // Tells recipients registered for the "BackButtonStatus" token whether the page came
            // from settings, along with the login-required text; OnDisappearing sends true with
            // empty text when the page leaves.
            WeakReferenceMessenger.Default.Send(new MessageContainer(fromSettingsPage, DalrodexResources.LoginIsRequiredToContinue_Msg), "BackButtonStatus");
            this.FromSettingsPage = fromSettingsPage;
            Shell.SetNavBarIsVisible(this, false);

            SetParameterLogin();

            InitializeLoginPage();
            SetupLoginPage();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the page; it detaches the Completed
        /// handlers hooked up in InitializeLoginPage, checking for null because the boxes are
        /// nullable fields.
        /// </summary>
        ~LoginPage()
        {
            if (passwordTextBox != null)
            {
                passwordTextBox.TextField.Completed -= this.PasswordTextField_Completed;
            }

            if (loginTextBox != null)
            {
                loginTextBox.TextField.Completed -= this.LoginTextField_Completed;
            }
        }

        /// <summary>
        /// Both launch values must be present; if either is null or empty, the parameter fields
        /// stay empty and AutoLoginFromParameter does nothing.
        /// </summary>
        void SetParameterLogin()
        {
            if (!string.IsNullOrEmpty(App.AppLoginParameterString) && !string.IsNullOrEmpty(App.AppPasswordParameterString))
            {
                parameterLogin = App.AppLoginParameterString;
                parameterPassword = App.AppPasswordParameterString;
            }
        }

        /// <summary>
        /// Loads the stored user id, stored password and current login state, then creates every
        /// control with its handlers. It also adds to loginBoxStackHeight as the controls are made.
        /// </summary>
        void InitializeLoginPage()
        {
            userLoginData = DataStructure.AppUserId;
            userPasswordData = DataStructure.AppUserPassword;
            this.isLogin = DataStructure.IsLoginToService(false);

            BackgroundColor = HelperConstants.ColorBackgroundColor;
            //Login
            this.loginTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("profile_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.LoginFieldPlaceholder,
                Text = userLoginData,
                KeyBoardType = Microsoft.Maui.Keyboard.Email,
                FontSize = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 16 : 16
            };
            // Pressing return in the login box moves focus to the password box instead of
            // submitting.
            loginTextBox.TextField.Completed += LoginTextField_Completed;

            //Password
            this.passwordTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.PasswordFieldPlaceholder,
                IsPasswordField = true,
                Text = string.IsNullOrEmpty(DataStructure.AppUserPassword) ? string.Empty : passwordStart,
                FontSize = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 16 : 16
            };
            passwordTextBox.TextField.Completed += PasswordTextField_Completed;
            // While logged in the password box is locked; LogoutRequest and either branch of the
            // demo switch enable it again.
            passwordTextBox.IsFieldEnabled = !isLogin;
            // Starts the height estimate; the action height and spacing are added further down.
            loginBoxStackHeight = loginTextBox.BoxHeight + passwordTextBox.BoxHeight;

            // Caption depends on the login state read above, so a page opened while logged in
            // shows the logout caption.
            var loginCaptionStr = isLogin ? requestButtonLogoutStr : requestButtonLoginStr;

            // cancelLabel
            cancelLabel = new Label
            {
                Text = DalrodexResources.HeaderAction_Cancel_Title,
                TextColor = HelperConstants.ColorForegroundBlue,
                WidthRequest = App.PageWidth / 2 - 30,
                FontSize = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 13 : 13,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            TapGestureRecognizer cancelTapGestureRecognizer = new TapGestureRecognizer();
            cancelTapGestureRecognizer.NumberOfTapsRequired = 1;
            // Leaves the page only when DataStructure.IsLoginToService(true) returns true and no
            // request is running. The label holding this gesture is shown only when the page came
            // from settings.
            cancelTapGestureRecognizer.Command = new Microsoft.Maui.Controls.Command(() =>
            {
                if (DataStructure.IsLoginToService(true))
                {
                    if (!busyOverlay.IsOverLayBusy)
                    {
                        this.Navigation.PopAsync();
                    }
                }
            });
            this.cancelLabel.GestureRecognizers.Add(cancelTapGestureRecognizer);

            //newPasswordLabel
            double newWidth = (App.PageWidth / 2) - 30;
            this.newPasswordLabel = new Label
            {
                Text = DalrodexResources.ResetPassword_Button,
                TextColor = HelperConstants.ColorForegroundBlue,
                Padding = new Thickness(0, 0, 25, 0),
                WidthRequest = newWidth,
                FontSize = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 13 : 13,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End
            };

            var newPasswordTapGestureRecognizer = new TapGestureRecognizer();
            newPasswordTapGestureRecognizer.NumberOfTapsRequired = 1;
            // Opens the password reset page unless a request is running.
            newPasswordTapGestureRecognizer.Command = new Microsoft.Maui.Controls.Command(() =>
            {
                if (!busyOverlay.IsOverLayBusy)
                {
                    this.Navigation.PushAsync(new NewPasswordRequestPage());
                }

            });
            this.newPasswordLabel.GestureRecognizers.Add(newPasswordTapGestureRecognizer);

            // loginAction
            this.loginAction = new StartPageAction(false, true)
            {
                ActionSize = 3, // make it bigger than seperator line
                ActionCaption = loginCaptionStr,
                ActionImageSourcePrimary = ImageSource.FromFile("circle_arrow_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true
            };
            // Includes the action control in the height used for vertical centering.
            loginBoxStackHeight += loginAction.ActionHeight;

            // valueStack
            demoLabel = new Label
            {
                Text = DataStructure.DemoMode ? DalrodexResources.Login_DemoMode_Title : "   ",
                FontSize = DataStructure.DemoMode ? (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 16 : 16)
                                  : (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 12 : 12),
                WidthRequest = App.PageWidth,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                TextColor = HelperConstants.ColorForegroundBlue,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // The action control runs ActionRequest through an async lambda; see RequestAction.
            loginAction.MainAction = RequestAction();

            this.valueStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 15,
                Orientation = Microsoft.Maui.Controls.StackOrientation.Vertical,
                Margin = new Thickness(25, 0, 0, 0),
            };
            // The spacing term is fixed at ten gaps: with Spacing 15 it adds 150 to the estimate,
            // whatever the real number of children.
            loginBoxStackHeight += 10 * valueStack.Spacing;

            this.expenseLogo = new Image
            {
                Source = ImageSource.FromFile("expensemanagement.png"),
                Margin = new Thickness(30, 20, 30, 20),
                WidthRequest = App.PageWidth - 60,
            };

            // ProductName and version info
            this.productNameAndVersionInfo = new ProductVersionInfo
            {
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            // The logo stack also receives the demo-switch tap gesture in DemoLogin, so it must be
            // created before DemoLogin is called.
            this.expenseLogoStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 20, 10),
                Spacing = 1,
            };

            microsoftLoginLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
                Text = DalrodexResources.LoginMSignInText,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 16 : 16
            };

            microsoftLogoImage = new Image
            {
                HeightRequest = 20,
                Source = ImageSource.FromFile("windowsofficelogo.png"),
            };

            microsoftLoginStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 18, 0),
                WidthRequest = App.PageWidth - 50,
                Children =
                {
                    new StackLayout
                    {
                        Children =
                        {
                            microsoftLoginLabel,
                            microsoftLogoImage,
                        },
                        HorizontalOptions = LayoutOptions.Center,
                        Orientation = StackOrientation.Vertical,
                        Spacing = 8,
                    }
                }
            };
            // Tapping the Microsoft stack starts DoMicrosoftSignIn, which checks connection and
            // busy state itself.
            TapGestureRecognizer microSoftsignOutTapGestureRecognizer = new TapGestureRecognizer();
            microSoftsignOutTapGestureRecognizer.NumberOfTapsRequired = 1;
            microSoftsignOutTapGestureRecognizer.Command = new Microsoft.Maui.Controls.Command(async () =>
            {
                DoMicrosoftSignIn();
            });

            this.microsoftLoginStack.GestureRecognizers.Add(microSoftsignOutTapGestureRecognizer);

            loginSeperatorLineLayout = new DalrodexUnderline(1.0, (App.PageWidth) - 40, Microsoft.Maui.Graphics.Colors.Gray)
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            this.seperatorLineStack = new StackLayout
            {
                WidthRequest = App.PageWidth - 45,
                HorizontalOptions = LayoutOptions.Start,
                Spacing = 0,
                Margin = new Thickness(0, 20, 0, 20),
                Children = { this.loginSeperatorLineLayout }
            };


            // Must run after expenseLogoStack exists, since it attaches the tap gesture to that
            // stack.
            DemoLogin();

            // The gesture commands above read busyOverlay only when a tap fires, so creating it
            // here, before the page is shown, is enough.
            busyOverlay = new BusyOverlay(true, true) { Margin = new Thickness(0, 0, 0, 0), Padding = new Thickness(0, 0, 0, 0) };

            double startLayoutPadding = 0;
            // On notch phones the content layout is 130 units shorter than the page.
            if (App.IsNotchPhone)
            {
                startLayoutPadding = 130;
            }

            this.contentLayout = new AbsoluteLayout
            {
                HeightRequest = App.PageHeight - startLayoutPadding,

            };

            // Left empty here; SetupLoginPage fills it with valueStack.
            contentStack = new StackLayout();
        }

        #endregion

        #region login
        /// <summary>
        /// Needs a connection and no running request. It calls App.SignIn only when not already
        /// signed in; a thrown exception is shown through ShowMicroSoftError and the method then
        /// continues. If DataStructure.UseWindowsLogin is set, it copies the stored user id into
        /// the box and runs ActionRequest, which can log in with the Windows access token instead
        /// of a password.
        /// </summary>
        public async Task DoMicrosoftSignIn()
        {
            if (!DataStructure.IsConnected)
            {
                await this.DisplayAlert(DalrodexResources.ErrorMessageTitle,
                    DalrodexResources.AddressPage_NoInternet_Err,
                    DalrodexResources.Message_OK);

                return;
            }

            if (busyOverlay.IsOverLayBusy)
            {
                return;
            }

            try
            {
                if (!App.IsSignedIn)
                {
                    await App.SignIn();
                }
            }
            catch (Exception ex)
            {
                await WindowsLoginErrorHandling.ShowMicroSoftError(ex.Message, this);
            }

            // Checked even after a sign-in error, so a login is attempted whenever this setting is
            // on.
            if (DataStructure.UseWindowsLogin)
            {
                loginTextBox.Text = DataStructure.AppUserId;
                await ActionRequest();
            }
        }

        void LoginTextField_Completed(object? sender, System.EventArgs e)
        {
            passwordTextBox.TextField.Focus();
        }

        /// <summary>
        /// Pressing return in the password box submits, just like the action button.
        /// </summary>
        void PasswordTextField_Completed(object? sender, System.EventArgs e)
        {
            ActionRequest();
        }

        #endregion

        #region Layout

        /// <summary>
        /// Fills the stacks created in InitializeLoginPage, positions them in contentLayout and
        /// sets the scroll view as the page content.
        /// </summary>
        void SetupLoginPage()
        {
            expenseLogoStack.Children.Add(expenseLogo);
            expenseLogoStack.Children.Add(demoLabel);

            valueStack.Children.Add(loginTextBox);
            valueStack.Children.Add(passwordTextBox);
            valueStack.Children.Add(newPasswordLabel);
            valueStack.Children.Add(loginAction);
            valueStack.Children.Add(seperatorLineStack);
            valueStack.Children.Add(microsoftLoginStack);
            contentStack.Children.Add(valueStack);

            // Holds the cancel label only when the page came from settings; otherwise it stays
            // empty.
            StackLayout tempStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, HorizontalOptions = LayoutOptions.End
            };

            if (FromSettingsPage)
            {
                tempStack.Children.Add(cancelLabel);
            }

            double startLipdY = 0;
            if (App.IsNotchPhone)
            {
                startLipdY = 0;
            }

            // Centers the login block vertically. Example: PageHeight 800 and loginBoxStackHeight
            // 300 give 400 minus 150, so the stack's top sits at y 250.
            double contentStackMidY = (App.PageHeight / 2) - (loginBoxStackHeight / 2);

            AbsoluteLayout.SetLayoutBounds(expenseLogoStack, new Rect(0, 0 + startLipdY, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(contentStack, new Rect(0, contentStackMidY, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Places the cancel area 30 units from the left and 50 units above the page bottom.
            AbsoluteLayout.SetLayoutBounds(tempStack, new Rect(30, (App.PageHeight - startLipdY - 50), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));


            // The overlay spans the full width and 50 units more than the page height. It is added
            // last so it sits above the other children.
            AbsoluteLayout.SetLayoutBounds(busyOverlay, new Rect(0, 0, App.PageWidth, App.PageHeight + 50));


            contentLayout.Children.Add(expenseLogoStack);
            contentLayout.Children.Add(contentStack);
            contentLayout.Children.Add(tempStack);
            contentLayout.Children.Add(busyOverlay);

            // On notch phones the scroll view is 20 units shorter than the page.
            double pageHeight = 0;
            if (App.IsNotchPhone)
            {
                pageHeight = 20;
            }

            var scroll = new ScrollView
            {
                Content = contentLayout,
                HeightRequest = App.PageHeight - pageHeight,
            };

            this.Content = scroll;
        }

        /// <summary>
        /// Attaches a hidden switch to the logo. Each tap adds one unless ClickLearnEnabled resets
        /// the count to 0. From the fifth tap the label shows the count, for example "5/7" and
        /// "6/7". At the seventh tap the count resets and the user is asked to enter or leave demo
        /// mode.
        /// </summary>
        void DemoLogin()
        {
            var tapDemoGestureRecognizer = new TapGestureRecognizer();
            tapDemoGestureRecognizer.Command = new Microsoft.Maui.Controls.Command<Object>(async (o) =>
            {
                if (busyOverlay.IsOverLayBusy)
                {
                    return;
                }

                // With ClickLearnEnabled set, the count stays at 0, so the switch can never be
                // reached.
                numberOfImageHit = DataStructure.ClickLearnEnabled ? 0 : numberOfImageHit + 1;

                if (numberOfImageHit >= 5)
                {
                    demoLabel.Text = numberOfImageHit.ToString() + @"/7";
                }

                // Switching is refused while extra data is loading; the count is reset and the
                // user has to tap seven times again.
                if (numberOfImageHit >= 7)
                {
                    // This is if loading extra data (not master data) is ongoing
                    if (App.ExpensesFolder.IsLoadingData)
                    {
                        numberOfImageHit = 0;

                        await this.DisplayAlert(DalrodexResources.AboutPage_Title,
                            DalrodexResources.ChangingCompanyWorking_Err,
                            DalrodexResources.Message_OK);

                        return;
                    }

                    numberOfImageHit = 0;


                    // Entering demo mode after confirmation: clears the password, shows the login
                    // caption, enables the password box, logs out, clears expense lists and
                    // download counters, sets DemoMode and saves settings.
                    if (!DataStructure.DemoMode)
                    {
                        bool answerToEnterDemo = await this.DisplayAlert(DalrodexResources.DemoMode_EnterDemo_Title,
                            DalrodexResources.DemoMode_EnterDemo_Confirm,
                            DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                        demoLabel.Text = @"   ";

                        if (answerToEnterDemo)
                        {
                            passwordTextBox.Text = string.Empty;
                            loginAction.ActionCaption = requestButtonLoginStr;
                            passwordTextBox.IsFieldEnabled = true;

                            demoLabel.Text = @"Demo mode";
                            demoLabel.FontSize = (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 16 : 16);

                            await DataStructure.LogoutFromService(false, @"6");

                            await App.ExpensesFolder.ClearAllExpenseLists(true);
                            DownloadDocumentsDetails.ClearAllCounters();

                            // Makes the cancel label invisible against the background by color.
                            cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                            DataStructure.DemoMode = true;
                            this.isLogin = false;

                            await DataStructure.SaveDalrodexRegSettings();
                        }
                    }
                    else
                    {
                        // Leaving demo mode mirrors entering it: the same reset and logout steps,
                        // with DemoMode set back to false.
                        bool answerToExitDemo = await this.DisplayAlert(DalrodexResources.DemoMode_LeaveDemo_Title,
                            DalrodexResources.DemoMode_LeaveDemo_Confirm,
                            DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                        demoLabel.Text = @"   ";

                        if (answerToExitDemo)
                        {
                            passwordTextBox.Text = string.Empty;
                            loginAction.ActionCaption = requestButtonLoginStr;
                            passwordTextBox.IsFieldEnabled = true;



                            demoLabel.FontSize = (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? 12 : 12);
                            demoLabel.Text = string.Empty;

                            await DataStructure.LogoutFromService(false, @"7");

                            await App.ExpensesFolder.ClearAllExpenseLists(true);
                            DownloadDocumentsDetails.ClearAllCounters();

                            cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                            DataStructure.DemoMode = false;
                            this.isLogin = false;

                            await DataStructure.SaveDalrodexRegSettings();
                        }

                    }

                    // Brings the label in line with the final mode whatever the answer was: "Demo
                    // mode" at size 16 in demo, empty text at size 12 otherwise.
                    demoLabel.Text = DataStructure.DemoMode ? @"Demo mode" : string.Empty;
                    demoLabel.FontSize = (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ? (DataStructure.DemoMode ? 16 : 12) : (DataStructure.DemoMode ? 16 : 12));
                }
            });
            tapDemoGestureRecognizer.NumberOfTapsRequired = 1;
            this.expenseLogoStack.GestureRecognizers.Add(tapDemoGestureRecognizer);
        }

        /// <summary>
        /// Without a connection it shows an alert and returns early. Otherwise it reads the login
        /// box text and logs out when logged in, or logs in when a new password or a Windows access
        /// token is present. After a login with companies, it continues to the chosen company or
        /// the selection page. Every path past the connection check ends by hiding the busy
        /// overlay.
        /// </summary>
        async Task ActionRequest()
        {
            if (!DataStructure.IsConnected)
            {
                await this.DisplayAlert(DalrodexResources.ErrorMessageTitle,
                    DalrodexResources.AddressPage_NoInternet_Err,
                    DalrodexResources.Message_OK);

                return;
            }

            // Closes the keyboard before any alert or navigation.
            passwordTextBox.TextField.Unfocus();
            userLoginData = loginTextBox.Text;

            if (this.isLogin)
            {
                // Hides the cancel label by color, since after logout the user must log in before
                // leaving.
                cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                await this.LogoutRequest();
                DownloadDocumentsDetails.ClearAllCounters();
            }
            else
            {
                // login needs a newly entered password or a windows access token
                if ((passwordTextBox.Text != passwordStart && !string.IsNullOrEmpty(passwordTextBox.Text)) || !string.IsNullOrEmpty(DataStructure.windowsAccessToken))
                {
                    // Reached only when the box holds typed text other than passwordStart, or a
                    // Windows token exists. Example: a box still showing passwordStart with no
                    // token skips the login entirely.
                    this.userPasswordData = passwordTextBox.Text;

                    await this.LoginRequest();

                    DownloadDocumentsDetails.ClearAllCounters();
                    int noOfCompanies = 0;

                    // The count is read on a worker thread; awaiting the task means noOfCompanies
                    // is set before it is tested.
                    await Task.Run(async () => { noOfCompanies = DataStructure.companyList.Count; });

                    // With zero companies, for example after a failed login that cleared the list,
                    // no company step or navigation follows.
                    if (noOfCompanies > 0)
                    {
                        if (noOfCompanies == 1)
                        {

                            // With exactly one company it is selected automatically: its value
                            // sets the company data, its key gives WebCompanyGuid, and pinned
                            // values are cleared.
                            KeyValuePair<string, string> aCompanyFromList = DataStructure.companyList.First();

                            // Select the only company available
                            DataStructure.ParseAndSetCompanyValueXML(aCompanyFromList.Value);
                            DataStructure.WebCompanyGuid = DataStructure.GetCompanyGuidFromCompanyListElement(aCompanyFromList.Key);
                            DataStructure.DeleteAllPinnedValues();

                            // Removes every AboutPage from the stack. index moves only past kept
                            // pages, because a removal shifts later pages down. Example: [Root,
                            // About, Login] keeps Root (index 1), removes About, then finds Login
                            // at index 1 and keeps it.
                            int numberOfPages = this.Navigation.NavigationStack.Count;
                            int index = 0;
                            for (int k = 0; k < numberOfPages; k++)
                            {
                                Page aPage = this.Navigation.NavigationStack[index];
                                if (aPage is AboutPage)
                                {
                                    this.Navigation.RemovePage(aPage);
                                }
                                else
                                {
                                    index++;
                                }
                            }

                            // Remove current settings page in order to go back to burger
                            if (FromSettingsPage)
                            {
                                // From settings, only this page is popped, returning to the page
                                // below; otherwise the app returns to the root.
                                await this.Navigation.PopAsync();
                            }
                            else
                            {
                                await this.Navigation.PopToRootAsync();
                            }
                            // Settings are saved after navigation; the address, attendee and
                            // page-definition loads below are started without being awaited.
                            await DataStructure.SaveDalrodexRegSettings();

                            DataStructure.LoadAddressFileAsync();  // This will load the all addresses
                            DataStructure.LoadAttendeesFileAsync();  // This will load the attendees list

                            App.ExpensesFolder.LoadExpensePageDefinition(false, true, true, false); // Loads docs defintoon, adress number and atendess number and addresslist

                            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;



                        }
                        else
                        {

                            DataStructure.LoadAddressFileAsync();  // This will load the all addresses
                            DataStructure.LoadAttendeesFileAsync();  // This will load the attendees list

                            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;


                            // With several companies the selection page is pushed. This page is
                            // then removed from the stack if still there, so going back from the
                            // selection page does not return to the login.
                            if (FromSettingsPage)
                            {
                                popPage = true;
                                await this.Navigation.PushAsync(new CompanyListSelectionPage(false, null) { IsModalPage = false });

                                if (this.Navigation.NavigationStack.Contains(this))
                                {
                                    this.Navigation.RemovePage(this);
                                }
                            }
                            else
                            {
                                // Not from settings: the first BurgerMenuPage in the stack is
                                // removed before pushing the selection page.
                                Page settingPage = null;

                                foreach (Page page in this.Navigation.NavigationStack)
                                {
                                    if (page is BurgerMenuPage)
                                    {
                                        settingPage = page;
                                        break;
                                    }
                                }

                                if (settingPage != null)
                                {
                                    this.Navigation.RemovePage(settingPage);
                                }

                                await this.Navigation.PushAsync(new CompanyListSelectionPage(false, null) { IsModalPage = false });

                                if (this.Navigation.NavigationStack.Contains(this))
                                {
                                    this.Navigation.RemovePage(this);
                                }
                            }
                        }
                    }
                }

            }

            // Hides the overlay that LoginRequest shows, also for the logout path and for a
            // skipped login.
            busyOverlay.IsBusy(false, true);
        }

        /// <summary>
        /// Wraps ActionRequest as an Action for the action control; the returned lambda is async
        /// void, so the caller does not wait for it.
        /// </summary>
        Action RequestAction()
        {
            return async () =>
            {
                await this.ActionRequest();
            };
        }
        #endregion

        /// <summary>
        /// Runs only when both launch credentials were captured. The local copies are emptied
        /// before the request, so a later OnAppearing does not repeat it; the App-level values are
        /// cleared after the request finishes.
        /// </summary>
        async Task AutoLoginFromParameter()
        {
            if (!string.IsNullOrEmpty(parameterLogin) && !string.IsNullOrEmpty(parameterPassword))
            {
                this.loginTextBox.Text = parameterLogin;
                this.passwordTextBox.Text = parameterPassword;
                parameterLogin = string.Empty;
                parameterPassword = string.Empty;
                await this.ActionRequest();
                App.AppLoginParameterString = string.Empty;
                App.AppPasswordParameterString = string.Empty;
            }
        }

        /// <summary>
        /// Starts the parameter auto-login without awaiting it. If popPage was set before the
        /// company selection page was pushed, the flag is cleared and a modal page is popped.
        /// </summary>
        protected override void OnAppearing()
        {

            AutoLoginFromParameter();
            base.OnAppearing();

            if (popPage)
            {
                popPage = false;
                this.Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Sends true with empty text on the "BackButtonStatus" token, the counterpart of the
        /// message sent in the constructor.
        /// </summary>
        protected override void OnDisappearing()
        {
            WeakReferenceMessenger.Default.Send(new MessageContainer(true, string.Empty), "BackButtonStatus");
            base.OnDisappearing();
        }

        /// <summary>
        /// Shows the overlay, stores the credentials in DataStructure, clears the pin code, Touch
        /// ID flag, pin attempts and company list, then calls LoginServiceRequest. Its returned
        /// text is treated as an error message, with empty meaning success. tryDemoLogin marks a
        /// second attempt made in demo mode.
        /// </summary>
        async Task LoginRequest(bool tryDemoLogin = false)
        {
            this.busyOverlay.IsBusy(true, true);

            // With a Windows access token the stored user id is kept; otherwise the typed id is
            // used with surrounding spaces trimmed.
            DataStructure.AppUserId = string.IsNullOrEmpty(DataStructure.windowsAccessToken) ? this.userLoginData.Trim() : DataStructure.AppUserId;
            DataStructure.AppUserPassword = this.userPasswordData;
            DataStructure.AppUserPinCode = string.Empty;
            DataStructure.TouchIdEnabled = false;
            DataStructure.PinCodeAttemptCount = 0;

            // Cleare all companylists
            DataStructure.companyList.Clear();

            App.ExpensesFolder.startPageInfoPart.UserNameSelected = string.IsNullOrEmpty(DataStructure.FullUserName) ? string.Empty : DataStructure.FullUserName;


            DataStructure.ClearLoginValidationIsNeeded();
            string detailErrorMsg = await DataStructure.LoginServiceRequest(false, true);


            // If the service reports an unknown user outside demo mode, the login is retried once
            // in demo mode. DemoMode is already true on the retry, so this branch cannot repeat.
            if (!DataStructure.DemoMode && detailErrorMsg.Equals(@"No user exists from the given parameters", StringComparison.OrdinalIgnoreCase))
            {
                DataStructure.DemoMode = true;
                await LoginRequest(true);
            }
            else if (!string.IsNullOrEmpty(detailErrorMsg))
            {
                // Failure: a demo retry switches DemoMode back off. Lists are cleared, the overlay
                // is hidden, the error is shown and the password is wiped from both the store and
                // the box.
                if (tryDemoLogin)
                {
                    DataStructure.DemoMode = false;
                }

                await App.ExpensesFolder.ClearAllExpenseLists(true);
                busyOverlay.IsBusy(false, true);

                await WindowsLoginErrorHandling.ShowMicroSoftError(detailErrorMsg, this);

                DataStructure.AppUserPassword = string.Empty;
                passwordTextBox.Text = string.Empty;
                return;
            }
            else
            {
                bool continueLogin = true;

                // A successful demo retry asks the user to continue in demo mode. On no, it logs
                // out, leaves demo mode, clears lists, hides the overlay and wipes the password.
                if (tryDemoLogin)
                {
                    continueLogin = await this.DisplayAlert(DalrodexResources.Button_Login,
                        DalrodexResources.LoginDemo_OnlyLoginMatchInDemo_Confirm,
                        DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                    if (continueLogin)
                    {

                        DataStructure.DemoMode = true;
                    }
                    else
                    {
                        await DataStructure.LogoutFromService(true, @"8");

                        DataStructure.DemoMode = false;

                        await App.ExpensesFolder.ClearAllExpenseLists(true);
                        busyOverlay.IsBusy(false, true);

                        string statusMessage = string.Format(DalrodexResources.NotPossibleToLogin_Err, detailErrorMsg);

                        DataStructure.AppUserPassword = string.Empty;
                        passwordTextBox.Text = string.Empty;
                        isLogin = false;
                    }
                }

                // Accepted login: saves settings, locks both boxes, switches the caption to logout
                // and marks the page as logged in.
                if (continueLogin)
                {
                    await DataStructure.SaveDalrodexRegSettings();

                    busyOverlay.IsBusy(false, true);

                    this.loginTextBox.IsEnabled = false;
                    this.passwordTextBox.IsFieldEnabled = false;
                    loginAction.ActionCaption = requestButtonLogoutStr;
                    this.isLogin = true;
                }

            }



        }

        /// <summary>
        /// Logs out, clears the mileage address, company and expense lists, saves settings, then
        /// wipes the password and unlocks the boxes so a new login can be typed.
        /// </summary>
        async Task LogoutRequest()
        {
            await DataStructure.LogoutFromService(false, @"9");

            DataStructure.mileageAddressList.Clear();

            DataStructure.companyList.Clear();

            await App.ExpensesFolder.ClearAllExpenseLists(true);

            await DataStructure.SaveDalrodexRegSettings();

            userPasswordData = string.Empty;
            this.isLogin = false;
            passwordTextBox.Text = string.Empty;
            this.loginTextBox.IsEnabled = true;
            this.passwordTextBox.IsFieldEnabled = true;
            loginAction.ActionCaption = requestButtonLoginStr;
        }

        /// <summary>
        /// Set by the constructor. It decides whether the cancel label is shown and, after login,
        /// whether navigation pops one page or returns to the root.
        /// </summary>
        public bool FromSettingsPage { get; set; }
    }
}
