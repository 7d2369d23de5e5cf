/*
 * Builds a page where a signed-in user types the current password and the new one twice, then
 * sends the change to the service. The constructor reads the login status into loggedIn, creates
 * the controls and places them in a document page template. OnAppearing reads the status again
 * each time the page shows and enables or disables the three fields to match. Every field's
 * TextChanged handler recomputes whether the change action is enabled. The action checks that the
 * two new entries match and pass validation before calling the service, and stores the new
 * password on success.
 */
namespace ZennoRa.Pages {

    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;
    using System;

    /// <summary>
    /// Representation of the application's change password page.
    /// </summary>
    public class ChangePasswordPage : ContentPage {

        /// <summary>
        /// Top bar whose left button pops this page off the navigation stack with animation.
        /// </summary>
        private DocumentPageTopBar pageTopBar;
        private Custom_Controls.DocumentPageTemplate documentPageContent;

        /// <summary>
        /// The three password boxes are editable only while loggedIn is true; their Text values
        /// feed both AllowChangePassword and the change action.
        /// </summary>
        private Custom_Controls.RoundedTextBox oldPasswordTextBox;
        private Custom_Controls.RoundedTextBox newFirstPasswordTextBox;
        private Custom_Controls.RoundedTextBox newSecondPasswordTextBox;
        /// <summary>
        /// Created disabled and enabled only while AllowChangePassword returns true, so an empty
        /// field keeps it unusable.
        /// </summary>
        private Custom_Controls.StartPageAction changePasswordAction;
        private StackLayout valueStack;

        private Label newPasswordLabel;
        private Label changePasswordLabel;
        private ActivityIndicator indicator;

        /// <summary>
        /// Counts a user as logged in even before verification (allowIfNotVerified is true);
        /// written in the constructor and again in OnAppearing.
        /// </summary>
        private bool loggedIn;


// --------------------------------------------------------------------------------------------------------------------
//
// Construction & Initialization
//
// --------------------------------------------------------------------------------------------------------------------
#region Construction & Initialization

        /// <summary>
        /// Initializes a new change password page instance.
        /// </summary>
        public ChangePasswordPage() {
            // The shell navigation bar is hidden because pageTopBar supplies the back action
            // instead.
            Shell.SetNavBarIsVisible(this, false);

            // Determine what controls should be enabled according to the login status of the user.
            loggedIn = DataStructure.IsLoginToService(allowIfNotVerified:true);

            // Order matters: InitializeChangePasswordPage creates the controls that
            // SetupChangePasswordPage puts into stacks, so swapping the calls would add null
            // children.
            InitializeChangePasswordPage();
            SetupChangePasswordPage();

            indicator = new ActivityIndicator {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // Visibility and running state both bind to the same IsBusy path, so one flag drives
            // both.
            indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.TwoWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.TwoWay);

            // Only the template becomes the page content; it already holds the top bar and the
            // field stack.
            Content = documentPageContent;
        }


        /// <summary>
        /// Initializes the change password page.
        /// </summary>
        private void InitializeChangePasswordPage() {
            BackgroundColor = Colors.White;

            // When logged out, the label shows the not-logged-in notice and is visible; when
            // logged in, it is empty and hidden.
            string showLabelAgain = (loggedIn ? string.Empty : Resx.DalrodexResources.ChangePasswordNotLoggedInLabel);
            changePasswordLabel = new Label {
                IsVisible = !loggedIn,
                Text = showLabelAgain,
                TextColor = HelperConstants.ColorForegroundBlue
            };

            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.PasswordFieldPlaceholder) {
                LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Back_Title,
            };
            // Left button goes back one page with animation.
            pageTopBar.LeftButtonAction = async () => { await base.Navigation.PopAsync(true); };

            // Setup all controls used to introduct the new password.
            oldPasswordTextBox = new Custom_Controls.RoundedTextBox {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = Resx.DalrodexResources.OldPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = string.Empty
            };
            // Each of the three fields gets its own handler, and all three handlers do the same
            // recompute, so the action state follows whichever field changes.
            oldPasswordTextBox.Field.TextChanged += OldPasswordField_TextChanged;

