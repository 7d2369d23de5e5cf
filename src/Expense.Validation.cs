/*
 * Holds the Expense members that load and fetch attachments, save and load default and pinned
 * values, decide field visibility and mandatory status, check allocation lines and per diem
 * details, format numbers and send the document online. Attachment loading starts in
 * DownloadAttachmentFromLink, which settles the local file name and then downloads through
 * DownloadImagefileAsync or DownloadDocumentfileAsync, or attaches an existing local copy through
 * SetImage or SetDocument. Validation runs from MandatoryFieldsAreFilled through
 * MandatoryFieldIsFilled into FieldIsVisible and IsMandatory, all reading the shared DataStructure
 * page field lists and pageDependencyValues. A visibility check can clear the value of a field it
 * finds hidden, so validating can change the document's data. Number formatting builds a custom
 * format string from GetMinDecimalPlaces and GetMaxDecimalPlaces.
 */
using ZennoRa.Interface;
using ZennoRa.Resx;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace ZennoRa;


public partial class Expense : INotifyPropertyChanged
{
    #region [Attachment services]

    /// <summary>
    /// Picks one of three actions per file kind from three facts: whether ContainAttachment reports
    /// the name, whether the file exists locally, and whether an existing expense is being
    /// refreshed. Any combination not matched below, such as a refresh of an unreported file, does
    /// nothing.
    /// </summary>
    public async Task DownloadAttachmentFromLink(string filename, string attachmentType, string attachmentLink, bool refreshExistingExpense, bool allowDownloadAttachment)
    {
        if (IsMileage && attachmentType != DataStructure.pageInfoMapAttachment && attachmentType != DataStructure.pageInfoOtherAttachment)
        {
            // If this is mileage and attachment is not other attachment type (e.g. mileage report) Set attachment type to map attachment type
            attachmentType = DataStructure.pageInfoMapAttachment; 
        }
        string extension = System.IO.Path.GetExtension(filename);
        bool isImage = DataStructure.IsImageFile(filename);
        // Image names lose every dot except the one before the extension, so "a.b.jpg" becomes
        // "ab.jpg"; the extension is cut, remaining dots removed, and the extension appended
        // again.
        if (isImage)
        {
            filename = filename.Replace(extension, string.Empty);
            filename = filename.Replace(".", string.Empty);
            filename += extension;
        }
        string tempFileName = filename;
        // Names that IsMobileImageFilename rejects are rewritten with this expense's ExpenseId, so
        // the local lookup and any download below use the rewritten name.
        if (!IsMobileImageFilename(tempFileName)) 
            filename = MakeExpenseDependedFilename(tempFileName, this.ExpenseId);

		bool AttachmentExistLocal = FileHelper.ExistsAsync(filename);

        bool isAttachmentLink = ContainAttachment(filename);

        if (isImage)
        {
            // Reported by ContainAttachment but absent locally: download only when a link is
            // given, and pass false so the image is written to disk without being inserted into
            // the image list again.
            if (isAttachmentLink && !AttachmentExistLocal && !string.IsNullOrEmpty(attachmentLink))
            {
                await DownloadImagefileAsync(attachmentLink, filename, attachmentType, false, true, -1, false);
            }
            else if (!isAttachmentLink && !AttachmentExistLocal && !refreshExistingExpense)
            {
                // Set attachment fetched from online with is Attachement Set to true
                if (this.IsHistoryDocument && DataStructure.HistoryInOnlineEnabled && !allowDownloadAttachment)
                {
					string fullFilePathHistory = FileHelper.GetFullFilePath(filename);
					SetImage(fullFilePathHistory, attachmentType, true, -1);
				}
				else
				{
					// Otherwise the image is downloaded and inserted into the list in one step.
					await DownloadImagefileAsync(attachmentLink, filename, attachmentType, true, true, -1, false);
				}
            }
            else if (!isAttachmentLink && AttachmentExistLocal && !refreshExistingExpense)
            {
                string fullFilePath = FileHelper.GetFullFilePath(filename);
                SetImage(fullFilePath, attachmentType, true, -1);
                // Attaching a copy that is already on disk is loading, not editing, so the
                // modified flag is reset after SetImage.
                ImageListIsModified = false;
            }
        }
        else // If this is a document file we use another type of image
        {
            // Documents follow the same three cases as images but go through
            // DownloadDocumentfileAsync and SetDocument, which take no attachment type or list
            // position.
            if (isAttachmentLink && !AttachmentExistLocal && !string.IsNullOrEmpty(attachmentLink))
            {
                await DownloadDocumentfileAsync(attachmentLink, filename, false);
            }
            else if (!isAttachmentLink && !AttachmentExistLocal && !refreshExistingExpense)
            {
                // Set attachment fetched from online with is Attachement Set to true
                if (this.IsHistoryDocument && DataStructure.HistoryInOnlineEnabled && !allowDownloadAttachment)
                {
                    string fullFilePathHistory = FileHelper.GetFullFilePath(filename);
                    SetDocument(fullFilePathHistory);
				}
                else
				{
					await DownloadDocumentfileAsync(attachmentLink, filename, true);
				}
            }
            else if (!isAttachmentLink & AttachmentExistLocal && !refreshExistingExpense)
            {
                // Fetch attachement from loacal storage
                string fullFilePath = FileHelper.GetFullFilePath(filename);
                // The local document is attached by its full path without any network access.
                SetDocument(fullFilePath);
            }
        }
    }


	/// <summary>
	/// Copies the status onto every allocation line only; the parent expense's own ExpenseStatus is
	/// left unchanged.
	/// </summary>
	public void SetAllocationStatus(int newStatus)
    {
        foreach (Expense ex in this.allocationList)
        {
            ex.ExpenseStatus = newStatus;
        }
    }

