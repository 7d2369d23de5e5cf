/*
 * A square option-bar cell that shows one image, at half opacity when inactive and fully opaque
 * when active, with an optional separate image for the active state. The constructor builds, sizes
 * and places the image. The image sources and the tap action are set afterwards through write-only
 * properties, so the image starts with no source.
 */
namespace ZennoRa.Custom_Controls;

public class ListBarAction: AbsoluteLayout
{

    TapGestureRecognizer actionItemImageRecognizer;

    public ListBarAction()
    {
        actionImagesource = null;
        actionImagesourceSelected = null;
        InitializeListBarAction();
        SetupListBarAction();
    }

    ~ListBarAction()
    {
        if (actionItemImageRecognizer != null)
            actionItemImageRecognizer.Tapped -= ActionItemImageRecognizer_Tapped;
    }

    private void InitializeListBarAction()
    {
        // Both sides use the same constant, so the cell is square.
        this.HeightRequest = HelperConstants.OptionbarHeight;
        this.WidthRequest = HelperConstants.OptionbarHeight;

        this.BackgroundColor = HelperConstants.ColorMainForegroudColor;

        actionImage = new Image();

        switch (Device.RuntimePlatform)
        {
            case Device.iOS:
                actionImage.HeightRequest = 20;
                actionImage.Source = actionImagesource;
                break;
            case Device.Android:
                actionImage.HeightRequest = 20;
                actionImage.WidthRequest = 20;
                actionImage.VerticalOptions = LayoutOptions.Center;
                actionImage.HorizontalOptions = LayoutOptions.Center;
                actionImage.Source = actionImagesource;
                break;
        }

        actionImage.Opacity = 0.5;
    }

    private void SetupListBarAction()
    {
        // Offsets the image from the top-left by half the height left over in the cell, plus one.
        // The image height is used for the horizontal offset too.
        var spaceBetween = ((HelperConstants.OptionbarHeight - actionImage.HeightRequest) / 2) + 1;
        AbsoluteLayout.SetLayoutBounds(actionImage, new Rect(spaceBetween, spaceBetween, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

        this.Children.Add(actionImage);
    }

    private void SetupTabGesture(Action action)
    {
        //Sets up the tab gesture for Tab trigger
        actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        // The tap runs the action through a Command, and each assignment of MainAction builds and
        // adds a new recognizer.
        actionItemImageRecognizer.Command = new Command(action);
        actionItemImageRecognizer.Tapped += ActionItemImageRecognizer_Tapped;
        this.GestureRecognizers.Add(actionItemImageRecognizer);
    }

    private void ActionItemImageRecognizer_Tapped(object sender, EventArgs e)
    {
    }

    Image actionImage;

    ImageSource actionImagesource = null;
    ImageSource actionImagesourceSelected = null;

    public bool ActionIsActive
    {
        get
        {
            // Activity is read back from the opacity, so only an opacity of exactly 1 counts as
            // active.
            return actionImage.Opacity == 1;
        }
        set
        {
            actionImage.Opacity = (value ? 1 : 0.5);
            // Uses the main source when the cell is inactive or when no selected source has been
            // set.
            actionImage.Source = (value && actionImagesourceSelected != null ? actionImagesourceSelected : actionImagesource);
        }
    }

    public ImageSource MainActionSource
    {
        set
        {
            actionImagesource = value;
            // Shows the new source at once, even when the cell is active. This replaces any
            // selected image until ActionIsActive is set again.
            actionImage.Source = value;
        }
    }

    public ImageSource MainActionSourceSelected
    {
        set
        {
            // Only stored here; it takes effect the next time ActionIsActive is set to true.
            actionImagesourceSelected = value;
        }
    }

    public Action MainAction
    {
        set
        {
            SetupTabGesture(value);
        }
    }
}
