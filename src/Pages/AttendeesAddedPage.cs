/*
 * Shows and edits the attendee list of the expense held by a DocumentPage. The constructor copies
 * the expense's attendees into the observable AttendeeResult collection, which backs the ListView.
 * Adding, editing and removing attendees change only that collection and set changesHaveBeenMade.
 * Some of these actions are started from pushed AttendeePage or ContactSearchPage pages through
 * the public methods. Save copies the collection back into the expense and persists it, while
 * Cancel asks for confirmation only when changes were made. Both paths then refresh the
 * DocumentPage attendee field and pop this page.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

using Microsoft.Maui.ApplicationModel;
using System.Collections.ObjectModel;
using System.Linq.Expressions;


namespace ZennoRa.Pages
{
    /// <summary> 
    /// Page listing the attendees of an expense
    /// </summary>
    public class AttendeesAddedPage : ContentPage
    {



        /// <summary>
        /// The top bar 
        /// </summary>
        private DocumentPageTopBar pageTopBar;

        /// <summary>
        /// The document page content 
        /// </summary>
        private DocumentPageTemplate documentPageContent;

        /// <summary>
        /// The add attendee field 
        /// </summary>
        private StackLayout addAttendeeListLayout;


        /// <summary>
        /// Holds the add button below the list; its width is the page width minus 130, with
        /// platform-specific margins.
        /// </summary>
        private Grid actionGrid;

        /// <summary>
        /// The add attendee action 
        /// </summary>
        private MainBarAction addAttendeeAction;

        /// <summary>
        /// The result collection view 
        /// </summary>
        ListView listPageTemplateLayout;

        /// <summary>
        /// The attendees
        /// </summary>
        public ObservableCollection<ContactDescription> AttendeeResult = new ObservableCollection<ContactDescription>();


        /// <summary>
        /// The attendee list org 
        /// </summary>
        private List<ContactDescription> attendeeListOrg = [];




        /// <summary>
        /// Owning page: it supplies the expense through DocumentExpense, is told to refresh its
        /// attendee field on close and is marked changed by SetAttendee and RemoveContact.
        /// </summary>
        private DocumentPage documentPage;

        /// <summary>
        /// The "me" identifier 
        /// </summary>
        private string meId = "06b80ac5-968d-44b3-9bff-48277051f3f5";

        /// <summary>
        /// Set by every add and every removal; it decides whether the Cancel button asks for
        /// confirmation before leaving.
        /// </summary>
        private bool changesHaveBeenMade;

        /// <summary>
        /// Parsed once from meId; it is the id used to add the current user and to check whether
        /// they are already listed.
        /// </summary>
        private Guid meIdGuid;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttendeesAddedPage" /> class 
        /// </summary>
        /// <param name="documentPage">The document page</param>

        public AttendeesAddedPage(DocumentPage documentPage)
        {

            Shell.SetNavBarIsVisible(this, false);
            meIdGuid = new Guid(meId);
            this.documentPage = documentPage;
            // InitializeAttendeesAddedPage must run before SetupAttendeesAddedPage, because the
            // template is built from the pageTopBar and addAttendeeListLayout created there, and
            // documentPageContent must exist before OnAppearing uses it.
            InitializeAttendeesAddedPage();
            SetupAttendeesAddedPage();
            // This call is not awaited, so the permission prompt and the contact read go on after
            // the constructor returns.
            CheckContactPermissions();
            UpdateList();
            Content = documentPageContent;
        }

        ~AttendeesAddedPage()

        {
            if (listPageTemplateLayout != null)
            {
                listPageTemplateLayout.ItemTapped -= ListTemplate_ItemTapped;
            }
        }




        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so coming back from AttendeePage or ContactSearchPage
            // shows or hides the empty-list message according to the current count.
            ShowInfoMessageText();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }





        /// <summary>
        /// On Android a denied or unknown status leads to a permission request; on iOS only an
        /// unknown status does, so a refusal there is not asked again. Contacts are read into the
        /// expenses folder only when access is granted.
        /// </summary>
        private async void CheckContactPermissions()
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();

                if (status == PermissionStatus.Denied || status == PermissionStatus.Unknown)
                {
                    status = await Permissions.RequestAsync<Permissions.ContactsRead>();
                }

                if (status == PermissionStatus.Granted)
                {
                    App.ExpensesFolder.ReadContacts();

                }
            }

            if (Device.RuntimePlatform == "iOS" )
            {
                var status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();

                if (status == PermissionStatus.Unknown)
                {
                    status = await Permissions.RequestAsync<Permissions.ContactsRead>();
                }

                if (status == PermissionStatus.Granted)
                {

                    App.ExpensesFolder.ReadContacts();

                }

            }
        }



        /// <summary>
        ///  Initialize attendee added  page content
        /// </summary>
        private void InitializeAttendeesAddedPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.Attendee_ListPageTitle)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Save_Title
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                // With no changes, answer starts as true and the page closes without asking;
                // otherwise the Yes/No answer decides. Closing this way skips SaveAttendeeList, so
                // the expense keeps its earlier attendees.
                bool answer = !changesHaveBeenMade;

                if (!answer)
                {

                    answer = await DisplayAlert(
						 DalrodexResources.Attendee_ListPageTitle,
                                   DalrodexResources.AttendeesPage_CancelChanges_Confirm,
                                                     DalrodexResources.MessageConfirm_Yes,
                                                     DalrodexResources.MessageConfirm_No);
                }

                if (answer)
                {
                    documentPage.UpdateAttendeeField();
                    await Navigation.PopAsync(true);
                }
            };

            // The list is saved before the document page refreshes its attendee field, so the
            // field shows the new attendees.
            pageTopBar.RightButtonAction = async () =>
            {
                SaveAttendeeList();
                documentPage.UpdateAttendeeField();
                await Navigation.PopAsync(true);
            };



            addAttendeeAction = new MainBarAction(
              ImageSource.FromFile("plus_white.png"),
              ImageSource.FromFile("plus_white.png"),
              true,
              true);

            addAttendeeAction.MainActionColor = HelperConstants.ColorForegroundBlue;

            addAttendeeAction.MainAction = async () =>
            {
                await ShowActionSheetAddAttendee();
            };

            addAttendeeAction.HorizontalOptions = LayoutOptions.Center;
            addAttendeeAction.VerticalOptions = LayoutOptions.Center;

			// List height is the page height minus the top bar minus room for the add button: 220
			// on notched iOS phones, 170 on other iOS devices and 150 elsewhere. For example, a
			// page height of 800 and a top bar of 60 on Android give 590.
			double heightValue = App.PageHeight
               - HelperConstants.DocumentPageTopBarHeight
               -(DeviceInfo.Platform == DevicePlatform.iOS ? App.IsNotchPhone ? 220 : 170: 150);


            // Each row is a ListPageCell that receives this page, and the rows are bound directly
            // to AttendeeResult, so adding or removing items updates the view.
            listPageTemplateLayout = new ListView
            {
                VerticalOptions = LayoutOptions.Start,
                ItemTemplate = new DataTemplate(() => new ListPageCell(this)),
                Margin = new Thickness(0, 0, 0, 0),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                HeightRequest = heightValue,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = AttendeeResult
            };

            listPageTemplateLayout.ItemTapped += ListTemplate_ItemTapped;

            actionGrid = new Grid
            {
                WidthRequest = App.PageWidth - 130,
                HeightRequest = HelperConstants.MainBarActionHeight,
                Margin = DeviceInfo.Platform == DevicePlatform.iOS ?

                    new Thickness(35, 45, 35, 0) :
                    new Thickness(15, 30, 15, 0)
            };

            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.Add(addAttendeeAction, 0, 0);

            addAttendeeListLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                Children = {
                    listPageTemplateLayout,
                    actionGrid
                }
            };

        }

        private void ShowInfoMessageText()
        {
            documentPageContent.BackgroundMessage = DalrodexResources.AttendeesPage_InfoMessage_Text;
            // The background message is shown only while the list is empty.
            documentPageContent.ShowBackgroundMessage = !AttendeeResult.Any();
        }


        /// <summary> 
        ///  Show the action sheet for adding an attendee
        /// </summary>
        private async Task ShowActionSheetAddAttendee()
        {

             // In a delegate session the third option shows the delegate's name, or their id when
             // the name is empty; otherwise it shows the localized caption for oneself.
             var meTitle = DataStructure.IsDelegateSession ?
                        String.IsNullOrEmpty(DataStructure.DelegateForName) ?
                        DataStructure.DelegateForId :
                        DataStructure.DelegateForName : DalrodexResources.FilterCaption_MySelf_Title;

            string[] buttons = [DalrodexResources.ActionMenu_CreateAttendeeDetails, 
				                        DalrodexResources.ActionMenu_SelectFromContacts,
			                        meTitle];
            string action = await DisplayActionSheet(
				DalrodexResources.HeaderAction_Add_Title,
				DalrodexResources.HeaderAction_Cancel_Title, null, buttons);

            // The choice is matched by button text; cancelling returns text that matches no
            // branch, so nothing happens.
            if (action == DalrodexResources.ActionMenu_CreateAttendeeDetails)
            {
                // A blank contact with a new id and type 0 is opened in AttendeePage for entry.
                var newAttendee = new ContactDescription(Guid.NewGuid(), "", "", 0);

                await Navigation.PushAsync(new AttendeePage(this, newAttendee, true) { }, true);
            }
            else if (action == DalrodexResources.ActionMenu_SelectFromContacts)
            {
                // Snapshot of the current list, taken before contact search, so that
                // CancelAddedAttendees can restore it.
                attendeeListOrg.Clear();

                foreach (var item in AttendeeResult)
                {
                    attendeeListOrg.Add(item);
                }

                await this.Navigation.PushAsync(new ContactSearchPage(this, 0, DocumentExpense.attendeeList), true);
            }
            else if (action == meTitle && !AttendeeExistInList(meIdGuid) )
            {
					 // Delegate sessions use the delegate's name or id; otherwise the full user
					 // name is used, or the app user id when that name is empty.
					 var meName = DataStructure.IsDelegateSession ?

								   String.IsNullOrEmpty(DataStructure.DelegateForName) ?
								   DataStructure.DelegateForId : DataStructure.DelegateForName :
								   String.IsNullOrEmpty(DataStructure.FullUserName) ?
								   DataStructure.AppUserId : DataStructure.FullUserName;

                // Added through AddContactToList rather than SetAttendee, so changesHaveBeenMade
                // is set but documentPage.DocumentDataIsChanged is not.
                AddContactToList(new ContactDescription(meIdGuid, meName, DataStructure.CurrentCompanyName, 0)
                {
                    ContactCompany = DataStructure.CurrentCompanyName
                });

                ShowInfoMessageText();
            }
        }

        /// <summary> 
        ///  Fill the attendee list from the expense
        /// </summary>
        private void UpdateList()
        {
            // Rebuilt from the expense; a null or empty name or company becomes an empty string
            // before it is passed on.
            AttendeeResult.Clear();

            foreach (var item in DocumentExpense.attendeeList)
            {
                var attendeeCompany = string.IsNullOrEmpty(item.Company) ? string.Empty : item.Company;
                var attendeeName = string.IsNullOrEmpty(item.Name) ? string.Empty : item.Name;
                AttendeeResult.Add(new ContactDescription(item.Id, attendeeName, attendeeCompany, item.Type));
            }
        }

        private bool AttendeeExistInList(Guid contactId)
        {
            var result = false;


            try
            {
                // First throws when nothing matches, and the empty catch turns that into false. A
                // match whose id is Guid.Empty also counts as absent.
                ContactDescription contact = AttendeeResult.First(x => x.Id == contactId);

                result = contact != null && contact.Id != Guid.Empty;

            }
            catch { }

            return result;
        }


        /// <summary>
        /// A tapped attendee opens AttendeePage prefilled with its header, details and guest flag
        /// (guest when ContactType is 1).
        /// </summary>
        private void ListTemplate_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null && e.Item is ContactDescription)
            {
                var ItemTemplate = e.Item as ContactDescription;

                Navigation.PushAsync(new AttendeePage(this, ItemTemplate, true)
                {
                    NameValue = ItemTemplate.ContactHeader,
                    CompanyValue = ItemTemplate.ContactDetails,
                    IsGuest = ItemTemplate.ContactType == 1 ? true : false
                }, true);
            }

            // Clearing the selection lets the same row be tapped again.
            listPageTemplateLayout.SelectedItem = null;
        }

        /// <summary>
        /// Setup add attendee page item content
        /// </summary>
        private void SetupAttendeesAddedPage()
        {
            documentPageContent = new DocumentPageTemplate(
                pageTopBar,
                addAttendeeListLayout,
                false,
                true);
        }





        public void CancelAddedAttendees()
        {

            // Restores the snapshot taken when contact search was opened; if no snapshot was
            // taken, the list becomes empty.
            AttendeeResult.Clear();

            foreach (var item in attendeeListOrg)
            {
                AttendeeResult.Add(item);
            }


            documentPageContent.ShowBackgroundMessage = !AttendeeResult.Any();

        }

        /// <summary>
        /// The contact is added only when no listed attendee has the same Id; a duplicate leaves
        /// the list unchanged but still refreshes the empty-list message.
        /// </summary>
        public void SetAttendee(ContactDescription contact)
        {
            bool addToList = true;
            foreach (var item in AttendeeResult)
            {
                if (item.Id == contact.Id) { addToList = false; }
            }

            if (addToList)
            {
                // A null company becomes an empty string so that the Length checks in
                // AddContactToList can run.
                if (string.IsNullOrEmpty(contact.ContactCompany))
                {
                    contact.ContactCompany = string.Empty;
                }

                changesHaveBeenMade = true;
                AddContactToList(contact);
                documentPage.DocumentDataIsChanged = true;
            }

            documentPageContent.ShowBackgroundMessage = !AttendeeResult.Any();
        }

        private void AddContactToList(ContactDescription contact)
        {

            // Each text field is cut to DataStructure.AttendeeDataLength characters; with a limit
            // of 5, "Johnson" becomes "Johns". Header, company and details must be non-null here.
            if (contact.ContactHeader.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactHeader = contact.ContactHeader.Remove(DataStructure.AttendeeDataLength);
            }

            if (contact.ContactCompany.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactCompany = contact.ContactCompany.Remove(DataStructure.AttendeeDataLength);
            }

            if (contact.ContactDetails.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactDetails = contact.ContactDetails.Remove(DataStructure.AttendeeDataLength);
            }

            changesHaveBeenMade = true;
            AttendeeResult.Add(contact);

        }

        /// <summary>
        /// Matching is done on the name and company text, not on the id; when nothing matches,
        /// First throws and the catch returns false.
        /// </summary>
        public bool IsSelected(AttendeeDetail attendee)
        {


            try
            {
                ContactDescription contact = AttendeeResult.First(x =>
                x.ContactHeader == attendee.Name &&
                x.ContactDetails == attendee.Company);

                return contact != null;

            }
            catch
            {
                return false;
            }
        }

        public void EditContact(ContactDescription contact)
        {

            // Opens the same editing page as a row tap, prefilled from the contact.
            Navigation.PushAsync(new AttendeePage(this, contact, true)
            { 
                NameValue = contact.ContactHeader,
                CompanyValue = contact.ContactDetails,
                IsGuest = contact.ContactType == 1 ? true : false
            }, true);
                
        }

        public void RemoveContact(ContactDescription item)
        {
            // Linear scan by Id that removes only the first match and returns at once; when
            // nothing matches, the list and both change flags stay as they were.
            int rowCount = AttendeeResult.Count();
            int rowNumber = 0;

            for (int n = 0; n < rowCount; n++)
            {
                if (AttendeeResult[rowNumber].Id == item.Id)
                {
                    changesHaveBeenMade = true;
                    AttendeeResult.RemoveAt(rowNumber);
                    documentPage.DocumentDataIsChanged = true;
                    return;
                }
                rowNumber++;
            }
        }



        /// <summary>
        /// Save attendee selection in list
        /// </summary>
        public void SaveAttendeeList()
        {
            // The expense list is cleared and rebuilt from AttendeeResult in display order, then
            // handed to DataStructure to be stored as the attendee selection.
            DocumentExpense.attendeeList.Clear();

            foreach (var attendee in AttendeeResult)
            {
                DocumentExpense.attendeeList.Add(
                    new AttendeeDetail(
                        attendee.Id, attendee.ContactHeader, 
					    attendee.ContactDetails, attendee.ContactType));
            }
            DataStructure.SaveAttendeeSelectionList(DocumentExpense.attendeeList);
        }


        #region Properties

        /// <summary>
		/// Gets the selected expenses
		/// </summary>
		Expense DocumentExpense => documentPage != null ? documentPage.DocumentExpense : null;


		#endregion
	}
}
