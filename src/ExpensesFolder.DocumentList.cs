/*
 * Builds the Expenses rows shown for each document group from the draft, reminder, submitted,
 * sent, approved and companyless lists, filtering them by per-type flags, status flags, submitter
 * and reconcile state. RefreshDocumentList is the entry point: it picks a branch by group code,
 * which ActiveGroupDefinition derives from the active button. Group 16 (history) is paged in
 * blocks of numberOfHistoryDocumentsPrUpdate. From version 6.5 this pages over a sorted
 * HistoryDocumentsToPickFrom list built by CreateHistorySourceList. Before 6.5,
 * AddApprovedElementsToList and then AddSentElementsToList insert sections under headers. Resume
 * markers (LastLoadedHistoryDocument, LastHistoryDocument_Approved, LastHistoryDocument_Sent,
 * approvedListIsDone) carry paging state between calls, and SetAnyDocumentsStatus accumulates the
 * Any* flags that ClearAnyDocumentsStatus resets.
 */
using System.ComponentModel;
using ZennoRa.Resx;

namespace ZennoRa;

public partial class ExpensesFolder : INotifyPropertyChanged
{
    /// <summary>
    /// Maps ActiveMainView.ActiveButtonAction to a group code for RefreshDocumentList. Action 2
    /// gives 16, the history group, in both API modes. Every other action gives 0 under API version
    /// 1 and 3 otherwise, because the case 0 and default branches return the same value.
    /// </summary>
    public int ActiveGroupDefinition
    {
        get
        {
            if (DataStructure.IsApiVersion1)
                switch (ActiveMainView.ActiveButtonAction)
                {
                    case 0:
                        return 0;
                    case 2:
                        return 16;
                    default:
                        return 0;
                }

            switch (ActiveMainView.ActiveButtonAction)
            {
                case 0:
                    return 3;
                case 2:
                    return 16;
                default:
                    return 3;
            }
        }
    }

    /// <summary>
    /// Resets every type and status filter to show and sets the reconcile filter to 0, which
    /// IsMarkedFilterAllowed treats as no filtering. It also empties submittedByUserList; with that
    /// list empty, IsDelegateFilterAllowed finds no key and returns true, and
    /// FilterAllDefinedHistoryList counts all submitters as selected.
    /// </summary>
    public void ClearAllFilter()
    {
        DocumentListShowExpensesCashPrivate = true;
        DocumentListShowExpensesCompanyCard = true;
        DocumentListShowMileage = true;
        DocumentListShowSettlements = true;
        DocumentListShowPerDiem = true;

        HistoryListShowExpensesCompanyCard = true;
        HistoryListShowExpensesCashPrivate = true;
        HistoryListShowMileage = true;
        HistoryListShowSettlements = true;
        HistoryListShowPerDiem = true;

        HistoryListShowStatusRejected = true; 
        HistoryListShowStatusSubmitted = true;
        HistoryListShowStatusApproved = true;
        HistoryListShowStatusCompleted = true;

        HistoryShowReconcileFilter = 0;

        submittedByUserList.Clear();
    }

    /// <summary>
    /// Each argument is a bit mask: 1 cash/private, 2 company card, 4 mileage, 8 settlements, 16
    /// per diem. A set bit forces that filter on and a clear bit leaves it unchanged, so filters
    /// are only ever switched on here. Example: openListNewAddedTypes = 5 (1|4) turns on
    /// cash/private and mileage for the open list and leaves the history list alone.
    /// </summary>
    public void ClearFilterIfNeeded(int openListNewAddedTypes, int historyListNewAddedTypes)
    {
        if ((openListNewAddedTypes & 1) == 1)
            DocumentListShowExpensesCashPrivate = true;

        if ((openListNewAddedTypes & 2) == 2)
            DocumentListShowExpensesCompanyCard = true;

        if ((openListNewAddedTypes & 4) == 4)
            DocumentListShowMileage = true;

        if ((openListNewAddedTypes & 8) == 8)
            DocumentListShowSettlements = true;

        if ((openListNewAddedTypes & 16) == 16)
            DocumentListShowPerDiem = true;


        if ((historyListNewAddedTypes & 1) == 1)
            HistoryListShowExpensesCashPrivate = true;

        if ((historyListNewAddedTypes & 2) == 2)
            HistoryListShowExpensesCompanyCard = true;

        if ((historyListNewAddedTypes & 4) == 4)
            HistoryListShowMileage = true;

        if ((historyListNewAddedTypes & 8) == 8)
            HistoryListShowSettlements = true;

        if ((historyListNewAddedTypes & 16) == 16)
            HistoryListShowPerDiem = true;
    }

    /// <summary>
    /// The approved header sits at index 1 because index 0 holds the empty placeholder row added
    /// before it. With fewer than two rows, or any other row type at index 1, the section is not
    /// treated as collapsed.
    /// </summary>
    private bool IsApprovedSectionCollapsed()
    {
        if (Expenses.Count >= 2 && Expenses[1].IsListSectionBox == 2 &&
            !Expenses[1].ListSectionBoxExpanded)
            return true;

        return false;
    }