            newFirstPasswordTextBox = new Custom_Controls.RoundedTextBox {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = Resx.DalrodexResources.NewPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = string.Empty
            };
            newFirstPasswordTextBox.Field.TextChanged += NewFirstPasswordField_TextChanged;

            newSecondPasswordTextBox = new Custom_Controls.RoundedTextBox {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = Resx.DalrodexResources.NewPasswordFieldPlacholderSecond,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = string.Empty
            };
            newSecondPasswordTextBox.Field.TextChanged += NewSecondPasswordField_TextChanged;

            // Setup the action to change the password.
            changePasswordAction = new Custom_Controls.StartPageAction(false, false) {
                ActionSize = 3,
                ActionCaption = Resx.DalrodexResources.ChangePassword_Change_Caption,
                ActionImageSourcePrimary = ImageSource.FromFile("change_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true,
                IsEnabled = false,
                MainAction = ChangePasswordAction()
            };

            // Setup label as a link to the reset password action page.
            newPasswordLabel = new Label() {
                Text = Resx.DalrodexResources.ResetPassword_Button,
                TextColor = HelperConstants.ColorForegroundBlue,
                WidthRequest = App.PageWidth / 2 - 30,
                Padding = new Thickness(0, 0, 25, 0),
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                FontSize = 13
            };
            // A single tap on the reset link pushes NewPasswordRequestPage onto the navigation
            // stack.
            GestureRecognizer passwordLabelTapRecognizer = new TapGestureRecognizer() {
                NumberOfTapsRequired = 1, Command = new Command(() => {
                    // Change to the new password page.
                    base.Navigation.PushAsync(new NewPasswordRequestPage());
                })
            };
            newPasswordLabel.GestureRecognizers.Add(passwordLabelTapRecognizer);
        }

