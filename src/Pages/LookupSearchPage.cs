/*
 * Shows a searchable, paged list of lookup codes for one document field, writes the tapped code
 * back into the element that opened the page, and keeps a block of pinned shortcut values above
 * the ordinary entries. The constructor turns each [code, description] pair into one "code *-*
 * description" string in searchCollection, and UpdateSearchList builds the first view from it:
 * pinned rows, a separator row, the current value, then up to a page of entries. Scrolling to the
 * last row pages in twenty more through UpdateSearchListAdd, and typing in the search bar rebuilds
 * the list from a filtered copy. The public async methods edit the bound SearchResult rows and are
 * reachable from the list cells, which receive this page. Pinned values live in pinnedList, are
 * stored through DataStructure and are saved through the expense when the page disappears.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;
using System.Collections.ObjectModel;

namespace ZennoRa.Pages
{
    public class LookupSearchPage : ContentPage
    {
        /// <summary>
        /// Guard so that only one paging pass is started while the last row is on screen; set in
        /// LookupSearchList_ItemAppearing and cleared at the end of UpdateSearchListAdd.
        /// </summary>
        bool updatingList = false;
        DocumentPageTopBar pageTopBar;
        ListView lookupSearchList;
        string lookupTitleCaption;
        DocumentPageTemplate documentPageContent;
        ActionListPageBar listActionBar;
        DoneSearchBar searchBar;
        bool firstStartup = true;
        /// <summary>
        /// Code of the value the field holds when the page opens, shown as the focus row and
        /// compared with pinned headers to mark the current one.
        /// </summary>
        string valueSelectedCode = string.Empty;
        string valueSelectedDescription = string.Empty;
        Expense expenseTmp = null;
        string fieldNameTmp = null;
        string relatedFieldValueTmp = null;
        /// <summary>
        /// Index of the next source entry to page in; it counts source entries passed, plus one for
        /// the focus row, not rows shown.
        /// </summary>
        int searchCounter = 0;
        /// <summary>
        /// Page size for both the first fill and each paging pass.
        /// </summary>
        const int numberOfSearchItemsPrSearch = 20;
        bool AnyLookupHaveIcon = false;
        /// <summary>
        /// One "code *-* description" string per lookup pair; the full, unfiltered source.
        /// </summary>
        List<string> searchCollection;
        /// <summary>
        /// Copy of the rows produced by the first UpdateSearchList call.
        /// </summary>
        List<SearchDescription> searchCollectionStart = new List<SearchDescription>();
        /// <summary>
        /// Entries of searchCollection that match the current search text; paging reads from it
        /// while the search bar holds text.
        /// </summary>
        List<string> searchResultList = new List<string>();
        /// <summary>
        /// Last row added; when the list shows a row with the same header, the next page is loaded.
        /// </summary>
        SearchDescription lastSearchDescription = null;
        SearchDescription focusSearchDescription = null;
        /// <summary>
        /// Page-side copy of the pinned values, reloaded from DataStructure by GetPinnedValues and
        /// changed by taps in edit mode and by the shortcut helpers.
        /// </summary>
        List<SearchDescription> pinnedList = new List<SearchDescription>();
        /// <summary>
        /// Bound as the ListView's ItemsSource. Code that replaces this collection must also reset
        /// ItemsSource, as searchBar_TextChanged and AddPinToSearchResult do, or the list keeps
        /// showing the old one.
        /// </summary>
        public ObservableCollection<SearchDescription> SearchResult = new ObservableCollection<SearchDescription>();



        public LookupSearchPage(object documentElement, IList<string[]> collection, Expense expense, string fieldName, string relatedFieldValue, string propertyCaption, bool haveLookupIcon)
        {
            Shell.SetNavBarIsVisible(this, false);
            this.AnyLookupHaveIcon = haveLookupIcon;
            // A DocumentPageElement supplies the current value and receives the chosen code; a
            // CodeFieldElement only receives it. The currency field of an expense keeps its value
            // in CurrencyCode rather than Value.
            if (documentElement is DocumentPageElement element)
            {
                DocumentElement = element;
                valueSelectedCode = fieldName == "CURRENCY" && expense.IsExpense ? this.DocumentElement.CurrencyCode : this.DocumentElement.Value;
            }
            else if (documentElement is CodeFieldElement fieldElement)
            {
                TimeAndLocationPicker = fieldElement;
            }


            BackgroundColor = Colors.White;
            lookupTitleCaption = propertyCaption;
            InitializeLookupSearchPage();
            SetupLookupSearchPage();

            // Runs after the UI is built; the cell template reads fieldNameTmp and
            // relatedFieldValueTmp only when a cell is created, so assigning them further down is
            // still in time.
            searchCollection = new List<string>();
            SetActiveSelectionValues(collection);
            var index = 0;
            if (collection != null)
            {
                foreach ( var collectionItem in collection)
                {
                    // For the currency field the first pair of the collection is left out, so a
                    // collection of ten pairs gives nine entries.
                    if (index != 0 || fieldName != "CURRENCY")
                    searchCollection.Add(collectionItem[0] + " *-* " + collectionItem[1]);
                    index++;
                }
            }

            // Must be stored before UpdateSearchList, which reads the expense's RegistrationType
            // for every row it creates.
            expenseTmp = expense;
            fieldNameTmp = fieldName;
            relatedFieldValueTmp = relatedFieldValue;
            UpdateSearchList();

            Content = documentPageContent;
        }

        CodeFieldElement TimeAndLocationPicker { get; set; }
        DocumentPageElement DocumentElement { get; set; }

        /// <summary>
        /// Looks up the description that belongs to valueSelectedCode by exact match on the first
        /// element of each pair; the first match wins, and with no match the description stays
        /// empty.
        /// </summary>
        void SetActiveSelectionValues(IList<string[]> collection)
        {
            if (!string.IsNullOrEmpty(valueSelectedCode)) 
            { 
                foreach (var item in collection) 
                { 
                    if (item[0] == valueSelectedCode) 
                    { 
                        valueSelectedDescription = item[1];
                        break; 
                    } 
                } 
            }
        }

        /// <summary>
        /// Replaces pinnedList with a fresh list from DataStructure for this field and filter; a
        /// null result leaves it empty.
        /// </summary>
        void GetPinnedValues()
        {
            var validPinnedValues = DataStructure.GetPinnedValues(fieldNameTmp, relatedFieldValueTmp);
            pinnedList.Clear();
            if (validPinnedValues != null)
            {
                pinnedList = validPinnedValues.ToList();
            }
        }

        /// <summary>
        /// Returns the code part of an entry: "EUR *-* Euro" gives "EUR". A string without the
        /// separator, or with it twice, splits into other than two parts and gives an empty string.
        /// </summary>
        string GetCodeFromSearchCollection(string searchItem)
        {
            var item_parts = searchItem.Split(new string[] { " *-* " }, StringSplitOptions.None);
            if (item_parts != null && item_parts.Count() == 2)
            {
                return item_parts[0];
            }
            return string.Empty;
        }

        /// <summary>
        /// Rebuilds SearchResult in place from the full searchCollection, whatever the search bar
        /// holds. Pinned values are checked against the collection through DataStructure before
        /// they are read, so pinnedList reflects that check.
        /// </summary>
        void UpdateSearchList()
        {
            SearchResult.Clear();
            searchCounter = 0;
            bool pinedValueIsCurrent = false;
            DataStructure.ValidatePinnedValues(fieldNameTmp, relatedFieldValueTmp, searchCollection);
            GetPinnedValues();

            bool pinnedListHasValues = false;

            if (pinnedList.Any())
            {
                foreach (var searchItem in pinnedList)
                {
                    // A pinned row is marked current when its header equals the opening value;
                    // pinedValueIsCurrent then keeps the separate focus row from being added
                    // below.
                    var isCurrent = searchItem.SearchHeader == valueSelectedCode;
                    pinedValueIsCurrent |= isCurrent;
                    SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, searchItem.SearchHeader, searchItem.SearchDetails, fieldNameTmp, relatedFieldValueTmp, true, true, isCurrent));
                    pinnedListHasValues = true;
                }

            }

            if (pinnedListHasValues)
            {
                // The last pinned row loses its underline and is followed by a separator row built
                // with empty header and details.
                SearchResult.Last().UnderLineIsVisible = false;
                SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, String.Empty, String.Empty, "", false));
            }

            bool isFirstValue = true;
            // Starts at 20 and, once the focus row has been added, rises by one on each later
            // pass, just as searchCounter does. Before that the loop stops after 20 source
            // entries; after it the gap between the two stays fixed.
            int SearchMaxItems = numberOfSearchItemsPrSearch;
            foreach (var searchItem in searchCollection)
            {
                if (!isFirstValue)
                    SearchMaxItems++;

                // The focus row is added on the first pass whose entry does not start with the
                // None value, so it lands just after a leading None entry and above all other
                // entries.
                if (isFirstValue && !pinedValueIsCurrent)
                {
                    if (!string.IsNullOrEmpty(valueSelectedCode) && !searchItem.StartsWith(DalrodexResources.NoneValue + " *-* "))
                    {
                        focusSearchDescription = new SearchDescription(expenseTmp.RegistrationType, valueSelectedCode, valueSelectedDescription, fieldNameTmp, relatedFieldValueTmp, false, false, true);

                        SearchResult.Add(focusSearchDescription);
                        searchCounter++;
                        lastSearchDescription = focusSearchDescription;
                        isFirstValue = false;
                    }
                }

                if (searchCounter >= SearchMaxItems) break;

                var IsSearchItemPinned = DataStructure.IsValuePinned(fieldNameTmp, relatedFieldValueTmp, searchItem);
                // Pinned entries are already listed above the separator, and the entry matching
                // the opening value is already the focus row, so both are skipped here; the
                // counter still advances for them.
                if (!IsSearchItemPinned && searchItem != (valueSelectedCode + " *-* " + valueSelectedDescription))
                {
                    var nextSearchItem = new SearchDescription(expenseTmp.RegistrationType, searchItem, fieldNameTmp, relatedFieldValueTmp, IsSearchItemPinned, false);
                    SearchResult.Add(nextSearchItem);
                    lastSearchDescription = nextSearchItem;
                }
                searchCounter++;
            }

            // Only the first build saves a copy of the rows and scrolls the focus row into the
            // centre of the list.
            if (firstStartup)
            {
                searchCollectionStart = SearchResult.ToList();
                firstStartup = false;
                if (focusSearchDescription != null)
                {
                    lookupSearchList.ScrollTo(focusSearchDescription, ScrollToPosition.Center, true);
                    }
            }


        }

        async Task UpdateSearchListAdd()
        {
            // Check of searchCounter næste ikke er større end der er data til i søgningen
            var maxItems = String.IsNullOrEmpty(searchBar.Text) ? searchCollection.Count() - 1 : searchResultList.Count() - 1;

            // maxItems is the last index of the active source, so a source of 20 entries or fewer,
            // already covered by the first fill, is never paged. Example with 45 entries and
            // searchCounter at 20: indices 20 to 39 are added, then on the next pass 40 to 44
            // before the counter passes 44.
            if (maxItems >= numberOfSearchItemsPrSearch)
            {
                for (var i = 0; i < numberOfSearchItemsPrSearch; i++)
                {
                    if (searchCounter > maxItems) break;
                    var searchItem = String.IsNullOrEmpty(searchBar.Text) ? searchCollection[searchCounter] : searchResultList[searchCounter];
                    var IsSearchItemPinned = DataStructure.IsValuePinned(fieldNameTmp, relatedFieldValueTmp, searchItem);
                    if (!IsSearchItemPinned)
                    {
                        var nextSearchItem = new SearchDescription(expenseTmp.RegistrationType, searchItem, fieldNameTmp, relatedFieldValueTmp, IsSearchItemPinned, false);
                        SearchResult.Add(nextSearchItem);
                        lastSearchDescription = nextSearchItem;
                    }

                    searchCounter++;
                }
            }

            // Cleared in every case, including when no page was added, so a later appearance of
            // the last row can start paging again.
            updatingList = false;
        }

        /// <summary>
        /// Writes pinnedList flags back to DataStructure: a pinned entry not yet stored there is
        /// marked as a shortcut and stored, and an unpinned shortcut entry is deleted.
        /// </summary>
        void UpdateFavoriteSelection()
        {
            foreach (var pinnedItemItem in pinnedList)
            {
                if (pinnedItemItem.IsPinned == true && !DataStructure.IsValuePinned(fieldNameTmp, relatedFieldValueTmp, pinnedItemItem))
                {
                    pinnedItemItem.IsShortcutItem = true;
                    DataStructure.AddPinnedValue(fieldNameTmp, relatedFieldValueTmp, pinnedItemItem);
                }
                else
                {
                    if (pinnedItemItem.IsPinned == false && pinnedItemItem.IsShortcutItem == true)
                        DataStructure.DeletePinnedValue(fieldNameTmp, relatedFieldValueTmp, pinnedItemItem);
                }
            }
        }

        void InitializeLookupSearchPage()
        {
            InEditMode = false;

            pageTopBar = new DocumentPageTopBar(lookupTitleCaption)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
            };

            // Cancel refreshes the document element's field, when there is one, before leaving
            // without a selection.
            pageTopBar.LeftButtonAction = async () =>
            {
                if (DocumentElement is not null)
                {
                    DocumentElement?.UpdateField();
                }
                await Navigation.PopAsync(true);
            };
            pageTopBar.RightButtonAction = async () =>
            {
            };

            // Each cell gets this page along with the field name, filter and icon flag, so it can
            // call the public methods below.
            lookupSearchList = new ListView
            {
                ItemTemplate = new DataTemplate(() => new LookupSearchCell(fieldNameTmp, relatedFieldValueTmp, this, true, AnyLookupHaveIcon)),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = SearchResult
            };
            // Both handlers, and the search bar's one below, are detached again in the finalizer.
            lookupSearchList.ItemTapped += LookupSearchList_ItemTapped;
            lookupSearchList.ItemAppearing += LookupSearchList_ItemAppearing;


            searchBar = new DoneSearchBar();
            searchBar.TextChanged += searchBar_TextChanged;

            // Only on iOS is the body shortened: by the search bar height less 10 on notched
            // phones and by 20 on others.
            var topMargin = 0.0;
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                topMargin = App.IsNotchPhone ? searchBar.HeightRequest - 10.0 : 20.0;
            }
            var bodyStackLayout = new StackLayout
            {
                Margin = new Thickness(0, 0, 0, 0),
                HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - topMargin,
                Spacing = 0.0,
                VerticalOptions = LayoutOptions.Start
            };

            listActionBar = new ActionListPageBar(false);
            listActionBar.AddListBarAction2(searchBar);
            bodyStackLayout.Children.Add(listActionBar);
            bodyStackLayout.Children.Add(lookupSearchList);
            documentPageContent = new DocumentPageTemplate(pageTopBar, bodyStackLayout, false, true);
        }

        /// <summary>
        /// Paging starts when the row that appears has the same header as the last row added, and
        /// only if no pass is already running; the call is not awaited.
        /// </summary>
        private void LookupSearchList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var currentItem = (SearchDescription)e.Item;
            if (lastSearchDescription != null && currentItem.SearchHeader == lastSearchDescription.SearchHeader)
            {
                if (!updatingList)
                {
                    updatingList = true;
                    UpdateSearchListAdd();
                }
            }
        }

        /// <summary>
        /// Returns the position of the first pinnedList entry with the same header as the item, or
        /// -1 when none matches.
        /// </summary>
        int PinnedItemIndex(SearchDescription item)
        {
            var index = 0;
            foreach (var searchItem in pinnedList)
            {
                if (searchItem.SearchHeader == item.SearchHeader)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
        private void LookupSearchList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection right away lets the same row be tapped again.
            lookupSearchList.SelectedItem = null;

            if (e.Item != null)
            {

                var itemSelected = e.Item as SearchDescription;
                // In edit mode a tap toggles the row's pin and mirrors it into pinnedList: a
                // shortcut row already listed copies the new flag, a listed row that is now
                // unpinned is removed, and any other case appends the row.
                if (InEditMode)
                {
                    itemSelected.IsPinned = !itemSelected.IsPinned;
                    var indexItem = PinnedItemIndex(itemSelected);
                    if (itemSelected.IsShortcutItem && indexItem != -1)
                    {
                        pinnedList[indexItem].IsPinned = itemSelected.IsPinned;
                    }
                    else if (itemSelected.IsPinned == false && indexItem != -1)
                    {
                        pinnedList.RemoveAt(indexItem);
                    }
                    else
                    {
                        pinnedList.Add(itemSelected);
                    }
                }
                else
                {
                    // DocumentElement
                    if (DocumentElement is not null)
                    {
                        // A code that DataStructure reports as not selectable does not change the
                        // field; payment type and expense type show a message, other fields do
                        // nothing.
                        if (DataStructure.IsLookupValueSelectable(expenseTmp.RegistrationType, fieldNameTmp, itemSelected.SearchHeader))
                        {
                            expenseTmp.CodeFieldHaveChanged = fieldNameTmp;
                            // Choosing the None value stores an empty string in the field.
                            if (fieldNameTmp == "CURRENCY" && expenseTmp.IsExpense)
                            {
                                DocumentElement.CurrencyCode = (itemSelected.SearchHeader == DalrodexResources.NoneValue) ? string.Empty : itemSelected.SearchHeader;
                            }
                            else
                            {
                                // The old value is read before the new one is assigned, because
                                // the sustainability update for expense type needs both.
                                var oldValue = this.DocumentElement.Value;
                                this.DocumentElement.Value = (itemSelected.SearchHeader == DalrodexResources.NoneValue) ? string.Empty : itemSelected.SearchHeader;
                                this.DocumentElement.LookupIconImageSource(itemSelected.HaveLookupIcon ? itemSelected.LookupIconImage : null);
                                DocumentElement.UpdateMandatoryFields();

                                // The field counts as changed only when a real code, not None, was
                                // chosen.
                                this.DocumentElement.SetFieldIsChanged(fieldNameTmp, itemSelected.SearchHeader != DalrodexResources.NoneValue);

                                // Some fields update related fields, each only for its kind of
                                // document: expense type refreshes sustainability fields and the
                                // description, per diem accommodation type refreshes its values,
                                // and payment type refreshes the currency.
                                if (fieldNameTmp == "EXPENSE TYPE" && expenseTmp.IsExpense)
                                {
                                    DocumentElement?.UpdateFieldsFromSustainability(fieldNameTmp, itemSelected.SearchHeader, oldValue);
                                    DocumentElement?.UpdateDescriptionFromExpenseType(itemSelected.SearchDetails);
                                }
                                else if (fieldNameTmp == "PD-ACC. TYPE" && expenseTmp.IsPerDiemDetail)
                                {
                                    DocumentElement?.UpdateAccommodationTypeValues(itemSelected.SearchHeader);
                                }
                                else if (fieldNameTmp == "PAYMENT TYPE" && expenseTmp.IsExpense)
                                {
                                    DocumentElement?.UpdateCurrencyWhenPaymentTypeIsChanged(itemSelected.SearchHeader);
                                }
                            }
                            DocumentElement.DocumentDataIsChanged = true;
                            Navigation.PopAsync(true);
                        }
                        else if (fieldNameTmp == "PAYMENT TYPE")
                        {
                            _ = DisplayAlert(lookupTitleCaption, DalrodexResources.PaymentType_PaymentNotSelectable_Err, DalrodexResources.Message_OK);
                        }
                        else if (fieldNameTmp == "EXPENSE TYPE")
                        {
                            _ = DisplayAlert(lookupTitleCaption, DalrodexResources.ExpenseType_ExpenseNotSelectable_Err, DalrodexResources.Message_OK);
                        }

                        lookupSearchList.SelectedItem = null;
                    }
                    else if (TimeAndLocationPicker is not null)
                    {
                        // A CodeFieldElement gets just the value, with None stored as an empty
                        // string, and the page closes.
                        TimeAndLocationPicker.Value = (itemSelected.SearchHeader == DalrodexResources.NoneValue) ? string.Empty : itemSelected.SearchHeader;
                        lookupSearchList.SelectedItem = null;
                        Navigation.PopAsync(true);
                    }

                }

            }
        }


        /// <summary>
        /// Builds a new result collection for each change of search text, so rows from the previous
        /// search are not kept.
        /// </summary>
        void searchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchResult = new ObservableCollection<SearchDescription>();
            searchCounter = 0;
            lastSearchDescription = null;
            var collectionCount = searchCollection.Count();
            var searchToken = String.IsNullOrEmpty(searchBar.Text) ? string.Empty : searchBar.Text.ToLower();
            // Case-insensitive substring match over the whole "code *-* description" string, so
            // text can match either part; empty text matches every entry.
            searchResultList = searchCollection.Where(s => s.ToLower().Contains(searchToken)).ToList();
            bool firstValueIsNone = false;
            // A first entry equal to the None value is placed first here, and firstValueIsNone
            // makes the loop below skip it once while still counting it against the page.
            if (searchResultList != null && searchResultList.Any() && searchResultList[0] == DalrodexResources.NoneValue)
            {
                firstValueIsNone = true;
                SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, searchResultList[0], fieldNameTmp, relatedFieldValueTmp, false, false));
            }

            // Without search text the pinned values are listed first, followed by a separator;
            // with text, pinned entries appear among the matches in their normal place instead.
            if (String.IsNullOrEmpty(searchToken))
            {
                var validPinnedValues = DataStructure.GetPinnedValues(fieldNameTmp, relatedFieldValueTmp);
                if (validPinnedValues != null)
                {
                    bool pinnedListHasValues = false;
                    foreach (var searchItem in validPinnedValues)
                    {
                        SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, searchItem.SearchHeader, searchItem.SearchDetails, fieldNameTmp, relatedFieldValueTmp, true, true, false));
                        pinnedListHasValues = true;
                    }
                    if (pinnedListHasValues)
                    {
                        SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, String.Empty, String.Empty, String.Empty, false));
                    }
                }
            }

            foreach (var resultItem in searchResultList)
            {
                // The counter goes up after the check, so this fill takes at most a page of
                // source items. Paging then carries on from the same counter.
                if (searchCounter >= numberOfSearchItemsPrSearch) break;
                searchCounter++;
                if (!firstValueIsNone)
                {
                    var IsSearchItemPinned = DataStructure.IsValuePinned(fieldNameTmp, relatedFieldValueTmp, resultItem);

                    // Without search text a pinned entry is skipped because it is already at the
                    // top; with text every match is listed.
                    if (!IsSearchItemPinned || !String.IsNullOrEmpty(searchToken))
                    {
                        var nextSearchItem = new SearchDescription(expenseTmp.RegistrationType, resultItem, fieldNameTmp, relatedFieldValueTmp, IsSearchItemPinned, false);
                        SearchResult.Add(nextSearchItem);
                        lastSearchDescription = nextSearchItem;
                    }
                }
                else
                {
                    firstValueIsNone = false;
                }
            }

            // Rebinding is needed because SearchResult now refers to a new collection.
            lookupSearchList.ItemsSource = SearchResult;

        }

        bool InEditMode { get; set; }

        /// <summary>
        /// Has no body; the constructor calls it right after InitializeLookupSearchPage.
        /// </summary>
        void SetupLookupSearchPage()
        {

        }

        /// <summary>
        /// Sets the edit flag on the rows currently in SearchResult; rows added later by paging or
        /// a new search are not touched by this loop.
        /// </summary>
        async void SetEditMode(bool enable)
        {
            foreach (var items in SearchResult)
            {
                items.IsEditMode = enable;
            }
        }

        /// <summary>
        /// Keeps the separator in line with the pinned count from DataStructure: with no pinned
        /// values a separator in the first row is removed, and with, say, three pinned values rows
        /// 0 to 2 hold them and a separator is inserted at row 3 unless one is there.
        /// </summary>
        public async Task UpdateSeperatorLine()
        {
            var pinned = DataStructure.NoOfPinnedValues(fieldNameTmp, relatedFieldValueTmp);
            if (pinned == 0 && SearchResult.Count() > 0 && SearchResult[0].IsSeperator == true)
            {
                SearchResult.RemoveAt(0);
            }
            else if (pinned > 0 && SearchResult[pinned].IsSeperator == false)
            {
                SearchResult.Insert(pinned, new SearchDescription(expenseTmp.RegistrationType, string.Empty, string.Empty, string.Empty, false));
            }
        }

        /// <summary>
        /// When DataStructure already holds the maximum number of pinned values, the pinned row at
        /// index maximum minus one gets its pin cleared and is left out of the rebuilt list. With a
        /// maximum of 5, the row at index 4 goes and the new pin enters at index 0, giving five
        /// pinned rows again.
        /// </summary>
        public async Task AddPinToSearchResult(SearchDescription searchItem, string fieldName, string fieldFilter)
        {
            bool changeAll = false;
            if (DataStructure.NoOfPinnedValues(fieldName, fieldFilter) >= DataStructure.MaxNumberOfPinnedValues)
            {
                var code = SearchResult[DataStructure.MaxNumberOfPinnedValues - 1].SearchHeader;
                changeAll = (DataStructure.MaxNumberOfPinnedValues - 1) < SearchResult.Count;
                SearchDescription itemToRemove = null;
                // Only a non-shortcut pinned row whose header matches that code is unpinned, and
                // only the first such row.
                foreach (var item in SearchResult)
                {
                    if (item.IsPinned && item.IsShortcutItem == false)
                    {
                        if (item.SearchHeader == code)
                        {
                            item.IsPinned = false;
                            itemToRemove = item;
                            break;
                        }
                    }
                }
                if (itemToRemove != null)
                {
                    await SetPin(false, itemToRemove);
                }
            }

            // The list is rebuilt and the new pin placed on top only when the search bar is empty;
            // with search text only the unpinning above happens.
            if (String.IsNullOrEmpty(searchBar.Text))
            {
                List<SearchDescription> newList = new List<SearchDescription>();
                var index = 0;

                foreach (var item in SearchResult)
                {
                    if (!changeAll || (changeAll && index != DataStructure.MaxNumberOfPinnedValues - 1))
                    {
                        newList.Add(item);
                    }
                    index++;
                }

                SearchResult = new ObservableCollection<SearchDescription>();
                bool firstValue = true;
                foreach (var item in newList)
                {
                    // If the rebuilt list starts with the None entry, a separator row is put
                    // before it.
                    if (firstValue && item.SearchHeader == DalrodexResources.NoneValue)
                    {
                        SearchResult.Add(new SearchDescription(expenseTmp.RegistrationType, string.Empty, string.Empty, string.Empty, false));
                    }
                    firstValue = false;
                    SearchResult.Add(item);
                }

               SearchResult.Insert(0, searchItem);
               lookupSearchList.ItemsSource = SearchResult;
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored instead of throwing.
        /// </summary>
        public async Task RemoveSearchValue(int index)
        {
            if (index < SearchResult.Count())
                SearchResult.RemoveAt(index);
        }

        public async Task RemoveSearchValue(SearchDescription item)
        {
            if (SearchResult.Contains(item))
                SearchResult.Remove(item);
        }

        public async Task InsertSearchValue(SearchDescription item, int index)
        {
            SearchResult.Insert(index, item);
        }

        /// <summary>
        /// Replaces the row, at the same position, with a fresh copy built like the pinned copies
        /// but with the three trailing flags false. The list first sees a removal and, half a
        /// second later, an insertion, not one change in place; a row not in SearchResult is left
        /// alone.
        /// </summary>
        public async Task SetPin(bool asPinned, SearchDescription searchItem)
        {
            if (SearchResult.Contains(searchItem))
            {
                SearchDescription newItem = new SearchDescription(expenseTmp.RegistrationType, searchItem.SearchHeader, searchItem.SearchDetails, fieldNameTmp, relatedFieldValueTmp, false, false, false);
                var index = SearchResult.IndexOf(searchItem);
                SearchResult.Remove(searchItem);
                await Task.Delay(500);
                SearchResult.Insert(index, newItem);
            }
        }

        /// <summary>
        /// A new shortcut goes to the top. If the first row is already a shortcut the block and its
        /// separator exist; otherwise a separator is added at row 1 to close the new block.
        /// </summary>
        void InsertFavoriteItemInSearchList(SearchDescription searchItem)
        {
            if (SearchResult.Any() && SearchResult[0].IsShortcutItem)
            {
                SearchResult.Insert(0, searchItem);
            }
            else
            {
                SearchResult.Insert(0, searchItem);
                SearchResult.Insert(1, new SearchDescription(expenseTmp.RegistrationType, string.Empty, string.Empty, string.Empty, false));
            }
        }

        void RemoveItemFromShortcutList(SearchDescription searchItem)
        {
            // First throws InvalidOperationException when no shortcut entry matches both header
            // and details, so the item must be in pinnedList.
            var fList = pinnedList.First(x => x.IsShortcutItem && x.SearchHeader == searchItem.SearchHeader && x.SearchDetails == searchItem.SearchDetails);
            if (fList != null)
                pinnedList.Remove(fList);
        }

        /// <summary>
        /// Makes a pinned shortcut copy that keeps the item's current flag, appends it to
        /// pinnedList and returns it for insertion into the view.
        /// </summary>
        SearchDescription AddItemToShortcutList(SearchDescription searchItem)
        {
            SearchDescription newItem = new SearchDescription(expenseTmp.RegistrationType, searchItem.SearchHeader, searchItem.SearchDetails, fieldNameTmp, relatedFieldValueTmp, true, true, searchItem.IsCurrent);
            pinnedList.Add(newItem);
            return newItem;
        }

        /// <summary>
        /// Acts only on rows still in SearchResult. Unpinning a shortcut removes it from
        /// pinnedList, the view and DataStructure, then rebuilds the whole list so the entry
        /// returns to its normal place. Pinning an ordinary row moves a shortcut copy to the top
        /// and stores it; a pinned row that is not a shortcut is left unchanged.
        /// </summary>
        public async Task FavoriteToggled(SearchDescription searchItem)
        {
            if (SearchResult.Contains(searchItem))
            {
                if (searchItem.IsPinned && searchItem.IsShortcutItem)
                {
                    RemoveItemFromShortcutList(searchItem);
                    var insertedFavoriteItem = SearchResult.First(x => x.IsPinned && x.IsShortcutItem && x.SearchHeader == searchItem.SearchHeader);
                    if (insertedFavoriteItem != null)
                    {
                        SearchResult.Remove(insertedFavoriteItem);
                    }
                    DataStructure.DeletePinnedValue(fieldNameTmp, relatedFieldValueTmp, insertedFavoriteItem);
                    // The rebuild uses the full collection, not the current search text.
                    UpdateSearchList();
                }
                else if (searchItem.IsPinned == false)
                {
                    SearchDescription newItem = AddItemToShortcutList(searchItem);
                    InsertFavoriteItemInSearchList(newItem);
                    SearchResult.Remove(searchItem);
                    DataStructure.AddPinnedValue(fieldNameTmp, relatedFieldValueTmp, newItem);
                }
            }
        }

        /// <summary>
        /// Pinned values are saved through the expense before the base handling runs; the save is
        /// not awaited.
        /// </summary>
        protected override void OnDisappearing()
        {
            expenseTmp.SavePinnedValuesAsync();
            base.OnDisappearing();
        }

        /// <summary>
        /// Detaches the handlers attached in InitializeLookupSearchPage; the null checks cover a
        /// page whose setup did not finish.
        /// </summary>
        ~LookupSearchPage()
        {
            if (lookupSearchList != null)
            {
                lookupSearchList.ItemTapped -= LookupSearchList_ItemTapped;
                lookupSearchList.ItemAppearing -= LookupSearchList_ItemAppearing;
            }
            if (searchBar != null)
            {
                searchBar.TextChanged -= searchBar_TextChanged;
            }

        }
    }

    /// <summary>
    /// A ViewCell with an empty parameterless constructor and no content of its own.
    /// </summary>
    public class LookupSearchCellView : ViewCell
    {
        public LookupSearchCellView()
        {

        }
    }
}
