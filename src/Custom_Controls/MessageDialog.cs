/*
 * Builds a popup message dialog as an AbsoluteLayout, with a white frame as the backdrop, a bold
 * title at the top and, 35 units below it, a stack holding the message, a "do not show again"
 * checkbox row, an underline and a tappable confirm label. The dialog starts hidden.
 * DialogVisibility(true) pops it in with a scale animation. Tapping confirm saves settings through
 * DataStructure and hides it again. Ticking the checkbox clears
 * DataStructure.ShowQuickImageDescriptionDialog. OnPropertyChanged clamps the width to the page
 * and centres the dialog once layout reports a size.
 */
using Microsoft.Maui.Graphics;
#nullable disable
namespace ZennoRa.Custom_Controls;

public class MessageDialog : AbsoluteLayout
{
    TapGestureRecognizer confirmGestureRecognizer;
    StackLayout contentStack, checkBoxStack;
    Label headerTitle, messageText, confirm, checkBoxText;
    private Frame frame;

    CheckBox checkBox;
    CheckBox2 checkBox2;

    DalrodexUnderline underline;

    double dialogMaxWidth;

    public MessageDialog(string title, string message, string confirm)
    {
        InitializeMessageDialog(title, message, confirm);
    }

    void InitializeMessageDialog(string title, string message, string confirm)
    {
        this.IsVisible = false;
        // Read once here, so the cap does not follow later changes to App.PageWidth.
        dialogMaxWidth = App.PageWidth - 100;

        frame = new Frame
        {
            HasShadow = true,
            CornerRadius = 4,
            BackgroundColor = Colors.White,
        };
        // Only Android gets a gray border on the frame. Elsewhere the frame relies on its shadow
        // alone.
        if (Device.RuntimePlatform == "Android")
        {
            frame.BorderColor = Colors.Gray;
        }

        // Its handler writes the same flag as checkBox's handler, the inverse of the checked
        // state.
        checkBox2 = new CheckBox2()
        {
            DefaultText = Resx.DalrodexResources.MessageBox_CheckBoxDoNotShowAgain_Str,
        };
        checkBox2.CheckedChanged += CheckBox2_CheckedChanged;
        checkBox = new CheckBox()
        {
            Margin = new Thickness(0),
            WidthRequest = 30,
            HeightRequest = 30,
        };
        checkBox.CheckedChanged += CheckBox_CheckedChanged;

        headerTitle = new Label
        {
            Text = title,
            FontSize = 18,
            TextColor = Colors.Black,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 30,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };

        messageText = new Label
        {
            Text = message,
            FontSize = 14,
            TextColor = Colors.Black,
            Margin = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };

        this.confirm = new Label
        {
            Text = confirm,
            FontSize = 18,
            TextColor = Colors.Blue,
            Padding = new Thickness(5, 10, 5, 0),
            Margin = new Thickness(0),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };

        checkBoxText = new Label
        {
            Text = Resx.DalrodexResources.MessageBox_CheckBoxDoNotShowAgain_Str,
            FontSize = 14,
            TextColor = Colors.Black,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
        };

        underline = new DalrodexUnderline(1, 100, Colors.Gray);

        checkBoxStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(0),
            Spacing = 0f,
            
            Children = {checkBox, checkBoxText },
        };

        contentStack = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            Spacing = 2,
            Children = { messageText, checkBoxStack, underline, this.confirm },
        };

        // The save is awaited before the dialog hides, so it finishes before the hide animation
        // starts.
        confirmGestureRecognizer = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1,
            Command = new Command(async () =>
            {
                await DataStructure.SaveDalrodexRegSettings();
                DialogVisibility(false);
            })
        };
        this.confirm.GestureRecognizers.Add(confirmGestureRecognizer);

        // The frame and title both sit at the origin. The content stack starts at y=35, just below
        // the title's 30-unit height request.
        AbsoluteLayout.SetLayoutBounds(frame, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(headerTitle, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(contentStack, new Rect(0, 35, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        // Children added later draw above earlier ones, so the frame must come first to act as the
        // backdrop.
        this.Children.Add(frame);
        this.Children.Add(headerTitle);
        this.Children.Add(contentStack);
    }

    ~MessageDialog()
    {
        checkBox.CheckedChanged -= CheckBox_CheckedChanged;
    }
   
    private void CheckBox2_CheckedChanged(object sender, CEventArgs<bool> e)
    {
        DataStructure.ShowQuickImageDescriptionDialog = !e.Value;
    }

    private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Checked means "do not show again", so the flag is the inverse. For example, ticking
        // gives e.Value true and the flag false.
        DataStructure.ShowQuickImageDescriptionDialog = !e.Value;
    }

    /// <summary>
    /// Adds 40 to the layout width, with a floor of 20. For example, a Width of 300 gives 340.
    /// </summary>
    public double DialogWidth => Math.Max(this.Width + 40, 20);

    public MainPageTemplate _MainPageTemplate { get; set; }

    /// <summary>
    /// The page's busy state is switched to match before the animation starts.
    /// </summary>
    public async void DialogVisibility(bool isVisible)
    {
        if (_MainPageTemplate != null)
            _MainPageTemplate.IsBusy(isVisible, false);

        if (isVisible)
        {
            // Scale is set to 0.2 before the dialog becomes visible, so it never shows at full
            // size before growing to 1.0 over 300 ms.
            this.Scale = 0.2;
            this.IsVisible = isVisible;
            (this.headerTitle).IsVisible = isVisible;
            (this.messageText).IsVisible = isVisible;
            (this.contentStack).IsVisible = isVisible;
            await this.ScaleTo(1.0, 300);
        }
        else
        {         
            // The dialog shrinks first and is hidden only after the animation ends, so the
            // animation is seen.
            await this.ScaleTo(0.2, 300);

            this.IsVisible = isVisible;
            (this.headerTitle).IsVisible = isVisible;
            (this.messageText).IsVisible = isVisible;
            (this.contentStack).IsVisible = isVisible;
        }
    }
    /// <summary>
    /// Each flag becomes true once a positive size has been seen. After that, the one-time child
    /// sizing below stops.
    /// </summary>
    bool widthChanged = false, heightChanged = false;
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == "Width")
        {
            // For example, with App.PageWidth 400 the cap is 300. A Width of 350 gives an
            // actualWidth of 300.
            double actualWidth = Math.Min(this.Width, dialogMaxWidth);
            // Child widths are set only until the first positive Width. Later width changes update
            // only this view's WidthRequest and margin.
            if (widthChanged == false)
            {
                this.frame.WidthRequest = actualWidth;
                this.contentStack.WidthRequest = actualWidth + 40;
                this.confirm.WidthRequest = actualWidth + 40;
                this.headerTitle.WidthRequest = actualWidth + 40;
                this.messageText.WidthRequest = actualWidth + 40;
                this.underline.LineWidth = actualWidth;
                
            }
            this.WidthRequest = actualWidth;
            // Centres the dialog with a left margin. With page 400 and actualWidth 300, the margin
            // is 100/2 - 20 = 30, and it is never less than 5.
            double marginLeft = (App.PageWidth - actualWidth) / 2 - 20;
            marginLeft = Math.Max(marginLeft, 5.0);
            this.HorizontalOptions = LayoutOptions.Start;
            this.Margin = new Thickness(marginLeft, 0, 0, 0);
            widthChanged = this.Width > 0;

        }
        // The frame follows the dialog's height until the first positive Height, then keeps that
        // value.
        if (heightChanged == false && propertyName == "Height")
        {
            heightChanged = this.Height > 0;
            this.frame.HeightRequest = this.Height;
        }
    }
}
