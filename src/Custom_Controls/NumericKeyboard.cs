/*
 * Builds a fixed-size on-screen numeric keypad as an absolute layout. A light gray rounded box is
 * divided into a 3-column, 4-row grid by thin gray lines. Digit keys, a backspace key and an
 * optional biometric key each fill one cell. The constructor creates the keys and gives each a tap
 * recognizer that flashes its background gray and fades it to transparent, then places the box,
 * lines and keys as children. Callers wire up key behaviour through the write-only ActionKey
 * properties, which add further tap recognizers, so a tap both flashes the key and runs its
 * action.
 */
using ZennoRa.Interface;

namespace ZennoRa.Custom_Controls
{
   
    public class NumericKeyboard : AbsoluteLayout
    {
        /// <summary>
        /// Recognizers created by the ActionKey setters, one per key. The flash recognizers from
        /// SetupTabGestureRecognizer are local variables and never stored here, so these fields
        /// track only the action handlers.
        /// </summary>
        TapGestureRecognizer focusKey0;
        TapGestureRecognizer focusKey1;
        TapGestureRecognizer focusKey2;
        TapGestureRecognizer focusKey3;
        TapGestureRecognizer focusKey4;
        TapGestureRecognizer focusKey5;
        TapGestureRecognizer focusKey6;
        TapGestureRecognizer focusKey7;
        TapGestureRecognizer focusKey8;
        TapGestureRecognizer focusKey9;
        TapGestureRecognizer focusKeyBackspace;
        TapGestureRecognizer focusKeyBiometricAuth;
        /// <summary>
        /// Background box that covers the whole keyboard. CreateNumericKeyboard adds it first so
        /// that later children draw over it.
        /// </summary>
        RoundedFrameBox keyboardBox;
        NumericKeyButton keyNumber0;
        NumericKeyButton keyNumber1;
        NumericKeyButton keyNumber2;
        NumericKeyButton keyNumber3;
        NumericKeyButton keyNumber4;
        NumericKeyButton keyNumber5;
        NumericKeyButton keyNumber6;
        NumericKeyButton keyNumber7;
        NumericKeyButton keyNumber8;
        NumericKeyButton keyNumber9;
        NumericKeyButton KeyNumberBackspace;
        NumericKeyButton keyNumberBiometricAuth;
        /// <summary>
        /// Overall size from the constructor. Every cell size, line length and key position is
        /// derived from these two values.
        /// </summary>
        double keyboardHeigh;
        double keyboardWidth;
        /// <summary>
        /// When false, the biometric key is still built and given its flash recognizer, but it is
        /// never added to the layout.
        /// </summary>
        bool allowBiometricAuthKey;
        /// <summary>
        /// Holds the return value of FileHelper.CanInvokeTouchId, which is read once in the
        /// constructor.
        /// </summary>
        long authenticationBiometryType;
       

    

        /// <summary>
        /// biometricAuthKey defaults to false, so callers get the biometric key only by asking for
        /// it.
        /// </summary>
        public NumericKeyboard(double keyboardWidth, double keyboardHeigh,bool biometricAuthKey = false)
        {
            allowBiometricAuthKey = biometricAuthKey;
            this.keyboardHeigh = keyboardHeigh;
            this.keyboardWidth = keyboardWidth;

            // The out value is discarded; only the returned number is kept.
            authenticationBiometryType = FileHelper.CanInvokeTouchId(out _);
            // The order of these three calls matters. The key fields are null until
            // InitializeNumericKeyboard runs, so attaching recognizers or adding children before
            // it would throw a NullReferenceException.
            InitializeNumericKeyboard();
            SetupTabGestureRecognizer();
            CreateNumericKeyboard();
        }

