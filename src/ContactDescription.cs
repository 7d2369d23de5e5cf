/*
 * Holds one contact in a selectable attendee list and notifies bound views through PropertyChanged
 * when the header, details, type text or checkbox image change. Setting ContactType picks the
 * localized internal or external attendee label. Setting ContactSelected swaps the checkbox image.
 * Callers change these two properties, and the derived text and image follow. IsUnderline,
 * IsFavorite and the company, email and address fields raise no change notification.
 */
using ZennoRa.Resx;
using System;
using System.ComponentModel;

#nullable enable

namespace ZennoRa
{
    public class ContactDescription : INotifyPropertyChanged
    {
        string contactHeader;
        string contactDetails;
        string contactTypeStr;
        int contactType;
        bool contactSelected;
        Microsoft.Maui.Controls.ImageSource selectedImage;
        bool isUnderline;
        bool isFavorite;

        /// <summary>
        /// Only Employee has its own meaning in ContactType; every other value is treated as an
        /// external attendee.
        /// </summary>
        public const int Employee = 0;
        public const int Guest = 1;

        /// <summary>
        /// ContactType values as the attendee list toggles them: the organizer is the internal
        /// attendee (Employee), a required attendee the external one (Guest).
        /// </summary>
        public static class ContactTypeLevel
        {
            public const int Organizer = Employee;
            public const int Required = Guest;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ContactType is set through its property so that ContactTypeText gets its label. No
        /// handler can be attached yet, so no events fire here. New contacts start unselected, with
        /// the unchecked box image.
        /// </summary>
        public ContactDescription(Guid contactId, string contactName, string contactDesc, int contactType = Employee)
        {
            contactHeader = contactName;
            contactDetails = contactDesc;
            Id = contactId;
            ContactType = contactType;
            contactSelected = false;
            isUnderline = false;
            isFavorite = false;
            selectedImage = Microsoft.Maui.Controls.ImageSource.FromFile("checkbox_unchecked.png");
        }

        /// <summary>
        /// Set by the constructor but publicly writable; changing it raises no notification.
        /// </summary>
        public Guid Id { get; set; }

        public bool IsUnderline
        {
            get { return isUnderline; }
            set { isUnderline = value; }
        }

        public bool IsFavorite
        {
            get { return isFavorite; }
            set { isFavorite = value; }
        }

        public int ContactType
        {
            get { return contactType; }
            set
            {
                // Example: 0 gives the internal attendee label, while 1 or any other number gives
                // the external one. The raw value is stored unchanged.
                contactType = value;
                if (value == Employee)
                    ContactTypeText = DalrodexResources.Attendee_InternalAttendee;
                else
                    ContactTypeText = DalrodexResources.Attendee_ExternalAttendee;
            }
        }

        public string ContactHeader
        {
            get { return contactHeader; }
            set
            {
                contactHeader = value;
                // The event is raised only when at least one handler is attached.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ContactHeader"));
                }
            }
        }
        public string ContactDetails
        {
            get { return contactDetails; }
            set
            {
                contactDetails = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ContactDetails"));
                }
            }
        }

        /// <summary>
        /// Colour of the header text in the list.
        /// </summary>
        public Microsoft.Maui.Graphics.Color TextColor
        {
            // A fixed colour that never changes, so no notification is needed.
            get { return HelperConstants.ColorForegroundBlue; }
        }

        public string ContactCompany { get; set; }

        public string ContactEmail { get; set; }

        public string ContactAddress { get; set; }

        public string ContactTypeText
        {
            get { return contactTypeStr; }
            set
            {
                contactTypeStr = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ContactTypeText"));
                }
            }
        }

        /// <summary>
        /// Raises its own notification, so views see the image swaps made through ContactSelected.
        /// </summary>
        public Microsoft.Maui.Controls.ImageSource SelectedImage
        {
            get { return selectedImage; }
            set
            {
                selectedImage = value;
                PropertyChanged?.Invoke(
                    this, new PropertyChangedEventArgs(propertyName: "SelectedImage"));
            }
        }

        /// <summary>
        /// Every set, even to the same value, loads a new image and raises a SelectedImage
        /// notification.
        /// </summary>
        public bool ContactSelected
        {
            get { return contactSelected; }
            set
            {
                contactSelected = value;
                if (contactSelected)
                    SelectedImage = Microsoft.Maui.Controls.ImageSource.FromFile("checkbox_checked.png");
                else
                    SelectedImage = Microsoft.Maui.Controls.ImageSource.FromFile("checkbox_unchecked.png");
            }
        }
    }
}
