/*
 * Holds the signed-in user's expense documents, templates and phone contacts in memory, loading
 * them from local files, and counts the documents that belong to each settlement. GetExpensesAsync
 * and the three Get*Templates methods each need a service login, read files with one extension in
 * filename order, and keep only files whose employee and company match the session. Expenses go
 * through InsertExpense into the group lists, while templates are appended straight to their
 * lists. The constructor sets every filter and list, then hooks connectivity changes so submitted
 * documents upload when internet access returns. Settlement counts come from the list for the
 * current group plus submittedList.
 */
using ZennoRa.Interface;
using Dalrodex.Nexus;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using Microsoft.Maui.Networking;
using Dalrodex.Nexus.Controller;

namespace ZennoRa
{
    public partial class ExpensesFolder : INotifyPropertyChanged
    {
        private bool isStoredLoginVerified = false;
        public StartPageInfoPart startPageInfoPart = null;
        public ExpenseInfoPart expenseInfoPart = null;
        public StartPageMessageInfo startPageMessageInfo = null;

        private CancellationTokenSource cancelUploadTask = null;

        public List<Expense> reminderList = null;
        public List<Expense> draftList = null;
        public List<Expense> submittedList = null;
        public List<Expense> sentList = null;
        public List<Expense> errorList = null;
        public List<Expense> approvedList = null;
        public List<Expense> companylessList = null;

        public Dictionary<string, bool> submittedByUserList = new Dictionary<string, bool>();
        public Dictionary<string, string> submittedByIdToNameList = new Dictionary<string, string>();
        private List<string> selectedExpense = new List<string>();
        
        /// <summary>
        /// Filled by the contact parse and kept free of name-and-company duplicates by
        /// IsContactInList. ReadContacts starts a new read only while this list is empty.
        /// </summary>
        public List<ContactDetail> contactList = new List<ContactDetail>();
        /// <summary>
        /// Re-entry guard for ReadContacts. It is set before the FileHelper call and cleared when
        /// the polling finds nothing, when it throws, or when the background parse ends.
        /// </summary>
        private bool readingContacts = false;
            
        public event PropertyChangedEventHandler PropertyChanged;

        public bool AskUserToSaveInCameraRoll { get; set; }
        public bool SaveToCameraRollPermission { get; set; }
        public bool BackFromResume { get; set; }


        public bool ForcedPressStartup { get; set; }
        public bool DelayedLoginState { get; set; }
        private const int numberOfHistoryDocumentsPrUpdate = 25;
    
        /// <summary>
        /// Sets defaults in a fixed order: global flags, then filters, then lists and info parts,
        /// then the connectivity handler, and FirstStartup last.
        /// </summary>
        public ExpensesFolder()
        {
            DataStructure.HaveSeenHistoryChanges = true;
            DataStructure.lastSyncWithOnline = DateTime.Now;
            DataStructure.ShowQuickImageDescriptionDialog = true;

            NumberOfHistoricDataDocuments = 0;
            LastApprovedDocumentInList = null;
            IsMileageState = false;

            // Demo mode follows the ClickLearn switch, so from startup the two are either both on
            // or both off.
            DataStructure.DemoMode = DataStructure.ClickLearnEnabled;

            // Every document-type and status filter starts enabled, so the document and history
            // lists first show every kind of document.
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
            HistoryCatagoryFilter = 3;
            
            // Marks data as still loading. The constructor itself never clears it.
            IsLoadingData = true;

            // Every list is created before the connectivity handler is attached, because the
            // handler reads submittedList when it fires.
            Expenses = new ObservableCollection<Expense>();
            RouteTemplates = new List<Expense>();
            ExpenseTemplates = new List<Expense>();
            PerDiemTemplates = new List<Expense>();
            reminderList = new List<Expense>();
            draftList = new List<Expense>();
            submittedList = new List<Expense>();
            sentList = new List<Expense>();
            errorList = new List<Expense>();
            approvedList = new List<Expense>();
            companylessList = new List<Expense>();

            expenseInfoPart = new ExpenseInfoPart();
            startPageInfoPart = new StartPageInfoPart();
            startPageMessageInfo = new StartPageMessageInfo();
            // Runs on each connectivity change. It only starts uploads and does not await them, so
            // the handler returns at once.
            Connectivity.ConnectivityChanged += (sender, args) =>
            {
                // The first branch uploads when internet is back, the app is not forced offline,
                // there was no resume, and submittedList has items. The second branch can only
                // match when BackFromResume is true, and then it uploads only if the Wi-Fi-only
                // setting is on and Wi-Fi is available.
                if (args.NetworkAccess == NetworkAccess.Internet && !DataStructure.ForceConnectionOffline && !BackFromResume && submittedList.Any())
                {
                    _ = UploadExpensesAsync();
                }
                else if (args.NetworkAccess == NetworkAccess.Internet && !DataStructure.ForceConnectionOffline && DataStructure.WiFiOnlyConnection && DataStructure.IsWifiAvailable && submittedList.Any())
                {
                    _ = UploadExpensesAsync();
                }

                // Reset on every event, so a resume suppresses the first upload branch for just
                // the next connectivity change.
                BackFromResume = false;
            };

            // Called last, after every list, filter and info part above has been set.
            FirstStartup();
        }
    
