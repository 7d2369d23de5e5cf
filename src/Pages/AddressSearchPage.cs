/*
 * Lets the user pick an address for an expense field, a route via point or a parent page, from
 * stored addresses of one address type plus online place suggestions. The constructor remembers
 * the one parent it was given, builds the page and fills SearchResult from
 * DataStructure.mileageAddressList through UpdateAddressList, which also fills searchCollection,
 * the source for filtering. Each keystroke cancels the running search and starts DoSearch, which
 * merges autocomplete results with matching stored rows. A tap hands the row to the parent and
 * pops the page. Values sent back from the map page are acted on in OnAppearing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Microsoft.Maui.Devices;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace ZennoRa.Pages;
/// <summary>
/// Two lists are kept side by side: SearchResult is what the list view shows, including the map row
/// and blank separator rows, while searchCollection holds only stored addresses and is what
/// searching filters and what several actions save.
/// </summary>
public class AddressSearchPage : ContentPage
{
    /// <summary>
    /// Cleared at the end of the first OnAppearing, so the first appearance never rebuilds the list
    /// that the constructor has just filled.
    /// </summary>
    bool firstStartup = true;
    DocumentPageTopBar pageTopBar;
    ListView listView;
    private DoneSearchBar searchBar;
    Expense expense;
    /// <summary>
    /// The field key decides the branch in InsertAddressSelectedInDocument: "FROM", "TO", the
    /// harbor, airport and station variants, or any other key, which is treated as a dynamic field
    /// name.
    /// </summary>
    string fieldNameTmp;
    /// <summary>
    /// Holds copies of stored addresses whose AddressType matches this page, without separators or
    /// the map row; DoSearch filters it, and DeleteAllAddress, SaveAddressAsNew and UnPinAddress
    /// save it.
    /// </summary>
    List<AddressSearchDescription> searchCollection;
    /// <summary>
    /// Identity of the row built from the raw typed text when a search finds nothing; it stays the
    /// same across keystrokes so a pin set on that row survives, and goes back to Guid.Empty once
    /// real results appear.
    /// </summary>
    Guid typedId = Guid.Empty;
    /// <summary>
    /// Pin state of the typed row; PinAddress and UnPinAddress set it, and SetAddressForFavorite
    /// copies it onto the address it stores.
    /// </summary>
    bool typedPin = false;
    bool dataIsChanged = false;
    /// <summary>
    /// Set while cts is being cancelled and replaced, so a keystroke that arrives during the 50 ms
    /// wait neither swaps the token again nor starts a second search.
    /// </summary>
    bool assigningCancellationToken = false;
    /// <summary>
    /// Token source of the search in progress; null when no search runs, which is how
    /// searchBar_TextChanged tells whether there is anything to cancel.
    /// </summary>
    CancellationTokenSource cts;
    /// <summary>
    /// Row that opens the map page; it is built once and reinserted at the top by every
    /// UpdateAddressList when map access is available.
    /// </summary>
    AddressSearchDescription setLocationFromMap;
    /// <summary>
    /// Fixed id that marks the map row, so tapping, edit mode and pin toggling can leave it alone.
    /// </summary>
    Guid currentLocationId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");
    string lookupTitleCaption = string.Empty;

    ActionListPageBar actionListBar;
    DocumentPageTemplate documentPageContent;

#region AddressParent
    /// <summary>
    /// At most one of these four fields is set, by the constructor, from the runtime type of the
    /// parent it received; which one is set decides where a tapped address is delivered.
    /// </summary>
    DocumentPageElement documentPageElement = null;
    AddressDistanceDetails addressDistanceDetails = null;
    BurgerMenuItemsLayout burgerMenuItemslayout = null;
    DocumentPage documentPage = null;
#endregion
    RouteDetail routeDetail = null;
    ToolbarItem deleteAllAddressesButton;

    /// <summary>
    /// Replaced with a new instance in several methods, so every place that replaces it must also
    /// reassign listView.ItemsSource or the view keeps showing the old collection.
    /// </summary>
    public ObservableCollection<AddressSearchDescription> SearchResult;
    /// <summary>
    /// Set by SetSearchField when a location comes back from the map page; while it is non-empty,
    /// text changes start no search and OnAppearing runs TransportSearchAddress instead.
    /// </summary>
    string transportedSearchString = string.Empty;
    string transportedGeoLocation = string.Empty;
    string selectedAddress = string.Empty;
    /// <summary>
    /// Set by SetViapointInDetailRoute; the next OnAppearing then only pops the page.
    /// </summary>
    bool closePage = false;
    /// <summary>
    /// Blocks a second tap from being handled while the first one is still awaiting its work.
    /// </summary>
    bool itemIsSelected = false;

    /// <summary>
    /// The parent must be a DocumentPageElement, AddressDistanceDetails, BurgerMenuItemsLayout or
    /// DocumentPage; with any other object no parent is recorded and a tapped address is delivered
    /// nowhere. addressType filters the stored addresses shown and selects the autocomplete place
    /// types.
    /// </summary>
    public AddressSearchPage(object parentPageElement,Expense expense,string fieldName,RouteDetail routeDetail=null,int addressType=0)
    {
        Shell.SetNavBarIsVisible(this, false);
        AddressType = addressType;
        this.routeDetail = routeDetail;
        // With no expense the raw field name serves as the page title.
        lookupTitleCaption = expense != null ?expense.GetFieldCaption(fieldName) : fieldName;
        fieldNameTmp = fieldName;
        this.expense = expense;
        // For "FROM" and "TO" the expense is dereferenced here, so these field names need a
        // non-null expense. The details found here let UpdateAddressList flag the row that matches
        // the address already chosen.
        if (fieldName == "FROM" && !string.IsNullOrEmpty(this.expense.AddressFrom.AddressName))
            selectedAddress = this.expense.AddressFrom.AddressDetails;
        if (fieldName == "TO" && !string.IsNullOrEmpty(this.expense.AddressTo.AddressName))
            selectedAddress = this.expense.AddressTo.AddressDetails;

        // The checks run in order and the first matching type wins.
        if (parentPageElement is DocumentPageElement)
            documentPageElement = parentPageElement as DocumentPageElement;
        else if (parentPageElement is AddressDistanceDetails)
            addressDistanceDetails = parentPageElement as AddressDistanceDetails;
        else if (parentPageElement is BurgerMenuItemsLayout)
            burgerMenuItemslayout = parentPageElement as BurgerMenuItemsLayout;
        else if(parentPageElement is DocumentPage)
            documentPage = parentPageElement as DocumentPage;

        searchCollection     = new List<AddressSearchDescription>();
        SearchResult         = new ObservableCollection<AddressSearchDescription>();
        setLocationFromMap   = new AddressSearchDescription(currentLocationId, DalrodexResources.AddressPage_SetLocationFromMap_Title, string.Empty, false, false, false, false, null,null,null);
        // Must run before UpdateAddressList and before Content is set, because it creates
        // listView, searchBar and documentPageContent.
        InitializeAddressSearchPage();
        // SearchResult is still empty here, so UpdateAddressList fills the instance that the list
        // view is already bound to instead of replacing it.
        UpdateAddressList(false);

        // Secondary toolbar entry that, after confirmation, removes every unpinned address of this
        // type.
        deleteAllAddressesButton = new ToolbarItem
        {
            Text = DalrodexResources.ToolbarButton_DeleteAllExpenses,
            IconImageSource = ImageSource.FromFile("discard.png"),
            Order = ToolbarItemOrder.Secondary,
        };
        deleteAllAddressesButton.Clicked += deleteAllAddressesButton_Clicked;
        ToolbarItems.Add(deleteAllAddressesButton);

        DalrodexToolbarItem newAddressButton = new DalrodexToolbarItem(async () =>
        {
            OpenMapCurrentLocation();
        }, false, 0);

        // documentPageContent was built by InitializeAddressSearchPage and wraps the top bar,
        // search bar and list.
        this.Content = documentPageContent;
    }
    /// <summary>
    /// Detaches the two handlers attached in InitializeAddressSearchPage.
    /// </summary>
    ~AddressSearchPage()
    {
        if (searchBar != null)
            searchBar.TextChanged -= searchBar_TextChanged;
        if (listView != null)
            listView.ItemTapped -= listView_ItemTapped;
    }

    /// <summary>
    /// Builds the controls and wires the search bar and list events; the resulting layout is top
    /// bar, then the action bar holding the search bar, then the list.
    /// </summary>
    void InitializeAddressSearchPage()
    {
        InEditMode = false;
        this.BackgroundColor = Colors.White; 

        searchBar = new DoneSearchBar();
        searchBar.Placeholder = DalrodexResources.AddressList_SearchbarPlaceholder;

        // Each row cell is created with a reference to this page.
        listView = new ListView()
        {
            ItemTemplate = new DataTemplate(() =>
            {
                return new AddressSearchCell(this);
            }),
            HasUnevenRows = true,
            SeparatorVisibility = SeparatorVisibility.None,
            BackgroundColor = HelperConstants.ColorBackgroundColor
        };
        
        searchBar.TextChanged += searchBar_TextChanged;
        listView.ItemTapped += listView_ItemTapped;

        // Android gets a fixed row height; other platforms size rows from content because
        // HasUnevenRows is set.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            listView.RowHeight = 55;

        // Binds the instance created in the constructor; later replacements of SearchResult rebind
        // explicitly.
        listView.ItemsSource = SearchResult;

        pageTopBar = new DocumentPageTopBar(lookupTitleCaption)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
        };
        // Back only pops; nothing is written to the parent or the expense.
        pageTopBar.LeftButtonAction = async () =>
        {
            await Navigation.PopAsync();
        };

        actionListBar = new ActionListPageBar(false);
        actionListBar.AddListBarAction2(searchBar);

        StackLayout listSeachGrid = new StackLayout
        {
            Padding = new Thickness(0, 0, 0, 0),
            Spacing = 0
        };
        listSeachGrid.Children.Add(actionListBar);
        listSeachGrid.Children.Add(listView);
        documentPageContent = new DocumentPageTemplate(pageTopBar, listSeachGrid, false, true);
    }

    /// <summary>
    /// Shows or hides the edit controls on every row except the map row and separator rows;
    /// InEditMode itself is not changed here.
    /// </summary>
    async void SetEditMode(bool enable)
    {
        foreach(AddressSearchDescription description in SearchResult)
        {
            if (description.Id != currentLocationId)
            {
                if (!description.IsSeperator)
                    description.IsVisibleMode = enable;
            }
        }
    }

    void SetupAddressSearchPage()
    {
    }
    void newAddressButton_Clicked(object sender, EventArgs e)
    {
        OpenMapCurrentLocation();
    }
    /// <summary>
    /// Asks only when searchCollection holds at least one address; with nothing stored the tap does
    /// nothing.
    /// </summary>
    async void deleteAllAddressesButton_Clicked(object sender, System.EventArgs e)
    {
        if (searchCollection != null && searchCollection.Any())
        {
            // Deletion starts only when the user answers Yes.
            if (await DisplayAlert(DalrodexResources.AddressPage_PageTitle, DalrodexResources.AddressPage_DeleteAll_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                DeleteAllAddress();
        }
    }

    /// <summary>
    /// In edit mode a tap toggles the pin of the row; otherwise the row is delivered to the parent
    /// and the page pops. The list selection is cleared at the end in every case so the same row
    /// can be tapped again.
    /// </summary>
    async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // Null items and taps arriving while an earlier tap is still being handled are ignored.
        if (e.Item != null && !itemIsSelected)
        {
            UserActions.SaveLogGoogleActivities();

            itemIsSelected = true;
            AddressSearchDescription valueSelected = (AddressSearchDescription)e.Item;
            // The map row is excluded, so edit mode can never pin it.
            if (this.InEditMode)
            {
                if (valueSelected.Id != currentLocationId)
                {
                    valueSelected.Pinned = !valueSelected.Pinned;
                    // Changes only the stored address with the same Id; rows from online
                    // suggestions carry a fresh Guid and find no stored match.
                    SetPinnedValue(valueSelected, valueSelected.Pinned);
                }
            }
            else
            {
                bool errorFound = false;

                // The map row has empty details, so after the map page is pushed the delivery
                // branch below is skipped and only the selection is cleared.
                if (valueSelected.Id == currentLocationId)
                    OpenMapCurrentLocation();

                // Typed or suggested rows are stored as new addresses before delivery, but only
                // when the parent is a DocumentPageElement or AddressDistanceDetails, or no parent
                // was recorded.
                if (valueSelected.AddedByTyping && valueSelected.Id != currentLocationId && burgerMenuItemslayout == null && documentPage == null)
                    await SetAddressForFavorite(valueSelected);

                // Separator rows and the map row have an empty header or details and fail this
                // check, so tapping them delivers nothing.
                if (valueSelected != null && !string.IsNullOrEmpty(valueSelected.SearchHeader) && !string.IsNullOrEmpty(valueSelected.SearchDetails) && !errorFound)
                {
                    // Only the one parent recorded in the constructor receives the row; the others
                    // are null.
                    if (documentPageElement != null)
                    {
                        InsertAddressSelectedInDocument(valueSelected);
                    }
                    else if (addressDistanceDetails != null)
                    {
                        addressDistanceDetails.SetViaPointWithAddress(valueSelected.SearchDetails,valueSelected.GeoLocation);
                    }
                    else if (burgerMenuItemslayout != null)
                    {
                        await burgerMenuItemslayout.SetAddressFromLookupPage(valueSelected);
                    }
                    else if (documentPage != null)
                    {
                        await documentPage.SetAddressFromLookupPage(valueSelected);
                    }

                    // Cleared before popping so the flag is not left set if this page instance is
                    // shown again.
                    itemIsSelected = false;
                    Navigation.PopAsync();
                }
                else
                {
                    ((ListView)sender).SelectedItem = null;
                }
            }
            itemIsSelected = false;
        }
        ((ListView)sender).SelectedItem = null;
    }

    /// <summary>
    /// Writes the chosen row into the expense slot named by fieldNameTmp and, for a document
    /// element parent, updates its shown value and asks it to recalculate the distance with an
    /// address kind of 0 plain, 1 airport, 2 harbor or 3 station.
    /// </summary>
    void InsertAddressSelectedInDocument(AddressSearchDescription valueSelected)
    {
        switch (fieldNameTmp)
        {
            case "FROM":
                expense.AddressFrom.AddressDetails = valueSelected.SearchDetails;
                expense.AddressFrom.AddressName = valueSelected.SearchHeader;
                // The address counts as home when the row was flagged home or when DataStructure
                // recognises the written address as the home address.
                expense.AddressFrom.HomeAddress = (valueSelected.HomeAddress || DataStructure.IsAddressHomeAddress(expense.AddressFrom));
                expense.AddressFrom.AddressLocation = valueSelected.GeoLocation;
                expense.FromHome = (valueSelected.HomeAddress || DataStructure.IsAddressHomeAddress(expense.AddressFrom)); 
                expense.mileageAddressIsChanged = true;
                // NotPossible when either end of the trip still lacks a location, otherwise
                // NotValidate.
                expense.AlternativeRoutesNeedValidate = string.IsNullOrEmpty(expense.AddressFrom.AddressLocation) || string.IsNullOrEmpty(expense.AddressTo.AddressLocation) ? AlternativeRouteParam.NotPossible : AlternativeRouteParam.NotValidate;
                if (documentPageElement != null)
                {
                    documentPageElement.Value = valueSelected.SearchHeader;
                    documentPageElement.AddressIsHomeAddress = expense.AddressFrom.HomeAddress;
                    // Plain "FROM" and "TO" addresses pass kind 0 to the distance recalculation.
                    documentPageElement.RecalculateDistance(0);
                    documentPageElement.DocumentDataIsChanged = true;
                }
                break;
            case "TO":
                expense.AddressTo.AddressDetails = valueSelected.SearchDetails;
                expense.AddressTo.AddressName = valueSelected.SearchHeader;
                expense.AddressTo.HomeAddress = (valueSelected.HomeAddress || DataStructure.IsAddressHomeAddress(expense.AddressTo));
                expense.AddressTo.AddressLocation = valueSelected.GeoLocation;
                expense.ToHome = (valueSelected.HomeAddress || DataStructure.IsAddressHomeAddress(expense.AddressTo));
                expense.mileageAddressIsChanged = true;
                expense.AlternativeRoutesNeedValidate = string.IsNullOrEmpty(expense.AddressFrom.AddressLocation) || string.IsNullOrEmpty(expense.AddressTo.AddressLocation) ? AlternativeRouteParam.NotPossible : AlternativeRouteParam.NotValidate;
                if (documentPageElement != null)
                {
                    documentPageElement.Value = valueSelected.SearchHeader;
                    documentPageElement.AddressIsHomeAddress = expense.AddressTo.HomeAddress;
                    documentPageElement.RecalculateDistance(0);
                    documentPageElement.DocumentDataIsChanged = true;
                }
                break;
            case "FROM HARBOR":
            case "FROM AIRPORT":
            case "FROM STATION":
                expense.AddressFrom.AddressDetails = valueSelected.SearchDetails;
                expense.AddressFrom.AddressName = valueSelected.SearchHeader;
                // Harbor, airport and station endpoints are never treated as home, whatever the
                // row says.
                expense.AddressFrom.HomeAddress = false;
                expense.AddressFrom.AddressLocation = valueSelected.GeoLocation;
                expense.FromHome = false;
                expense.mileageAddressIsChanged = true;
                if (documentPageElement != null)
                {
                    documentPageElement.Value = valueSelected.SearchHeader;
                    documentPageElement.AddressIsHomeAddress = false;
                    // Maps the field name to the address kind: "FROM HARBOR" gives 2, "FROM
                    // AIRPORT" 1, "FROM STATION" 3.
                    int addrType = fieldNameTmp == "FROM HARBOR" ? 2 : fieldNameTmp == "FROM AIRPORT" ? 1 : fieldNameTmp == "FROM STATION" ? 3 : 0;
                    documentPageElement.RecalculateDistance(addrType);
                    documentPageElement.DocumentDataIsChanged = true;
                }
                break;
            case "TO HARBOR":
            case "TO AIRPORT":
            case "TO STATION":
                expense.AddressTo.AddressDetails = valueSelected.SearchDetails;
                expense.AddressTo.AddressName = valueSelected.SearchHeader;
                expense.AddressTo.HomeAddress = false;
                expense.AddressTo.AddressLocation = valueSelected.GeoLocation;
                expense.ToHome = false;
                expense.mileageAddressIsChanged = true;
                if (documentPageElement != null)
                {
                    documentPageElement.Value = valueSelected.SearchHeader;
                    documentPageElement.AddressIsHomeAddress = false;

                    // Same mapping for the destination: "TO STATION", for example, recalculates
                    // with kind 3.
                    int addrType = fieldNameTmp == "TO HARBOR" ? 2 : fieldNameTmp == "TO AIRPORT" ? 1 : fieldNameTmp == "TO STATION" ? 3 : 0;
                    documentPageElement.RecalculateDistance(addrType);
                    documentPageElement.DocumentDataIsChanged = true;
                }
                break;
            default:
                expense.mileageAddressIsChanged = true;
                expense.AlternativeRoutesNeedValidate = AlternativeRouteParam.NotValidate;
                // Any other field name is a dynamic field, stored as header;details;home in one
                // string. A row with header "Office", details "Main St 1" and no home flag stores
                // "Office;Main St 1;False".
                expense.dynFieldValues[fieldNameTmp] = valueSelected.SearchHeader + ";" + valueSelected.SearchDetails + ";" + valueSelected.HomeAddress.ToString();
                break;
        }
        // Every branch ends with these two values, whatever the branch set before them.
        expense.mileageAddressIsChanged = true;
        expense.AlternativeRoutesNeedValidate = AlternativeRouteParam.NotValidate;
    }

    /// <summary>
    /// Resolves the full address for the row, stamps it with this page's AddressType and the typed
    /// row's pin state, and adds it to the stored address list.
    /// </summary>
    async Task SetAddressForFavorite(AddressSearchDescription valueSelected)
    {
        MileageAddress tmpNewAddress = await GeoStructure.GetFullMileageAddress(valueSelected, false);
        tmpNewAddress.AddressType = AddressType;
        tmpNewAddress.Pinned = this.typedPin;
        DataStructure.AddAddressToList(tmpNewAddress);
    }

    /// <summary>
    /// Cancel and replace: each keystroke cancels the token of the running search, waits 50 ms,
    /// creates a fresh token and runs DoSearch with it. When the text becomes empty, the running
    /// search is cancelled and, after 500 ms, the default list is rebuilt.
    /// </summary>
    async void searchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            // A keystroke arriving while the flag is set skips the swap, and because the flag is
            // still set, the search condition below is false for it as well.
            if (!assigningCancellationToken)
            {
                assigningCancellationToken = true;
                if (cts != null)
                {
                    cts.Cancel();
                    // Gives the cancelled search time to see the request before its token source
                    // is dropped.
                    await Task.Delay(50);
                    cts = null;
                }
                if (cts == null)
                    cts = new CancellationTokenSource();
                assigningCancellationToken = false;
            }
        }
        catch
        {
            assigningCancellationToken = false;
        }

        // Searches only with non-empty text, a token ready and no transported map address; text
        // set by TransportSearchAddress therefore never starts a search.
        if (cts != null && !assigningCancellationToken && !string.IsNullOrEmpty(searchBar.Text) && string.IsNullOrEmpty(transportedSearchString))
        {
            try
            {
                // DoSearch runs its work on the main thread and returns when it is done, so cts
                // stays set, and a later keystroke can cancel it, until the search ends.
                await Task.Run(async ()  => await DoSearch(cts.Token), cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            // Cleared once the search has ended, so a later empty text does not cancel a finished
            // search and rebuild the list.
            cts = null;
        }
        else
        {
            // Runs only when a search was in progress; with no token the empty text leaves the
            // current list as it is.
            if (string.IsNullOrEmpty(transportedSearchString) && cts != null)
            {
                cts.Cancel();
                await Task.Delay(500);
                UpdateAddressList(false);
                cts = null;
            }
        }
    }

    /// <summary>
    /// Updates the first stored address with the same Id and stops; no match leaves the store
    /// unchanged.
    /// </summary>
    void SetPinnedValue(AddressSearchDescription address, bool isPinned)
    {
        foreach (MileageAddress mileageAdr in DataStructure.mileageAddressList)
        {
            if (mileageAdr.Id == address.Id)
            {
                mileageAdr.Pinned = isPinned;
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds both lists from the stored addresses of this AddressType. With map access the
    /// layout is map row, blank row, then the pinned block with any home address first, then a
    /// blank separator, then unpinned addresses in stored order. With onlySearchCollection set,
    /// only the separator and unpinned rows are left out of SearchResult.
    /// </summary>
    void UpdateAddressList(bool onlySearchCollection)
    {
        // A non-empty list is replaced by a new instance and rebound at the end; an empty one is
        // filled in place, since it is presumed to be the bound instance.
        bool addressSearchResultExist = SearchResult.Any();
        if (addressSearchResultExist)
            SearchResult = new ObservableCollection<AddressSearchDescription>();

        searchCollection.Clear();

        // indexPinned starts after the map row and its blank row when they are present;
        // indexSearchResult marks the top of the pinned block.
        int indexPinned = DataStructure.HaveGoogleMapAccess ? 2 : 0;
        int indexSearchResult = 0;
        bool seperatorIsAdded = false;
        if (DataStructure.HaveGoogleMapAccess)
        {
            // Stored in order P1, home H, P2, the inserts below give map, blank, H, P1, P2,
            // separator: the separator goes in at 2, P1 at 2 pushes it to 3, H at 2 pushes both
            // down, P2 at 4.
            SearchResult.Insert(indexSearchResult++, setLocationFromMap);
            SearchResult.Insert(indexSearchResult++, new AddressSearchDescription(Guid.Empty,string.Empty,string.Empty,false,false,false, false, null, null, null));
        }

        bool indicateAddressIsSelected = false;

        bool homeAddressIsAdded = false;
        foreach (MileageAddress mileageAddress in DataStructure.mileageAddressList)
        {
            string addressName = mileageAddress.GetName(false,false);
            if (mileageAddress.AddressType == AddressType)
            {
                // Only the first home address joins the pinned block, and only with address
                // management enabled; unpinned home addresses otherwise appear nowhere because the
                // else branch skips them.
                if (mileageAddress.Pinned || (mileageAddress.HomeAddress && DataStructure.AddressManagementEnabled && !homeAddressIsAdded)) // Pinned address
                {
                    if (!seperatorIsAdded && !onlySearchCollection)
                    {
                        SearchResult.Insert(indexSearchResult, new AddressSearchDescription(Guid.Empty, string.Empty, string.Empty, false, false, false,false, null, null, null));
                        seperatorIsAdded = true;
                    }

                    // Only the first row whose details equal the address already chosen for this
                    // field is flagged as selected.
                    bool selected = (selectedAddress == mileageAddress.AddressDetails && !indicateAddressIsSelected);
                    if (selected && !indicateAddressIsSelected)
                        indicateAddressIsSelected = true;

                    homeAddressIsAdded = mileageAddress.HomeAddress || homeAddressIsAdded;
                    int targetIndex = mileageAddress.HomeAddress ? indexSearchResult : indexPinned;
                    SearchResult.Insert(targetIndex, new AddressSearchDescription(mileageAddress.Id, addressName, mileageAddress.AddressDetails, mileageAddress.HomeAddress, false, mileageAddress.Pinned, false,mileageAddress.AddressReferenceId,mileageAddress.AddressLocation, mileageAddress.AddressUrl) { AddressIsSelected = selected });
                    // searchCollection receives its own copy without the selection flag, so pin
                    // changes on a displayed row do not reach it through the shared object.
                    searchCollection.Add(new AddressSearchDescription(mileageAddress.Id, addressName, mileageAddress.AddressDetails, mileageAddress.HomeAddress, false, mileageAddress.Pinned,false, mileageAddress.AddressReferenceId, mileageAddress.AddressLocation, mileageAddress.AddressUrl));
                    indexPinned++;
                }
                else
                {
                    if (!mileageAddress.HomeAddress)
                    {
                        if (!onlySearchCollection)
                        {
                            bool selected = (selectedAddress == mileageAddress.AddressDetails && !indicateAddressIsSelected);
                            if (selected && !indicateAddressIsSelected)
                                indicateAddressIsSelected = true;

                            SearchResult.Add(new AddressSearchDescription(mileageAddress.Id, addressName, mileageAddress.AddressDetails, mileageAddress.HomeAddress, false, mileageAddress.Pinned, false,mileageAddress.AddressReferenceId,mileageAddress.AddressLocation, mileageAddress.AddressUrl) { AddressIsSelected = selected });
                        }
                        // Unpinned addresses always go into searchCollection, even when they are
                        // left out of SearchResult.
                        searchCollection.Add(new AddressSearchDescription(mileageAddress.Id, addressName, mileageAddress.AddressDetails, mileageAddress.HomeAddress, false, mileageAddress.Pinned, false,mileageAddress.AddressReferenceId,mileageAddress.AddressLocation, mileageAddress.AddressUrl));
                    }
                }
            }
        }
        // The view is rebound only when the collection was replaced at the top of this method.
        if (listView !=null && addressSearchResultExist)
            listView.ItemsSource = SearchResult;
    }

    /// <summary>
    /// Marks the data as changed so the next OnAppearing rebuilds the list, and refreshes the home
    /// address shown in the burger menu parent.
    /// </summary>
    public void AddressIsChanged(bool isChanged)
    {
        dataIsChanged = isChanged;
        if(burgerMenuItemslayout != null)
            burgerMenuItemslayout.UpdateHomeAddress();
    }

    /// <summary>
    /// Pushes the map page centred on the current coordinate, passing this page, the expense and
    /// any route detail; with a route detail the map page is told to set a via point.
    /// </summary>
    public async Task OpenMapCurrentLocation()
    {
        Navigation.PushAsync(new MapPage(this, expense, routeDetail, DataStructure.GeoLocationCoordinate, null, true) { SetViapointInRouteDetails = routeDetail != null });
    }

    /// <summary>
    /// Needs an AddressDistanceDetails parent; after the via point is set, the next OnAppearing
    /// closes this page.
    /// </summary>
    public async Task SetViapointInDetailRoute(string address, string geoLocation)
    {
        await addressDistanceDetails.SetViaPointWithAddress(address, geoLocation);
        closePage = true;
    }

    /// <summary>
    /// Called with a location picked on the map; dataIsChanged makes the next OnAppearing run
    /// TransportSearchAddress.
    /// </summary>
    public void SetSearchField(string address,string geoLocation)
    {
        transportedSearchString = address;
        transportedGeoLocation = geoLocation;
        dataIsChanged = true;
    }

    /// <summary>
    /// Rows that still carry a place reference are resolved first, filling details, map link and
    /// location from slots 0, 1 and 2 of the details array. The reference is then cleared so it is
    /// not resolved again, and the details page is opened as editable only for rows not marked
    /// FromGoogle.
    /// </summary>
    public async void EditAddress(AddressSearchDescription addressDesc)
    {
        if (!string.IsNullOrEmpty(addressDesc.GoogleReferenceId))
        {
            string[] addressDetails = await GetAddressDetailsFromReferenceId(addressDesc.GoogleReferenceId, CancellationToken.None);
            addressDesc.SearchDetails = addressDetails != null ? addressDetails[0] : string.Empty;

            addressDesc.GoogleReferenceId = string.Empty;
            addressDesc.MapUrl            = addressDetails != null && addressDetails.Count() > 1 ? addressDetails[1] : string.Empty;
            addressDesc.GeoLocation       = addressDetails != null && addressDetails.Count() > 2 ? addressDetails[2] : string.Empty;
        }

        AddressDetails addressDetailPage = new AddressDetails(this, fieldNameTmp, addressDesc, addressDesc.FromGoogle == false);
        await Navigation.PushAsync(addressDetailPage);
    }

    /// <summary>
    /// Lists the type elements of each result of a geocode response, numbered by result. Two
    /// results with types a, b and c give "1. a", "1. b", "2. c" on separate lines. A response
    /// without status OK still shows the alert with the heading only.
    /// </summary>
    async void ShowLocationTypes(string response)
    {
        if (!string.IsNullOrEmpty(response))
        {
            string locDetails = "Location Types:\r\n";
            int index = 1;
            string indexString = "1. ";
            XElement xResponse = XElement.Parse(response);
            if (xResponse.Name.LocalName == "GeocodeResponse")
            {
                XElement xMessage = xResponse.Element("status");
                if (xMessage != null && xMessage.Value == "OK")
                {
                    IEnumerable<XElement> xElements = xResponse.Elements("result").ToList();
                    foreach (XElement xResult in xElements)
                    {
                        IEnumerable<XElement> xValues = xResult.Elements("type");
                        foreach (XElement xValue in xValues)
                        {
                            locDetails += indexString + xValue.Value + "\r\n";
                        }
                        index++;
                        indexString = index.ToString() + ". ";
                    }
                }
            }
            await DisplayAlert("Location Types", locDetails, "Ok");
        }
    }

    /// <summary>
    /// Builds the autocomplete request. The search radius grows with the query length: 1 to 3
    /// characters give 20, 4 or 5 give 50, anything else gives 100, so "abcd" uses 50. Placeholders
    /// 0 to 4 take the query, language, radius, location and place types.
    /// </summary>
    string GetGoogleSearchUrl(string searchToken)
    {
        int radius = 0;
        switch (searchToken.Length)
        {
            case 1:
            case 2:
            case 3:
                radius = 20;
                break;
            case 4:
            case 5:
                radius = 50;
                break;

            default:
                radius = 100;
                break;
        }
        string url = "https://maps.googleapis.com/maps/api/place/autocomplete/xml?input={0}{1}{2}{3}{4}&key="+DataStructure.GoogleApiKey+GeoStructure.GoogleSessionTokenKey;
        string builtUrl = string.Empty;
        string language = "&language="+DataStructure.GetcompanyLanguageNameShort();
        string radiusStr = "&radius=" + radius.ToString();
        string locationStr = "&location=" + DataStructure.GeoLocationCoordinate;
        // AddressType 1 limits suggestions to airports, 3 to train and transit stations; other
        // types add no filter.
        string typesStr = this.AddressType == 1  ? "&types=airport" : this.AddressType == 3 ? "&types=train_station|transit_station" : string.Empty;
        // Without a known coordinate the location parameter is left out, so suggestions are not
        // biased to a position.
        if (string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
            builtUrl = string.Format(url, searchToken, language, radiusStr, string.Empty,typesStr);
        else
            builtUrl = string.Format(url, searchToken, language, radiusStr, locationStr, typesStr);
        return builtUrl;
    }

    /// <summary>
    /// Returns the formatted address of a place details response; null when parsing fails, the root
    /// is not PlaceDetailsResponse or the status is not OK, and empty when the status is OK but the
    /// element is missing.
    /// </summary>
    string GetAddressFromResponse(string response)
    {
        try
        {
            XElement xResponse = XElement.Parse(response);
            if (xResponse.Name.LocalName == "PlaceDetailsResponse")
            {
                XElement xMessage = xResponse.Element("status");
                if (xMessage != null && xMessage.Value == "OK")
                {
                    XElement xPlaceDetailResult = xResponse.Element("result");
                    XElement xPlaceDetailElement = xPlaceDetailResult.Element("formatted_address");
                    if (xPlaceDetailElement != null)
                        return xPlaceDetailElement.Value;
                    else
                        return string.Empty;
                }
                else
                    return null;
            }
            else
                return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as GetAddressFromResponse, reading the place's url element instead.
    /// </summary>
    string GetAddressUrlFromResponse(string response)
    {
        try
        {
            XElement xResponse = XElement.Parse(response);
            if (xResponse.Name.LocalName == "PlaceDetailsResponse")
            {
                XElement xMessage = xResponse.Element("status");
                if (xMessage != null && xMessage.Value == "OK")
                {
                    XElement xPlaceDetailResult = xResponse.Element("result");
                    XElement xPlaceDetailElement = xPlaceDetailResult.Element("url");
                    if (xPlaceDetailElement != null)
                        return xPlaceDetailElement.Value;
                    else
                        return string.Empty;
                }
                else
                    return null;
            }
            else
                return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the location as "lat,lng", for example lat 52.5 and lng 13.4 give "52.5,13.4". A
    /// result without a geometry element throws inside the try and yields null.
    /// </summary>
    string GetGeoLocationFromResponse(string response)
    {
        try
        {
            XElement xResponse = XElement.Parse(response);
            if (xResponse.Name.LocalName == "PlaceDetailsResponse")
            {
                XElement xMessage = xResponse.Element("status");
                if (xMessage != null && xMessage.Value == "OK")
                {
                    XElement xPlaceDetailResult = xResponse.Element("result");
                    XElement xPlaceDetailGeometryElement = xPlaceDetailResult.Element("geometry");
                    XElement xLocationElement = xPlaceDetailGeometryElement.Element("location");
                    if (xLocationElement != null)
                    {
                        string lat = xLocationElement.Element("lat").Value;
                        string lng = xLocationElement.Element("lng").Value;
                        return lat.ToString() + "," + lng.ToString();
                    }
                    else
                        return string.Empty;
                }
                else
                    return null;
            }
            else
                return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches place details for a reference and returns three slots: formatted address, map link
    /// and "lat,lng" location. It returns null for an empty response or any exception; callers test
    /// for null before reading slots.
    /// </summary>
    async Task<string[]> GetAddressDetailsFromReferenceId(string referrence,CancellationToken ct)
    {
        try
        {
            string googleUrl = string.Format("https://maps.googleapis.com/maps/api/place/details/xml?reference={0}&language={1}{2}{3}{4}", referrence, DataStructure.GetcompanyLanguageNameShort(),GeoStructure.GooglePlaceFieldsKey, "&key=" + DataStructure.GoogleApiKey, GeoStructure.GoogleSessionTokenKey);
            string response = await Interface.WebServiceHelper.GoogleServiceRequestAsync(string.Empty, googleUrl, ct);
            if (!string.IsNullOrEmpty(response))
            {
                UserActions.WriteLogAddressDetail();
                string address = GetAddressFromResponse(response);
                string addressUrl = GetAddressUrlFromResponse(response);
                string addressLocation = GetGeoLocationFromResponse(response);
                // A weak result, fewer than three address components, is replaced by the address
                // found for its location when that lookup returns text.
                int addressStrength = GetAddressDetailStrength(response);
                string[] addressDetails = new string[3];
                if (addressStrength > 0)
                    addressDetails[0] = address;
                else
                {
                    string occupant = await GeoStructure.GetCurrentLocationAddress(addressLocation);
                    addressDetails[0] = string.IsNullOrEmpty(occupant) ? address : occupant;
                }
                addressDetails[1] = addressUrl;
                addressDetails[2] = addressLocation;
                return addressDetails;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Rates a details response by its number of address components: under 3 gives 0, 3 or 4 give
    /// 1, 5 or more give 2. Any parse or status failure also gives 0.
    /// </summary>
    int GetAddressDetailStrength(string response)
    {
        try
        {
            XElement xResponse = XElement.Parse(response);
            if (xResponse.Name.LocalName == "PlaceDetailsResponse")
            {
                XElement xMessage = xResponse.Element("status");
                if (xMessage != null && xMessage.Value == "OK")
                {
                    XElement xPlaceDetailResult = xResponse.Element("result");
                    IEnumerable<XElement> xAddressComponents = xPlaceDetailResult.Elements("address_component");
                    int count = xAddressComponents.Count();
                    if (count < 3)
                        return 0;
                    if (count < 5)
                        return 1;
                    else
                        return 2;
                }
                else
                    return 0;
            }
            else
                return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Turns one autocomplete prediction into "description*@*reference", for example "Main St 1,
    /// Town*@*R". With getFromPlaceId, a reference and at most two terms, the resolved formatted
    /// address replaces the description. Elements that are not predictions return an empty string.
    /// </summary>
    async Task<string> GetAddressFromPrediction(string predictionStr,bool getFromPlaceId,CancellationToken ct)
    {
        XElement prediction = XElement.Parse(predictionStr);
        if (prediction.Name.LocalName == "prediction")
        {
            XElement reference = prediction.Element("reference");
            string referenceIdStr = reference != null ? reference.Value : string.Empty;
            if(getFromPlaceId)
            {
                int nodeCount = 0;
                IEnumerable<XElement> terms = prediction.Elements("term");
                foreach (XElement term in terms)
                {
                    nodeCount++;
                }
                if (!string.IsNullOrEmpty(referenceIdStr) && nodeCount <= 2)
                {
                    string[] addressDetails = await GetAddressDetailsFromReferenceId(referenceIdStr,ct);
                    string address = addressDetails != null ? addressDetails[0] : string.Empty;
                    if (!string.IsNullOrEmpty(address))
                        return address + "*@*" + referenceIdStr;
                }
            }
            XElement xAutoCompResultEl = prediction.Element("description");
            if (xAutoCompResultEl != null)
                return xAutoCompResultEl.Value + "*@*" + referenceIdStr;
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the reference part of the first autocomplete result, or empty when that result does
    /// not split into exactly two parts.
    /// </summary>
    async Task<string> GetGoogleReferenceFromAddress(string address, CancellationToken ct)
    {
        List<string> addresses = await GetGoogleResult(address, ct);
        if (addresses.Any())
        {
            string[] separator = { "*@*" };
            string[] strlist = addresses[0].Split(separator, StringSplitOptions.None);
            return strlist.Count() == 2 ? strlist[1] : string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Runs an autocomplete request and returns the "description*@*reference" strings of its
    /// predictions. It returns null, never an empty list, when the service is disabled, the
    /// response is empty or of another kind, the status is not OK, nothing usable came back, or
    /// anything throws.
    /// </summary>
    async Task<List<string>> GetGoogleResult(string searchToken,CancellationToken ct)
    {
        try
        {
            if (!DataStructure.GeoLocationServiceEnabled)
                return null;

            string url = GetGoogleSearchUrl(searchToken);
            string response = await Interface.WebServiceHelper.GoogleServiceRequestAsync(string.Empty, url, ct);
            if (!string.IsNullOrEmpty(response))
            {
                XElement xResponse = XElement.Parse(response);
                if (xResponse.Name.LocalName == "AutocompletionResponse")
                {
                    UserActions.WriteLogAutoCompleteNoSave();
                    XElement xMessage = xResponse.Element("status");
                    if (xMessage != null && xMessage.Value == "OK")
                    {
                        // All children are walked, including status; GetAddressFromPrediction
                        // returns empty for non-prediction elements, so they are dropped.
                        IEnumerable<XElement> xAutoCompResults = xResponse.Elements();
                        List<string> addressResult = new List<string>();
                        foreach (XElement xAutoCompResult in xAutoCompResults)
                        {
                            // false avoids one details request per prediction during typing.
                            string addrResult = await GetAddressFromPrediction(xAutoCompResult.ToString(), false,ct);
                            if (!string.IsNullOrEmpty(addrResult))
                                addressResult.Add(addrResult);
                        }
                        return addressResult.Any() ? addressResult : null;
                    }
                    return null;
                }
                else
                    return null;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is case-insensitive: the query is lowercased and stored headers and details are
    /// lowercased before the substring test. The list is built on the main thread, online
    /// suggestions first, then stored matches, then a single typed row when nothing matched.
    /// </summary>
    async Task DoSearch(CancellationToken ct)
    {
        var searchToken = string.IsNullOrEmpty(searchBar.Text) ? string.Empty : searchBar.Text.ToLower();
        if (string.IsNullOrEmpty(searchToken))
            UpdateAddressList(false);
        else
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                SearchResult = new ObservableCollection<AddressSearchDescription>();
                List<AddressSearchDescription> addressDescCollection = new List<AddressSearchDescription>();
                // Online suggestions are requested only for more than two characters and when a
                // connection is available.
                IList<string> addressResult = searchBar.Text.Length > 2 && DataStructure.IsConnected ? await GetGoogleResult(searchToken,ct) : null;
                // A newer keystroke cancelled this search and builds its own list.
                if (ct.IsCancellationRequested)
                    return;
                addressDescCollection = this.searchCollection.Where(s => s.SearchDetails.ToLower().Contains(searchToken) || s.SearchHeader.ToLower().Contains(searchToken)).ToList();
                if (addressResult != null)
                {
                    foreach (string address in addressResult)
                    {
                        string[] separator = { "*@*" };
                        string[] strlist = address.Split(separator, StringSplitOptions.None);
                        if (strlist.Count() == 2)
                        {
                            // The description is passed in the same semicolon shape the
                            // dynamic-field branch stores, with an empty first part and false
                            // last, and the name and details are read back from the resulting
                            // address.
                            MileageAddress googleAddress = new MileageAddress(";" + strlist[0] + ";false");
                            SearchResult.Add(new AddressSearchDescription(Guid.NewGuid(), googleAddress.AddressName, googleAddress.AddressDetails, false, true, false, true, strlist[1],null,null));
                        }
                    }
                }
                foreach (AddressSearchDescription adressDesc in addressDescCollection)
                    SearchResult.Add(new AddressSearchDescription(adressDesc.Id, adressDesc.SearchHeader, adressDesc.SearchDetails, adressDesc.HomeAddress, false, adressDesc.Pinned, false,null,null,null));
                if (!SearchResult.Any())
                {
                    // Nothing matched, so the typed text itself becomes a row; its id is created
                    // once and reused on later keystrokes.
                    if (typedId == Guid.Empty)
                    {
                        typedId = Guid.NewGuid();
                        typedPin = false;
                    }

                    string typedString = searchBar.Text;
                    // The header is the text up to the first carriage return, else the first
                    // comma, else the first line feed: "Office, Main St" gives header "Office"
                    // with the full text as details. A separator at position 0 leaves the whole
                    // text as header.
                    int searchSplitIndex = typedString.IndexOf("\r");
                    if (searchSplitIndex < 0)
                        searchSplitIndex = typedString.IndexOf(",");
                    if(searchSplitIndex<0)
                        searchSplitIndex = typedString.IndexOf("\n");

                    string headerStr = searchSplitIndex > 0 ? typedString.Substring(0, searchSplitIndex) : typedString;
                    SearchResult.Add(new AddressSearchDescription(typedId, headerStr, searchBar.Text, false, true, typedPin, false,null, null, null));
                }
                else
                {
                    typedId = Guid.Empty;
                    typedPin = false;
                }
                listView.ItemsSource = SearchResult;
                addressDescCollection.Clear();
            });
        }
    }

    /// <summary>
    /// Removes unpinned entries from searchCollection in place: the loop runs once per original
    /// entry and advances past pinned ones only. [A pinned, B, C pinned] becomes [A, C]. Nothing is
    /// saved or rebuilt when every entry was pinned.
    /// </summary>
    public async Task DeleteAllAddress()
    {
        int addressCount = searchCollection.Count();
        bool needToSave = false;
        int indexSearchItem = 0;
        for (int index = 0; index < addressCount; index++)
        {
            if (!searchCollection[indexSearchItem].Pinned)
            {
                needToSave = true;
                searchCollection.RemoveAt(indexSearchItem);
            }
            else
                indexSearchItem++;
        }
        if (needToSave)
        {
            await DataStructure.SaveAddressSearchList(searchCollection);
            UpdateAddressList(false);
        }
    }

    /// <summary>
    /// Resolves a row that still has a place reference, then stores it as a new home address with a
    /// fresh id. The reference was cleared above, so the stored home address never carries one. The
    /// list and the burger menu parent are refreshed afterwards.
    /// </summary>
    public async Task SetAsHomeAddress(AddressSearchDescription valueSelected)
    {
        if (!string.IsNullOrEmpty(valueSelected.GoogleReferenceId))
        {
            string[] addressDetails = await GetAddressDetailsFromReferenceId(valueSelected.GoogleReferenceId, CancellationToken.None);
            valueSelected.SearchDetails = addressDetails != null ? addressDetails[0] : string.Empty;

            valueSelected.GoogleReferenceId = string.Empty;
            valueSelected.MapUrl = addressDetails != null && addressDetails.Count() > 1 ? addressDetails[1] : string.Empty;
            valueSelected.GeoLocation = addressDetails != null && addressDetails.Count() > 2 ? addressDetails[2] : string.Empty;
        }

        await DataStructure.AddHomeAddress(new MileageAddress(valueSelected.SearchHeader, valueSelected.SearchDetails, true, Guid.NewGuid(), false, 0) { AddressReferenceId = valueSelected.GoogleReferenceId,AddressLocation=valueSelected.GeoLocation});
        UpdateAddressList(false);
        if (burgerMenuItemslayout != null)
            burgerMenuItemslayout.UpdateHomeAddress();
    }

    /// <summary>
    /// Removes the row from SearchResult and searchCollection by Id, and the stored address by
    /// matching name, details and home flag. Saving, clearing the search text and rebuilding happen
    /// only when a stored match exists. Rows absent from SearchResult change nothing.
    /// </summary>
    public async Task DeleteAddress(AddressSearchDescription addressDesc)
    {
        bool foundItem = false;
        int index = 0;
        foreach (AddressSearchDescription sDesc in SearchResult)
        {
            if (sDesc.Id == addressDesc.Id)
            {
                foundItem = true;
                break;
            }
            index ++;
        }

        if (foundItem)
        {
            SearchResult.RemoveAt(index);
            foundItem = false;
            index     = 0;
            foreach (AddressSearchDescription sDesc in searchCollection)
            {
                if (sDesc.Id == addressDesc.Id)
                {
                    foundItem = true;
                    break;
                }
                index++;
            }
            if (foundItem)
                searchCollection.RemoveAt(index);

            foundItem = false;
            index = 0;
            foreach (MileageAddress mileageAddress in DataStructure.mileageAddressList)
            {
                if (addressDesc.SearchHeader == mileageAddress.AddressName &&
                    addressDesc.SearchDetails == mileageAddress.AddressDetails && 
                    addressDesc.HomeAddress == mileageAddress.HomeAddress)
                {
                    foundItem = true;
                    break;
                }
                index++;
            }

            if (foundItem)
            {
                DataStructure.mileageAddressList.RemoveAt(index);
                await DataStructure.SaveAddressFileAsync();
                if (!string.IsNullOrEmpty(searchBar.Text))
                    searchBar.Text = string.Empty;
                UpdateAddressList(false);
                if(burgerMenuItemslayout != null)
                    burgerMenuItemslayout.UpdateHomeAddress();
            }

            // A blank row left at index 2 with more than three rows is removed, so no separator
            // sits there with nothing pinned before it.
            if (SearchResult.Count() > 3 && 
                string.IsNullOrEmpty(SearchResult[2].SearchHeader) &&
                string.IsNullOrEmpty(SearchResult[2].SearchDetails) && 
                SearchResult[2].Id == Guid.Empty)
            {
                SearchResult.RemoveAt(2);
            }
        }
    }

    /// <summary>
    /// While searching, an online suggestion is pinned by storing it as a new pinned address at the
    /// top. With no search text, the row moves to index 1 (0 when no other row is left), with a
    /// separator added when none of the entries there is pinned.
    /// </summary>
    public async Task PinAddress(AddressSearchDescription searchDesc)
    {
        // Rows not shown in SearchResult are ignored; searchCollection may not hold the row, which
        // GetCollectionIndex reports as -1.
        int indexSearchResult = SearchResult.IndexOf(searchDesc);
        int indexCollection = GetCollectionIndex(searchDesc.Id);

        if (indexSearchResult >= 0)
        {
            if (!string.IsNullOrEmpty(searchBar.Text))
            {
                // The suggestion is stored with a fresh id; the formatted address and location
                // fall back to the row's own values when the lookup gives none, and the reference
                // is stored empty.
                if (!string.IsNullOrEmpty(searchDesc.GoogleReferenceId) || searchDesc.FromGoogle)
                {
                    string[] addressDetails = await GetAddressDetailsFromReferenceId(searchDesc.GoogleReferenceId, CancellationToken.None);
                    string address = addressDetails != null && !string.IsNullOrEmpty(addressDetails[0]) ? addressDetails[0] : searchDesc.SearchDetails;
                    string googleReference = string.Empty;
                    string googleUrl       = addressDetails != null && addressDetails.Count() > 1 ? addressDetails[1] : string.Empty;
                    string geoLocation     = addressDetails != null && addressDetails.Count() > 2 && !string.IsNullOrEmpty(addressDetails[2]) ? addressDetails[2]: searchDesc.GeoLocation;

                    MileageAddress tmpNewAddress   = new MileageAddress(searchDesc.SearchHeader, string.IsNullOrEmpty(address) ? searchDesc.SearchDetails : address, false, Guid.NewGuid(), true, 0);
                    tmpNewAddress.AddressReferenceId = googleReference;
                    tmpNewAddress.AddressUrl         = googleUrl;
                    tmpNewAddress.AddressLocation    = geoLocation;
                    DataStructure.mileageAddressList.Insert(0, tmpNewAddress);
                }
            }
            // Without search text the row moves up; with no map row, [X, Y] pinning Y gives [X, Y,
            // blank]: Y is removed, a blank is added at 1 and Y is inserted before it.
            if (string.IsNullOrEmpty(searchBar.Text))
            {
                SearchResult.RemoveAt(indexSearchResult);
                int indexPinned = Math.Min(1, SearchResult.Count());
                if (SearchResult.Count() <= 1 || !SearchResult[1].Pinned)
                    SearchResult.Insert(indexPinned, new AddressSearchDescription(Guid.Empty, string.Empty, string.Empty, false, false, false, false, null,null,null));
                SearchResult.Insert(indexPinned, searchDesc);
                SearchResult[indexPinned].Pinned = true;
            }
            else
            {
                SearchResult[indexSearchResult].Pinned = true;
                // Marks the typed row as pinned so SetAddressForFavorite stores it pinned when it
                // is later tapped.
                if (searchDesc.Id == this.typedId)
                    typedPin = true;
            }

            if (indexCollection >= 0)
                searchCollection[indexCollection].Pinned = true;
            SetPinnedValue(searchDesc, true);
        }
    }

    /// <summary>
    /// Stores the row as a new unpinned address at the front of the stored list and inserts a copy
    /// after the leading pinned, map and blank rows of both lists. The label row for the current
    /// location cannot be saved and shows an error instead.
    /// </summary>
    public async Task SaveAddressAsNew(AddressSearchDescription searchDesc)
    {
        if (searchDesc.SearchHeader == DalrodexResources.AddressPage_MyLocationLabel)
        {
            await DisplayAlert(DalrodexResources.AddressPage_PageTitle, DalrodexResources.AddressPage_CannotSaveLocation_Err, DalrodexResources.Message_OK);
        }
        else
        {
            MileageAddress tmpNewAddress = new MileageAddress(searchDesc.SearchHeader, searchDesc.SearchDetails, false, Guid.NewGuid(), false, 0);


            // Spaces become '+', commas are dropped, then the result is escaped: "Main St 1, Town"
            // becomes "Main+St+1+Town" and then "Main%2BSt%2B1%2BTown".
            string mapUrl = searchDesc.SearchDetails.Replace(" ", "+");
            mapUrl = mapUrl.Replace(",", "");
            mapUrl = Uri.EscapeDataString(mapUrl);
            tmpNewAddress.AddressReferenceId = string.Empty;
            tmpNewAddress.AddressUrl = "https://www.google.com/maps/place/" + mapUrl;
            tmpNewAddress.AddressLocation = searchDesc.GeoLocation;

            DataStructure.mileageAddressList.Insert(0, tmpNewAddress);

            int index = 0;
            // The loop stops at the first unpinned row that is neither the map row nor a blank
            // row; if none exists, index equals the count and the copy is appended.
            foreach (AddressSearchDescription searchItem in searchCollection)
            {
                if (!searchItem.Pinned && searchItem.Id != currentLocationId && searchItem.Id != Guid.Empty)
                    break;
                index++;
            }
            if(index <= searchCollection.Count())
                searchCollection.Insert(index, new AddressSearchDescription(tmpNewAddress.Id, tmpNewAddress.AddressName, tmpNewAddress.AddressDetails, false, false, false, false, tmpNewAddress.AddressReferenceId,tmpNewAddress.AddressLocation, tmpNewAddress.AddressUrl));

            index = 0;
            foreach (AddressSearchDescription searchItem in SearchResult)
            {
                if (!searchItem.Pinned && searchItem.Id != currentLocationId && searchItem.Id != Guid.Empty)
                    break;
                index++;
            }
            if(index <= SearchResult.Count())
                SearchResult.Insert(index, new AddressSearchDescription(tmpNewAddress.Id, tmpNewAddress.AddressName, tmpNewAddress.AddressDetails, false, false, false, false, tmpNewAddress.AddressReferenceId,tmpNewAddress.AddressLocation, tmpNewAddress.AddressUrl));
            await DataStructure.SaveAddressSearchList(searchCollection);
        }
    }

    /// <summary>
    /// Position of the first entry in searchCollection with the given id, or -1 when none matches.
    /// </summary>
    int GetCollectionIndex(Guid id)
    {
        int index = 0;
        foreach (AddressSearchDescription searchItem in searchCollection)
        {
            if (searchItem.Id == id)
                return index;
            index++;
        }
        return -1;
    }

    /// <summary>
    /// Looks for the first blank row, whose header and details are both empty. When it is at index
    /// 2 the row is only marked unpinned and the blank removed; otherwise the row moves to that
    /// index. [P1, blank, A] unpinning P1 gives [blank, P1, A]. Only searchCollection is saved; the
    /// stored list is not touched here.
    /// </summary>
    public async Task UnPinAddress(AddressSearchDescription searchDesc)
    {
        int indexSearchResult = SearchResult.IndexOf(searchDesc);
        int indexCollection = GetCollectionIndex(searchDesc.Id);

        if (indexSearchResult >= 0)
        {
            int index = -1;
            bool foundIndex = false;
            foreach (AddressSearchDescription searchItem in SearchResult)
            {
                index++;
                if (string.IsNullOrEmpty(searchItem.SearchHeader) && string.IsNullOrEmpty(searchItem.SearchDetails))
                {
                    foundIndex = true;
                    break;
                }
            }
            if (foundIndex)
            {
                if (searchDesc.Id == typedId)
                    typedPin = false;
                if (index == 2)
                {
                    SearchResult[indexSearchResult].Pinned = false;
                    SearchResult.RemoveAt(index);
                }
                else
                {
                    // Removing first shifts a blank row below the removed row up by one, so the
                    // row lands just after it.
                    SearchResult.RemoveAt(indexSearchResult);
                    SearchResult.Insert(index, searchDesc);
                    SearchResult[index].Pinned = false;
                }

                if (indexCollection >= 0)
                    searchCollection[indexCollection].Pinned = false;
                await DataStructure.SaveAddressSearchList(searchCollection);
            }
        }
    }

    /// <summary>
    /// Shows the address picked on the map as the only row and delivers it at once. Setting the
    /// search text first does not start a search because transportedSearchString is still set.
    /// Without a menu or document page parent it is stored and written into the expense, and the
    /// transported values are cleared. The page closes after 500 ms.
    /// </summary>
    async Task TransportSearchAddress()
    {
        if (!string.IsNullOrEmpty(transportedSearchString))
        {
            searchBar.Text = transportedSearchString;
            SearchResult = new ObservableCollection<AddressSearchDescription>();
            MileageAddress googleAddress = new MileageAddress(";" + transportedSearchString + ";false");
            AddressSearchDescription valueSelectedAddress = new AddressSearchDescription(Guid.NewGuid(), googleAddress.AddressName, googleAddress.AddressDetails, false, true, false, true, null, transportedGeoLocation, null);
            SearchResult.Add(valueSelectedAddress);
            listView.ItemsSource = SearchResult;
            if (burgerMenuItemslayout != null)
                await burgerMenuItemslayout.SetAddressFromLookupPage(valueSelectedAddress);
            else if (documentPage != null)
                documentPage.SetAddressFromLookupPage(valueSelectedAddress);
            else
            {
                await SetAddressForFavorite(valueSelectedAddress);
                InsertAddressSelectedInDocument(valueSelectedAddress);
                transportedSearchString = string.Empty;
                transportedGeoLocation = string.Empty;
            }
            await ClosePage(500);
        }
    }

    /// <summary>
    /// Stored addresses are shown only when their type equals this value; 1 and 3 also pick the
    /// autocomplete place types, and SetAddressForFavorite stamps it on new addresses.
    /// </summary>
    public int AddressType { get; set; } = 0;
    /// <summary>
    /// Read by listView_ItemTapped to choose between pin toggling and selection.
    /// </summary>
    bool InEditMode { get; set; } = false;

    /// <summary>
    /// Pins the stored address with the row's id; when no unpinned stored address has that id,
    /// First throws and the catch leaves everything unchanged.
    /// </summary>
    void AddItemToShortcutList(AddressSearchDescription searchItem)
    {
        try
        {
            MileageAddress addressItem = DataStructure.mileageAddressList.First(x => x.Pinned == false && x.Id == searchItem.Id);
            if (addressItem != null)
                addressItem.Pinned = true;
        }
        catch { }
    }

    void RemoveItemToShortcutList(AddressSearchDescription searchItem)
    {
        // A row pinned only in the list has no stored match and changes nothing.
        MileageAddress addressItem = DataStructure.mileageAddressList.FirstOrDefault(x => x.Pinned == true && x.Id == searchItem.Id);
        if (addressItem != null)
            addressItem.Pinned = false;
    }

    /// <summary>
    /// Acts only on rows currently shown, flips the stored pin by id according to the row's current
    /// state, then rebuilds the list so the row moves between the pinned and unpinned blocks.
    /// </summary>
    public async Task FavoriteToggled(AddressSearchDescription searchItem)
    {
        if (SearchResult.Contains(searchItem))
        {
            if (searchItem.Pinned)
                RemoveItemToShortcutList(searchItem);
            else
                AddItemToShortcutList(searchItem);
            UpdateAddressList(false);
        }
    }

    /// <summary>
    /// Optional delay in milliseconds before popping, letting the page stay visible briefly after
    /// an address is delivered.
    /// </summary>
    async Task ClosePage(double delayTimeMiliseconds = 0)
    {
        if (delayTimeMiliseconds > 0)
            await Task.Delay(TimeSpan.FromMilliseconds(delayTimeMiliseconds));
        await Navigation.PopAsync();
    }
    /// <summary>
    /// A new session token is made on each appearance and used in the autocomplete and details
    /// requests. The page then either closes, delivers an address from the map, or rebuilds after a
    /// change; the first appearance never rebuilds.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        GeoStructure.GenerateNewGoogleSessionToken();
        if (closePage)
            ClosePage(100);
        else
        { 
            if (!string.IsNullOrEmpty(transportedSearchString) && dataIsChanged)
                TransportSearchAddress();
            else if (!firstStartup && dataIsChanged)
            {
                // Both lists are emptied in place so the bound instance stays; the first
                // UpdateAddressList then fills it with pinned rows, and the second, finding it
                // non-empty, builds a fresh full list and rebinds the view.
                int searchCount = SearchResult.Count();
                for (int index = 0; index < searchCount; index++)
                    SearchResult.RemoveAt(0);
                searchCount = searchCollection.Count();
                for (int index = 0; index < searchCount; index++)
                    searchCollection.RemoveAt(0);
                UpdateAddressList(true);
                searchBar.Text = string.Empty;
                UpdateAddressList(false);   
            }
        }
        // Reset on every appearance, so each change triggers only one rebuild or delivery.
        dataIsChanged = false;
        firstStartup = false;
    }
    /// <summary>
    /// Saves the stored addresses and the activity log each time the page leaves the screen.
    /// </summary>
    protected override async void OnDisappearing()
    {
        DataStructure.SaveAddressFileAsync();
        UserActions.SaveLogGoogleActivities();
        base.OnDisappearing();
    }
}