        /// <summary>
        /// Recomputes the enabled state from all three fields, not only the one that changed.
        /// </summary>
        private void NewSecondPasswordField_TextChanged(object sender, TextChangedEventArgs e) {
            // Check if the action button should be enabled or not.
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        private void NewFirstPasswordField_TextChanged(object sender, TextChangedEventArgs e) {
            // Check if the action button should be enabled or not.
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        private void OldPasswordField_TextChanged(object sender, TextChangedEventArgs e) {
            // Check if the action button should be enabled or not.
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        /// <summary>
        /// Returns the delegate that StartPageAction runs as MainAction. It first requires both new
        /// entries to compare equal (string.Compare returns 0), then requires
        /// DataStructure.IsValidPassword to accept them, and only then calls the service.
        /// </summary>
        private Action ChangePasswordAction() {
            return async () => {
                if (string.Compare(newFirstPasswordTextBox.Text, newSecondPasswordTextBox.Text) == 0) {
                    if (DataStructure.IsValidPassword(newFirstPasswordTextBox.Text)) {
                        // IsBusy is flipped rather than set, so the second flip after the await
                        // returns it to its earlier value.
                        IsBusy = !IsBusy;
                        indicator.IsRunning = true;

                        // Let's call the change password request service.
                        string err = await DataStructure.ChangePasswordRequestAsync(oldPasswordTextBox.Text, newFirstPasswordTextBox.Text, newSecondPasswordTextBox.Text);

                        // The indicator stops only after the service call has finished, whether or
                        // not it reported an error.
                        indicator.IsRunning = false;
                        IsBusy = !IsBusy;

                        // A null or empty err means success; any other text is the service's error
                        // and goes into the failure alert.
                        if (string.IsNullOrEmpty(err)) {
                            // Password successfully changed.
                            DataStructure.AppUserPassword = newFirstPasswordTextBox.Text;
                            // AppUserPassword is updated before saving, so the stored settings
                            // hold the new password.
                            await DataStructure.SaveDalrodexRegSettings();

                            await DisplayAlert(
                                Resx.DalrodexResources.ChangePasswordPageTitle,
                                Resx.DalrodexResources.NewPasswordChangedSuccessfully_Msg,
                                Resx.DalrodexResources.Message_OK);

                            // Navigate back to the start page.
                            await Navigation.PopAsync();
                        }
                        else {
                            // The service's error text is formatted into the localized failure
                            // message.
                            string msg = string.Format(Resx.DalrodexResources.NewPasswordFaildInOnline_Err, err);
                            await DisplayAlert(
                                Resx.DalrodexResources.ChangePasswordPageTitle,
                                msg,
                                Resx.DalrodexResources.Message_OK);
                        }
                        // All three fields are cleared after either outcome. Clearing raises
                        // TextChanged, which disables the action again until every field is
                        // refilled.
                        oldPasswordTextBox.Text = string.Empty;
                        newFirstPasswordTextBox.Text = string.Empty;
                        newSecondPasswordTextBox.Text = string.Empty;
                    }
                    else {
                        // Password does not met password validation requirements.
                        newFirstPasswordTextBox.Text = string.Empty;
                        // Only the two new-password fields are cleared; the old password stays
                        // filled for the next attempt.
                        newSecondPasswordTextBox.Text = string.Empty;
                        await DisplayAlert(
                            Resx.DalrodexResources.ChangePasswordPageTitle,
                            Resx.DalrodexResources.NewPassword_RulesForPassword_msg,
                            Resx.DalrodexResources.Message_OK);
                    }
                }
                else {
                    // Not the same passwords.
                    newFirstPasswordTextBox.Text = string.Empty;
                    // As with a failed validation, the old password is kept and only the
                    // mismatched new entries are cleared.
                    newSecondPasswordTextBox.Text = string.Empty;
                    await DisplayAlert(
                        Resx.DalrodexResources.ChangePasswordPageTitle,
                        Resx.DalrodexResources.NewPasswordValidationNotTheSame_Err,
                        Resx.DalrodexResources.Message_OK);
                }
            };
        }

        /// <summary>
        /// Setup the change password page with the required controls.
        /// </summary>
        private void SetupChangePasswordPage() {
            // Child order sets the top-to-bottom order on screen: old password, new password,
            // repeat.
            valueStack = new StackLayout {
                Spacing = 5,
                Orientation = StackOrientation.Vertical,
                Children = { oldPasswordTextBox, newFirstPasswordTextBox, newSecondPasswordTextBox }
            };

            // The notice label sits above the fields, and the action and reset link sit below
            // them, indented 25 from the left and 30 from the top.
            StackLayout tasksRootStack = new StackLayout {
                Spacing = 10,
                Margin = new Thickness(25, 30, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    changePasswordLabel,
                    valueStack,
                    changePasswordAction,
                    newPasswordLabel
                }
            };

            // Setup document UI template framework including if page is a modal pop-up page or not.
            documentPageContent = new Custom_Controls.DocumentPageTemplate(pageTopBar, tasksRootStack, false, true);
        }

        /// <summary>
        /// Runs each time the page shows, so a login made elsewhere unlocks the fields on return.
        /// </summary>
        protected override void OnAppearing() {
            // Determine what controls should be enabled according to the login status of the user.
            loggedIn = DataStructure.IsLoginToService(allowIfNotVerified:true);

            string showLabelAgain = (loggedIn ? string.Empty : Resx.DalrodexResources.ChangePasswordNotLoggedInLabel);
            changePasswordLabel.Text = showLabelAgain;
            oldPasswordTextBox.IsFieldEnabled = loggedIn;
            newFirstPasswordTextBox.IsFieldEnabled = loggedIn;
            newSecondPasswordTextBox.IsFieldEnabled = loggedIn;

            // Field states are updated before the base call runs.
            base.OnAppearing();
        }

        /// <summary>
        /// Is all necessary fields filled for change password action.
        /// </summary>
        private bool AllowChangePassword() {
            // Checks only that the fields are non-empty; matching and validity are checked when
            // the action runs. Example: old "a", new "b", repeat "" gives false.
            return !string.IsNullOrEmpty(oldPasswordTextBox.Text) &&
                   !string.IsNullOrEmpty(newFirstPasswordTextBox.Text) &&
                   !string.IsNullOrEmpty(newSecondPasswordTextBox.Text);
        }
        #endregion
    }
}
