/*
 * Provides an add/edit form for one registration, opened by the lookup page either with an
 * existing item or with null, which creates a new item with a fresh id, empty text and no default
 * flag. The three fields start from the item's values. Cancel pops the page without writing
 * anything back. Save requires a registration number, copies the fields into the item and hands it
 * to the lookup page, which replaces a matching entry in place or appends it. Typing in the number
 * field is cut to the lookup page's maximum length and turned to upper case.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;
using Microsoft.Maui;

namespace ZennoRa.Pages;

public class CarRegistrationNumberDescriptionPage : ContentPage
{
    // Page layout
    DocumentPageTopBar pageTopBar = null;
    /// <summary>
    /// Built from pageTopBar and fieldStackLayout in SetupCarRegistrationNumberDescription and
    /// becomes the page Content.
    /// </summary>
    DocumentPageTemplate documentPageContent = null;

    AbsoluteLayout backgroundLayout = null;

    CarRegistrationNumberLookup carRegistrationNumberLookupPage = null;
    /// <summary>
    /// When editing, this is the same instance shown in the list, so the property setters on Save
    /// notify the bound cell directly.
    /// </summary>
    CarRegistrationDescription carRegistrationDesc = null;

    StackLayout fieldStackLayout = null;

    EntryFieldElement registrationNoElement = null;
    EntryFieldElement descriptionElement = null;
    BooleanFieldElement defaultSelectionElement = null;

    /// <summary>
    /// Both arguments are used without null checks except carRegDesc, so the lookup page must be
    /// non-null. Initialize must run before Setup, which needs the top bar and field stack it
    /// creates.
    /// </summary>
    public CarRegistrationNumberDescriptionPage(CarRegistrationNumberLookup carRegNoLookupPage, CarRegistrationDescription carRegDesc)
    {
        Shell.SetNavBarIsVisible(this, false);

        carRegistrationNumberLookupPage = carRegNoLookupPage;

        // Take the registration if it exists
        carRegistrationDesc = carRegDesc ?? new CarRegistrationDescription(string.Empty, string.Empty, false);

        // Build the UI
        InitalizeCarRegistrationNumberDescription();

        // Setup styling accordingly
        SetupCarRegistrationNumberDescription();

        Content = documentPageContent;
    }

    void InitalizeCarRegistrationNumberDescription()
    {
        backgroundLayout = new AbsoluteLayout()
        {
            WidthRequest = App.PageWidth,
            HeightRequest = App.PageHeight,
            BackgroundColor = HelperConstants.ColorBackgroundColor
        };

        pageTopBar = new DocumentPageTopBar(DalrodexResources.VehicleRegistration_DetailTitle)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
            RightButtonActionText = DalrodexResources.HeaderAction_Save_Title
        };
        // Cancel leaves the item untouched, so anything typed into the fields is discarded.
        pageTopBar.LeftButtonAction = async delegate { await Navigation.PopAsync(true); };
        pageTopBar.RightButtonAction = async delegate
        {
            // Only a null or empty number is rejected, so a number made only of spaces passes this
            // check.
            if (string.IsNullOrEmpty(registrationNoElement.FieldValue))
            {
                string errorMsg = string.Format(DalrodexResources.VehicleRegistration_RegistrationNoMustHaveValue_Err, DalrodexResources.VehicleRegistration_RegistrationNumberLabel);

                // Ask user to enter a "Vehicle Registration No."
                await this.DisplayAlert(DalrodexResources.VehicleRegistration_DetailTitle, errorMsg, DalrodexResources.Message_OK);
            }
            else
            {
                // Parse data into the CarRegistrationDescription
                carRegistrationDesc.CarRegistrationNo = registrationNoElement.FieldValue;
                // These setters raise PropertyChanged, so an edited row updates before the lookup
                // page receives the item.
                carRegistrationDesc.RegistrationDescription = descriptionElement.FieldValue;
                carRegistrationDesc.DefaultSelection = defaultSelectionElement.FieldValue;

                // Save this information
                carRegistrationNumberLookupPage.SetCarRegistrationNumber(carRegistrationDesc);

                // Go back
                await Navigation.PopAsync(true);
            }
        };

        // Only the number field gets the text-change callback. Its caption comes from the lookup
        // page, which returns an empty string when it has no document page.
        registrationNoElement = new EntryFieldElement(carRegistrationNumberLookupPage.VehicleRegNoFieldCaption, carRegistrationDesc.CarRegistrationNo,
                                                      false, true, VehicleField_TextChanged);

        descriptionElement = new EntryFieldElement(DalrodexResources.Description_FieldCaption, carRegistrationDesc.RegistrationDescription,
                                                      false, true, null);

        // The toggle starts from the item's flag. On Save, a true flag makes the lookup page clear
        // the flag on every other entry.
        defaultSelectionElement = new BooleanFieldElement(DalrodexResources.VehicleRegistration_DefaultSelection_Caption, carRegistrationDesc.DefaultSelection);

        fieldStackLayout = new StackLayout()
        {
            Spacing = 1,
            BackgroundColor = HelperConstants.ColorBackgroundColor,
            Children =
            {
                registrationNoElement,
                descriptionElement,
                defaultSelectionElement
            }
        };
    }

    /// <summary>
    /// Always returns true. For example, with a limit of 8, a ninth character is cut off by
    /// Remove(8) and an alert is shown; otherwise the text is replaced by the upper-case form of
    /// the new value. Setting Text here can raise the event again, and the repeat pass then sees
    /// text that is already within the limit or in upper case.
    /// </summary>
    async System.Threading.Tasks.Task<bool> VehicleField_TextChanged(object sender, TextChangedEventArgs e)
    {
        DoneEntry de = (DoneEntry)sender;

        // A limit of zero or less turns truncation off because of the check below. Reading the
        // limit dereferences the lookup page's document page without a null check.
        int regNoMaximumLength = this.carRegistrationNumberLookupPage.VehicleRegNoMaximumLength;

        // The cast above throws for any sender that is not a DoneEntry, so de is null only when
        // the sender is null.
        if ((regNoMaximumLength > 0) && (de != null) && (de.Text.Length > regNoMaximumLength))
        {
            // Limit the text
            de.Text = de.Text.Remove(regNoMaximumLength);

            // Display Text length exceeded
            string errorMsg = string.Format(DalrodexResources.TextLengthExceeded_Err, this.carRegistrationNumberLookupPage.VehicleRegNoFieldCaption, regNoMaximumLength);

            // Tell user to correct entry
            await this.DisplayAlert(DalrodexResources.ExpenseListPageTitle, errorMsg, DalrodexResources.Message_OK);
        }
        else if (de != null)
        {
            // Make everything all upper case
            de.Text = e.NewTextValue.ToUpperInvariant();
        }

        return true;
    }

    void SetupCarRegistrationNumberDescription()
    {
        documentPageContent = new DocumentPageTemplate(pageTopBar, fieldStackLayout, false, true);
    }
}
