/*
 * Collects a four-digit PIN on an on-screen numeric keyboard and either checks it against the
 * stored PIN or runs a change flow: enter the current PIN, then the new PIN twice. The state
 * string given to the constructor picks the starting stage, held in enterType, and decides whether
 * back navigation is offered. Each key action on the keyboard calls UpdateInputView, which adds or
 * removes one digit in that stage's buffer, moves the inputbox cursor and swaps circles for dots,
 * and on the fourth digit evaluates the entry. A failed check raises the attempt counter kept in
 * DataStructure, and reaching its maximum during authentication logs out and clears stored data.
 * ClosePage leaves the page modally or through the navigation stack; appearing starts a biometric
 * check and disappearing re-enables the back button through the messenger.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Messaging;
using ZennoRa.Interface;
using ZennoRa.Custom_Controls;

using ZennoRa.Resx;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Page that drives the PIN entry; all entry state lives in its fields and is changed only from
    /// UpdateInputView and the top bar's back action.
    /// </summary>
    public class PinCodePage : ContentPage
    {
        /// <summary>
        /// Top bar and the full-screen template that wraps the top bar together with pageLayout;
        /// the template becomes the page Content.
        /// </summary>
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        /// <summary>
        /// One circle for each of the four digit positions. Circle 1 starts white and the others
        /// gray. Entering a digit hides that circle and turns the next circle white to mark it as
        /// the active position.
        /// </summary>
        RoundedFrameBox inputCircel1;
        RoundedFrameBox inputCircel2;
        RoundedFrameBox inputCircel3;
        RoundedFrameBox inputCircel4;
        /// <summary>
        /// Each of these layouts stacks one circle with its dot image at the same spot, so the dot
        /// appears where the hidden circle was.
        /// </summary>
        AbsoluteLayout inputCircelLayout1;
        AbsoluteLayout inputCircelLayout2;
        AbsoluteLayout inputCircelLayout3;
        AbsoluteLayout inputCircelLayout4;
        /// <summary>
        /// Dot images, hidden at first; a dot becomes visible when its position holds a digit.
        /// </summary>
        Image inputFillLabel1;
        Image inputFillLabel2;
        Image inputFillLabel3;
        Image inputFillLabel4;
        /// <summary>
        /// pinCodeInformation shows the prompt for the current stage; pinCodeStatusLabel shows, in
        /// red, how many attempts are left.
        /// </summary>
        Label pinCodeInformation;
        Label pinCodeStatusLabel;
        NumericKeyboard numericKeyboard;
        AbsoluteLayout pageLayout;
        StackLayout circleStack;

        /// <summary>
        /// One-based position of the next digit, 1 to 4. A value of 4 means three digits are held.
        /// After the fourth digit the row is reset to 1 or the page closes.
        /// </summary>
        int inputbox = 1;
        /// <summary>
        /// Digit buffers: stages 0 and 1 write to currentPinCodeAttempt, stage 2 writes to
        /// pinCodeAttempt1 and stage 3 writes to pinCodeAttempt2.
        /// </summary>
        string currentPinCodeAttempt = string.Empty;
        string pinCodeAttempt1 = string.Empty;
        string pinCodeAttempt2 = string.Empty;

        /// <summary>
        /// Set to false only for the "Authentication" state. It then hides the top bar and its back
        /// action.
        /// </summary>
        bool allowNavigateBack = true;
        /// <summary>
        /// When set, receives SetUsePinCode from the back action and SetUseTouchId when the PIN is
        /// disabled.
        /// </summary>
        public SecuritySettingsPage _SecuritySettingsPage { get; set; }
        /// <summary>
        /// Optional. Its NavigateToLoginPage flag makes ClosePage pop to the root, and it receives
        /// demo-mode and delayed-action calls on close.
        /// </summary>
        public StartPage StartPage { get; set; }
        /// <summary>
        /// When true, a correct PIN in stage 0 clears the stored PIN instead of only unlocking.
        /// </summary>
        public bool DisablePinCode { get; set; }
        /// <summary>
        /// Chooses PopModalAsync in ClosePage instead of a stack pop.
        /// </summary>
        public bool IsModalPage { get; set; }
        /// <summary>
        /// Keyboard size taken from the page size: a third of the height and the width minus 20.
        /// For an 800 by 400 page that is about 266.7 by 380.
        /// </summary>
        double keyboardHeight;
        double keyboardWidth;
        /// <summary>
        /// Entry stage: 0 checks the PIN, 1 takes the current PIN, 2 the new PIN and 3 the new PIN
        /// again. A state string that matches none of the checked values leaves it at 0 with an
        /// empty prompt.
        /// </summary>
        int enterType;

        /// <summary>
        /// Compared as plain strings: "Authentication", "AuthenticationDisablePin", "ChangePinCode"
        /// and "NewPinCode".
        /// </summary>
        private string pinCodePageState;

        /// <summary>
        /// Prompt texts loaded once from resources and reused each time a stage changes.
        /// </summary>
        string currentPinCodeText;
        string newPinCodeText;
        string repeateNewPinCodeText;
        string authenticationText;

        /// <summary>
        /// Passed to NumericKeyboard, which receives it together with the biometric key action.
        /// </summary>
        bool allowBiometricAuth;

        /// <summary>
        /// Only the exact "Authentication" state blocks going back. "AuthenticationDisablePin"
        /// checks the PIN the same way but keeps the back action.
        /// </summary>
        public PinCodePage(string pinCodeState, bool allowBiometricAuth = false)
        {
            Shell.SetNavBarIsVisible(this, false);
            pinCodePageState = pinCodeState;
            this.allowBiometricAuth = allowBiometricAuth;

            allowNavigateBack = !(pinCodeState == "Authentication");

            if (!allowNavigateBack)
            {
                // Sends false with a message under the "BackButtonStatus" token. OnDisappearing
                // sends the matching true message under the same token.
                WeakReferenceMessenger.Default.Send(new MessageContainer(false, "Authentication is required to continue!"), "BackButtonStatus");
            }

            // InitializePinCodePage must run first, because CreatePinCodePage sets bounds on and
            // adds the controls it creates.
            InitializePinCodePage();
            CreatePinCodePage();

            this.Content = documentPageContent;
        }

        /// <summary>
        /// Runs only when Touch ID is enabled and the state is exactly "Authentication". On success
        /// the failure counter is reset and saved before the page closes; on failure nothing
        /// changes and the keyboard stays usable.
        /// </summary>
        private async Task BiometricAuthentication()
        {
            if (DataStructure.TouchIdEnabled && pinCodePageState == "Authentication")
            {
                if (await FileHelper.InvokeTouchId(DalrodexResources.PinCode_AuthenticateToProceedTouchId_Msg))
                {
                    DataStructure.PinCodeAttemptCount = 0;
                    await DataStructure.SaveDalrodexRegSettings();
                    await ClosePage();
                }
            }
        }

        private void InitializePinCodePage()
        {
            this.BackgroundColor = Colors.White;

            // Keyboard size is fixed here from the page size at construction time;
            // CreatePinCodePage uses keyboardHeight again to place the keyboard near the bottom.
            keyboardHeight = (App.PageHeight / 3);
            keyboardWidth = (App.PageWidth - 20);

            //
            // Topbar
            //
            pageTopBar = new DocumentPageTopBar(DalrodexResources.PinCode_PageTitle);
            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
            // When a settings page is attached, this passes it DisablePinCode's own value, true or
            // false, before leaving through ClosePage.
            pageTopBar.LeftButtonAction = async () =>
            {
                if (this._SecuritySettingsPage != null && DisablePinCode)
                {
                    _SecuritySettingsPage.SetUsePinCode(true);
                }
                else if (this._SecuritySettingsPage != null)
                {
                    _SecuritySettingsPage.SetUsePinCode(false);
                }
                await ClosePage();
            };
            // Without the top bar the page offers no back action, so in "Authentication" the page
            // can only close through a correct PIN, biometrics or lockout.
            pageTopBar.IsVisible = allowNavigateBack;

            //
            // Page content
            //
            currentPinCodeText = DalrodexResources.PinCode_OldPinCodeLabel;
            newPinCodeText = DalrodexResources.PinCode_NewPinCodeFirstLabel;
            repeateNewPinCodeText = DalrodexResources.PinCode_NewPinCodeSecondLabel;
            authenticationText = DalrodexResources.PinCode_PinCodeLabel;

            pinCodeInformation = new Label
            {
                WidthRequest = (App.PageWidth - 20),
                HeightRequest = 100,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.End,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 16

            };

            // Shows remaining attempts only after a failure has been recorded. For example, a
            // maximum of 5 with 2 failures gives 3. Otherwise the label holds three spaces.
            string pinCodeStatus = (DataStructure.PinCodeAttemptCount > 0) ? string.Format(DalrodexResources.PinCode_AttemptsLeft, (DataStructure.PinCodeAttemptMax - DataStructure.PinCodeAttemptCount)) : "   ";
            pinCodeStatusLabel = new Label()
            {
                Text = pinCodeStatus,
                WidthRequest = App.PageWidth - 20,
                HeightRequest = 100,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start,
                FontSize = 16.0,
                TextColor = Colors.Red
            };

            // "ChangePinCode" starts at stage 1 with the current PIN. "NewPinCode" starts at stage
            // 2 and skips that step. Both authentication states use stage 0.
            if (pinCodePageState == "ChangePinCode")
            {
                this.pinCodeInformation.Text = currentPinCodeText;
                this.enterType = 1;
            }
            else if (pinCodePageState == "NewPinCode")
            {
                this.pinCodeInformation.Text = newPinCodeText;
                this.enterType = 2;
            }
            else if (pinCodePageState == "Authentication" || pinCodePageState == "AuthenticationDisablePin")
            {
                this.pinCodeInformation.Text = authenticationText;
                this.enterType = 0;
            }

            //
            // Input circle controls
            //
            double xpos = 25;
            double ypos = 25;

            // Circle 1 starts white as the active position. Circles 2 to 4 start gray until
            // earlier digits are entered.
            inputCircel1 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true, false)
            {
                BoxColor = Colors.White
            };
            inputFillLabel1 = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = ImageSource.FromFile("dot_darkblue.png"),
                Margin = new Thickness(0),
                IsVisible = false,
                HeightRequest = 10,
                WidthRequest = 10
            };
            inputCircelLayout1 = new AbsoluteLayout();
            inputCircelLayout1.Children.Add(inputCircel1);
            AbsoluteLayout.SetLayoutBounds(inputFillLabel1, new Rect(xpos, ypos, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            inputCircelLayout1.Children.Add(inputFillLabel1);

            inputCircel2 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true, false)
            {
                BoxColor = Colors.Gray
            };
            inputFillLabel2 = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = ImageSource.FromFile("dot_darkblue.png"),
                Margin = new Thickness(0),
                IsVisible = false,
                HeightRequest = 10,
                WidthRequest = 10
            };
            inputCircelLayout2 = new AbsoluteLayout();
            inputCircelLayout2.Children.Add(inputCircel2);
            AbsoluteLayout.SetLayoutBounds(inputFillLabel2, new Rect(xpos, ypos, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            inputCircelLayout2.Children.Add(inputFillLabel2);

            inputCircel3 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true, false)
            {
                BoxColor = Colors.Gray
            };
            inputFillLabel3 = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = ImageSource.FromFile("dot_darkblue.png"),
                Margin = new Thickness(0),
                IsVisible = false,
                HeightRequest = 10,
                WidthRequest = 10
            };
            inputCircelLayout3 = new AbsoluteLayout();
            inputCircelLayout3.Children.Add(inputCircel3);
            AbsoluteLayout.SetLayoutBounds(inputFillLabel3, new Rect(xpos, ypos, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            inputCircelLayout3.Children.Add(inputFillLabel3);

            inputCircel4 = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Circle, 60, 60, true, false)
            {
                BoxColor = Colors.Gray
            };
            inputFillLabel4 = new Image()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = ImageSource.FromFile("dot_darkblue.png"),
                Margin = new Thickness(0),
                IsVisible = false,
                HeightRequest = 10,
                WidthRequest = 10
            };
            inputCircelLayout4 = new AbsoluteLayout();
            inputCircelLayout4.Children.Add(inputCircel4);
            AbsoluteLayout.SetLayoutBounds(inputFillLabel4, new Rect(xpos, ypos, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            inputCircelLayout4.Children.Add(inputFillLabel4);

            // Inner horizontal row with 20 between circles, centered inside a full-width outer
            // stack that CreatePinCodePage positions.
            StackLayout circelStack1 = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 20
            };
            circelStack1.Children.Add(inputCircelLayout1);
            circelStack1.Children.Add(inputCircelLayout2);
            circelStack1.Children.Add(inputCircelLayout3);
            circelStack1.Children.Add(inputCircelLayout4);

            circleStack = new StackLayout()
            {
                WidthRequest = App.PageWidth,
                HorizontalOptions = LayoutOptions.Center,
            };
            circleStack.Children.Add(circelStack1);

            //
            // Full visible page
            //
            pageLayout = new AbsoluteLayout() { BackgroundColor = HelperConstants.ColorBackgroundColor };

            //
            // Numeric keyboard layout
            //
            numericKeyboard = new NumericKeyboard(keyboardWidth, keyboardHeight, this.allowBiometricAuth)
            {
                ActionKey0 = () => UpdateInputView(0),
                ActionKey1 = () => UpdateInputView(1),
                ActionKey2 = () => UpdateInputView(2),
                ActionKey3 = () => UpdateInputView(3),
                ActionKey4 = () => UpdateInputView(4),
                ActionKey5 = () => UpdateInputView(5),
                ActionKey6 = () => UpdateInputView(6),
                ActionKey7 = () => UpdateInputView(7),
                ActionKey8 = () => UpdateInputView(8),
                ActionKey9 = () => UpdateInputView(9),
                ActionKeyBackSpace = () => UpdateInputView(-1),
                ActionKeyBiometricAuth = () => UpdateInputView(10)
            };

            //
            // Fullscreen page holding page content including top bar
            //
            documentPageContent = new DocumentPageTemplate(pageTopBar, pageLayout, false, true);
        }

        /// <summary>
        /// Places the prompt, circle row, status label and keyboard on pageLayout at absolute
        /// positions.
        /// </summary>
        private void CreatePinCodePage()
        {
            double xpos = 10;
            // Vertical anchor for the upper block. With a page height of 800 and a top bar of 60
            // it is 400 - 60 - 200 = 140, putting the circles at 250 and the status at 340.
            double ypos = ((App.PageHeight / 2) - HelperConstants.DocumentPageTopBarHeight - 200);

            AbsoluteLayout.SetLayoutBounds(pinCodeInformation, new Rect(xpos, ypos, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(circleStack, new Rect(0, ypos + 110, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(pinCodeStatusLabel, new Rect(xpos, ypos + 200, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Keyboard sits at page height minus keyboard height minus top bar height, less 75 on
            // notch phones or 30 otherwise.
            AbsoluteLayout.SetLayoutBounds(numericKeyboard, new Rect(xpos, (App.PageHeight - keyboardHeight - HelperConstants.DocumentPageTopBarHeight - ((App.IsNotchPhone) ? 75 : 30)), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // Children are added only after their bounds are set. Bounds on a control outside an
            // AbsoluteLayout have no effect until it is added.
            pageLayout.Children.Add(pinCodeInformation);
            pageLayout.Children.Add(circleStack);
            pageLayout.Children.Add(pinCodeStatusLabel);
            pageLayout.Children.Add(numericKeyboard);
        }

        /// <summary>
        /// Handles one key action: 10 starts biometrics, -1 deletes the last digit and 0 to 9
        /// append a digit. The inputbox switch decides which circle and dot change. When the fourth
        /// digit arrives, the enterType stage decides whether to check, advance, store or reset.
        /// </summary>
        private async void UpdateInputView(int inputValue)
        {
            // The biometric key goes straight to the Touch ID check, which still applies its own
            // conditions on the setting and the page state.
            if (inputValue == 10)
            {
                BiometricAuthentication();
            }
            else
            {
                // Backspace has no case for inputbox 1, so it does nothing when no digit is held.
                if (inputValue == -1)
                {
                    // String.Remove(n) keeps the first n characters. At inputbox 3 two digits are
                    // held, so Remove(1) keeps one. At inputbox 2, Remove(0) empties the buffer.
                    switch (inputbox)
                    {
                        case 2:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt = currentPinCodeAttempt.Remove(0);
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 = pinCodeAttempt1.Remove(0);
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 = pinCodeAttempt2.Remove(0);
                            }
                            // Undoes the visuals of position 1: hides its dot, shows its circle
                            // again and grays circle 2, which is no longer the active position.
                            this.inputFillLabel1.IsVisible = false;
                            this.inputCircel2.BoxColor = Colors.Gray;
                            this.inputCircel1.IsVisible = true;
                            this.inputbox = 1;
                            break;

                        case 3:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt = currentPinCodeAttempt.Remove(1);
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 = pinCodeAttempt1.Remove(1);
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 = pinCodeAttempt2.Remove(1);
                            }
                            // Same undo for position 2: its dot hides, its circle returns and
                            // circle 3 goes back to gray.
                            this.inputFillLabel2.IsVisible = false;
                            this.inputCircel3.BoxColor = Colors.Gray;
                            this.inputCircel2.IsVisible = true;
                            this.inputbox = 2;
                            break;

                        case 4:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt = currentPinCodeAttempt.Remove(2);
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 = pinCodeAttempt1.Remove(2);
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 = pinCodeAttempt2.Remove(2);
                            }
                            // Same undo for position 3; inputbox 4 is only reached with three
                            // digits held, so this is the deepest backspace case.
                            this.inputFillLabel3.IsVisible = false;
                            this.inputCircel4.BoxColor = Colors.Gray;
                            this.inputCircel3.IsVisible = true;
                            this.inputbox = 3;
                            break;
                    }
                }
                else
                {
                    // Appends the digit to the buffer of the current stage, shows that position's
                    // dot and activates the next circle.
                    switch (inputbox)
                    {
                        case 1:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt += inputValue.ToString();
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 += inputValue.ToString();
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 += inputValue.ToString();
                            }

                            // Position 1 is now filled: the dot replaces circle 1 and circle 2
                            // turns white as the next active position.
                            this.inputFillLabel1.IsVisible = true;
                            this.inputCircel1.IsVisible = false;
                            this.inputCircel2.BoxColor = Colors.White;
                            this.inputbox = 2;
                            break;

                        case 2:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt += inputValue.ToString();
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 += inputValue.ToString();
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 += inputValue.ToString();
                            }

                            this.inputFillLabel2.IsVisible = true;
                            this.inputCircel2.IsVisible = false;
                            this.inputCircel3.BoxColor = Colors.White;
                            this.inputbox = 3;
                            break;

                        case 3:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt += inputValue.ToString();
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 += inputValue.ToString();
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 += inputValue.ToString();
                            }

                            this.inputFillLabel3.IsVisible = true;
                            this.inputCircel3.IsVisible = false;
                            this.inputCircel4.BoxColor = Colors.White;
                            this.inputbox = 4;
                            break;

                        // Fourth digit: the buffer now holds four characters and the stage decides
                        // what happens next. In stages 1 and 2 the fourth dot is never shown
                        // because the row is reset at once.
                        case 4:
                            if (enterType == 0 || enterType == 1)
                            {
                                currentPinCodeAttempt += inputValue.ToString();
                            }
                            else if (enterType == 2)
                            {
                                pinCodeAttempt1 += inputValue.ToString();
                            }
                            else if (enterType == 3)
                            {
                                pinCodeAttempt2 += inputValue.ToString();
                            }

                            if (enterType == 0)     // Indicate normal pincode for access.
                            {
                                // The fourth dot is shown before the check so the filled row is
                                // visible while saving or an alert runs.
                                this.inputFillLabel4.IsVisible = true;
                                this.inputCircel4.IsVisible = false;

                                // Compares the full four-character entry with the stored PIN as
                                // plain strings.
                                if (currentPinCodeAttempt == DataStructure.AppUserPinCode)
                                {
                                    DataStructure.PinCodeAttemptCount = 0;

                                    // The disable path clears the stored PIN and, when a settings
                                    // page is attached, switches its Touch ID option off as well.
                                    if (DisablePinCode)
                                    {
                                        DataStructure.AppUserPinCode = string.Empty;
                                        if (this._SecuritySettingsPage != null)
                                        {
                                            this._SecuritySettingsPage.SetUseTouchId(false);
                                        }
                                    }

                                    DataStructure.SaveDalrodexRegSettings();

                                    await ClosePage();
                                }
                                else
                                {
                                    // A wrong PIN raises the stored counter and saves it before
                                    // the message and the lockout check use the new value.
                                    DataStructure.PinCodeAttemptCount++;
                                    await DataStructure.SaveDalrodexRegSettings();

                                    // For example, a maximum of 5 and a counter now at 3 shows 2
                                    // attempts left.
                                    string attemptsLeftMsg = string.Format(DalrodexResources.PinCode_WrongPinCode_Err, (DataStructure.PinCodeAttemptMax - DataStructure.PinCodeAttemptCount));
                                    pinCodeStatusLabel.Text = attemptsLeftMsg;

                                    // Lockout: after the alert, StartPage is flagged for the login
                                    // page, the session is logged out, cached lists and expense
                                    // lists are cleared, and the counter, PIN and Touch ID setting
                                    // are reset and saved.
                                    if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
                                    {
                                        await DisplayAlert(DalrodexResources.PinCode_PageTitle, DalrodexResources.PinCode_NoMoreAttemptsLeft_Msg, DalrodexResources.Message_OK);

                                        if (StartPage != null)
                                        {
                                            StartPage.NavigateToLoginPage = true;
                                        }
                                        await DataStructure.LogoutFromService(false, "11");
                                        DataStructure.mileageAddressList.Clear();
                                        DataStructure.companyList.Clear();
                                        await App.ExpensesFolder.ClearAllExpenseLists(true);
                                        DataStructure.PinCodeAttemptCount = 0;
                                        DataStructure.AppUserPinCode = string.Empty;
                                        DataStructure.TouchIdEnabled = false;
                                        DataStructure.SaveDalrodexRegSettings();

                                        // Because NavigateToLoginPage was set, a non-modal close
                                        // pops to the root instead of one page.
                                        await ClosePage();
                                    }
                                    else
                                    {
                                        // Below the limit the row is reset for a new try: all
                                        // circles shown, circles 2 to 4 gray, dots hidden, and the
                                        // buffer emptied.
                                        this.inputCircel1.IsVisible = true;
                                        this.inputCircel2.IsVisible = true;
                                        this.inputCircel3.IsVisible = true;
                                        this.inputCircel4.IsVisible = true;
                                        this.inputCircel2.BoxColor = Colors.Gray;
                                        this.inputCircel3.BoxColor = Colors.Gray;
                                        this.inputCircel4.BoxColor = Colors.Gray;
                                        this.inputFillLabel1.IsVisible = false;
                                        this.inputFillLabel2.IsVisible = false;
                                        this.inputFillLabel3.IsVisible = false;
                                        this.inputFillLabel4.IsVisible = false;
                                        this.inputbox = 1;
                                        this.currentPinCodeAttempt = string.Empty;
                                    }

                                }
                            }
                            else if (enterType == 1)
                            {
                                // Stage 1 only records the current PIN. It is not checked until
                                // stage 3, so a wrong current PIN surfaces only after both new
                                // entries.
                                this.inputCircel1.IsVisible = true;
                                this.inputCircel2.IsVisible = true;
                                this.inputCircel3.IsVisible = true;
                                this.inputCircel4.IsVisible = true;
                                this.inputCircel2.BoxColor = Colors.Gray;
                                this.inputCircel3.BoxColor = Colors.Gray;
                                this.inputCircel4.BoxColor = Colors.Gray;
                                this.inputFillLabel1.IsVisible = false;
                                this.inputFillLabel2.IsVisible = false;
                                this.inputFillLabel3.IsVisible = false;
                                this.inputFillLabel4.IsVisible = false;
                                this.inputbox = 1;

                                // Moves to stage 2 and keeps currentPinCodeAttempt for the final
                                // check.
                                this.pinCodeInformation.Text = newPinCodeText;
                                enterType++;
                            }
                            else if (enterType == 2)
                            {
                                // Stage 2 records the first new entry, resets the row and moves to
                                // stage 3 for the repeat.
                                this.inputCircel1.IsVisible = true;
                                this.inputCircel2.IsVisible = true;
                                this.inputCircel3.IsVisible = true;
                                this.inputCircel4.IsVisible = true;
                                this.inputCircel2.BoxColor = Colors.Gray;
                                this.inputCircel3.BoxColor = Colors.Gray;
                                this.inputCircel4.BoxColor = Colors.Gray;
                                this.inputFillLabel1.IsVisible = false;
                                this.inputFillLabel2.IsVisible = false;
                                this.inputFillLabel3.IsVisible = false;
                                this.inputFillLabel4.IsVisible = false;
                                this.inputbox = 1;

                                this.pinCodeInformation.Text = repeateNewPinCodeText;
                                enterType++;
                            }
                            else if (enterType == 3)
                            {
                                // Shows the fourth dot before the final check so the filled row
                                // stays visible during alerts.
                                this.inputFillLabel4.IsVisible = true;
                                this.inputCircel4.IsVisible = false;

                                // Both tests must pass. When the page started in "NewPinCode",
                                // stage 1 never runs and currentPinCodeAttempt stays empty, so the
                                // first test passes only while the stored PIN is empty.
                                if (currentPinCodeAttempt == DataStructure.AppUserPinCode
                                        && pinCodeAttempt1 == pinCodeAttempt2)
                                {
                                    DataStructure.PinCodeAttemptCount = 0;
                                    // The confirmed new entry becomes the stored PIN and the
                                    // shared counter is reset.
                                    DataStructure.AppUserPinCode = pinCodeAttempt2;
                                    DataStructure.SaveDalrodexRegSettings();

                                    await ClosePage();
                                }

                                else
                                {
                                    // Failures in the change flow use the same counter and maximum
                                    // as authentication.
                                    DataStructure.PinCodeAttemptCount++;
                                    await DataStructure.SaveDalrodexRegSettings();

                                    // At the maximum, this path only shows an alert and closes. It
                                    // does not log out or clear data as stage 0 does.
                                    if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
                                    {
                                        DataStructure.SaveDalrodexRegSettings();
                                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.PinCode_WrongOldPinCodeNoMoreAttempts_Msg, DalrodexResources.Message_OK);
                                        await ClosePage();
                                    }
                                    // A wrong current PIN restarts the whole change from stage 1.
                                    // A correct current PIN with differing new entries restarts at
                                    // stage 2. The first path clears all three attempt strings, the
                                    // second keeps the current PIN and clears the two new entries.
                                    if (currentPinCodeAttempt != DataStructure.AppUserPinCode)
                                    {
                                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.PinCode_WrongOldPinCode_Msg, DalrodexResources.Message_OK);

                                        this.inputCircel1.IsVisible = true;
                                        this.inputCircel2.IsVisible = true;
                                        this.inputCircel3.IsVisible = true;
                                        this.inputCircel4.IsVisible = true;
                                        this.inputCircel2.BoxColor = Colors.Gray;
                                        this.inputCircel3.BoxColor = Colors.Gray;
                                        this.inputCircel4.BoxColor = Colors.Gray;
                                        this.inputFillLabel1.IsVisible = false;
                                        this.inputFillLabel2.IsVisible = false;
                                        this.inputFillLabel3.IsVisible = false;
                                        this.inputFillLabel4.IsVisible = false;
                                        this.inputbox = 1;

                                        // Back to stage 1 with the prompt for the current PIN.
                                        this.pinCodeInformation.Text = currentPinCodeText;
                                        enterType = 1;
                                        currentPinCodeAttempt = string.Empty;
                                        pinCodeAttempt1 = string.Empty;
                                        pinCodeAttempt2 = string.Empty;
                                    }
                                    else
                                    {
                                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.PinCode_NewPinCodeEnteredTwiceWrong_Err, DalrodexResources.Message_OK);

                                        this.inputCircel1.IsVisible = true;
                                        this.inputCircel2.IsVisible = true;
                                        this.inputCircel3.IsVisible = true;
                                        this.inputCircel4.IsVisible = true;
                                        this.inputCircel2.BoxColor = Colors.Gray;
                                        this.inputCircel3.BoxColor = Colors.Gray;
                                        this.inputCircel4.BoxColor = Colors.Gray;
                                        this.inputFillLabel1.IsVisible = false;
                                        this.inputFillLabel2.IsVisible = false;
                                        this.inputFillLabel3.IsVisible = false;
                                        this.inputFillLabel4.IsVisible = false;
                                        this.inputbox = 1;
                                        this.pinCodeInformation.Text = newPinCodeText;
                                        // Back to stage 2. currentPinCodeAttempt is kept, so only
                                        // the two new entries are asked for again.
                                        enterType = 2;
                                        pinCodeAttempt1 = string.Empty;
                                        pinCodeAttempt2 = string.Empty;
                                    }

                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shared exit for every path that leaves the page: the back action, biometric success, a
        /// correct PIN, lockout and a completed change.
        /// </summary>
        private async Task ClosePage()
        {
            // In demo mode StartPage is told to confirm demo mode before any navigation happens.
            if (DataStructure.DemoMode)
            {
                StartPage?.ConfirmDemoMode();
            }

            // A modal page is popped modally and never calls RunDelayedAction on StartPage.
            if (IsModalPage)
            {
                await this.Navigation.PopModalAsync(true);
            }
            else
            {
                // NavigateToLoginPage set by a lockout clears the whole stack; otherwise only this
                // page is popped.
                if (StartPage != null && StartPage.NavigateToLoginPage)
                {
                    await this.Navigation.PopToRootAsync(true);
                }
                else
                {
                    await this.Navigation.PopAsync(true);
                }

                // Runs after the pop, so StartPage acts after this page is gone from the stack.
                StartPage?.RunDelayedAction();
            }
        }

        /// <summary>
        /// Each appearance starts a biometric attempt; BiometricAuthentication returns without a
        /// prompt unless Touch ID is on and the state is "Authentication".
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            BiometricAuthentication();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Re-enables the back button with true and an empty text. It is sent for every state,
            // including the ones that never disabled it.
            WeakReferenceMessenger.Default.Send(new MessageContainer(true, String.Empty), "BackButtonStatus");
        }
    }
}