        /// <summary>
        /// Replacing the whole collection raises PropertyChanged with the name "Expenses" so that
        /// bindings pick up the new instance. Adding or removing items is reported by the
        /// ObservableCollection itself.
        /// </summary>
        public ObservableCollection<Expense> Expenses
        {
            get { return this._Expenses; }
            private set
            {
                this._Expenses = value;
                OnPropertyChanged("Expenses");
            }
        }
        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member's name. Subscribers are
        /// read once with ?. so an empty event is skipped.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private ObservableCollection<Expense> _Expenses = new ObservableCollection<Expense>();
        /// <summary>
        /// The Get*Templates methods clear and refill these same list instances rather than
        /// assigning new ones, so references held elsewhere see the reload.
        /// </summary>
        public List<Expense> RouteTemplates { get; private set; }
        public List<Expense> ExpenseTemplates { get; private set; }
        public List<Expense> PerDiemTemplates { get; private set; }
        
        public bool AnySettlements { get; set; }
        
        public bool AnyMileages { get; set; }
        public bool AnyPerDiems { get; set; }
        public bool AnyExpenseCash { get; set; }
        public bool AnyExpenseCard { get; set; }

        public bool AnyStatusRejected { get; set; }
        public bool AnyStatusSubmitted { get; set; } 
        public bool AnyStatusApproved { get; set; }
        public bool AnyStatusCompleted { get; set; }


        public bool DocumentListShowSettlements { get; set; }
        public bool DocumentListShowMileage { get; set; }
        public bool DocumentListShowExpensesCashPrivate { get; set; }
        public bool DocumentListShowExpensesCompanyCard { get; set; }

        public bool DocumentListShowPerDiem { get; set; }

        public bool HistoryListShowSettlements { get; set; }
        public bool HistoryListShowMileage { get; set; }
        public bool HistoryListShowExpensesCompanyCard { get; set; }
        public bool HistoryListShowExpensesCashPrivate { get; set; }
        public bool HistoryListShowPerDiem { get; set; }
        public bool HistoryListShowStatusRejected { get; set; }
        public bool HistoryListShowStatusSubmitted { get; set; }
        public bool HistoryListShowStatusApproved { get; set; }
        public bool HistoryListShowStatusCompleted { get; set; }
        
        public int HistoryShowReconcileFilter { get; set; }
        public int HistoryCatagoryFilter { get; set; }

        public bool IsLoadingData { get; set; }

        /// <summary>
        /// Runs only when no read is in progress, contacts permission is granted or can be
        /// confirmed, and contactList is still empty. A call that fails any of these checks returns
        /// at once without waiting.
        /// </summary>
        public async Task ReadContacts()
        {
            if (!readingContacts && (App.ContactPermissionGranted || await FileHelper.IsContactsPermissionAllowed()) && !contactList.Any())
            {
                readingContacts = true;
                try
                {
                    // Started without await. The loop below polls GetContactList for the result
                    // instead.
                    FileHelper.ReadContactsAsync();

                    string contacts = null;
                    // Polls up to 10 times, one second apart, so it gives up after about ten
                    // seconds. The first non-null result ends the loop early.
                    for (int count = 0; count < 10; count++)
                    {
                        contacts = FileHelper.GetContactList();
                        if(contacts != null)
                        {
                            break;
                        }
                        await Task.Delay(1000);
                    }

                    if (contacts != null)
                    {
                        // Parsing runs in the background and is not awaited. readingContacts stays
                        // true until the parse ends, which blocks a second read in
                        // the meantime.
                        _ = Task.Run(async () =>
                          {
                              // FileHelper hands the phone's contacts over as <Contacts> XML.
                              await AddContactsFromNAV(contacts);
                              readingContacts = false;
                          });
                    }
                    else
                    {
                        // After ten empty polls the guard is cleared, so a later call can try
                        // again.
                        readingContacts = false;
                    }
                }
                catch
                {
                // If FileHelper throws, the guard is cleared in the same way.
                readingContacts = false;
                }
            }
        }

