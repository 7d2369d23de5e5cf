/*
 * Builds a password input with a show/hide toggle. PasswordEntry is a transparent Entry with a
 * platform-dependent text color and a localized Done caption. DalrodexPasswordField places a
 * tappable eye image over that entry inside an AbsoluteLayout. A tap flips masking, swaps the
 * image and re-sets the text. The TextChanged handler keeps the image visible only while there is
 * text and the field is enabled, and disabling the field forces masking back on.
 */
using ZennoRa.Resx;
using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZennoRa.Custom_Controls
{
    public class PasswordEntry : Entry
    {
        public PasswordEntry()
        {
            BackgroundColor = Colors.Transparent;
            // If the "Primary" resource is not a Color, the cast gives null.
            TextColor = DeviceInfo.Platform == DevicePlatform.iOS ? Colors.Black : Application.Current.Resources["Primary"] as Color;
        }

        public string DoneCaption
        {
            get
            {
                // On a simulator the caption is empty; otherwise it comes from the localized
                // resources.
                if (!DataStructure.IsRunningSimulator)
                {
                    return DalrodexResources.Action_Done_Caption;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }

    public class DalrodexPasswordField : AbsoluteLayout
    {
        PasswordEntry passwordField;
        Image showHidePasswordImage;
        StackLayout showHidePasswordImageStack;

        public DalrodexPasswordField()
        {
            var passwordFieldKeyboard = Microsoft.Maui.Keyboard.Create(KeyboardFlags.None);
            passwordFieldKeyboard = Microsoft.Maui.Keyboard.Text;
            // The object initializer runs after the PasswordEntry constructor, so its null
            // background and black text replace the transparent background and Primary color set
            // there. Only Keyboard.Text is actually passed on.
            passwordField = new PasswordEntry() { BackgroundColor = null, VerticalTextAlignment = TextAlignment.Center, Keyboard = passwordFieldKeyboard, IsPassword = true, TextColor = DeviceInfo.Platform == DevicePlatform.iOS ? Colors.Black : Colors.Black, PlaceholderColor = DeviceInfo.Platform == DevicePlatform.iOS ? Colors.LightGray : Colors.LightGray };
            Setup();
        }

        /// <summary>
        /// Only HeightRequest is forwarded to the inner entry.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "HeightRequest")
            {
                passwordField.HeightRequest = HeightRequest;
            }
        }

        /// <summary>
        /// The finalizer unsubscribes the TextChanged handler.
        /// </summary>
        ~DalrodexPasswordField()
        {
            if (passwordField != null)
            {
                passwordField.TextChanged -= passwordField_TextChanged;
            }
        }

        private void Setup()
        {
            passwordField.TextChanged += passwordField_TextChanged;
            // With a page width of 400, the entry is 390 wide.
            passwordField.WidthRequest = App.PageWidth - 10;

            showHidePasswordImage = new Image { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, HeightRequest = 22, WidthRequest = 22, Source = ImageSource.FromFile("hidingpassword.png"), Margin = new Thickness(0d) };
            showHidePasswordImageStack = new StackLayout { Padding = new Thickness(10, 5, 10, 5) };
            showHidePasswordImageStack.Children.Add(showHidePasswordImage);
            var tapGestureRecognizer = new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    // Toggling IsPassword switches between masked and plain text. The image below
                    // follows the new state.
                    passwordField.IsPassword = !passwordField.IsPassword;
                    if (passwordField.IsPassword)
                    {
                        showHidePasswordImage.Source = ImageSource.FromFile("hidingpassword.png");
                    }
                    else
                    {
                        showHidePasswordImage.Source = ImageSource.FromFile("showingpassword.png");
                    }
                    passwordField.Focus();
                    var currentText = passwordField.Text;
                    // Clearing and restoring re-assigns the text after the mask switch. With
                    // non-empty text, each assignment raises TextChanged, so icon visibility is
                    // re-evaluated.
                    passwordField.Text = "";
                    passwordField.Text = currentText;
                }),
                NumberOfTapsRequired = 1
            };
            showHidePasswordImageStack.GestureRecognizers.Add(tapGestureRecognizer);
            // The icon is placed 150 from the page width. For example, a width of 400 puts it at x
            // 250, 20 down, overlapping the entry's right part.
            AbsoluteLayout.SetLayoutBounds(showHidePasswordImageStack, new Rect(App.PageWidth - 150, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(passwordField);
            Children.Add(showHidePasswordImageStack);
        }

        private void passwordField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Hidden when the text is null or empty, or when the entry is disabled.
            showHidePasswordImage.IsVisible = !string.IsNullOrEmpty(passwordField.Text) && passwordField.IsEnabled;
        }

        public Entry TextField
        {
            get
            {
                return passwordField;
            }
        }

        public bool IsFieldEnabled
        {
            get
            {
                return passwordField.IsEnabled;
            }
            set
            {
                // Uses the incoming value because IsEnabled is not updated until the end of this
                // setter.
                showHidePasswordImage.IsVisible = !string.IsNullOrEmpty(passwordField.Text) && value;
                if (value == false)
                {
                    // Disabling forces the text back to masked so a revealed password does not
                    // stay visible.
                    passwordField.IsPassword = true;
                }
                passwordField.IsEnabled = value;
            }
        }

        public string Text
        {
            get
            {
                return passwordField.Text;
            }
            set
            {
                passwordField.Text = value;
            }
        }

        public double FontSize
        {
            set
            {
                passwordField.FontSize = value;
            }
        }

        public double FieldWidth
        {
            get
            {
                return passwordField.WidthRequest;
            }
            set
            {
                passwordField.WidthRequest = value;
            }
        }

        public string Placeholder
        {
            get
            {
                return passwordField.Placeholder;
            }
            set
            {
                passwordField.Placeholder = value;
            }
        }
    }
}
