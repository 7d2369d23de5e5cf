/*
 * Keeps the expense screen's lists and counters in step. AddExpenseToListView puts an expense into
 * the visible Expenses list only when it is not already there and its group is the one on show,
 * and the remove methods take single entries out by id or by file name. ClearAllExpenseLists
 * empties the visible list and the per-state lists, then zeroes the counters shown through
 * expenseInfoPart. GetExpense and IsExpenseSubmitted look entries up in the per-state lists, and
 * AddContactsFromNAV rebuilds and sorts contactList from XML text. The flags, group and counters
 * are static, so every instance shares them.
 */
using ZennoRa.Pages;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace ZennoRa;

public partial class ExpensesFolder : INotifyPropertyChanged
{
    /// <summary>
    /// Static, so every ExpensesFolder instance reads and writes the same flags and group.
    /// currentExpensesGroup starts at -1, so AddExpenseToListView adds nothing until the group is
    /// set to the value a caller passes.
    /// </summary>
    private static bool syncIsRunning = false;
    private static bool totalSettlementAmountIsRunning = false;
    private static int currentExpensesGroup = -1;

    /// <summary>
    /// Static per-state counters; ClearAllExpenseLists sets them to zero and writes the reminder,
    /// draft, sent, approved and, when asked, submitted counts into expenseInfoPart as text.
    /// </summary>
    private static int noOfReminders = 0;
    private static int noOfDrafts = 0;
    private static int noOfSubmitted = 0;
    private static int noOfSent = 0;
    private static int noOfErrors = 0;
    private static int noOfApproved = 0;
    private static int noOfSettlements = 0;

    /// <summary>
    /// Group numbers of the document lists (RefreshDocumentList): 16 is the history.
    /// </summary>
    public static class DocListGroupDefinition
    {
        public const int History = 16;
    }

    /// <summary>
    /// RegistrationType values (FieldBelongsTo numbers) of the documents in the lists.
    /// </summary>
    public static class expenseType
    {
        public const int Mileage = 1;
        public const int Expense = 2;
        public const int Settlement = 4;
        public const int Diem = 8;
    }

