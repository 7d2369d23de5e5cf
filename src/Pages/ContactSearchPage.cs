/*
 * Lets the user pick attendees from the passed-in attendees, stored favorites and the address
 * book, and passes each pick straight to the parent AttendeesAddedPage. On first appearance
 * UpdateContactList fills the bound ContactResult in this order: passed attendees, then favorites
 * not already shown, then a separator row, then the first 100 address-book contacts. The same run
 * copies those favorites and every address-book contact into searchCollection. Scrolling to the
 * last loaded contact pages in 50 more, and typing three or more characters replaces the rows with
 * filtered copies from searchCollection. Each tap toggles a row and mirrors the flag into
 * searchCollection by Id, so selections survive switching between search and the full list.
 */
using ZennoRa.Custom_Controls;
using System.Collections.ObjectModel;

namespace ZennoRa.Pages
{
    public class ContactSearchPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        ZennoRa.Custom_Controls.DocumentPageTemplate documentPageContent;
        private bool updatingList = false;
        /// <summary>
        /// Count of address-book contacts already appended to ContactResult, which is also the
        /// index of the next contact UpdateContactListAdd reads.
        /// </summary>
        private int contactCounter;
        /// <summary>
        /// Most recently appended address-book row; when it scrolls into view, the next page loads.
        /// </summary>
        private ContactDescription lastContactInList;

        ListView listView;
        #region SearchBar variables
        private DoneSearchBar searchBar;
        #endregion
        /// <summary>
        /// Rows bound to listView, including the separator row; it is cleared and rebuilt on each
        /// reload or search.
        /// </summary>
        public ObservableCollection<ContactDescription> ContactResult = new ObservableCollection<ContactDescription>();
        /// <summary>
        /// Master list for search, filled only during the first UpdateContactList run; its
        /// ContactSelected flags hold the lasting selection state.
        /// </summary>
        List<ContactDescription> searchCollection = new List<ContactDescription>();
        /// <summary>
        /// Stays true until the first OnAppearing load finishes, so only that load fills
        /// searchCollection and later reloads read selections from it.
        /// </summary>
        private bool firstStartup = true;

        IList<AttendeeDetail> attendeeList;
        private ActionListPageBar actionListBar;
        /// <summary>
        /// Set only when the parent is an AttendeesAddedPage; every call to it is null-conditional,
        /// so the page also works without one.
        /// </summary>
        AttendeesAddedPage attendeesAddedPage;


