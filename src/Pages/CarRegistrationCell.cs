/*
 * Draws one row of the registration list: the registration number and a bracketed default marker
 * on one line, with the description under it, all bound by property name to the row's
 * CarRegistrationDescription. The row sits in an AbsoluteLayout with a thin separator line whose
 * position depends on the platform. Edit and Delete menu items are built once in the constructor,
 * but they are attached only when the bound item has a non-empty RegistrationId. Their handlers
 * read the bound item and pass it back to the owning lookup page, which changes its collection or
 * opens the detail page.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages;

public class CarRegistrationCell : ViewCell
{
    /// <summary>
    /// The owning lookup page. Edit and delete go through it, and a null page makes both actions do
    /// nothing.
    /// </summary>
    CarRegistrationNumberLookup carRegistrationNoLookupPage;

    Label carRegLabel;
    Label carDescriptionLabel;

    /// <summary>
    /// Created once per cell but added to ContextActions only in OnBindingContextChanged, so rows
    /// without a real id get no menu.
    /// </summary>
    MenuItem editThis;
    MenuItem deleteThis;

    StackLayout cellStackLayout;
    AbsoluteLayout cellLayout;

    public CarRegistrationCell(CarRegistrationNumberLookup carRegistrationNoLookupPage)
    {
        this.carRegistrationNoLookupPage = carRegistrationNoLookupPage;

        // This must run before SetupCarRegistrationCell, because Setup places cellStackLayout
        // inside cellLayout and both would still be null if the order were reversed.
        InitializeCarRegistrationCell();

        // Setup styling accordingly
        SetupCarRegistrationCell();

        // The items must exist before any binding context arrives, because OnBindingContextChanged
        // adds these same instances.
        CreateMenuActions();

        View = cellLayout;
    }

    /// <summary>
    /// Runs only when the garbage collector finalizes the cell, so the handlers stay attached for
    /// the cell's whole life.
    /// </summary>
    ~CarRegistrationCell()
    {
        // Unregister all events
        if (editThis != null)
            editThis.Clicked -= EditThis_Clicked;

        if (deleteThis != null)
            deleteThis.Clicked -= DeleteThis_Clicked;
    }

    void InitializeCarRegistrationCell()
    {
        carRegLabel = new Label()
        {
            HeightRequest = 25,
            FontSize = 15,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        // Bind the label with the car registration number - this will update automatically
        carRegLabel.SetBinding(Label.TextProperty, "CarRegistrationNo");

        // Bind the label with the car registration number color - this will update automatically
        carRegLabel.SetBinding(Label.TextColorProperty, "HeaderLabelColor");

        carDescriptionLabel = new Label()
        {
            HeightRequest = 25,
            FontSize = 13,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = DataStructure.CellDetailTextColor(),
            LineBreakMode = LineBreakMode.TailTruncation
        };

        // The description line hides itself when the text is null or empty, since
        // RegistrationDescriptionIsVisible is computed from the same text.
        carDescriptionLabel.SetBinding(Label.TextProperty, "RegistrationDescription");
        carDescriptionLabel.SetBinding(Label.IsVisibleProperty, "RegistrationDescriptionIsVisible");

        // The text is fixed when the row is built, as the resource caption wrapped in parentheses,
        // and only its visibility follows DefaultSelection.
        Label defaultLabel = new Label()
        {
            HeightRequest = 25,
            FontSize = 15,
            TextColor = DataStructure.CellDetailTextColor(),
            VerticalOptions = LayoutOptions.CenterAndExpand,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            Text = "(" + DalrodexResources.VehicleRegistration_DefaultSelection_Caption + ")"
        };

        defaultLabel.SetBinding(Label.IsVisibleProperty, "DefaultSelection");

        StackLayout nameDefaultLayout = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 3,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Children =
            {
                carRegLabel,
                defaultLabel
            }
        };

        // Width and height are 10 less than the page width and the cell height. With the offset of
        // (10, 5) set later, a 60-high cell gives a 50-high stack spanning y 5 to 55.
        cellStackLayout = new StackLayout()
        {
            WidthRequest = App.PageWidth - 10,
            Spacing = 0,
            HeightRequest = HelperConstants.DocumentElementHeight - 10,
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Children =
            {
                nameDefaultLayout,
                carDescriptionLabel
            }
        };

        // The absolute layout for the cell
        cellLayout = new AbsoluteLayout()
        {
            HeightRequest = HelperConstants.DocumentElementHeight,
            BackgroundColor = Colors.White
        };
    }

    void CreateMenuActions()
    {
        editThis = new MenuItem()
        {
            Text = DalrodexResources.ActionMenu_Edit
        };
        editThis.Clicked += EditThis_Clicked;

        deleteThis = new MenuItem()
        {
            Text = DalrodexResources.ActionMenu_Delete,
            IsDestructive = true // Will set the background color to red
        };
        deleteThis.Clicked += DeleteThis_Clicked;
    }

    /// <summary>
    /// This is async void because it is an event handler. The cast throws on a context of another
    /// type, while a null context passes the cast and is skipped by the check.
    /// </summary>
    async void DeleteThis_Clicked(object sender, EventArgs e)
    {
        // Load the CarRegistrationDescription attached to this cell
        CarRegistrationDescription crd = (CarRegistrationDescription)BindingContext;

        // The lookup page removes this item from its collection, and the ListView then drops the
        // row.
        if (carRegistrationNoLookupPage != null && crd != null)
        {
            // Finish the transaction
            await carRegistrationNoLookupPage.DeleteCarRegistration(crd);
        }
    }

    void EditThis_Clicked(object sender, EventArgs e)
    {
        // Load the CarRegistrationDescription attached to this cell
        CarRegistrationDescription crd = (CarRegistrationDescription)BindingContext;

        if (carRegistrationNoLookupPage != null && crd != null)
        {
            // The lookup page opens the detail page only if an item with this RegistrationId is
            // still in its collection.
            carRegistrationNoLookupPage.EditCarRegistration(crd);
        }
    }

    /// <summary>
    /// The two branches differ only in the separator's y and the stack margin reset. With a cell
    /// height of 60, the bar sits at y 60 on iOS and at y 59 inside the cell elsewhere.
    /// </summary>
    void SetupCarRegistrationCell()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
        {
            DalrodexUnderline bar = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            AbsoluteLayout.SetLayoutBounds(cellStackLayout, new Rect(10, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(bar, new Rect(0, HelperConstants.DocumentElementHeight, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            cellLayout.Children.Add(cellStackLayout);
            cellLayout.Children.Add(bar);
        }
        else
        {
            DalrodexUnderline bar = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            cellStackLayout.Margin = new Thickness(0, 0, 0, 0);

            AbsoluteLayout.SetLayoutBounds(cellStackLayout, new Rect(10, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(bar, new Rect(0, HelperConstants.DocumentElementHeight - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            cellLayout.Children.Add(cellStackLayout);
            cellLayout.Children.Add(bar);
        }
    }

    /// <summary>
    /// The blank "none" row that the lookup page adds uses Guid.Empty, so it never gets Edit or
    /// Delete. The Contains checks keep a recycled cell from adding the same item twice when it is
    /// bound again.
    /// </summary>
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // A null context passes this cast and the guard below skips it, while a context of another
        // type throws.
        CarRegistrationDescription crd = (CarRegistrationDescription)BindingContext;

        if ((crd != null) && (crd.RegistrationId != Guid.Empty))
        {
            if (!ContextActions.Contains(editThis))
                ContextActions.Add(editThis);

            if (!ContextActions.Contains(deleteThis))
                ContextActions.Add(deleteThis);
        }
    }
}
