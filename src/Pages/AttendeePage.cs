/*
 * Edits one attendee contact through a name field, a company field and an external-guest switch,
 * with Cancel and Save in the top bar. The fields are built in InitializeAttendeePage and placed
 * in SetupAttendeePage, and the content is assigned last. Save writes the field values into the
 * passed ContactDescription, maps the switch to ContactType, hands the contact to the parent list
 * page through SetAttendee and pops. Cancel pops without touching the contact. Both text fields
 * cut input back to DataStructure.AttendeeDataLength after an alert.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls.DocumentFields;

namespace ZennoRa.Pages
{
    public class AttendeePage : ContentPage
    {
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;

        private StackLayout fieldLayout;
        private BooleanFieldElement guestFieldSwitch;
        private AbsoluteLayout backgroundLayout;
        private EntryNameFieldElement nameField;
        private EntryFieldElement companyField;

        private AttendeesAddedPage attendeeListPage;
        private ContactDescription contact;
        private string nameValue;
        private string companyValue;
        private bool isGuest;
        private bool isNew;

        public AttendeePage(object parent, ContactDescription contact, bool newAttendee = true)
        {
            Shell.SetNavBarIsVisible(this, false); // Hides title bar on navigation page. Only supported on iOS and Android platforms.

            // The parent is kept only when it is an AttendeesAddedPage; Save passes the edited
            // contact to it.
            if (parent is AttendeesAddedPage)
                attendeeListPage = parent as AttendeesAddedPage;

            this.contact = contact;
            isNew = newAttendee;
            // Backing values are set before InitializeAttendeePage reads them through the
            // NameValue, CompanyValue and IsGuest getters, so the fields start empty and the
            // switch off.
            nameValue = string.Empty;
            companyValue = string.Empty;
            isGuest = false;

            InitializeAttendeePage();
            SetupAttendeePage();

            this.Content = documentPageContent;
        }

        private void InitializeAttendeePage()
        {
            backgroundLayout = new AbsoluteLayout()
            {
                WidthRequest = App.PageWidth,
                HeightRequest = App.PageHeight,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
            };
            BackgroundColor = Colors.White;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.Attendee_DetailPageTitle)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Save_Title
            };
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };
            pageTopBar.RightButtonAction = async () =>
            {
                nameField.UnFocusField();
                companyField.UnFocusField();
                contact.ContactHeader = nameField.FieldValue;
                contact.ContactDetails = companyField.FieldValue;
                // Switch on maps to ContactType 1 and off to 0.
                contact.ContactType = (guestFieldSwitch.FieldValue) ? 1 : 0;
                attendeeListPage.SetAttendee(contact);
                await Navigation.PopAsync(true);
            };

            fieldLayout = new StackLayout
            {
                Spacing = 1,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
            };

            nameField = new EntryNameFieldElement(DalrodexResources.Attendee_NameLabel, NameValue, NameField_TextChanged);
            companyField = new EntryFieldElement(DalrodexResources.Attendee_CompanyLabel, CompanyValue, false, true, CompanyField_TextChanged);
            guestFieldSwitch = new BooleanFieldElement(DalrodexResources.Attendee_ExternalAttendee, IsGuest);
        }

        private void SetupAttendeePage()
        {
            DalrodexUnderline cu = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorBackgroundColor);
            fieldLayout.Children.Add(cu);

            fieldLayout.Children.Add(nameField);
            fieldLayout.Children.Add(companyField);
            fieldLayout.Children.Add(guestFieldSwitch);

            documentPageContent = new DocumentPageTemplate(pageTopBar, fieldLayout, false, true);
        }

        /// <summary>
        /// Runs on each text change. Text longer than AttendeeDataLength triggers an alert and is
        /// then cut to exactly that many characters; for example, with a limit of 50, a
        /// 52-character paste keeps its first 50. A null sender skips the check and the method
        /// still returns true.
        /// </summary>
        async Task<bool> CompanyField_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoneEntry entryField = (DoneEntry)sender;
            if (entryField != null && entryField.Text.Length > DataStructure.AttendeeDataLength)
            {
                string message = string.Format(DalrodexResources.TextLengthExceeded_Err, DalrodexResources.Attendee_CompanyLabel, DataStructure.AttendeeDataLength);
                await DisplayAlert(DalrodexResources.Attendee_DetailPageTitle, message, DalrodexResources.Message_OK);
                entryField.Text = entryField.Text.Remove(DataStructure.AttendeeDataLength);
            }

            return true;
        }

        /// <summary>
        /// Same length rule as the company field, with the name label in the message.
        /// </summary>
        async Task<bool> NameField_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoneEntry entryField = (DoneEntry)sender;
            if (entryField != null && entryField.Text.Length > DataStructure.AttendeeDataLength)
            {
                string message = string.Format(DalrodexResources.TextLengthExceeded_Err, DalrodexResources.Attendee_NameLabel, DataStructure.AttendeeDataLength);
                await DisplayAlert(DalrodexResources.Attendee_DetailPageTitle, message, DalrodexResources.Message_OK);

                entryField.Text = entryField.Text.Remove(DataStructure.AttendeeDataLength);
            }

            return true;
        }

        /// <summary>
        /// These setters also push the value into the field element, so they work only after
        /// InitializeAttendeePage has created the fields. The constructor therefore writes the
        /// backing fields directly, before the elements exist.
        /// </summary>
        public string NameValue
        {
            get { return nameValue; }
            set { nameValue = value; nameField.FieldValue = value; }
        }

        public string CompanyValue
        {
            get { return companyValue; }
            set { companyValue = value; companyField.FieldValue = value; }
        }

        public bool IsGuest
        {
            get { return isGuest; }
            set { isGuest = value; guestFieldSwitch.FieldValue = value;  }
        }
    }
}
