/*
 * Draws a tappable burger or close icon that opens or closes the burger menu page. The constructor
 * stores the open flag, builds the tap recognizer and icon, then nests the icon in an absolute
 * layout inside this stack layout. A single tap runs one async action. When the menu is open, the
 * action resets the click gate and pops the page. When it is closed, the action either opens the
 * pin code page during delayed login startup or pushes a new BurgerMenuPage and opens the company
 * list.
 */
using System;
using ZennoRa.Pages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

using App = Microsoft.Maui.Controls.Application;


namespace ZennoRa.Custom_Controls;

public class BurgerMenuAction : StackLayout
{   
    #region Instance fields ***
    private AbsoluteLayout burgerImageLayout;
    private Image burgerImage;

    private TapGestureRecognizer actionItemImageRecognizer;

    private Action burgerMenuAction;
    #endregion

    #region Constructor ***

    public BurgerMenuAction(bool burgerMenuIsOpen = false)
    {
        // The icon choice in InitializeBurgerMenuAction reads this flag, so it has to be set
        // first.
        this.BurgerMenuIsOpen = burgerMenuIsOpen;

        // Setup adds the layout and image created here, so the two calls cannot swap order.
        InitializeBurgerMenuAction();

        SetupBurgerMenuAction();
    }

    private void InitializeBurgerMenuAction()
    {
        this.actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

        this.burgerImageLayout = new AbsoluteLayout();

        this.burgerMenuAction = new Action(async () =>
        {
            // While IsBusy is true, taps do nothing.
            if (!this.IsBusy)
            {
                if (BurgerMenuIsOpen)
                {
                    DataStructure.allowBurgerButtonClick = DateTime.MinValue;
                    await this.Navigation.PopAsync();
                }
                else
                {
                    // The action passes itself to DelayedLoginStartupActive, and the pin code page
                    // opens only when that returns true and clicks are allowed.
                    if (await DataStructure.DelayedLoginStartupActive(this.burgerMenuAction) && DataStructure.AllowBurgerButtonClick)
                        this._CompanySelectTopBar?.OpenPinCodePage();
                    else if (DataStructure.AllowBurgerButtonClick)
                    {
                        await this.Navigation.PushAsync(new BurgerMenuPage());
                        this._CompanySelectTopBar.ToggleCompanyList(true);
                    }
                }
            }
        });

        // The async lambda is wrapped as an Action, so the command returns before navigation
        // finishes.
        this.actionItemImageRecognizer.Command = new Microsoft.Maui.Controls.Command(burgerMenuAction);

        this.GestureRecognizers.Add(this.actionItemImageRecognizer);

        this.burgerImage = new Image
        {

            Margin = new Thickness(6, 7, 0, 0),
            HeightRequest = 28,
            WidthRequest = 28,
            Aspect = Aspect.AspectFit,
            Source = this.BurgerMenuIsOpen ? ImageSource.FromFile("closeburgermenuaction.png") : ImageSource.FromFile("burgermenuaction.png")
        };
    }

    private void SetupBurgerMenuAction()
    {
        this.burgerImageLayout.Children.Add(this.burgerImage);

        this.Children.Add(this.burgerImageLayout);
    }
    #endregion

    #region Public methods and properties ***

    public CompanySelectTopBar _CompanySelectTopBar { get; set; }
    public bool IsBusy { get; set; }
    private bool BurgerMenuIsOpen { get; set; }
    #endregion
}
