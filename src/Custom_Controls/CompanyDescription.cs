/*
 * Holds one row of the company picker: a company's name, GUID, delegate text and raw registration
 * XML, or a delegate header row when IsDelegateForHeader is set. CompanyName, DelegateId and
 * LineColor raise PropertyChanged when set, so a bound cell refreshes; the other properties do not
 * notify.
 */
using System.ComponentModel;
using Microsoft.Maui.Graphics;

namespace ZennoRa.Custom_Controls
{
    public class CompanyDescription : INotifyPropertyChanged
    {
        public CompanyDescription(string companyGuid, string companyName, string delegateId, bool isCurrent, bool hideAlreadySelectedCompany, string companyDataXml, bool isDelegateHeader)
        {
            CompanyGuid = companyGuid;
            this.companyName = companyName;
            this.delegateId = delegateId;
            // A row is highlighted only when isCurrent is true and hiding is off. IsCurrent below
            // uses the same rule, so at construction the colour and the flag agree.
            lineColor = isCurrent && !hideAlreadySelectedCompany ? DataStructure.SubTitleColor() : null;
            IsCurrent = isCurrent && !hideAlreadySelectedCompany;
            CompanyDataXml = companyDataXml;
            this.IsDelegateForHeader = isDelegateHeader;
        }

        public string CompanyDataXml { get; set; }

        public Color LineColor
        {
            get => lineColor;
            set
            {
                lineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("LineColor"));
            }
        }

        public bool IsCurrent { get; }

        public bool IsDelegateForHeader { get; }

        public string CompanyName
        {
            get { return companyName; }
            set
            {
                companyName = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("CompanyName"));
            }
        }

        public string DelegateId
        {
            get { return delegateId; }
            set
            {
                delegateId = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("DelegateId"));
            }
        }

        /// <summary>
        /// True for any non-empty delegate id; a null or empty id gives false.
        /// </summary>
        public bool HaveDelegateId { get { return !string.IsNullOrEmpty(delegateId); } }

        public string CompanyGuid { get; set; }

        private string companyName;
        private string delegateId;
        private Color lineColor;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