        /// <summary>
        /// Gives every key, including the biometric one, a single-tap recognizer whose command
        /// animates the key background from gray to transparent as press feedback, passing 400 to
        /// ColorTo. These recognizers stay on the keys for the keyboard's lifetime. The ActionKey
        /// setters add separate recognizers beside them, so both run on a tap.
        /// </summary>
        void SetupTabGestureRecognizer()
        {
            var focusKey0Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    // The callback writes each interpolated color back to the key, so the
                    // animation shows only through BackgroundColor.
                    await keyNumber0.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber0.BackgroundColor = c, 400);
                })
            };
            // The constructor runs this before any ActionKey setter can, so the feedback
            // recognizer is always first in each key's list.
            keyNumber0.GestureRecognizers.Add(focusKey0Tap);

            var focusKey1Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber1.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber1.BackgroundColor = c, 400);
                })
            };
            keyNumber1.GestureRecognizers.Add(focusKey1Tap);

            var focusKey2Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber2.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber2.BackgroundColor = c, 400);
                })
            };
            keyNumber2.GestureRecognizers.Add(focusKey2Tap);

            var focusKey3Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber3.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber3.BackgroundColor = c, 400);
                })
            };
            keyNumber3.GestureRecognizers.Add(focusKey3Tap);

            var focusKey4Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber4.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber4.BackgroundColor = c, 400);
                })
            };
            keyNumber4.GestureRecognizers.Add(focusKey4Tap);

            var focusKey5Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber5.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber5.BackgroundColor = c, 400);
                })
            };
            keyNumber5.GestureRecognizers.Add(focusKey5Tap);

            var focusKey6Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber6.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber6.BackgroundColor = c, 400);
                })
            };
            keyNumber6.GestureRecognizers.Add(focusKey6Tap);

            var focusKey7Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber7.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber7.BackgroundColor = c, 400);
                })
            };
            keyNumber7.GestureRecognizers.Add(focusKey7Tap);

            var focusKey8Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber8.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber8.BackgroundColor = c, 400);
                })
            };
            keyNumber8.GestureRecognizers.Add(focusKey8Tap);

            var focusKey9Tap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumber9.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumber9.BackgroundColor = c, 400);
                })
            };
            keyNumber9.GestureRecognizers.Add(focusKey9Tap);

            var focusKeyBackspaceTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await KeyNumberBackspace.ColorTo(Colors.Gray, Colors.Transparent,
                     c => KeyNumberBackspace.BackgroundColor = c, 400);
                })
            };
            KeyNumberBackspace.GestureRecognizers.Add(focusKeyBackspaceTap);

            var focusKeyBiometricAuthTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await keyNumberBiometricAuth.ColorTo(Colors.Gray, Colors.Transparent,
                     c => keyNumberBiometricAuth.BackgroundColor = c, 400);
                })
            };
            keyNumberBiometricAuth.GestureRecognizers.Add(focusKeyBiometricAuthTap);
        }

        /// <summary>
        /// Creates the box and the twelve key views but adds nothing to the layout; placement
        /// happens in CreateNumericKeyboard.
        /// </summary>
        private void InitializeNumericKeyboard()
        {
            #region Box
            keyboardBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.Rectangle,
                keyboardWidth, keyboardHeigh, true, false)
            {
                BoxColor = Colors.LightGray
            };
            // Four rows and three columns, so a 300 by 400 keyboard gives keys of 100 by 100.
            var yStep = keyboardHeigh / 4;
            var xStep = keyboardWidth / 3;
            #endregion

            #region Tasti
            keyNumber0 = new NumericKeyButton("0", xStep, yStep);
            keyNumber1 = new NumericKeyButton("1", xStep, yStep);
            keyNumber2 = new NumericKeyButton("2", xStep, yStep);
            keyNumber3 = new NumericKeyButton("3", xStep, yStep);
            keyNumber4 = new NumericKeyButton("4", xStep, yStep);
            keyNumber5 = new NumericKeyButton("5", xStep, yStep);
            keyNumber6 = new NumericKeyButton("6", xStep, yStep);
            keyNumber7 = new NumericKeyButton("7", xStep, yStep);
            keyNumber8 = new NumericKeyButton("8", xStep, yStep);
            keyNumber9 = new NumericKeyButton("9", xStep, yStep);
            // The backspace and biometric keys use image sources instead of text labels, through
            // the NumericKeyButton overload that takes an ImageSource.
            KeyNumberBackspace = new NumericKeyButton(ImageSource.FromFile("backspace_darkblue.png"), xStep, yStep);
            var keyBiometricAuthSource = "biometric_unlock_darkblue.png";
            keyNumberBiometricAuth = new NumericKeyButton(ImageSource.FromFile(keyBiometricAuthSource), xStep, yStep);
            #endregion
        }

        /// <summary>
        /// Adds children in drawing order: box, then grid lines, then keys. This keeps the keys on
        /// top of the lines and the box.
        /// </summary>
        private void CreateNumericKeyboard()
        {
            Children.Add(keyboardBox);

            // Row and column boundaries. For a 300 by 400 keyboard, rows start at 0, 100, 200 and
            // 300, and columns at 0, 100 and 200.
            var yStep1 = keyboardHeigh * 1 / 4;
            var yStep2 = keyboardHeigh * 2 / 4;
            var yStep3 = keyboardHeigh * 3 / 4;
            var xStep1 = keyboardWidth * 1 / 3;
            var xStep2 = keyboardWidth * 2 / 3;

            var hoLine0 = new DalrodexUnderline(1, keyboardWidth - 10, Colors.Gray);
            var hoLine1 = new DalrodexUnderline(1, keyboardWidth - 10, Colors.Gray);
            var hoLine2 = new DalrodexUnderline(1, keyboardWidth - 10, Colors.Gray);

            AbsoluteLayout.SetLayoutBounds(hoLine0, new Rect(5, yStep1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(hoLine1, new Rect(5, yStep2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(hoLine2, new Rect(5, yStep3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(hoLine0);
            Children.Add(hoLine1);
            Children.Add(hoLine2);

            // Vertical separators use the same inset of 5 at top and bottom, so on a 400-high
            // keyboard they span y=5 to y=395.
            var verLine0 = new VerticalLine(1, keyboardHeigh - 10, Colors.Gray);
            var verLine1 = new VerticalLine(1, keyboardHeigh - 10, Colors.Gray);

            AbsoluteLayout.SetLayoutBounds(verLine0, new Rect(xStep1, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(verLine1, new Rect(xStep2, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(verLine0);
            Children.Add(verLine1);

            #region Tasti
            // The grid reads 1 2 3, 4 5 6, 7 8 9, then backspace, 0 and biometric. keyNumber1 gets
            // no bounds here and keeps the layout's default origin, which is the top-left cell.
            AbsoluteLayout.SetLayoutBounds(keyNumber2, new Rect(xStep1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber3, new Rect(xStep2, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber4, new Rect(0, yStep1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber5, new Rect(xStep1, yStep1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber6, new Rect(xStep2, yStep1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber7, new Rect(0, yStep2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber8, new Rect(xStep1, yStep2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(keyNumber9, new Rect(xStep2, yStep2, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // 0 sits in the middle of the bottom row with backspace to its left. For 300 by 400
            // its origin is (100, 300).
            AbsoluteLayout.SetLayoutBounds(keyNumber0, new Rect(xStep1, yStep3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(KeyNumberBackspace, new Rect(0, yStep3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(keyNumber1);
            Children.Add(keyNumber2);
            Children.Add(keyNumber3);
            Children.Add(keyNumber4);
            Children.Add(keyNumber5);
            Children.Add(keyNumber6);
            Children.Add(keyNumber7);
            Children.Add(keyNumber8);
            Children.Add(keyNumber9);
            Children.Add(keyNumber0);
            Children.Add(KeyNumberBackspace);

            // Without the flag, the bottom-right cell stays empty. The biometric key still exists
            // and its setter still attaches a recognizer, but the key is not shown.
            if (allowBiometricAuthKey)
            {
                AbsoluteLayout.SetLayoutBounds(keyNumberBiometricAuth, new Rect(xStep2, yStep3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(keyNumberBiometricAuth);
            }
            #endregion
        }

        /// <summary>
        /// Read-only view of the height passed to the constructor; the width has no accessor.
        /// </summary>
        public double KeyboardHeigh
        {
            get { return keyboardHeigh; }
        }

        /// <summary>
        /// Write-only. Each set wraps the value in a new Command on a fresh single-tap recognizer
        /// and attaches it to the key.
        /// </summary>
        public Action ActionKey0
        {
            set
            {
                // Only this setter removes the recognizer from an earlier assignment, so
                // reassigning ActionKey0 replaces the action. The flash recognizer is left alone
                // because it is never stored in focusKey0.
                if (focusKey0 != null && keyNumber0.GestureRecognizers.Contains(focusKey0))
                {
                    keyNumber0.GestureRecognizers.Remove(focusKey0);
                }
                focusKey0 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                // Command rejects a null Action, so assigning null throws instead of clearing the
                // handler.
                focusKey0.Command = new Command(value);
                keyNumber0.GestureRecognizers.Add(focusKey0);
            }
        }
        /// <summary>
        /// Unlike ActionKey0, each assignment adds another recognizer without removing the previous
        /// one. After two assignments a tap runs both actions, and the field keeps only the latest
        /// recognizer.
        /// </summary>
        public Action ActionKey1
        {
            set
            {
                focusKey1 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey1.Command = new Command(value);
                keyNumber1.GestureRecognizers.Add(focusKey1);
            }
        }

        /// <summary>
        /// Same add-only behaviour as ActionKey1: every assignment stacks another recognizer on
        /// keyNumber2.
        /// </summary>
        public Action ActionKey2
        {
            set
            {
                focusKey2 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey2.Command = new Command(value);
                keyNumber2.GestureRecognizers.Add(focusKey2);
            }
        }

        public Action ActionKey3
        {
            set
            {
                focusKey3 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey3.Command = new Command(value);
                keyNumber3.GestureRecognizers.Add(focusKey3);
            }
        }
        public Action ActionKey4
        {
            set
            {
                focusKey4 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey4.Command = new Command(value);
                keyNumber4.GestureRecognizers.Add(focusKey4);
            }
        }

        public Action ActionKey5
        {
            set
            {
                focusKey5 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey5.Command = new Command(value);
                keyNumber5.GestureRecognizers.Add(focusKey5);
            }
        }


        public Action ActionKey6
        {
            set
            {
                focusKey6 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey6.Command = new Command(value);
                keyNumber6.GestureRecognizers.Add(focusKey6);
            }
        }


        public Action ActionKey7
        {
            set
            {
                focusKey7 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey7.Command = new Command(value);
                keyNumber7.GestureRecognizers.Add(focusKey7);
            }
        }

        public Action ActionKey8
        {
            set
            {
                focusKey8 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey8.Command = new Command(value);
                keyNumber8.GestureRecognizers.Add(focusKey8);
            }
        }


        public Action ActionKey9
        {
            set
            {
                focusKey9 = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKey9.Command = new Command(value);
                keyNumber9.GestureRecognizers.Add(focusKey9);
            }
        }


        /// <summary>
        /// Add-only like the digit setters 1 to 9, so repeated assignments stack recognizers on the
        /// backspace key.
        /// </summary>
        public Action ActionKeyBackSpace
        {
            set
            {
                focusKeyBackspace = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKeyBackspace.Command = new Command(value);
                KeyNumberBackspace.GestureRecognizers.Add(focusKeyBackspace);
            }
        }

        /// <summary>
        /// Attaches even when the key was never added to the layout. In that case the key is not
        /// displayed, so no tap can reach the action.
        /// </summary>
        public Action ActionKeyBiometricAuth
        {
            set
            {
                focusKeyBiometricAuth = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                focusKeyBiometricAuth.Command = new Command(value);
                keyNumberBiometricAuth.GestureRecognizers.Add(focusKeyBiometricAuth);
            }
        }


    }
}
