/*
 * Builds a vertical list of tappable rows, each an icon image beside a caption label, and tracks
 * which row is selected. The constructor creates the rows, stacks them inside this layout, and
 * then marks the default row. Tapping a row finds its position through the row's Id in a parallel
 * list. It then swaps the icons so only that row shows the selected image, and runs the
 * caller-supplied action on a background task. The caption font size can be changed afterwards for
 * every row at once.
 */
namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class RadioButtonFieldElement : AbsoluteLayout
    {
        StackLayout radioButtonsLayout;
        /// <summary>
        /// radioButtonList and radioButtonId are filled in the same loop, so index i in one matches
        /// index i in the other. Each row's Children[0] is its icon and Children[1] its label,
        /// which SetSelection and UpdateRadioButtonsFontSize rely on.
        /// </summary>
        List<StackLayout> radioButtonList = new List<StackLayout>();
        List<Guid> radioButtonId = new List<Guid>();

        /// <summary>
        /// -1 means no row is selected.
        /// </summary>
        int radioButtonIndex = -1;
        bool whiteTheme;
        double radioButtonFontSize;

        public RadioButtonFieldElement(string[] radioButtonCaptions, bool whiteTheme, int defaultSelection = 0)
        {
            this.whiteTheme = whiteTheme;
            // With null or empty captions nothing is built, no child is added and the index stays
            // -1.
            if (radioButtonCaptions != null && radioButtonCaptions.Any())
            {
                InitializeRadioButtonFieldElement(radioButtonCaptions);
                CreateRadioButtonFieldElement();
                RadioButtonIndex = defaultSelection;
                SetSelection(defaultSelection);
            }
        }

        void InitializeRadioButtonFieldElement(string[] elements)
        {
            // Only iOS and Android assign a size here; on any other platform the field keeps
            // whatever value it already had.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    radioButtonFontSize = 15;
                    break;
                case Device.Android:
                    radioButtonFontSize = 15;
                    break;
            }

            radioButtonsLayout = new StackLayout
            {
                Spacing = 10,
                BackgroundColor = Colors.Transparent,
            };

            foreach (string aElement in elements)
            {
                var radioImage = new Image()
                {
                    Source = whiteTheme ? ImageSource.FromFile("radiobuttonnotselected_white.png") : ImageSource.FromFile("radiobuttonnotselected.png"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0),
                    WidthRequest = 20,
                    HeightRequest = 20
                };

                var radioLabel = new Label()
                {
                    Text = aElement,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = whiteTheme ? Colors.White : Colors.Black,
                    FontSize = radioButtonFontSize,

                };

                var rowLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 12,

                    Children =
                        {
                            radioImage,
                            radioLabel,
                        }
                };

                var tapGesture = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    CommandParameter = rowLayout,

                    Command = new Command(async (o) =>
                    {
                        var t = o as StackLayout;
                        if (t != null)
                        {
                            // If the Id is not in the list, IndexOf gives -1, and SetSelection(-1)
                            // sets the index to -1 and shows every icon as unselected.
                            var selIndex = radioButtonId.IndexOf(t.Id);
                            SetSelection(selIndex);
                        }
                        // The action runs whether or not the parameter was a StackLayout.
                        FireAction();
                    })
                };

                rowLayout.GestureRecognizers.Add(tapGesture);
                radioButtonId.Add(rowLayout.Id);
                radioButtonList.Add(rowLayout);
            }
        }

        void FireAction()
        {
            if (RadioButtonAction != null)
            {
                // Task.Run queues the action on the thread pool and the returned task is
                // discarded, so the tap handler does not wait for it and does not observe its
                // exceptions.
                _ = Task.Run(RadioButtonAction);
            }
        }

        void CreateRadioButtonFieldElement()
        {
            foreach (StackLayout aElement in radioButtonList)
            {
                radioButtonsLayout.Children.Add(aElement);
            }

            Children.Add(radioButtonsLayout);
        }

        void SetSelection(int selectIndex)
        {
            // An index equal to or beyond the row count leaves the current selection unchanged;
            // with 3 captions, SetSelection(3) does nothing.
            if (selectIndex < radioButtonList.Count)
            {
                RadioButtonIndex = selectIndex;
                string img = whiteTheme ? "radiobuttonselected_white.png" : "radiobuttonselected.png";
                string img2 = whiteTheme ? "radiobuttonnotselected_white.png" : "radiobuttonnotselected.png";
                // Every row is redrawn, so only the row at RadioButtonIndex shows the selected
                // image and all others show the unselected one.
                for (int i = 0; i < radioButtonList.Count; i++)
                {
                    ((Image)radioButtonList[i].Children[0]).Source = i == RadioButtonIndex ? ImageSource.FromFile(img) : ImageSource.FromFile(img2);
                }
            }
        }

        public double RadiobuttonFontSize
        {
            // Write-only: the size is stored for rows built later and applied to the existing
            // labels at once.
            set
            {
                radioButtonFontSize = value;
                UpdateRadioButtonsFontSize();
            }
        }

        void UpdateRadioButtonsFontSize()
        {
            // Any exception while updating the labels is swallowed, so labels after the failing
            // one may keep their old size.
            try
            {
                foreach (var item in radioButtonList)
                {
                    if (item.Children[1] is Label l)
                    {
                        l.FontSize = radioButtonFontSize;
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Set from outside and read only by FireAction; while it is null, taps still change the
        /// selection but run nothing else.
        /// </summary>
        public Action RadioButtonAction { private get; set; }

        public int RadioButtonIndex
        {
            get
            {
                return radioButtonIndex;
            }
            set
            {
                // Any negative value is stored as -1, so -5 becomes -1; values past the row count
                // are stored as given.
                radioButtonIndex = value < 0 ? -1 : value;
            }
        }
    }
}