    // Could happen that sent elements was handled in another updatelist round, so new sent header must be created
    private bool HistorySentSectionHeaderFound()
    {
        try
        {
            // Header rows use IsListSectionBox 1 for the sent section and 2 for the approved
            // section, matching the Insert calls below. Any exception during the scan is treated
            // as "no header".
            return Expenses.Any(x => x.IsListSectionBox == 1);
        }
        catch
        {
            return false;
        }
    }

    // returns startIndex to insert next document
    public int AddApprovedElementsToList(int startIndex, bool addHeaderSection = true, bool addToList = false)
    {
        // Index 2 is the position just below the placeholder (0) and the collapsed header (1), so
        // the caller inserts sent documents there without adding any approved ones.
        if (IsApprovedSectionCollapsed())
            return 2;


        // Collects the IDs of every approved settlement. A document whose GetSettlementGuid points
        // at one of them is skipped, so it appears only through its settlement.
        List<Guid> selectedSettlements = new();
        var firstDocument = true;

        // Filter flags are read once into locals so the whole pass uses one consistent set of
        // values.
        var showExpensesCompanyCard = HistoryListShowExpensesCompanyCard;
        var showExpensesCashPrivate = HistoryListShowExpensesCashPrivate;
        var showMileage = HistoryListShowMileage;
        var showSettlements = HistoryListShowSettlements;
        var showPerDiem = HistoryListShowPerDiem;

        var sectionHeaderStartIndex = startIndex;

        try
        {
            var documentsToAddList = new List<Expense>();
            foreach (var documentToCheck in App.ExpensesFolder.approvedList)
                if (documentToCheck.IsSettlement)
                    selectedSettlements.Add(documentToCheck.ExpenseId);

            var approvedCounter = 0;
            foreach (var document in App.ExpensesFolder.approvedList)
            {
                var expenseSettlementsId = document.GetSettlementGuid();

                if (document.IsExpenseCompanyCard && showExpensesCompanyCard ||
                    document.IsExpenseCashPrivate && showExpensesCashPrivate || document.IsMileage && showMileage ||
                    document.IsSettlement && showSettlements || document.IsPerDiem && showPerDiem)
                    if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                    {
                        // Runs for every document that passes the filters, before paging, so the
                        // Any* flags reflect the whole filtered approved list and not just the
                        // page inserted.
                        SetAnyDocumentsStatus(document, true);

                        // Settlements go to the front and other documents to the end; the
                        // ExpenseCompare sort below then decides the final order.
                        if (document.IsSettlement)
                            documentsToAddList.Insert(0, document);
                        else
                            documentsToAddList.Add(document);

                        approvedCounter++;
                    }
            }

            documentsToAddList.Sort(new ExpenseCompare());
            var addCounter = 0;

            // On a fresh build (addToList false), insertion starts at once. When appending another
            // page, documents are stepped over until LastHistoryDocument_Approved is met, and
            // insertion resumes with the one after it. Example: the previous page ended at D25, so
            // D1 to D25 are skipped, the flag turns on at D25, and D26 is the first document
            // inserted.
            var lastHistoryApprovedFoundInCurrentList = !addToList;

            foreach (var document in documentsToAddList)
            {
                // On a fresh build, the empty placeholder row is appended first. Both indexes
                // advance so the header lands after it. When appending, the placeholder is already
                // present, but the indexes still advance to step over it.
                if (firstDocument && addHeaderSection)
                {
                    if (!addToList)
                        Expenses.Add(new Expense(string.Empty, 2)
                        {
                            ExpenseId = Guid.Empty, EmptyExpense = true
                        });

                    startIndex++;
                    sectionHeaderStartIndex++;
                }

                if (firstDocument)
                {
                    // The type-2 header is inserted only on a pass that will insert documents, and
                    // only while startIndex is a valid Insert position (at most Count). When
                    // appending, the header already exists and startIndex just steps over it.
                    if (addHeaderSection &&
                        lastHistoryApprovedFoundInCurrentList &&
                        addCounter < numberOfHistoryDocumentsPrUpdate &&
                        startIndex <= Expenses.Count) // No header should be added if no documents are added
                        Expenses.Insert(startIndex,
                            new Expense(string.Empty, 2)
                            {
                                IsListSectionBox = 2,
                                ListSectionBoxExpanded = true,
                                Description = DalrodexResources.ExpensesSubTitle_Approved
                            });

                    startIndex++;
                    firstDocument = false;
                }

                // Inserts until the page limit is reached. The next document then sets startIndex
                // to -1, which tells RefreshDocumentList the page is full and the sent section
                // must wait. If the list runs out exactly at the limit, the loop ends normally and
                // a real index is returned.
                if (lastHistoryApprovedFoundInCurrentList && addCounter < numberOfHistoryDocumentsPrUpdate)
                {
                    Expenses.Insert(startIndex, document);
                    // LastHistoryDocument_Approved is the resume marker that the next appended
                    // page searches for.
                    LastApprovedDocumentInList = document;
                    LastHistoryDocument_Approved = document;
                    addCounter++;
                }
                else if (addCounter == numberOfHistoryDocumentsPrUpdate)
                {
                    startIndex = -1;
                    break;
                }

                // This check follows the insert branch, so the marker document itself is skipped
                // and the next one is the first inserted.
                if (!lastHistoryApprovedFoundInCurrentList && document == LastHistoryDocument_Approved)
                    lastHistoryApprovedFoundInCurrentList = true;

                // Advances for skipped documents too, so startIndex keeps pointing past rows
                // already in the list.
                startIndex++;
            }

            // The header shows the total filtered count, not the page size. Example: startIndex 0
            // becomes 1 after the placeholder, and the header at index 1 receives approvedCounter.
            if (approvedCounter > 0 && !addToList)
                Expenses[sectionHeaderStartIndex].NoOfElementsInSection = approvedCounter;

            return startIndex;
        }
        catch (Exception e)
        {
            // Any exception is reported to App Center and -1 is returned. The caller treats -1
            // like a full page and does not add the sent section.
            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            return -1;
        }
    }

