/*
 * A form row for one captioned text value, built from an editor, a caption with an optional
 * mandatory mark, a refresh icon, a busy indicator and a bottom separator, placed by absolute
 * coordinates that differ on iOS and other platforms. The constructor builds the controls first
 * and then positions them. A row with an empty value shows a large caption only, and a tap reveals
 * the editor and shrinks the caption. When the editor loses focus, the row stores the text and
 * runs AddressChangedAction. Editor size changes resize the row, and a disabled row gets a
 * long-press overlay that copies the text.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;

namespace ZennoRa.Custom_Controls.DocumentFields;

/// <summary>
/// The row's height starts at HelperConstants.DocumentElementHeight and then follows the editor's
/// height, with a minimum of 60.
/// </summary>
public class TextFieldElement : AbsoluteLayout
{
    #region Properties (TextFieldElement)
    TapGestureRecognizer focusFieldRecognizer;
    TapGestureRecognizer refreshFieldRecognizer;
    LabelDocumentCaption elementcaptionLabel;
    AbsoluteLayout elementcaptionLayout;
    DalrodexEditor editorValue;
    string fieldValue;
    string fieldCaption;
    Image checkmarkImage;
    Image mandatoryMarkImage;
    Image refreshImage;
    StackLayout refreshImageStack;
    DalrodexUnderline seperatorLine;
    AbsoluteLayout elementStack;
    ActivityIndicator indicator;
    Pages.LongPressImageBox overlayLongPressBox;
    bool fieldIsEnabled;

    /// <summary>
    /// Last editor height seen, and the fixed gap between the row height and the editor height,
    /// both set by the first SizeChanged event.
    /// </summary>
    double editorHeight;
    double editorHeightDiffernece;
    #endregion

    public TextFieldElement(string fieldcaption, string fieldvalue)
    {
        fieldCaption = fieldcaption;
        fieldValue = fieldvalue;

        // Controls must exist before CreateTextElement sets their layout bounds, so this order
        // matters.
        InitializeEditorFieldElement();

        CreateTextElement();
    }

    /// <summary>
    /// Detaches the three editor handlers attached during initialization.
    /// </summary>
    ~TextFieldElement()
    {
        if (EditorValue != null)
        {
            EditorValue.Unfocused -= EditorValue_Unfocused;
            EditorValue.SizeChanged -= EditorValue_SizeChanged;
            EditorValue.TextChanged -= EditorValue_TextChanged;
        }
    }
    #region Initialization (TextFieldElement)
    void InitializeEditorFieldElement()
    {
        CreateProgressIndicator();
        seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
        elementcaptionLabel = new LabelDocumentCaption(fieldCaption);
        // editorValue is not created yet, so FieldValue returns an empty string, IsAssigned is
        // false and the caption starts Large; CreateTextElement sets it again later.
        elementcaptionLabel.CaptionSize = IsAssigned == true ? "Small" : "Large";
        HeightRequest = HelperConstants.DocumentElementHeight;
        WidthRequest = App.PageWidth;
        BackgroundColor = Colors.White;

        elementStack = new AbsoluteLayout();

        editorValue = new DalrodexEditor(string.Empty)
        {
            WidthRequest = App.PageWidth - 100,
            VerticalOptions = LayoutOptions.Start,
            IsEnabled = true,
            Text = fieldValue,
            AutoSize = EditorAutoSizeOption.TextChanges,
            TextColor = Colors.Black,

        };

        // The Android font size is set separately because the platform is only known at runtime.
        editorValue.FontSize = DeviceInfo.Platform == DevicePlatform.Android ? 17 : 16;
        EditorValue.Unfocused += EditorValue_Unfocused;
        EditorValue.SizeChanged += EditorValue_SizeChanged;
        EditorValue.TextChanged += EditorValue_TextChanged;

        // Created after the editor, so IsAssigned here reflects the initial value's text.
        checkmarkImage = new Image() { Source = ImageSource.FromFile("checkmark_darkblue.png"), WidthRequest = 25, HeightRequest = 25, IsVisible = IsAssigned, Scale = 0.9 };

        mandatoryMarkImage = new Image() { Source = ImageSource.FromFile("mandatorymark.png"), WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, Opacity = 0.7, IsVisible = false };

        refreshImage = new Image() { Source = ImageSource.FromFile("refresh.png"), WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
        // Hidden until ShowRefreshButton is set or SetRefreshIndicator(false) is called.
        refreshImageStack = new StackLayout { Padding = new Thickness(10, 10), IsVisible = false };
        refreshImageStack.Children.Add(refreshImage);

        elementcaptionLayout = new AbsoluteLayout()
        {
            Margin = new Thickness(0, 0, 0, 0),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 20
        };

        // Lays the caption and the mandatory mark side by side so the mark follows the caption
        // text.
        StackLayout stackLayout = new StackLayout()
        {
            Spacing = 0,
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 0),

            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            HeightRequest = 20
        };
        stackLayout.Children.Add(elementcaptionLabel);
        stackLayout.Children.Add(mandatoryMarkImage);
        elementcaptionLayout.Children.Add(stackLayout);
    }   

    void CreateTextElement()
    {
        // On iOS the editor sits inside elementStack 13 below the caption; elsewhere it is added
        // straight to this layout at (33, 20) and elementStack holds only the caption.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(0, 13, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            elementStack.Children.Add(elementcaptionLayout);
            elementStack.Children.Add(editorValue);


            // A row that has a value gets the small caption near the top; an empty row gets the
            // large caption lower down, at y 18, as a placeholder.
            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(28, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
                editorValue.Text = fieldValue;
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(33, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }
            // The busy indicator is added to the layout only on iOS.
            AbsoluteLayout.SetLayoutBounds(indicator, new Rect(App.PageWidth - 45, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(refreshImageStack, new Rect(App.PageWidth - 50, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Children.Add(indicator);
            Children.Add(refreshImageStack);
        }
        else
        {
            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(33, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            elementStack.Children.Add(elementcaptionLayout);
            Children.Add(editorValue);
            editorValue.TextColor = Colors.Black;

            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(30, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
                editorValue.Text = fieldValue;
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(30, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                Children.Add(elementStack);
            }

            AbsoluteLayout.SetLayoutBounds(refreshImageStack, new Rect(App.PageWidth - 50, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Children.Add(refreshImageStack);
        }

        // Puts the separator on the last pixel row of the initial height; SetTextControlHeight
        // moves it when the row grows.
        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        Children.Add(seperatorLine);

        #region Actions
        // Tapping an empty row reveals the editor and moves the caption up to y 10. A row with a
        // value ignores the tap.
        SetupTabGesture(() =>
        {
            if (IsAssigned == false)
            {
                EditorValue.IsVisible = true;
                elementcaptionLabel.CaptionSize = "Small";

                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, 100, 15));
                }
                else
                {
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(10, 10, 100, 39.25));
                    EditorValue.AutoSize = Microsoft.Maui.Controls.EditorAutoSizeOption.TextChanges;
                }
            }
        });

        #endregion
    }

    /// <summary>
    /// While busy, the spinner is shown and the refresh icon hidden; afterwards the icon is shown
    /// again even if it was hidden before.
    /// </summary>
    public void SetRefreshIndicator(bool busy)
    {
        indicator.IsVisible = busy;
        indicator.IsRunning = busy;

        refreshImageStack.IsVisible = !busy;
    }

    void CreateProgressIndicator()
    {
        indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
        // Both bindings read ActivityIsRunning from the inherited BindingContext, so a view model
        // can drive the spinner without calling SetRefreshIndicator.
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ActivityIsRunning", BindingMode.TwoWay);
        indicator.SetBinding(IsVisibleProperty, "ActivityIsRunning", BindingMode.TwoWay);

        if (Device.RuntimePlatform == Device.Android)
        {
            indicator.WidthRequest = 20;
            indicator.HeightRequest = 20;
        }
    }

    #endregion

    #region Methods ()
    /// <summary>
    /// Reverses the tap action when the editor is left empty. It hides the editor, sets the caption
    /// back to Large and moves elementStack to the y 18 placeholder position.
    /// </summary>
    void EditorValue_Unfocused(object sender, FocusEventArgs e)
    {
        if (string.IsNullOrEmpty(editorValue.Text))
        {
            editorValue.IsVisible = false;
            elementcaptionLabel.CaptionSize = "Large";
            checkmarkImage.IsVisible = false;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 18, 100, 15));
                    break;
                case Device.Android:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(10, 18, 100, 15));
                    break;
                default:
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 18, 100, 15));
                    break;
            }
        }
        else
            checkmarkImage.IsVisible = true;

        // Runs on every unfocus, including an empty one, so AddressChangedAction also sees cleared
        // values.
        fieldValue = editorValue.Text;
        AddressChangedAction?.Invoke();
    }

    void EditorValue_SizeChanged(object sender, EventArgs e)
    {
        // The first event seeds editorHeight with a platform default (36 1/3 on iOS, 39 elsewhere)
        // and fixes the row-to-editor gap. Later events resize only when the height is real and
        // has changed.
        var newEditor = sender as Editor;
        if (editorHeight == 0)
        {
            editorHeight = (Device.RuntimePlatform == Device.iOS) ? 36 + 1.0 / 3.0 : 39;
            // For example, if HeightRequest were 75 on Android, the gap would be 75 - 39 = 36.
            editorHeightDiffernece = HeightRequest - editorHeight;
        }

        if (newEditor.Height > 0 && newEditor.Height != editorHeight)
        {
            editorHeight = newEditor.Height;

            SetTextControlHeight(newEditor.Height);
        }
    }

    void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    /// <summary>
    /// With the 36 gap above, an editor grown to 78 gives HeightRequest 114. A 20-high editor gives
    /// 56, which is raised to the minimum of 60.
    /// </summary>
    void SetTextControlHeight(double height)
    {
        HeightRequest = Math.Max(height + editorHeightDiffernece, 60);
        // Keeps the separator on the new bottom edge, spanning the full page width.
        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, App.PageWidth, 1));
    }
    /// <summary>
    /// Clears every recognizer on this layout, not just the focus one, so only the newly added tap
    /// remains.
    /// </summary>
    void ClearTabGesture()
    {
        if (GestureRecognizers.Any())
            GestureRecognizers.Clear();
    }

    /// <summary>
    /// The isAmountField argument does not affect the recognizer that is built.
    /// </summary>
    void SetupTabGesture(Action action, bool isAmountField = false)
    {
        ClearTabGesture();

        focusFieldRecognizer = new TapGestureRecognizer()
        {
            NumberOfTapsRequired = 1,
            Command = new Command(action)
        };
        GestureRecognizers.Add(focusFieldRecognizer);
    }

    #endregion

    #region Methods |Public|
    /// <summary>
    /// async void: the clipboard write is not awaited by callers. Empty text copies nothing and
    /// sends no message.
    /// </summary>
    public async void LongPressElement()
    {
        if (editorValue is not null)
        {
            if (string.IsNullOrEmpty(editorValue.Text) == false)
            {
                await Clipboard.SetTextAsync(editorValue.Text);

                // The toast text goes through WeakReferenceMessenger on the
                // "ClipboardToastMessage" token to whichever recipient is registered for it.
                WeakReferenceMessenger.Default.Send<MessageContainer, string>(new MessageContainer("Value copied to clipboard"), "ClipboardToastMessage");
            }
        }
    }

    #endregion

    #region Properties (General)
    #region BindableField.Value
    public double FieldFontSize
    {
        get
        {
            return editorValue.FontSize;
        }
        set
        {
            editorValue.FontSize = value;
        }
    }

    /// <summary>
    /// Write-only. It disables both this layout and the editor, and on Android it also greys the
    /// text, since the disabled editor's look is set by hand there.
    /// </summary>
    public bool FieldIsEnabled
    {
        set
        {
            base.IsEnabled = value;
            EditorValue.IsEnabled = value;

            if (DeviceInfo.Platform == DevicePlatform.Android)
                editorValue.TextColor = value ? Colors.Black : Colors.LightGray;
        }
    }

    /// <summary>
    /// Reads the editor's current text, not the fieldValue backing field, so whitespace-only text
    /// counts as unassigned.
    /// </summary>
    public bool IsAssigned => string.IsNullOrWhiteSpace(FieldValue) ? false : true;

    public Action AddressChangedAction { get; set; }

    /// <summary>
    /// The assigned value is ignored: setting it always shows the refresh icon and adds a tap
    /// recognizer that runs AddressChangedAction.
    /// </summary>
    public bool ShowRefreshButton
    {
        set
        {
            refreshImageStack.IsVisible = true;
            refreshFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    AddressChangedAction?.Invoke();
                }),
            };

            refreshImageStack.GestureRecognizers.Add(refreshFieldRecognizer);
        }
    }

    /// <summary>
    /// Returns the editor's live text. It returns an empty string only while no editor exists, as
    /// during early initialization.
    /// </summary>
    public string FieldValue
    {
        get
        {
            if (EditorValue == null)
            {
                return string.Empty;
            }

            return EditorValue.Text;
        }
        set
        {
            fieldValue = value;
            editorValue.Text = value;

            // IsAssigned now reads the text just written, so caption size and editor visibility
            // follow the new value.
            if (IsAssigned == true)
            {
                elementcaptionLabel.CaptionSize = "Small";
                EditorValue.IsVisible = true;
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                EditorValue.IsVisible = false;
            }

            checkmarkImage.IsVisible = string.IsNullOrWhiteSpace(value) ? false : true;

            // Only the caption layout is moved here. Platforms other than iOS and Android keep
            // their current bounds.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(5, 4, 100, 15));
                    break;
                case Device.Android:
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rect(20, 8, 100, 15));
                    break;
            }
        }
    }

    public bool IsMandatory
    {
        set
        {
            mandatoryMarkImage.IsVisible = value;
        }
    }

    /// <summary>
    /// The setter replaces only the field; the editor already added to the layout and its event
    /// handlers stay as they were.
    /// </summary>
    public DalrodexEditor EditorValue
    {
        get
        {
            return editorValue;
        }
        set
        {
            editorValue = value;
        }
    }

    public bool ElementIsEnabled
    {
        get
        {
            return fieldIsEnabled;
        }

        set
        {
            // The editor's own FieldIsEnabled is set, which is separate from the FieldIsEnabled
            // setter of this class.
            fieldIsEnabled = value;
            editorValue.FieldIsEnabled = value;

            // A disabled element gets a 60-high overlay that handles long press for copying. Any
            // earlier overlay is removed first, so at most one is present.
            if (overlayLongPressBox != null)
            {
                Children.Remove(overlayLongPressBox);
                overlayLongPressBox = null;
            }
            if (fieldIsEnabled == false)
            {
                overlayLongPressBox = new Pages.LongPressImageBox("EditorBox", this, App.PageWidth, 60);
                Children.Add(overlayLongPressBox);
            }
        }
    }
    #endregion
    #endregion
}
