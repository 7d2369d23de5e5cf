using ZennoRa.Interface;
using ZennoRa.OCR;
using ZennoRa.Pages;
using System.ComponentModel;
using System.Xml.Linq;
using System.IO;

namespace ZennoRa
{
    public partial class ExpensesFolder : INotifyPropertyChanged
    {
        // ***** ListHandling *****

        /*****************************************************************/
        /*********************  AddExpensesToListView  ******************/
        /*****************************************************************/
        /// <summary>
        /// Is used by Listphysician page, this method populates the sorting list for the listview.
        /// The date can be filtered by searching for a month in the search bar, by selecting days in the left menu 
        /// or by selecting draft, submitted, sent, etc.
        /// </summary>
        public async Task AddExpensesToListView(int groupDefinition, bool force)
        {
            // An unforced call for the group that is already shown does nothing, which avoids
            // rebuilding the view on repeated taps.
            if (groupDefinition == currentExpensesGroup && !force)   //Already handled, no need to do it again.
                return;

            // No rebuild while documents are marked as downloaded. In that case MetadataIsLoading
            // is not switched on and the view is left as it is.
            if (App.ExpensesFolder.expenseInfoPart.DocumentsAreDownloaded)
                return;

            expenseInfoPart.MetadataIsLoading = true;    //Toggle switch for visualise the process of downloading from onlineserver.

            // The list is cleared before currentExpensesGroup changes, so the view never shows
            // items from the earlier group under the new group.
            ClearExpenseList();      //Clear the list that is supplying the listview with items.

            currentExpensesGroup = groupDefinition;

            switch (groupDefinition)    //Choose the correct folder to be loaded into the view.
            {
                case (int)ExpenseStatus.OnlyReminder:          //This is normal default view
                case (int)ExpenseStatus.WaitingApprovment:

                    // Ids of settlements in the reminder and sent lists. Expenses linked to one of
                    // these settlements are hidden from the reminder view because they are shown
                    // under their settlement.
                    List<Guid> settlementList = new List<Guid>();

                    //Create a list of all settlementGuids
                    foreach (Expense expense in App.ExpensesFolder.reminderList)
                    {
                        if (expense.IsSettlement)
                            settlementList.Add(expense.ExpenseId);
                    }
                    foreach (Expense expense in App.ExpensesFolder.sentList)    // all settlements starts with status sent
                    {
                        if (expense.IsSettlement)
                            settlementList.Add(expense.ExpenseId);
                    }

                    //Insert all reminder. Settlements first
                    foreach (Expense remDocument in App.ExpensesFolder.reminderList)
                    {
                        // The WaitingApprovment view shows only settlements: those from the
                        // reminder list, followed by those from the submitted list.
                        if (groupDefinition == (int)ExpenseStatus.WaitingApprovment)
                        {
                            if (remDocument.IsSettlement == true)
                                AddExpenseToExpensesList(remDocument);


                        }
                        else
                        {
                            Guid settlementGuid = remDocument.GetSettlementGuid();
                            //Should not insert settlement and should not insert documents that belongs to settlement.
                            if (remDocument.IsExpense || remDocument.IsMileage)
                            {
                                // An expense is shown when it has no settlement, or when its
                                // settlement is not in the reminder or sent lists, so it is not
                                // hidden under a settlement that does not appear.
                                if (settlementGuid == Guid.Empty || !settlementList.Contains(settlementGuid))
                                {
                                    AddExpenseToExpensesList(remDocument);
                                }
                            }
                        }
                    }

                    //Insert settlement from Submitted
                    if (groupDefinition == (int)ExpenseStatus.WaitingApprovment)
                    {
                        foreach (Expense subDocument in App.ExpensesFolder.submittedList)
                        {
                            if (subDocument.IsSettlement == true)
                                AddExpenseToExpensesList(subDocument);
                        }
                    }
                    else
                    {
                        // With API version 1 the reminder view never shows submitted documents.
                        // Otherwise it shows submitted documents that are not completed, have no
                        // settlement link and do not have InvalidVersion status.
                        if (DataStructure.DalrodexApiVersion != 1)
                        {
                            foreach (Expense subDocument in App.ExpensesFolder.submittedList)
                            {
                                if (subDocument.DocumentCompleted == false && subDocument.IsSettlement == false && 
                                    subDocument.GetSettlementGuid() == Guid.Empty && subDocument.ExpenseStatus != (int)ExpenseStatus.InvalidVersion)
                                {
                                    AddExpenseToExpensesList(subDocument);
                                }
                            }
                        }
                    }

                    // Clearing the list has no effect on the view. It only empties this local
                    // list.
                    settlementList.Clear();     //Start cleaning ready for next listview
                    break;

                case (int)ExpenseStatus.New:                //Only the drafts
                    foreach (Expense subDocument in App.ExpensesFolder.draftList)
                    {
                        if (subDocument.IsExpense || subDocument.IsMileage)
                        {
                            AddExpenseToExpensesList(subDocument);
                        }
                    }
                    break;

                case (int)ExpenseStatus.Submitted:                //Only the submitted
                    foreach (Expense subDocument in App.ExpensesFolder.submittedList)
                    {
                        if (subDocument.IsExpense || subDocument.IsMileage)
                        {
                            AddExpenseToExpensesList(subDocument);
                        }
                    }
                    break;

                case (int)ExpenseStatus.WaitingForPayment:                //Expensereports from the submitted list
                    // Ids of settlements in the sent and submitted lists. Documents linked to any
                    // of them are hidden in this folder.
                    List<Guid> settlementSent = new List<Guid>();

                    //Create a list of all settlementGuid
                    foreach (Expense expense in App.ExpensesFolder.sentList)    // all settlements starts with status sent
                    {
                        if (expense.IsSettlement)
                            settlementSent.Add(expense.ExpenseId);
                    }
                    foreach (Expense expense in App.ExpensesFolder.submittedList)    // all settlements starts with status sent
                    {
                        if (expense.IsSettlement)
                            settlementSent.Add(expense.ExpenseId);
                    }

                    //Check against the submitted list if there are more.
                    foreach (Expense subDocument in App.ExpensesFolder.submittedList)
                    {
                        Guid settlementGuid = subDocument.GetSettlementGuid();
                        // Only completed submitted documents belong to this folder. Incomplete
                        // ones are shown in the reminder view.
                        if (subDocument.DocumentCompleted)
                        {
                            if (settlementGuid == Guid.Empty || !settlementSent.Contains(settlementGuid))
                            {
                                AddExpenseToExpensesList(subDocument);
                            }
                        }
                    }

                    //Insert settlementdocuments if there are some.
                    foreach (Expense sentDocument in App.ExpensesFolder.sentList)
                    {
                        Guid settlementGuid = sentDocument.GetSettlementGuid();
                        // Settlements in the sent list have an empty settlement Guid of their own,
                        // so they pass this check and are listed, while their linked expenses are
                        // hidden.
                        if (settlementGuid == Guid.Empty || !settlementSent.Contains(settlementGuid))
                        {
                            AddExpenseToExpensesList(sentDocument);
                        }
                    }
                    break;


                //approved list
                case (int)ExpenseStatus.Approved:   //closed off by printing or confirming or the company            
                case (int)ExpenseStatus.CreditCardExpense:   //closed off by printing or confirming or the company
                case (int)ExpenseStatus.Paid:
                    // Approved, credit-card and paid documents all share the approved list, so
                    // these three statuses give the same view.
                    List<Guid> settlementApproved = new List<Guid>();

                    //Create a list of all settlementGuid
                    foreach (Expense expense in App.ExpensesFolder.approvedList)    // all settlements starts with status sent
                    {
                        if (expense.IsSettlement)
                            settlementApproved.Add(expense.ExpenseId);
                    }

                    foreach (Expense approvedDocument in App.ExpensesFolder.approvedList)
                    {
                        Guid settlementGuid = approvedDocument.GetSettlementGuid();
                        if (settlementGuid == Guid.Empty || !settlementApproved.Contains(settlementGuid))
                        {
                            AddExpenseToExpensesList(approvedDocument);
                        }
                    }
                    break;

                case (int)ExpenseStatus.NoCompany:                //Not connected to a certain company

                    foreach (Expense expense in App.ExpensesFolder.companylessList)
                    {
                        if (expense.IsExpense)
                            AddExpenseToExpensesList(expense);
                    }
                    break;

                case (int)(ExpenseStatus.NewWithSettlement):
                    foreach (Expense expense in App.ExpensesFolder.reminderList)
                    {
                        if (expense.IsSettlement)
                            AddExpenseToExpensesList(expense);
                    }
                    foreach (Expense expense in App.ExpensesFolder.reminderList)
                    {
                        // Mileage entries appear here only when
                        // DataStructure.AllowMileageAttachment is set. Expenses that already
                        // belong to a settlement are left out.
                        if (expense.IsExpense || (expense.IsMileage && DataStructure.AllowMileageAttachment))
                        {
                            if (expense.SettlementGuid == Guid.Empty)
                                AddExpenseToExpensesList(expense);
                        }
                    }
                    break;

            }
            // The NewWithSettlement view keeps its order: settlements first, then unlinked
            // expenses in reminder-list order, without sorting.
            if (groupDefinition != (int)(ExpenseStatus.NewWithSettlement))
            {
                await SortExpenseGroup(true, false);
            }
           
            // The settlement document count is not refreshed for the default reminder view.
            if (groupDefinition != (int)(ExpenseStatus.OnlyReminder))
            {
                UpdateNoOfDocumentsForSettlement();
            }
            // The view model reloads the list only when this flag is raised, so it must be set
            // last, after all inserts and sorting are done.
            expenseInfoPart.ReassignExpensesList = true;    // Refresh listview, this is part of a mvvm problem.
        }

