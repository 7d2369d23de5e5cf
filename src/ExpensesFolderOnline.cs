/*
 * Syncs expense documents between the app and an online web service, and computes settlement
 * totals from the locally loaded document lists. LoadRemindersFromOnlineAsync chooses an API call
 * from its flags and fetches XML with an access token. It passes each group of named elements to
 * ParseReminders and returns the number of documents received, or -1 on failure.
 * ReopenHistoryDocument sends a reopen request and moves each matched document back to reminder
 * status through MoveExpenseFromGroup. UpdateTotalSettlementAmount must run the three per-type
 * total getters before CalculateTotalSettlementAmount, because that method reads the totals they
 * write onto the settlement.
 */
namespace ZennoRa;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Globalization;

public partial class ExpensesFolder
{
    /// <summary>
    /// Returns true if the document from E-Mobility is the latest version.
    /// </summary>
    /// <param name="expense"></param>
    /// <returns></returns>
    public async Task<bool> DocumentIsLatestVersion(Expense expense)
    {
        // Only the exact version match further down yields true; every other path, including a
        // thrown exception, leaves this at false.
        bool returnOk = false;

        // Exceptions from getting the token, the request or the XML parsing are caught below, so
        // the caller gets false and cannot tell a failed request from an older document.
        try
        {
            // Only valid for online documents with documentGuid
            if (expense != null && expense.ExpenseId != Guid.Empty)
            {
                // Get secure access token via NAV-access information.
                string token = await DataStructure.GetAccessToken();
                // With no token no request is made and the method returns false.
                if (!string.IsNullOrEmpty(token))
                {   // Call E-Mobility.
                    double timeoutValue = 150;
                    // The request always uses the v2 path and isHistory=false, whatever
                    // WebApiOnlineUrlVersion holds.
                    string apicall = "GetSingleDocument";

                    string uriStringExpenses = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/"
                                + DataStructure.WebCompanyGuid + "/App/"
                                + apicall + "?userId=" + DataStructure.SessionAppId + "&itemGuid=" + expense.ExpenseId.ToString()
                                + "&isHistory=" + "false";
                    // An empty response skips the version check and falls through to the false
                    // result.
                    string response = await WebServiceHelper.WebGetExpensesAsync(uriStringExpenses, token, timeoutValue);

                    if (!string.IsNullOrEmpty(response))
                    {
                        //Check Version
                        Guid dovVersionFromMobility = GetDocumentVersionNoFromXml(response);

                        // Versions are Guids, so they can only be compared for equality: any
                        // difference counts as not latest, with no notion of older or newer.
                        if (dovVersionFromMobility == expense.DocumentVersionNo)
                            return true;
                        else
                            return false;
                    }
                }
            }

            // Reached when the expense is null, has an empty ExpenseId, no token was returned or
            // the response was empty.
            return returnOk;
        }
        catch
        {

        }

        return returnOk;
    }

    public void SetAppPageDimensions(double width, double height)
    {
        // Both dimensions are written together whenever either one differs, so a change in width
        // alone still stores the pair.
        if ((App.PageWidth != width) || (App.PageHeight != height))
        {
            App.PageWidth = width;
            App.PageHeight = height;
        }
    }