        public ContactSearchPage(object parentPage, int pageType, IList<AttendeeDetail> attendeeList)
        {
            Shell.SetNavBarIsVisible(this, false);
            this.attendeeList = attendeeList;


            if (parentPage is AttendeesAddedPage)
            {
                attendeesAddedPage = parentPage as AttendeesAddedPage;
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }


            if (DeviceInfo.Platform == DevicePlatform.Android)
                Title = "       ";

            searchBar = new() { Placeholder = Resx.DalrodexResources.SearchPlaceholder };
            searchBar.TextChanged += SearchBar_TextChanged;

            BackgroundColor = Colors.White;

            //// listView
            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() => new ListPageCell(this)),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = ContactResult,
            };
            listView.ItemTapped += ListView_ItemTapped;
            listView.ItemAppearing += listView_ItemAppearing;

            InitializeContactSearchPage();
            Content = documentPageContent;
            // The spinner stays on until the first load in OnAppearing turns it off.
            documentPageContent.IsProgressing = true;
        }

        /// <summary>
        /// Detaches the list handlers when the finalizer runs.
        /// </summary>
        ~ContactSearchPage()
        {
            if (listView != null)
            {
                listView.ItemTapped -= ListView_ItemTapped;
                listView.ItemAppearing -= listView_ItemAppearing;
            }
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                var item = (ContactDescription)e.Item;
                ToggleContactSelection(item);
            }
            listView.SelectedItem = null; // de-select the row
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box restores the full list; by then firstStartup is false, so selections
            // are read back from searchCollection.
            if (string.IsNullOrEmpty(searchBar.Text))
            {
                documentPageContent.IsProgressing = true;
                UpdateContactList();
            }
            else if (searchBar.Text.Length > 2)
            {
                documentPageContent.IsProgressing = true;
                ContactResult.Clear();
                string searchToken = string.IsNullOrEmpty(searchBar.Text) ? string.Empty : searchBar.Text.ToLower();
                // Case-insensitive substring match on header or details, so "ann" matches a header
                // such as "Joanna".
                var itemsSource = searchCollection.Where(s => s.ContactHeader.ToLower().Contains(searchToken) || s.ContactDetails.ToLower().Contains(searchToken)).ToList();
                foreach (var item in itemsSource)
                {
                    // Rows are new copies carrying the selection flag; toggling a copy reaches
                    // searchCollection through the Id lookup in SetContact or RemoveContact.
                    ContactResult.Add(new ContactDescription(item.Id, item.ContactHeader, item.ContactCompany, 0) { ContactSelected = item.ContactSelected, ContactEmail = item.ContactEmail, ContactAddress = item.ContactAddress, ContactCompany = item.ContactCompany });
                }
                documentPageContent.IsProgressing = false;
            }
        }

        void InitializeContactSearchPage()
        {
            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.Contact_ListPageTitle)
            {
                LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = Resx.DalrodexResources.HeaderAction_Save_Title
            };
            // Cancel first undoes the attendees added on the parent, then pops.
            pageTopBar.LeftButtonAction = new(async () =>
            {
                if (attendeesAddedPage != null)
                {
                    attendeesAddedPage.CancelAddedAttendees();
                }
                await Navigation.PopAsync(true);
            });
            // Save only pops, because every toggle has already been pushed to the parent.
            pageTopBar.RightButtonAction = new(async () =>
            {
                await Navigation.PopAsync(true);
            });

            actionListBar = new(false);
            actionListBar.AddListBarAction1(ImageSource.FromFile("edit_white.png"), null, new Action(() =>
            {

            }));
            actionListBar.AddListBarAction2(searchBar);
            var layPage = new StackLayout { Padding = new Thickness(0, 0, 0, 0), Spacing = 0, };
            layPage.Children.Add(actionListBar);
            layPage.Children.Add(listView);
            // The action bar holding the search box sits above the list inside the page template.
            documentPageContent = new ZennoRa.Custom_Controls.DocumentPageTemplate(pageTopBar, layPage, false, true);
        }

        void listView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var item = (ContactDescription)e.Item;

            // Paging starts only when the last appended address-book contact scrolls into view.
            // The match is by reference, so copies shown in search results never start it.
            // updatingList blocks a second page load until UpdateContactListAdd resets it.
            if (lastContactInList != null && ReferenceEquals(item, lastContactInList) && !updatingList)
            {
                updatingList = true;
                documentPageContent.IsProgressing = true;
                UpdateContactListAdd();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (firstStartup)
                UpdateContactList();

            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Matches by Id or by equal name and company; during UpdateContactList, ContactResult
        /// holds only attendee and favorite rows so far.
        /// </summary>
        bool IsAttendeeAdded(AttendeeDetail item)
        {
            foreach (var recent in ContactResult)
            {
                if (item.Id == recent.Id || (recent.ContactHeader == item.Name && recent.ContactCompany == item.Company))
                {
                    return true;
                }
            }
            return false;
        }
        async Task UpdateContactList()
        {
            ContactResult.Clear();
            bool hasThresholdUnderline = false;
            int i = 0;
            contactCounter = 0;
            // Passed-in attendees go first, marked favorite, with their checked state asked from
            // the parent.
            foreach (var attendee in attendeeList)
            {
                attendeesAddedPage?.IsSelected(attendee);
                bool isSelected = attendeesAddedPage?.IsSelected(attendee) ?? false;
                ContactResult.Add(new ContactDescription(attendee.Id, attendee.Name, attendee.Company, 0) { ContactSelected = isSelected, ContactCompany = attendee.Company, ContactAddress = attendee.Address, ContactEmail = attendee.Email, ContactType = attendee.Type, IsFavorite = true });
                hasThresholdUnderline = true;
            }

            if (DataStructure.attendeeList != null)
            {
                // Stored favorites not already listed follow; on first startup they also go into
                // searchCollection.
                foreach (AttendeeDetail attendee in DataStructure.attendeeList)
                {
                    if (!IsAttendeeAdded(attendee))
                    {
                        ContactResult.Add(new ContactDescription(attendee.Id, attendee.Name, attendee.Company, 0) { ContactCompany = attendee.Company, ContactAddress = attendee.Address, ContactEmail = attendee.Email, ContactType = attendee.Type, IsFavorite = true });
                        i++;
                        if (firstStartup)
                            searchCollection.Add(new ContactDescription(attendee.Id, attendee.Name, attendee.Company, 0) { ContactCompany = attendee.Company, ContactAddress = attendee.Address, ContactEmail = attendee.Email });
                        hasThresholdUnderline = true;
                    }
                }
            }

            // The separator row, with an empty Guid, is added only when at least one attendee or
            // favorite row sits above it.
            if (hasThresholdUnderline)
            {
                ContactResult.Add(new ContactDescription(Guid.Empty, string.Empty, string.Empty, 0) { IsUnderline = true });
            }

            // Every contact is walked, but only the first 100 are shown. On first startup the
            // shown object is the same one stored in searchCollection, so toggling it updates
            // both.
            foreach (ContactDetail contact in App.ExpensesFolder.contactList)
            {
                var tmpSelected = false;
                // On later reloads, selection is restored from searchCollection by Id.
                ContactDescription description = new ContactDescription(contact.Id, contact.DisplayName, contact.Company(), 0) { ContactSelected = !firstStartup && searchCollection.Any(s => s.Id == contact.Id && s.ContactSelected), ContactCompany = contact.Company(), ContactAddress = contact.AddressShort(), ContactEmail = contact.Email() };
                if (tmpSelected == false && contactCounter < 100)
                {
                    ++contactCounter;
                    ContactResult.Add(description);
                    lastContactInList = description;
                }
                if (firstStartup)
                    searchCollection.Add(description);
                i++;
            }
            documentPageContent.IsProgressing = false;
        }

        /// <summary>
        /// Appends up to 50 more contacts from contactCounter onward, then clears updatingList and
        /// the spinner so the next page can load.
        /// </summary>
        async Task UpdateContactListAdd()
        {
            int listItemsCount = App.ExpensesFolder.contactList.Count() - 1;
            // Runs only when there are at least 101 contacts. With 230 contacts, pages end at 150,
            // 200 and 230; on the next call contactCounter is 230, which exceeds 229, so the loop
            // breaks at once.
            if (listItemsCount >= 100)
            {
                for (int i = 0; i < 50; i++)
                {
                    if (contactCounter > listItemsCount) break;
                    var contact = App.ExpensesFolder.contactList[contactCounter++];
                    var description = new ContactDescription(contact.Id, contact.DisplayName, contact.Company(), 0) { ContactSelected = searchCollection.Any(s => s.Id == contact.Id && s.ContactSelected), ContactCompany = contact.Company(), ContactAddress = contact.AddressShort(), ContactEmail = contact.Email() };
                    ContactResult.Add(description);
                    lastContactInList = description;
                }
            }
            updatingList = false;
            documentPageContent.IsProgressing = false;
        }

        /// <summary>
        /// Linear scan returning the first entry with the same Id, or -1 when none matches.
        /// </summary>
        int GetIndexInCollection(ContactDescription item)
        {
            int z = 0;
            foreach (var collectionItem in searchCollection)
            {
                if (collectionItem.Id == item.Id)
                {
                    return z;
                }
                z++;
            }
            return -1;
        }

        /// <summary>
        /// Same first-match-by-Id scan over the visible rows.
        /// </summary>
        int GetIndexInContactResult(ContactDescription item)
        {
            int z = 0;
            foreach (var collectionItem in ContactResult)
            {
                if (collectionItem.Id == item.Id)
                {
                    return z;
                }
                z++;
            }
            return -1;
        }

        /// <summary>
        /// Flips the row's flag, then records the new state through SetContact or RemoveContact.
        /// </summary>
        public async void ToggleContactSelection(ContactDescription item)
        {
            item.ContactSelected = !item.ContactSelected;
            if (item.ContactSelected)
                SetContact(item);
            else
                RemoveContact(item);
        }

        /// <summary>
        /// Marks the searchCollection entry with the same Id as selected, then tells the parent to
        /// add it.
        /// </summary>
        public async void SetContact(ContactDescription item)
        {
            var index = GetIndexInCollection(item);
            if (index != -1)
            {
                searchCollection[index].ContactSelected = true;
            }

            attendeesAddedPage?.SetAttendee(item);
        }

        /// <summary>
        /// With deleteAsFavorite, the row with the same Id is deleted from stored favorites and
        /// removed from view. Otherwise only its searchCollection flag is cleared.
        /// </summary>
        public async Task RemoveContact(ContactDescription item, bool deleteAsFavorite = false)
        {
            if (deleteAsFavorite)
            {
                var index = GetIndexInContactResult(item);
                if (index != -1)
                {
                    await DataStructure.DeleteAttendeeFromList(item);
                    ContactResult.RemoveAt(index);
                }
            }
            else
            {
                var index = GetIndexInCollection(item);
                if (index != -1)
                {
                    searchCollection[index].ContactSelected = false;
                }
            }

            // A separator left at the top means no favorite rows remain above it, so it is
            // dropped.
            if (ContactResult.Any() && ContactResult[0].IsUnderline)
            {
                ContactResult.RemoveAt(0);
            }

            // The parent is told to remove the contact in both cases.
            attendeesAddedPage?.RemoveContact(item);
        }
    }

}
