/*
 * Implements a tappable checkbox from an image and a caption label placed side by side, with three
 * states: 0 unchecked, 1 checked and 2 partially checked. Each state loads one image file, in a
 * white or normal variant fixed by the constructor's whiteTheme flag. The whole control carries
 * one tap recognizer, and its command comes from CheckboxAction. Nothing in the control changes
 * the state on a tap, so that action must set CheckBoxState itself. CheckedChanged fires only when
 * the checked status flips, not on moves between unchecked and partial.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace ZennoRa.Custom_Controls;

public class CheckBox2 :
    AbsoluteLayout
{
    /// <summary>
    /// It is attached to the whole layout, so a tap on either the image or the caption runs the
    /// same command.
    /// </summary>
    TapGestureRecognizer checkboxRecognizer;

    Image checkboxImage;
    Label checkboxCaptionLabel;

    /// <summary>
    /// Always 0, 1 or 2, because SetCheckboxState stores 0 for any other value.
    /// </summary>
    int checkboxState;
    bool whiteTheme;

    /// <summary>
    /// A checkbox without a caption yet; DefaultText gives it one.
    /// </summary>
    public CheckBox2() : this(string.Empty)
    {
    }

    public CheckBox2(string captionString, bool whiteTheme = false)
    {
        this.whiteTheme = whiteTheme;
        checkboxImage = new Image
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 5, 5, 5),
            HeightRequest = 30,
            WidthRequest = 30,
            BackgroundColor = Colors.Transparent
        };

        HeightRequest = 30;

        // The label copies the height of 30 once, so later changes to this control's HeightRequest
        // do not reach it.
        checkboxCaptionLabel = new Label
        {
            HeightRequest = HeightRequest,
            VerticalTextAlignment = TextAlignment.Center,
            Text = captionString
        };

        // iOS and Android both get 15, and other platforms keep the label's default size.
        switch (Device.RuntimePlatform)
        {
            case Device.iOS:
                checkboxCaptionLabel.FontSize = 15;
                break;
            case Device.Android:
                checkboxCaptionLabel.FontSize = 15;
                break;
            default:
                break;
        }


        checkboxState = 0;
        // Sets the first image directly rather than through CheckBoxState, so no CheckedChanged is
        // raised during construction.
        SetCheckboxState(checkboxState);

        checkboxRecognizer = new TapGestureRecognizer
        {
            NumberOfTapsRequired = 1
        };
        GestureRecognizers.Add(checkboxRecognizer);

        var checkboxLayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 2,
            Children = { checkboxImage, checkboxCaptionLabel }
        };

        // The inner stack is auto-sized at the top-left corner, so the image and caption widths
        // decide its extent.
        AbsoluteLayout.SetLayoutBounds(checkboxLayout,
            new Rect(0, 0,
            AbsoluteLayout.AutoSize,
            AbsoluteLayout.AutoSize));

        Children.Add(checkboxLayout);
    }

    void SetCheckboxAction(Action action)
    {
        // Each assignment replaces the previous command instead of adding another.
        checkboxRecognizer.Command = new Command(action);
    }

    /// <summary>
    /// The parameter shadows the field, so each branch writes through this.
    /// </summary>
    void SetCheckboxState(int checkboxState)
    {
        switch (checkboxState)
        {
            case 0:
                this.checkboxState = checkboxState;
                if (whiteTheme)
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked_white.png");
                }
                else
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked.png");
                }
                break;
            case 1:
                this.checkboxState = checkboxState;
                if (whiteTheme)
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_checked_white.png");
                }
                else
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_checked.png");
                }
                break;
            case 2:
                this.checkboxState = checkboxState;
                if (whiteTheme)
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_partialchecked_white.png");
                }
                else
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_partialchecked.png");
                }
                break;
            default:
                // Out-of-range input collapses to unchecked; for example, 5 or -1 stores 0 and
                // shows the unchecked image.
                this.checkboxState = 0;
                if (whiteTheme)
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked_white.png");
                }
                else
                {
                    checkboxImage.Source = ImageSource.FromFile("checkbox_unchecked.png");
                }
                break;
        }
    }

    public int CheckBoxState
    {
        get
        {
            return checkboxState;
        }
        set
        {
            // Trace: going from 1 to 2 gives wasChecked true and a new checked value of false, so
            // the event fires with false. Going from 0 to 2 fires nothing, and setting 1 again
            // fires nothing but reloads the image.
            bool wasChecked = checkboxState == 1;
            SetCheckboxState(value);
            if (wasChecked != (checkboxState == 1))
            {
                CheckedChanged?.Invoke(this, new CEventArgs<bool>(checkboxState == 1));
            }
        }
    }

    /// <summary>
    /// Raised when CheckBoxState changes to or from checked; the value is the new checked state.
    /// </summary>
    public event EventHandler<CEventArgs<bool>> CheckedChanged;

    /// <summary>
    /// The caption shown beside the box.
    /// </summary>
    public string DefaultText
    {
        get
        {
            return checkboxCaptionLabel.Text;
        }
        set
        {
            checkboxCaptionLabel.Text = value;
        }
    }

    /// <summary>
    /// Setting this overrides the size of 15 that the constructor gives on iOS and Android.
    /// </summary>
    public double CheckboxFontSize
    {
        get
        {
            return checkboxCaptionLabel.FontSize;
        }
        set
        {
            checkboxCaptionLabel.FontSize = value;
        }
    }

    /// <summary>
    /// Reads and writes the same label text as DefaultText.
    /// </summary>
    public string CheckBoxCaption
    {
        get
        {
            return checkboxCaptionLabel.Text;
        }
        set
        {
            checkboxCaptionLabel.Text = value;
        }
    }

    public Color FontColor
    { 
        get
        {
            return this.checkboxCaptionLabel.TextColor;
        }
        set
        {
            this.checkboxCaptionLabel.TextColor = value;
        }
    }

    /// <summary>
    /// Write-only: the action runs on each single tap anywhere on the control.
    /// </summary>
    public Action CheckboxAction
    {
        set
        {
            SetCheckboxAction(value);
        }
    }
}