        /*****************************************************************/
        /********************* AddExpenseToExpensesList ******************/
        /*****************************************************************/
        /// <summary>
        /// Inserts a document into the listview that is shown on the first page (ExpensesListPage.xaml).
        /// Settlements are inserted on top of the view, other documents are added at the end.
        /// </summary>
        ///<param name="expense"> is the expensedocument that should be inserted into the view</param>
        private void AddExpenseToExpensesList (Expense expense)
        {
            if (!Expenses.Contains(expense))
            {
                // The first insert into an empty list is always a placeholder with EmptyExpense
                // set and an empty Guid, so index 0 is reserved for it and settlements follow from
                // index 1.
                if (!Expenses.Any())     //Inserts an emty expense in the beginning to be able to visualize the settlements for the employee
                {
                    Expense templateExpense = new Expense(string.Empty, (int)ExpenseStatus.Draft);
                    templateExpense.ExpenseId = Guid.Empty;
                    templateExpense.EmptyExpense = true;
                    Expenses.Add(templateExpense);           
                }

                if (expense.IsSettlement)
                {
                    // Settlements go directly after the placeholder, so each new settlement lands
                    // above the ones inserted before it and the newest settlement ends up highest
                    // among them.
                    if (Expenses.Any() && Expenses[0].EmptyExpense)
                    {
                        Expenses.Insert(1, expense);
                    }
                    else
                    {
                        Expenses.Insert(0, expense);
                    }
                }
                else
                {
                    Expenses.Add(expense);
                }
            }
        }