        /// <summary>
        /// Parses the &lt;#ROW#&gt;-delimited contact text into ContactDetail entries and marks
        /// each as supplier or inbox match against the SalesPerson records. It ends by sorting
        /// contactList and clearing readingContacts.
        /// </summary>
        private async Task CreateContactList(string contactsText)
        {
            try
            {
                // Null or empty input only clears the guard and adds nothing.
                if (contactsText == null || contactsText.Length == 0)
                {
                    readingContacts = false;
                    return;
                }

                // Empty rows, such as those produced by a leading or trailing separator, are
                // skipped below.
                string[] contactsArray = contactsText.Split(new string[] { "<#ROW#>" }, StringSplitOptions.None);

                // All SalesPerson records are fetched once per parse and reused for every row's
                // e-mail matching.
                var list = await ServiceTable.GetAllRecords(TableId.SalesPerson);

                foreach (string row in contactsArray)
                {
                    if (row != null && row.Length > 0)
                    {
                        int pos = 0;

                        string curText = row;

                        // The row must open with the 13-character <#CONTACTID#> tag. Substring(13)
                        // drops that tag, and the text up to the next <# marker becomes the
                        // display name.
                        pos = curText.IndexOf("<#CONTACTID#>", 0);
                        if (pos >= 0)
                        {
                            curText = curText.Substring(13);
                            pos = curText.IndexOf("<#", 0);
                        }
                        string displayName = curText.Substring(0, pos);

                        // Each later field is found the same way: IndexOf the tag plus the tag's
                        // length (9 for <#CNAME#>) gives where the value starts, and the next <#
                        // ends it. For example, "<#CNAME#>Acme<#MAILS#>…" yields "Acme". Because
                        // curText is cut forward each time, the tags must come in the order CNAME,
                        // MAILS, PHONES, SITES.
                        pos = curText.IndexOf("<#CNAME#>", 0) + 9;
                        curText = curText.Substring(pos);
                        pos = curText.IndexOf("<#", 0);
                        string companyName = curText.Substring(0, pos);




                        // Addresses are separated by '|'. An empty MAILS value splits into one
                        // empty string, which the supplier loop skips.
                        pos = curText.IndexOf("<#MAILS#>", 0) + 9;
                        curText = curText.Substring(pos);
                        pos = curText.IndexOf("<#", 0);
                        string mails = curText.Substring(0, pos);
                        string[] mailsArray = mails.Split('|');




                        // <#PHONES#> is 10 characters long, hence the +10 here instead of +9.
                        pos = curText.IndexOf("<#PHONES#>", 0) + 10;
                        curText = curText.Substring(pos);
                        pos = curText.IndexOf("<#", 0);
                        string phones = curText.Substring(0, pos);
                        string[] phonesArray = phones.Split('|');





                        // SITES is read like the other fields, so it must also be followed by a <#
                        // marker. Without one, IndexOf returns -1, Substring throws, and the catch
                        // below ends the whole parse.
                        pos = curText.IndexOf("<#SITES#>", 0) + 9;
                        curText = curText.Substring(pos);
                        pos = curText.IndexOf("<#", 0);
                        string sites = curText.Substring(0, pos);
                        string[] sitesArray = sites.Split('|');



                        ContactDetail contactDetail = new ContactDetail(displayName, companyName, mailsArray, phonesArray, sitesArray);

                        // A contact becomes a supplier as soon as one non-empty address has no
                        // SalesPerson record whose field 4 equals it. For example, with addresses
                        // a@x and b@y and only a@x on record, b@y marks the contact a supplier.
                        foreach(string mail in mailsArray)
                        {
                            if(mail != null && mail.Length > 0)
                            { 
                                if(!list.Any( x=> x.GetStringValueByFieldId(4) == mail))
                                {
                                    contactDetail.IsSupplier = true;
                                    break;
                                }
                            }
                        }
                        // Only non-suppliers are checked here. InboxMatch is set to "select" when
                        // any record's field 4 equals one of the contact's EmailList addresses,
                        // and the outer loop stops at the first such record.
                        if (contactDetail != null && !contactDetail.IsSupplier && contactDetail.EmailList != null && contactDetail.EmailList.Count > 0)
                        {
                            foreach (Document inbox in list)
                            { 
                                foreach (string mail in contactDetail.EmailList)
                                {
                                    if (mail == inbox.GetStringValueByFieldId(4))
                                    { 
                                        contactDetail.InboxMatch = "select"; 
                                        break;
                                    }
                                }
                                if (contactDetail.InboxMatch.Length > 0)
                                {
                                    break;
                                }
                            }
                        }
                        // A row with the same name and first company as an earlier contact is
                        // dropped, so the first parsed row wins.
                        if (!IsContactInList(contactDetail))
                        {
                            contactList.Add(contactDetail);
                        }

                    }

                }
                // The list is sorted once, after all rows are added, rather than on each insert.
                SortContactList(0);

                readingContacts = false;
            }
            catch
            {
                // An exception in any row ends the parse here. Contacts added before that row stay
                // in contactList, unsorted.
                readingContacts = false;
            }
        }

