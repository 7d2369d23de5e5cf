/*
 * Represents one settlement row in a selectable list and raises PropertyChanged from its setters
 * so bound views refresh. The constructor stores the header, details, id and selection flag. It
 * picks the colours and header font from that initial flag, then looks up the matching settlement
 * Expense in App.ExpensesFolder.reminderList. The pre-approval properties read their values from
 * the document found by that lookup. Setting SettlementSelected later raises only its own
 * notification; the colours and font keep the constructor's choice unless they are set through
 * their own properties.
 */
using System;
using Microsoft.Maui;
using System.ComponentModel ;
using Microsoft.Maui.Graphics;
using ZennoRa;
using ZennoRa.Resx;
namespace ZennoRa.Pages
{
    /// <summary>
    /// The type of descriptions used in the list of settlements elegible for a Registration
    /// </summary>
    public class SettlementDescription : INotifyPropertyChanged
    {
        string settlementHeader;
        string settlementDetails;
        Guid settlementGuid;
        bool settlementSelected;
        Microsoft.Maui.Graphics.Color lineColor;
        Microsoft.Maui.Graphics.Color descriptionColor;
        Microsoft.Maui.Controls.FontAttributes fontHeader;
        /// <summary>
        /// The settlement Expense whose ExpenseId equals settlementGuid, or null when none matches
        /// or the lookup threw.
        /// </summary>
        Expense settlementDocument;

        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Constructor
        /// </summary>
        public SettlementDescription( string settleHeader,string settleDesc,Guid id,bool isSelected)
        {
            settlementHeader = settleHeader; settlementDetails = settleDesc; settlementGuid = id;
            settlementSelected = isSelected;
            // A selected row draws both lines in the subtitle colour with a bold header. An
            // unselected row uses a black header, the cell detail-text colour for the description
            // and no font attributes.
            lineColor = isSelected? DataStructure.SubTitleColor() :  Microsoft.Maui.Graphics.Colors.Black;
            descriptionColor = isSelected? DataStructure.SubTitleColor(): DataStructure.CellDetailTextColor();
            fontHeader = isSelected? Microsoft.Maui.Controls.FontAttributes.Bold : Microsoft.Maui.Controls.FontAttributes.None;
            // Must stay after settlementGuid is assigned, because the lookup matches on that id.
            SetCurrentSettlement();
        }


        /// <summary>
        /// Runs only from the constructor, so a later change to SettlementGuid does not repeat the
        /// lookup.
        /// </summary>
        private void SetCurrentSettlement()
        {
            try
            {
                // Matches only expenses flagged IsSettlement that have this row's id; expenses
                // with the same id that are not settlements are ignored.
                this.settlementDocument = App.ExpensesFolder.reminderList.Find(x  => x.IsSettlement && x.ExpenseId == this.settlementGuid ); 
            }
            catch
            {
                // Any exception during the lookup leaves the document null, so the status
                // properties below fall back to their empty values instead of failing.
                this.settlementDocument = null;
            }
        }
        public Expense.PreApprovalStatusEnum SettlementPreApprovalStatus
        {
            get { 
                // Without a matched document the status is reported as Unknown.
                if (this.settlementDocument == null)
                    return  Expense.PreApprovalStatusEnum.Unknown;
                return this.settlementDocument.PreApprovalStatus;
                    }
        }


        /// <summary>
        /// Gets or sets the unique id for this settlement document.
        /// </summary>
        public Guid SettlementGuid
        {
            get { return settlementGuid; }
            // Raises no PropertyChanged and does not re-run the document lookup.
            set { settlementGuid = value; }
        }



        /// <summary>
        /// Gets or sets the settlement header.
        /// </summary>
        public string SettlementHeader
        {
            get { return this.settlementHeader; }
            set
            {
                this.settlementHeader = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SettlementHeader"));

            }
        }

        /// <summary>
        /// Gets or sets the settlement details.
        /// </summary>
        public string SettlementDetails
        {
            get {
                // Null or empty details are shown as the localized "not defined" text in square
                // brackets; the setter still stores the raw value.
                if (!string.IsNullOrEmpty(this.settlementDetails))
                    return this.settlementDetails;
                else return "[" + DalrodexResources.RegistrationListDescriptionNotDefined + "]";
            }
            set
            {
                this.settlementDetails = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SettlementDetails"));
            }
        }

          /// <summary>
        /// Gets or sets whether this settlement is selected.
        /// </summary>
        public bool SettlementSelected
        {
            get { return this.settlementSelected; }
            set
            {
                this.settlementSelected = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SettlementSelected"));
            }
        }
        
        /// <summary>
        /// Gets or sets the document preApproval status line.
        /// </summary>
        public string HistoryStatusLine
        {
            get {
                if (this.settlementDocument != null)
                {
                    // Pending, Approved and Rejected map to their localized texts. Any other
                    // status, or no document at all, yields a string of three spaces.
                    switch (this.settlementDocument.PreApprovalStatus)
                    {
                        case   Expense.PreApprovalStatusEnum.Pending:
                            return  DalrodexResources.Settlement_PendingPreApproval_Text;
                        case  Expense.PreApprovalStatusEnum.Approved:
                            return  DalrodexResources.Settlement_PreApprovalApproved_Text;
                        case Expense.PreApprovalStatusEnum.Rejected:
                            return  DalrodexResources.Settlement_PreApprovalRejected_Text;
                        default: return "   ";
                    }
                }
                else
                 return "   ";
            }
            // The assigned value is discarded; setting this only raises PropertyChanged so
            // bindings re-read the computed getter.
            set { 
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("HistoryStatusLine")); 
                }
        }

        /// <summary>
        /// Gets or sets the visibility for  the document preApproval status line.
        /// </summary>
        public bool DocumentStatusIsVisible
        {
            get
            {
                // Visible only when a document was found and its status is anything other than
                // Unknown, e.g. a Pending document shows its status line while an unmatched id
                // hides it.
                if (this.settlementDocument == null)
                    return false;
                else
                    return this.settlementDocument.PreApprovalStatus != Expense.PreApprovalStatusEnum.Unknown;
            }
            set
            {
                // Like HistoryStatusLine, the value is ignored and only the notification is
                // raised.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DocumentStatusIsVisible"));
            }
        }

        /// <summary>
        /// Gets or sets the line colour.
        /// </summary>
        public Microsoft.Maui.Graphics.Color LineColor
        {
            get { return this.lineColor; }
            set
            {
                this.lineColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LineColor"));
            }
        }

        /// <summary>
        /// Gets or sets the settlement description line colour.
        /// </summary>
        public Microsoft.Maui.Graphics.Color DescriptionColor
        {
            get { return this.descriptionColor; }
            set
            {
                this.descriptionColor = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("DescriptionColor"));
            }
        }

        /// <summary>
        /// Gets or sets the settlement description line header font.
        /// </summary>
        public Microsoft.Maui.Controls.FontAttributes FontHeader
        {
            get { return this.fontHeader; }
            set
            {
                this.fontHeader = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("FontHeader"));
            }
        }

    }
}