    /// <summary>
    /// Mirrors AddApprovedElementsToList for the sent section, with these differences: there is no
    /// collapse check and no exception handling, and the placeholder is added only when Expenses is
    /// empty. The header is skipped if a type-1 header already exists, documents already in
    /// Expenses are not inserted again, and the header count is written also when appending.
    /// </summary>
    public int AddSentElementsToList(int startIndex, bool addHeaderSection = true, bool addToList = false)
    {
        List<Guid> selectedSettlements = new();
        var firstDocument = true;

        var showExpensesCompanyCard = HistoryListShowExpensesCompanyCard;
        var showExpensesCashPrivate = HistoryListShowExpensesCashPrivate;
        var showMileage = HistoryListShowMileage;
        var showSettlements = HistoryListShowSettlements;
        var showPerDiem = HistoryListShowPerDiem;

        var sectionHeaderStartIndex = startIndex;

        var documentsToAddList = new List<Expense>();
        foreach (var document in App.ExpensesFolder.sentList)
            if (document.IsSettlement)
                selectedSettlements.Add(document.ExpenseId);

        var sentCounter = 0;
        foreach (var document in App.ExpensesFolder.sentList)
        {
            var expenseSettlementsId = document.GetSettlementGuid();

            if (document.IsExpenseCompanyCard && showExpensesCompanyCard ||
                document.IsExpenseCashPrivate && showExpensesCashPrivate || document.IsMileage && showMileage ||
                document.IsSettlement && showSettlements || document.IsPerDiem && showPerDiem)
                if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                {
                    SetAnyDocumentsStatus(document, true);

                    if (document.IsSettlement)
                        documentsToAddList.Insert(0, document);
                    else
                        documentsToAddList.Add(document);

                    sentCounter++;
                }
        }

        documentsToAddList.Sort(new ExpenseCompare());
        var addCounter = 0;

        var sentHeaderFound = HistorySentSectionHeaderFound();
        // Inserts immediately on a fresh build, while the approved section is not yet finished (so
        // the sent section starts from its first document), or when no sent document has been
        // inserted yet. Otherwise documents are skipped until LastHistoryDocument_Sent is met.
        var lastHistorySentFoundInCurrentList = !addToList || !approvedListIsDone || LastHistoryDocument_Sent == null;

        foreach (var document in documentsToAddList)
        {
            // Happens when nothing was placed before the sent section, for example when no
            // approved document passed the filters. Both indexes then shift by one for the new
            // placeholder.
            if (!Expenses.Any())
            {
                Expenses.Add(new Expense(string.Empty, 2) {ExpenseId = Guid.Empty, EmptyExpense = true});
                startIndex++;
                sectionHeaderStartIndex++;
            }

            if (firstDocument)
            {
                // A sent header is not duplicated if an earlier paging round already created one.
                // startIndex still advances past the header position.
                if (!sentHeaderFound &&
                    addHeaderSection &&
                    lastHistorySentFoundInCurrentList &&
                    addCounter < numberOfHistoryDocumentsPrUpdate)
                    Expenses.Insert(startIndex,
                        new Expense(string.Empty, 2)
                        {
                            IsListSectionBox = 1,
                            ListSectionBoxExpanded = true,
                            Description = DalrodexResources.ExpensesSubTitle_Sent
                        });

                startIndex++;
                firstDocument = false;
            }

            // The Contains check keeps a document that is already shown from being inserted twice.
            // Such a document still advances startIndex below.
            if (lastHistorySentFoundInCurrentList
                && addCounter < numberOfHistoryDocumentsPrUpdate
                && !Expenses.Contains(document))
            {
                Expenses.Insert(startIndex, document);
                LastHistoryDocument_Sent = document;
                addCounter++;
            }
            else if (addCounter == numberOfHistoryDocumentsPrUpdate)
            {
                startIndex = -1;
                break;
            }

            if (!lastHistorySentFoundInCurrentList && document == LastHistoryDocument_Sent)
                lastHistorySentFoundInCurrentList = true;

            startIndex++;
        }

        // Writes the total filtered sent count to the row at sectionHeaderStartIndex, which is
        // where the header is inserted on a fresh build.
        if (sentCounter > 0)
            Expenses[sectionHeaderStartIndex].NoOfElementsInSection = sentCounter;

        return startIndex;
    }

