/*
 * Shows two centred rows: a title with a login logo beside it, and the current user id below. The
 * logo choice and the user id are read from DataStructure once, during construction, so later
 * changes to those values do not reach an existing control.
 */
namespace ZennoRa.Custom_Controls;

public class UserInfoControl : StackLayout
{
    private Image credentialsImageLogo;
    private Label signedInWithTitleLabel;
    private Label emailAddressValueLabel;
    private readonly bool isWindowsLogin;
    private readonly double fontSize;
    private readonly Color textColor;

    public UserInfoControl()
    {
        // iOS gets a slightly larger font (13 against 12) and the standard gray. Other platforms
        // get a fixed mid-gray of 136,136,136.
        fontSize = Device.RuntimePlatform == "iOS" ? 13 : 12;
        textColor = Device.RuntimePlatform == "iOS" ? Colors.Gray : Color.FromRgb(136,136,136);
		// Read before InitializeUserInfoControl, which uses it to pick one of two logo files.
		isWindowsLogin = DataStructure.UseWindowsLogin;

		InitializeUserInfoControl();
        SetupUserInfoControl();
    }

    private void InitializeUserInfoControl()
    {
        WidthRequest = App.PageWidth;
        Spacing = 4;

		signedInWithTitleLabel = new Label()
        {
            HeightRequest = 20,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = textColor,
            FontSize = Device.RuntimePlatform == "iOS" ? 15: 14,
            Text = Resx.DalrodexResources.UserInfo_LoginCredentials_Title,
		};

        credentialsImageLogo = new Image()
        {
            Source = isWindowsLogin ? ImageSource.FromFile("windowsofficelogo.png") : ImageSource.FromFile("dalrodexloginlogo.png"),
            HeightRequest = 18,
            WidthRequest = 120,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0),
        };

		emailAddressValueLabel = new Label()
        {
            TextColor = textColor,
            FontSize = fontSize,
            Text = DataStructure.AppUserId,
        };
    }

    private void SetupUserInfoControl()
    {
        StackLayout imageStack = new()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing= 5,
        };
        imageStack.Children.Add(credentialsImageLogo);
        // CenterAndExpand on both row stacks centres them within the control's page-wide width.
        StackLayout loginStack = new()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 7,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
        };
        loginStack.Children.Add(signedInWithTitleLabel);
        loginStack.Children.Add(imageStack);

        StackLayout emailValueStack = new()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 7,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
        };
        emailValueStack.Children.Add(emailAddressValueLabel);
        Children.Add(loginStack);
        Children.Add(emailValueStack);
    }

}
