/*
 * Builds a password-reset request page with a description label, a login box prefilled from
 * DataStructure.AppUserId, and one action. When the user confirms, the entered id is put into
 * DataStructure.AppUserId, because RequestNewPassword takes no argument, and a new password is
 * requested. On success the app logs out, clears the expense lists, saves the settings, flags the
 * start page to open the login page and pops to the root. On failure the previous id is restored
 * and an error is shown.
 */
using ZennoRa.Custom_Controls;
using Microsoft.Identity.Client;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using System;
using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Page to request a new password
    /// </summary>
    public partial class NewPasswordRequestPage : ContentPage
    {
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;
        private RoundedTextBox loginTextBox;
        private Label titleDescription;
        private StackLayout mainDataStack;

        public NewPasswordRequestPage()
        {
            Shell.SetNavBarIsVisible(this, false);

            InitializeNewPasswordRequestPage();
            // Must run after InitializeNewPasswordRequestPage, because the template is built from
            // pageTopBar and mainDataStack, which are still null before that call.
            CreateNewPasswordRequestPage();
            
            this.Content = documentPageContent;
        }

        private void CreateNewPasswordRequestPage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, mainDataStack, false, true);
        }

        private void InitializeNewPasswordRequestPage()
        {
            this.BackgroundColor = Colors.White;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.NewPasswordPageTitle);
            pageTopBar.LeftButtonAction = delegate
            {
                Navigation.PopAsync(true);
            };
            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;

            titleDescription = new Label
            {
                WidthRequest = App.PageWidth - 50,
                HeightRequest = 80,
                TextColor = Colors.Black,
                Text = DalrodexResources.NewPassword_Description_Message,
                HorizontalTextAlignment = TextAlignment.Center
            };

            loginTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("profile_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.LoginFieldPlaceholder,
                Text = DataStructure.AppUserId,
                KeyBoardType = Keyboard.Email
            };

            StartPageAction requestNewPasswordAction = new StartPageAction(false, false)
            {
                ActionSize = 3,
                ActionCaption = DalrodexResources.Action_RequestNew_Title,
                ActionImageSourcePrimary = ImageSource.FromFile("circle_arrow_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true,
                MainAction = async delegate
                {
                    // An empty login box falls back to the stored user id; if both are empty, the
                    // tap does nothing at all.
                    string userIdStr = string.IsNullOrEmpty(loginTextBox.Text) ? DataStructure.AppUserId : loginTextBox.Text;
                    if (!string.IsNullOrEmpty(userIdStr))
                    {
                        if (await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Confirm, DalrodexResources.MessageConfirm_Yes,
                            DalrodexResources.MessageConfirm_No))
                        {
                            documentPageContent.IsProgressing = true;
                            // The previous id is kept so it can be put back if the request fails,
                            // because the next line overwrites the shared DataStructure.AppUserId
                            // that RequestNewPassword reads.
                            string appUserIdBefore = DataStructure.AppUserId;
                            DataStructure.AppUserId = userIdStr;
                            if (await DataStructure.RequestNewPassword())
                            {
                                // Order matters: log out, clear the cached expense lists, then
                                // save the settings, which now hold the newly entered id.
                                await DataStructure.LogoutFromService(false, "10");
                                _ = await App.ExpensesFolder.ClearAllExpenseLists(true);

                                await DataStructure.SaveDalrodexRegSettings();
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Msg, DalrodexResources.Message_OK);
                                // Set before popping to the root so the start page sees the flag
                                // when it reappears and goes to the login page.
                                App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage = true;
                                await Navigation.PopToRootAsync();
                            }
                            else
                            {
                                DataStructure.AppUserId = appUserIdBefore;
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.NewPasswordRequest_Err, DalrodexResources.Message_OK);
                            }
                        }
                        // Also reached when the user answers No, so the progress indicator is
                        // cleared on every path that passed the id check.
                        documentPageContent.IsProgressing = false;
                    }
                }
            };

            mainDataStack = new StackLayout
            {
                Spacing = 15,
                Margin = new Thickness(25, 30, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Children =
					{
						titleDescription,
                        loginTextBox,
                        requestNewPasswordAction
                    }
            };
        }
    }
}
