using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Maui;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZennoRa.Pages;

/// <summary>
/// Lists the saved registrations for picking one into an expense, with a leading blank entry
/// meaning no registration.
/// </summary>
public class CarRegistrationNumberLookup : ContentPage
{
    // The associated document that is used
    DocumentPage documentPage;

    // Page layout
    DocumentPageTopBar pageTopBar = null;
    DocumentPageTemplate documentPageContent = null;

    ListView listPageTemplateLayout = null;

    // The database of car registration listings
    public ObservableCollection<CarRegistrationDescription> CarRegistrationResult = new ObservableCollection<CarRegistrationDescription>();

    public CarRegistrationNumberLookup(DocumentPage documentPage)
    {
        Shell.SetNavBarIsVisible(this, false);

        this.documentPage = documentPage;

        // Build the UI
        InitializeCarRegistrationNumber();

        // Setup styling accordingly
        SetupCarRegistrationNumber();

        // Update the UI based on data
        UpdateList();

        Content = documentPageContent;
    }

    ~CarRegistrationNumberLookup()
    {
        // Unregister all events
        if (listPageTemplateLayout != null)
            listPageTemplateLayout.ItemTapped -= ListPageTemplateLayout_ItemTapped;
    }

    /// <summary>
    /// Used for duplicate checks only: " ab 12 c " and "AB12C" compare equal. The stored value
    /// keeps its spacing.
    /// </summary>
    string UniformRegistrationNumber(string regNo)
    {
        // Remove white space.
        string regNoNoWhiteSpace = new string(regNo.ToCharArray().Where(c => !Char.IsWhiteSpace(c)).ToArray());

        // Make into upper case
        return regNoNoWhiteSpace.ToUpper();
    }

    /// <summary>
    /// Only the in-memory list changes here; the file is written when the page is closed.
    /// </summary>
    public async Task DeleteCarRegistration(CarRegistrationDescription carRegistrationId)
    {
        // Finish the transaction
        if (CarRegistrationResult.Contains(carRegistrationId))
        {
            CarRegistrationResult.Remove(carRegistrationId);
        }
    }

    /// <summary>
    /// Opens the editor only if an entry with the same id is still in the list, so a row already
    /// deleted cannot be edited.
    /// </summary>
    public void EditCarRegistration(CarRegistrationDescription registrationNumber)
    {
        int carRegistrationCount = CarRegistrationResult.Count;
        bool bDefaultIsFound = false;

        // Determine if the parameter is already in the collection
        for (int i = 0; i < carRegistrationCount; i++)
        {
            if (registrationNumber.RegistrationId == CarRegistrationResult[i].RegistrationId)
            {
                bDefaultIsFound = true;
                break;
            }
        }

        if (bDefaultIsFound)
        {
            // Move to the CarRegistrationNumberDescriptionPage page
            Navigation.PushAsync(new CarRegistrationNumberDescriptionPage(this, registrationNumber));
        }
    }

    /// <summary>
    /// Saves an edited or new entry, replacing at most one entry that matches by normalised number
    /// or by id, at that entry's position.
    /// </summary>
    public void SetCarRegistrationNumber(CarRegistrationDescription registrationNumber)
    {
        // Entries will be removed, so need the original count
        int carRegistrationCount = CarRegistrationResult.Count;
        string uniformCarRegNo = UniformRegistrationNumber(registrationNumber.CarRegistrationNo);

        // Keeps at most one default: the saved entry's own flag is left as it is and every other
        // entry is cleared.
        if (registrationNumber.DefaultSelection)
        {
            // Remove the default flag from all other car registrations
            foreach (CarRegistrationDescription cc in CarRegistrationResult)
            { // Skip the same one that we want to save
                if (cc.RegistrationId != registrationNumber.RegistrationId)
                {
                    cc.DefaultSelection = false;
                }
            }
        }

        // Find the matching entry, delete it and capture its location 
        int listIndex = -1;
        // Only the first match is replaced, so an entry with the same number and another with the
        // same id leaves the second in place.
        for (int i = 0; i < carRegistrationCount; i++)
        {
            if ((UniformRegistrationNumber(CarRegistrationResult[i].CarRegistrationNo) == uniformCarRegNo) ||
                (registrationNumber.RegistrationId == CarRegistrationResult[i].RegistrationId))
            {
                // Already exists, remove it from any position in the list
                CarRegistrationResult.RemoveAt(i);

                // Capture the deleted position
                listIndex = i;

                break;
            }
        }

        AddCarRegistrationToList(registrationNumber, listIndex);
    }

