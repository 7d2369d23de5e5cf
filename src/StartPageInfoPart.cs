/*
 * Holds the selected user name, the selected company name and a logo-update flag for binding.
 * Every setter stores the value and raises PropertyChanged with the property's name.
 */
using System.ComponentModel;

namespace ZennoRa;

public class StartPageInfoPart : INotifyPropertyChanged
{
    private string companyNameSelected;
    private string userNameSelected;
    private bool updateCompanyLogo;

    public event PropertyChangedEventHandler PropertyChanged;

    public string UserNameSelected
    {
        get
        {
            return userNameSelected;
        }
        set
        {
            userNameSelected = value;
            // Raised even when the new value equals the old one, so listeners react to each
            // assignment, not only to changes.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("UserNameSelected"));
        }
    }

    public string CompanyNameSelected
    {
        get
        {
            return companyNameSelected;
        }
        set
        {
            companyNameSelected = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("CompanyNameSelected"));
        }
    }
    public bool UpdateCompanyLogo
    {
        get
        {
            return updateCompanyLogo;
        }
        set
        {
            updateCompanyLogo = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("UpdateCompanyLogo"));
        }
    }
}