        /*****************************************************************/
        /***************** AddExpenseToSortetExpensesList ****************/
        /*****************************************************************/
        /// <summary>
        /// Inserts a document into the listview that is shown on the first page (ExpensesListPage.xaml).
        /// Settlements are inserted at the given settlement index so they stay on top of the view,
        /// unless the list is sorted by history status. Other documents are added at the end.
        /// </summary>
        ///<param name="expense"> is the expensedocument that should be inserted into the view</param>
        private void AddExpenseToSortetExpensesList (Expense expense, int settlementIndex, bool isSortByHistoryStatus = false)
        {
            if (!Expenses.Contains(expense))
            {
                // Same placeholder rule as in AddExpenseToExpensesList: a fresh list gets the
                // empty expense at index 0 before anything else is added.
                if (!Expenses.Any())     //Inserts an emty expense in the beginning to be able to visualize the settlements for the employee
                {
                    Expense templateExpense = new Expense(string.Empty, (int)ExpenseStatus.Draft);
                    templateExpense.ExpenseId = Guid.Empty;
                    templateExpense.EmptyExpense = true;
                    Expenses.Add(templateExpense);
                }

                // When sorting by history status, settlements are not lifted to the top and keep
                // the order given by the comparer.
                if (expense.IsSettlement && !isSortByHistoryStatus)
                {
                    // settlementIndex must be between 0 and Expenses.Count, otherwise Insert
                    // throws. SortExpenseGroup passes 1, 2, 3 for the settlements in order, behind
                    // the placeholder.
                    Expenses.Insert(settlementIndex, expense);
                }
                else
                {
                    Expenses.Add(expense);
                }
            }
        }

        /*****************************************************************/
        /*********************  SortExpenseGroup *************************/
        /*****************************************************************/
        /// <summary>
        /// In use after selecting a new group in the listphysician page.
        /// At first is checked if the list needs sorting, unless sorting is forced.
        /// The listview is cleared. All documents added again in the right order. For settlements without
        /// expenses connected to it an emty document is inserted to give the user chance to highlight settlements
        /// also without expenses.
        /// </summary>
        public async Task SortExpenseGroup(bool forceSorting, bool sortHistoryStatus = false)
        {
            if (forceSorting || GroupNeedSorting())
            {
                List<Expense> sortList = new List<Expense>();
                // Placeholder rows are left out of the sort list because
                // AddExpenseToSortetExpensesList creates a new one when the list is emptied.
                foreach (Expense expense in Expenses)
                {
                    if (!expense.EmptyExpense)
                        sortList.Add(expense);
                }

                if (sortHistoryStatus)
                {
                    DocumentCompareHistoryStatus compareList = new DocumentCompareHistoryStatus();
                    sortList.Sort(compareList);
                }
                else
                {
                    ExpenseCompare compareList = new ExpenseCompare();
                    sortList.Sort(compareList);
                }
                // Runs after the sort list is built, because sortList holds the only copy of the
                // items while Expenses is rebuilt.
                ClearExpenseList();

                int settlementPlace = -1;   // Handles the plassement for settlements and always put settlements on top of the listview

                // Checked right after clearing. If the list is empty here, settlementPlace stays
                // at -1 and the first settlement is inserted at index 0. If a placeholder is
                // present, settlements start at index 1.
                if (Expenses.Any() && Expenses[0].EmptyExpense)     //Empty expense should allways be first
                    settlementPlace = 0;

                foreach (Expense expense in sortList)
                {
                    // settlementPlace increases before each settlement insert. With the
                    // placeholder at 0, the first three settlements go to indexes 1, 2 and 3,
                    // which keeps them in sorted order above all other documents.
                    if (expense.IsSettlement && !sortHistoryStatus)
                        settlementPlace++;

                    AddExpenseToSortetExpensesList(expense, settlementPlace, sortHistoryStatus);
                }
            }
        }

        /*****************************************************************/
        /******************** UpdateFolderCounters ***********************/
        /*****************************************************************/
        /// <summary>
        /// Calculates the numbers for the most common folders. The numbers are visible on the left side in the 
        /// expenselist page.
        /// </summary>
        public async Task UpdateFolderCounters()
        {
            NoOfDrafts = CountFolderElement((int)ExpenseStatus.New);

            NoOfReminders = CountFolderElement((int)ExpenseStatus.OnlyReminder);

            NoOfSettlements = CountFolderElement((int)ExpenseStatus.WaitingApprovment);

            // NoOfSent is counted with the Draft status value, not WaitingForPayment.
            // CountFolderElement defines how that value is mapped.
            NoOfSent = CountFolderElement((int)ExpenseStatus.Draft);

            NoOfApproved = CountFolderElement((int)ExpenseStatus.Approved);

            expenseInfoPart.DraftCounterAll = NoOfDrafts.ToString();
            expenseInfoPart.ReminderCounterAll = NoOfReminders.ToString();
            expenseInfoPart.SettlementCounterAll = NoOfSettlements.ToString();
            expenseInfoPart.SentCounterAll = NoOfSent.ToString();
            expenseInfoPart.ApprovedCounterAll = NoOfApproved.ToString();
        }

        /*****************************************************************/
        /*********************    InsertExpense   ************************/
        /*****************************************************************/
        /// <summary>
        /// Inserts an expense into the List (expenseList)
        /// Depending on the folder the counters is updated.
        /// </summary>
        /// <param name="expense">which item to insert</param>
        /// <param name="updateCounter">should we update the counters or not.</param>
        public async Task InsertExpense(Expense expense, bool updateCounter, bool updateMainList = true)
        {
            // Index 0 is the default. If the status matches no case, nothing is inserted.
            int index = 0;
            int adjustment = 1;

            switch (expense.ExpenseStatus)
            {
                case (int)ExpenseStatus.OnlyReminder:
                    index = GetIndex(expense.DocumentDate, reminderList);
                    // A reminder is inserted into the visible list only when the reminder view is
                    // shown and the document is a plain expense that is neither a settlement nor
                    // linked to one. A settlement is inserted only when the settlement view is
                    // shown.
                    if (updateMainList && (currentExpensesGroup == (int)ExpenseStatus.OnlyReminder && !expense.IsSettlement && expense.SettlementGuid == Guid.Empty))
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);

                    }
                    else if (currentExpensesGroup == (int)ExpenseStatus.WaitingApprovment && expense.IsSettlement && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);
                    }

                    reminderList.Insert(index, expense);
                    if (updateCounter)
                    {
                        expenseInfoPart.ReminderCounterAll = CountFolderElement((int)ExpenseStatus.OnlyReminder).ToString();
                        expenseInfoPart.SettlementCounterAll = CountFolderElement((int)ExpenseStatus.WaitingApprovment).ToString();
                    }

                    break;