    void AddCarRegistrationToList(CarRegistrationDescription registrationNo, int index)
    {
        if (index == -1)
        {
            // Add to end of list
            CarRegistrationResult.Add(registrationNo);
        }
        else
        {
            // Put back in the original place
            CarRegistrationResult.Insert(index, registrationNo);
        }
    }

    void SetupCarRegistrationNumber()
    {
        documentPageContent = new DocumentPageTemplate(pageTopBar, listPageTemplateLayout, false, true);
    }

    /// <summary>
    /// Rebuilds the list from the file, or from the given list, with the blank entry always first.
    /// </summary>
    async Task UpdateList(IList<ZennoRa.Pages.CarRegistrationDescription> initCarRegList = null)
    {
        // Send the blank entry
        CarRegistrationResult = new ObservableCollection<CarRegistrationDescription>();
        CarRegistrationDescription none = new CarRegistrationDescription(string.Empty, string.Empty,
                                                                         false, Guid.Empty);
        // The blank entry has an empty Guid, so its number reads as the none value and the picker
        // can return "no registration".
        CarRegistrationResult.Add(none);

        // Retrieve list of Car Registration Descriptions
        IList<CarRegistrationDescription> crDBList;

        // Check to see if a starting list has been provided
        if (initCarRegList == null)
        {
            crDBList = await DataStructure.LoadCarRegistrationsFileAsync();
        }
        else
        {
            crDBList = initCarRegList;
        }

        // Add to result
        foreach (CarRegistrationDescription cr in crDBList)
        {
            // exclude empty string from db
            if ((!string.IsNullOrEmpty(cr.CarRegistrationNo)) &&
                (cr.RegistrationId != Guid.Empty) &&
                (cr.CarRegistrationNo != DalrodexResources.NoneValue)) // that's because on iOS this becomes empty '' string
            {
                // Stored entries that are blank, have no id or hold the none value are skipped so
                // there is never a second blank row.
                CarRegistrationResult.Add(cr);
            }
        }

        // Update UI with result
        listPageTemplateLayout.ItemsSource = CarRegistrationResult;
    }

    void InitializeCarRegistrationNumber()
    {
        pageTopBar = new DocumentPageTopBar(DalrodexResources.VehicleRegistration_ListTitle)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
            RightButtonActionText = DalrodexResources.HeaderAction_Add_Title
        };
        pageTopBar.LeftButtonAction = async delegate { await ClosePage(true); };
        pageTopBar.RightButtonAction = async delegate { await Navigation.PushAsync(new CarRegistrationNumberDescriptionPage(this, null)); };

        listPageTemplateLayout = new ListView()
        {
            ItemTemplate = new DataTemplate(() => { return new CarRegistrationCell(this); }),
            SeparatorVisibility = SeparatorVisibility.None,

            HasUnevenRows = true,

            BackgroundColor = HelperConstants.ColorBackgroundColor
        };

        // UpdateList replaces the collection and sets ItemsSource again; this first assignment
        // only covers the time before that.
        listPageTemplateLayout.ItemsSource = CarRegistrationResult;

        listPageTemplateLayout.ItemTapped += ListPageTemplateLayout_ItemTapped;
    }

    /// <summary>
    /// Tapping any row, the blank one included, sends it to the expense and closes the page, saving
    /// the list first.
    /// </summary>
    void ListPageTemplateLayout_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        CarRegistrationDescription crd = e.Item as CarRegistrationDescription;

        if (documentPage != null && crd != null)
        {
            // Send this data back
            documentPage.SetCarRegistrationNumberField(crd);
        }

        // Close page
        ClosePage(true);
    }

    async Task ClosePage(bool saveList)
    {
        if (saveList)
        {
            // Do not save the blank one
            List<CarRegistrationDescription> crSavedList = new List<CarRegistrationDescription>();

            foreach (CarRegistrationDescription cr in CarRegistrationResult)
            {
                // The blank entry is left out so it is never written to the file.
                if (cr.RegistrationId != Guid.Empty && cr.CarRegistrationNo != DalrodexResources.NoneValue)
                {
                    crSavedList.Add(cr);
                }
            }

            // Save to phone
            await DataStructure.SaveCarRegistrationNumbers(crSavedList);
        }

        // Exit
        await Navigation.PopAsync(true);
    }

    public int VehicleRegNoMaximumLength
    {
        get
        {
            // Unlike the caption below, there is no null check on documentPage here, so a page
            // built without one throws on this call.
            return DataStructure.GetFieldLength("VEHICLE REG. NO.", this.documentPage.DocumentExpense.RegistrationType);
        }
    }

    public string VehicleRegNoFieldCaption
    {
        get
        {
            if (this.documentPage != null)
            {
                return this.documentPage.DocumentExpense.GetFieldCaption("VEHICLE REG. NO.");
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
