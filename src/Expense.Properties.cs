using ZennoRa.Interface;
using ZennoRa.Resx;
using ExifLib;
using System.ComponentModel;
using System.Linq;

namespace ZennoRa;

public partial class Expense : INotifyPropertyChanged

{

    #region public properties

    /// <summary>
    /// This property contains the list of destinations for a per diem detail coded record
    /// </summary>
    public string PerDiemDetailDestinations
    {
        // The value assigned is discarded; setting the property only raises change notification so
        // bindings read the computed getter again.
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PerDiemDetailDestinations)));
        }
        get
        {
            // Only per diem detail records list destinations; every other record type returns an
            // empty string.
            if (IsPerDiemDetail)
            {
                string perDiemDetailDestinationString = string.Empty;
                // Locations are joined in the list's own order with ", ", for example Oslo and
                // Bergen give "Oslo, Bergen"; with no locations recorded the current location code
                // is used on its own.
                if (perDiemDetailLocationList.Any())
                {
                    bool firstLocation = true;
                    foreach (KeyValuePair<TimeSpan, string> locationRecord in perDiemDetailLocationList)
                    {
                        perDiemDetailDestinationString = firstLocation ? locationRecord.Value : perDiemDetailDestinationString + ", " + locationRecord.Value;
                        firstLocation = false;
                    }
                }
                else
                {
                    perDiemDetailDestinationString = PerDiemDetailCurrentLocationCode;
                }

                return perDiemDetailDestinationString;
            }
            else
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the history status text color
    /// </summary>
    public Microsoft.Maui.Graphics.Color HistoryStatusTextColor
    {
        // The assigned colour is ignored; the setter only raises the notification so the getter
        // recomputes the colour from ExpenseStatus.
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HistoryStatusTextColor)));
        }

        get
        {

            // PreApproved and unknown statuses return null, leaving the bound text colour to the
            // control's default.
            switch (ExpenseStatus)
            {
                case (int)StatusTypesEnum.Approved:
                    return HelperConstants.ColorApproved;
                case (int)StatusTypesEnum.Rejected:
                    return HelperConstants.ColorRejected;
                case (int)StatusTypesEnum.Pending:
                    return HelperConstants.ColorSubmitted;
                case (int)StatusTypesEnum.Completed:
                    return HelperConstants.ColorCompleted;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// This property contains history status line
    /// </summary>
    public string HistoryStatusLine
    {
        // Assigning any value refreshes both the status text and its colour, because the colour
        // setter raises its own notification.
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HistoryStatusLine)));
            HistoryStatusTextColor = null;
        }

        get
        {

            switch (ExpenseStatus)
            {
                // A pre-approved record has a status text only when it is a settlement; any other
                // record in this state shows blank filler.
                case (int)StatusTypesEnum.PreApproved:

                    if (IsSettlement)
                    {
                        switch (PreApprovalStatus)
                        {
                            case PreApprovalStatusEnum.Pending:
                                return DalrodexResources.Settlement_PendingPreApproval_Text;
                            case PreApprovalStatusEnum.Approved:
                                return DalrodexResources.Settlement_PreApprovalApproved_Text;
                            case PreApprovalStatusEnum.Rejected:
                                return DalrodexResources.Settlement_PreApprovalRejected_Text;
                            default:
                                // The filler strings are whitespace rather than empty, presumably
                                // to keep row layout stable; the exact lengths are what the cells
                                // expect, so keep them as they are.
                                return "   ";
                        }
                    }
                    else
                    {
                        // misplaced expense
                        return "   ";
                    }                    
                case (int)StatusTypesEnum.Approved:
                    return DalrodexResources.ExpenseState_Approved;
                case (int)StatusTypesEnum.Rejected:
                    return DalrodexResources.ExpenseState_Rejected;
                case (int)StatusTypesEnum.Pending:
                    return DalrodexResources.ExpenseState_Submitted;
                case (int)StatusTypesEnum.Completed:
                    return DalrodexResources.ExpenseState_Completed;
                default:
                    return "  ";
            }
        }
    }

    /// <summary>
    /// This public property indicates if the UI element showing document status line is visible or not
    /// </summary>
    public bool DocumentStatusIsVisible
    {
        set
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DocumentStatusIsVisible)));
        }

        get
        {

            switch (ExpenseStatus)
            {
                // A pre-approved settlement shows the status line only when a pre-approval status
                // has been set, which matches the texts returned by HistoryStatusLine.
                case (int)StatusTypesEnum.PreApproved:
                    if (IsSettlement)
                    {
                        return PreApprovalStatus != 0;
                    }

                    return false;
                case (int)StatusTypesEnum.Pending:
                case (int)StatusTypesEnum.Approved:
                case (int)StatusTypesEnum.Rejected:
                case (int)StatusTypesEnum.Completed:
                    return true;
                default:
                    return false;
            }
        }
    }


    /// <summary>
    /// Public property for bound property for the second dataline
    /// </summary>
    public String ExpenseCellDataline2
    {
        // The value is kept in the backing field, but the getter recomputes the line from the
        // record type, so the stored value is mostly overwritten on read; the HistoryStatusLine
        // assignment only refreshes the status text and colour bindings.
        set
        {
            expenseCellDataline2 = value;
            HistoryStatusLine=string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpenseCellDataline2)));
        }
        get
        {
            if (IsMileage)
            {
                // Mileage rows always show the distance, and no currency-based blanking applies to
                // them.
                return FormatAmountValue("DISTANCE", Distance.FormatField(), false);

            }
            else if (IsExpense)
            {
                // The formatted amount is cached in the backing field before the version check, so
                // the field holds the amount even when a blank filler is returned.
                expenseCellDataline2 = FormatAmountValue("AMOUNT", Amount);

                // hide the first line content if core document expense environment is version 6.5 or higher and the expense is in the default currency
                // this indicates that the second line contains the amount value (as in this case the amount value should not be shown at both lines in the cell of the UI)
                if (DataStructure.EMVersionFrom650)
                {
                    if (!IsAllocation && CurrencyCode == DataStructure.DefaultCurrency)
                    {
                        return "      ";
                    }
                }

                return expenseCellDataline2;
            }
            else if (IsPerDiem)
            {
                expenseCellDataline2 = FormatAmountValue("P-AMOUNT", PerDiemAmount);

                // hide the first line content if core document expense environment is version 6.5 or higher and the expense is in the default currency
                // this indicates that the second line contains the amount value (as in this case the amount value should not be shown at both lines in the cell of the UI)
                if (DataStructure.EMVersionFrom650)
                {
                    return PerDiemCurrencyCode != DataStructure.DefaultCurrency ? expenseCellDataline2 : "      ";
                }

                // hide the first line content if core document expense environment is version 5.0 and the first line contains the perdiem amount, 
                // this indicates that the second line contains the amount value (as in this case the amount value should not be shown at both lines in the cell of the UI)
                return !string.IsNullOrEmpty(PerDiemAmount) ? expenseCellDataline2 : "      ";
            }
            else if (IsPerDiemDetail)
            {
                // we have no currency code assigned, i.e. agent / backend does not have a rate defined for the given location at a given date.
                // regardless of an assigned amount for the perdiem, we cannot allow the perdiem rate to be accepted by the employee.
                if (String.IsNullOrEmpty(PerDiemDetailCurrencyCode))
                {
                    PerDiemDetailHaveAmount = false;
                    PerDiemDetailIsPending = true;
                }

                // When the detail has never been modified and carries no amount, "0" is formatted
                // instead, so an untouched detail shows a zero amount rather than a blank cell; a
                // modified detail with an empty amount falls through to the blank filler below.
                string amount = !PerDiemDetailIsModified && string.IsNullOrEmpty(PerDiemDetailAmount) ? "0" : PerDiemDetailAmount;

                expenseCellDataline2 = FormatAmountValue("PD-AMOUNT", amount, true, false);
                return !string.IsNullOrEmpty(amount) ? expenseCellDataline2 : "      ";
            }
            else if (IsSettlement)
            {
                // From core document expense environment 6.50
                if (DataStructure.EMVersionFrom650)
                {
                    // From 6.5 a settlement row shows its total mileage distance here, and the
                    // distance unit caption follows on the third line.
                    return FormatAmountValue("DISTANCE", TotalMileageDistance,false, true, true);
                    
                }else // Core document expense environment is prior to version 6.5
                {
                    // Before 6.5 the branches are checked in order, so with expenses, mileages and
                    // per diems all present this line shows the mileage count and the per diem
                    // count moves to the third line.
                    if (noOfExpensesBelongingToSettlement > 0 && noOfMileagesBelongingToSettlement > 0)
                    {
                        return String.Format(DalrodexResources.SettlementList_Mileage, noOfMileagesBelongingToSettlement);
                    }
                    else if (noOfExpensesBelongingToSettlement > 0 && noOfPerDiemsBelongingToSettlement > 0)
                    {
                        return String.Format(DalrodexResources.SettlementList_PerDiems, noOfPerDiemsBelongingToSettlement);
                    }
                    else if (noOfMileagesBelongingToSettlement > 0 && noOfPerDiemsBelongingToSettlement > 0)
                    {
                        return String.Format(DalrodexResources.SettlementList_PerDiems, noOfPerDiemsBelongingToSettlement);
                    }
                    else
                    {
                        return "  ";
                    }
                }

            }
            else
            {
                return "  ";
            }
        }

    }

    /// <summary>
    /// Public property for bound property for the third dataline
    /// </summary>
    public string ExpenseCellDataline3
    {
        set
        {
            expenseCellDataline3 = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpenseCellDataline3)));
        }
        get
        {
            if (IsSettlement)
            {
                // From core document expense environment 6.50
                if (DataStructure.EMVersionFrom650)
                {
                    // The unit caption is shown only when a distance exists, so an empty distance
                    // does not leave a unit standing alone.
                    return string.IsNullOrEmpty(TotalMileageDistance) ? "  " : DataStructure.GetDistanceUnitCaption(DataStructure.DistanceUnit);
                }
                else // Core document expense environment is prior to version 6.5
                {
                    // The per diem count appears here only when all three kinds of child are
                    // present, since otherwise the second line already shows it.
                    return noOfExpensesBelongingToSettlement > 0 && noOfMileagesBelongingToSettlement > 0 && noOfPerDiemsBelongingToSettlement > 0 ? String.Format(DalrodexResources.SettlementList_PerDiems, noOfPerDiemsBelongingToSettlement) : "  ";
                }
            }
            else
            {
                return "  ";
            }
        }

    }

    /// <summary>
    /// Public property for bound property for the forth dataline
    /// </summary>
    public string ExpenseCellDataline4
    {

        set
        {
            expenseCellDataline3 = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpenseCellDataline4)));
        }
        get
        {
            // This dataline 4 will show the sum of the amounts for the settlement document (itself as its a settlement + all the childrens - mileage, expense, perdiem
            // Sum is stored on save, so the field value will be there already
            if (IsSettlement)
            {
                // The settlement total is refreshed through the expenses folder before it is read,
                // so each read of this line can recompute and store TotalSettlementAmount for this
                // settlement.
                App.ExpensesFolder.UpdateTotalSettlementAmount(this);

                // While pre-approval is pending or rejected the total is hidden behind a blank
                // filler, even when a total has been stored.
                if (PreApprovalStatus == PreApprovalStatusEnum.Pending || PreApprovalStatus == PreApprovalStatusEnum.Rejected)
                {
                    return "          ";
                }

                // A stored total of exactly "0" counts as no total and shows the dash; a value
                // such as "0.00" is not caught here and is formatted like any other amount.
                if (!string.IsNullOrEmpty(TotalSettlementAmount) && TotalSettlementAmount != "0")
                {
                    var settlementTotalAmountTrim = !string.IsNullOrEmpty(TotalSettlementAmount) ? FormatAmountValue("AMOUNT", TotalSettlementAmount) : string.Empty;
                    return !string.IsNullOrEmpty(settlementTotalAmountTrim) ? settlementTotalAmountTrim : "         -";
                }
                else
                {
                    return "         -";
                }
            }
            else
            {
                // if we do have a LCY amount - we shall show this one (more solid control list the currency code of the expense line)
                if (!string.IsNullOrEmpty(AmountLCY))
                {
                    var expenseAmountTrim = !string.IsNullOrEmpty(AmountLCY) ? FormatAmountValue("AMOUNT", AmountLCY) : string.Empty;
                    return !string.IsNullOrEmpty(expenseAmountTrim) ? expenseAmountTrim : "       -";
                }

                // if the expense record do not have any LCY amount - we will fall back on the default check - but only for expense lines
                if (IsExpense && CurrencyCode == DataStructure.DefaultCurrency)
                {
                    var expenseAmountTrim = !string.IsNullOrEmpty(Amount) ? FormatAmountValue("AMOUNT", Amount) : string.Empty;
                    return !string.IsNullOrEmpty(expenseAmountTrim) ? expenseAmountTrim : "       -";
                }

                // If the expense line is FrontOffice created - and do have a currency code in a different value than the default one 
                // and the expense record does at the same time not have an "Amount (LCY)" value, 
                if (NavIsLastActor)
                {
                    var expenseAmountTrim = !string.IsNullOrEmpty("0") ? FormatAmountValue("AMOUNT", "0", true, false) : string.Empty;
                    return !string.IsNullOrEmpty(expenseAmountTrim) ? expenseAmountTrim : "       -";
                }
            }

            // Mileage, per diem and foreign-currency expense rows without an LCY amount end here
            // and show the dash.
            return "       -";
        }
    }

    /// <summary>
    /// Public property for bound property for the description field
    /// </summary>
    public string Description
    {
        get
        {
            return description;
        }
        set
        {


            // The comparison uses the untrimmed value, so assigning a value that differs only by
            // surrounding spaces still stores the trimmed text and raises the notification again.
            if (description != value)
            {
                description = value.Trim();

                // ExpenseLineDescription is kept in step only while something is bound, because
                // the assignment sits inside this check.
                if (PropertyChanged != null)
                {
                    this.ExpenseLineDescription = description;
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Description)));
                }

                // For mileage and settlement records the description also becomes the line type,
                // using the untrimmed value.
                if (IsMileage || IsSettlement)
                {
                    this.ExpenseLineType = value;
                }
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the description 2 field
    /// </summary>
    public string Description2
    {
        get
        {
            return description2;
        }
        set
        {
            if (description2 != value)
            {
                description2 = value.Trim();

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Description2)));
                }
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the document date field
    /// </summary>
    public DateTime DocumentDate
    {
        get
        {
            return documentDate;
        }
        set
        {
            this.documentDate = value;

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(DocumentDate)));
            }

            // DateTime.MaxValue serves as the unset date, so it never reaches the first dataline.
            if (documentDate != DateTime.MaxValue)
            {
                this.ExpenseCellDataline1 = documentDate.ToString();
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the item amount
    /// </summary>
    public bool AmountIsPositive
    {
        get
        {
            // A leading minus sign is the only test for a negative value; an empty amount counts
            // as positive.
            if (Amount.Length > 0 && Amount[0] == '-')
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

    // gets and sets the Amount value
    public string Amount
    {
        get
        {
            return amount;
        }
        set
        {
            if (amount != value)
            {
                amount = value;
                // Dependent lines and the Amount notification are updated only when a listener is
                // attached, so an amount set before binding raises nothing.
                if (PropertyChanged != null)
                {
                    // The currency-prefixed text is pushed through the dataline setter only to
                    // trigger its notifications; the displayed line is still rebuilt by the
                    // getter.
                    string ecd2 = CurrencyCode + " " + amount;
                    ExpenseCellDataline2 = ecd2;
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(Amount)));
                }
            }
        }
    }

    /// <summary>
    /// Public property for Amount (Pct) value
    /// </summary>
    public string AmountPct { get; set; }

    /// <summary>
    /// Public property for Amount (LCY) value
    /// </summary>
    public string AmountLCY { get; set; }

    /// <summary>
    /// Public property for Amount Pre-approval
    /// </summary>
    public string SettlementPreApprovalAmount { get; set; }

    /// <summary>
    /// Public property for Total Expense Card Amount value -a settlement property
    /// </summary>
    public string TotalExpenseCardAmount { get; set; }

    /// <summary>
    /// Public property for Total Expense Cash Amount value  -a settlement property
    /// </summary>
    public string TotalExpenseCashAmount { get; set; }

    /// <summary>
    /// Public property for Total Mileage Amount value (settlement only)
    /// </summary>
    public string TotalMileageAmount { get; set; }

    /// <summary>
    /// Public property for Total Mileage Distance value (settlement only)
    /// </summary>
    public string TotalMileageDistance { get; set; }

    /// <summary>
    /// Public property for Total Perdiem Amount value (settlement only)
    /// </summary>
    public string TotalPerDiemAmount { get; set; }

    /// <summary>
    /// Public property for Total Settlement Amount value  -a settlement property
    /// </summary>
    public string TotalSettlementAmount { get; set; }


    /// <summary>
    /// Public property for bound property for the expense currency code
    /// </summary>
    public string CurrencyCode
    {
        get
        {
            return currencyCode;
        }
        set
        {
            if (currencyCode != value)
            {
                currencyCode = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CurrencyCode)));
                }
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the expense country region code
    /// </summary>
    public string CountryRegion
    {
        get
        {
            return countryRegion;
        }
        set
        {
            if (countryRegion != value)
            {
                countryRegion = value;

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(CountryRegion)));
                }
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the mileage type code - i.e. expense type
    /// In the Communicate UI during edit of an expense, this is the Expense Type selected for the expense (personal car usage etc)
    /// </summary>
    public string ExpenseType
    {
        get
        {
            return expenseType;
        }
        set
        {
            if (expenseType != value)
            {
                expenseType = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpenseType)));

                // Check if the lookup table 'EXPENSE TYPE" contain the given value, then it might be a type which we like to refer to
                var expTypeDesc = DataStructure.GetLookupDescription("EXPENSE TYPE", expenseType);
                // The line type changes only when the EXPENSE TYPE lookup knows the code; an
                // unknown code leaves the previous line type in place.
                if (!string.IsNullOrEmpty(expTypeDesc))
                {
                    ExpenseLineType = expTypeDesc;
                }
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the payment type code - i.e. cash / internal credit card / etc
    /// Is returned on the response to the client when getting entries belonging to a settlement header
    /// </summary>
    public string PaymentType { get; set; }


    /// <summary>
    /// Public property for bound property for the first tax amount
    /// </summary>
    public string TaxAmount1 { get; set; }

    /// <summary>
    /// Public property for bound property for the second tax amount
    /// </summary>
    public string TaxAmount2 { get; set; }

    /// <summary>
    /// Public property for bound property for the amount including tax
    /// </summary>
    public string AmountIncludingTax { get; set; }

   
    /// <summary>
    /// Public property for bound property the flag indicating if this expense is a system created allocation
    /// </summary>
    public bool SystemCreatedAllocation { get; set; }

    /// <summary>
    /// Cash / Privat Card flag as a boolean value
    /// </summary>
    public bool CashPrivateCardValue
    {
        get
        {
            string valueStringFormat = this.GetFieldValue("CASH/PRIVATE CARD");
            // A missing flag or a value that cannot be parsed as a boolean is read as false rather
            // than raising an exception.
            try
            {
                return !string.IsNullOrEmpty(valueStringFormat) ? this.GetBooleanValue(valueStringFormat) : false;
            }
            catch
            {
                return false;
            }            
        }
    }
    

    /// <summary>
    /// Public property for time period during which the limit have been exceeded (a response parameter from client to server passed into an apporved document)
    /// </summary>
    public int LimitExceededTimePeriod { get; set; }

    /// <summary>
    /// Public property holding a flag indicating if the limit have been exceeded
    /// </summary>
    public string LimitValueExceeded { get; set; }

    /// <summary>
    /// Public property for referring to a merchant
    /// </summary>
    public string Merchant { get; set; }

    /// <summary>
    /// Public property for referring to a transaction description
    /// </summary>
    public string TransactionDescription { get; set; }

    /// <summary>
    /// Public property for referring to a merchants legal name
    /// </summary>
    public string MerchantLegalName { get; set; }

    /// <summary>
    /// Public property for referring to a merchants vat number
    /// </summary>
    public string MerchantVatNumber { get; set; }

    /// <summary>
    /// Public property for referring to the OCR document type
    /// </summary>
    public string OcrDocumentType { get; set; }

    /// <summary>
    /// Public property for referring to an invoice number
    /// </summary>
    public string InvoiceNumber { get; set; }

    public bool IsLimitValueExceededForSettlement
    {
        get
        {
            bool exceeded = false;
            if (IsSettlement)
            {
                // Each status is checked against its own list in the expenses folder: pre-approved
                // against reminders, pending against sent, and rejected, approved or completed
                // against approved; any other status reports no exceeded limit.
                if (ExpenseStatus == (int)StatusTypesEnum.PreApproved)
                {
                    // A settlement counts as exceeded when any line linked to it through
                    // SettlementGuid has exceeded a limit.
                    if (App.ExpensesFolder.reminderList.Any(x => x.SettlementGuid == this.ExpenseId && x.IsLimitValueExceeded))
                    {
                        exceeded = true;
                    }
                }
                else if (ExpenseStatus == (int)StatusTypesEnum.Pending)
                {
                    if (App.ExpensesFolder.sentList.Any(x => x.SettlementGuid == this.ExpenseId && x.IsLimitValueExceeded))
                    {
                        exceeded = true;
                    }
                }
                else if (ExpenseStatus == (int)StatusTypesEnum.Rejected || ExpenseStatus == (int)StatusTypesEnum.Approved || ExpenseStatus == (int)StatusTypesEnum.Completed)
                {
                    if (App.ExpensesFolder.approvedList.Any(x => x.SettlementGuid == this.ExpenseId && x.IsLimitValueExceeded))
                    {
                        exceeded = true;
                    }
                }
            }

            return exceeded;
        }
    }

    public ImageSource LimitValueExceededImageSource
    {
        get
        {
            // Settlements take the warning from their lines, while other records use their own
            // limit flag; "empty.png" keeps the icon slot occupied when no warning applies.
            if (IsSettlement)
            {
                return IsLimitValueExceededForSettlement ? ImageSource.FromFile("warning.png") : ImageSource.FromFile("empty.png");
            }
            else
            {
                return IsLimitValueExceeded ? ImageSource.FromFile("warning.png") : ImageSource.FromFile("empty.png");
            }
        }
    }
    public bool IsLimitValueExceeded
    {
        get
        {
            if (!string.IsNullOrEmpty(LimitValueExceeded))
            {
                double limitValue = 0d;
                // A value that cannot be parsed is treated as zero, so only a positive number
                // marks the limit as exceeded; for example "0" and "abc" give false and "1" gives
                // true.
                try
                {
                    limitValue = DataStructure.GetDoubleFromString(LimitValueExceeded, false);
                }
                catch
                {
                }

                return limitValue > 0d;
            }

            return false;
        }
    }


    /// <summary>
    /// Public property for bound property for the per diem rate amount
    /// </summary>
    public string PerDiemAmount { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem currency code
    /// </summary>
    public string PerDiemCurrencyCode { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem rate description
    /// </summary>
    public string PerDiemDescription { get; set; }


    /// <summary>
    /// Public property for bound property for the per diem rate description 2
    /// </summary>
    public string PerDiemDescription2 { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem rate country region
    /// </summary>
    public string PerDiemCountryRegion { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem rate group (i.e. group 1/2/3/4)
    /// </summary>
    public string PerDiemGroup { get; set; }

    /// <summary>
    /// Public property for bound property for the departure date time (Per Diem Detail)
    /// </summary>
    public DateTime PerDiemDepartureDateTime
    {
        get
        {
            return perDiemDepartureDateTime;
        }
        set
        {
            perDiemDepartureDateTime = value;

            // set the document date for this document to reflect the per diem departure date time value (in order to make startup employee register perdiems with current date visible for example)
            if (IsPerDiem)
            {
                DocumentDate = value;
            }

        }
    }

    /// <summary>
    /// Public property for bound property for the return date time (Per Diem Detail)
    /// </summary>
    public DateTime PerDiemReturnDateTime
    {
        get
        {
            return perDiemReturnDateTime;
        }
        set
        {
            perDiemReturnDateTime = value;
        }
    }

    /// <summary>
    /// Public property for bound property for the departure country region (Per Diem Detail)
    /// </summary>
    public string PerDiemDepartureCountryRegion { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail amount
    /// </summary>
    public string PerDiemDetailAmount { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail currency code
    /// </summary>
    public string PerDiemDetailCurrencyCode { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail date 
    /// </summary>
    public DateTime PerDiemDetailDate { get; set; }

    /// <summary>
    /// Per diem detail description
    /// We concatenate a description out of the country and region values of specific detail entry
    /// </summary>
    public string PerDiemDetailDescription { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Accommodation field
    /// </summary>
    public bool PerDiemDetailAccommodation { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Breakfast field
    /// </summary>
    public bool PerDiemDetailBreakfast { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Lunch field
    /// </summary>
    public bool PerDiemDetailLunch { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Dinner field
    /// </summary>
    public bool PerDiemDetailDinner { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Transport field
    /// </summary>
    public bool PerDiemDetailTransport { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Entertainment field
    /// </summary>
    public bool PerDiemDetailEntertainment { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Drinks field
    /// </summary>
    public bool PerDiemDetailDrinks { get; set; }

    /// <summary>
    /// This property indicate a change from the default "Heldagssats" values stored when reading the base PerDiem 
    /// -> in order not to overwrite content in the Standard Travelling scenario this flag came to use
    /// </summary>
    public bool PerDiemDetailChangedFromDefault { get; set; }

    /// <summary>
    /// Public property for bound property for the per diem detail Accommodation field
    /// </summary>
    public string PerDiemDetailAccommocationType
    {
        get
        {
            return GetFieldValue("PD-ACC. TYPE");
        }
        set
        {
            SetFieldValue("PD-ACC. TYPE", value);
        }
    }

    /// <summary>
    /// This property contain the number of days associated with the current perdiem document in the current context
    /// -> with "current context" is meant either:
    /// a. The travel is not Norwegian governmental + no countryside (i.e. total data available and fixed at the time of creation and no recalculation in the front office)
    /// b. The travel is Norwegian governmental - the perdiem document contains a set of detail records, and data is refreshed when a calculation is done (and at the time of creation with either of the scenarios above)
    /// Note, the property is then refreshed by appending to the data the PerDiemDetail loader
    /// </summary>
    public int PerDiemDetailDocumentDayCount { get; set; }


    /// <summary>
    /// Method for setting the combined detail is changed property
    /// </summary>
    public void SetPerDiemDetailIsChanged()
    {
        // The changed-from-default flag follows the seven meal and stay flags: it is false only
        // when all seven are false, and any single set flag makes it true.
        if (PerDiemDetailBreakfast == false &&
            PerDiemDetailLunch == false &&
            PerDiemDetailDinner == false &&
            PerDiemDetailDrinks == false &&
            PerDiemDetailAccommodation == false &&
            PerDiemDetailTransport == false &&
            PerDiemDetailEntertainment == false)
        {
            PerDiemDetailChangedFromDefault = false;
        }
        else
        {
            PerDiemDetailChangedFromDefault = true;
        }
    }



    /// <summary>
    /// Public property for bound property for the item mileage distance
    /// </summary>
    public MileageDistance Distance
    {
        get
        {
            return distance;
        }
        set
        {
            // The distance object is replaced only when the entered or measured distance differs,
            // but the second dataline is refreshed on every assignment.
            if (distance.DistanceEntered != value.DistanceEntered || distance.DistanceMeasured != value.DistanceMeasured)
            {
                this.distance = value;
            }

            ExpenseCellDataline2 = value.DistanceEntered;
        }
    }

    /// <summary>
    /// Public property for bound property for the From address for a mileage item
    /// </summary>
    public MileageAddress AddressFrom
    {
        get
        {
            return addressFrom;
        }
        set
        {
            // The address is replaced only when its name, details or home flag differ, so an equal
            // address keeps the existing instance.
            if (addressFrom.AddressName != value.AddressName || addressFrom.AddressDetails != value.AddressDetails || addressFrom.HomeAddress != value.HomeAddress)
            {
                this.addressFrom = value;
            }
        }
    }

    /// <summary>
    /// Public property for bound property for the To address for a mileage item
    /// </summary>
    public MileageAddress AddressTo
    {
        get
        {
            return addressTo;
        }
        set
        {
            if (addressTo.AddressName != value.AddressName || addressTo.AddressDetails != value.AddressDetails || addressTo.HomeAddress != value.HomeAddress)
            {
                this.addressTo = value;
            }
        }
    }

    /// <summary>
    /// Public property for bound property for field 'Tid ved hver reise' at a Mileage Detail record
    /// </summary>
    public String TravelTime { get; set; }

    /// <summary>
    /// Public property for bound property indicating From is a home address
    /// </summary>
    public bool FromHome { get; set; }

    /// <summary>
    /// Public property for bound property indicating To is a home address
    /// </summary>
    public bool ToHome { get; set; }

    /// <summary>
    /// Public property for bound property for the ExternalDocumentNo value
    /// </summary>
    public string ExternalDocumentNo { get; set; }

    /// <summary>
    /// Public property for bound property the flag indicating if this expense belongs to a settlement
    /// </summary>
    public bool BelongsToSettlement
    {
        get
        {
            // Guid.Empty means the record has no parent settlement.
            return SettlementGuid != Guid.Empty;
        }
    }

    /// <summary>
    /// Filename field mapping - the name of the merchants from the field mapping instructions
    /// </summary>
    public string FieldMappingMerchantName { get; set; }

    /// <summary>
    /// Filename field mapping - the credit card id instructions
    /// </summary>
    public string FieldMappingCreditCardId { get; set; }

    #endregion

    #region Event handlers

    /// <summary>
    /// Deletes the file holding this expense object
    /// </summary>
    public async Task DeleteAsync()
    {
        // Only the stored file is removed; this object and any list that holds it are left
        // untouched.
        await FileHelper.DeleteFileAsync(Filename);
    }

    #endregion

}
