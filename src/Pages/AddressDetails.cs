/*
 * Shows and edits one saved mileage address: its name, its multi-line details and a map image of
 * its geo-location. The constructor finds the matching record in DataStructure.mileageAddressList
 * by Id and keeps its index, which saving and deleting use to change that entry before writing the
 * address file. A refresh on the details field, or values handed in through
 * SetChangedAddressDetails, fill pending details and a location. UpdateAddressDetails then asks
 * the user to confirm before copying them into the fields and redrawing the map. Saving, deleting
 * or confirming a lookup each call AddressIsChanged(true) on the opening search page.
 */
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;

namespace ZennoRa.Pages;

public class AddressDetails : ContentPage
{
    int LabelFontSize = Device.RuntimePlatform == Device.iOS ? 14 : 16;
    DocumentPageTopBar pageTopBar;
    DocumentPageTemplate documentPageContent;

    EntryNameFieldElement nameFieldElement;
    TextFieldElement addressDetailsFieldElement;

    string labelIndent, detailDescription, mapSize;
    /// <summary>
    /// Position of the edited record in mileageAddressList, or -1 when no record matched the Id, in
    /// which case saving inserts a new record.
    /// </summary>
    int addressIndex;
    string fieldName;

    AddressSearchPage addressSearchPage;
    /// <summary>
    /// Location passed to the map page and stored on save; it is replaced only when a lookup is
    /// confirmed.
    /// </summary>
    string geoLocation = string.Empty;
    string addrNameBefore, addrDetailsBefore;
    bool homeAddrBefore, allowDeleteThis;
    /// <summary>
    /// Pending lookup result; non-empty details mean a change is waiting for confirmation in
    /// UpdateAddressDetails.
    /// </summary>
    string changedAddressDetails = string.Empty;
    string changedGeoLocation = string.Empty;
    List<string> pinList = new List<string>();

    Image mapImage;

    // ------------------------------------------------
    // Constructor
    // ------------------------------------------------
    public AddressDetails(AddressSearchPage addrSearchPage, string fieldname, AddressSearchDescription addressDesc, bool allowDelete)
    {
        // The page supplies its own top bar through DocumentPageTopBar, so the shell bar is
        // hidden.
        Shell.SetNavBarIsVisible(this, false);

        allowDeleteThis = allowDelete;

        addressSearchPage = addrSearchPage;
        addressIndex = -1;
        fieldName = fieldname;

        // Counts list positions so the index of the first record whose Id matches can be kept.
        int ii = 0;

        detailDescription = addressDesc.SearchDetails;
        addrDetailsBefore = detailDescription;
        addrNameBefore = addressDesc.SearchHeader;
        homeAddrBefore = addressDesc.HomeAddress;

        geoLocation = addressDesc.GeoLocation;

        // Look up the correct record
        foreach (MileageAddress address in DataStructure.mileageAddressList)
        {
            if (address.Id == addressDesc.Id)
            {
                // found it
                addressIndex = ii;
                bool HomeAddress = address.HomeAddress;
                break;
            }
            ii++;
        }

        BackgroundColor = Colors.White;

        pageTopBar = new DocumentPageTopBar(DalrodexResources.AddressPage_DetailsLabel)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
            RightButtonActionText = DalrodexResources.HeaderAction_Save_Title,
        };

        // Cancel closes the page without writing anything, so edits in the fields are dropped.
        pageTopBar.LeftButtonAction = async () => { await Navigation.PopAsync(true); };

        // The list and file are updated first, then the search page is flagged and this page
        // closes.
        pageTopBar.RightButtonAction = async () =>
        {
            await SaveAddressDetails();
            addressSearchPage.AddressIsChanged(true);
            await Navigation.PopAsync(true);
        };


        labelIndent = Device.RuntimePlatform == Device.iOS ? "" : "";

        nameFieldElement = new EntryNameFieldElement(DalrodexResources.AddressPage_NameLabel, addrNameBefore, null);

        addressDetailsFieldElement = new TextFieldElement(DalrodexResources.AddressPage_DetailsLabel, FormatForDetails(detailDescription))
        {
            ShowRefreshButton = true,
        };

        // Refresh sends the typed text to the free-text lookup, then offers the result for
        // confirmation.
        addressDetailsFieldElement.AddressChangedAction = async () =>
        {
            changedAddressDetails = addressDetailsFieldElement.FieldValue;
            await FindAddressDetails(changedAddressDetails);
            await UpdateAddressDetails();
        };

