using System;
using Microsoft.Maui.Graphics;
using ZennoRa.Resx;
using System.ComponentModel;

namespace ZennoRa.Pages
{
    /// <summary>
    /// One saved registration. The Guid identifies it; Guid.Empty marks the blank "none" entry.
    /// </summary>
    public class CarRegistrationDescription : INotifyPropertyChanged
    {
        string carRegistrationNo;
        string registrationDescription;

        Guid registrationId;

        bool defaultSelection;

        public event PropertyChangedEventHandler PropertyChanged;

        public CarRegistrationDescription(string registrationNo, string description, bool defaultSelect)
        {
            carRegistrationNo = registrationNo;
            registrationDescription = description;
            defaultSelection = defaultSelect;
            // Every new entry gets a new Guid, so two entries with the same number still differ by
            // id.
            registrationId = Guid.NewGuid();
        }

        public CarRegistrationDescription(string registrationNo, string description, bool defaultSelect, Guid regId)
        {
            carRegistrationNo = registrationNo;
            registrationDescription = description;
            defaultSelection = defaultSelect;
            registrationId = regId;
        }

        public string CarRegistrationNo
        {
            get
            {
                // The blank entry always reads as the none value, whatever was stored, so that
                // value can be written out and filtered on reload.
                if (registrationId == Guid.Empty)
                    return DalrodexResources.NoneValue; // So that can be sent to 3rd party file
                else
                    return carRegistrationNo;
            }
            set
            {
                carRegistrationNo = value;

                if (PropertyChanged != null)
                {
                    // The value was changed, so we must let our subscriber know!
                    PropertyChanged(this, new PropertyChangedEventArgs("CarRegistrationNo"));
                }
            }
        }

        public string RegistrationDescription
        {
            get { return registrationDescription; }
            set
            {
                registrationDescription = value;

                if (PropertyChanged != null)
                {
                    // The value was changed, so we must let our subscriber know!
                    PropertyChanged(this, new PropertyChangedEventArgs("RegistrationDescription"));
                    PropertyChanged(this, new PropertyChangedEventArgs("RegistrationDescriptionIsVisible"));
                }
            }
        }

        public bool DefaultSelection
        {
            get { return defaultSelection; }
            set
            {
                defaultSelection = value;

                if (PropertyChanged != null)
                {
                    // The value was changed, so we must let our subscriber know!
                    PropertyChanged(this, new PropertyChangedEventArgs("DefaultSelection"));
                }
            }
        }

        /// <summary>
        /// The getter is always null, so the bound colour falls back to the label default; the
        /// setter only raises a change notice.
        /// </summary>
        public Color HeaderLabelColor
        {
            get { return null; }
            set
            {
                if (PropertyChanged != null)
                {
                    // Color - the value was changed, so we must let our subscriber know!
                    PropertyChanged(this, new PropertyChangedEventArgs("HeaderLabelColor"));
                }
            }
        }

        public bool RegistrationDescriptionIsVisible
        {
            // Computed from the description; a change to the description also notifies this
            // property, so the row's visibility updates after an edit.
            get => !string.IsNullOrEmpty(registrationDescription);
            set
            {
                if (PropertyChanged != null)
                {
                    // The value was changed, so we must let our subscriber know!
                    PropertyChanged(this, new PropertyChangedEventArgs("RegistrationDescriptionIsVisible"));
                }
            }
        }

        public Guid RegistrationId => registrationId;
    }
}