    [SuppressMessage("Style", "UDR0001:Async/await usage not preferred", Justification = "<Pending>")]
    private async Task<string> UpdateFullFilePath(string filePath)
    {
        // Resolves only the file name part against FileHelper's storage location, so a path
        // pointing at another folder is replaced by the path of the same-named file there.
        string fullFilePath = FileHelper.GetFullFilePath(System.IO.Path.GetFileName(filePath));
        if (filePath != fullFilePath)
            return fullFilePath;

        // Return the original value
        return filePath;
    }

    private void SetMissingAttachmentLinkForOnlineLog(string attachmentLink)
    {
        // Split always yields at least one element, so this keeps the text before the first '?',
        // dropping any query string from the logged link.
        string[] attachmentLinkElements = attachmentLink.Split('?');
        this.AttachmentLinkForMissingStorageInOnline = attachmentLinkElements != null && attachmentLinkElements.Length > 0 ? attachmentLinkElements[0] : string.Empty;
    }

    /// <summary>
    /// Downloads an image, stores it and a thumbnail copy on disk and, when insertInAttachmentList
    /// is set, adds the thumbnail to the image list at index through SetImage. With no network
    /// nothing happens and AttachmentDownloadErrorCode keeps its previous value.
    /// </summary>
    public async Task DownloadImagefileAsync(string? attachmentLink, string filename, string attachmentType, bool insertInAttachmentList, bool addToList = true, int index = -1, bool googleMap = false)
    {
        if (DataStructure.IsConnected) // Check network is available
        {
            try
            {
                byte[]? imageFile = await WebServiceHelper.WebDownloadAttachmentAsync(attachmentLink);

				// The error code is stored on the expense before any file is written, so callers
				// can read why a download produced nothing.
				this.AttachmentDownloadErrorCode = DataStructure.IsErrorDownload(imageFile);
				if (this.AttachmentDownloadErrorCode != (int)UploadAttachmentError.None)
				{
					// Something went wrong, log the sent attachment info for support !! 
					SetMissingAttachmentLinkForOnlineLog(attachmentLink);
					// Dropping the bytes on an error makes the write block below skip, so a failed
					// download leaves no file behind.
					imageFile = null;
				}

				if (imageFile != null)
				{
					// The static map log counter is updated only for map images, and only once the
					// download has succeeded.
					if (googleMap) 
                        UserActions.WriteLogStaticMap(); // Update map write counter

					// Write the image to be downloaded as a file in the local disk
					await FileHelper.WriteImagefileAsync(filename, imageFile);

                    // Write the reduced scale image to be downloaded as a
                    // file in the local disk to use in file list (Only a copy for thumbnail)
                    byte[] imageFileResized = await FileHelper.ResizeImage(imageFile, 300, DataStructure.PictureQuality, true);
                    // The full-size buffer is released as soon as the resized copy exists, leaving
                    // only the thumbnail bytes in memory.
                    imageFile = null;

                    string extension = System.IO.Path.GetExtension(filename);
					// The thumbnail name swaps the extension for
					// DataStructure.imageSmallfileExtension, so "ab.jpg" becomes "ab" followed by
					// that extension.
					string filenameSmall = filename.Replace(extension, DataStructure.imageSmallfileExtension);

					string fullFilePathThm = string.Empty;
					if (FileHelper.ExistsAsync(filenameSmall))
					{
						// If this file still exist do not rewrite the file (to avoid file already exist is another thread is reading the file
						fullFilePathThm = FileHelper.GetFullFilePath(filenameSmall);
					}
					else
					{
						// WriteImagefileAsync returns the full path of the written thumbnail,
						// which is the path later passed to SetImage.
						fullFilePathThm = await FileHelper.WriteImagefileAsync(filenameSmall, imageFileResized);
					}
                    // The image list receives the thumbnail path, not the path of the full-size
                    // file written above.
                    imageFileResized = null;

                    // If we want to have the file inserted into the zttachment list we set the image 
                    if (insertInAttachmentList)
                    {
                        // Use SetImage with full qualified image sorce as file
                        SetImage(fullFilePathThm, attachmentType, addToList, index);
                    }
                }
            }
            catch (ConnectionNotAllowedException)
            {
            }
        }
    }

    /// <summary>
    /// Unlike the image download this does not check DataStructure.IsConnected first; a
    /// ConnectionNotAllowedException is swallowed and leaves nothing attached.
    /// </summary>
    private async Task DownloadDocumentfileAsync(string attachmentLink, string filename, bool insertInAttachmentList)
    {
        try
        {
            byte[]? documentFile = await WebServiceHelper.WebDownloadAttachmentAsync(attachmentLink);
			// An error code other than None clears the bytes, so no file is written and
			// SetDocument is not called.
			this.AttachmentDownloadErrorCode = DataStructure.IsErrorDownload(documentFile);
			if (this.AttachmentDownloadErrorCode != (int)UploadAttachmentError.None)
			{
				documentFile = null;
			}

			if (documentFile != null)
			{
				// Write the file to be downloaded as a file in the local disk
				string fullFilePath = await FileHelper.WriteDocumentfileAsync(filename, documentFile, false);

				// If we want to have the file inserted into the zttachment list we set the image 
				if (insertInAttachmentList)
				{
					// Use SetDocument with full qualified image sorce as file
					SetDocument(fullFilePath);
				}
			}
        }
        catch (ConnectionNotAllowedException)
        {
        }
    }

	/// <summary>
	/// Reads this expense's own file and parses it as expense XML; an empty or missing content
	/// skips parsing and leaves the current field values in place.
	/// </summary>
	public async Task LoadLocalAsync()
	{
		string xmlStringContent = await FileHelper.ReadTextAsync(this.Filename);
		if (!string.IsNullOrEmpty(xmlStringContent)) 
			await ParseExpenseXml(xmlStringContent, false, false, false, false);
	}

	/// <summary>
	/// Defaults are loaded before pinned values; any exception is swallowed, so a failure in the
	/// defaults also skips the pinned values.
	/// </summary>
	public async Task LoadDefaultValuesAsync()
    {
        try
        {
            await LoadDefaultFieldsAsync();
            await LoadPinnedValuesAsync(); 
        }
        catch { }
    }