                case (int)ExpenseStatus.New:
                    index = GetIndex(expense.DocumentDate, draftList);
                    if (currentExpensesGroup == (int)ExpenseStatus.New && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);
                    }

                    draftList.Insert(index, expense);
                    if (updateCounter)
                    {
                        expenseInfoPart.DraftCounterAll = CountFolderElement((int)ExpenseStatus.New).ToString();
                    }
                    break;

                case (int)ExpenseStatus.Submitted:
                case (int)ExpenseStatus.Draft:
                case (int)ExpenseStatus.SubmittedJsonConversionError:
                case (int)ExpenseStatus.InvalidVersion:
                case (int)ExpenseStatus.FailWhenSubmitting:
                case (int)ExpenseStatus.SendingXml:      // Transfer
                case (int)ExpenseStatus.WaitingForProcessing:

                    // The index is calculated, but this folder appends to the end of
                    // submittedList, so submitted documents keep arrival order and are not placed
                    // by date.
                    index = GetIndex(expense.DocumentDate, submittedList);
                    // noOfSubmitted increases on every insert, even when updateCounter is false.
                    // Only the displayed text depends on updateCounter.
                    noOfSubmitted++;
                    if (currentExpensesGroup == (int)ExpenseStatus.Submitted && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);
                    }

                    submittedList.Add(expense);
                    if (updateCounter)
                    {
                        expenseInfoPart.SubmittedCounterAll = noOfSubmitted.ToString();
                    }
                    break;

                case (int)ExpenseStatus.WaitingForPayment:
                    index = GetIndex(expense.DocumentDate, sentList);
                    // adjustment is always 1 here, so each insert adds one to the sent and
                    // approved counters.
                    noOfSent += adjustment;
                    if (currentExpensesGroup == (int)ExpenseStatus.WaitingForPayment && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);

                    }
                    sentList.Insert(index, expense);
                    if (updateCounter)
                    {
                        expenseInfoPart.SentCounterAll = CountFolderElement((int)ExpenseStatus.WaitingForPayment).ToString();
                    }
                    break;

                case (int)ExpenseStatus.AttachmentIncomplete:
                    index = GetIndex(expense.DocumentDate, errorList);
                    noOfErrors++;
                    if (currentExpensesGroup == (int)ExpenseStatus.AttachmentIncomplete && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);
                    }

                    errorList.Insert(index, expense);
                    // The error folder has no displayed counter, so updateCounter has no effect
                    // here.
                    break;

                case (int)ExpenseStatus.Approved:
                case (int)ExpenseStatus.CreditCardExpense:
                case (int)ExpenseStatus.Paid:
                    index = GetIndex(expense.DocumentDate, approvedList);
                    noOfApproved += adjustment;
                    if (currentExpensesGroup == (int)ExpenseStatus.Approved && updateMainList)
                    {
                        int index2 = GetIndex(expense.DocumentDate);
                        Expenses.Insert(index2, expense);
                    }

                    approvedList.Insert(index, expense);
                    if (updateCounter)
                    {
                        expenseInfoPart.ApprovedCounterAll = noOfApproved.ToString();
                    }
                    break;
            }
        }

        /*****************************************************************/
        /********************** GetIndex *********************************/
        /*****************************************************************/
        /// <summary>
        /// Method to find the correct index to insert an item into the Expenses list. It uses the expenselist as 
        /// parameter.
        /// </summary>
        /// <param name="dateToInsert"></param>
        private int GetIndex (DateTime dateToInsert, List<Expense> expenseList)
        {
            int index = 0;

            foreach (Expense expense in expenseList)
            {
                // The lists are kept newest-first, so the result is the first position whose date
                // is on or before the new date. For dates 10, 8 and 5, inserting 8 gives index 1,
                // ahead of the existing 8.
                if (dateToInsert >= expense.DocumentDate)   //The case >, draft was inserted before others with same date.
                {
                    return index;
                }
                index++;    //First round 0, next one 1 etc.
            }
            // When no entry is older, the result equals the count, which means append. An empty
            // list gives 0.
            return index;        // The last index +1. Insert on top if list is empty.

        }
        private int GetIndex(DateTime dateToInsert)
        {
            int index = 0;

            foreach (Expense expense in Expenses)
            {
                // Same newest-first rule as the overload above, applied to the visible Expenses
                // list. The placeholder row also has a DocumentDate and takes part in the
                // comparison.
                if (dateToInsert >= expense.DocumentDate)   //The case >, draft was inserted before others with same date.
                {
                    return index;
                }
                index++;    //First round 0, next one 1 etc.
            }
            return index;        // The last index +1. Insert on top if list is empty.

        }
        // *** Formbehandling for given folder ***
        /// <summary>
        /// It clears the list with documents that the listview uses as source.
        /// </summary>
        public void ResetExpensesList()
        {
            Expenses.Clear();
        }   //End of ResetExpensesList

        /// <summary>
        /// Removes an expense from the listview.
        /// The working operation is run on the main thread so we are warranted that the UI (list) will be updated correctly.
        /// </summary>
        /// <param name="expense">is the current document that is moved from one folder to another</param>
        public void RemoveExpenseFromListView(Expense expense)
        {
            // Removal is posted to the main thread because Expenses is bound to the list view. The
            // call returns before the removal has taken place.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (ExpensesListContainId(expense.Filename))
                    ExpensesListRemoveId(expense.Filename);
            });

        }//End of RemoveExpenseFromListView

        /// <summary>
        /// It removes one expense from the folder list of the given group and updates the counters of that folder.
        /// The expense is also removed from the collection that is responsible for the listview, unless not asked for.
        /// </summary>
        /// <param name="expense">is the document that shall be removed</param>
        public async Task RemoveExpenseFromGroup(Expense expense, int groupDefinition, bool updateMainList = true)
        {
            // The settlement itself is counted in the sent and approved counters: for a
            // settlement, the new counter is the list count plus one.
            int adjustment = 0;
            if (expense.IsSettlement)
                adjustment = 1;

            switch (groupDefinition)
            {
                case (int)ExpenseStatus.OnlyReminder:
                    if (ReminderListContainId(expense.Filename))
                    {
                        ReminderListRemoveId(expense.Filename);
                        // The counter is only recalculated when something was removed. The UI text
                        // is still written from the current field value either way.
                        noOfReminders = CountFolderElement((int)ExpenseStatus.OnlyReminder);
                    }
                    if (expense.IsSettlement)
                    {
                        noOfSettlements = CountFolderElement((int)ExpenseStatus.WaitingApprovment);
                    }
                    expenseInfoPart.ReminderCounterAll = noOfReminders.ToString();
                    expenseInfoPart.SettlementCounterAll = noOfSettlements.ToString();
                    break;
                case (int)ExpenseStatus.New:
                    if (DraftListContainId(expense.Filename))
                    {
                        DraftListRemoveId(expense.Filename);
                        noOfDrafts = CountFolderElement((int)ExpenseStatus.New);
                    }
                    expenseInfoPart.DraftCounterAll = noOfDrafts.ToString();
                    break;

                case (int)(ExpenseStatus.Submitted):
                    if (SubmittedListContainId(expense.Filename))
                    {
                        SubmittedListRemoveId(expense.Filename);
                        noOfSubmitted = submittedList.Count();
                    }
                    expenseInfoPart.SubmittedCounterAll = noOfSubmitted.ToString();
                    break;
                case (int)ExpenseStatus.WaitingForPayment:
                    if (SentListContainId(expense.Filename))
                    {
                        SentListRemoveId(expense.Filename);
                        noOfSent = sentList.Count() + adjustment;
                    }
                    expenseInfoPart.SentCounterAll = noOfSent.ToString();
                    break;
                case (int)(ExpenseStatus.AttachmentIncomplete):
                    // The error list is matched by object reference, while the other folders are
                    // matched by Filename.
                    if (errorList.Contains(expense))
                    {
                        errorList.Remove(expense);
                        noOfErrors = errorList.Count();
                    }
                    break;

                case (int)(ExpenseStatus.Approved):   //closed off by printing or confirming or the company
                case (int)(ExpenseStatus.CreditCardExpense):   //closed off by printing or confirming or the company
                case (int)(ExpenseStatus.Paid):
                    if (ApprovedListContainId(expense.Filename))
                    {
                        ApprovedListRemoveId(expense.Filename);
                        noOfApproved = approvedList.Count() + adjustment;
                    }
                    expenseInfoPart.ApprovedCounterAll = noOfApproved.ToString();
                    break;
                // Removing with Draft or SubmittedJsonConversionError as the group changes no
                // folder list. The item is only removed from the visible list.
                case (int)(ExpenseStatus.Draft):
                    break;
                case (int)(ExpenseStatus.SubmittedJsonConversionError):
                    break;
            }

            //Maintenance of main listview should not applyed if choosed to not do it
            if (ExpensesListContainId(expense.Filename) && updateMainList)
            {
                ExpensesListRemoveId(expense.Filename);
            }
        }   //End of RemoveExpenseFromGroup.

        /// <summary>
        /// At first is checked if there are any changes to the settlements dates. If the dates hes changed, 
        /// these are installed.
        /// </summary>
        /// <param name="settlementDocument"></param>
        /// <returns></returns>
        public async Task FindStartAndEndDatesForSettlementDocuments(Expense settlementDocument)
        {
            IList<Expense> expenses = null;

            // Only the reminder, sent and approved folders are searched for linked documents.
            // Settlements with any other status keep their dates.
            switch (settlementDocument.ExpenseStatus)
            {
                case (int)ExpenseStatus.OnlyReminder:
                    expenses = reminderList;
                    break;
                case (int)ExpenseStatus.WaitingForPayment:
                    expenses = sentList;
                    break;
                case (int)ExpenseStatus.Approved:
                case (int)ExpenseStatus.CreditCardExpense:
                case (int)ExpenseStatus.Paid:
                    expenses = approvedList;
                    break;
                case (int)(ExpenseStatus.SubmittedJsonConversionError):
                    break;
                case (int)(ExpenseStatus.AttachmentIncomplete):
                    break;
            }

            if (expenses != null)
            {
                DateTime savePeriodStartDate = settlementDocument.PeriodStartDate;     //Save the old value for compare
                DateTime savePeriodEndDate = settlementDocument.PeriodEndDate;        //Save the old value for compare

                //Set the max date to start comparing in the for loop, make sure no settlement is set to start at 1601-01-01
                settlementDocument.PeriodStartDate = DateTime.MaxValue;
                settlementDocument.PeriodEndDate = DateTime.MaxValue;

                //Compare all documents and set the smallest date as start date and the biggest date as end date for expensereport.
                foreach (Expense expense in expenses)
                {
                    if (expense.SettlementGuid == settlementDocument.ExpenseId)
                    {
                        if (expense.IsExpense || expense.IsMileage || expense.IsPerDiem)
                        {
                            if (expense.IsExpense || expense.IsMileage)
                            {
                                if (DataStructure.DateTimeDatatypeContainData(expense.DocumentDate))
                                {
                                    if (expense.DocumentDate.Date < settlementDocument.PeriodStartDate.Date)
                                    {
                                        settlementDocument.PeriodStartDate = expense.DocumentDate;

                                        // End is still MaxValue only before the first date has
                                        // been set. That first date then becomes both start and
                                        // end, so a single linked expense gives a one-day period.
                                        if (settlementDocument.PeriodEndDate == DateTime.MaxValue )
                                        {
                                            settlementDocument.PeriodEndDate = expense.DocumentDate;
                                        }
                                        // A date that lowered the start cannot also raise the end,
                                        // so the end check is skipped for it.
                                        continue;
                                    }
                                }
                                //We have only checked if the document is less than the initial value so we have to add extra to make sure our endday is right.
                                if (DataStructure.DateTimeDatatypeContainData(expense.DocumentDate))
                                {
                                    if (expense.DocumentDate.Date > settlementDocument.PeriodEndDate.Date)
                                    {
                                        settlementDocument.PeriodEndDate = expense.DocumentDate;
                                    }
                                }
                            }
                            else  //perdiem
                            {
                                DateTime perDiemDepartureDateTime = expense.PerDiemDepartureDateTime;
                                DateTime perDiemReturnDateTime = expense.PerDiemReturnDateTime;

                                if (DataStructure.DateTimeDatatypeContainData(perDiemDepartureDateTime))
                                {
                                    if (perDiemDepartureDateTime.Date < settlementDocument.PeriodStartDate.Date)
                                    {
                                        settlementDocument.PeriodStartDate = perDiemDepartureDateTime;

                                        // For per diem, departure lowers the start date and return
                                        // raises the end date. The first departure sets the end
                                        // date only if its return date is valid.
                                        if (settlementDocument.PeriodEndDate == DateTime.MaxValue && DataStructure.DateTimeDatatypeContainData(perDiemReturnDateTime))
                                        {
                                            settlementDocument.PeriodEndDate = perDiemReturnDateTime;
                                        }
                                    }
                                }
                                //We have only checked if the document is less than the initial value so we have to add extra to make sure our endday is right.
                                if (DataStructure.DateTimeDatatypeContainData(perDiemReturnDateTime))
                                {
                                    if (perDiemReturnDateTime.Date > settlementDocument.PeriodEndDate.Date)
                                    {
                                        settlementDocument.PeriodEndDate = perDiemReturnDateTime;
                                    }
                                }
                            }
                        }
                    }
                }

                // Start or end parameter were changed, it is checked against the old value. The new dates are saved to file and the
                // textfield that is visualized in the view is cleared + the view is updated.

                if (savePeriodStartDate != settlementDocument.PeriodStartDate || savePeriodEndDate != settlementDocument.PeriodEndDate)
                {
                    // The cleared cell line is rebuilt from the new period on the next render, and
                    // only after a real change is saved.
                    await settlementDocument.SaveLocalAsync();
                    settlementDocument.ExpenseCellDataline1 = string.Empty;
                }
            }
        }
        /// <summary>
        /// This method is handling the removal of an expense from the lists in memory. The lists contains
        /// expense documents in lists that are binded to the listviews in the app.
        /// </summary>
        /// <param name="expense"></param>
        public async Task RemoveExpense(Expense expense)
        {
            // Draft and SubmittedJsonConversionError documents are kept in the submitted list, so
            // they are removed through the Submitted group. WaitingForProcessing, SendingXml,
            // FailWhenSubmitting and InvalidVersion are inserted into the submitted list but have
            // no case here, so they are not removed from it.
            switch (expense.ExpenseStatus)
            {
                case (int)(ExpenseStatus.OnlyReminder):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.OnlyReminder));
                    break;
                case (int)(ExpenseStatus.New):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.New));
                    break;
                case (int)(ExpenseStatus.Submitted):
                case (int)(ExpenseStatus.Draft):
                case (int)(ExpenseStatus.SubmittedJsonConversionError):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.Submitted));
                    break;
                case (int)(ExpenseStatus.WaitingForPayment):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.WaitingForPayment));
                    break;
                case (int)(ExpenseStatus.AttachmentIncomplete):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.AttachmentIncomplete));
                    break;
                case (int)(ExpenseStatus.Approved):   //closed off by printing or confirming or the company
                case (int)(ExpenseStatus.CreditCardExpense):   //closed off by printing or confirming or the company
                case (int)(ExpenseStatus.Paid):
                    await RemoveExpenseFromGroup(expense, (int)(ExpenseStatus.Approved));
                    break;
            }
        }   // end of RemoveExpense

        /// <summary>
        /// Loads the expense page definition at startup and deletes old sent expenses.
        /// </summary>
        public async void FirstStartup()
        {
            await LoadExpensePageDefinition(true, true, true, false);

            // Runs after the page definition has loaded, because the age check uses the current
            // report period.
            await DeleteSentExpensesToOld(); // This method will delete the expense from devices expensefolder olther than with first date in current expensereport period

            expenseInfoPart.SyncInfo = "";// Change the presentation in the app for listview.
        }
        private int GetNumberOfNewHistoryDocuments(string response)
        {
            try
            {
                // Only a response starting with <int> is read. Anything else, or a parse failure,
                // counts as zero new documents.
                if (response != null && response.StartsWith("<int>"))
                {
                    XElement xmlReceipts = XElement.Parse(response);
                    return Convert.ToInt32(xmlReceipts.Value);
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }
        public async Task GetHistoryDataFromOnline()
        {
            if (DataStructure.EMVersionFrom650)
            {
                // Reminders are fetched only from version 650 on. Documents not synced are removed
                // only when history in online is enabled.
                await LoadRemindersFromOnlineAsync(false, false, false, false, true, "");

                if (DataStructure.HistoryInOnlineEnabled)
                {
                    await RemoveHistoryDocumentsNotSynced();
                }
            }
        }
        async private Task DeleteLocalQuickImagesIfMarkedAsDelete()
        {

            QuickImageHandling quickImageHandler = new QuickImageHandling();
            await quickImageHandler.CreateQuickImageFileList(false, false, true);

            int quickImageSelectionList_Count = quickImageHandler.quickImageSelectionList.Count;

            // Iterates backwards so removal during deletion does not shift entries still to be
            // visited.
            for (int i = quickImageSelectionList_Count - 1; i >= 0; i--)
            {
                if (quickImageHandler.quickImageSelectionList[i].Deleted)
                {
                    // The local file is deleted only after the online delete succeeds. If it
                    // fails, the mark stays and the next sync tries again.
                    if (await quickImageHandler.DeleteSavedImageInOnlineAsync(quickImageHandler.quickImageSelectionList[i]))
                    {
                        await quickImageHandler.DeleteQuickImageFile(quickImageHandler.quickImageSelectionList[i].QuickImageFilename);
                    }
                }
            }
        }   // end of DeleteLocalQuickImagesIfMarkedAsDelete

        async public Task LoadSharedStoargeImagesFromOnlineAsync()
        {
            string logicMethod = "GetAppUserPictures";
            string uriString = string.Empty;
            uriString = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/" + DataStructure.WebCompanyGuid +
                "/App/" + logicMethod + "?userGUID=" + DataStructure.SessionUserGuid;
            string token = await DataStructure.GetAccessToken();
            // Without a token or the shared-storage switch, nothing happens and the loading flags
            // are not changed.
            if (!string.IsNullOrEmpty(token) && DataStructure.TemporarySpecialAllowSharedStorageCheck)
            {
                expenseInfoPart.SharedImageStorageIsLoading = true;     // Show process in gui, used the MasterPage for showing.

                // Pending local deletes are sent before the online list is read, so deleted images
                // are not downloaded again.
                await DeleteLocalQuickImagesIfMarkedAsDelete();


                string sharedImagesResponse = await WebServiceHelper.WebGetExpensesAsync(uriString, token, 100);

                if (!string.IsNullOrEmpty(sharedImagesResponse))
                {
                    try
                    {
                        QuickImageHandling quickImageHandler = new QuickImageHandling();
                        // The local list is read again after the deletes so it matches the
                        // remaining files.
                        await quickImageHandler.CreateQuickImageFileList(false, false, true);

                        XElement xmlReceipts = XElement.Parse(sharedImagesResponse);

                        //Change this new document in xml-file to an xml fileormat with element as data
                        var receiptsElements = xmlReceipts.Elements();
                        // First() throws on a response with no child elements. That exception is
                        // caught below, and the loading flags are still reset.
                        string rootName = receiptsElements.First().Name.LocalName;

                        if (rootName == "AppPictureList")
                        {
                            List<QuickImageDescription> quickImageListFromOnline = new List<QuickImageDescription>();
                            foreach (XElement quickImage in receiptsElements.Elements())
                            {
                                string blobStorageUrl = DataStructure.ReadRegAttributeString(quickImage, "BlobStorageUrl");  // path

                                Guid imageGUID = DataStructure.ReadRegAttributeGuid(quickImage, "GUIDFilename");
                                string fileExtension = DataStructure.ReadRegAttributeString(quickImage, "FileExtension");
                                string originalFilename = DataStructure.ReadRegAttributeString(quickImage, "OriginalFilename");
                                double amount = DataStructure.ReadRegAttributeDouble(quickImage, "Amount");
                                string longitude = DataStructure.ReadRegAttributeString(quickImage, "Longitude");
                                string latitude = DataStructure.ReadRegAttributeString(quickImage, "Latitude");
                                string addressLocationInfo = DataStructure.ReadRegAttributeString(quickImage, "AddressString");                                                         
                                string currency = DataStructure.ReadRegAttributeString(quickImage, "Currency");
                                string country = DataStructure.ReadRegAttributeString(quickImage, "Country");
                                DateTime pictureDate = DataStructure.ReadRegAttributeDateTime(quickImage, "PictureDate", DateTime.MaxValue);
                                string merchantName = DataStructure.ReadRegAttributeString(quickImage, "Merchant");
                                string ocrProviderId = DataStructure.ReadRegAttributeString(quickImage, "OcrProviderId");
                                string creditCardId = DataStructure.ReadRegAttributeString(quickImage, "CreditCardId");
                                double distanceKm = DataStructure.ReadRegAttributeDouble(quickImage, "DistanceKm");
                                double fuelLitre = DataStructure.ReadRegAttributeDouble(quickImage, "FuelLitre");
                                double electricityKwh = DataStructure.ReadRegAttributeDouble(quickImage, "ElectricityKwh");
                                DateTime arrivalDateTime = DataStructure.ReadRegAttributeDateTime(quickImage, "DateOfArrival", DateTime.MaxValue);
                                DateTime departureDateTime = DataStructure.ReadRegAttributeDateTime(quickImage, "DateOfDeparture", DateTime.MaxValue);

                                string merchantLegalName = DataStructure.ReadRegAttributeString(quickImage, "MerchantLegalName");
                                string ocrVatNumber = DataStructure.ReadRegAttributeString(quickImage, "VatNumber_OCR");
                                string ocrDocumentType = DataStructure.ReadRegAttributeString(quickImage, "OCRAttachmentType");
                                string ocrInvoiceNumber = DataStructure.ReadRegAttributeString(quickImage, "InvoiceNo");

                                List<VatDataDescription> vatLines = new List<VatDataDescription>();
                                XElement vatListFromXml = quickImage.Element("VatLines");
                                if (vatListFromXml != null)
                                {
                                    foreach (var vatLineFromXml in vatListFromXml.Elements("VatLine"))
                                    {
                                        string vatAmount = DataStructure.ReadRegAttributeString(vatLineFromXml, "VatAmount");
                                        string amountInclVat = DataStructure.ReadRegAttributeString(vatLineFromXml, "AmountInclVat");
                                        string amountExclVat = DataStructure.ReadRegAttributeString(vatLineFromXml, "AmountExclVat");
                                        string percentage = DataStructure.ReadRegAttributeString(vatLineFromXml, "Percentage");
                                        string code = DataStructure.ReadRegAttributeString(vatLineFromXml, "Code");

                                        vatLines.Add(new VatDataDescription { VatAmount = vatAmount, AmountInclVat = amountInclVat, AmountExclVat = amountExclVat, Percentage = percentage, Code = code });
                                    }
                                }

                                // Entries with an empty GUID are skipped, because local files are
                                // matched to online images by GUID.
                                if (imageGUID != Guid.Empty)//File itself should never exist in remote, but make sure data exist.
                                {
                                    bool isImageFile = DataStructure.IsImageFile(originalFilename);

                                    // Dots are removed from the base name because only one dot may
                                    // separate the extension. For a.b.jpg, the base name becomes
                                    // ab.
                                    string quickImageFilenameWithoutExtension = Path.GetFileNameWithoutExtension(originalFilename).Replace(".", "");// Cant contain periods since only one checked for the extension.

                                    string filename = quickImageFilenameWithoutExtension + fileExtension;

                                    // Only images have a thumbnail file. Other file types get an
                                    // empty thumbnail name.
                                    string thmbFileName = isImageFile ? quickImageFilenameWithoutExtension + ".thm" : string.Empty;

                                    string latLongString = string.Empty;
                                    if ( !string.IsNullOrEmpty(longitude) && !string.IsNullOrEmpty(latitude) )
                                    {
                                        latLongString = latitude + "," + longitude;
                                    }

                                    QuickImageDescription quickImageFromOnline = new QuickImageDescription(thmbFileName, filename, fileExtension, latLongString, false, 
                                        quickImageFilenameWithoutExtension, pictureDate, false)
                                    {
                                        ImageUrl = blobStorageUrl,
                                        AddressLocationInfo = addressLocationInfo,
                                        ImageGuid = imageGUID,
                                        Amount = amount,
                                        Currency = currency,
                                        Country = country,
                                        MerchantName = merchantName,
                                        OcrProviderId = ocrProviderId,
                                        VatLines = vatLines,
                                        CreditCardId = creditCardId,
                                        DistanceKm = distanceKm,
                                        FuelLitre = fuelLitre,
                                        ElectricityKwh = electricityKwh,
                                        ArrivalDateTime = arrivalDateTime,
                                        DepartureDateTime = departureDateTime,
                                        MerchantLegalName = merchantLegalName,
                                        OcrVatNumber = ocrVatNumber,
                                        OcrDocumentType = ocrDocumentType,
                                        OcrInvoiceNumber = ocrInvoiceNumber
                                    };
                                    quickImageListFromOnline.Add(quickImageFromOnline);
                                }
                            }   // End foreach

                            // Remove files not in list. the image from the remote server.
                            int quickImageSelectionList_Count = quickImageHandler.quickImageSelectionList.Count;
                            for (int i = quickImageSelectionList_Count - 1; i >= 0; i--)
                            {
                                Guid imageGuidFromList = quickImageHandler.quickImageSelectionList[i].ImageGuid;
                                // Local images without a GUID have never been uploaded, so they
                                // are kept even though the server does not list them.
                                if (imageGuidFromList != Guid.Empty)    // Only remove if saved on remote server.
                                {
                                    // Check if the image were deleted from cloud.
                                    bool foundFile = false;
                                    try
                                    {
                                       foundFile = quickImageListFromOnline.Find(x => x.ImageGuid == imageGuidFromList) != null;
                                    }
                                    catch
                                    {
                                    }
                                    if (!foundFile)
                                    {
                                        // A local image whose GUID the server no longer lists was
                                        // deleted online, so its files and list entry are removed.
                                        await quickImageHandler.DeleteQuickImageFile(quickImageHandler.quickImageSelectionList[i].QuickImageFilename); // This will delete the files and remove from the list.
                                        quickImageHandler.quickImageSelectionList.RemoveAt(i); // update the list in app.
                                    }
                                }
                            }


                            foreach (QuickImageDescription quickImageFromOnline in quickImageListFromOnline)
                            {
                                // Check if the local image were deleted, dont save to data.
                                if (!IsLocalQuickImageMarkedAsDeleted(quickImageFromOnline.ImageGuid, quickImageHandler.quickImageSelectionList))
                                {
                                    await quickImageHandler.SaveQuickImageDataFile(quickImageFromOnline, false);
                                    // Check if file exist, might exist but we should probably verify extra that they are not corrupt.
                                    if (!await AllQuickImagesExist(quickImageFromOnline))
                                    {
                                        await DataStructure.DownloadQuickImageFileAsync(quickImageFromOnline.ImageUrl, quickImageFromOnline.QuickImageFilename);
                                    }                                    
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // Reset after the try block, so a failed parse or download cannot leave the
                // loading indicator on.
                expenseInfoPart.SharedImageStorageIsLoading = false;
                expenseInfoPart.SharedImageFileUpdateQuickImageList = true;   //Show changes in view.
            }            
        }   // End of LoadSharedStoargeImagesFromOnlineAsync

        async Task<bool> AllQuickImagesExist(QuickImageDescription quickImageDesc)
        {
            string localFilenameWithoutExtension = Path.GetFileNameWithoutExtension(quickImageDesc.QuickImageFilename);
            string quickImageFilename = quickImageDesc.QuickImageFilename;
            string quickImageThumbnailFilename = localFilenameWithoutExtension + ".thm";
            // The data file for an image is named base name plus .dat. For other files it is the
            // full file name plus .dat.
            string quickImageDataFilename = quickImageDesc.IsImageFile ? localFilenameWithoutExtension + ".dat": quickImageFilename + ".dat";
            
            //Exist as local file?
            if (!FileHelper.ExistsQuickImage(quickImageFilename, DataStructure.DelegateForId))
                return false;
            //Thumbnail exist as local file?
            if ( quickImageDesc.IsImageFile && !FileHelper.ExistsQuickImage(quickImageThumbnailFilename, DataStructure.DelegateForId) )
                return false;
            //Data file exist as local file?
            if (!FileHelper.ExistsQuickImage(quickImageDataFilename, DataStructure.DelegateForId))
                return false;

            return true;
        }

        bool IsLocalQuickImageMarkedAsDeleted(Guid imageGuid, IList<QuickImageDescription> imageList)
        {
            try
            {
                // First throws when no entry has the GUID. That case is treated as not marked
                // deleted.
                return imageList.First(x => x.ImageGuid == imageGuid).Deleted;
            }
            catch 
            { 
            }

            return false;
        }

        private Guid GetDocumentVersionNoFromXml(string expenseXml)
        {            
            if (expenseXml != null)
            {
                try
                {
                    XElement xmlReceipts = XElement.Parse(expenseXml);

                    var allDescendantReceiptElements = xmlReceipts.Descendants("Receipt");
                    // Only the first Receipt element is read. An attribute that is missing or not
                    // a Guid gives Guid.Empty.
                    foreach (XElement element in allDescendantReceiptElements)
                    {
                        try
                        {
                            return (Guid)element.Attribute("DocumentVersionNo");
                        }
                        catch
                        {
                            return Guid.Empty;
                        }
                    }
                }
                catch { }
            }
            return Guid.Empty;
        }
    }
}