        /// <summary>
        /// Matches on display name and first company, both compared in upper case. Two contacts
        /// that both have no company also count as a match.
        /// </summary>
        private bool IsContactInList(ContactDetail contact)
        {
            string companyName;
            try
            {
                // A contact without any companies is compared using the empty string as its
                // company.
                companyName = contact.CompanyList != null && contact.CompanyList.Any() ? contact.CompanyList[0] : string.Empty;

                // For example, "ann smith"/"Acme" matches a listed "Ann Smith"/"ACME". "Ann Smith"
                // with no company matches a listed "Ann Smith" only if that entry also has no
                // companies.
                return contactList.Any(x => x.DisplayName.ToUpper() == contact.DisplayName.ToUpper() &&
                                            (((x.CompanyList.Any() && x.CompanyList[0].ToUpper() == companyName.ToUpper()) ||
                                              (string.IsNullOrEmpty(companyName) && !x.CompanyList.Any()))));
            }
            catch
            {

            }
            // Any exception, such as a null DisplayName or CompanyList, counts as not found, so
            // the contact gets added.
            return false;
        }

        /// <summary>
        /// Sorts contactList in place using a ContactCompare built with 1.
        /// </summary>
        private void SortContactList(int sortOrder)
        {
            ContactCompare contactCompare = new ContactCompare(1);

            contactList.Sort(contactCompare);
        }

        /// <summary>
        /// Removes the expense from the group named by groupDefinition first, then re-inserts it
        /// through InsertExpense. Awaiting the removal first means the insert starts only after the
        /// removal has finished.
        /// </summary>
        public async Task MoveExpenseFromGroup(Expense expense, int groupDefinition, bool updateMainList = true)
        {
          await  RemoveExpenseFromGroup(expense, groupDefinition, updateMainList);
          await  InsertExpense(expense, false, true);
        }


        public void ForceSyncronize()
        {
        }
          