    public async Task LoadDefaultFieldsAsync()
    {
        await ParseDefaultValuesXml();
    }

    public async Task LoadPinnedValuesAsync()
    {
        // A missing or empty pinned values file leaves the pinned values untouched.
        if (FileHelper.ExistsAsync(DataStructure.FileNamePinnedValues))
        {
            string xmlStringContent = await FileHelper.ReadTextAsync(DataStructure.FileNamePinnedValues);
			if (!string.IsNullOrEmpty(xmlStringContent))
			{
				await DownloadPinnedValues(xmlStringContent);
			}
		}
    }
 
	/// <summary>
	/// Only receipts save defaults, writing a Receipt element whose CountryRegion and CurrencyCode
	/// attributes hold the current values; ParseDefaultValuesXml reads that file back.
	/// </summary>
	public Task SaveDefaultValuesAsync()
	{
        if (this.IsExpense)
        {
			XElement recRoot = new XElement("Receipt");
			recRoot.SetAttributeValue("CountryRegion", this.CountryRegion);
			recRoot.SetAttributeValue("CurrencyCode", this.CurrencyCode);

			string expenseDocumentForm = recRoot.ToString();
			return FileHelper.WriteTextAsync(DataStructure.FileNameDefaultValues, expenseDocumentForm);
		}
        // Other registration types return an already completed task and write nothing.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Writes DataStructure.pinnedValues as one PinnedValueList per key that has values, each
    /// holding a Pin per item, and LoadPinnedValuesAsync reads the file back through
    /// DownloadPinnedValues.
    /// </summary>
    public Task SavePinnedValuesAsync()
    {
		XElement htmlBody = new XElement("PinnedValues");
		foreach (var pair in DataStructure.pinnedValues)
		{
			// A key whose values are all temporary items still gets a PinnedValueList, but with no
			// Pin children.
			if (pair.Value.GetValues().Any())
			{
				XElement static_returnData = new XElement("PinnedValueList");
				static_returnData.SetAttributeValue("FieldName", pair.Key.FieldName);
				static_returnData.SetAttributeValue("FieldFilter", pair.Key.FieldFilter);
				foreach (SearchDescription item in pair.Value.GetValues())
				{
                    // Temporary items are kept in memory only and are never written to the file.
                    if (!item.IsTemporaryItem)
                    {
						XElement htmlBodyN = new XElement("Pin");
						htmlBodyN.SetAttributeValue("FieldHeader", item.SearchHeader);
						htmlBodyN.SetAttributeValue("FieldDescription", item.SearchDetails);
						static_returnData.Add(htmlBodyN);
					}
                }
				htmlBody.Add(static_returnData);
			}
		}
		string expenseDocumentForm = htmlBody.ToString();
		return FileHelper.WriteTextAsync(DataStructure.FileNamePinnedValues, expenseDocumentForm);
	}



    /// <summary>
    /// Appends one entry to attentionLog: a timestamp line, then the comment, then an optional
    /// labelled additional info line.
    /// </summary>
    public void AddExpenseAttention(string comment, string additionalInfo = "")
    {
        // Entries are separated by a blank line; the first entry gets no separator, so an empty
        // log with comment "X" becomes the timestamp, a line break and "X".
        string delimiter = string.IsNullOrEmpty(attentionLog) ? "" : "\r\n\r\n";
        string additionalInfoString = string.Empty;
        if (!string.IsNullOrEmpty(additionalInfo))
        {
            additionalInfoString = "\r\n" + DalrodexResources.AdditionalInfo_Label + " " + additionalInfo;
		}
		// The timestamp uses the current culture's default date and time format.
		string timeNow = DateTime.Now.ToString();
        attentionLog += delimiter + timeNow + "\r\n" + comment + additionalInfoString;
    }

    public void ClearExpenseAttentionLog()
    {
        attentionLog = string.Empty;
    }

    /// <summary>
    /// Reads the server's Id and DocumentVersionNo from a response, looking in the child element
    /// named after RegistrationType. Returns false on a missing element, an empty Id or any parse
    /// exception.
    /// </summary>
    private bool ParseExpenseId(string responseXml)
    {
        try
        {
            XElement xmlRoot = XElement.Parse(responseXml);
            switch (RegistrationType)
            {
                case DataStructure.RegistrationTypes.Receipt: xmlRoot = xmlRoot.Element("Receipt"); break;
                case DataStructure.RegistrationTypes.Mileage: xmlRoot = xmlRoot.Element("Mileage"); break;
                case DataStructure.RegistrationTypes.Settlement: xmlRoot = xmlRoot.Element("Settlement"); break;
                case DataStructure.RegistrationTypes.PerDiem: xmlRoot = xmlRoot.Element("PerDiem"); break;
                // Per diem details read the attributes from the root element itself rather than a
                // child.
                case DataStructure.RegistrationTypes.PerDiemDetail: // Per diem detail
                {
                    break;
                }
            }

            if (xmlRoot != null)
            {
                // ExpenseId is assigned before the check, so a response without a usable Id sets
                // it to Guid.Empty and leaves DocumentVersionNo unchanged.
                this.ExpenseId = DataStructure.ReadRegAttributeGuid(xmlRoot, "Id", Guid.Empty);
                if (this.ExpenseId != Guid.Empty)
                {
                    this.DocumentVersionNo = DataStructure.ReadRegAttributeGuid(xmlRoot, "DocumentVersionNo", Guid.Empty);
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets a single field by name: dates go to DateTime.MaxValue, text fields to empty strings,
    /// and addresses and distance are cleared through their own Clear methods.
    /// </summary>
    void ClearFieldValue(string fieldName)
    {
		switch (fieldName)
		{
			case DataStructure.FieldNameDocumentDate: DocumentDate = DateTime.MaxValue; break;
			case DataStructure.FieldNameDescription: Description = String.Empty; break;
			case DataStructure.FieldNameDescription2: Description2 = String.Empty; break;
			case DataStructure.FieldNameAmount: Amount = String.Empty; break;
			case DataStructure.FieldNameCountryRegion: CountryRegion = String.Empty; break;
			case DataStructure.FieldNameCurrencyCode: CurrencyCode = String.Empty; break;
			case DataStructure.FieldNameExpenseType: ExpenseType = String.Empty; break;
			case DataStructure.FieldNamePaymentType: PaymentType = String.Empty; break;
			case DataStructure.FieldEmployeeNo: EmployeeNo = String.Empty; break;
            case DataStructure.FieldFrom: AddressFrom.Clear(); break;
            case DataStructure.FieldTo: AddressTo.Clear(); break;
            case DataStructure.FieldDistance: Distance.Clear(); break;
            // Both spellings of the travel time field clear the same property; the tax amount and
            // amount including tax names below are grouped the same way.
            case DataStructure.FieldTravelTime:
            case DataStructure.FieldTravelTime_COMPACT: TravelTime = String.Empty; break;
			case DataStructure.FieldPerDiemDateTime: PerDiemDepartureDateTime = DateTime.MaxValue; break;
			case DataStructure.FieldPerDiemReturnDateTime: PerDiemReturnDateTime = DateTime.MaxValue; break;
			case DataStructure.FieldPerDiemAmount: PerDiemAmount = String.Empty; break;
			case DataStructure.FieldPerDiemCountryRegion: PerDiemDepartureCountryRegion = String.Empty; break;
			case DataStructure.FieldPerDiemCurrencyCode: PerDiemCurrencyCode = String.Empty; break;
			case DataStructure.FieldPerDiemDescription: PerDiemDescription = String.Empty; break;
			case DataStructure.FieldPerDiemDescription2: PerDiemDescription2 = String.Empty; break;
			case DataStructure.FieldPerDiemDetailCurrency: PerDiemDetailCurrencyCode = String.Empty; break;
			case DataStructure.FieldPerDiemDetailAmount: PerDiemDetailAmount = String.Empty; break;
			case DataStructure.FieldPerDiemDetailDescription: PerDiemDetailDescription = String.Empty; break;
			case DataStructure.FieldSettlementPreApprovalAmount: SettlementPreApprovalAmount = String.Empty; break;
            case DataStructure.FieldTaxAmount1:
            case DataStructure.FieldTaxAmount1_COMPACT:
            case DataStructure.FieldTaxAmount1_VAT: TaxAmount1 = String.Empty; break;
            case DataStructure.FieldTaxAmount2: TaxAmount2 = String.Empty; break;
            case DataStructure.FieldAmountIncudingTax:
            case DataStructure.FieldAmountIncludingVAT: AmountIncludingTax = String.Empty; break;
			default:
                {
					// Attendee-type fields clear the whole attendee list; any other unknown name
					// is treated as a dynamic field.
					if (DataStructure.GetFieldType(fieldName) == DataStructure.FieldTypeAttendees)
					{
						attendeeList.Clear();
					}
					else
					{
						// Only the value of a matching dynamic key is emptied; the key stays in
						// dynFieldValues, and an unknown name changes nothing.
						for (int i = dynFieldValues.Count(); i > 0; i--)
						{
							KeyValuePair<string, string> pair = dynFieldValues.ElementAt(i - 1);
							if (pair.Key == fieldName)
							{
                                dynFieldValues[pair.Key] = String.Empty; // Clear value only keep list for alternatives
							}
						}
					}
				}
                break;
		}
	}

	/// <summary>
	/// The private payment field on receipts is governed only by the corporate card setting. Other
	/// fields are visible by default or through MakeFieldVisibel, which clears the value of a field
	/// it finds hidden.
	/// </summary>
	public bool FieldIsVisible(FieldDefinition field)
    {
        if (this.IsExpense && // This field is only visible if user have settings that enable corporate card
                field.FieldName == DataStructure.FieldPrivatePayment)
        {
            return DataStructure.CorporateCreditCard;
        }
        if (field.DefaultVisibility) return true;
        return MakeFieldVisibel(field.FieldName);
    }

    /// <summary>
    /// Uses the expense's own registration type for the lookup.
    /// </summary>
    public bool FieldIsConfigured(string fieldName, bool configuredDimFieldOnly = false)
    {
        return FieldIsConfigured(fieldName, configuredDimFieldOnly, this.RegistrationType);
	}

	/// <summary>
	/// Matches field names case-insensitively within that type's page fields; with
	/// configuredDimFieldOnly set, a match counts only when IsDynamicField also accepts the name.
	/// </summary>
	public bool FieldIsConfigured(string fieldName, bool configuredDimFieldOnly, int registrationType)
	{
		IList<FieldDefinition> pageFields = DataStructure.GetPageFields(registrationType);
		if (pageFields != null)
		{
			foreach (FieldDefinition field in pageFields)
			{
				if (field.FieldName.ToUpper() == fieldName.ToUpper())
				{
					if (configuredDimFieldOnly == false || IsDynamicField(fieldName))
                        return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// The first case-insensitive name match decides, through FieldIsVisible, so the check can also
	/// clear that field's value.
	/// </summary>
	public bool FieldIsConfiguredAndVisible(string fieldName)
    {
        IList<FieldDefinition> pageFields = DataStructure.GetPageFields(this.RegistrationType);
        if (pageFields != null)
        {
            foreach (FieldDefinition field in pageFields)
            {
                if (field.FieldName.ToUpper() == fieldName.ToUpper())
                {
                    return FieldIsVisible(field);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when any dependency rule naming this field is met, or when the field's primary
    /// field has a value. Otherwise it clears the field's value through ClearFieldValue and reports
    /// it hidden.
    /// </summary>
    private bool MakeFieldVisibel(string fieldName)
    {
        foreach (DependencyDefinition dependency in DataStructure.pageDependencyValues)
        {
            if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() && (dependency.ReferenceFieldType == DataStructure.FieldType_Dependency))
            {
                string paremterValue = GetFieldValue(dependency.FieldName);
                // FieldValueType 0 needs the controlling value to equal FieldValue exactly;
                // FieldValueType 1 accepts any non-empty controlling value.
                if ((paremterValue == dependency.FieldValue && dependency.FieldValueType == 0) ||
                    (dependency.FieldValueType == 1 && !string.IsNullOrEmpty(paremterValue)))
                {
                    return true;
                }
            }
            else if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() && (dependency.ReferenceFieldType == 1))
            {
                // Rules with ReferenceFieldType 1 always compare literally, whatever
                // FieldValueType holds.
                string paremterValue = GetFieldValue(dependency.FieldName);
                if (dependency.FieldValue == paremterValue)
                {
                    return true;
                }
            }
        }

        // Not visible because no parent has value
        var field = DataStructure.GetPageField(fieldName, this.RegistrationType);
        // A field with no matching rule still shows when its primary field holds a value.
        string primaryFieldCodeValue = GetFieldValue(field.PrimaryField);
        if (!string.IsNullOrEmpty(primaryFieldCodeValue))
            return true;

        // Hiding is not side-effect free: the stored value is erased here, so a later visibility
        // change will not bring the old value back.
        ClearFieldValue(fieldName);
        return false;
    }

    /// <summary>
    /// Looks the field up by exact, case-sensitive name in this registration type's page fields; an
    /// unknown name or type is never mandatory.
    /// </summary>
    public bool IsMandatory(string fieldName)
	{
        FieldDefinition field = null;
        switch (RegistrationType)
        {
            case DataStructure.RegistrationTypes.Mileage: field = DataStructure.mileagePageFields.Find(x => x.FieldName == fieldName); break;
            case DataStructure.RegistrationTypes.Receipt: field = DataStructure.expensePageFields.Find(x => x.FieldName == fieldName); break;
            case DataStructure.RegistrationTypes.Settlement: field = DataStructure.settlementPageFields.Find(x => x.FieldName == fieldName); break;
            case DataStructure.RegistrationTypes.PerDiem: field = DataStructure.perDiemPageFields.Find(x => x.FieldName == fieldName); break;
            case DataStructure.RegistrationTypes.PerDiemDetail: field = DataStructure.perDiemDetailPageFields.Find(x => x.FieldName == fieldName); break;
        }
        return field != null ? IsMandatory(field) : false;
	}

    /// <summary>
    /// Rules are checked in list order and the first one that applies decides. With no applicable
    /// rule the field's own Mandatory flag stands.
    /// </summary>
    private bool IsMandatory(FieldDefinition field)
    {
        string fieldName = field.FieldName;
        foreach (DependencyDefinition dependency in DataStructure.pageDependencyValues)
        {
            // Dependency and visibility rules make the field mandatory only when their controlling
            // field is itself configured and visible and its value matches, using the same value
            // types as MakeFieldVisibel.
            if (dependency != null && dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() &&
                (dependency.ReferenceFieldType == DataStructure.FieldType_Dependency ||
                 dependency.ReferenceFieldType == DataStructure.FieldType_VisibilityRule) 
                && FieldIsConfiguredAndVisible(dependency.FieldName))
            {
                string paremterValue = GetFieldValue(dependency.FieldName);
                if ((paremterValue == dependency.FieldValue && dependency.FieldValueType == 0) ||
                    (dependency.FieldValueType == 1 && !string.IsNullOrEmpty(paremterValue)))
                {
                    return true;
                }
            }
            else if (dependency.ReferenceFieldName.ToUpper() == fieldName.ToUpper() 
                    && dependency.ReferenceFieldType == DataStructure.FieldType_MandatoryRule)
            {
                // A mandatory rule whose controlling value literally equals FieldValue turns the
                // requirement off, even for a field flagged Mandatory.
                string paremterValue = GetFieldValue(dependency.FieldName);
                if (paremterValue == dependency.FieldValue) //  Mandatory must allways be literal string equal of constant value
                {
                    return false;
                }
            }
        }
        return field.Mandatory;
    }

    /// <summary>
    /// Hidden fields always count as filled. Search fields fail only when mandatory, empty and
    /// offering more than one lookup choice; drop-downs never fail; other mandatory fields fail
    /// when empty.
    /// </summary>
    private bool MandatoryFieldIsFilled(FieldDefinition field)
    {
        if (!FieldIsVisible(field))
        {
            return true;
        }
        List<string[]> condensedList = new List<string[]>();
        string primaryFieldCodeValue = PrimaryFieldCodeValue(field.FieldName);
        // The lookup list is only used for search fields, where a list with at most one entry lets
        // an empty mandatory field pass.
        DataStructure.GetLookupValues(condensedList, field.FieldName, primaryFieldCodeValue, out bool containNoneV1Values, GetReferenceValues(field.FieldName));
        bool isMandatory = IsMandatory(field);
        bool isRelated = DataStructure.IsRelatedField(field.FieldName); // isRelated denotes that this field is a related field in which the user may occationally leave an empty field

        bool containData = FieldContainData(field.FieldName);
        bool extendedList = condensedList.Count() > 1;

		// The drop-down check uses the type from DataStructure.GetFieldType, while the search
		// check uses the FieldDefinition's own FieldType.
		int fieldType = DataStructure.GetFieldType(field.FieldName);
		if (field.FieldType == DataStructure.FieldTypeSearch) // Search
        {
            if (!containData && isMandatory)
            {
                // Example: a mandatory, empty search field with a single lookup entry falls
                // through to the final return and counts as filled.
                if(extendedList)
                    return false; // Mandatory field is not filled
            }
            else
            {
                return true; // Mandatory field is filled or ""-values' does exist
            }
        }
        else if (fieldType != DataStructure.FieldTypeDropDown && isMandatory && !FieldContainData(field.FieldName))
        {
            return false; // Mandatory field is not filled
        }
        return true; // Mandatory field is filled
    }

    /// <summary>
    /// Stops at the first field that fails; a registration type with no page fields passes.
    /// </summary>
    public bool MandatoryFieldsAreFilled()
    {
        IList<FieldDefinition> pageFields = DataStructure.GetPageFields(this.RegistrationType);
        if (pageFields != null)
        {
            foreach (FieldDefinition field in pageFields)
            {
                // MandatoryFieldIsFilled runs before the exclusion check, so its visibility side
                // effects happen even for excluded fields.
                if (!MandatoryFieldIsFilled(field) && !IsFieldExcludedFromValidation(field))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private bool IsFieldExcludedFromValidation(FieldDefinition field)
    {
        // A settlement with PreApprovalStatus 0 skips the pre-approval amount when pre-approval is
        // disabled or optional.
        if (IsSettlement && field.FieldName == DataStructure.FieldSettlementPreApprovalAmount && PreApprovalStatus == 0)
        {
            // If no preapproval is selected, make sure the preapproval amount-field will check in general
            if (DataStructure.PreApprovalEnabled == DataStructure.PreApprovalEnabledEnum.Disabled || DataStructure.PreApprovalEnabled == DataStructure.PreApprovalEnabledEnum.Optional)
            {
                return true;
            }
        }
        // Payment type is skipped on allocation lines of receipts.
        if (IsAllocation && field.FieldName == DataStructure.FieldNamePaymentType && IsExpense)
        {
            // A merchant can be settled with payment type on spererated allocations ! So if this payment type is not enabled we dont need to filled it in
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only receipts are checked, and only a message type of 1 for the expense type with an empty
    /// image list counts as missing.
    /// </summary>
    public bool MandatoryExpenseAttachmentMissing()
	{
        if (IsExpense)
        {
			int attachmenExpectationMessageType = DataStructure.GetExpenseAttachmentExpectationMessageType(this.ExpenseType, DataStructure.FieldNameExpenseType);
			if (imageList.Any() == false && attachmenExpectationMessageType == 1) // We only look for first priority. The rest is an alert.
			{
				return true; // We found a mandatory attachment missing.
			}
		}
		return false; // All ok !
	}

    public bool MandatoryMileageAttachmentMissing()
    {
		if (this.IsMileage)
		{
			// Mileage looks the expectation up from the vehicle field's value and tests
			// HaveAttachments rather than the image list.
			int attachmenExpectationMessageType = DataStructure.GetMileageAttachmentExpectationMessageType(this.GetFieldValue(DataStructure.FieldNameVehicle), DataStructure.FieldNameVehicle);
			if (this.HaveAttachments == false && attachmenExpectationMessageType == 1) // We only look for first priority. The rest is an alert.
			{
				return true; // We found a mandatory attachment missing.
			}
		}
		return false; // All ok !
	}


    /// <summary>
    /// True for settlements and for receipts, mileage or per diem documents linked to a settlement
    /// by a non-empty SettlementGuid.
    /// </summary>
    public bool SettlementRelatedDocument()
    {
        if (IsSettlement) return true;
        if (IsExpense || IsMileage || IsPerDiem)
        {
            if (this.SettlementGuid != Guid.Empty)
            {
                return true;
            }
        }
        return false;
    }

    // Difference between amount and sum of all allocation lines
    public double AlloctionLinesDifference()
	{
        // Returns the signed difference, lines total minus the expense amount, so a negative
        // result means the lines fall short; documents without allocations return 0.
        if(HaveAllocations) // Only relevant if there are allocations
        {
            double sumOfAllocationLineAmounts = 0;
            foreach (Expense allocationLine in allocationList)
            {
                double allocationLineAmount = DataStructure.GetDoubleValueFromString(allocationLine.Amount);
                sumOfAllocationLineAmounts += allocationLineAmount;
            }
            double amount = DataStructure.GetDoubleValueFromString(this.Amount);
            double difference = sumOfAllocationLineAmounts - amount;
            // The absolute value is only used for the tolerance test below; the returned value
            // keeps its sign.
            if (difference < 0) difference = -1 * difference; // Abs
            // Example: lines totalling 99.99995 against 100 give 0.00005, below 0.0001, so 0 is
            // returned; lines totalling 90 return -10.
            if (difference != 0.0 && difference < 0.0001) return 0; // Round rounding errors corrections 
            return sumOfAllocationLineAmounts - amount;
        }
        return 0; // No allocations to count (no difference !)
    }

    /// <summary>
    /// Same calculation over a caller-supplied list, though HaveAllocations still refers to this
    /// expense's own allocations.
    /// </summary>
    public double AlloctionLinesDifference(IList<Expense> allocationListTemp)
    {
        if (HaveAllocations) // Only relevant if there are allocations
        {
            double sumOfAllocationLineAmounts = 0;
            foreach (Expense allocationLine in allocationListTemp)
            {
                double allocationLineAmount = DataStructure.GetDoubleValueFromString(allocationLine.Amount);
                sumOfAllocationLineAmounts += allocationLineAmount;
            }
            double amount = DataStructure.GetDoubleValueFromString(this.Amount);
            double difference = sumOfAllocationLineAmounts - amount;
            if (difference < 0) difference = -1 * difference; // Abs
            // For refund allocations, lines that add up to more than the main amount beyond the
            // tolerance are also reported as zero. Refund amounts are negative, so that is a sum
            // below the amount. A difference below the tolerance is still returned as it is in
            // that case.
            if (difference != 0.0 && ((difference < 0.0001 && !AllocationDefinition.IsRefundAllocations) || (AllocationDefinition.IsRefundAllocations && amount - sumOfAllocationLineAmounts > 0.0001))) 
                return 0; // Round rounding errors corrections (paying allocations are also allowed to be larger than the main ammount)
            // Outside the zero cases the signed difference is returned, as in the overload above.
            return sumOfAllocationLineAmounts - amount;
        }
        return 0; // No allocations to count (no difference !)
    }

    /// <summary>
    /// Checks the expense's own allocation list.
    /// </summary>
    public bool AllocationLineHaveWrongOperationalSign()// When treated by the AP module, the operational sign of the total line is controlled and no longer used in the allocations, hence:
    {
        return this.AllocationLineHaveWrongOperationalSign(allocationList);
    }

    /// <summary>
    /// Marks every line whose sign differs from the parent's and keeps checking the rest; zero
    /// amounts pass either way. Lines with the right sign keep any earlier HaveSubmitError value.
    /// </summary>
    public bool AllocationLineHaveWrongOperationalSign(IList <Expense> allocationListTemp) // When treated by the AP module, the operational sign of the total line is controlled and no longer used in the allocations, hence:
    {
        int count = allocationListTemp.Count;
        bool haveErrorInSign = false;
        for (int i = 0; i < count; i++)
        {
            double amount = DataStructure.GetDoubleValueFromString(allocationListTemp[i].Amount);
            if (!IsNegativeAmount && amount < 0 || IsNegativeAmount && amount > 0)
            {
                allocationListTemp[i].HaveSubmitError = (int)DataStructure.SubmitErrors.AllocationSignError;
                haveErrorInSign = true;
            }          
        }
        return haveErrorInSign;
    }


    /// <summary>
    /// Checks every line instead of stopping early, so every failing line carries the mandatory
    /// field error for display.
    /// </summary>
    public bool MandatoryFieldsOnAllocationsAreFilled()
    {
        int count = allocationList.Count;
        bool mandatoryFieldsAreFilled = true;
        for (int i = 0; i < count; i++)
        {
            if  (!allocationList[i].MandatoryFieldsAreFilled())
            {
                allocationList[i].HaveSubmitError = (int)DataStructure.SubmitErrors.MandatoryFieldError;
                // We also need to update the error status in the allocation defintion list (if it is set)
                if (AllocationDefinition.Allocations != null && i < AllocationDefinition.Allocations.Count)
                {
                    // Allocations in AllocationDefinition are matched by position, so the mark is
                    // copied only when an entry exists at the same index.
                    AllocationDefinition.Allocations[i].HaveSubmitError = (int)DataStructure.SubmitErrors.MandatoryFieldError;
				}
				mandatoryFieldsAreFilled = false;
            }
        }
        return mandatoryFieldsAreFilled;
    }

    /// <summary>
    /// Each failing per diem detail is marked with its own error value; all details are checked
    /// before returning.
    /// </summary>
    public bool MandatoryFieldsOnPerDiemDetailAreFilled()
    {
        int count = detailList.Count;
        bool mandatoryFieldsAreFilled = true;
        for (int i = 0; i < count; i++)
        {
            if (!detailList[i].MandatoryFieldsAreFilled())
            {
                detailList[i].HaveSubmitError = (int)DataStructure.SubmitErrors.PerDiemDetailMandatoryFieldError;
                mandatoryFieldsAreFilled = false;
            }
        }
        return mandatoryFieldsAreFilled;
    }

    /// <summary>
    /// A null or empty attendee list passes; otherwise every attendee needs a non-empty name.
    /// </summary>
    public bool AttendeeNamesAreFilled()
    {
        if (attendeeList != null && attendeeList.Any())
        {
            foreach (var attendee in attendeeList)
            {
                if (string.IsNullOrEmpty(attendee.Name))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// With searchAllDocumentTypes set, the receipt, mileage, settlement and per diem lists are
    /// searched in that order and the first case-insensitive match wins; otherwise only this
    /// registration type's fields are searched. No match gives the default maximum.
    /// </summary>
    public int GetMaxDecimalPlaces(string fieldName, bool searchAllDocumentTypes = false)
    {
        if (searchAllDocumentTypes)
        {
            var field = DataStructure.expensePageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
            if (field != null)
                return field.DecimalPlacesMaximum();

			field = DataStructure.mileagePageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesMaximum();

			field = DataStructure.settlementPageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesMaximum();

			field = DataStructure.perDiemPageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesMaximum();
		}
        else
        {
            IList<FieldDefinition> pageFields = DataStructure.GetPageFields(this.RegistrationType);
            if (pageFields != null)
            {
                foreach (FieldDefinition field in pageFields)
                {
                    if (field.FieldName.ToUpper() == fieldName.ToUpper())
                    {
                        return field.DecimalPlacesMaximum();
                    }
                }
            }
        }
        return DataStructure.DecimalPlacesDefaultMaximum;
    }

    /// <summary>
    /// Booleans are written as "1" for true and "0" for false.
    /// </summary>
    public string FormatBooleanValue(bool boolValue)
    {
        if (!boolValue) 
            return "0";
        return "1";
    }

    /// <summary>
    /// Parses with DataStructure.GetDoubleFromString and does not pass the search-all-types flag
    /// on.
    /// </summary>
    public string FormatDecimalValue(string fieldName, string valueStr, bool formatAsAmount, bool returnEmptyIfZero = true)
    {
        double value = DataStructure.GetDoubleFromString(valueStr);
        return FormatDoubleValue(fieldName, value, formatAsAmount, returnEmptyIfZero);
    }

    /// <summary>
    /// Parses with DataStructure.GetDoubleValueFromString and can search every document type's
    /// fields for the decimal settings.
    /// </summary>
    public string FormatAmountValue(string fieldName, string valueStr, bool formatAsAmount = true, bool returnEmptyIfZero = true, bool searchAllDocumentPageLists = false)
    {
        double value = DataStructure.GetDoubleValueFromString(valueStr);
        return FormatDoubleValue(fieldName, value, formatAsAmount, returnEmptyIfZero, searchAllDocumentPageLists);
    }

    /// <summary>
    /// Builds a custom format: thousands grouping for amounts of 1000 or more, then a decimal
    /// point, then one "0" for each position up to the larger of the field minimum and the value's
    /// own decimal count, capped by the field maximum.
    /// </summary>
    public string FormatDoubleValue(string fieldName, double value, bool formatAsAmount = true, bool returnEmptyIfZero = true, bool searchAllDocumentPageLists = false)
    {
        // The Amount field of an allocation line uses DataStructure.DecimalPlacesAllocationMaximum
        // as its cap instead of the field's configured maximum.
        bool fourDecimalPlaces = IsAllocation && fieldName == DataStructure.FieldNameAmount;
		if (value == 0 && returnEmptyIfZero)
            return string.Empty;

        string formatStr = formatAsAmount && value >= 1000 ? "0,0" : "0";
        int numsOfTotalDecimals = DataStructure.GetNumberOfDecimals(value);
        // Fields allowing no decimals are formatted as whole numbers with the local culture rather
        // than the number culture used below.
        if (GetMaxDecimalPlaces(fieldName, searchAllDocumentPageLists) == 0 && GetMinDecimalPlaces(fieldName, searchAllDocumentPageLists) == 0)
        {
			return value.ToString("0", App.AppLocalCultureInfo);
        }

        bool haveDecimalPoint = true;
        int numberOfDecimalPlacesMinimum = Math.Max(GetMinDecimalPlaces(fieldName, searchAllDocumentPageLists), numsOfTotalDecimals);
        // Example: 1234.5 as an amount with maximum 2 and minimum 2 builds "0,0.00" and prints
        // 1,234.50 in the number culture.
        for (int i = fourDecimalPlaces ? DataStructure.DecimalPlacesAllocationMaximum : GetMaxDecimalPlaces(fieldName, searchAllDocumentPageLists); i > 0; i--)
        {
            if (haveDecimalPoint)
            {
                haveDecimalPoint = false;
                formatStr += ".";
            }
            if(i <= numberOfDecimalPlacesMinimum) // Decimal places zeros must be shown up to minimum and also including actual decimalplaces
            {
                formatStr += "0";
            }
        }
		return value.ToString(formatStr, App.AppNumberCultureInfo);
    }

	/// <summary>
	/// Mirrors GetMaxDecimalPlaces for the minimum, with the same search order and case-insensitive
	/// matching, falling back to the default minimum.
	/// </summary>
	public int GetMinDecimalPlaces(string fieldName, bool searchAllDocumentTypes = false)
	{
		if (searchAllDocumentTypes)
		{
			var field = DataStructure.expensePageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesesMinimum();

			field = DataStructure.mileagePageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesesMinimum();

			field = DataStructure.settlementPageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesesMinimum();

			field = DataStructure.perDiemPageFields.Find(x => x.FieldName.ToUpper() == fieldName.ToUpper());
			if (field != null)
				return field.DecimalPlacesesMinimum();
		}
		else
		{
			IList<FieldDefinition> pageFields = DataStructure.GetPageFields(this.RegistrationType);
			if (pageFields != null)
			{
				foreach (FieldDefinition field in pageFields)
				{
					if (field.FieldName.ToUpper() == fieldName.ToUpper())
					{
						return field.DecimalPlacesesMinimum();
					}
				}
			}
		}
		return DataStructure.DecimalPlacesDefaultMinimum;
	}

    /// <summary>
    /// Allocation lines are never sent on their own; they are only marked Offline. Other documents
    /// are sent according to ExpenseStatus once an access token is available.
    /// </summary>
    public async Task SendExpenseAsync()
    {
        if (IsAllocation) // Allocation lines do not need to be sent separatly
        {
            ExpenseStatus = (int)DataStructure.ExpenseStatus.Offline;
            return;
        }
        string token = await DataStructure.GetAccessToken();
        if (!string.IsNullOrEmpty(token))
        {
            // The sync-pending counter is reset before sending because this call is the sync
            // itself.
            this.DocumentNeedToFinishSyncWithOnline = 0; // This value is ok, since we actually are about to download all (since we are about to sync)

            // The status checks are separate ifs that each read ExpenseStatus again, so a status
            // changed by an earlier send can start a later block in the same call; every send is
            // followed by a local save.
            if (ExpenseStatus == (int)DataStructure.ExpenseStatus.Settled && IsSettlement) // Settle settlement
            {
                DocumentCompleted = true;
                await SendDocumentEntirely(token, false);
                await SaveLocalAsync();
            }

            if (ExpenseStatus == (int)DataStructure.ExpenseStatus.DeletePending || ExpenseStatus == (int)DataStructure.ExpenseStatus.Canceling) // Cancel settlement
            {
                await SendDeleteExpense(token);
                await SaveLocalAsync();
            }
            if (ExpenseStatus == (int)DataStructure.ExpenseStatus.SetAsCompleted) // Reconcile outstanding payment
            {
                await SendRecocileExpense(token);
                await SaveLocalAsync();
            }
            if (ExpenseStatus == (int)DataStructure.ExpenseStatus.Created) // Create update on settlement
            {
                await SendDocumentEntirely(token, false);
                await SaveLocalAsync();
            }
        }
		else if (DataStructure.lastAccessTokenError.ToLower() == DataStructure.ClientCredentialsError.ToLower())
        {
            // Receipt disabled
            ExpenseStatus = (int)DataStructure.ExpenseStatus.ActiveDirectoryError;
            // Without a token, only a client credentials error (compared case-insensitively)
            // changes the document, marking it with the Active Directory error status and saving
            // it.
            await SaveLocalAsync(); // Make sure to store the status !
        }
    }

    /// <summary>
    /// Returns the Message attribute of a root element named Error, and an empty string for any
    /// other root or text that is not XML.
    /// </summary>
    private string IsErrorResponse(string responseXml)
    {
        try
        {
            XElement xmlRoot = XElement.Parse(responseXml);
            var xmlRootName = xmlRoot.Name;
            if (xmlRootName != null && xmlRootName.LocalName == "Error")
            {
                // The explicit string cast gives null, not an empty string, when an Error element
                // has no Message attribute.
                return (string)xmlRoot.Attribute("Message");
            }
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion
}
