/*
 * Draws a white settings row of fixed height with an optional icon and a title. On the right it
 * shows either a toggle switch or a gray value label followed by an arrow. One constructor takes
 * an async predicate that is called whenever the switch toggles; the other takes an optional
 * action that runs when the whole row is tapped. Each constructor sets its flags first, because
 * InitializeSettingsFieldElement reads them to create the controls and column widths.
 * CreateSettingsFieldElement then places those controls into a three-column grid. Title, icon and
 * value are set afterwards through write-only properties.
 */
namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class SettingsFieldElement : AbsoluteLayout
    {
        TapGestureRecognizer focusFieldRecognizer;
        Image settingsElementImage;
        Image lookupImage;
        Label settingsElementTitleLabel;
        Label settingsElementValueLabel;
        StackLayout valueStack;
        StackLayout titleLabelStack;
        RoundedSwitch settingsElementSwitch;
        Grid settingsGrid;
        /// <summary>
        /// Receives the switch's sender and event args; this class never awaits the task it
        /// returns.
        /// </summary>
        Func<object, ToggledEventArgs, Task<bool>> togglePredicate;

        /// <summary>
        /// Must be set before InitializeSettingsFieldElement runs, because that method reads it to
        /// size the right-hand column.
        /// </summary>
        bool HaveToggleControl { get; set; }
        public bool HaveValueField { get; set; }
        public bool HaveFieldIcon { get; set; }

        public string SettingsImageSource
        {
            set
            {
                if (settingsElementImage != null)
                {
                    settingsElementImage.Source = ImageSource.FromFile(value);
                }
            }
        }

        public string SettingsTitle
        {
            set
            {
                if (settingsElementTitleLabel != null)
                {
                    settingsElementTitleLabel.Text = value;
                }
            }
        }

        public object SettingsValue
        {
            // A string goes to the value label and a bool goes to the switch; null or any other
            // type is ignored. On a row built without a toggle, a bool changes a switch that was
            // never added to the layout.
            set
            {
                if (value is string)
                {
                    string stringValue = value as string;
                    if (settingsElementValueLabel != null)
                    {
                        settingsElementValueLabel.Text = stringValue;
                    }
                }
                else if (value != null && value is bool)
                {
                    bool boolValue = Convert.ToBoolean(value);
                    if (settingsElementSwitch != null)
                    {
                        settingsElementSwitch.IsToggled = boolValue;
                    }
                }
            }
        }

        public SettingsFieldElement(bool haveValueField, bool haveFieldIcon, Func<object, ToggledEventArgs, Task<bool>> f)
        {
            // This constructor passes 5 to CreateSettingsFieldElement so the switch is placed. The
            // predicate may be null, and then a toggle calls nothing.
            HaveToggleControl = true;
            HaveValueField = haveValueField;
            HaveFieldIcon = haveFieldIcon;
            togglePredicate = f;
            InitializeSettingsFieldElement();
            CreateSettingsFieldElement(5);
            
        }

        public SettingsFieldElement(bool haveValueField, bool haveFieldIcon, Action action = null)
        {
            HaveToggleControl = false;
            HaveValueField = haveValueField;
            HaveFieldIcon = haveFieldIcon;

            InitializeSettingsFieldElement();
            // Any value other than 5 selects the layout with the value label and the arrow.
            CreateSettingsFieldElement(2);

            if (action != null)
            {
                SetupTabGesture(action);
            }
        }

        ~SettingsFieldElement()
        {
        }

        void SetupTabGesture(Action action)
        {

            // Existing recognizers are removed so the row ends up with only the single tap command
            // added below.
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }

            focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

            // The recognizer is attached to this layout, so a single tap anywhere on the row runs
            // the action.
            focusFieldRecognizer.Command = new Command(action);

            GestureRecognizers.Add(focusFieldRecognizer);
        }

        void InitializeSettingsFieldElement()
        {
            BackgroundColor = Colors.White;
            HeightRequest = HelperConstants.DocumentElementHeight;       

            // When HaveFieldIcon is false the icon is hidden rather than removed, and its column
            // is given zero width.
            settingsElementImage = new Image
            {
                HeightRequest = 28,
                WidthRequest = 28,
                Aspect = Aspect.AspectFill,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                IsVisible = HaveFieldIcon,
            };

            lookupImage = new Image
            {
                HeightRequest = 15,
                WidthRequest = 15,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                Source = ImageSource.FromFile($"arrowright_darkblue.png")
            };

            settingsElementTitleLabel = new Label()
            {
                TextColor = Colors.Black,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            settingsElementValueLabel = new Label()
            {
                TextColor = Colors.Gray,
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            titleLabelStack = new StackLayout
            {
                Margin = new Thickness(7, 12, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    settingsElementTitleLabel
                }
            };

            settingsElementSwitch = new RoundedSwitch(false)
            {
                HeightRequest = 35,
            };

            // The handler uses a null-conditional call, so toggling a switch that has no predicate
            // invokes nothing.
            settingsElementSwitch.Toggled += SettingsElementSwitch_Toggled1;

            valueStack = new StackLayout
            {
                Margin = new Thickness(0, 0, 10, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
            };

            settingsGrid = new Grid();

            // The icon column is 25 units with an icon and 0 without. The right column is 170
            // units with a value field and 60 without.
            var iconWidth = HaveFieldIcon ? 25 : 0;
            var valueTitleWidth = HaveValueField ? 170 : 60;
            if (HaveToggleControl)
            {
                // A toggle row overrides the value-field choice: 80 units on iOS and 100 on other
                // platforms.
                valueTitleWidth = Device.RuntimePlatform == Device.iOS ? 80 : 100;
            }
            // The title gets whatever remains of App.PageWidth after the other two columns and a
            // 20-unit margin. With a page width of 375, an icon and a value field, that is 375 -
            // 25 - 170 - 20 = 160. With a toggle on iOS it is 375 - 25 - 80 - 20 = 250.
            var titleWidth = App.PageWidth - iconWidth - valueTitleWidth - 20;
            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(iconWidth, GridUnitType.Absolute) });
            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(titleWidth, GridUnitType.Absolute) });
            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(valueTitleWidth, GridUnitType.Absolute) });

        }

        private void SettingsElementSwitch_Toggled1(object sender, ToggledEventArgs e)
        {
            // The predicate's task is started and its result dropped, so this handler never
            // reverts the switch, whatever the task returns.
            var result = togglePredicate?.Invoke(sender, e);
        }

        private bool SettingsElementSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            var result = togglePredicate(sender, e);
            return true;
        }

        void CreateSettingsFieldElement(int settingsValueType)
        {

            // 5 puts the switch in valueStack; every other value puts the value label and the
            // arrow image side by side.
            switch (settingsValueType)
            {
                case 5:
                    valueStack.Children.Add(new StackLayout
                    {
                        Margin = new Thickness(10,9,0,0),
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            settingsElementSwitch
                        }
                    });
                    break;
                default:
                    var lookupImageStack = new StackLayout
                    {
                        Margin = new Thickness(0, 10, 0, 0),
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            lookupImage
                        }
                    };

                    valueStack.Children.Add(new StackLayout
                    {
                        Margin = new Thickness(0, 15, 0, 0),
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            settingsElementValueLabel
                        }
                    });
                    valueStack.Children.Add(lookupImageStack);
                    break;
            }

            StackLayout s = new StackLayout
            {
                Margin = new Thickness(0, 12, 0, 0),
                Children =
                {
                    settingsElementImage
                }
            };
            // Column 0 holds the icon, column 1 the title and column 2 the value area, matching
            // the three widths defined in InitializeSettingsFieldElement. That method creates the
            // grid and these stacks, so it must run first.
            settingsGrid.Add(s,0, 0);
            settingsGrid.Add(titleLabelStack,1, 0);
            settingsGrid.Add(valueStack, 2, 0);
            // Pins the grid 10 units from the left and 5 from the top, sized to its content.
            AbsoluteLayout.SetLayoutBounds(settingsGrid, new Rect(10, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(settingsGrid);
        }
    }
}
