/*
 * Brings downloaded reminder documents into the folder's local expense lists and provides the
 * checks used on them before they are submitted. ParseReminders turns each XML element's name into
 * a registration code and skips elements that fail the completion, history-status or submitted
 * tests. It then creates or updates the matching Expense, saves it, puts it back into its group
 * and counts reminders; history documents it collects are deleted from online in one call after
 * the loop. The two removal methods delete documents whose ReminderIsValid flag is false and that
 * have no pending online sync. The matching, merge, settlement-range and status methods read
 * reminderList and sentList and return matches, flags or numeric codes, where 0 means no problem
 * was found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Pages;

namespace ZennoRa;

public partial class ExpensesFolder : INotifyPropertyChanged
{
	/// <summary>
	/// Returns how many reminders were counted as new. When testForTransferedHistoricData is set it
	/// only returns the element count, 0 for null, and parses nothing. In every other case each
	/// element is read, checked, and merged into a new or existing Expense.
	/// </summary>
	private async Task<int> ParseReminders(IEnumerable<XElement> elements, bool forceSync, bool companylessExpenses = false, bool isTransferedHistoricData = false, bool testForTransferedHistoricData = false, bool isOnlineHistoryData = false)
	{
		int noOfRemindersParsed = 0;
		expenseInfoPart.NoOfExpensesDownloaded = string.Empty;
		// Holds the documents to delete online after the loop, keyed by expense id with the
		// registration type as value; Dictionary.Add throws if the same id is added twice in one
		// call.
		Dictionary<Guid, int> listOfExpensesToDelete = new Dictionary<Guid, int>();
		if (testForTransferedHistoricData)
		{
			return elements?.Count() ?? 0;
		}
		if (!testForTransferedHistoricData)
		{
			foreach (XElement element in elements)
			{
				int regType = -1;
				string productName = element.Name?.LocalName ?? string.Empty;
				string type = ".expense";
				// Active kinds get even codes 0, 2, 4 and 6, and their deprecated forms get the
				// odd code above them. ReceiptDraft is accepted as 0 only for companyless
				// expenses; any other name stays -1 and is skipped below.
				switch (productName)
				{
				case "ReceiptDraft":
					regType = ((!companylessExpenses) ? (-1) : 0);
					break;
				case "Receipt":
					regType = 0;
					break;
				case "DeprecatedReceipt":
					regType = 1;
					break;
				case "Mileage":
					regType = 2;
					break;
				case "DeprecatedMileage":
					regType = 3;
					break;
				case "Settlement":
					regType = 4;
					break;
				case "DeprecatedSettlement":
					regType = 5;
					break;
				case "PerDiem":
					regType = 6;
					break;
				case "DeprecatedPerDiem":
					regType = 7;
					break;
				default:
					regType = -1;
					break;
				}
				// True only when the DocumentCompleted attribute reads true (default false) and
				// the data is neither transferred nor online history; such elements are skipped.
				bool documentIsNotCompleted = !(isTransferedHistoricData || isOnlineHistoryData) && DataStructure.ReadRegAttributeBool(element, "DocumentCompleted", defaultValue: false);
				int historyStatus = (isOnlineHistoryData ? DataStructure.ReadRegAttributeInt(element, "HistoryStatus", 0) : 0);
				// Online history must carry a nonzero HistoryStatus, while other data keeps
				// historyStatus at 0, so the second test never fires for it. For example, an
				// online history element with HistoryStatus 0 is skipped.
				bool fileIsNotCorrectHistoryStatus = (isOnlineHistoryData && historyStatus == 0) || (!isOnlineHistoryData && historyStatus != 0);
				Guid expenseGuid = GetExpenseId(element.ToString());
				bool expenseIsSubmitted = IsExpenseSubmitted(expenseGuid);
				if (fileIsNotCorrectHistoryStatus || documentIsNotCompleted || expenseIsSubmitted || regType == -1)
				{
					continue;
				}
				// Timestamped name passed to the Expense constructor when a new document is
				// created, for example Exp_ followed by the UTC time to milliseconds and
				// ".expense".
				string type2 = DateTime.UtcNow.ToString("Exp_yyyyMMddHHmmssfff") + type;
				// Companyless parsing never looks up a local match, so every valid element becomes
				// a new Expense.
				Expense expense = (companylessExpenses ? null : GetExpense(expenseGuid));
				bool addNew = false;
				if (expense == null)
				{
					// Only active kinds create a new Expense. A deprecated element with no local
					// match leaves expense null, which gives status -1 and is skipped below.
					switch (regType)
					{
					case 2:
					case 0:
					case 4:
					case 6:
					{
						// Converts the element code to the registration type used elsewhere in
						// this class: 2 becomes 1 (mileage), 0 becomes 2 (expense), 4 stays 4
						// (settlement) and 6 becomes 8 (per diem).
						int typ = 2;
						switch (regType)
						{
						case 2:
							typ = 1;
							break;
						case 0:
							typ = 2;
							break;
						case 4:
							typ = 4;
							break;
						case 6:
							typ = 8;
							break;
						}
						expense = new Expense(type2, typ);
						addNew = true;
						break;
					}
					}
				}
				bool onlyDownloadAttachments = false;
				// A forced sync of an existing expense that is not in status 4 only fetches
				// attachments, and the final local save is then skipped.
				if (!addNew & forceSync && expense != null && expense.ExpenseStatus != 4)
				{
					onlyDownloadAttachments = true;
				}
				int expenseStatusBefore = ((expense != null) ? expense.ExpenseStatus : (-1));
				// Null expenses (status -1) and statuses 1, 2 and 5 are left untouched by the
				// sync.
				if (expenseStatusBefore != 1 && expenseStatusBefore != 2 && expenseStatusBefore != 5 && expenseStatusBefore != -1)
				{
					bool documentIsModified = false;
					bool documentIsDeprecated = false;
					switch (regType)
					{
					case 1:
					case 3:
					case 5:
					case 7:
						// A deprecated element invalidates the local reminder only while it is in
						// status 3; other statuses keep their flag.
						if (expenseStatusBefore == 3)
						{
							documentIsDeprecated = true;
							expense.ReminderIsValid = false;
						}
						break;
					case 0:
					case 2:
					case 4:
					case 6:
						{
							Guid versionIdBefore = expense.DocumentVersionNo;
							Guid newVersionNo = DataStructure.ReadRegAttributeGuid(element, "DocumentVersionNo", Guid.Empty);
							// Counts as modified when the version id differs or the element has no
							// version id.
							documentIsModified = newVersionNo != versionIdBefore || newVersionNo == Guid.Empty;
							// In this configuration, history and status-4 documents are re-parsed
							// even when their version is unchanged.
							bool ignoreModifiedTest = DataStructure.EMVersionFrom650 && !DataStructure.HistoryInOnlineEnabled && (expense.ExpenseStatus == 4 || expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 19);
							if ((documentIsModified || expense.ExpenseStatus == 4) || ignoreModifiedTest)
							{
								MileageAddress fromAddressBefore = null;
								MileageAddress toAddressBefore = null;
								double distanceBefore = 0.0;
								// The old route is captured before ParseExpenseXml overwrites it
								// so the two can be compared afterwards.
								if (expense.IsMileage)
								{
									fromAddressBefore = expense.AddressFrom;
									toAddressBefore = expense.AddressTo;
									distanceBefore = DataStructure.GetDoubleValueFromString(expense.Distance.DistanceEntered);
									expense.AlternativeRoutesNeedValidate = 0;
									await expense.ClearImageList();
								}
								await expense.ParseExpenseXml(element.ToString(), true, onlyDownloadAttachments, false, isOnlineHistoryData);
								// Mileage details are cleared only when either address or the
								// entered distance differs after parsing.
								if (expense.IsMileage && RouteIsChanged(fromAddressBefore, expense.AddressFrom, toAddressBefore, expense.AddressTo, distanceBefore, DataStructure.GetDoubleValueFromString(expense.Distance.DistanceEntered)))
								{
									await expense.ClearMileageDetails();
								}
								// Any status other than 4, 7, 8 or 19 becomes an open reminder (3)
								// with a cleared attention log; for example, status 6 becomes 3.
								if (expense.ExpenseStatus != 7 && expense.ExpenseStatus != 8 && expense.ExpenseStatus != 4 && expense.ExpenseStatus != 19)
								{
									expense.ExpenseStatus = 3;
									expense.ClearExpenseAttentionLog();
								}
								else if (expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 19)
								{
									// History documents (7, 8, 19) are queued for online deletion
									// only when history is not kept online, and transferred data
									// also bumps the transfer counter.
									if (!DataStructure.HistoryInOnlineEnabled)
									{
										listOfExpensesToDelete.Add(expense.ExpenseId, expense.RegistrationType);
										if (isTransferedHistoricData && !testForTransferedHistoricData)
										{
											ExpenseInfoPart infoPart = this.expenseInfoPart;
											int counter = infoPart.HistoricDataTransferCounter + 1;
											infoPart.HistoricDataTransferCounter = counter;
										}
									}
								}
								fromAddressBefore = null;
								toAddressBefore = null;
							}
							else if (!documentIsModified && isTransferedHistoricData && !testForTransferedHistoricData)
							{
								listOfExpensesToDelete.Add(expense.ExpenseId, expense.RegistrationType);
								ExpenseInfoPart transferInfoPart = this.expenseInfoPart;
								int counter = transferInfoPart.HistoricDataTransferCounter + 1;
								transferInfoPart.HistoricDataTransferCounter = counter;
							}
							break;
						}
					}
					// Saves here only when parsing changed the status; companyless expenses are
					// never saved in this method.
					if (!companylessExpenses && expenseStatusBefore != expense.ExpenseStatus)
					{
						await expense.SaveLocalAsync();
					}
					// Companyless expenses owned by the session's app id go to the companyless
					// list instead of the folder groups.
					if (expense.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() & companylessExpenses)
					{
						expense.Companyless = true;
						companylessList.Add(expense);
					}
					else if (!documentIsDeprecated && !companylessExpenses && expense.EmployeeNo.ToLower() == DataStructure.SessionAppId.ToLower() && expense.CompanyGuid.ToLower() == DataStructure.WebCompanyGuid.ToLower())
					{
						// Marks the reminder as confirmed by this sync; the removal methods below
						// delete reminders whose flag is false.
						expense.ReminderIsValid = true;
                        // Download counters rise for new documents and for status moves into or
                        // back out of history; see ChangesinDocumentList.
                        if (addNew || ChangesinDocumentList(expense, expenseStatusBefore))
                        {
                            if (DataStructure.HaveSeenHistoryChanges && expense.IsHistoryDocument)
                                DataStructure.HaveSeenHistoryChanges = false;

                            bool IsSettlement = expense.GetSettlementGuid() != Guid.Empty;
                            bool IsHistory = expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 19;
                            DownloadDocumentsDetails.IncreaseCounter(expense.RegistrationType, IsSettlement, IsHistory);
                            DownloadDocumentsDetails.HaveNewDocuments = true;
                        }
                        // An existing expense is first removed from the group that matches its old
                        // status, then inserted again so that it lands in the group for its new
                        // status.
                        if (addNew)
                        {
                            expense.ExpenseJustAdded = true;
                            await InsertExpense(expense, false);
                        }
						else
						{
							// Outside API version 1 the just-added mark follows modification;
							// under version 1 it is set on every non-forced sync.
							if (DataStructure.DalrodexApiVersion != 1)
							{
								expense.ExpenseJustAdded = documentIsModified || expense.ExpenseJustAdded;
							}
							else
							{
								expense.ExpenseJustAdded = (forceSync ? expense.ExpenseJustAdded : true);
							}
							await RemoveExpenseFromGroup(expense, expenseStatusBefore);
							await InsertExpense(expense, false);
						}
						if (documentIsModified || addNew)
						{
							AddAsDocumentType(expense.RegistrationType, !expense.IsExpenseCashPrivate || expense.BankTransaction, expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 19);
						}
					}
					// Saves again unless only attachments were fetched.
					if (!onlyDownloadAttachments && !companylessExpenses)
					{
						await expense.SaveLocalAsync();
					}
					// Under API version 1 an open, non-settlement reminder counts when it is new
					// or the sync is not forced. Other versions count only new non-settlements, so
					// a forced re-sync of an existing reminder counts 0 either way.
					if (DataStructure.DalrodexApiVersion == 1)
					{
						if (expense.ExpenseStatus == 3 && (addNew || !forceSync) && !expense.IsSettlement)
						{
							noOfRemindersParsed++;
						}
					}
					else if (addNew && !expense.IsSettlement)
					{
						noOfRemindersParsed++;
					}
				}
			}
			if (!companylessExpenses)
			{
				// Once the loop is done, the current group is reset and counters refreshed before
				// the batch of queued history documents is deleted online.
				currentExpensesGroup = -1;
				UpdateFolderCounters();
				if (listOfExpensesToDelete.Any())
				{
					await DeleteExpensesFromOnline(listOfExpensesToDelete, isTransferedHistoricData);
				}
			}
		}
		return noOfRemindersParsed;
	}

	/// <summary>
	/// Sends the expense's reconciled flag to the online reconcile endpoint. Nothing is sent when
	/// no access token is returned.
	/// </summary>
	public async Task UpdateReconcileStatusWithOnlineAsync(Expense expense)
	{
		string access_token = await DataStructure.GetAccessToken();
		if (!string.IsNullOrEmpty(access_token))
		{
			string DocumentId = expense.ExpenseId.ToString();
			// bool.ToString gives "True" or "False" for the query string.
			string Reconciled = expense.IsReconciled.ToString();
			// Registration types 2, 1, 4 and 8 map to the names the endpoint expects; any other
			// type sends an empty documentTypeEnum.
			string DocumentType = string.Empty;
			switch (expense.RegistrationType)
			{
			case 2:
				DocumentType = "Expense";
				break;
			case 1:
				DocumentType = "Mileage";
				break;
			case 4:
				DocumentType = "Settlement";
				break;
			case 8:
				DocumentType = "PerDiem";
				break;
			}
			await ZennoRa.Interface.WebServiceHelper.WebSendReconcileAsync(DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/ReconcileHistoryDocument?documentId=" + DocumentId + "&Reconciled=" + Reconciled + "&documentTypeEnum=" + DocumentType, access_token);
		}
	}

	/// <summary>
	/// True when the expense has just entered a history status (7, 8 or 19), or has come back to
	/// open status 3 from 4, 7, 8 or 19. For example, 8 to 3 gives true and 3 to 3 gives false.
	/// </summary>
	private bool ChangesinDocumentList(Expense expense, int expenseStatusBefore)
	{
		if (expense.ExpenseStatus == 7 && expenseStatusBefore != 7)
		{
			return true;
		}
		if (expense.ExpenseStatus == 8 && expenseStatusBefore != 8)
		{
			return true;
		}
		if (expense.ExpenseStatus == 19 && expenseStatusBefore != 19)
		{
			return true;
		}
		if (expense.ExpenseStatus == 3)
		{
			switch (expenseStatusBefore)
			{
			case 4:
			case 7:
			case 8:
			case 19:
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Addresses are compared with MileageAddress.AreEqual and distances with exact double
	/// equality, so any distance difference counts as a changed route.
	/// </summary>
	private bool RouteIsChanged(MileageAddress fromAddressBefore, MileageAddress fromAddressAfter, MileageAddress toAddressBefore, MileageAddress toAddressAfter, double distanceBefore, double distanceAfter)
	{
		if (MileageAddress.AreEqual(fromAddressBefore, fromAddressAfter) && MileageAddress.AreEqual(toAddressBefore, toAddressAfter) && distanceBefore == distanceAfter)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Sets one bit per document kind in the history or open mask: 1 for an own-paid expense, 2 for
	/// a company card expense, 4 for mileage, 8 for settlement and 0x10 for per diem. The first
	/// matching kind wins and the method then returns.
	/// </summary>
	private void AddAsDocumentType(int registrationType, bool isCompanyCard, bool isHistoryDocument)
	{
		if (FieldBelongsTo.BelongsToExpense(registrationType) && !isCompanyCard)
		{
			if (isHistoryDocument)
			{
				HistoryListJustAddedDocumentTypes |= 1;
			}
			else
			{
				OpenListJustAddedDocumentTypes |= 1;
			}
			return;
		}
		if (FieldBelongsTo.BelongsToExpense(registrationType) & isCompanyCard)
		{
			if (isHistoryDocument)
			{
				HistoryListJustAddedDocumentTypes |= 2;
			}
			else
			{
				OpenListJustAddedDocumentTypes |= 2;
			}
			return;
		}
		if (FieldBelongsTo.BelongsToMileage(registrationType))
		{
			if (isHistoryDocument)
			{
				HistoryListJustAddedDocumentTypes |= 4;
			}
			else
			{
				OpenListJustAddedDocumentTypes |= 4;
			}
			return;
		}
		if (FieldBelongsTo.BelongsToSettlement(registrationType))
		{
			if (isHistoryDocument)
			{
				HistoryListJustAddedDocumentTypes |= 8;
			}
			else
			{
				OpenListJustAddedDocumentTypes |= 8;
			}
			return;
		}
		if (FieldBelongsTo.BelongsToPerDiem(registrationType))
		{
			if (isHistoryDocument)
			{
				HistoryListJustAddedDocumentTypes |= 0x10;
			}
			else
			{
				OpenListJustAddedDocumentTypes |= 0x10;
			}
		}
	}

	/// <summary>
	/// An expense matches a sent one with the same parsed amount, calendar day, currency and
	/// expense type, and a per diem matches on exact departure and return times. Other kinds never
	/// match.
	/// </summary>
	public bool SimilarDocumentAlreadySent(Expense newExpense)
	{
		if (newExpense.IsExpense)
		{
			double newAmount = DataStructure.GetDoubleValueFromString(newExpense.Amount);
			foreach (Expense existingExpense in sentList)
			{
				double existingAmount = DataStructure.GetDoubleValueFromString(existingExpense.Amount);
				if (existingAmount == newAmount && existingExpense.DocumentDate.Date == newExpense.DocumentDate.Date && existingExpense.CurrencyCode == newExpense.CurrencyCode && existingExpense.ExpenseType == newExpense.ExpenseType)
				{
					return true;
				}
			}
		}
		else if (newExpense.IsPerDiem)
		{
			foreach (Expense existingExpense2 in sentList)
			{
				if (existingExpense2.PerDiemDepartureDateTime == newExpense.PerDiemDepartureDateTime && existingExpense2.PerDiemReturnDateTime == newExpense.PerDiemReturnDateTime)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Deletes reminders that the last sync did not confirm and that have no pending online sync,
	/// then refreshes counters.
	/// </summary>
	public async Task MoveRemindersNotSyncedToSent()
	{
		int noOfReminders = reminderList.Count;
		int removeIndex = 0;
		try
		{
			// The pass count is fixed at the starting size and removeIndex advances only past kept
			// items, so after a deletion the same index is read again. If any exception is raised,
			// the rest of the pass stops and the counters are not updated.
			for (int i = 0; i < noOfReminders; i++)
			{
				Expense expense = reminderList[removeIndex];
				if (!expense.ReminderIsValid && expense.DocumentNeedToFinishSyncWithOnline == 0)
				{
					await DeleteExpenseNoVerify(expense);
				}
				else
				{
					removeIndex++;
				}
			}
			UpdateFolderCounters();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// While connected, this copies attachments and fills empty fields on toExpense from
	/// fromExpense, updating the page fields as it goes. It returns true even when offline, and in
	/// that case does nothing.
	/// </summary>
	public async Task<bool> MergeExpenses(Expense fromExpense, Expense toExpense, DocumentPage documentPage)
	{
		if (DataStructure.IsConnected)
		{
			foreach (string attachment in fromExpense.imageList)
			{
				string imageAttachmentName = await DataStructure.IsImageAttachmentExist(System.IO.Path.GetFileName(attachment));
				// A stored attachment whose name carries the source id is copied under the same
				// name with the target id swapped in. Its thumbnail is copied as well, and the
				// file is skipped if the target name already exists.
				if (!string.IsNullOrEmpty(imageAttachmentName) && imageAttachmentName.Contains(fromExpense.ExpenseId.ToString()))
				{
					string thumbnailFilename = System.IO.Path.GetFileName(attachment) + ".thm";
					string newImageAttachmentName = imageAttachmentName.Replace(fromExpense.ExpenseId.ToString(), toExpense.ExpenseId.ToString());
					if (ZennoRa.Interface.FileHelper.ExistsAsync(newImageAttachmentName))
					{
						continue;
					}
					string filePath = await ZennoRa.Interface.FileHelper.CopyFileAsync(imageAttachmentName, newImageAttachmentName);
					string newThumbnailFilename = System.IO.Path.GetFileName(newImageAttachmentName) + ".thm";
					await ZennoRa.Interface.FileHelper.CopyFileAsync(thumbnailFilename, newThumbnailFilename);
					if (!string.IsNullOrEmpty(filePath))
					{
						toExpense.SetImage(filePath, "OtherAttachment", true, -1);
					}
				}
				else if (!string.IsNullOrEmpty(imageAttachmentName))
				{
					// A stored attachment without the source id is copied under a freshly
					// generated name that keeps its extension.
					string uploadImageAttachmentName = DataStructure.GenerateImageFilename();
					string newImageAttachmentName2 = uploadImageAttachmentName + System.IO.Path.GetExtension(imageAttachmentName);
					string newMinimgAttachmentName = uploadImageAttachmentName + ".thm";
					string thumbnailFilename2 = System.IO.Path.GetFileName(attachment) + ".thm";
					if (!ZennoRa.Interface.FileHelper.ExistsAsync(newImageAttachmentName2))
					{
						string filePath2 = await ZennoRa.Interface.FileHelper.CopyFileAsync(imageAttachmentName, newImageAttachmentName2);
						await ZennoRa.Interface.FileHelper.CopyFileAsync(thumbnailFilename2, newMinimgAttachmentName);
						if (!string.IsNullOrEmpty(filePath2))
						{
							toExpense.SetImage(filePath2, "OtherAttachment", true, -1);
						}
					}
				}
				else if (string.IsNullOrEmpty(imageAttachmentName) && attachment.Contains(fromExpense.ExpenseId.ToString()))
				{
					string filename = System.IO.Path.GetFileName(attachment);
					string newFileAttachmentName = filename.Replace(fromExpense.ExpenseId.ToString(), toExpense.ExpenseId.ToString());
					if (ZennoRa.Interface.FileHelper.ExistsAsync(newFileAttachmentName))
					{
						continue;
					}
					string filePath3 = await ZennoRa.Interface.FileHelper.CopyFileAsync(filename, newFileAttachmentName);
					if (!string.IsNullOrEmpty(filePath3))
					{
						toExpense.SetDocument(filePath3);
					}
				}
				else if (string.IsNullOrEmpty(imageAttachmentName))
				{
					string filenameWithExt = System.IO.Path.GetFileName(attachment);
					string filenameExt = System.IO.Path.GetExtension(filenameWithExt);
					_ = System.IO.Path.GetFileNameWithoutExtension(attachment);
					if (!string.IsNullOrEmpty(filenameWithExt) && !string.IsNullOrEmpty(filenameExt))
					{
						// Any other file with an extension is copied as a document named "EXP"
						// followed by the target id and the original file name.
						string newFileAttachmentName2 = "EXP" + toExpense.ExpenseId.ToString() + filenameWithExt;
						if (!ZennoRa.Interface.FileHelper.ExistsAsync(newFileAttachmentName2))
						{
							string filePath4 = await ZennoRa.Interface.FileHelper.CopyFileAsync(filenameWithExt, newFileAttachmentName2);
							if (!string.IsNullOrEmpty(filePath4))
							{
								toExpense.SetDocument(filePath4);
							}
						}
					}
				}
			}
			// Each text field is filled only where the target is empty, so values already on
			// toExpense always win.
			if (string.IsNullOrEmpty(toExpense.Description))
			{
				documentPage.SetFieldValue("DESCRIPTION", fromExpense.Description);
			}
			if (string.IsNullOrEmpty(toExpense.Description2))
			{
				documentPage.SetFieldValue("DESCRIPTION 2", fromExpense.Description2);
			}
			if (string.IsNullOrEmpty(toExpense.CountryRegion))
			{
				documentPage.SetFieldValue("COUNTRY/REGION", fromExpense.CountryRegion);
			}
			if (string.IsNullOrEmpty(toExpense.ExpenseType))
			{
				documentPage.SetFieldValue("EXPENSE TYPE", fromExpense.ExpenseType);
			}
			if (toExpense.SettlementGuid == Guid.Empty && fromExpense.SettlementGuid != Guid.Empty)
			{
				toExpense.SettlementGuid = fromExpense.SettlementGuid;
				documentPage.SetSettlementControlDescription(fromExpense.SettlementGuid);
			}
			// Dynamic fields are copied when the target lacks the key or holds an empty value for
			// it.
			foreach (KeyValuePair<string, string> dynfield in fromExpense.dynFieldValues)
			{
				if (toExpense.dynFieldValues.ContainsKey(dynfield.Key) && string.IsNullOrEmpty(toExpense.dynFieldValues[dynfield.Key]))
				{
					toExpense.dynFieldValues[dynfield.Key] = dynfield.Value;
					documentPage.SetFieldValue(dynfield.Key, dynfield.Value);
				}
				else if (!toExpense.dynFieldValues.ContainsKey(dynfield.Key))
				{
					toExpense.dynFieldValues.Add(dynfield.Key, dynfield.Value);
					documentPage.SetFieldValue(dynfield.Key, dynfield.Value);
				}
			}
			// The allocation list is filled with the same allocation objects, not copies, and only
			// when the target has no allocations.
			if (!toExpense.HaveAllocations && fromExpense.HaveAllocations)
			{
				toExpense.allocationList = new List<Expense>();
				foreach (Expense allocation in fromExpense.allocationList)
				{
					toExpense.allocationList.Add(allocation);
				}
				toExpense.CompletedTypeImage = null;
			}
		}
		return true;
	}

	/// <summary>
	/// TimeSpan.Days truncates toward zero, so partial days are ignored. With a limit of 3, a gap
	/// of 3 days 23 hours gives 3 and matches in either direction.
	/// </summary>
	private bool IsMatchingDocumentDates(DateTime date1, DateTime date2, string paymentType)
	{
		TimeSpan ts = date1 - date2;
		int lookupDocumentMaxDifference = DataStructure.GetLookupDocumentDateDifferenceForPaymentType(paymentType);
		if (ts.Days <= lookupDocumentMaxDifference)
		{
			return ts.Days >= -1 * lookupDocumentMaxDifference;
		}
		return false;
	}

	/// <summary>
	/// A non-empty payment type is preferred; when both are set, the first expense's type wins only
	/// if it is a bank transaction.
	/// </summary>
	private string GetPaymentType(Expense expense1, Expense expense2)
	{
		string type1 = expense1.PaymentType;
		string type2 = expense2.PaymentType;
		if (string.IsNullOrEmpty(type1))
		{
			return type2;
		}
		if (string.IsNullOrEmpty(type2))
		{
			return type1;
		}
		if (expense1.BankTransaction)
		{
			return type1;
		}
		return type2;
	}

	/// <summary>
	/// The allowed difference is the payment type's percentage of the smaller amount. For example,
	/// 100 and 104 at 5 percent allow 5, so a difference of 4 matches. A percentage of 0 or less
	/// requires equal amounts, and any exception yields false.
	/// </summary>
	private bool IsMatchingAmount(Expense expense1, Expense expense2)
	{
		try
		{
			double percentage = DataStructure.GetLookupAmountDifferenceForPaymentType(GetPaymentType(expense1, expense2));
			double newAmount1 = DataStructure.GetDoubleValueFromString(expense1.Amount);
			double newAmount2 = DataStructure.GetDoubleValueFromString(expense2.Amount);
			if (percentage > 0.0)
			{
				double diff = Math.Abs(newAmount1 - newAmount2);
				double minAmount = ((newAmount1 < newAmount2) ? newAmount1 : newAmount2);
				double maxDiff = (percentage / 100.0 + 1.0) * minAmount - minAmount;
				return diff <= maxDiff;
			}
			return newAmount1 == newAmount2;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Looks for other reminders with a matching amount, date window and currency. It returns one
	/// only when exactly one such reminder exists and its bank-transaction flag equals
	/// matchingIsBankTransaktion; two candidates, for example, give null.
	/// </summary>
	public Expense FindMatchingOpenExpense(Expense expense, bool matchingIsBankTransaktion)
	{
		try
		{
			DataStructure.GetDoubleValueFromString(expense.Amount);
			int numberOfMatches = 0;
			int indexOfFirstMatch = -1;
			int matchingIndex = 0;
			foreach (Expense match in reminderList)
			{
				double amount = DataStructure.GetDoubleValueFromString(match.Amount);
				string paymentType = GetPaymentType(match, expense);
				if (expense.ExpenseId != match.ExpenseId && IsMatchingAmount(match, expense) && IsMatchingDocumentDates(match.DocumentDate, expense.DocumentDate, paymentType) && match.CurrencyCode == expense.CurrencyCode)
				{
					if (matchingIsBankTransaktion == match.BankTransaction)
					{
						// Records the index of the last candidate with the wanted bank flag.
						indexOfFirstMatch = matchingIndex;
					}
					numberOfMatches++;
				}
				matchingIndex++;
			}
			if (numberOfMatches == 1 && indexOfFirstMatch != -1 && indexOfFirstMatch < reminderList.Count)
			{
				return reminderList[indexOfFirstMatch];
			}
		}
		catch (Exception)
		{
		}
		return null;
	}

	/// <summary>
	/// Applies the same unconfirmed-and-not-pending deletion rule to the approved list and then the
	/// sent list, each with a pass count fixed at its starting size. An exception skips everything
	/// that remains, including the counter refresh.
	/// </summary>
	public async Task RemoveHistoryDocumentsNotSynced()
	{
		int noOfApprovedDocs = approvedList.Count;
		int noOfSentDocs = sentList.Count;
		int removeapprovedIndex = 0;
		try
		{
			for (int i = 0; i < noOfApprovedDocs; i++)
			{
				Expense expense = approvedList[removeapprovedIndex];
				if (!expense.ReminderIsValid && expense.DocumentNeedToFinishSyncWithOnline == 0)
				{
					await DeleteExpenseNoVerify(expense);
				}
				else
				{
					removeapprovedIndex++;
				}
			}
			int removeSentIndex = 0;
			for (int j = 0; j < noOfSentDocs; j++)
			{
				Expense expense2 = sentList[removeSentIndex];
				if (!expense2.ReminderIsValid && expense2.DocumentNeedToFinishSyncWithOnline == 0)
				{
					await DeleteExpenseNoVerify(expense2);
				}
				else
				{
					removeSentIndex++;
				}
			}
			UpdateFolderCounters();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Checks the range only when both the looked-up expense and the settlement are open (status
	/// 3); otherwise it reports in range.
	/// </summary>
	public bool DocumentWihtinSettlementRange(Guid expenseGuid, Expense settlement)
	{
		Expense expense = GetExpense(expenseGuid);
		if (expense != null && settlement != null && settlement.IsSettlement && settlement.ExpenseStatus == 3 && expense.ExpenseStatus == 3)
		{
			return DocumentWihtinSettlementRange(expense, settlement);
		}
		return true;
	}

	/// <summary>
	/// Looks up the settlement by id and checks the range only when it is an open settlement; any
	/// other case counts as in range.
	/// </summary>
	public bool DocumentWihtinSettlementRange(Expense expense, Guid settlementGuid)
	{
		Expense settlement = GetExpense(settlementGuid);
		if (settlement != null && settlement.IsSettlement && settlement.ExpenseStatus == 3)
		{
			return DocumentWihtinSettlementRange(expense, settlement);
		}
		return true;
	}

	/// <summary>
	/// Needs both settlement date fields configured and holding data. Types 1 and 2 compare the
	/// document's day inclusively, and per diem (8) requires both of its times inside the
	/// departure–return span. Every other case returns true.
	/// </summary>
	public bool DocumentWihtinSettlementRange(Expense expense, Expense settlement)
	{
		if (settlement.IsFieldConfigured("S-DEPARTURE DATETIME") && settlement.IsFieldConfigured("S-RETURN DATETIME"))
		{
			string departurestring = settlement.GetFieldValue("S-DEPARTURE DATETIME");
			string returnstring = settlement.GetFieldValue("S-RETURN DATETIME");
			DateTime departure = DataStructure.ParseDateTimeStringInvariantCulture(departurestring, App.AppLocalCultureInfo);
			DateTime returned = DataStructure.ParseDateTimeStringInvariantCulture(returnstring, App.AppLocalCultureInfo);
			if (DataStructure.DateTimeDatatypeContainData(departure) && DataStructure.DateTimeDatatypeContainData(returned))
			{
				switch (expense.RegistrationType)
				{
				case 1:
				case 2:
					if (expense.DocumentDate.Date >= departure.Date)
					{
						return expense.DocumentDate.Date <= returned.Date;
					}
					return false;
				case 8:
					return expense.PerDiemDepartureDateTime >= departure && expense.PerDiemReturnDateTime >= departure && expense.PerDiemDepartureDateTime <= returned && expense.PerDiemReturnDateTime <= returned;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Runs ordered checks and returns the first failing code, or 0 when all pass, so the order
	/// decides which code a document with several problems gets. Settlement-related documents skip
	/// the mandatory-field, attendee and attachment checks.
	/// </summary>
	public async Task<int> DocumentStatusIsFine(Expense expense)
	{
		if (expense.HaveAllocations && expense.allocationList.Count > 1 && !expense.MandatoryFieldsOnAllocationsAreFilled())
		{
			return 15;
		}
		if (!expense.SettlementRelatedDocument() && !expense.MandatoryFieldsAreFilled())
		{
			// Registration types without a listed code fall through to the later checks.
			switch (expense.RegistrationType)
			{
			case 2:
				return 10;
			case 1:
				return 11;
			case 4:
				return 12;
			case 8:
				return 13;
			}
		}
		if (!expense.SettlementRelatedDocument() && !expense.AttendeeNamesAreFilled())
		{
			return 21;
		}
		// A single allocation line reports 14, but only after the mandatory-field and attendee
		// checks have passed.
		if (expense.HaveAllocations && expense.allocationList.Count == 1)
		{
			return 14;
		}
		if (expense.IsPerDiem && !expense.MandatoryFieldsOnPerDiemDetailAreFilled())
		{
			return 22;
		}
		if (expense.IsMileage && expense.Distance.DistanceIsZero)
		{
			return 33;
		}
		if (expense.HaveAllocations && expense.allocationList.Count > 1 && expense.AlloctionLinesDifference() != 0.0)
		{
			return 16;
		}
		if (expense.HaveAllocations && expense.allocationList.Count > 1 && expense.AllocationLineHaveWrongOperationalSign())
		{
			return 17;
		}
		// A missing expense attachment gives 18 or 32 depending on the expectation type of the
		// expense type; other expectation types pass.
		if (!expense.SettlementRelatedDocument() && expense.IsExpense && !expense.imageList.Any())
		{
			switch (DataStructure.GetExpenseAttachmentExpectationMessageType(expense.ExpenseType, "EXPENSE TYPE"))
			{
			case 0:
				return 18;
			case 1:
				return 32;
			}
		}
		if (!expense.SettlementRelatedDocument() && expense.IsMileage && expense.NumberOfAttachments == 0)
		{
			switch (DataStructure.GetMileageAttachmentExpectationMessageType(expense.GetFieldValue("VEHICLE"), "VEHICLE"))
			{
			case 0:
				return 35;
			case 1:
				return 34;
			}
		}
		// Code 19 is returned only for mileage whose alternative routes still need checking and
		// whose two address locations are both set.
		if (!expense.SettlementRelatedDocument() && expense.RegistrationType == 1 && expense.AlternativeRoutesNeedValidate == 1 && !string.IsNullOrEmpty(expense.AddressFrom.AddressLocation) && !string.IsNullOrEmpty(expense.AddressTo.AddressLocation))
		{
			return 19;
		}
		return 0;
	}

	/// <summary>
	/// Checks the settlement's own fields first, then its lines in the reminder list. It returns 40
	/// when there are no lines, 30 when any line fails validation, 9 or 23 when a line has a
	/// matching open expense, and otherwise the attachment result of 0 or 5.
	/// </summary>
	public async Task<int> SettlementStatusAreAllFine(Expense settlementExpense)
	{
		if (!settlementExpense.MandatoryFieldsAreFilled())
		{
			switch (settlementExpense.RegistrationType)
			{
			case 2:
				return 10;
			case 1:
				return 11;
			case 4:
				return 12;
			}
		}
		Guid settlementGuid = settlementExpense.ExpenseId;
		int result = 0;
		bool settlementLinesHaveError = false;
		bool settlementLinesExist = false;
		foreach (Expense expense in reminderList)
		{
			if (expense.GetSettlementGuid() == settlementGuid)
			{
				settlementLinesExist = true;
				break;
			}
		}
		if (!settlementLinesExist)
		{
			return 40;
		}
		int noOfExpense = reminderList.Count;
		for (int j = 0; j < noOfExpense; j++)
		{
			if (reminderList[j].GetSettlementGuid() == settlementGuid)
			{
				// Each line's own code is stored in HaveSubmitError so the failing lines can be
				// marked.
				result = SettlementLineValidation(reminderList[j]);
				if (result != 0)
				{
					settlementLinesHaveError = true;
					reminderList[j].HaveSubmitError = result;
				}
				else
				{
					reminderList[j].HaveSubmitError = 0;
				}
			}
		}
		if (settlementLinesHaveError)
		{
			return 30;
		}
		int attachmentError = 0;
		foreach (Expense expense2 in reminderList)
		{
			// The reset runs before the settlement filter, so HaveSubmitError is cleared on every
			// reminder, including ones in other settlements.
			expense2.HaveSubmitError = 0;
			if (expense2.GetSettlementGuid() != settlementGuid)
			{
				continue;
			}
			int checkAttachmentTypeOhly = DataStructure.GetAttachmentExpectationMessageType(expense2.ExpenseType);
			if (expense2.IsExpense && !expense2.imageList.Any() && checkAttachmentTypeOhly == 0)
			{
				attachmentError = 5;
				expense2.HaveSubmitError = attachmentError;
			}
		}
		foreach (Expense expense3 in reminderList)
		{
			// Stops at the first line that matches an open expense of the opposite bank kind. That
			// line is marked 9 unless it already carries 5, and the result is 23 when an
			// attachment error was also found.
			if (expense3.GetSettlementGuid() == settlementGuid && expense3.IsExpense && FindMatchingOpenExpense(expense3, !expense3.BankTransaction) != null)
			{
				expense3.HaveSubmitError = ((expense3.HaveSubmitError == 0) ? 9 : 5);
				return (attachmentError == 0) ? 9 : 23;
			}
		}
		return attachmentError;
	}

	/// <summary>
	/// Returns the first failing rule in this order: allocation sign 1, single allocation 3,
	/// allocation fields 2, allocation difference 4, pending sync 31, mandatory fields 6, expense
	/// attachment 7, mileage attachment 8, zero distance 33. It returns 0 when every rule passes.
	/// </summary>
	public int SettlementLineValidation(Expense expense)
	{
		if (expense.HaveAllocations && expense.AllocationLineHaveWrongOperationalSign())
		{
			return 1;
		}
		if (expense.HaveAllocations && expense.allocationList.Count == 1)
		{
			return 3;
		}
		if (expense.HaveAllocations && !expense.MandatoryFieldsOnAllocationsAreFilled())
		{
			return 2;
		}
		if (expense.HaveAllocations && expense.AlloctionLinesDifference() != 0.0)
		{
			return 4;
		}
		if (expense.DocumentNeedToFinishSyncWithOnline == 1)
		{
			return 31;
		}
		if (!expense.MandatoryFieldsAreFilled())
		{
			return 6;
		}
		if (expense.MandatoryExpenseAttachmentMissing())
		{
			return 7;
		}
		if (expense.MandatoryMileageAttachmentMissing())
		{
			return 8;
		}
		if (expense.IsMileage && expense.Distance.DistanceIsZero)
		{
			return 33;
		}
		return 0;
	}
}