    /// <summary>
    /// Adds only when ExpensesListContainId finds no match for the expense's ExpenseId and the
    /// caller's group equals currentExpensesGroup. For example, with currentExpensesGroup at 16
    /// (History), a call with 16 adds the expense and a call with 2 does nothing.
    /// </summary>
    public async Task AddExpenseToListView(Expense expense, int ifCurrentGropViewIs)
    {
        // Any exception from the check or the add is swallowed, so the caller sees no error.
        try
        {
            if (!ExpensesListContainId(expense.ExpenseId) &&
                (currentExpensesGroup == ifCurrentGropViewIs))
            {
                Expenses.Add(expense);
            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// Empties the visible list and every group list, then resets the group counters. When
    /// clearSubmittedList is false, submittedList, its counter and its label keep their values.
    /// Returns false when clearing failed.
    /// </summary>
    public async Task<bool> ClearAllExpenseLists(bool clearSubmittedList)
    {
        try
        {
            // count is read once before the loop, so removing index 0 count times empties the list
            // even though Count shrinks on each pass. Any skips a list that is already empty.
            if (Expenses.Any())
                for (int i = 0, count = Expenses.Count(); i < count; i++)
                    Expenses.RemoveAt(0);

            if (reminderList.Any())
                for (int i = 0, count = reminderList.Count(); i < count; i++)
                    reminderList.RemoveAt(0);

            if (draftList.Any())
                for (int i = 0, count = draftList.Count(); i < count; i++)
                    draftList.RemoveAt(0);

            if (clearSubmittedList)
                if (submittedList.Any())
                    for (int i = 0, count = submittedList.Count(); i < count; i++)
                        submittedList.RemoveAt(0);

            if (sentList.Any())
                for (int i = 0, count = sentList.Count(); i < count; i++)
                    sentList.RemoveAt(0);

            if (errorList.Any())
                for (int i = 0, count = errorList.Count(); i < count; i++)
                    errorList.RemoveAt(0);

            if (approvedList.Any())
                for (int i = 0, count = approvedList.Count(); i < count; i++)
                    approvedList.RemoveAt(0);

            if (sentList.Any())
                for (int i = 0, count = sentList.Count(); i < count; i++)
                    sentList.RemoveAt(0);


            // The counters are reset only after every list is emptied; an exception while clearing
            // skips the resets and the method returns false.
            noOfReminders = 0;
            noOfDrafts = 0;
            if (clearSubmittedList)
                noOfSubmitted = 0;
            noOfSent = 0;
            noOfErrors = 0;
            noOfApproved = 0;

            expenseInfoPart.ReminderCounterAll = noOfReminders.ToString();
            expenseInfoPart.DraftCounterAll = noOfDrafts.ToString();
            if (clearSubmittedList)
                expenseInfoPart.SubmittedCounterAll = noOfSubmitted.ToString();
            expenseInfoPart.SentCounterAll = noOfSent.ToString();
            expenseInfoPart.ApprovedCounterAll = noOfApproved.ToString();
        }
        catch
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Matches on Filename, not on the id; an empty Expenses list gives false.
    /// </summary>
    public bool ExpensesListContainId(string filename)
    {
        return Expenses.Any(x => x.Filename == filename);
    }
    /// <summary>
    /// First throws when nothing matches, and the catch swallows that, so an absent id changes
    /// nothing. When several entries share the id, only the first is removed.
    /// </summary>
    public void ExpensesListRemoveId(Guid id)
    {
        try
        {
            Expense tst = Expenses.Where(x => x.ExpenseId == id).ToList().First();
            Expenses.Remove(tst);
        }
        catch
        {

        }
    }
    public void ExpensesListRemoveId(string filename)
    {
        try
        {
            Expense tst = Expenses.Where(x => x.Filename == filename).ToList().First();
            Expenses.Remove(tst);
        }
        catch
        {

        }
    }
    /// <summary>
    /// A linear scan of submittedList by ExpenseId; an empty list returns false.
    /// </summary>
    bool IsExpenseSubmitted(Guid expenseId)
    {
        foreach (var vHeader in submittedList)
        {
            if (expenseId == vHeader.ExpenseId)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Searches reminderList, draftList, sentList, errorList and approvedList in that order and
    /// returns the first match, so an id found in two lists comes from the earlier one. Returns
    /// null when no list holds it.
    /// </summary>
    public Expense GetExpense(Guid expenseId)
    {
        for (int i = 0; i <= reminderList.Count() - 1; i++)
        {
            if (expenseId == reminderList[i].ExpenseId)
            {
                return reminderList[i];
            }
        }
        for (int i = 0; i <= draftList.Count() - 1; i++)
        {
            if (expenseId == draftList[i].ExpenseId)
            {
                return draftList[i];
            }
        }
        for (int i = 0; i <= sentList.Count() - 1; i++)
        {
            if (expenseId == sentList[i].ExpenseId)
            {
                return sentList[i];
            }
        }
        for (int i = 0; i <= errorList.Count() - 1; i++)
        {
            if (expenseId == errorList[i].ExpenseId)
            {
                return errorList[i];
            }
        }
        for (int i = 0; i <= approvedList.Count() - 1; i++)
        {
            if (expenseId == approvedList[i].ExpenseId)
            {
                return approvedList[i];
            }
        }
        return null;
    }

    /// <summary>
    /// contactList is cleared only after parsing succeeds, so malformed text leaves the old list in
    /// place. An exception later in the loop is swallowed and leaves a partly rebuilt, unsorted
    /// list.
    /// </summary>
    async Task AddContactsFromNAV(string contactsText)
    {
        try
        {
            XElement data = XElement.Parse(contactsText);
            IEnumerable<XElement> contactsNav = data.Elements("Contact");

            contactList.Clear();
            foreach (XElement contactNav in contactsNav)
            {
                ///FirstName
                var first = DataStructure.ReadRegAttributeString(contactNav, "FirstName", string.Empty);
                var middle = DataStructure.ReadRegAttributeString(contactNav, "MiddleName", string.Empty);
                var last = DataStructure.ReadRegAttributeString(contactNav, "LastName", string.Empty);
                // A contact is kept when at least one name part is non-empty. A contact with no
                // name is skipped along with its companies, addresses and emails.
                if (!string.IsNullOrEmpty(first) || (!string.IsNullOrEmpty(middle) || (!string.IsNullOrEmpty(last))))
                {
                    ContactDetail contactDetail = new(first, middle, last);

                    //CompanyName
                    var companiesNav = contactNav.Element("Companies")?.Elements("Company") ?? Enumerable.Empty<XElement>();
                    foreach (XElement companyNav in companiesNav)
                    {
                        var companyName = DataStructure.ReadRegAttributeString(companyNav, "CompanyName", string.Empty);
                        if (!string.IsNullOrEmpty(companyName))
                            contactDetail.CompanyList.Add(companyName);
                    }

                    ///Addresses
                    var adressesNav = contactNav.Element("Addresses")?.Elements("Address") ?? Enumerable.Empty<XElement>();
                    foreach (XElement addressNav in adressesNav)
                    {
                        var adressType = DataStructure.ReadRegAttributeString(addressNav, "AddressType", "Home");
                        var street1 = DataStructure.ReadRegAttributeString(addressNav, "StreetAddress1", string.Empty);
                        var street2 = DataStructure.ReadRegAttributeString(addressNav, "StreetAddress2", string.Empty);
                        var postcode = DataStructure.ReadRegAttributeString(addressNav, "PostalCode", string.Empty);
                        var city = DataStructure.ReadRegAttributeString(addressNav, "City", string.Empty);
                        var state = DataStructure.ReadRegAttributeString(addressNav, "Region", string.Empty);
                        var country = DataStructure.ReadRegAttributeString(addressNav, "Country", string.Empty);

                        // Needs both StreetAddress1 and City. The address is stored as six
                        // ';'-joined fields: street1, street2, postal code, city, region, country.
                        // Empty parts stay in, so each field keeps its position.
                        if (!string.IsNullOrEmpty(street1) && !string.IsNullOrEmpty(city))
                            contactDetail.AddressList.Add(street1 + ";" + street2 + ";" + postcode + ";" + city + ";" + state + ";" + country);
                    }
                    //Emails
                    var emailsNav = contactNav.Element("Emails")?.Elements("Email") ?? Enumerable.Empty<XElement>();
                    foreach (XElement emailNav in emailsNav)
                    {
                        string email = DataStructure.ReadRegAttributeString(emailNav, "EmailAddress", string.Empty);
                        if (!string.IsNullOrEmpty(email))
                            contactDetail.EmailList.Add(email);
                    }

                    if (!IsContactInList(contactDetail))
                        contactList.Add(contactDetail);
                }
            }
            // Sorts once, after every contact has been added.
            SortContactList(1);
        }
        catch
        {

        }
    }

    public void DebugWriteState(string message)
    {
    }


}