    public bool FilterAllDefinedDocumentList()
    {
        // True when the cash/private, company card, mileage and settlement flags for the open list
        // are all on.
        return DocumentListShowExpensesCashPrivate && DocumentListShowExpensesCompanyCard && DocumentListShowMileage &&
               DocumentListShowSettlements;
    }

    public bool FilterAllDefinedHistoryList()
    {
        // Before 6.5, only the four type flags are checked. From 6.5, all four status flags must
        // also be on, every submitter value must be true, and the reconcile filter must be 0. An
        // empty submitter list counts as all selected.
        if (!DataStructure.EMVersionFrom650)
            return HistoryListShowExpensesCashPrivate && HistoryListShowExpensesCompanyCard && HistoryListShowMileage &&
                   HistoryListShowSettlements;

        var selectAll = true;

        foreach (var filterUser in submittedByUserList)
            if (!filterUser.Value)
            {
                selectAll = false;
                break;
            }

        return HistoryListShowExpensesCashPrivate && HistoryListShowExpensesCompanyCard && HistoryListShowMileage &&
               HistoryListShowSettlements && HistoryListShowStatusRejected && HistoryListShowStatusSubmitted &&
               HistoryListShowStatusApproved && HistoryListShowStatusCompleted && selectAll &&
               HistoryShowReconcileFilter == 0;
    }

    public void UpdateSectionNumbers()
    {
        // Clears the displayed count text on both header kinds (1 sent, 2 approved).
        foreach (var expense in Expenses)
            if (expense.IsListSectionBox == 2 || expense.IsListSectionBox == 1)
                expense.NumberOfDocumentsInSection = string.Empty;
    }

    public void ClearAnyDocumentsStatus()
    {
        // Must run before a new pass of SetAnyDocumentsStatus, because that method only ever sets
        // these flags to true and never resets them.
        AnyExpenseCard = false;
        AnyExpenseCash = false;
        AnySettlements = false;
        AnyPerDiems = false;
        AnyMileages = false;
        AnyStatusRejected = false;
        AnyStatusSubmitted = false;
        AnyStatusApproved = false;
        AnyStatusCompleted = false;
    }

    /// <summary>
    /// Only documents without a SettlementGuid count, so documents attached to a settlement do not
    /// raise the Any* flags.
    /// </summary>
    private void SetAnyDocumentsStatus(Expense expense, bool isHistoryList)
    {
        // Dont have really have to check status on all documents, but easier to add the same test on all documents. Compare to filter check --> otherwise some expenses will not be visible
        if (expense.SettlementGuid == Guid.Empty)
        {
            switch (expense.RegistrationType)
            {
                case expenseType.Expense:
                {
                    // The card and cash conditions are exact complements, so each expense sets
                    // exactly one of them. Example: BankTransaction false and CashPrivateCardValue
                    // true gives cash. BankTransaction true gives card whatever the card value is.
                    AnyExpenseCard = expense.BankTransaction || !expense.CashPrivateCardValue || AnyExpenseCard;
                    AnyExpenseCash = !expense.BankTransaction && expense.CashPrivateCardValue || AnyExpenseCash;
                    break;
                }
                case expenseType.Mileage:
                {
                    AnyMileages = true;
                    break;
                }
                case expenseType.Diem:
                {
                    AnyPerDiems = true;
                    break;
                }
                case expenseType.Settlement:
                {
                    AnySettlements = true;
                    break;
                }
            }

            // Status flags are gathered only for history lists. ForwardList, Forwarded and any
            // status not listed set no flag.
            if (isHistoryList)
                switch (expense.ExpenseStatus)
                {
                    case ExpenseStatusObject.ForwardList:
                    case ExpenseStatusObject.Forwarded:
                    {
                        break;
                    }
                    case ExpenseStatusObject.Rejected:
                    {
                        AnyStatusRejected = true;
                        break;
                    }
                    case ExpenseStatusObject.Submitted:
                    {
                        AnyStatusSubmitted = true;
                        break;
                    }
                    case ExpenseStatusObject.Approved:
                    {
                        AnyStatusApproved = true;
                        break;
                    }
                    case ExpenseStatusObject.Payment:
                    {
                        AnyStatusCompleted = true;
                        break;
                    }
                }
        }
    }

    public bool AnyHistoryDocuments => sentList.Any() || approvedList.Any();

    public bool AnyOpenDocumentsIncludeSettlements
    {
        get
        {
            // Under API version 1, open documents come from draftList. Otherwise they come from
            // reminderList, or from submittedList for this property.
            if (DataStructure.IsApiVersion1)
                return draftList.Any();

            return reminderList.Any() || submittedList.Any();
        }
    }

    public bool AnyOpenExpenses
    {
        get
        {
            if (DataStructure.IsApiVersion1)
                return draftList.Any();

            return reminderList.Any(x => x.IsExpense);
        }
    }