        Label AddressDetailsLabel = new Label
        {
            Text = labelIndent + DalrodexResources.AddressPage_NameLabel,
            FontSize = LabelFontSize,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.End,
        };

        mapSize = string.Empty;
        switch (Device.RuntimePlatform)
        {
            case Device.Android:
                mapSize = "500x300";
                break;
            case Device.iOS:
                mapSize = "600x300";
                break;
        }

        // The map is 30 units narrower than the page, matching the width of its container.
        mapImage = new Image
        {
            WidthRequest = App.PageWidth - 30,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
        };

        // A single tap opens MapPage with the current location and details.
        var tapGestureRecognizer = new TapGestureRecognizer
        {
            Command = new Command(async (o) => { await Navigation.PushAsync(new MapPage(this, null, null, geoLocation, detailDescription, false), true); }),
            NumberOfTapsRequired = 1
        };

        mapImage.GestureRecognizers.Add(tapGestureRecognizer);

        // Starts loading the map for the stored location; the image is only set if the lookup
        // returns a source.
        UpdateLocationImage(geoLocation);

        Label homeAddressLabel = new Label
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Text = DalrodexResources.AddressPage_HomeAddress,
            IsVisible = Device.RuntimePlatform == Device.iOS ? true : false,
        };

        // Short screens (height 500 or less) get no top padding above the map; taller ones get 20.
        double newPadding = (App.PageHeight <= 500 ? 0 : 20);

        StackLayout addressLocationHASL = new StackLayout
        {
            Padding = new Thickness(0, newPadding, 0, 0),
            WidthRequest = App.PageWidth - 30,
            Children = { mapImage },
        };

        // The delete item is added only when the caller allows deletion.
        if (allowDeleteThis)
        {
            // Button
            ToolbarItem ButtonItem = new ToolbarItem
            {
                Text = DalrodexResources.ToolbarButton_DeleteExpense,
                IconImageSource = ImageSource.FromFile(Device.RuntimePlatform == Device.iOS ? "discard.png" : "ic_action_discard.png"),
                Order = ToolbarItemOrder.Secondary,
            };

            ButtonItem.Clicked += async (sender, args) =>
            {
                addressSearchPage.AddressIsChanged(true);

                // Delete this addres
                if (addressIndex >= 0) DataStructure.mileageAddressList.RemoveAt(addressIndex);

                await DataStructure.SaveAddressFileAsync();
                await Navigation.PopAsync();
            };

            ToolbarItems.Add(ButtonItem);
        }

        StackLayout homeAddrSL = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                homeAddressLabel,
            },
        };

        StackLayout mainSL = new StackLayout
        {
            Spacing = 0,
            Children =
            {
                nameFieldElement,
                addressDetailsFieldElement,
                addressLocationHASL,
            },
        };

        documentPageContent = new DocumentPageTemplate(pageTopBar, mainSL, false, true);

        Content = documentPageContent;
    }

    // -----------------
    // SaveAddressDetails
    // -----------------
    async Task SaveAddressDetails()
    {
        // Null or empty fields become empty strings; otherwise surrounding whitespace is trimmed.
        string newAddressName = string.IsNullOrEmpty(nameFieldElement.FieldValue) ? string.Empty : nameFieldElement.FieldValue.Trim();
        string newAddressValue = string.IsNullOrEmpty(addressDetailsFieldElement.FieldValue) ? string.Empty : addressDetailsFieldElement.FieldValue.Trim();
        string stringAddressValue;

        // Something must be entered
        if (!string.IsNullOrEmpty(newAddressValue))
        {
            // Use the first part of the address details if no address name given
            if (string.IsNullOrEmpty(newAddressName))
            {
                // Get just the first line of the address
                stringAddressValue = newAddressValue;

                // The name is cut at the first carriage return, else comma, else newline; e.g. "12
                // High St, Town" has its comma at 10, giving "12 High St".
                int endOfLineIndex = stringAddressValue.IndexOf("\r");
                if (endOfLineIndex < 0) endOfLineIndex = stringAddressValue.IndexOf(",");
                if (endOfLineIndex < 0) endOfLineIndex = stringAddressValue.IndexOf("\n");

                // A separator at position 0 gives index 0, which is not above zero, so the whole
                // text becomes the name.
                newAddressName = endOfLineIndex > 0 ? stringAddressValue.Substring(0, endOfLineIndex) : stringAddressValue;
            }

            if (addressIndex >= 0)
            {
                // It already exists
                DataStructure.mileageAddressList[addressIndex].AddressName = newAddressName;
                DataStructure.mileageAddressList[addressIndex].AddressDetails = MileageAddress.FormatDetails(newAddressValue);

                // An empty location leaves any stored location in place.
                if (!string.IsNullOrEmpty(geoLocation))
                {
                    DataStructure.mileageAddressList[addressIndex].AddressLocation = geoLocation;
                }
            }
            else
            {
                // new - insert at the start
                DataStructure.mileageAddressList.Insert(0,
                    new MileageAddress(newAddressName, MileageAddress.FormatDetails(newAddressValue), false, System.Guid.NewGuid(), false, 0));
                // Pointing at the inserted record makes a later save update it rather than insert
                // another copy.
                addressIndex = 0;
                if (!string.IsNullOrEmpty(geoLocation)) DataStructure.mileageAddressList[0].AddressLocation = geoLocation;
            }

            await DataStructure.SaveAddressFileAsync();
        }
    }

    private string FormatForDetails(string addressWithComma)
    {
        // Only ", " with its space is split: "1 Main St, Town" becomes "1 Main St\nTown" on
        // non-iOS platforms and uses "\r" on iOS.
        return addressWithComma.Replace(", ", (Device.RuntimePlatform == Device.iOS ? "\r" : "\n"));
    }
    private string FormatForAddressBook(string addressWithNewline)
    {
        // "\r\n" is replaced first so a Windows line break becomes one ", " rather than two.
        return addressWithNewline.Replace("\r\n", ", ")
            .Replace("\r", ", ")
            .Replace("\n", ", ");
    }

    // -----------------
    // FindAddressDetails
    // -----------------
    private async Task FindAddressDetails(string addressDetails)
    {
        // The refresh indicator is shown for the duration of the lookup.
        addressDetailsFieldElement.SetRefreshIndicator(true);

        // Element 0 of the result holds the address text and element 1 the location string.
        string[] lookupResult = await GeoStructure.GetLocationAddressFromFreeText(addressDetails);

        changedAddressDetails = lookupResult[0];
        changedGeoLocation = lookupResult[1];

        addressDetailsFieldElement.SetRefreshIndicator(false);
    }

    // -----------------
    // UpdateAddressDetails
    // -----------------
    private async Task UpdateAddressDetails()
    {
        // Nothing is pending when the details are empty, so the page appears with no prompt.
        if (!string.IsNullOrEmpty(changedAddressDetails))
        {
            var confirmed = await DisplayAlert(DalrodexResources.AddressPage_PageTitle,
                string.Format(DalrodexResources.AddressPage_ChangeAddressDetails_Confirm, changedAddressDetails),
                DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

            if (confirmed)
            {
                // The text is wrapped in semicolons and parsed by MileageAddress, whose name and
                // details then fill the fields.
                MileageAddress changedAddress = new MileageAddress(";" + changedAddressDetails + ";");

                nameFieldElement.FieldValue = changedAddress.AddressName;
                addressDetailsFieldElement.FieldValue = FormatForDetails(changedAddress.AddressDetails);

                geoLocation = changedGeoLocation;
                detailDescription = changedAddress.AddressDetails;

                await UpdateLocationImage(changedGeoLocation);
                addressSearchPage.AddressIsChanged(true);

                // Blank for next time
                changedGeoLocation = string.Empty;
                changedAddressDetails = string.Empty;
            }
        }
    }

    // -----------------
    // UpdateLocationImage
    // -----------------
    private async Task UpdateLocationImage(string geoLocationString)
    {
        // A null source leaves the previous map image showing.
        ImageSource lookupResult = await GeoStructure.GetLocationImage(geoLocationString);
        if (lookupResult != null)
        {
            mapImage.Source = lookupResult;
        }
    }

    /// <summary>
    /// Stores a pending address and location that UpdateAddressDetails offers for confirmation when
    /// this page next appears.
    /// </summary>
    public void SetChangedAddressDetails(string newAddress, string newGeoLocation)
    {
        changedAddressDetails = newAddress;
        changedGeoLocation = newGeoLocation;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each time the page shows, any pending change, such as one stored through
        // SetChangedAddressDetails, is offered to the user.
        UpdateAddressDetails();
    }
}
