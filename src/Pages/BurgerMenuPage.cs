/*
 * Shows a page whose whole content is a MainPageTemplate built for it, with the Shell navigation
 * bar hidden.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Maui;

namespace ZennoRa.Pages;

public class BurgerMenuPage : ContentPage
{
    public BurgerMenuPage()
    {
        Shell.SetNavBarIsVisible(this, false);

        MainPageTemplate mainLayout = new MainPageTemplate(this, true);

        Content = mainLayout;
    }

    protected override void OnDisappearing()
    {
        // Settings are saved before the base handler runs, each time this page leaves the screen.
        DataStructure.SaveDalrodexRegSettings();
        base.OnDisappearing();
    }
}