    public bool AnyOpenMileage
    {
        get
        {
            if (DataStructure.IsApiVersion1)
                return draftList.Any(x => x.IsMileage);

            return reminderList.Any(x => x.IsMileage);
        }
    }

    /// <summary>
    /// Keeps an id-to-display-name map. Empty ids are ignored. A new id with no name stores the id
    /// itself as its name, and an existing entry is overwritten only by a non-empty name. Example:
    /// ("u1", "") stores "u1", and a later ("u1", "N") replaces it with "N".
    /// </summary>
    private void AddSubmittedByIdToNamePair(string id, string name)
    {
        if (string.IsNullOrEmpty(id))
            return;

        if (!submittedByIdToNameList.ContainsKey(id))
        {
            submittedByIdToNameList.Add(id, string.IsNullOrEmpty(name) ? id : name);
        }
        else
        {
            if (!string.IsNullOrEmpty(name))
                submittedByIdToNameList[id] = name;
        }
    }

    private void UpdateSubmittedByList(string id, bool value)
    {
        // Adds only ids that are new and non-empty, so a value already stored, such as a submitter
        // set to false by the user, survives a refresh.
        if (!submittedByUserList.ContainsKey(id) && !string.IsNullOrEmpty(id))
            submittedByUserList.Add(id, value);
    }

