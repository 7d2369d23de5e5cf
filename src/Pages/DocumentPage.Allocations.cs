/*
 * Manages the allocation, settlement, pre-approval, quick-image, merge and upload behaviour of the
 * document page. OnAppearing is the hub: on the first appearance it records where the allocation
 * and settlement controls sit, adds the detail-lines toggle, fills defaults and starts the
 * quick-image, OCR, settlement and merge flows. The allocation helpers share
 * allocationInitVisibilityState, which keeps each field's visibility from before the detail lines
 * were collapsed so it can be restored later. The quick-image helpers share the
 * finishReadingQuickImageList flag: one method sets it and another polls it.
 * AddDocumentToUploadQueud moves the expense into a new status group and starts an upload without
 * waiting for it to finish.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;
using ExifLib;
using CommunityToolkit.Mvvm.Messaging;
namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
	#region PreApprove Control

	/// <summary>
	/// Shows the pre-approval state of a settlement. Pending and Approved lock the amount field,
	/// Rejected unlocks it for editing, and Unknown only hides the amount and leaves the status
	/// element as it is.
	/// </summary>
	private async void SettlementPreApprovalUpdateStatus()
	{
		// The amount field is the control every branch changes, so nothing happens when it has not
		// been created.
		if (settlementPreApprovalAmount == null)
			return;
		switch (DocumentExpense.PreApprovalStatus)
		{
			case Expense.PreApprovalStatusEnum.Pending:
				settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PendingPreApproval_Text;
				settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
                settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile("warning.png");
                settlementPreApprovalAmount.IsVisible = true;
				settlementPreApprovalAmount.IsEnabled = false;
				break;
			case Expense.PreApprovalStatusEnum.Approved:
				settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PreApprovalApproved_Text;
                settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
                settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile("approved_item.png");
                settlementPreApprovalAmount.IsVisible = true;
				settlementPreApprovalAmount.IsEnabled = false;
				break;
			case Expense.PreApprovalStatusEnum.Rejected:
				settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PreApprovalRejected_Text;
                settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
                settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile("rejected_item.png");
                settlementPreApprovalAmount.IsVisible = true;
                settlementPreApprovalAmount.IsEnabled = true;
				break;
			case Expense.PreApprovalStatusEnum.Unknown:
				settlementPreApprovalAmount.IsVisible = false;
				break;
		}
    }

	/// <summary>
	/// Sets the initial pre-approval status of a new settlement from the configured mode. Disabled
	/// resets the status and leaves the controls alone, Mandatory makes the amount required, and
	/// Optional lets the user choose.
	/// </summary>
	private async Task SettlementPreApprovalStartup()
	{
        switch (DataStructure.PreApprovalEnabled)
        {
			case DataStructure.PreApprovalEnabledEnum.Disabled:
				DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Unknown;
				break;
			case DataStructure.PreApprovalEnabledEnum.Mandatory:
				DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Pending;
                settlementPreApprovalAmount.IsMandatory = true;
				settlementPreApprovalAmount.IsVisible = true;
				break;
			case DataStructure.PreApprovalEnabledEnum.Optional:
				// Yes makes the settlement pending with a required amount; No sets Unknown and
				// hides the amount.
				bool needApprove = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_NeedPreapprovalQuestion_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
				DocumentExpense.PreApprovalStatus = needApprove ? Expense.PreApprovalStatusEnum.Pending : Expense.PreApprovalStatusEnum.Unknown;
				settlementPreApprovalAmount.IsVisible = needApprove;
				settlementPreApprovalAmount.IsMandatory = needApprove;
				break;
		}
    }

	#endregion


	/// <summary>
	/// Asks whether the document should go into a settlement and returns the answer. On yes, the
	/// selection control is also activated when it exists.
	/// </summary>
	private async Task<bool> AddDocumentToSettlement()
	{
		bool addToSettlement = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_YouMustUseSettlement_Message, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
		if (addToSettlement && settlementSelectControl != null)
		{
			settlementSelectControl.ActivateControl(false);
		}
		return addToSettlement;
	}

    /// <summary>
    /// Polls up to 10 times, 200 ms apart, so it waits at most about 2 seconds for
    /// SetQuickImageActionButtonVisibility to raise finishReadingQuickImageList. It returns the
    /// flag as it stands after that, which may still be false.
    /// </summary>
    private async Task<bool> FinishedReadingQuickImageList()
    {
        for (int loopCounter = 0; !finishReadingQuickImageList && loopCounter < 10; loopCounter++)
        {
            await Task.Delay(200);
        }
        return finishReadingQuickImageList;
    }

    /// <summary>
    /// Marks the incoming file as selected in the quick-image list and inserts its stored data
    /// through the OCR path. If the list has not finished loading in time, it is built here first.
    /// </summary>
    private async Task QuickImageAsSelected()
	{
        if (quickImageHandler != null)
		{
            if (!await FinishedReadingQuickImageList())
            {
                await quickImageHandler.CreateQuickImageFileList(false, false, false);
            }
			quickImageHandler.SetFileSelection(IncomingFilename,true);
			QuickImageDescription selectedQuickImage = await quickImageHandler.GetQuickImageData(IncomingFilename);
			if (selectedQuickImage != null)
			{
				await OCRInsertQuickImageData(selectedQuickImage);
			}
		}
	}
    /// <summary>
    /// Sends the only attachment to OCR, and only when there is exactly one. Any exception from
    /// reading the image list is swallowed, so OCR is skipped without an error.
    /// </summary>
    private async void SendAttachmentToOcr()
	{
		if (NumberOfAttachments != 1)
				return;
		try
		{
			var attachmentName = DocumentExpense.imageList[0];
			if (!string.IsNullOrEmpty(attachmentName))
				OCRScan(attachmentName);
		}
		catch 
		{ }

    }

    /// <summary>
    /// Places the allocation and settlement selectors. With allocations they go straight after the
    /// date/payment field, for example index 4 gives allocation 5 and settlement 6. Without
    /// allocations, the names in the else branch refer to the fields recorded by
    /// StartIndexForAllocationAndSettlementControl, so the original positions come back. Each
    /// Remove/Insert shifts the later children, so the order of the two moves decides where the
    /// controls end up.
    /// </summary>
    private void MoveAllocationAndSettlementControl()
	{
        if (DocumentExpense.HaveAllocations)
		{
            int allocationIndex = documentDatePaymentTypeIndex + 1;
            int settlementIndex = documentDatePaymentTypeIndex + 2;
            if (allocationSelectControl != null && fieldStack.Children.Contains(allocationSelectControl))
			{
				if (fieldStack.Children.IndexOf(allocationSelectControl) != allocationIndex)
				{
                    fieldStack.Children.Remove(allocationSelectControl);
                    fieldStack.Children.Insert(allocationIndex, allocationSelectControl);
				}
            }
            if (settlementSelectControl != null && fieldStack.Children.Contains(settlementSelectControl))
            {
                if (fieldStack.Children.IndexOf(settlementSelectControl) != settlementIndex)
                {
                    fieldStack.Children.Remove(settlementSelectControl);
                    fieldStack.Children.Insert(settlementIndex, settlementSelectControl);
                }
            }
        }
		else
		{
            if (settlementSelectControl != null && fieldStack.Children.Contains(settlementSelectControl))
            {
                if (fieldStack.Children.IndexOf(settlementSelectControl) != settlementIndex)
                {
                    fieldStack.Children.Remove(settlementSelectControl);
                    fieldStack.Children.Insert(settlementIndex, settlementSelectControl);
                }
            }
			if (allocationSelectControl != null && fieldStack.Children.Contains(allocationSelectControl))
			{
				if (fieldStack.Children.IndexOf(allocationSelectControl) != allocationIndex)
				{
					fieldStack.Children.Remove(allocationSelectControl);
					fieldStack.Children.Insert(allocationIndex, allocationSelectControl);
				}
			}
		}
	}

	/// <summary>
	/// Scans fieldStack once and records the indexes of the allocation selector, the settlement
	/// selector and the date/payment field. When several of these field names are present, the last
	/// one found wins. OnAppearing calls this before the toggle is added, so the recorded indexes
	/// describe the original layout.
	/// </summary>
	private void StartIndexForAllocationAndSettlementControl()
	{
        allocationIndex = 0;
        settlementIndex = 0;
        documentDatePaymentTypeIndex = 0;
        int counter = 0;
		foreach(var view in fieldStack.Children)
		{
			if (view is AllocationSelectControl)
				allocationIndex = counter;
            if (view is SettlementSelectControl)
                settlementIndex = counter;
			var page = view as DocumentPageElement;
			if (page != null)
			{
				if (page.FieldName == "DOCUMENT DATE" || page.FieldName == "PAYMENT TYPE" || page.FieldName == "CASH/PRIVATE CARD")
				documentDatePaymentTypeIndex = counter;
            }
			counter++;
        }
    }

	/// <summary>
	/// Returns true for the fields that are hidden while the allocation detail lines are collapsed.
	/// The selectors, date, payment, amount, attachments, information elements and the toggle
	/// itself always stay visible.
	/// </summary>
	private bool IsDisabledAllocationField(IView control)
	{
		if (control is AllocationSelectControl)
			return false;
        if (control is SettlementSelectControl)
            return false;
        if (control is DocumentPageElement && (control as DocumentPageElement).FieldName == "DOCUMENT DATE")
            return false;
        if (control is DocumentPageElement && (control as DocumentPageElement).FieldName == "PAYMENT TYPE")
            return false;
        if (control is DocumentPageElement && (control as DocumentPageElement).FieldName == "CASH/PRIVATE CARD")
            return false;
        if (control is DocumentPageElement && (control as DocumentPageElement).FieldName == "AMOUNT")
            return false;
        if (control is AttachmentsControl)
			return false;
        if (control is InformationFieldElement)
            return false;
        if (control is ToggleDetailLines)
            return false;
        return true;
    }
	/// <summary>
	/// Recomputes the toggle's mandatory mark while the detail lines are collapsed. It uses the
	/// visibility saved before hiding, because the live IsVisible of those fields is false at that
	/// point.
	/// </summary>
	private void UpdateMandatoryForAllocationControl()
	{
		if (toggleDetailLines.FieldsVisible)
			return;
		bool mandatoryMarkIsVisible = false;
		foreach (IView control in fieldStack.Children)
		{
			if (IsDisabledAllocationField(control))
			{
				View uiControl = control as View;
				if (control is DocumentPageElement && uiControl != null && allocationInitVisibilityState.ContainsKey(uiControl.Id))
				{
                    bool visibleButHidden = allocationInitVisibilityState[uiControl.Id];
					// A hidden field counts only if it was visible before collapsing, is mandatory
					// and has no value yet.
					if (visibleButHidden && (control as DocumentPageElement).IsMandatory && !(control as DocumentPageElement).IsAssigned)
						mandatoryMarkIsVisible = true;
                }
			}
		}
		toggleDetailLines.UpdateMandatoryMark(mandatoryMarkIsVisible); 
    }

	/// <summary>
	/// Reports a control as visible if either its saved pre-collapse state or its current IsVisible
	/// is true. If reading them throws, it falls back to the saved state, or false when there is
	/// none.
	/// </summary>
	private bool IsControlVisible(View control)
	{
		bool visTemp = false;
		try
		{
			if (allocationInitVisibilityState != null && allocationInitVisibilityState.ContainsKey(control.Id))
				visTemp = allocationInitVisibilityState[control.Id];
            return visTemp || control.IsVisible;
		}
		catch 
		{ }
        return visTemp;
    }

	/// <summary>
	/// Switches the allocation detail fields between collapsed and expanded. For an expense with
	/// allocations it collapses when the fields are showing and restores them otherwise. For any
	/// other document it restores the saved visibility and hides the toggle.
	/// </summary>
	private void ToggleDetailLinesForAllocations()
	{
		if (DocumentExpense.IsExpense && DocumentExpense.HaveAllocations)
		{
            if (!toggleDetailLines.FieldsVisible)
            {
                // The saved state is rebuilt on every collapse, so later restores use the
                // visibility the fields had at that moment.
                allocationInitVisibilityState.Clear();
                bool mandatoryMarkIsVisible = false;
				foreach (IView control in fieldStack.Children)
				{
					if (control is View uiControl && IsDisabledAllocationField(control))
					{
						// The value is read before the field is hidden, so the mandatory check
						// below sees the original visibility.
						bool visibleButHidden = uiControl.IsVisible;
                        allocationInitVisibilityState.Add(uiControl.Id, uiControl.IsVisible);
                        uiControl.IsVisible = false;
						if (control is DocumentPageElement)
						{
                            if (visibleButHidden && (control as DocumentPageElement).IsMandatory && !(control as DocumentPageElement).IsAssigned)
                                mandatoryMarkIsVisible = true;
                        }
                    }
				}
				toggleDetailLines.UpdateMandatoryMark(mandatoryMarkIsVisible);
            }
            else
            {
				foreach (IView control in fieldStack.Children)
				{
					if (control is View uiControl && IsDisabledAllocationField(control) && allocationInitVisibilityState.ContainsKey(uiControl.Id))
					{
						// Each field is restored to its saved visibility rather than forced
						// visible, so fields that were hidden for other reasons stay hidden.
						uiControl.IsVisible = allocationInitVisibilityState[uiControl.Id];
						if (control is DocumentPageElement)
							(control as DocumentPageElement).UpdateField();
                    }
				}
                toggleDetailLines.UpdateMandatoryMark(false);
                // Runs after restoring so the document's own visibility rules win over the saved
                // values.
                UpdateVisibilityForDocumentFields();
			}
			return;
        }
		foreach (IView control in fieldStack.Children)
		{
			if (control is View uiControl && IsDisabledAllocationField(control) && allocationInitVisibilityState.ContainsKey(uiControl.Id))
			{
				uiControl.IsVisible = allocationInitVisibilityState[uiControl.Id];
            }
		}
        toggleDetailLines.UpdateMandatoryMark(false);
        toggleDetailLines.IsVisible = false;
    }

	/// <summary>
	/// Tax amount fields are skipped when master line values are copied to the document.
	/// </summary>
	private bool IsTaxAmountField(string fieldName)
	{
		return ( fieldName == "TAX AMOUNT" || fieldName == "HST/GST AMOUNT" || fieldName == "PST AMOUNT" || fieldName == "VAT AMOUNT");
    }

	/// <summary>
	/// Copies values from the first allocation line into document fields that are still empty, so
	/// the collapsed header shows the master line's data. Fields that already hold a value are
	/// kept.
	/// </summary>
	private void SetMasterAllocationLineValuesToExpense()
	{
		if (DocumentExpense.IsExpense && DocumentExpense.HaveAllocations)
		{
			var masterExp = DocumentExpense.allocationList[0];
            var expFiledDisplay = GetElementField("EXPENSE TYPE");
            // The expense type is filled first and only when it is empty, before the loop over the
            // other fields.
            if (expFiledDisplay != null && string.IsNullOrEmpty(expFiledDisplay.Value))
            {
				SetFieldValue("EXPENSE TYPE", masterExp.ExpenseType, false, true);
            }
            foreach (IView control in fieldStack.Children)
            {
				try
				{
					if (IsDisabledAllocationField(control) && control is DocumentPageElement)
					{
						var fieldName = (control as DocumentPageElement).FieldName;
						var value = (control as DocumentPageElement).Value;
						if (fieldName == "ATTENDEES")
						{
							// Attendees are copied as a whole, and only when the document has
							// none, so existing attendees are never mixed with the master line's.
							if (!DocumentExpense.attendeeList.Any())
							{
								foreach (AttendeeDetail item in masterExp.attendeeList)
								{
									DocumentExpense.attendeeList.Add(item);
								}
                                (control as DocumentPageElement).UpdateField();
                            }
						}
						else
						{
							if (string.IsNullOrEmpty(value) && !IsTaxAmountField(fieldName))
							{
								SetFieldValue(fieldName, masterExp.GetFieldValue(fieldName), false, true);
							}
						}
					}
                }
				catch (System.Exception  ) 
				{ }
            }
        }
    }

	/// <summary>
	/// Refreshes the allocation layout in a set order: copy master values, show the toggle only
	/// when allocations exist, place the selectors, then either toggle or refresh the mark. The
	/// earlier visibility is read before the toggle's IsVisible is reassigned, so the first time
	/// the toggle appears the view always collapses.
	/// </summary>
	public void UpdateAllocationView(bool toggleView = false)
	{
		bool detailLinesWasInvisible = !toggleDetailLines.IsVisible;
		SetMasterAllocationLineValuesToExpense();
        toggleDetailLines.IsVisible = DocumentExpense.HaveAllocations;
        MoveAllocationAndSettlementControl();
        if (toggleView ||  detailLinesWasInvisible)
            ToggleDetailLinesForAllocations();   // toggle always when created
		else
            UpdateMandatoryForAllocationControl();
    }
	/// <summary>
	/// Sets the selected settlement on the selector and then redraws it so the description matches
	/// the new value.
	/// </summary>
	public void SetSettlementControlDescription(Guid settlementGuid)
	{
		settlementSelectControl.SetControlValue(settlementGuid);
		settlementSelectControl.UpdateField();
    }

	/// <summary>
	/// Sets the expense status to 10 and saves it locally, then moves it out of the group of its
	/// previous status and starts an upload. The old status is captured before it is overwritten
	/// because the group move needs it.
	/// </summary>
	private async Task DeleteExpense(Expense expense)
	{
		int expenseStatusBefore = expense.ExpenseStatus;
		expense.ExpenseStatus = 10;
		await expense.SaveLocalAsync();
		await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
        await App.ExpensesFolder.UploadExpensesAsync();
    }

	/// <summary>
	/// Merges MergeExpense into this document; it runs only for a bank transaction that has a merge
	/// candidate. When the merge succeeds, fields, attachments and the allocation definition are
	/// refreshed, and the allocation layout is rebuilt if there are allocations.
	/// </summary>
	private async Task MergeExpenseIntoThis()
	{
		if (!(DocumentExpense.BankTransaction && MergeExpense != null))
			return;
		if (await App.ExpensesFolder.MergeExpenses(MergeExpense, DocumentExpense,this))
		{
            UpdateFields(true);
            UpdateAttachmentsInList(true);
            SetAllocationDefinition();
            UpdateAllocationField();
			if (DocumentExpense.HaveAllocations)
			{
				toggleDetailLines.IsVisible = true;
				MoveAllocationAndSettlementControl();
                ToggleDetailLinesForAllocations();
            }
        }
    }
	/// <summary>
	/// Looks for a matching open expense and asks the user whether to merge. True means the page
	/// handled it by navigating, merging or clearing the match. False means no match was found, the
	/// user chose to submit separately or declined when saving, and the caller goes on as usual.
	/// </summary>
	private async Task<bool> AskToMergeIfDuplicateExists(bool submittingNewDocument, bool belongsToSettlement = false)
	{
		if (DocumentExpense.IsExpense && MergeExpense == null)
		{
			MergeExpense = App.ExpensesFolder.FindMatchingOpenExpense(DocumentExpense, !DocumentExpense.BankTransaction);
			if (MergeExpense != null)
			{
				if (submittingNewDocument)     // Select to user, two options: Select to cancel and merge new. Or submit seperatly
				{
					var action1 = DalrodexResources.MergeExpense_ActionMergeExpenses_Title;
					var action2 = DalrodexResources.MergeExpense_ActionSubmitSeperately_Title;
					List<string> actions = new List<string>() { action1, action2 };
					string result = await DisplayActionSheet(DalrodexResources.MergeExpense_MergeExpensesWhenSubmitting_Confirm, DalrodexResources.MessageConfirm_Cancel, null, actions.ToArray());
					// Merging when submitting flags and saves this document, then opens the
					// matching document with this one as its merge source and closes this page.
					if (result == action1)
					{
						if (submittingNewDocument)
						{
							DocumentExpense.NewMergingExpense = true;
							await DocumentExpense.SaveLocalAsync();
                        }
						Navigation.InsertPageBefore(new DocumentPage(MergeExpense, false, false, false, false, null) {MergeExpense = DocumentExpense}, this);
						ClosePage(false);
						return true;
					}
                    if (result == action2)
                    {
                        return false;   // It may want to submit on its own even if a matching expense exists
                    }
                    // Any other result from the action sheet, such as cancel, drops the match.
                    MergeExpense = null;    // A duplicate may exsist, but the user wants to submit anyway
					return true;        // MergeExpense will  also make sure it fails, so always return true on this line
                }
				else
				{
					// Ask if the current page will merge another document. 
					bool needToMerge = await DisplayAlert(CurrentPageTitle, submittingNewDocument ? DalrodexResources.MergeExpense_MergeExpensesWhenSubmitting_Confirm : DalrodexResources.MergeExpense_MergeExpensesWhenSaving_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
					// This branch runs only when not submitting, so the saving message is shown
					// and only belongsToSettlement decides whether the document is flagged and
					// saved before the page swap.
					if (needToMerge)
					{
						if (!DocumentExpense.BankTransaction)
						{
							// Keep current page, close it.
							// Create a new page with the old data and merge the other Document info into it.
							if ( submittingNewDocument || belongsToSettlement)
							{
								DocumentExpense.NewMergingExpense = true;
								await DocumentExpense.SaveLocalAsync();
							}
							Navigation.InsertPageBefore(new DocumentPage(MergeExpense, false, false, false, false, null) { MergeExpense = DocumentExpense }, this);
							ClosePage(false);
						}
						else
						{
							// Bank transactions can't be moved. When agreeing to merge into a bank transaction, current page expense is merged into it,
							// leaving the current page empty
							MergeExpenseIntoThis();		
						}
						// For a bank transaction the merge is started without awaiting, so true is
						// returned before it finishes.
						return true;           // Could be merging or not
					}
					else
					{
						// Remove the connection to the duplicated Document since the user didn't merge.
						MergeExpense = null;
					}
                }
            }
        }
		return false;
    }

	/// <summary>
	/// Returns true as soon as any page on the navigation stack is a TemplateListPage.
	/// </summary>
	private bool TemplateSearchPageIsInStack()
	{
        foreach (Page page in Navigation.NavigationStack)
        {
            if (page is TemplateListPage)
                return true;
        }
        return false;
    }

	/// <summary>
	/// Runs on every appearance, but most steps are gated by firstStartup, which is cleared at the
	/// end. Several calls here are started without awaiting, so their work can finish after this
	/// method returns.
	/// </summary>
	protected override void OnAppearing()
	{
        // Disables the back button while the page is shown; OnDisappearing enables it again.
        WeakReferenceMessenger.Default.Send(new MessageContainer(false, string.Empty), "BackButtonStatus");
		base.OnAppearing();
		if (documentPageContent.IsProgressing)
		{
			documentPageContent.IsProgressing = false;
		}

        // Indexes are recorded before the toggle is appended, so the toggle at the end of the
        // stack does not change them.
        if (firstStartup && DocumentExpense.IsExpense)
        {
            StartIndexForAllocationAndSettlementControl();
            fieldStack.Children.Add(toggleDetailLines);
            if (DocumentExpense.HaveAllocations)
            {
                toggleDetailLines.IsVisible = true;
                MoveAllocationAndSettlementControl();
                ToggleDetailLinesForAllocations();
            }
        }

        // On the first run fields are filled without the refresh flag; later appearances pass
        // true.
        UpdateFields( !firstStartup );    ;		// Update all fields with value or hide fields that can't be used.
        SetAllocationHaveErrorImage();
        if (DocumentExpense.Companyless)
        {
            // For company-less documents the right top-bar button is shown only when a company
            // description exists.
            pageTopBar.RightButtonIsVisible = CompanyDescription != null;
        }

        if (firstStartup)
        {
            SaveExpenseJustAddedState();
            UpdateTotalAmountForSettlementDocuments();
            SendMissingAttachmentInfoToOnline();
		}
        // Mileage recalculates the local-currency amount on every appearance; other documents only
        // on the first.
        if (firstStartup || DocumentExpense.IsMileage)
        {
            UpdateAmountLCY();
        }
        // A file arriving from outside the page is preselected as a quick image and the attachment
        // list is collapsed. It is sent to OCR only when it came from outside the app.
        if (firstStartup && IsFromIncomingFile)
		{
            QuickImageAsSelected();
            if (attachmentAndRouteControl!=null)
            {
				attachmentAndRouteControl.ExpandCollapseAttachmentList(false);
            }
			if (IncomingFileFromExternal)
			{
				SendAttachmentToOcr();
			}
        }
        // A rejected settlement keeps its starting pre-approval amount when first opened.
        if (firstStartup && DocumentExpense.IsSettlement && DocumentExpense.PreApprovalStatus==Expense.PreApprovalStatusEnum.Rejected)
        {
            SavePreApprovalAmountBefore();
        }
        if (firstStartup && DocumentExpense.IsPerDiemDetail)
		{
            accommodationTypeStart = DocumentExpense.PerDiemDetailAccommocationType;
        }
        if (DocumentExpense.IsMileage && AllowEdit)
        {
            NotifyIfNoHomeAddress();
        }

        // Each submit-error code is paired with its own no-attachment message, and the message is
        // shown only when editing is allowed and there are still no attachments.
        if (firstStartup && DocumentExpense.HaveSubmitError == 7 && AllowEdit && !DocumentExpense.HaveAttachments)
        {
            DisplayAlert(CurrentPageTitle, DalrodexResources.NoImagesAttachedToExpense_Err, DalrodexResources.Message_OK);
        }
        if (firstStartup && DocumentExpense.HaveSubmitError == 8 && AllowEdit && !DocumentExpense.HaveAttachments)
        {
            DisplayAlert(CurrentPageTitle, DalrodexResources.NoImagesAttachedToMileage_Err, DalrodexResources.Message_OK);
        }
        // A document with no fields takes the NoFieldAssigned path, and the new-document setup
        // below is skipped.
        if (firstStartup && pageFields.Any() == false)
        {
            NoFieldAssigned();
        }
        else if (firstStartup && NewDocument)
		{
            if (DocumentExpense.IsExpense && isQuickDocument == false )
			{
                AllowSelectCurrency();
                // For editable new expenses the setting chooses between flashing the quick-image
                // action and showing the cash/private dialog.
                if (DataStructure.EMVersionFrom900)
                {
                    FlashQuickImageAction();
                }
                else
				{
                    ShowCashPrivateDialog();
                }
            }
			else if (DocumentExpense.IsMileage && isQuickDocument == false && DocumentExpense.IsAllocation == false)
			{
				FlashQuickImageAction();
            }

            // Defaults and the car registration field are set for every new document; new
            // settlements also get their pre-approval startup.
            if (NewDocument) // Default setting for new or template
			{
				SetDefaultFields();
                SetCarRegistrationNumberFieldAtStartup();
                if (DocumentExpense.IsSettlement)
                {
                    SettlementPreApprovalStartup(); 
                }
            }
            if (DocumentExpense.IsAllocation && AllowFocusToAmountField && AllowEdit)
                GiveFocusToAmountField();

        }
        if (showNoRouteTemplateError)
		{
			NoRouteTemplateDefined();
		}
        if(DocumentExpense.IsErrorDocument && !AllowEdit && firstStartup)
        {
            attentionLogFieldElement.InformationFieldIsVisible = true;
        }
        if(LimitExceeded && firstStartup)
        {
            limitExceededFieldElement.InformationFieldIsVisible = true;
        }
        if(firstStartup && NewDocument == false && DocumentExpense.IsSettlement)
        {
            SettlementPreApprovalUpdateStatus();
        }
        UpdateAddressLocation(firstStartup);
        // On the first run field actions are enabled from SetDefaultFields, so here they are
        // enabled only on later appearances.
        if (!firstStartup) // First time it is called from "SetDefaultFields"
            AllowActionClickOnFields();
		if (DocumentExpense.IsPerDiem && firstStartup)
		{
			InitializePerDiemDateTimeValues();
			// Per-diem date values are initialised and then processed as a return-date change so
			// that dependent values are worked out.
			DateTimeFieldChanged("P-RETURN DATETIME");
		}
        if (AllowEdit)
            ValidateLookupValues();
        if (firstStartup)
        {
            SetPerDiemDetailsIfChanged();
            DownloadAttachmentIfNotPresent();
            SetAmountAtStartup();
        }
        if (firstStartup && OpenSettlementSelectionList)
        {
            OpenSettlementList();
        }

        // Only an editable, non-allocation expense on its first appearance is checked for merging:
        // either a merge already chosen from the menu is carried out, or the user is asked.
        if (firstStartup && AllowEdit && DocumentExpense.IsExpense && !DocumentExpense.IsAllocation)
        {
            if (MergeExpense != null)  // In case the user selects to merge the current page into another document it is alraedy set by the menu command
                MergeExpenseIntoThis();
            else
                AskToMergeIfDuplicateExists(false); // Ask user to merge
        }
        firstStartup = false;
    }
	/// <summary>
	/// Waits 500 ms before opening the settlement selector so the page can finish appearing first.
	/// </summary>
	private async Task OpenSettlementList()
	{
		if (settlementSelectControl != null)
		{
            await Task.Delay(500);
            settlementSelectControl.ActivateControl(OpenSettlementSelectionList);
        }
	}

    /// <summary>
    /// Sets finishReadingQuickImageList, which FinishedReadingQuickImageList polls. The quick-image
    /// button is shown when at least one saved image is still unselected: on the amount field for
    /// expenses and the TO field for mileage.
    /// </summary>
    private async Task SetQuickImageActionButtonVisibility(bool createFilelist = false)
	{
        // When asked to, the file list is rebuilt and the incoming file is marked selected before
        // the flag is raised.
        if (createFilelist)
        {
            await quickImageHandler.CreateQuickImageFileList(false, false, true);
            quickImageHandler.SetFileSelection(IncomingFilename,true);
        }
        finishReadingQuickImageList = true;
        bool enableQuickImageAction = quickImageHandler.quickImageSelectionList.Any(x => x.ImageSelected == false);
		DocumentPageElement field = null;
		if (DocumentExpense.IsExpense)
			field = GetElementField("AMOUNT");
		else if (DocumentExpense.IsMileage)
			field = GetElementField("TO");
        if (field != null)
		{
			field.QuickImageActionButtonVisibility(enableQuickImageAction);
		}
	}

    /// <summary>
    /// Animates the quick-image action on the amount field for expenses, or on the destination
    /// field for mileage when mileage attachments are allowed. It runs only for editable,
    /// non-template documents with saved images that did not come from an incoming file.
    /// </summary>
    private async void FlashQuickImageAction(bool showToastMessage = true)
	{
		if (AllowEdit && QuickImagesExists && !IsTemplateDocument && !IsFromIncomingFile)
		{
			DocumentPageElement field = null;
           if (DocumentExpense.IsExpense)
                    field = GetElementField("AMOUNT");
				else if (DocumentExpense.IsMileage && DataStructure.AllowMileageAttachment)
					field= toAddressField;
			if (field != null)
			{ 
				// The toast appears only for new documents and can be turned off by the caller.
				if (NewDocument && showToastMessage)
				{
                    WeakReferenceMessenger.Default.Send<MessageContainer, string>(new MessageContainer(DalrodexResources.QuickExpenseImageToast_YouHaveSavedImages_Msg), "ToastMessage");
                }
				await Task.Delay(2000);			// Wait for the page to draw and the user to see it before the animation 
				await field.AnimateQuickImageAction();
			}
		}
	}

    /// <summary>
    /// Re-enables the back button, saves the photo-saving preference only if it changed, and
    /// refreshes the document count for settlements.
    /// </summary>
    protected override void OnDisappearing()
	{
        WeakReferenceMessenger.Default.Send(new MessageContainer(true, string.Empty), "BackButtonStatus");
        base.OnDisappearing();
        if (DataStructure.AskToSaveImageInPhotos != askToSaveImageInPhotos)
        {
            DataStructure.AskToSaveImageInPhotos = askToSaveImageInPhotos;
            DataStructure.SaveDalrodexRegSettings();
        }
        if( DocumentExpense.IsSettlement)
        {
            App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
        }

    }

	/// <summary>
	/// Queues a document for upload by setting its status to 1 and moving it into the matching
	/// group. Allocations and templates return early, though the attachment error fields have
	/// already been reset by then.
	/// </summary>
	private async Task AddDocumentToUploadQueud(Expense exp)
	{
        int statusBefore = 0;
        DocumentExpense.AttachmentDownloadErrorCode = 0;
        DocumentExpense.AttachmentLinkForMissingStorageInOnline = string.Empty;
        if (DocumentExpense.IsAllocation || IsTemplateDocument)   // Don't upload but they are already saved, so do nothing
        {
            return;
        }
        // A document with a version number on an API version other than 1 is handled through the
        // exp parameter and moved between groups. Other documents use DocumentExpense: new ones
        // are inserted and existing ones are moved.
        if (exp.DocumentVersionNo != Guid.Empty && DataStructure.DalrodexApiVersion != 1)
        {
            // The previous status is stored on the expense before it is overwritten, so the group
            // move and a failed submit can refer to it.
            statusBefore = exp.ExpenseStatus;               // Only new expense uses New Actions group, no need to consider Changed actions now
            exp.ExpenseStatusBeforeSubmit = statusBefore;
			exp.ExpenseStatus = 1;    // Actions
            await exp.SaveLocalAsync();
			await App.ExpensesFolder.MoveExpenseFromGroup(exp, statusBefore, false);
            App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Added;
            DataStructure.ClearLoginValidationIsNeeded();
            App.ExpensesFolder.UploadExpensesAsync();     // No need to wait
        }
        else
        {
            statusBefore = DocumentExpense.ExpenseStatus;
            DocumentExpense.ExpenseStatusBeforeSubmit = statusBefore;  // Used ff we fail to submit
            DocumentExpense.ExpenseStatus = 1;    // Actions
            await DocumentExpense.SaveLocalAsync();
            if (NewDocument)
            {
  				await App.ExpensesFolder.InsertExpense(DocumentExpense, true, true);
            }
            else
            {
				await App.ExpensesFolder.MoveExpenseFromGroup(DocumentExpense, statusBefore, DocumentExpense.DocumentCompleted);
            }
            App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Added;
            App.ExpensesFolder.UploadExpensesAsync();
            App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = DataStructure.DocumentUploadStatus.Added;
            DocumentExpense.ExpenseJustAdded = false;       // This was just an log message we forgot to set to false
        }

        // Documents outside a settlement are added to the list view only when they are not
        // completed or there is no connection.
        if (DocumentExpense.SettlementGuid == Guid.Empty)
        {
            if (DocumentExpense.DocumentCompleted == false || DataStructure.IsConnected == false)   // We want to show complete submitted after completing the settlement
                App.ExpensesFolder.AddExpenseToListView(DocumentExpense, 3);
        }
    }
}
