/*
 * Builds a text box from a RoundedFrameBox, an optional 20 by 20 icon and two fields layered on
 * top: a plain DoneEntry and a DalrodexPasswordField. IsPasswordField chooses which field is
 * visible, and Text, TextField, Field and IsFieldEnabled route to that field. SetTextBoxField
 * places the icon and the active field. The constructor calls it once with startup true so the
 * icon is added once, and the icon and password setters call it again to lay out. A tap anywhere
 * on the layout focuses the active field.
 */
using Microsoft.Maui.Devices;

namespace ZennoRa.Custom_Controls
{
    public class RoundedTextBox : AbsoluteLayout
    {
        TapGestureRecognizer actionItemImageRecognizer;
        RoundedFrameBox roundedFrameBox;
        DoneEntry entryValue;
        DalrodexPasswordField passwordValue;
        Image entryImage;

        double textBoxWidth;
        double textBoxHeight;
        string placeholderText = string.Empty;

        bool isPasswordField;
        bool haveFieldImage;

        public RoundedTextBox()
        {
            InitializeRoundedTextBox();
            SetupRoundedTextBox();
        }

        private void InitializeRoundedTextBox()
        {
            textBoxHeight = 72;
            // Width is derived from App.PageWidth at construction, leaving 45 units of margin.
            textBoxWidth = App.PageWidth - 45;

            roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Rectangle, textBoxWidth, textBoxHeight)
            {
                IsTextBox = true
            };

            entryImage = new Image
            {
                WidthRequest = 20,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = 0
            };

            entryValue = new DoneEntry("")
            {
                WidthRequest = textBoxWidth - 90,
                HeightRequest = textBoxHeight,
                VerticalTextAlignment = TextAlignment.Center
            };

            passwordValue = new DalrodexPasswordField()
            {
                IsFieldEnabled = false,
                FieldWidth = textBoxWidth - 90,
                HeightRequest = textBoxHeight,
            };

            actionItemImageRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            actionItemImageRecognizer.Command = new Command(async () =>
            {
                // Focuses whichever field is active at tap time, not at construction.
                if (this.IsPasswordField)
                {
                    passwordValue.Focus();
                }
                else
                {
                    entryValue.Focus();
                }
            });


            GestureRecognizers.Add(actionItemImageRecognizer);
        }

        private void SetupRoundedTextBox()
        {
            Children.Add(roundedFrameBox);
            // Passing true adds the icon as a child; later calls only update it.
            SetTextBoxField(true);
        }

        public ImageSource TextBoxImageSource
        {
            set
            {
                entryImage.Source = value;
                // A null source hides the icon and moves the field to the left.
                haveFieldImage = value != null;
                SetTextBoxField(false);
            }
        }

        public Entry TextField
        {
            get
            {
                if (!IsPasswordField)
                {
                    return entryValue;
                }

                return passwordValue.TextField;
            }
        }

        public Keyboard KeyBoardType
        {
            set
            {
                // Only the plain entry gets this keyboard; the password field keeps its own.
                this.entryValue.MyKeyboard = value;
            }
        }

        public double FontSize
        {
            set
            {
                // Both fields receive the size, so it survives a switch of IsPasswordField.
                if (entryValue != null)
                {
                    this.entryValue.FontSize = value;
                }

                if (passwordValue != null)
                {
                    this.passwordValue.FontSize = value;
                }
            }
        }

        public bool IsFieldEnabled
        {
            get
            {
                if (!IsPasswordField)
                {
                    return this.entryValue.IsEnabled;
                }
                else
                {
                    // The password field exposes its own IsFieldEnabled, which starts false, while
                    // the plain entry uses IsEnabled.
                    return this.passwordValue.IsFieldEnabled;

                }
            }
            set
            {
                if (IsPasswordField)
                {
                    this.passwordValue.IsFieldEnabled = value;
                }
                else
                {
                    this.entryValue.IsEnabled = value;
                }
            }

        }

        private void SetTextBoxField(bool startup)
        {
            double opwdEntryX = 0;
            double opwdEntryY = 0;
            double padEntryX = 0;
            double padEntryY = 0;

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // The field's x is 40 with an icon and 10 without, which keeps it clear of the
                // icon's span from 10 to 30.
                padEntryX = 40 - (haveFieldImage ? 0 : 30);
                opwdEntryX = 40 - (haveFieldImage ? 0 : 30);

                opwdEntryY = 0;
                padEntryY = 0;
            }
            else
            {
                padEntryX = 40 - (haveFieldImage ? 0 : 30);
                opwdEntryX = 40 - (haveFieldImage ? 0 : 30);

                opwdEntryY = 0;
                padEntryY = 0;
            }

            if (startup)
            {
                // A y of 26 centres the 20-high icon in the 72-high box: (72 - 20) / 2 = 26.
                AbsoluteLayout.SetLayoutBounds(entryImage, new Rect(10, 26, 20, 20));
                Children.Add(entryImage);
            }

            entryImage.IsVisible = haveFieldImage;

            if (IsPasswordField)
            {
                this.entryValue.IsVisible = false;

                this.passwordValue.IsVisible = true;
                AbsoluteLayout.SetLayoutBounds(passwordValue, new Rect(opwdEntryX, opwdEntryY, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // The Contains check adds each field only once; after a switch, the other field
                // stays a child but is hidden.
                if (!Children.Contains(passwordValue))
                {
                    Children.Add(passwordValue);
                }
            }
            else
            {
                this.passwordValue.IsVisible = false;

                this.entryValue.IsVisible = true;
                AbsoluteLayout.SetLayoutBounds(entryValue, new Rect(padEntryX, padEntryY, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                if (!Children.Contains(entryValue))
                {
                    Children.Add(entryValue);
                }
            }
        }

        public string TextBoxPlaceholder
        {
            set
            {
                placeholderText = value;
                // The placeholder goes to both fields, so it shows whichever field is active.
                this.passwordValue.Placeholder = value;
                this.entryValue.Placeholder = value;
            }
        }

        public bool IsPasswordField
        {
            get
            {
                return isPasswordField;
            }
            set
            {
                // Switching does not move text between fields; Text then reads the newly active
                // field.
                isPasswordField = value;
                SetTextBoxField(false);
            }
        }

        public Entry Field
        {
            get
            {
                if (!IsPasswordField)
                {
                    return this.entryValue;
                }
                else
                {
                    return this.passwordValue.TextField;

                }
            }
        }

        public double BoxHeight
        {
            get
            {
                // Fixed at 72 from construction.
                return textBoxHeight;
            }
        }

        public string Text
        {
            get
            {
                if (!IsPasswordField)
                {
                    return this.entryValue.Text;
                }
                else
                {
                    return this.passwordValue.Text;
                }
            }
            set
            {
                // Writes only to the active field.
                if (IsPasswordField)
                {
                    this.passwordValue.Text = value;
                }
                else
                {
                    this.entryValue.Text = value;
                }
            }
        }
    }
}