        /// <summary>
        /// Fills DataStructure.GeoLocationCoordinate. Any exception is swallowed, and the
        /// coordinate keeps whatever value it last received.
        /// </summary>
        public async Task GetCurrentGeolocation()
        {
            try
            {
                // Under ClickLearn, a supplied parameter string takes the place of the live lookup
                // and gives a fixed coordinate.
                if (DataStructure.ClickLearnEnabled && !string.IsNullOrEmpty(App.AppGeoLocationParameterString))
                {
                    DataStructure.GeoLocationCoordinate = App.AppGeoLocationParameterString;
                    return;
                }
                // The live lookup runs only outside ClickLearn and only when the location service
                // is enabled. With ClickLearn on but no parameter, the coordinate is left
                // unchanged.
                if (!DataStructure.ClickLearnEnabled && DataStructure.GeoLocationServiceEnabled)
                {
                    var count = 0;
                    // Up to 10 tries, 100 ms apart, so about one second in total. A result that is
                    // empty or starts with "0.0000" is retried. If every try fails, the last
                    // returned value stays stored.
                    for (count = 0; count < 10; count++)
                    {
                        DataStructure.GeoLocationCoordinate = await WebServiceHelper.LocationServiceGetCurrentLocationAsync();
                        if (!string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate) && !DataStructure.GeoLocationCoordinate.StartsWith("0.0000") 

                        ) { break; }


                        await Task.Delay(100);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Puts a template at the front of the list that matches its RegistrationType: 2 for
        /// expenses, 1 for routes, 8 for per diems. Any existing entry with the same ExpenseId is
        /// removed first, so the list holds one copy, newest first. Other types are ignored.
        /// </summary>
        public void SaveTemplateDocumentToList(Expense templateDocument)
        {
            Expense itemToBeReplaced = null;
            switch (templateDocument.RegistrationType)
            {
                case 2:
                    itemToBeReplaced = ExpenseTemplates.Find(x => x.ExpenseId == templateDocument.ExpenseId);
                    if (itemToBeReplaced != null)
                        ExpenseTemplates.Remove(itemToBeReplaced);
                    ExpenseTemplates.Insert(0, templateDocument);
                    break;
                case 1:
                    itemToBeReplaced = RouteTemplates.Find(x => x.ExpenseId == templateDocument.ExpenseId);
                    if (itemToBeReplaced != null)
                        RouteTemplates.Remove(itemToBeReplaced);
                    RouteTemplates.Insert(0, templateDocument);
                    break;
                case 8:
                    itemToBeReplaced = PerDiemTemplates.Find(x => x.ExpenseId == templateDocument.ExpenseId);
                    if (itemToBeReplaced != null)
                        PerDiemTemplates.Remove(itemToBeReplaced);
                    App.ExpensesFolder.PerDiemTemplates.Insert(0, templateDocument);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Needs a service login. It clears RouteTemplates and reloads it from ".routetemplate"
        /// files. Any failure while listing files leaves the list empty or partly built, with no
        /// error raised.
        /// </summary>
        public async Task GetRouteTemplates()
        {
            if (DataStructure.IsLoginToService(true))
            {
                try
                {
                    RouteTemplates.Clear();
                    // Files are ordered by name, so the templates appear in filename order.
                    var filesOrdered = (await FileHelper.GetFilesAsync()).Where(filename => filename.EndsWith(".routetemplate"))
                                                                         .OrderBy(filename => filename);

                    List<Expense> routeListTemp = new List<Expense>();

                    foreach (string filename in filesOrdered)
                    {
                        // A template whose ExpenseId is empty gets a fresh Guid before its data is
                        // loaded.
                        Expense route = new Expense(filename, 2);

                        if (route.ExpenseId == Guid.Empty)
                        {
                            route.ExpenseId = Guid.NewGuid();
                        }
                        try
                        {
                            await route.LoadLocalAsync();
                            // Only files belonging to the session's employee and company are kept,
                            // compared case-insensitively. A file that fails to load or lacks
                            // these values throws and is skipped.
                            if (route.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() && route.CompanyGuid.ToLower() == DataStructure.WebCompanyGuid.ToLower())
                            {
                                routeListTemp.Add(route);
                            }
                        }
                        catch
                        {

                        }
                    }
                    // The public list is filled only after every file has been read.
                    foreach(var item in routeListTemp)
                    {
                        RouteTemplates.Add(item);
                    }
                    routeListTemp.Clear();
                }
                catch (System.Exception)
                {
                }
            }
        }
        /// <summary>
        /// Same steps as GetRouteTemplates, but for ".perdiemtemplate" files, with each Expense
        /// built with 8 instead of 2.
        /// </summary>
        public async Task GetPerDiemTemplates()
        {
            if (DataStructure.IsLoginToService(true))
            {
                try
                {
                    PerDiemTemplates.Clear();
                    var filesOrdered = (await FileHelper.GetFilesAsync()).Where(filename => filename.EndsWith(".perdiemtemplate"))
                                                                         .OrderBy(filename => filename);

                    List<Expense> perDiemListTemp = new List<Expense>();

                    foreach (string filename in filesOrdered)
                    {
                        Expense perDiem = new Expense(filename, 8);

                        if (perDiem.ExpenseId == Guid.Empty)
                        {
                            perDiem.ExpenseId = Guid.NewGuid();
                        }
                        try
                        {
                            await perDiem.LoadLocalAsync();
                            if(perDiem.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() && perDiem.CompanyGuid.ToLower() == DataStructure.WebCompanyGuid.ToLower())
                            { 
                                perDiemListTemp.Add(perDiem);
                            }
                        }
                        catch
                        {

                        }
                    }
                    foreach (var item in perDiemListTemp)
                    {
                        PerDiemTemplates.Add(item);
                    }
                    perDiemListTemp.Clear();

                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Same steps as GetRouteTemplates, but for ".expensetemplate" files, filling
        /// ExpenseTemplates.
        /// </summary>
        public async Task GetExpenseTemplates()
        {
            if (DataStructure.IsLoginToService(true))
            {
                try
                {
                    ExpenseTemplates.Clear();
                    var filesOrdered = (await FileHelper.GetFilesAsync()).Where(filename => filename.EndsWith(".expensetemplate"))
                                                                         .OrderBy(filename => filename);

                    List<Expense> routeListTemp = new List<Expense>();

                    foreach (string filename in filesOrdered)
                    {
                        Expense expenseTemplate = new Expense(filename, 2);

                        if (expenseTemplate.ExpenseId == Guid.Empty)
                        {
                            expenseTemplate.ExpenseId = Guid.NewGuid();
                        }
                        try
                        {
                            await expenseTemplate.LoadLocalAsync();
                            if (expenseTemplate.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() && expenseTemplate.CompanyGuid.ToLower() == DataStructure.WebCompanyGuid.ToLower())
                            {
                                routeListTemp.Add(expenseTemplate);
                            }
                        }
                        catch
                        {

                        }
                    }
                    foreach (var item in routeListTemp)
                    {
                        ExpenseTemplates.Add(item);
                    }
                    routeListTemp.Clear();
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Needs a service login. It empties the group lists, loads every ".expense" file of the
        /// session's employee and company, and inserts each one through InsertExpense in filename
        /// order. Files that fail to load are skipped.
        /// </summary>
        public async Task GetExpensesAsync()
        {
            if (DataStructure.IsLoginToService(true))
            {
                try
                {
                    ClearAllExpenseLists(true);

                    var filesOrdered = (await FileHelper.GetFilesAsync()).Where(filename => filename.EndsWith(".expense"))
                                                                         .OrderBy(filename => filename);

                    bool oneOrMoreDocsAreNotSynced = false;

                    List<Expense> expenseListTemp = new List<Expense>();

                    foreach (string filename in filesOrdered)
                    {
                        Expense expense = new Expense(filename, 2);
                        try
                        {
                            await expense.LoadLocalAsync();

                            if (expense.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() && expense.CompanyGuid.ToLower() == DataStructure.WebCompanyGuid.ToLower())
                            {
                                expenseListTemp.Add(expense);

                                // The first document with DocumentNeedToFinishSyncWithOnline equal
                                // to 2 and status SENDT or DRAFT sets ThereAreDocumentsNotSend.
                                // After that the flag check is skipped. This method never sets the
                                // flag back to false.
                                if (!oneOrMoreDocsAreNotSynced && expense.DocumentNeedToFinishSyncWithOnline == 2)
                                {
                                    if (expense.ExpenseStatus == (int)STATUS.SENDT || expense.ExpenseStatus == (int)STATUS.DRAFT)
                                    {
                                        expenseInfoPart.ThereAreDocumentsNotSend = true;
                                        oneOrMoreDocsAreNotSynced = true;
                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                    // Inserting starts only after all files are read, with the same two false
                    // flags for every item.
                    foreach(var item in expenseListTemp)
                    {
                        await InsertExpense(item, false, false);
                    }
                    expenseListTemp.Clear();

                }
                catch (System.Exception)
                {
                }
            }
        }
        /// <summary>
        /// Returns true when any pair of neighbouring Expenses is out of date order. With
        /// SortOrderDateLatestFirst, 1 March followed by 5 March gives CompareTo == 1, so the
        /// method returns true. Equal dates never trigger a re-sort.
        /// </summary>
        private bool GroupNeedSorting()
        {
            Expense previousExpense = null;
            int previousFilesOrderResult = App.SortOrderDateLatestFirst ? 1 : -1;
            foreach (Expense expense in Expenses)
            {
                if (previousExpense != null)
                {
                    if (expense.DocumentDate.CompareTo(previousExpense.DocumentDate) == previousFilesOrderResult)
                        return true;
                }
                previousExpense = expense;
            }
            return false;
        }


        /// <summary>
        /// Counts the non-settlement documents that point to parentSettlementGuid, split into
        /// expenses, mileages and per diems. It looks in the list chosen by settlementStatus and
        /// also in submittedList.
        /// </summary>
        public void NoOfSettlementDocuments(Guid parentSettlementGuid, int settlementStatus, out int noOfExpenses, out int noOfMileages, out int noOfPerDiems)
        {
            noOfExpenses = noOfMileages = noOfPerDiems = 0;
            
            IList<Expense> expenseList;
            
            // Statuses 5, 6 and any unlisted status return with all three counts at zero, without
            // reading submittedList.
            switch (settlementStatus)
            {
                case 4:
                    expenseList = App.ExpensesFolder.sentList;
                    break;
                case 3:
                case 15:
                    expenseList = App.ExpensesFolder.reminderList;
                    break;
                case 7:
                case 8:
                case 19:
                    expenseList = App.ExpensesFolder.approvedList;
                    break;
                case 5:
                case 6:
                default:
                    return;
            }
            
            foreach (Expense expense in expenseList)
            {
                if (!expense.IsSettlement)
                {
                    if (expense.GetSettlementGuid() == parentSettlementGuid)
                    {
                        if (expense.IsExpense)
                            noOfExpenses++;
                        else if (expense.IsMileage)
                            noOfMileages++;
                        else if (expense.IsPerDiem)
                            noOfPerDiems++;
                    }
                }
            }

            // Submitted documents are always added on top of the chosen list.
            foreach (Expense expense in App.ExpensesFolder.submittedList)
            {
                if (!expense.IsSettlement)
                {
                    if (expense.GetSettlementGuid() == parentSettlementGuid)
                    {
                        if (expense.IsExpense)
                            noOfExpenses++;
                        else if (expense.IsMileage)
                            noOfMileages++;
                        else if (expense.IsPerDiem)
                            noOfPerDiems++;
                    }
                }
            }
        }


        public int NoOfReminders { get => noOfReminders; set => noOfReminders = value; }
        public int NoOfSettlements { get => noOfSettlements; set => noOfSettlements = value; }
        public int NoOfDrafts { get => noOfDrafts; set => noOfDrafts = value; }
        public int NoOfSent { get => noOfSent; set => noOfSent = value; }
        public int NoOfApproved { get => noOfApproved; set => noOfApproved = value; }

        public bool HistoricDataIsPresent { get; set; }
        public int NumberOfHistoricDataDocuments {get;set; }

        public bool IsMileageState { get; set; }

        public Expense LastApprovedDocumentInList {get;set;}

        public Expense LastHistoryDocument_Approved { get; set; }
        public Expense LastHistoryDocument_Sent { get; set; }

        public bool UpdatingHistoryList { get; set; }

        private int OpenListJustAddedDocumentTypes { get; set; }

        private int HistoryListJustAddedDocumentTypes { get; set; }

        private bool approvedListIsDone;

        /// <summary>
        /// Recomputes the expense, mileage and per-diem counts stored on each settlement in
        /// Expenses. It uses the list for currentExpensesGroup plus submittedList.
        /// </summary>
        public async Task UpdateNoOfDocumentsForSettlement()
        {
            int selectedListTypes = currentExpensesGroup;
            // With API version 1, every settlement count is left as it was.
            if(DataStructure.DalrodexApiVersion == 1)
            {
                return;
            }
            try
            {
                // One counter array per settlement in Expenses: index 0 holds mileages, 1
                // expenses, 2 per diems. A repeated settlement id makes Add throw, and the catch
                // then leaves every count unchanged.
                Dictionary<Guid, int[]> settleCountList = new Dictionary<Guid, int[]>();
                foreach(var item in App.ExpensesFolder.Expenses)
                {
                    if(item.IsSettlement)
                    {
                        settleCountList.Add(item.ExpenseId, new int[3]);
                    }
                }
                List<Expense> documentList;
                switch (selectedListTypes)
                {
                    case 4:
                        documentList = App.ExpensesFolder.sentList;
                        break;
                    case 3:
                    case 9:
                    case 15:
                        documentList = App.ExpensesFolder.reminderList;
                        break;
                    case 7:
                    case 8:
                    case 19:   
                        documentList = App.ExpensesFolder.approvedList;
                        break;
                    // Group 16 counts sent and approved documents together in a new list, leaving
                    // both source lists untouched.
                    case 16:
                        documentList = new List<Expense>();
                        foreach (var document in App.ExpensesFolder.sentList)
                        {
                            documentList.Add(document);
                        }
                        foreach (var document in App.ExpensesFolder.approvedList)
                        {
                            documentList.Add(document);
                        }
                        break;
                    // These groups, and any unlisted one, return before any count is written.
                    case 5:
                    case 6:
                    case 17:
                    case 18:
                    default:
                        return;
                }

                foreach (Expense expense in documentList)
                {
                    if (!expense.IsSettlement)
                    {
                        Guid guid = expense.GetSettlementGuid();
                        // Documents with no settlement, or pointing at a settlement that is not in
                        // Expenses, are ignored.
                        if (guid != Guid.Empty && settleCountList.ContainsKey(guid))
                        {
                            if (expense.IsExpense)
                            {
                                int[] counterArray = settleCountList[guid];

                                counterArray[1] = counterArray[1] + 1;
                                settleCountList[guid] = counterArray;
                            }
                            else if (expense.IsMileage)
                            {
                                int[] counterArray = settleCountList[guid];
                                counterArray[0] = counterArray[0] + 1;
                                settleCountList[guid] = counterArray;
                            }
                            else if (expense.IsPerDiem)
                            {
                                int[] counterArray = settleCountList[guid];
                                counterArray[2] = counterArray[2] + 1;
                                settleCountList[guid] = counterArray;
                            }
                        }
                    }
                }
                
                // Submitted documents are counted for every group that reaches this point.
                foreach (Expense expense in submittedList)
                {
                    if (!expense.IsSettlement)
                    {
                        Guid guid = expense.GetSettlementGuid();
                        if (guid != Guid.Empty && settleCountList.ContainsKey(guid))
                        {
                            if (expense.IsExpense)
                            {
                                int[] counterArray = settleCountList[guid];

                                counterArray[1] = counterArray[1] + 1;
                                settleCountList[guid] = counterArray;
                            }
                            else if (expense.IsMileage)
                            {
                                int[] counterArray = settleCountList[guid];
                                counterArray[0] = counterArray[0] + 1;
                                settleCountList[guid] = counterArray;
                            }
                            else if (expense.IsPerDiem)
                            {
                                int[] counterArray = settleCountList[guid];
                                counterArray[2] = counterArray[2] + 1;
                                settleCountList[guid] = counterArray;
                            }
                        }
                    }
                }

                // Writes the counts back. For example, in group 4, a settlement with 2 expenses in
                // sentList and 1 mileage in submittedList ends with [1,2,0], so it gets 1 mileage,
                // 2 expenses and 0 per diems.
                foreach(Expense item in App.ExpensesFolder.Expenses)
                {
                    if (item.IsSettlement)
                    {
                        Guid guid = item.ExpenseId;
                        if (guid != Guid.Empty && settleCountList.ContainsKey(guid))
                        {
                               int[] countingNumbers = settleCountList[guid];

                            item.NoOfPerDiemsBelongingToSettlement = countingNumbers[2];
                            item.NoOfExpensesBelongingToSettlement = countingNumbers[1];
                            item.NoOfMileagesBelongingToSettlement = countingNumbers[0];
                        }
                    }
                }
            }
            catch
            {
         
            }
            return;
        }

        /// <summary>
        /// Each test switch is on only when MockupDescription is set and its matching flag is true.
        /// A null description turns all of them off.
        /// </summary>
        internal bool IsMockupEnabled_KlippaGetReceiptData => MockupDescription != null && MockupDescription.IsTestKlippaSendImageToScan;
        internal bool IsMockupEnalbed_GetExpensesFromOnline => MockupDescription != null && MockupDescription.IsTestGetExpensesFromOnline;
        internal bool IsMockupEnabled_Login => MockupDescription != null && MockupDescription.IsTestAuthLogin;
        internal bool IsMockupEnabled_GetFieldSetup => MockupDescription != null && MockupDescription.IsTestGetFieldSetup;
        internal bool IsMockupEnabled_NoGoogleMapsAccess => MockupDescription != null && MockupDescription.IsTestNoGoogleMapsAccess;
        internal bool IsMockupEnabled_GetFieldData => MockupDescription != null && MockupDescription.IsTestGetFieldData;
        internal bool IsMockupEnabled_GetFieldMapping => MockupDescription != null && MockupDescription.IsTestGetFieldMapping;
        internal bool IsMockupEnabled_GetExpenseSetups => MockupDescription != null && MockupDescription.IsTestGetExpenseSetupsWithDelegate;


        /// <summary>
        /// Mock response text. It is the empty string when MockupDescription is null.
        /// </summary>
        internal string MockupData_KlippaGetReceiptData => MockupDescription == null ? string.Empty : MockupDescription.GetReceiptData_DevKlippa;

        internal string MockupData_GetExpensesFromOnline => MockupDescription == null ? string.Empty : MockupDescription.GetExpensesFromOnline_DevCem;
        internal string MockupData_Login => MockupDescription == null ? string.Empty : MockupDescription.GetLogin_DevAuth;
        internal string MockupData_GetExpenseSetupsDelegation => MockupDescription == null ? string.Empty : MockupDescription.GetExpenseSetupsWithDelegate_DevCem;
        internal string MockupData_NoGoogleMapsDataAccess => MockupDescription == null ? string.Empty : MockupDescription.NoGoogleMapsDataAccess_DevCem;
        internal string MockupData_GetFieldSetup => MockupDescription == null ? string.Empty : MockupDescription.GetFieldSetup_DevCem;
        internal string MockupData_GetFieldData => MockupDescription == null ? string.Empty : MockupDescription.GetFieldData_DevCem;
        internal string MockupData_GetFieldMapping => MockupDescription == null ? string.Empty : MockupDescription.GetFieldMapping_DevCem;

        internal MockupDataDescription MockupDescription;

        public List<Expense> HistoryDocumentsToPickFrom = new List<Expense>();
    }
}