    /// <summary>
    /// Returns the number of documents parsed, 0 after the historic-count probe or when
    /// IsLoginToService is false, and -1 when there is no token, the response is empty, the root is
    /// not recognized or parsing throws. Flags are checked in this priority: documentGuid,
    /// getOnlineHistory, testForHistoricData, historicData, companylessExpenses, then forceSync.
    /// </summary>
    public async Task<int> LoadRemindersFromOnlineAsync(bool forceSync, bool companylessExpenses = false, bool historicData = false, bool testForHistoricData = false, bool getOnlineHistory = false, string documentGuid = "")
    {
        //Clear the types that should not be filtered
        OpenListJustAddedDocumentTypes = 0;
        // Both type counters start at zero so that the check near the end only sees types added
        // during this call.
        HistoryListJustAddedDocumentTypes = 0;

        if (companylessExpenses == true)
        {
            // The companyless list is rebuilt from scratch on every companyless sync.
            companylessList.Clear();
        }

        // This text is reset to empty only at the final return; the early returns of 0 and -1
        // leave it in place.
        expenseInfoPart.SyncInfo = DalrodexResources.SyncInfo_SyncExpensesFromOnline;

        int noOfExpensesRecieved = 0;

        // Without a token the method returns -1; when IsLoginToService is false it skips
        // everything and returns 0.
        string token = await DataStructure.GetAccessToken();
        if (!string.IsNullOrEmpty(token))
        {
            if (DataStructure.IsLoginToService())
            {
                // Find out if there is anything in the local disk from a previous session when trying to sync with online expenses when offline earlier
                string xmlString = await DataStructure.LoadReminderFileAsync();
                // A saved reminder file holds XML stored by the v1 branch below before it parsed a
                // response. It is replayed first so those documents are handled even though that
                // earlier sync did not finish.
                bool workedWithLocalReminder = false;
                if (!string.IsNullOrEmpty(xmlString)) //Add reminder when there is some we have not handled before first
                {
                    // Companyless syncs leave any reminder file on disk for a later company sync.
                    if (!companylessExpenses)
                    {
                        try
                        {
                            // A parse error is ignored. The file is still deleted afterwards, so a
                            // broken file is not replayed on every sync.
                            XElement docFromDisk = XElement.Parse(xmlString);
                            XName rootNameFromDisk = docFromDisk.Name;
                            if (rootNameFromDisk != null)
                            {
                                // Only a root named Receipts is replayed; any other root is
                                // dropped when the file is deleted.
                                if (rootNameFromDisk.LocalName == "Receipts")
                                {
                                    IEnumerable<XElement> elementsFromDisk = docFromDisk.Elements();
                                    int foundReminders = await ParseReminders(elementsFromDisk, forceSync);
                                    noOfExpensesRecieved = foundReminders;
                                }
                            }
                        }
                        catch
                        {
                        }

                        await DataStructure.DeleteReminderFileAsync();
                        // xmlString is reused below to hold the online response.
                        xmlString = string.Empty;
                    }
                }

                // The default timeout of 150 is replaced by 400 for online history and by a
                // computed value for historic data.
                double timeoutValue = 150;

                string apicall;
                string diagnosticInformation;
                string isHistory;
                // A non-empty documentGuid takes priority over every other flag and fetches just
                // that document.
                if (!string.IsNullOrEmpty(documentGuid))
                {
                    apicall = "GetSingleDocument";
                    // For a single document, getOnlineHistory only chooses the isHistory query
                    // value. The path is always v2.
                    isHistory = getOnlineHistory ? "true" : "false"; //Only use mobility V2
                    diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/"
                                + DataStructure.WebCompanyGuid + "/App/" + apicall + "?userId=" + DataStructure.SessionAppId + "&itemGuid=" + documentGuid + "&isHistory=" + isHistory;
                }
                else
                 if (getOnlineHistory)
                {
                    // Set before the request and cleared again after parsing or when the response
                    // is empty.
                    expenseInfoPart.RefreshingOnlineHistoryDocuments = true;
                    apicall = "GetAllHistoryDocuments";
                    timeoutValue = (double)400;
                    // Unlike the v2-only calls, this URL takes its API version from
                    // WebApiOnlineUrlVersion.
                    diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/"
                                               + DataStructure.WebApiOnlineUrlVersion + "/company/"
                                               + DataStructure.WebCompanyGuid + "/App/"
                                               + apicall + "?userId=" + DataStructure.SessionAppId;
                }
                else
                {
                    // Count probe: a separate request with a timeout of 100 stores the historic
                    // document count, sets HistoricDataIsPresent and returns 0 without parsing any
                    // documents.
                    if (testForHistoricData)
                    {
                        apicall = "CountDocumentsForAppTransfer";

                        diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/"
                                    + DataStructure.WebCompanyGuid + "/App/"
                                    + apicall + "?userId=" + DataStructure.SessionAppId;

                        string xmlStringCount = await WebServiceHelper.WebGetExpensesAsync(diagnosticInformation, token, 100);

                        // The stored count is read again by the historicData branch to scale its
                        // timeout, so the probe should run before the copy.
                        NumberOfHistoricDataDocuments = GetNumberOfNewHistoryDocuments(xmlStringCount);
                        App.ExpensesFolder.HistoricDataIsPresent = NumberOfHistoricDataDocuments > 0;
                        return 0;
                    }


                    if (historicData)
                    {
                        // The timeout grows by 200 for every full thousand documents. For example,
                        // 0 documents give (0/1000 + 1) * 200 = 200, and 1000 documents give (1 +
                        // 1) * 200 = 400.
                        timeoutValue = (NumberOfHistoricDataDocuments / 1000 + 1) * 200; // Default 200 minus 1 (0) gives 200, the number the NAV disposition functions uses as time out number, synced from older version where the disposition call was not registered in NST automaticly.
                        apicall = "GetNewExpensesFromNAVForAppTransfer";
                        diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/"
                                               + DataStructure.WebCompanyGuid + "/App/"
                                               + apicall + "?userId=" + DataStructure.SessionAppId;
                    }
                    else
                     if (companylessExpenses)
                    {
                        // Companyless requests put the literal segment PLEASE-SELECT-COMPANY in
                        // place of WebCompanyGuid.
                        apicall = "GetNewExpensesFromNAV";
                        diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/PLEASE-SELECT-COMPANY/App/"
                                + apicall + "?userId=" + DataStructure.SessionAppId;
                    }
                    else
                    {
                        // forceSync asks for documents already sent instead of only new ones.
                        apicall = forceSync ? "GetAlreadySentExpenses" : "GetNewExpensesFromNAV";

                        diagnosticInformation = DataStructure.WebDalrodexOnlineUrl + "/api/"
                            + DataStructure.WebApiOnlineUrlVersion + "/company/"
                            + DataStructure.WebCompanyGuid + "/App/"
                            + apicall + "?userId=" + DataStructure.SessionAppId;
                    }
                }

                // Every branch except the count probe uses this one request with the timeout
                // chosen above.
                xmlString = await WebServiceHelper.WebGetExpensesAsync(diagnosticInformation, token, timeoutValue);
                if (!string.IsNullOrEmpty(xmlString))
                {
                    // Lets the catch block end the background task only when it was actually
                    // begun.
                    bool backgroundTaskStarted = false;
                    try
                    {
                        // Save the Expenses to a list that we use to display on the "My expenses" page.
                        XElement doc = XElement.Parse(xmlString);
                        XName rootName = doc.Name;

                        // Companyless parsing needs a Receipts or Root root with at least one
                        // child. It parses ReceiptDraft and then Receipt descendants and adds the
                        // two counts, so 3 drafts and 2 receipts give 5.
                        if (companylessExpenses)
                        {
                            int foundReminders = 0;
                            if ((rootName != null)
                                && ((rootName.LocalName == "Receipts") || (rootName.LocalName == "Root"))
                                && (doc.Elements().Any()))
                            {
                                IEnumerable<XElement> receiptDraft = doc.Descendants("ReceiptDraft");
                                foundReminders = await ParseReminders(receiptDraft, forceSync, true);
                                noOfExpensesRecieved = foundReminders;

                                IEnumerable<XElement> receiptSemiStart = doc.Descendants("Receipt");
                                // The running total is copied before foundReminders is
                                // overwritten, then the new count is added to it.
                                int noOfExpensesReceivedFromReceipt = noOfExpensesRecieved;
                                foundReminders = await ParseReminders(receiptSemiStart, forceSync, true);
                                noOfExpensesRecieved = noOfExpensesReceivedFromReceipt + foundReminders;
                            }
                        }
                        else
                         if ((DataStructure.DalrodexApiVersion == 1) && !(historicData || testForHistoricData))
                        {
                            // The v1 branch runs only for API version 1 outside the historic
                            // modes. An unknown root or a root with no children counts nothing but
                            // does not return -1, unlike the v2 branch.
                            if ((rootName != null)
                            && ((rootName.LocalName == "Receipts") || (rootName.LocalName == "Root")))
                            {
                                IEnumerable<XElement> elements = doc.Elements();
                                // The response is saved to disk before parsing and deleted only
                                // after ParseReminders finishes. If parsing throws, the catch
                                // returns -1 and the file stays for the replay at the start of the
                                // next sync.
                                if (elements.Any())
                                {
                                    //Save the reminders in case NAV take too long time to answer
                                    await DataStructure.SaveReminderFileAsync(xmlString);

                                    int foundReminders = await ParseReminders(elements, forceSync);
                                    noOfExpensesRecieved = foundReminders;
                                    await DataStructure.DeleteReminderFileAsync();
                                }
                            }
                        }
                        else
                         if ((DataStructure.DalrodexApiVersion == 2) || historicData || testForHistoricData)
                        {
                            // Runs for API version 2 or for any historic mode, whatever the API
                            // version. If the version is neither 1 nor 2 and no historic flag is
                            // set, nothing is parsed and the count stays as it was.
                            if ((rootName != null)
                            && ((rootName.LocalName == "Receipts") || (rootName.LocalName == "Root")))
                            {
                                IEnumerable<XElement> elements = doc.Elements();

                                if (historicData)
                                {
                                    // Before the real parse, FindNumberOfHistoricDataLines makes a
                                    // counting pass over the same document and replaces the stored
                                    // historic count.
                                    NumberOfHistoricDataDocuments = await FindNumberOfHistoricDataLines(doc);
                                }
                                
                                // The background task is begun before parsing and ended after it,
                                // or in the catch block if parsing throws.
                                WebServiceHelper.StartBeginBackgroundTask();
                                backgroundTaskStarted = true;

                                // Deprecated kinds are parsed first with the historic flags forced
                                // to false, then the current kinds with the caller's historic
                                // flags. Descendants matches whole names, so Receipt does not pick
                                // up DeprecatedReceipt.
                                if (elements.Any())
                                {
                                    IEnumerable<XElement> settlementDepr = doc.Descendants("DeprecatedSettlement");
                                    int foundReminders = await ParseReminders(settlementDepr, forceSync, false, false, false, getOnlineHistory);
                                    noOfExpensesRecieved = foundReminders;

                                    IEnumerable<XElement> expenseDepr = doc.Descendants("DeprecatedReceipt");
                                    // Each step copies the running total and adds the new count.
                                    // For example, 1 deprecated settlement, 2 settlements, 5
                                    // receipts and 1 per diem give 9.
                                    int noOfExpensesReceivedFromSettlement = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(expenseDepr, forceSync, false, false, false, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromSettlement + foundReminders;

                                    IEnumerable<XElement> mileageDepr = doc.Descendants("DeprecatedMileage");
                                    int noOfExpensesReceivedFromExpense = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(mileageDepr, forceSync, false, false, false, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromExpense + foundReminders;

                                    IEnumerable<XElement> perDiemDepr = doc.Descendants("DeprecatedPerDiem");
                                    int noOfExpensesReceivedFromMileage = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(perDiemDepr, forceSync, false, false, false, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromMileage + foundReminders;

                                    IEnumerable<XElement> settlement = doc.Descendants("Settlement");
                                    int noOfExpensesReceivedFromPerDiemDepr = noOfExpensesRecieved;
                                    // From here on the caller's historicData and
                                    // testForHistoricData flags reach ParseReminders.
                                    foundReminders = await ParseReminders(settlement, forceSync, false, historicData, testForHistoricData, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromPerDiemDepr + foundReminders;

                                    IEnumerable<XElement> expense = doc.Descendants("Receipt");
                                    int noOfExpensesReceivedFromSetlement = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(expense, forceSync, false, historicData, testForHistoricData, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromSetlement + foundReminders;

                                    IEnumerable<XElement> mileage = doc.Descendants("Mileage");
                                    int noOfExpensesReceivedFromExpenses = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(mileage, forceSync, false, historicData, testForHistoricData, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromExpenses + foundReminders;

                                    IEnumerable<XElement> perDiem = doc.Descendants("PerDiem");
                                    int noOfExpensesReceivedFromMileages = noOfExpensesRecieved;
                                    foundReminders = await ParseReminders(perDiem, forceSync, false, historicData, testForHistoricData, getOnlineHistory);
                                    noOfExpensesRecieved = noOfExpensesReceivedFromMileages + foundReminders;
                                }

                                // Marks the historic copy as finished only for a real copy, not
                                // for the count probe.
                                if (historicData && !testForHistoricData)
                                {
                                    expenseInfoPart.FinishCopyHistoricData = true;
                                }

                                if (getOnlineHistory)
                                {
                                    expenseInfoPart.RefreshingOnlineHistoryDocuments = false;
                                }

                                // The busy screen is hidden and the background task ended on the
                                // normal path after a recognized root.
                                startPageMessageInfo.ShowBusyScreen = false;
                                WebServiceHelper.EndBeginBackgroundTask();
                            }
                            else
                            {
                                // With an unrecognized root, a historic copy is marked unfinished
                                // but goes on to return its count; every other mode returns -1.
                                if (historicData && !testForHistoricData)
                                {
                                    expenseInfoPart.FinishCopyHistoricData = false;
                                }
                                else
                                {
                                    return -1;
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                        // The busy screen and background task are closed only if they were opened
                        // before the exception.
                        if (backgroundTaskStarted)
                        {
                            startPageMessageInfo.ShowBusyScreen = false;
                            WebServiceHelper.EndBeginBackgroundTask();
                        }
                        return -1;
                    }
                }
                else
                {
                    // With an empty response, a historic copy is marked unfinished and continues;
                    // every other mode clears the history flag if needed and returns -1.
                    if (historicData && !testForHistoricData)
                    {
                        expenseInfoPart.FinishCopyHistoricData = false;
                    }
                    else
                    {
                        if (getOnlineHistory)
                        {
                            expenseInfoPart.RefreshingOnlineHistoryDocuments = false;
                        }
                        return -1;
                    }
                }

                // The view reload and UpdateExpenseTypes run only when at least one document was
                // received.
                if (noOfExpensesRecieved > 0)
                {
                    // Ok, we have saved something locally, make the application change view.
                    expenseInfoPart.ReloadExpensesView = true;
                    await UpdateExpenseTypes();
                }


                //Fix that make new document open. 
                if (OpenListJustAddedDocumentTypes != 0 || HistoryListJustAddedDocumentTypes != 0)
                {
                    // The counters are zeroed after ClearFilterIfNeeded so the same types are not
                    // cleared again on a later call.
                    ClearFilterIfNeeded(OpenListJustAddedDocumentTypes, HistoryListJustAddedDocumentTypes);
                    OpenListJustAddedDocumentTypes = 0;
                    HistoryListJustAddedDocumentTypes = 0;
                }
            }
        }
        else
        {
            return -1;
        }

        expenseInfoPart.SyncInfo = string.Empty;

        // Holds the summed count from the branch that ran, or the replayed count when no branch
        // assigned one.
        return noOfExpensesRecieved;
    }


    /// <summary>
    /// For each element named Receipt, Mileage, Settlement or PerDiem, this sets the returned
    /// DocumentVersionNo on the matching expense, moves the expense from its old status group to
    /// Reminder and saves it. Elements with any other name get -1 and are skipped.
    /// </summary>
    private async Task ParseAndReopenDocument(IEnumerable<XElement> elements, Expense documentFromList)
    {
        foreach (XElement element in elements)
        {
            XName rootName = element.Name;
            // A missing name becomes an empty string, which falls to the default case.
            string rootNameString = rootName == null ? string.Empty : rootName.LocalName;
            int registrationType = -1;
            switch (rootNameString)
            {
                case "Receipt":
                    {
                        registrationType = 0;
                        break;
                    }
                case "Mileage":
                    {
                        registrationType = 2;
                        break;
                    }
                case "Settlement":
                    {
                        registrationType = 4;
                        break;
                    }
                case "PerDiem":
                    {
                        registrationType = 6;
                        break;
                    }
                default:
                    {
                        registrationType = -1;
                        break;
                    }
            }

            if (registrationType != -1)
            {
                //Get expense id, versionNo from Response(XML)
                Guid responseDocVersionNo = DataStructure.ReadRegAttributeGuid(element, "DocumentVersionNo", Guid.Empty);
                // The expense id is read from the element's full XML text, while the version is
                // read as a Guid attribute.
                Guid responseExpensId = GetExpenseId(element.ToString());

                Expense expense = null;
                try
                {
                    // With no documentFromList, the expense is looked up in sentList by id. First
                    // throws when there is no match; the catch leaves expense null and the element
                    // is skipped. A given documentFromList is used for every element, whatever its
                    // id.
                    expense = documentFromList
                                == null ? sentList.First(x => x.ExpenseId == responseExpensId)
                                : documentFromList;

                }
                catch
                {
                }


                //Set new version to SentExpense, move from sentList to reminderList 
                if (expense != null)
                {
                    // The old status is captured before it is overwritten, so MoveExpenseFromGroup
                    // knows which group to take the expense from. The expense is then saved with
                    // its new version and status.
                    expense.DocumentVersionNo = responseDocVersionNo;
                    int oldStatus = expense.ExpenseStatus;
                    expense.ExpenseStatus = (int)ExpenseStatus.Reminder;

                    await App.ExpensesFolder.MoveExpenseFromGroup(expense, oldStatus);
                    await expense.SaveLocalAsync();
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when the response parses and has a root named Root. An empty response, any
    /// other root or a parse exception gives false.
    /// </summary>
    private async Task<bool> ParseAndReopenResponse(Expense expense, string response)
    {
        if (!string.IsNullOrEmpty(response))
        {
            try
            {
                // The settlement flag is read before parsing, so a null expense throws here and
                // the catch turns that into false.
                var isSettlement = expense.IsSettlement;

                XElement doc = XElement.Parse(response);
                XName rootName = doc.Name;
                if ((rootName != null) && (rootName.LocalName == "Root"))
                {
                    var elements = doc.Elements();

                    // For a settlement, child documents are looked up in sentList by id, and the
                    // settlement element itself is applied to the given expense last.
                    if (isSettlement)
                    {
                        await ParseAndReopenDocument(doc.Descendants("Receipt"), null);
                        await ParseAndReopenDocument(doc.Descendants("Mileage"), null);
                        await ParseAndReopenDocument(doc.Descendants("PerDiem"), null);
                        await ParseAndReopenDocument(doc.Descendants("Settlement"), expense);
                    }
                    else
                    {
                        string elementName = null;
                        // A RegistrationType of 1, 2 or 8 selects Mileage, Receipt or PerDiem. Any
                        // other value processes no element, but the method still returns true.
                        switch (expense.RegistrationType)
                        {
                            case 1: //Mileage
                                {
                                    elementName = "Mileage";
                                    break;
                                }
                            case 2: //Expense
                                {
                                    elementName = "Receipt";
                                    break;
                                }
                            case 8: //Per Diem
                                {
                                    elementName = "PerDiem";
                                    break;
                                }
                        }

                        // Only elements of the single matching name are applied, each to the given
                        // expense.
                        if (!string.IsNullOrEmpty(elementName))
                        {
                            await ParseAndReopenDocument(doc.Descendants(elementName), expense);
                        }
                    }

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        return false;

    }

    /// <summary>
    /// Returns "OK" after the response is applied, "DOC-COULD-NOT-OPEN" when the service reports an
    /// error code, and an empty string for an unmapped RegistrationType, a missing token or an
    /// unusable response.
    /// </summary>
    public async Task<string> ReopenHistoryDocument(Expense expense)
    {
        string type = string.Empty;
        // Type 2 is sent to the service as Expense, while the response is later searched for
        // Receipt elements.
        switch (expense.RegistrationType)
        {
            case 1:
                type = "Mileage";
                break;
            case 2:
                type = "Expense";
                break;
            case 4:
                type = "Settlement";
                break;
            case 8:
                type = "PerDiem";
                break;
            default:
                {
                    break;
                }
        }

        if (!string.IsNullOrEmpty(type))
        {
            string apicall = "reopen";

            // Unlike the other calls, the document id is part of the path, followed by /reopen and
            // the Type query.
            string uriString = DataStructure.WebDalrodexOnlineUrl + "/api/v2/company/"
                                               + DataStructure.WebCompanyGuid + "/App/"
                                               + expense.ExpenseId.ToString() + "/" + apicall + "?Type=" + type;

            string token = await DataStructure.GetAccessToken();
            if (!string.IsNullOrEmpty(token))
            {
                // The error check is a substring test, so any code containing -NOT-FOUND is
                // reported as DOC-COULD-NOT-OPEN.
                var responseString = await WebServiceHelper.WebReOpenDocumentAsync(uriString, token);


                //Check for error
                if (responseString.Contains("DOC-COULD-NOT-OPEN") || responseString.Contains("UNKNOWN-DOCTYPE") || responseString.Contains("-NOT-FOUND"))
                {
                    return ("DOC-COULD-NOT-OPEN");
                }

                // An empty string here means the response had no Root root or failed to parse.
                return (await ParseAndReopenResponse(expense, responseString)) ? ("OK") : string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Fills in the settlement's card, cash, mileage and per diem totals, then recomputes the
    /// overall total and saves it only if the result changed. A call made while one is already in
    /// progress returns at once without computing anything.
    /// </summary>
    public void UpdateTotalSettlementAmount(Expense settlementExpense)
    {
        if (totalSettlementAmountIsRunning)
        {
            return;
        }

        totalSettlementAmountIsRunning = true;

        // ----------------------- Find out if there are expenses on the settlement
        GetExpenseSettlementTotalAmount(settlementExpense, out string expenseCardTotalTmp, out string expenseCashTotalTmp);
        // These totals have to be stored on the settlement before CalculateTotalSettlementAmount
        // runs, because that method reads them back from these properties.
        settlementExpense.TotalExpenseCardAmount = expenseCardTotalTmp;
        settlementExpense.TotalExpenseCashAmount = expenseCashTotalTmp;

        // ----------------------- Find out if there are mileages on the settlement
        GetMileageSettlementTotalAmount(settlementExpense, out string mileageTotalTmp, out string mileageDistanceTotalTmp);
        settlementExpense.TotalMileageAmount = mileageTotalTmp;
        settlementExpense.TotalMileageDistance = mileageDistanceTotalTmp;

        // ----------------------- Find out if there are per diem on the settlement
        GetPerDiemSettlementTotalAmount(settlementExpense, out string totalPerDiemAmountTmp);
        settlementExpense.TotalPerDiemAmount = totalPerDiemAmountTmp;

        // ---------------------- Find out if there are documents on the settlement
        CalculateTotalSettlementAmount(settlementExpense, out string totalSettlementAmountTmp);

        // The settlement is saved only when the new total string differs from the stored one.
        if (totalSettlementAmountTmp != settlementExpense.TotalSettlementAmount)
        {
            try
            {
                settlementExpense.TotalSettlementAmount = totalSettlementAmountTmp;
                settlementExpense.SaveLocalAsync();
            }
            catch
            {
            }
        }

        totalSettlementAmountIsRunning = false;
    }

    /// <summary>
    /// Chooses the status list that matches the settlement, counts the linked documents in each
    /// category, and adds up the stored totals of the categories present. If any present category
    /// has a zero total, the result is forced to zero. For an unmatched status the output stays
    /// empty.
    /// </summary>
    public void CalculateTotalSettlementAmount(Expense settlementExpense, out string totalSettlementAmountOut)
    {
        IList<Expense> createdList = null;
        totalSettlementAmountOut = string.Empty;

        // The Reminder, Sent and Approved groups (the last also covering PartlyApproved and
        // ForwardApproval) each map to their own list; any other status leaves createdList null.
        switch (settlementExpense.ExpenseStatus)
        {
            case (int)ExpenseStatus.Reminder:
                {
                    createdList = App.ExpensesFolder.reminderList;
                    break;
                }
            case (int)ExpenseStatus.Sent:
                {
                    createdList = App.ExpensesFolder.sentList;
                    break;
                }
            case (int)ExpenseStatus.Approved:
            case (int)ExpenseStatus.PartlyApproved:
            case (int)ExpenseStatus.ForwardApproval:
                {
                    createdList = App.ExpensesFolder.approvedList;
                    break;
                }
        }

        if (createdList != null)
        {
            int noOfExpenses = 0;
            int noOfPrivateExpenses = 0;
            int noOfMileages = 0;
            int noOfPerDiem = 0;

            foreach (Expense expense in createdList)
            {
                // Documents are linked to the settlement only by SettlementGuid equal to its
                // ExpenseId.
                if (expense.SettlementGuid == settlementExpense.ExpenseId)
                {
                    if (expense.IsExpense)
                    {
                        // Bank transactions and non-private cash expenses count as card expenses;
                        // the rest count as private.
                        if (expense.BankTransaction || !expense.IsExpenseCashPrivate)
                        {
                            noOfExpenses++;
                        }
                        else
                        {
                            noOfPrivateExpenses++;
                        }
                    }
                    else
                    if (expense.IsMileage)
                    {
                        noOfMileages++;
                    }
                    else
                        if (expense.IsPerDiem)
                    {
                        noOfPerDiem++;
                    }
                }
            }

            double nDoubleTmp = 0;
            bool nAmountSet = true;
            string totalSettlementAmountOutTmp;

            if (noOfExpenses > 0)
            {
                double DoubleVal = DataStructure.GetDoubleValueFromString(settlementExpense.TotalExpenseCardAmount);
                settlementExpense.FormatDoubleValue("AMOUNT", DoubleVal);
                nDoubleTmp = DoubleVal;
                // nAmountSet stays true only while every present category has a non-zero total.
                nAmountSet = DoubleVal != 0 && nAmountSet;
            }

            if (noOfPrivateExpenses > 0)
            {
                double DoubleVal = DataStructure.GetDoubleValueFromString(settlementExpense.TotalExpenseCashAmount);
                settlementExpense.FormatDoubleValue("AMOUNT", DoubleVal);
                nDoubleTmp = nDoubleTmp + DoubleVal;
                nAmountSet = DoubleVal != 0 && nAmountSet;
            }

            if (noOfMileages > 0)
            {
                // New mileage amount logic: If we cannot load amount for a line, we should show nothing, not even 0 + distance.
                double DoubleVal = DataStructure.GetDoubleValueFromString(settlementExpense.TotalMileageAmount);
                settlementExpense.FormatDoubleValue("AMOUNT", DoubleVal);
                nDoubleTmp = nDoubleTmp + DoubleVal;
                nAmountSet = DoubleVal != 0 && nAmountSet;

                // The mileage distance is only formatted; it never enters the sum or the
                // nAmountSet check.
                DoubleVal = DataStructure.GetDoubleValueFromString(settlementExpense.TotalMileageDistance);
                settlementExpense.FormatDoubleValue("DISTANCE", DoubleVal, false);
            }

            if (noOfPerDiem > 0)
            {
                double DoubleVal = DataStructure.GetDoubleValueFromString(settlementExpense.TotalPerDiemAmount);
                settlementExpense.FormatDoubleValue("AMOUNT", DoubleVal);
                nDoubleTmp = nDoubleTmp + DoubleVal;
                nAmountSet = DoubleVal != 0 && nAmountSet;
            }

            // For example, card "120.5" and mileage "30" give 150.5, but if the mileage total were
            // "0" the result would be 0.
            nDoubleTmp = nAmountSet ? nDoubleTmp : 0;

            // Invariant "G" formatting always uses a period as the decimal separator, whatever the
            // device culture, and yields "0" when the sum is zero.
            totalSettlementAmountOutTmp = nDoubleTmp.ToString("G", CultureInfo.InvariantCulture);
            totalSettlementAmountOut = totalSettlementAmountOutTmp;
        }
    }

    /* Calculate Expense Card and Cash total amount  for Settlement documents from loaded Expenses (Invoice & Private Expense).
     * Returns Total amount as string numbers without formatting or Empty String.
     *
    */
    public void GetExpenseSettlementTotalAmount(Expense settlementExpense, out string expenseCardTotalString, out string expenseCashTotalString)
    {
        // Both outputs stay empty unless the expense is a settlement and EMVersionFrom650 is true.
        expenseCardTotalString = string.Empty;
        expenseCashTotalString = string.Empty;

        if (!settlementExpense.IsSettlement || !DataStructure.EMVersionFrom650)
        {
            return;
        }

        CalculateTotalExpenseAmountForSettlement(settlementExpense, out expenseCardTotalString, out expenseCashTotalString);
    }

    /// <summary>
    /// Adds up the settlement's linked expenses into card and private totals, in company currency.
    /// An expense whose currency differs from DefaultCurrency and has no AmountLCY stops its own
    /// category from summing for the rest of the loop.
    /// </summary>
    private void CalculateTotalExpenseAmountForSettlement(Expense settlementExpense, out string expenseCardTotalString, out string expenseCashTotalString)
    {
        IList<Expense> createdList = null;
        expenseCardTotalString = string.Empty;
        expenseCashTotalString = string.Empty;

        switch (settlementExpense.ExpenseStatus)
        {
            case (int)ExpenseStatus.Reminder:
                {
                    createdList = App.ExpensesFolder.reminderList;
                    break;
                }
            case (int)ExpenseStatus.Approved:
            case (int)ExpenseStatus.PartlyApproved:
            case (int)ExpenseStatus.ForwardApproval:
                {
                    createdList = App.ExpensesFolder.approvedList;
                    break;
                }
            case (int)ExpenseStatus.Sent:
                {
                    createdList = App.ExpensesFolder.sentList;
                    break;
                }
        }

        if (createdList != null)
        {
            double expenseTotal = 0;
            double privateExpenseTotal = 0;
            bool expenseTotalSum = true;
            bool privateExpenseSum = true;
            // DefaultCurrency is reloaded for each matching expense because the foreign-currency
            // case below clears it.
            string DefaultCurrency = string.Empty;

            foreach (Expense classificateSettlement in createdList)
            {
                //WI 106136 checking for Expenses on the Settlement.
                if (classificateSettlement.IsExpense && classificateSettlement.SettlementGuid == settlementExpense.ExpenseId)
                {
                    DefaultCurrency = DataStructure.DefaultCurrency;

                    //calculate Amount
                    if (classificateSettlement.IsExpense)
                    {
                        // Due to mobility & web backend version performance dont calculate amount ALWAYS but check if mobile need it and calculate on the fly,
                        // Check if current classificateSettlement.AmountLCY not available and currenct choosen by user currency different then 
                        // Application currency.
                        // So in this case we need to calculate classificateSettlement.AmountLCY before return total sum result (set empty string).
                        if ((string.IsNullOrEmpty(classificateSettlement.AmountLCY)) && (DefaultCurrency != classificateSettlement.CurrencyCode))
                        {
                            // Zeroes the total and clears the sum flag only for the category this
                            // expense belongs to, card or private.
                            if (classificateSettlement.BankTransaction || !classificateSettlement.CashPrivateCardValue)
                            {
                                expenseTotalSum = false;
                                expenseTotal = 0;
                            }
                            else
                            {
                                privateExpenseSum = false;
                                privateExpenseTotal = 0;
                            }

                            // Clearing DefaultCurrency makes the next line read AmountLCY, which
                            // is empty here.
                            DefaultCurrency = string.Empty;
                        }

                        // For example, with DefaultCurrency "EUR", a "USD" expense adds its
                        // AmountLCY such as 92.3, while a "EUR" expense adds its Amount.
                        double amountTmp = (DefaultCurrency != classificateSettlement.CurrencyCode) ? DataStructure.GetDoubleValueFromString(classificateSettlement.AmountLCY) : DataStructure.GetDoubleValueFromString(classificateSettlement.Amount);

                        // Once expenseTotalSum is false, later card expenses fall to the else
                        // branch, fail its private test and add nothing.
                        if (expenseTotalSum && (classificateSettlement.BankTransaction || !classificateSettlement.CashPrivateCardValue))// Amount already in company currency
                        {
                            //Expense card or invoice summarize
                            expenseTotal += amountTmp;
                        }
                        else
                        {
                            if (privateExpenseSum && !classificateSettlement.BankTransaction && classificateSettlement.CashPrivateCardValue)// Amount already in company currency
                            {
                                //Expense type "private expence" summarize
                                privateExpenseTotal += amountTmp;
                            }
                        }
                    }
                }
            }

            // The card output is "0" when the sum is still valid but no card expense matched, and
            // empty once the sum was stopped. The cash output is empty whenever its total is zero.
            expenseCardTotalString = expenseTotalSum ? expenseTotal.ToString("G", CultureInfo.InvariantCulture) : string.Empty;
            expenseCashTotalString = privateExpenseTotal != 0 ? privateExpenseTotal.ToString("G", CultureInfo.InvariantCulture) : string.Empty;
        }
    }


    /* Calculate Mileage Amount total for Settlement documents from loaded Mileages.
    * Returns Total amount as string numbers without formatting or Empty String.
    *
   */
    public void GetMileageSettlementTotalAmount(Expense settlementExpense, out string totalDistanceAmoutOut, out string totalDistanceOut)
    {
        // Both outputs stay empty unless the expense is a settlement and EMVersionFrom650 is true.
        totalDistanceOut = string.Empty;
        totalDistanceAmoutOut = string.Empty;

        if (!settlementExpense.IsSettlement || !DataStructure.EMVersionFrom650)
        {
            return;
        }

        IList<Expense> createdList = null;

        switch (settlementExpense.ExpenseStatus)
        {
            case (int)ExpenseStatus.Reminder:
                {
                    createdList = App.ExpensesFolder.reminderList;
                    break;
                }
            case (int)ExpenseStatus.Approved:
            case (int)ExpenseStatus.PartlyApproved:
            case (int)ExpenseStatus.ForwardApproval:
                {
                    createdList = App.ExpensesFolder.approvedList;
                    break;
                }
            case (int)ExpenseStatus.Sent:
                {
                    createdList = App.ExpensesFolder.sentList;
                    break;
                }
        }

        if (createdList != null)
        {
            double totalDistanceAmount = 0;
            double totalDistance = 0;

            // Distance is always summed. Once any mileage has a zero AmountLCY, the amount total
            // is pinned to zero for the rest of the loop.
            bool mileageSumTotal = true;

            foreach (Expense classificateSettlement in createdList)
            {
                //WI 106136 checking for Mileages on the Settlement.
                if (classificateSettlement.IsMileage && classificateSettlement.SettlementGuid == settlementExpense.ExpenseId)
                {
                    double amountTmp = DataStructure.GetDoubleValueFromString(classificateSettlement.AmountLCY);
                    // Distance comes from DistanceEntered and is summed even when the amount total
                    // has been stopped.
                    double distanceTmp = DataStructure.GetDoubleValueFromString(classificateSettlement.Distance.DistanceEntered);

                    // Check if one of the mileage document does not have valid mileage amount loaded from BC, we need to stop to calculate Total Mileage Amount (do not doing that for the distance)
                    if ((!mileageSumTotal) || (amountTmp == 0))
                    {
                        // For example, with amounts 40, 0 and 25: 40 is added, the zero resets the
                        // total and clears the flag, and 25 is then replaced by 0, so the amount
                        // output is empty while all three distances are summed.
                        totalDistanceAmount = 0;
                        amountTmp = 0;
                        mileageSumTotal = false;
                    }

                    //Mileage type summarize
                    totalDistanceAmount += amountTmp;
                    totalDistance += distanceTmp;
                }
            }

            // A zero total in either output gives an empty string rather than "0".
            totalDistanceOut = totalDistance != 0 ? totalDistance.ToString("G", CultureInfo.InvariantCulture) : string.Empty;
            totalDistanceAmoutOut = totalDistanceAmount != 0 ? totalDistanceAmount.ToString("G", CultureInfo.InvariantCulture) : string.Empty;
        }
    }

    /* Calculate Per Diem total Amount for Settlement documents from loaded Per Diems.
    * Returns Total amount as string numbers without formatting or Empty String.
    *
   */
    public void GetPerDiemSettlementTotalAmount(Expense settlementExpense, out string totalPerDiemAmountOut)
    {
        // The output stays empty unless the expense is a settlement and EMVersionFrom650 is true.
        totalPerDiemAmountOut = string.Empty;

        if (!settlementExpense.IsSettlement || !DataStructure.EMVersionFrom650)
        {
            return;
        }

        IList<Expense> createdList = null;
        string defaulCurrency = string.Empty;

        switch (settlementExpense.ExpenseStatus)
        {
            case (int)ExpenseStatus.Reminder:
                {
                    createdList = App.ExpensesFolder.reminderList;
                    break;
                }
            case (int)ExpenseStatus.Approved:
            case (int)ExpenseStatus.PartlyApproved:
            case (int)ExpenseStatus.ForwardApproval:
                {
                    createdList = App.ExpensesFolder.approvedList;
                    break;
                }
            case (int)ExpenseStatus.Sent:
                {
                    createdList = App.ExpensesFolder.sentList;
                    break;
                }
        }

        if (createdList != null)
        {
            double totalAmount = 0;
            bool defaulCurrencyloaded = false;

            foreach (Expense classificateSettlement in createdList)
            {
                //WI 106136 checking for Per Diem on the Settlement.
                if (classificateSettlement.IsPerDiem && classificateSettlement.SettlementGuid == settlementExpense.ExpenseId)
                {
                    // DefaultCurrency is read once, at the first matching per diem.
                    if (!defaulCurrencyloaded)
                    {
                        //get default Currency
                        defaulCurrency = DataStructure.DefaultCurrency;
                        defaulCurrencyloaded = true;
                    }

                    //calculate Amount
                    double amountTmp = DataStructure.GetDoubleValueFromString(classificateSettlement.AmountLCY);

                    // Check if one of the Per Diem document does not have valid amount loaded from BC, we need to stop to calculate Total Per Diem Amount
                    if (amountTmp == 0)
                    {
                        // The first per diem with a zero AmountLCY resets the total and ends the
                        // loop, so the output is empty.
                        totalAmount = 0;
                        defaulCurrency = string.Empty;
                        break;
                    }

                    //Per Diem type summarize
                    totalAmount += amountTmp;
                }
            }
            // For example, per diem amounts 50 and 30 give "80", but 50 followed by 0 gives an
            // empty string.
            totalPerDiemAmountOut = totalAmount != 0 ? totalAmount.ToString("G", CultureInfo.InvariantCulture) : string.Empty;
        }
    }


    /// <summary>
    /// Counts the historic documents by calling ParseReminders for Settlement, Receipt, Mileage and
    /// PerDiem with forceSync, historicData and testForHistoricData set, then summing the results.
    /// Deprecated element names are not counted.
    /// </summary>
    private async Task<int> FindNumberOfHistoricDataLines(XElement doc)
    {
        int noOfExpensesReceivedFromExpenses = await ParseReminders(doc.Descendants("Settlement"), true, false, true, true, false);
        // Each partial sum is kept before the next call and the new count is added to it, in the
        // same way as the main parse.
        int settlementNum = noOfExpensesReceivedFromExpenses;
        int clasNum = await ParseReminders(doc.Descendants("Receipt"), true, false, true, true, false);
        noOfExpensesReceivedFromExpenses = settlementNum + clasNum;
        int legaNum = noOfExpensesReceivedFromExpenses;
        int mieNum = await ParseReminders(doc.Descendants("Mileage"), true, false, true, true, false);
        noOfExpensesReceivedFromExpenses = legaNum + mieNum;
        int pdNum = noOfExpensesReceivedFromExpenses;
        int perDiemNum = await ParseReminders(doc.Descendants("PerDiem"), true, false, true, true, false);
        noOfExpensesReceivedFromExpenses = pdNum + perDiemNum;
        return noOfExpensesReceivedFromExpenses;
    }

    /// <summary>
    /// Marks every document in reminderList as no longer having a valid reminder. When
    /// HistoryInOnlineEnabled is true, the approved and sent lists are cleared the same way.
    /// </summary>
    public void ClearReminderJustTreated()
    {
        foreach (Expense expense in reminderList)
        {
            expense.ReminderIsValid = false;
        }
        if (DataStructure.HistoryInOnlineEnabled)
        {
            foreach (var expense in approvedList)
            {
                expense.ReminderIsValid = false;
            }
            foreach (var expense in sentList)
            {
                expense.ReminderIsValid = false;
            }
        }
    }
}
