/*
 * Builds one row of a document form on an absolute layout: a caption that switches between large
 * and small sizes, a single-line value entry, an optional placeholder, checkmark, mandatory mark,
 * lookup icon, status bar, busy indicator and separator line. The constructor sizes the row,
 * builds every child in InitializeEditorFieldElement and then positions and adds them in
 * CreateTextElement, which relies on the children the first step created. A tap on the row shows
 * and focuses the entry when the row is enabled. Losing focus writes the entry text back through
 * FieldValue, whose setter calls UpdateField to recompute caption size, entry visibility and
 * checkmark. The entry's own text is what FieldValue and IsAssigned read, while the fieldValue
 * field keeps the initial or most recently assigned value.
 */
using CommunityToolkit.Mvvm.Messaging;
using ZennoRa.Pages;

namespace ZennoRa.Custom_Controls.DocumentFields
{
    public class EntryFieldElement : AbsoluteLayout
    {
        /// <summary>
        /// Replaced by a new recognizer each time SetupTabGesture runs.
        /// </summary>
        private TapGestureRecognizer focusFieldRecognizer;
        private LabelDocumentCaption elementcaptionLabel;
        private AbsoluteLayout elementcaptionLayout;
        private DoneEntry editorValue;
        private Label placeholderLabel;
        /// <summary>
        /// Row height: HelperConstants.DocumentElementHeight when the caption title is shown,
        /// otherwise 60.
        /// </summary>
        private double noCaptionFieldHeight;
        /// <summary>
        /// Row height minus 16, so a 60-high row gives a 44-high frame box.
        /// </summary>
        private double roundedFrameBoxHeight;
        private double roundedFrameBoxWidth;
        /// <summary>
        /// Holds the constructor value and later assignments through FieldValue; the FieldValue
        /// getter reads the entry text instead of this field.
        /// </summary>
        private string fieldValue;
        private string fieldCaption;
        private StackLayout captionStack;
        private Image checkmarkImage;
        private Image mandatoryMarkImage;
        private Image lookupIconImage;
        private BoxView boxHistoryStatusBar;
        private DalrodexUnderline seperatorLine;
        private ActivityIndicator indicator;
        private bool showCaptionTitle;
        private RoundedFrameBox roundedFrameBox;
        /// <summary>
        /// Optional callback for every entry text change; its Task&lt;bool&gt; result is neither
        /// awaited nor read.
        /// </summary>
        private Func<object, TextChangedEventArgs, Task<bool>> textChangedFunc;
        /// <summary>
        /// Shared left x offset for the caption, entry, placeholder and frame box.
        /// </summary>
        private double valueStackXCoordinate = 33;
        private string fieldIconName;
        /// <summary>
        /// Gates the tap action; changed only through ElementIsEnabled.
        /// </summary>
        private bool fieldIsEnabled = true;
        /// <summary>
        /// Exists only while the row is disabled; ElementIsEnabled adds and removes it.
        /// </summary>
        private LongPressImageBox overlayLongPressBox;
        /// <summary>
        /// Fields are set first because InitializeEditorFieldElement reads fieldValue, fieldCaption
        /// and showCaptionTitle, and CreateTextElement needs the children built there. The
        /// checkmark is added after all other children.
        /// </summary>
        public EntryFieldElement(string fieldcaption, string fieldvalue, bool useCheckmark, bool showCaptionTitle = true, Func<object, TextChangedEventArgs, Task<bool>> f = null)
        {
            fieldCaption = fieldcaption;
            fieldValue = fieldvalue;
            textChangedFunc = f;
            this.showCaptionTitle = showCaptionTitle;
            // With showCaptionTitle false the row is 60 high, the frame box 44 high and PageWidth
            // - 80 wide.
            noCaptionFieldHeight = showCaptionTitle ? HelperConstants.DocumentElementHeight : 60;
            roundedFrameBoxHeight = noCaptionFieldHeight - 16;
            roundedFrameBoxWidth = App.PageWidth - 80;
            InitializeEditorFieldElement();
            CreateTextElement();
            if (useCheckmark)
                CreateCheckmark();
        }
        /// <summary>
        /// Detaches the Unfocused and TextChanged handlers that InitializeEditorFieldElement
        /// attached to the entry.
        /// </summary>
        ~EntryFieldElement()
        {
            if (EditorValue != null)
            {
                EditorValue.Unfocused -= EditorValue_Unfocused;
                EditorValue.TextChanged -= EditorValue_TextChanged;
            }
        }
        /// <summary>
        /// Creates and configures every child control and wires the entry's events; positioning and
        /// adding to the layout happen later in CreateTextElement.
        /// </summary>
        private void InitializeEditorFieldElement()
        {
            seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            // EditorValue is still null here, so FieldValue returns an empty string, IsAssigned is
            // false and the caption always starts as "Large".
            elementcaptionLabel = new LabelDocumentCaption(fieldCaption) { CaptionSize = IsAssigned ? "Small" : "Large" };
            HeightRequest = noCaptionFieldHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = Colors.White;
            roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, roundedFrameBoxWidth, roundedFrameBoxHeight, true, false) { BoxColor = Colors.White, IsVisible = false };
            // The entry starts disabled and holds the constructor value; it is enabled only from
            // the tap action.
            EditorValue = new DoneEntry("") { WidthRequest = App.PageWidth - (DeviceInfo.Platform == DevicePlatform.Android ? 64 : 64), VerticalOptions = LayoutOptions.Center, IsEnabled = false, Text = fieldValue, TextColor = Colors.Black, FontSize = 16 };
            EditorValue.Unfocused += EditorValue_Unfocused;
            EditorValue.TextChanged += EditorValue_TextChanged;
            EditorValue.Focused += EditorValue_Focused;
            boxHistoryStatusBar = new BoxView { WidthRequest = 15, HeightRequest = HelperConstants.DocumentElementHeight, IsVisible = false };
            // By now the entry exists with Text = fieldValue, so the checkmark starts visible
            // exactly when the initial value has a non-whitespace character.
            checkmarkImage = new Image { Source = ImageSource.FromFile("checkmark_darkblue.png"), WidthRequest = 25, HeightRequest = 25, IsVisible = IsAssigned, Scale = .9 };
            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = HelperConstants.ColorProgressIndicatorBigBox,
                IsVisible = false,
            };
            // Both the indicator's visibility and its running state follow an IsBusy property on
            // the inherited binding context, in two-way mode.
            indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.TwoWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.TwoWay);
            placeholderLabel = new Label { TextColor = HelperConstants.ColorDropDownTextBoxBig, Opacity = .6, FontSize = DeviceInfo.Platform == DevicePlatform.iOS ? 15 : 16, FontAttributes = FontAttributes.Italic, WidthRequest = App.PageWidth - 80, HeightRequest = 35, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start, IsVisible = false };
            // Without a caption title the caption text moves into the placeholder, which makes
            // HavePlaceholder true for any non-blank caption.
            if (!showCaptionTitle)
            {
                placeholderLabel.Text = fieldCaption;
            }
            lookupIconImage = new Image
            {
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                HeightRequest = 22,
                WidthRequest = 22,
                IsVisible = false
            };

            mandatoryMarkImage = new Image
            {
                Source = ImageSource.FromFile("mandatorymark.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = .7,
                IsVisible = false
            };
            // Holds the caption stack so the caption and mandatory mark can be positioned together
            // as one block.
            elementcaptionLayout = new AbsoluteLayout
            {
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 20
            };
            // Horizontal with zero spacing, so the mandatory mark sits directly after the caption
            // text.
            captionStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 28,
                Children = { elementcaptionLabel, mandatoryMarkImage }
            };
            elementcaptionLayout.Children.Add(captionStack);
            // Hidden entirely when the caption title is off; the placeholder carries the caption
            // instead.
            elementcaptionLayout.IsVisible = showCaptionTitle;
        }
        /// <summary>
        /// Hides the placeholder while typing; EditorValue_Unfocused shows it again if the entry is
        /// left empty.
        /// </summary>
        private void EditorValue_Focused(object sender, FocusEventArgs e)
        {
            placeholderLabel.IsVisible = false;
        }
        /// <summary>
        /// Forwards the change to the optional callback without awaiting it.
        /// </summary>
        private void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            textChangedFunc?.Invoke(sender, e);
        }
        /// <summary>
        /// On leaving the entry, an empty text collapses the row back to its large caption with the
        /// entry and checkmark hidden; a non-empty text shows the checkmark.
        /// </summary>
        private void EditorValue_Unfocused(object sender, FocusEventArgs e)
        {
            if (string.IsNullOrEmpty(EditorValue.Text))
            {
                EditorValue.IsVisible = false;
                elementcaptionLabel.CaptionSize = "Large";
                checkmarkImage.IsVisible = false;
                AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rect(valueStackXCoordinate, 18, 100, 18));
            }
            else
            {
                checkmarkImage.IsVisible = true;
            }
            // The FieldValue setter stores the text and calls UpdateField, which recomputes
            // caption size, entry visibility and checkmark from the current text.
            FieldValue = EditorValue.Text;
            // Disables the entry again, so a further edit needs another tap on the row.
            EditorValue.FieldIsEnabled = false;
            // Placeholder reappears only when the entry is empty.
            placeholderLabel.IsVisible = string.IsNullOrEmpty(EditorValue.Text);
        }
        /// <summary>
        /// Removes every gesture recognizer on this layout, not only the one SetupTabGesture added.
        /// </summary>
        private void ClearTabGesture()
        {
            if (GestureRecognizers.Any())
                GestureRecognizers.Clear();
        }
        /// <summary>
        /// Clears first so that at most one tap recognizer from this method is attached, then wires
        /// a single tap to the given action.
        /// </summary>
        private void SetupTabGesture(Action action)
        {
            ClearTabGesture();
            focusFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(action)
            };
            GestureRecognizers.Add(focusFieldRecognizer);
        }
        /// <summary>
        /// Places the checkmark 45 units from the right edge at y 15; runs only when the
        /// constructor gets useCheckmark.
        /// </summary>
        private void CreateCheckmark()
        {
            AbsoluteLayout.SetLayoutBounds(checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(checkmarkImage);

        }
        /// <summary>
        /// Positions each child, adds them in drawing order (frame box first, then status bar,
        /// caption, entry, placeholder, indicator, lookup icon, separator), installs the tap action
        /// and finishes with UpdateField.
        /// </summary>
        private void CreateTextElement()
        {
            UpdateLookupIconImage();
            // FieldValue reads the entry's text, so this writes the entry's current text back to
            // it.
            EditorValue.Text = FieldValue;
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // For a 60-high row with a 44-high frame box this gives 60 - 22 = 38, placing the
                // frame box at 8 and a caption-less placeholder at 13.
                double rlHeight = HeightRequest - roundedFrameBoxHeight / 2;
                AbsoluteLayout.SetLayoutBounds(roundedFrameBox, new Rect(valueStackXCoordinate + 8, rlHeight - 30, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // Entry sits below the caption at y 28, or higher at y 20 when there is no caption
                // title.
                AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(valueStackXCoordinate, showCaptionTitle ? 28 : 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate + 8, showCaptionTitle ? 20 : rlHeight - 25, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(roundedFrameBox);
                Children.Add(boxHistoryStatusBar);
                Children.Add(elementcaptionLayout);
                Children.Add(editorValue);
                Children.Add(placeholderLabel);
                Children.Add(indicator);
                if (IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                }
            }
            else
            {
                // For a 60-high row with a 44-high frame box this gives (60 - 44) / 2 = 8, placing
                // the frame box at 8 and a caption-less placeholder at 13.
                double rlHeight = (HeightRequest - roundedFrameBoxHeight) / 2;
                AbsoluteLayout.SetLayoutBounds(roundedFrameBox, new Rect(valueStackXCoordinate + 8, (rlHeight), AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 12, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                // Shifted 3 units left of the shared x offset; y is 22 under a caption, 10 without
                // one.
                AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(valueStackXCoordinate - 3, showCaptionTitle ? 22 : 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate, showCaptionTitle ? 25 : rlHeight + 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth / 2, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(roundedFrameBox);
                Children.Add(boxHistoryStatusBar);
                Children.Add(elementcaptionLayout);
                Children.Add(editorValue);
                Children.Add(placeholderLabel);
                Children.Add(indicator);
                if (IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                }
            }
            // The lookup icon sits at x 5, left of the value column that starts at 33.
            AbsoluteLayout.SetLayoutBounds(lookupIconImage, new Rect(5, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            // Separator occupies the bottom row of the element, one unit high across the full page
            // width.
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, App.PageWidth, 1));
            Children.Add(lookupIconImage);
            Children.Add(seperatorLine);
            // Tap action: does nothing when the row is disabled; otherwise an empty row first
            // reveals the entry and moves the caption to its small top position, then the entry is
            // enabled and focused.
            SetupTabGesture(new Action(() =>
            {
                if (fieldIsEnabled)
                {
                    if (!IsAssigned)
                    {
                        EditorValue.IsVisible = true;
                        elementcaptionLabel.CaptionSize = "Small";
                        // Both named platforms get the same caption bounds; any other platform
                        // keeps the current bounds.
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, 100, 15));
                                break;
                            case Device.Android:
                                AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, 100, 15));
                                break;
                        }
                    }
                    // Passes the row's enabled flag to the entry before focusing it.
                    EditorValue.FieldIsEnabled = fieldIsEnabled;
                    EditorValue.Focus();
                }
            }));
            UpdateField();
        }
        /// <summary>
        /// Changes the icon only when DataStructure.EMVersionFrom900 is true; then a non-empty name
        /// loads that image file and shows it, and an empty or null name clears and hides it.
        /// </summary>
        private void UpdateLookupIconImage()
        {
            if (lookupIconImage is not null && DataStructure.EMVersionFrom900)
            {
                bool isImageExists = !string.IsNullOrEmpty(FieldIconName);
                lookupIconImage.Source = !isImageExists ? null : ImageSource.FromFile(FieldIconName);
                lookupIconImage.IsVisible = isImageExists;
            }
        }
        /// <summary>
        /// Setting the name refreshes the icon immediately through UpdateLookupIconImage.
        /// </summary>
        public string FieldIconName
        {
            get { return fieldIconName; }
            set
            {
                fieldIconName = value;
                UpdateLookupIconImage();
            }
        }
        /// <summary>
        /// Status codes 7, 8, 4 and 19 each show the bar in their own color constant; any other
        /// code hides the bar and leaves its last color in place.
        /// </summary>
        public void SetHistoryStatusBar(int historyStatus)
        {

            switch (historyStatus)
            {
                case 7:
                    boxHistoryStatusBar.BackgroundColor = HelperConstants.ColorApproved;
                    boxHistoryStatusBar.IsVisible = true;
                    break;
                case 8:
                    boxHistoryStatusBar.BackgroundColor = HelperConstants.ColorRejected;
                    boxHistoryStatusBar.IsVisible = true;
                    break;
                case 4:
                    boxHistoryStatusBar.BackgroundColor = HelperConstants.ColorSubmitted;
                    boxHistoryStatusBar.IsVisible = true;
                    break;
                case 19:
                    boxHistoryStatusBar.BackgroundColor = HelperConstants.ColorCompleted;
                    boxHistoryStatusBar.IsVisible = true;
                    break;
                default:
                    boxHistoryStatusBar.IsVisible = false;
                    break;
            }
        }
        /// <summary>
        /// Direct override of the checkmark; the next UpdateField or focus loss recomputes it from
        /// the text.
        /// </summary>
        public void SetFilledCheckmark(bool isFilled)
        {
            checkmarkImage.IsVisible = isFilled;
        }
        /// <summary>
        /// A value or placeholder gives a small caption near the top (y 6 on iOS, 8 elsewhere);
        /// neither gives a large caption at y 18. The entry is visible only with a value. For
        /// example an empty value with placeholder "Name" yields a small caption, a hidden entry
        /// and a visible placeholder.
        /// </summary>
        public void UpdateField()
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                if (IsAssigned || HavePlaceholder)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    EditorValue.IsVisible = IsAssigned;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 6, 100, 15));
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    EditorValue.IsVisible = false;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 18, 100, 15));
                }
                // Whitespace-only text counts as empty, so a value of spaces hides the checkmark.
                checkmarkImage.IsVisible = !string.IsNullOrWhiteSpace(EditorValue.Text);
            }
            else
            {
                if (IsAssigned || HavePlaceholder)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    EditorValue.IsVisible = IsAssigned;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 8, 100, 15));
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    EditorValue.IsVisible = false;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(valueStackXCoordinate, 18, 100, 15));
                }
                checkmarkImage.IsVisible = !string.IsNullOrWhiteSpace(EditorValue.Text);
            }
            // Placeholder visibility is touched only when a placeholder exists; otherwise it keeps
            // whatever was set before.
            if (HavePlaceholder)
            {
                placeholderLabel.IsVisible = !IsAssigned;
            }
        }
        /// <summary>
        /// Removing focus raises the entry's Unfocused event, which commits the text through
        /// EditorValue_Unfocused.
        /// </summary>
        public void UnFocusField()
        {
            EditorValue.Unfocus();
        }
        /// <summary>
        /// Sets the same two properties that the constructor bound to IsBusy.
        /// </summary>
        public void SetProcessIndicator(bool isActive)
        {
            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;
        }
        /// <summary>
        /// Copies only a non-empty value and only when AllowCopyValue is set, then sends a toast
        /// message on the "ClipboardToastMessage" token.
        /// </summary>
        public async void LongPressElement()
        {
            if (editorValue != null && !string.IsNullOrEmpty(editorValue.Text))
            {
                if (AllowCopyValue)
                {
                    await Clipboard.SetTextAsync(editorValue.Text);
                    WeakReferenceMessenger.Default.Send<MessageContainer, string>(new MessageContainer("Value copied to clipboard"), "ClipboardToastMessage");
                }
            }
        }
        /// <summary>
        /// Removing and re-adding the control moves it to the end of the child list with the new
        /// bounds; nothing happens unless it is already a child of that layout.
        /// </summary>
        private void BringControlToFront(AbsoluteLayout layout, View control, Rect bounds)
        {
            if (layout != null && control != null && layout.Children.Contains(control))
            {
                layout.Children.Remove(control);
                layout.SetLayoutBounds(control, bounds);
                layout.Children.Add(control);
            }
        }
        /// <summary>
        /// Exposes the same entry as EditorValue.
        /// </summary>
        public DoneEntry Field { get { return EditorValue; } }
        public object ParentObject { get; set; }
        /// <summary>
        /// Any assignment sets the entry font size to 13.
        /// </summary>
        public bool SmallValueFontSize
        {
            set
            {
                editorValue.FontSize = 13;
            }
        }
        /// <summary>
        /// Gates the clipboard copy in LongPressElement.
        /// </summary>
        public bool AllowCopyValue { get; set; }
        /// <summary>
        /// Any existing overlay is removed first, so repeated assignments never stack overlays.
        /// Disabling adds a LongPressImageBox of page width and 60 high after all other children,
        /// passing this element to it.
        /// </summary>
        public bool ElementIsEnabled
        {
            get { return fieldIsEnabled; }
            set
            {
                fieldIsEnabled = value;
                editorValue.FieldIsEnabled = value;
                if (overlayLongPressBox != null)
                {
                    Children.Remove(overlayLongPressBox);
                    overlayLongPressBox = null;
                }
                if (!fieldIsEnabled)
                {
                    overlayLongPressBox = new LongPressImageBox("EntryBox", this, App.PageWidth, 60);
                    Children.Add(overlayLongPressBox);
                }

            }
        }
        public double FontSize
        {
            get
            {
                return editorValue.FontSize;
            }
            set { editorValue.FontSize = value; }
        }
        public bool ShowBackgroundRectangle
        {
            set
            {
                roundedFrameBox.IsVisible = value;
            }
        }
        /// <summary>
        /// Making the row visible replaces the separator with a fresh line at the bottom and
        /// re-adds it as the last child.
        /// </summary>
        public bool FieldVisible
        {
            get { return IsVisible; }
            set
            {
                IsVisible = value;
                if (value && seperatorLine is not null)
                {
                    if (Children.Contains(seperatorLine))
                    {
                        Children.Remove(seperatorLine);
                    }
                    seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
                    AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, App.PageWidth, 1));
                    Children.Add(seperatorLine);
                }
                // When hiding, the existing separator is only hidden, not replaced.
                seperatorLine.IsVisible = value;
            }
        }
        public bool CopyToClipboardAllowed { get; set; }
        /// <summary>
        /// Reads the live entry text; null, empty or whitespace-only text counts as unassigned.
        /// </summary>
        public bool IsAssigned { get { return !string.IsNullOrWhiteSpace(FieldValue); } }
        /// <summary>
        /// True when the placeholder text contains at least one non-whitespace character.
        /// </summary>
        private bool HavePlaceholder { get { return !string.IsNullOrEmpty(placeholderLabel.Text) && !string.IsNullOrWhiteSpace(placeholderLabel.Text); } }
        /// <summary>
        /// After setting the text, UpdateField decides visibility whenever a placeholder exists:
        /// with placeholder "Name" and an empty value, the placeholder ends up visible.
        /// </summary>
        public string PlaceholderString
        {
            set
            {
                placeholderLabel.Text = value;
                placeholderLabel.IsVisible = !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fieldValue);
                UpdateField();
            }
        }
        /// <summary>
        /// Centers or left-aligns the placeholder and the entry together.
        /// </summary>
        public bool CenterTextData
        {
            set
            {
                placeholderLabel.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
                EditorValue.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
            }
        }
        /// <summary>
        /// Returns an empty string while the entry is null, as during construction; afterwards it
        /// returns the entry's live text.
        /// </summary>
        public string FieldValue
        {
            get
            {
                return EditorValue == null ? string.Empty : EditorValue.Text;
            }
            // When the new text differs, the entry's TextChanged event also forwards the change to
            // textChangedFunc.
            set
            {
                fieldValue = value;
                EditorValue.Text = value;
                UpdateField();
            }
        }
        /// <summary>
        /// Shows or hides the mark placed right after the caption text.
        /// </summary>
        public bool IsMandatory
        {
            set { mandatoryMarkImage.IsVisible = value; }
        }
        public Color FieldTextColor
        {
            set
            {
                this.EditorValue.TextColor = value;
            }
        }
        public FontAttributes FieldFontAttribute
        {
            set
            {
                this.EditorValue.FontAttributes = value;
            }
        }
        /// <summary>
        /// Colors only the current line; FieldVisible(true) creates a new line with the default
        /// separator color.
        /// </summary>
        public Color FieldSeperatorColor
        {
            set
            {
                seperatorLine.LineColor = value;
            }
        }
        /// <summary>
        /// Sets the row background, which starts white.
        /// </summary>
        public Color FieldColor { set { this.BackgroundColor = value; } }
        /// <summary>
        /// Assigning only swaps the reference; the event handlers and layout placement made during
        /// construction stay on the earlier entry.
        /// </summary>
        public DoneEntry EditorValue
        {
            get { return editorValue; }
            set { editorValue = value; }
        }
    }
}