    public void SetSubmittedByList()
    {
        // Runs only for button action 2, the history view. Each sent and approved document adds
        // its submitter, set to visible. The submitter is the delegation user when set; otherwise
        // it is DelegateForId in a delegate session or AppUserId in a normal session.
        if (ActiveMainView.ActiveButtonAction == 2)
        {
            var loginName = DataStructure.AppUserId;

            foreach (var document in sentList)
            {
                AddSubmittedByIdToNamePair(document.UpdatedByDelegationUser, document.UpdatedByDelegationUserName);

                if (DataStructure.IsDelegateSession)
                {
                    if (string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                    {
                        UpdateSubmittedByList(DataStructure.DelegateForId, true);
                    }
                    else if (!string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                    {
                        UpdateSubmittedByList(document.UpdatedByDelegationUser, true);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                        UpdateSubmittedByList(document.UpdatedByDelegationUser, true);
                    else if (string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                        UpdateSubmittedByList(loginName, true);
                }
            }


            foreach (var document in approvedList)
            {
                AddSubmittedByIdToNamePair(document.UpdatedByDelegationUser, document.UpdatedByDelegationUserName);

                if (DataStructure.IsDelegateSession)
                {
                    if (string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                    {
                        UpdateSubmittedByList(DataStructure.DelegateForId, true);
                    }
                    else if (!string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                    {
                        UpdateSubmittedByList(document.UpdatedByDelegationUser, true);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                        UpdateSubmittedByList(document.UpdatedByDelegationUser, true);
                    else if (string.IsNullOrEmpty(document.UpdatedByDelegationUser))
                        UpdateSubmittedByList(loginName, true);
                }
            }
        }
    }

    // REFRESH LIST
    public async Task RefreshDocumentList(int groupDefinition, bool addToHistoryList = false)
    {
        // The history branches clear this because their row order comes from the insertion order,
        // not from SortExpenseGroup.
        var sortList = true;

        // A fresh refresh empties the list and the history resume marker. With addToHistoryList
        // set, the next history page is appended to the rows already shown.
        if (!addToHistoryList)
        {
            ClearExpenseList();
            LastLoadedHistoryDocument = null;
        }

        // -1 tells UpdateHistoryListWithNextDocuments to skip forward to LastLoadedHistoryDocument
        // before it starts counting added documents.
        ExpenseListHistoryCount = -1;
        var doNotSortWithFilter = false;

        // On a fresh refresh the Any* flags are reset. The exception is group 16 before 6.5, where
        // they keep accumulating across refreshes.
        if ((groupDefinition != 16 ||
             (groupDefinition == 16 && DataStructure.EMVersionFrom650)) &&
            !addToHistoryList)
            ClearAnyDocumentsStatus();

        currentExpensesGroup = groupDefinition;

        var showExpensesCashPrivate = DocumentListShowExpensesCashPrivate;
        var showExpensesCompanyCard = DocumentListShowExpensesCompanyCard;
        var showMileage = DocumentListShowMileage;
        var showSettlements = DocumentListShowSettlements;
        var showPerDiem = DocumentListShowPerDiem;

        var historyHaveSent = HistoryCategories.HistoryHaveSent(HistoryCatagoryFilter);
        var historyHaveApproved = HistoryCategories.HistoryHaveApproved(HistoryCatagoryFilter);
        switch (groupDefinition)
        {
            // Open documents (non-v1). Reminder documents pass the type filters and are dropped if
            // attached to a settlement present in the reminder, sent or submitted lists. Submitted
            // documents are then added without type filtering when they are not completed, not
            // attached to any settlement and not in ForwardList status.
            case 3:
            {
                var selectedSettlements = new List<Guid>();

                foreach (var remindDocument in reminderList)
                    if (remindDocument.IsSettlement)
                        selectedSettlements.Add(remindDocument.ExpenseId);

                foreach (var sentDocument in sentList)
                    if (sentDocument.IsSettlement)
                        selectedSettlements.Add(sentDocument.ExpenseId);

                foreach (var sentDocument in submittedList)
                    if (sentDocument.IsSettlement)
                        selectedSettlements.Add(sentDocument.ExpenseId);

                foreach (var document in reminderList)
                {
                    SetAnyDocumentsStatus(document, false);

                    if (groupDefinition == 9)
                    {
                        if (document.IsSettlement)
                            AddExpenseToExpensesList(document);
                    }
                    else
                    {
                        var expenseSettlementsId = document.GetSettlementGuid();

                        if (document.IsExpenseCompanyCard && showExpensesCompanyCard
                            || document.IsExpenseCashPrivate && showExpensesCashPrivate
                            || document.IsMileage && showMileage
                            || document.IsSettlement && showSettlements
                            || document.IsPerDiem && showPerDiem)
                            if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                                AddExpenseToExpensesList(document);
                    }
                }

                if (DataStructure.DalrodexApiVersion != 1)
                    foreach (var document in submittedList)
                    {
                        SetAnyDocumentsStatus(document, false);

                        if (!document.DocumentCompleted && document.GetSettlementGuid() == Guid.Empty && document.ExpenseStatus != ExpenseStatusObject.ForwardList)
                            AddExpenseToExpensesList(document);
                    }
                selectedSettlements.Clear();
                break;
            }
            // Drafts that are expenses or mileage are added unfiltered. Reminder documents pass
            // only the type filters, and documents attached to a settlement are not excluded here.
            case 0:
            {
                foreach (var document in App.ExpensesFolder.draftList)
                    if (document.IsExpense || document.IsMileage)
                        AddExpenseToExpensesList(document);

                foreach (var document in App.ExpensesFolder.reminderList)
                {
                    document.GetSettlementGuid();

                    if (document.IsExpenseCompanyCard && showExpensesCompanyCard
                        || document.IsExpenseCashPrivate && showExpensesCashPrivate
                        || document.IsMileage && showMileage
                        || document.IsSettlement && showSettlements
                        || document.IsPerDiem && showPerDiem)
                        AddExpenseToExpensesList(document);
                }

                break;
            }
            case 16:
            {
                
                // From 6.5, a fresh refresh rebuilds the sorted source list. Each call, fresh or
                // appended, then adds the next page from it.
                if (DataStructure.EMVersionFrom650)
                {
                    if (!addToHistoryList)
                        CreateHistorySourceList();

                    UpdateHistoryListWithNextDocuments();
                    sortList = false;
                }
                else
                {
                    // A collapsed approved header marks the approved section as done, so only sent
                    // documents resume. A fresh build otherwise restarts with approved documents.
                    if (Expenses.Count >= 2 && Expenses[1].IsListSectionBox == 2 && !Expenses[1].ListSectionBoxExpanded)
                        approvedListIsDone = true;
                    else if (!addToHistoryList)
                        approvedListIsDone = false;

                    // The sent section follows only when the approved pass did not fill the page
                    // (-1). After that, approvedListIsDone lets later pages resume sent documents
                    // from LastHistoryDocument_Sent.
                    var startIndex = AddApprovedElementsToList(0, true, addToHistoryList);

                    if (startIndex != -1)
                    {
                        startIndex = AddSentElementsToList(startIndex, true, addToHistoryList);
                        approvedListIsDone = true;
                    }

                    // Turns off the loading indicators once the pre-6.5 history rows are in place.
                    App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                    App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = false;
                    sortList = false;
                }

                UpdatingHistoryList = false;
                break;
            }
            // Completed submitted documents and all sent documents are shown, except those
            // attached to a settlement present in the sent or submitted lists.
            case 4:
            {
                var selectedSettlements = new List<Guid>();

                foreach (var sentDocument in App.ExpensesFolder.sentList)
                    if (sentDocument.IsSettlement)
                        selectedSettlements.Add(sentDocument.ExpenseId);
                foreach (var document in App.ExpensesFolder.submittedList)
                    if (document.IsSettlement)
                        selectedSettlements.Add(document.ExpenseId);

                foreach (var document in App.ExpensesFolder.submittedList)
                {
                    var expenseSettlementsId = document.GetSettlementGuid();
                    if (document.DocumentCompleted)
                        if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                            AddExpenseToExpensesList(document);
                }

                foreach (var document in App.ExpensesFolder.sentList)
                {
                    var expenseSettlementsId = document.GetSettlementGuid();

                    if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                        AddExpenseToExpensesList(document);
                }

                break;
            }
            // Approved documents are shown, except those attached to an approved settlement, which
            // appear through that settlement.
            case 7:
            case 8:
            case 19:
            {
                var selectedSettlements = new List<Guid>();

                foreach (var sentDocument in App.ExpensesFolder.approvedList)
                    if (sentDocument.IsSettlement)
                        selectedSettlements.Add(sentDocument.ExpenseId);

                foreach (var document in App.ExpensesFolder.approvedList)
                {
                    var expenseSettlementsId = document.GetSettlementGuid();
                    if (expenseSettlementsId == Guid.Empty || !selectedSettlements.Contains(expenseSettlementsId))
                        AddExpenseToExpensesList(document);
                }

                break;
            }
            case 14:
            {
                // Only expense documents from the companyless list are shown.
                foreach (var document in App.ExpensesFolder.companylessList)
                    if (document.IsExpense)
                        AddExpenseToExpensesList(document);

                break;
            }
            case 15:
            {
                // Settlements are added first, then unattached expenses, plus mileage when
                // AllowMileageAttachment is set. Because this group is not sorted below,
                // settlements stay at the top.
                foreach (var document in App.ExpensesFolder.reminderList)
                    if (document.IsSettlement)
                        AddExpenseToExpensesList(document);

                foreach (var document in App.ExpensesFolder.reminderList)
                    if (document.IsExpense || (document.IsMileage && DataStructure.AllowMileageAttachment))
                        if (document.SettlementGuid == Guid.Empty)
                            AddExpenseToExpensesList(document);

                break;
            }
            default:
                break;
        }

        // Groups 15 and 16 keep their insertion order. Every other group is sorted.
        if (groupDefinition != 15 && sortList)
            await SortExpenseGroup(true, doNotSortWithFilter);

        // Runs for every group, followed by flagging expenseInfoPart to reassign its list.
        UpdateNoOfDocumentsForSettlement();
        expenseInfoPart.ReassignExpensesList = true;
    }

    /// <summary>
    /// Rebuilds the history source from scratch, adding sent documents and then approved ones, and
    /// DocumentCompareHistoryStatus sets the final order. Both Add methods also raise the Any*
    /// flags for every document they scan.
    /// </summary>
    private void CreateHistorySourceList() {
        HistoryDocumentsToPickFrom.Clear();

        AddSentCompletedDocuments();

        AddApprovedRejectedDocument();

        var compare = new DocumentCompareHistoryStatus();

        HistoryDocumentsToPickFrom.Sort(compare);
    }
    
    //Next 1-25 documents will be added from the documentsToPickFromList. data added to expense list -1 = all data is added, searchList will select next from current selected
    private void UpdateHistoryListWithNextDocuments()
    {
        // Index 0 when the first row is the empty placeholder, otherwise -1. It is passed on to
        // AddExpenseToSortetExpensesList.
        var firstDocumentFound = -1;

        if (Expenses.Any() && Expenses[0].EmptyExpense)
            firstDocumentFound = 0;

        foreach (var document in HistoryDocumentsToPickFrom)
        {
            // On a fresh build the count starts at -1 and the first add raises it to 0, so with a
            // limit of 25 the loop adds 26 documents before returning. When resuming, the marker
            // match sets the count to 0, so 25 more are added.
            if (ExpenseListHistoryCount >= numberOfHistoryDocumentsPrUpdate)
                return;

            // When resuming, every document up to and including LastLoadedHistoryDocument is
            // skipped. If the marker is not found, nothing is added.
            if (ExpenseListHistoryCount == -1 && LastLoadedHistoryDocument != null)
            {
                // The element selected as next element (document)  = lastLoadedDocument and is added as the first document from the selected elements
                if (Expense.AreEqual(LastLoadedHistoryDocument, document))
                    ExpenseListHistoryCount = 0;

                continue;
            }

            AddExpenseToSortetExpensesList(document, firstDocumentFound, true);
            ExpenseListHistoryCount ++;
            LastLoadedHistoryDocument = document;

        }
    }

    private bool IsMarkedFilterAllowed(Expense expense)
    {
        // Reconcile filter values: 0 shows all, 1 only unreconciled, 2 only reconciled, and any
        // other value shows all.
        switch (HistoryShowReconcileFilter)
        {
            case 0:
                return true;
            case 2:
            return expense.IsReconciled;
            case 1:
            return !expense.IsReconciled;
            default:
                return true;
        }
    }

    private bool IsDelegateFilterAllowed(Expense expense)
    {
        // Looks up the submitter's visibility in submittedByUserList. When SubmittedByDelegateUser
        // is empty, the key is DelegateForId in a delegate session or AppUserId otherwise; when it
        // is set, the key is UpdatedByDelegationUser. A missing key makes First throw, and the
        // catch shows the document.
        if (DataStructure.IsDelegateSession)
        {
            if (string.IsNullOrEmpty(expense.SubmittedByDelegateUser))
            {
                try
                {
                    var result = submittedByUserList.First(x => x.Key == DataStructure.DelegateForId).Value;
                    return result;
                }
                catch
                {
                    return true;
                }
            }

            try
            {
                var result = submittedByUserList.First(x => x.Key == expense.UpdatedByDelegationUser).Value;
                return result;
            }
            catch
            {
            }

            return true;
        }

        {
            var appUserLoginName = DataStructure.AppUserId;

            if (string.IsNullOrEmpty(expense.SubmittedByDelegateUser))
            {
                try
                {
                    var result = submittedByUserList.First(x => x.Key == appUserLoginName).Value;
                    return result;
                }
                catch
                {
                    return true;
                }
            }

            try
            {
                return submittedByUserList.First(x => x.Key == expense.UpdatedByDelegationUser).Value;
            }
            catch
            {
            }

            return true;
        }
    }

    private void AddApprovedRejectedDocument()
    {
        // Approved-list counterpart of AddSentCompletedDocuments; the filters and settlement
        // handling are the same.
        var showExpensesCompanyCard = HistoryListShowExpensesCompanyCard;
        var showExpensesCashPrivate = HistoryListShowExpensesCashPrivate;
        var showMileage = HistoryListShowMileage;
        var showSettlements = HistoryListShowSettlements;
        var showPerDiem = HistoryListShowPerDiem;
        var selectedSettlements = new List<Guid>();

        // find settlement selected
        foreach (var documentToCheck in App.ExpensesFolder.approvedList)
            if (documentToCheck.IsSettlement && ShowHistoryStatus(documentToCheck))
                selectedSettlements.Add(documentToCheck.ExpenseId);

        foreach (var document in App.ExpensesFolder.approvedList)
        {
            // Called for every approved document before any filter, so the Any* flags describe the
            // whole list and not just what is shown.
            SetAnyDocumentsStatus(document, true);

            var documentSettlementsId = document.GetSettlementGuid();

            if (document.IsExpenseCompanyCard && showExpensesCompanyCard
                || document.IsExpenseCashPrivate && showExpensesCashPrivate
                || document.IsMileage && showMileage
                || document.IsSettlement && showSettlements
                || document.IsPerDiem && showPerDiem)
                if (documentSettlementsId == Guid.Empty || !selectedSettlements.Contains(documentSettlementsId))
                    if (ShowHistoryStatus(document) && IsDelegateFilterAllowed(document) && IsMarkedFilterAllowed(document))
                        HistoryDocumentsToPickFrom.Add(document);
        }
    }

    private bool ShowHistoryStatus(Expense expense)
    {
        // Before 6.5, every status passes. From 6.5, each status maps to its flag, Payment maps to
        // the completed flag, and other statuses always pass.
        if (!DataStructure.EMVersionFrom650)
            return true;

        var showRejected = HistoryListShowStatusRejected;
        var showSubmitted = HistoryListShowStatusSubmitted;
        var showApproved = HistoryListShowStatusApproved;
        var showCompleted = HistoryListShowStatusCompleted;
        
        switch (expense.ExpenseStatus)
        {
            case ExpenseStatusObject.Rejected:
                return showRejected;
            case ExpenseStatusObject.Submitted:
                return showSubmitted;
            case ExpenseStatusObject.Approved:
                return showApproved;
            case ExpenseStatusObject.Payment:
                return showCompleted;
            default:
                return true;
        }
    }

    //expenseListHistoryCount = -1 if no new elements have been added, otherwise expenseListHistoryCount = no of elements added.
    private int ExpenseListHistoryCount { get; set; }
    /// <summary>
    /// Resume marker for history paging. RefreshDocumentList clears it on a fresh refresh, and it
    /// is set to each document UpdateHistoryListWithNextDocuments adds.
    /// </summary>
    public Expense LastLoadedHistoryDocument { get; set; } = null;

    /// <summary>
    /// Fills HistoryDocumentsToPickFrom from sentList. Documents attached to a shown settlement are
    /// excluded so they appear only through it, and every sent document raises the Any* flags
    /// whether or not it is shown.
    /// </summary>
    private void AddSentCompletedDocuments()
    {

        var showExpensesCompanyCard = HistoryListShowExpensesCompanyCard;
        var showExpensesCashPrivate = HistoryListShowExpensesCashPrivate;
        var showMileage = HistoryListShowMileage;
        var showSettlements = HistoryListShowSettlements;
        var showPerDiem = HistoryListShowPerDiem;
        var selectedSettlements = new List<Guid>();

        //FIND SETTLEMENTS WE WANT TO SHOW
        foreach (var documentToCheck in App.ExpensesFolder.sentList)
            if (documentToCheck.IsSettlement && ShowHistoryStatus(documentToCheck))
                selectedSettlements.Add(documentToCheck.ExpenseId);


        
        //CHECK ALLOWED FILTER ON ALL SENT DOCUMENTS
        foreach (var document in App.ExpensesFolder.sentList)
        {
            SetAnyDocumentsStatus(document, true);

            var documentSettlementsId = document.GetSettlementGuid();

            if (document.IsExpenseCompanyCard && showExpensesCompanyCard
                || document.IsExpenseCashPrivate && showExpensesCashPrivate
                || document.IsMileage && showMileage
                || document.IsSettlement && showSettlements
                || document.IsPerDiem && showPerDiem)
                if (documentSettlementsId == Guid.Empty || !selectedSettlements.Contains(documentSettlementsId))
                    if (ShowHistoryStatus(document) && IsDelegateFilterAllowed(document) && IsMarkedFilterAllowed(document))
                            HistoryDocumentsToPickFrom.Add(document);
        }
    }
}
