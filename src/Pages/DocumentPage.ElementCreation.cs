/*
 * Builds the scrollable field list of a document page from its field definitions and the
 * document's kind: expense, mileage, settlement, per diem, per-diem detail or allocation.
 * CreateDocumentPageElements first makes one DocumentPageElement per field and puts certain key
 * fields at the top of fieldStack. It then inserts kind-specific controls at fixed or scanned
 * positions and finally hides fields for companyless expenses. The index properties scan
 * fieldStack.Children, so what they return depends on which controls were inserted before them.
 * The remaining methods copy header values onto allocation lines, check and set currencies, swap
 * mileage addresses and write values into matching elements.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace ZennoRa.Pages
{
    public partial class DocumentPage : ContentPage
    {
        /// <summary>
        /// Works in passes, and their order matters because later insertions at fixed indices
        /// assume the layout the loop made. For example, on an expense AMOUNT goes to index 0 and
        /// CASH/PRIVATE CARD to index 1. The attachments control is then inserted at 1, which
        /// leaves AMOUNT, attachments, CASH/PRIVATE CARD at the top, and the limit-exceeded element
        /// follows the attachments control at index 2.
        /// </summary>
        private void CreateDocumentPageElements()
        {
            // Holds the last non-empty CURRENCY or PD-CURRENCY value seen in the loop. If none is
            // found, the three-space default is what the amount elements receive after the loop.
            string currencyCodeValue = "   ";
            // Set once an element has been put at index 0, so the second top element goes in at
            // index 1 after it. If pageFields lists the second field first, that field takes index
            // 0 and is then pushed down when the first field is inserted at 0.
            bool amountFieldExists = false;
            // Stays true unless a non-empty CURRENCY field is found to be hidden. After the loop
            // it decides whether the AMOUNT element shows its currency code.
            bool isCurrencyCodeVisable = true;

            foreach (FieldDefinition field in this.pageFields)
            {
                // Reads the stored value for this field from the document; every element below is
                // built from it.
                string fieldValue = DocumentExpense.GetFieldValue(field.FieldName);
                // On a per-diem detail, an empty PD-AMOUNT is shown as "0" until the detail has
                // been modified. After that an empty value is kept as it is.
                if (DocumentExpense.IsPerDiemDetail && field.FieldName == "PD-AMOUNT")
                    fieldValue = (!DocumentExpense.PerDiemDetailIsModified && string.IsNullOrEmpty(fieldValue)) ? "0" : fieldValue;

                // On expense, per-diem and per-diem detail documents, a non-empty currency field
                // gets no element of its own. Its value is kept and later written onto the amount
                // element. An empty currency value fails this test and falls through to get a
                // normal element.
                if (!string.IsNullOrEmpty(fieldValue) && (DocumentExpense.IsExpense || DocumentExpense.IsPerDiem || DocumentExpense.IsPerDiemDetail) &&
                    (field.FieldName == "CURRENCY" || field.FieldName == "PD-CURRENCY"))
                {
                    // A later currency field overwrites an earlier one, so the last non-empty one
                    // wins.
                    currencyCodeValue = fieldValue;
                    if (field.FieldName == "CURRENCY")
                    {
                        // Only CURRENCY decides currency visibility; PD-CURRENCY contributes its
                        // value but not its visibility.
                        isCurrencyCodeVisable = DocumentExpense.FieldIsVisible(field);
                    }
                    continue;
                }

                // FROM HOME and TO HOME never get an element; mileage home state is carried by the
                // FROM/TO elements instead. The other three fields are skipped only on their own
                // document kind or when the allocation page comes from a template.
                if (field.FieldName == "FROM HOME" ||
                    field.FieldName == "TO HOME" ||
                    (DocumentExpense.IsPerDiemDetail && field.FieldName == "PD-DEST. COUNTRY/REG") ||
                    (DocumentExpense.IsAllocation && field.FieldName == "PAYMENT TYPE") ||
                    (isAllocationPageFromTemplate && field.FieldName == "DOCUMENT DATE"))
                {
                    continue;
                }

                // The element may fail to build. IsCreated is checked before every add or insert
                // below, so an element that was not created never reaches the stack.
                DocumentPageElement documentPageElement = new DocumentPageElement(this, field, fieldValue);

                // P-AMOUNT is formatted as an amount, shows a pending placeholder while empty, and
                // is kept in perDiemAmountField for later access.
                if (field.FieldName == "P-AMOUNT")
                {
                    documentPageElement.PlaceholderString = Resx.DalrodexResources.PendingLabel_Caption;
                    documentPageElement.FormatAsAmountValue = true;
                    this.perDiemAmountField = documentPageElement;
                }

                // The day-count resource is a format string;
                // DocumentExpense.PerDiemDetailDocumentDayCount fills its placeholder.
                if (field.FieldName == "PD-DESCRIPTION")
                {
                    string strDayCount = string.Format(Resx.DalrodexResources.DayCount_Capion, DocumentExpense.PerDiemDetailDocumentDayCount);
                    documentPageElement.PlaceholderString = strDayCount;
                }

                // PD-AMOUNT and P-CURRENCY show the pending caption while they have no value.
                if (field.FieldName == "PD-AMOUNT" || field.FieldName == "P-CURRENCY")
                {
                    documentPageElement.PlaceholderString = Resx.DalrodexResources.PendingLabel_Caption;
                }

                // Mandatory and visibility flags come from the document for every field; the
                // settlement pre-approval amount below then overrides visibility.
                documentPageElement.IsMandatory = DocumentExpense.IsMandatory(field.FieldName);
                bool isVisible = DocumentExpense.FieldIsVisible(field);
                documentPageElement.IsVisible = isVisible;

                // On settlements the pre-approval amount starts hidden, is formatted as an amount
                // and is kept in settlementPreApprovalAmount. When a default currency exists its
                // code is appended to the caption, so caption C with currency code X becomes "C
                // (X)".
                if (field.FieldName == "S-PREAPPROVAL AMOUNT" && DocumentExpense.IsSettlement)
                {
                    documentPageElement.IsVisible = false;
                    documentPageElement.FormatAsAmountValue = true;

                    if (!string.IsNullOrEmpty(DataStructure.DefaultCurrency))
                    {
                        string caption = documentPageElement.ElementCaption;
                        documentPageElement.ElementCaption = caption + " (" + DataStructure.DefaultCurrency + ")";
                    }

                    this.settlementPreApprovalAmount = documentPageElement;
                }

                // Placement differs by document kind; only one branch runs for each field. In each
                // branch an element that was not created is not added.
                if (DocumentExpense.IsExpense)
                {
                    // Expense: AMOUNT goes to the top, CASH/PRIVATE CARD goes directly after it
                    // (or to the top if AMOUNT is not there yet), and every other element is
                    // appended in definition order.
                    if (field.FieldName == "AMOUNT" && documentPageElement.IsCreated)
                    {
                        this.fieldStack.Children.Insert(0, documentPageElement);
                        amountFieldExists = true;
                    }
                    else if (field.FieldName == "CASH/PRIVATE CARD" && documentPageElement.IsCreated)
                    {
                        if (amountFieldExists)
                            this.fieldStack.Children.Insert(1, documentPageElement);
                        else
                            this.fieldStack.Children.Insert(0, documentPageElement);
                    }
                    else if (documentPageElement.IsCreated)
                        this.fieldStack.Children.Add(documentPageElement);

                    // Allocation lines take their document date and cash/private card setting from
                    // the header, so both are read-only. AMOUNT is read-only only on the
                    // allocation with AllocationId 0, which is the header line created in the
                    // allocation action below.
                    if (DocumentExpense.IsAllocation && field.FieldName == "DOCUMENT DATE")
                        documentPageElement.IsEnabled = false;

                    if (DocumentExpense.IsAllocation && field.FieldName == "AMOUNT" && DocumentExpense.AllocationId == 0)
                        documentPageElement.IsEnabled = false;

                    if (DocumentExpense.IsAllocation && field.FieldName == "CASH/PRIVATE CARD")
                        documentPageElement.IsEnabled = false;
                }
                else if (DocumentExpense.IsMileage)
                {
                    // Mileage: FROM goes to the top and TO directly after it. amountFieldExists
                    // here means FROM was placed. Each field is marked as a home address when
                    // either the stored address or the FromHome/ToHome flag says so. Both fields
                    // are kept for ToggleAddresses.
                    if (field.FieldName == "FROM" && documentPageElement.IsCreated)
                    {
                        this.fromAddressField = documentPageElement;
                        this.fromAddressField.AddressIsHomeAddress = DocumentExpense.AddressFrom.HomeAddress || DocumentExpense.FromHome;
                        fieldStack.Children.Insert(0, documentPageElement);
                        amountFieldExists = true;
                    }
                    else if (field.FieldName == "TO" && documentPageElement.IsCreated)
                    {
                        this.toAddressField = documentPageElement;
                        this.toAddressField.AddressIsHomeAddress = DocumentExpense.AddressTo.HomeAddress || DocumentExpense.ToHome;

                        if (amountFieldExists)
                            this.fieldStack.Children.Insert(1, documentPageElement);
                        else
                            this.fieldStack.Children.Insert(0, documentPageElement);
                    }
                    else if (documentPageElement.IsCreated)
                        this.fieldStack.Children.Add(documentPageElement);
                }
                else if (DocumentExpense.IsSettlement)
                {
                    // Settlement elements are appended in definition order; settlement controls
                    // are inserted later at index 1.
                    if (documentPageElement.IsCreated)
                    {

                        this.fieldStack.Children.Add(documentPageElement);
                    }
                }
                else if (DocumentExpense.IsPerDiem)
                {
                    if (documentPageElement.IsCreated)
                    {
                        // Per diem: departure and return are always kept in their fields, but they
                        // are placed at the top (departure first, return after it) only for
                        // non-template documents. In templates they are not added to the stack
                        // here.
                        if (documentPageElement.FieldName == "P-DEPARTURE DATETIME")
                        {
                            this.perDiemDepartureField = documentPageElement;
                            if (!this.IsTemplateDocument)
                            {
                                this.fieldStack.Children.Insert(0, this.perDiemDepartureField);
                                amountFieldExists = true;
                            }
                        }
                        else if (documentPageElement.FieldName == "P-RETURN DATETIME")
                        {
                            this.perDiemReturnField = documentPageElement;
                            if (!this.IsTemplateDocument)
                            {
                                this.fieldStack.Children.Insert(amountFieldExists ? 1 : 0, this.perDiemReturnField);
                            }
                        }
                        else
                        {
                            this.fieldStack.Children.Add(documentPageElement);
                        }
                    }
                }
                else if (DocumentExpense.IsPerDiemDetail)
                {
                    if (documentPageElement.IsCreated)
                    {
                        // Per-diem detail: PD-AMOUNT goes to the top, and everything else is
                        // appended.
                        if (documentPageElement.FieldName == "PD-AMOUNT")
                        {
                            this.fieldStack.Children.Insert(0, documentPageElement);
                        }
                        else
                        {
                            this.fieldStack.Children.Add(documentPageElement);
                        }
                    }
                }
            }

            // GetElementField can return null, for example when AMOUNT was not created or the
            // document is not an expense, and then nothing changes.
            if (!isCurrencyCodeVisable)
            {
                DocumentPageElement documentPageElement = GetElementField("AMOUNT");

                if (documentPageElement != null)
                    documentPageElement.IsCurrencyCodeVisible = isCurrencyCodeVisable;
            }

            // Writes the captured currency onto the AMOUNT and PD-AMOUNT elements. Both are looked
            // for on each of these three kinds.
            if (DocumentExpense.IsExpense || DocumentExpense.IsPerDiem || DocumentExpense.IsPerDiemDetail)
            {
                foreach (View view in this.fieldStack.Children)
                {
                    if (view is DocumentPageElement)
                    {
                        DocumentPageElement documentPageElement = view as DocumentPageElement;
                        if (documentPageElement.FieldName == "AMOUNT" ||
                            documentPageElement.FieldName == "PD-AMOUNT")
                        {
                            documentPageElement.CurrencyCode = currencyCodeValue;
                        }
                    }
                }
            }

            if (DocumentExpense.IsExpense)
            {
                // The allocation selector is offered only on expense headers (not allocation
                // lines), and only when allocations are allowed. It is appended after the defined
                // fields.
                if (!DocumentExpense.IsAllocation && DataStructure.AllocationAllowed)
                {
                    this.allocationSelectControl = new Custom_Controls.DocumentFields.AllocationSelectControl(this.DocumentExpense, true)
                    {
                        AllocationAction = async () =>
                        {
                            // Unfocuses fields and compiles the elements first, so that the AMOUNT
                            // value read next includes any pending edit.
                            UnFocusAllFields();
                            await CompileDocumentElements(false);

                            DocumentPageElement element_AMOUNT = GetElementField("AMOUNT");
                            string amount = element_AMOUNT == null ? string.Empty : element_AMOUNT.Value;

                            double amountValue = 0;

                            // A value that cannot be parsed leaves amountValue at 0, so it is
                            // treated the same as a missing amount.
                            try { amountValue = DataStructure.GetDoubleFromString(amount); }
                            catch (Exception) { }

                            // Allocation needs a non-zero amount. An empty or zero AMOUNT only
                            // shows an alert and opens no page. When there are no allocations and
                            // editing is not allowed, nothing happens either.
                            if (string.IsNullOrEmpty(amount) || amountValue == 0)
                            {
                                await DisplayAlert(CurrentPageTitle, Resx.DalrodexResources.Allocation_AmountIsRequired_Err, Resx.DalrodexResources.Message_OK);
                            }
                            else if (!DocumentExpense.HaveAllocations && AllowEdit)
                            {
                                // First-allocation path: the flag is set to true here and to false
                                // when existing allocations are opened. The elements are compiled
                                // again before the header line is copied from the document.
                                ClearAllocationLinesifCancel = true;
                                await CompileDocumentElements(false);

                                // The header line is built from the current document as an
                                // allocation with AllocationId 0. The AMOUNT rule above makes that
                                // line's amount read-only.
                                Expense allocationHeader = new Expense(this.DocumentExpense, string.Empty, false, true)
                                {
                                    IsAllocation = true,
                                    AllocationId = 0
                                };

                                // The definition is rebuilt from scratch. HeaderAmount is the
                                // document amount parsed as a double, or 0.00 when parsing throws.
                                AllocationDefinition.Clear();
                                try
                                {
                                    AllocationDefinition.HeaderAmount = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount);
                                }
                                catch
                                {
                                    AllocationDefinition.HeaderAmount = 0.00;
                                }

                                // Clears the document's line type and completed image now that it
                                // is split into allocations.
                                DocumentExpense.ExpenseLineType = string.Empty;
                                DocumentExpense.CompletedTypeImage = null;
                                // The header line starts at 100 percent, formatted with two
                                // decimals in the app's number culture, e.g. "100.00" with a
                                // dot-decimal culture.
                                allocationHeader.AmountPct = 100d.ToString("0.00", App.AppNumberCultureInfo);
                                // The same header object is added to both the document's
                                // allocationList and AllocationDefinition. HaveAllocations is set
                                // before the page opens, so the next tap takes the
                                // existing-allocations path.
                                DocumentExpense.allocationList.Add(allocationHeader);
                                AllocationDefinition.Add(allocationHeader);
                                DocumentExpense.HaveAllocations = true;
                                SetAllocationDefinition();
                                // The second argument is true for a newly started allocation and
                                // false when existing ones are edited.
                                await this.Navigation.PushAsync(new AllocationsPage(this, true, IsTemplateDocument));
                            }
                            else if (DocumentExpense.HaveAllocations)
                            {
                                ClearAllocationLinesifCancel = false;
                                await this.Navigation.PushAsync(new AllocationsPage(this, false, IsTemplateDocument));
                            }
                        }
                    };

                    this.fieldStack.Children.Add(this.allocationSelectControl);
                }
            }

            if (DocumentExpense.IsExpense)
            {
                // When _AllocationsPage is set, the attachments control is bound to that page's
                // documentPage and cannot edit. Otherwise it is bound to this page. Either way it
                // is inserted at index 1, directly after AMOUNT when AMOUNT is at the top.
                if (_AllocationsPage != null)
                {
                    attachmentAndRouteControl = new Custom_Controls.AttachmentsControl(_AllocationsPage.documentPage)
                    {
                        AllowEdit = false,
                    };
                }
                else
                {
                    attachmentAndRouteControl = new Custom_Controls.AttachmentsControl(this);

                }
                this.fieldStack.Children.Insert(1, attachmentAndRouteControl);
            }

            if (DocumentExpense.IsMileage)
            {
                int attachmentcount = 0;
                if (DocumentExpense.routeDetailList == null || !DocumentExpense.routeDetailList.Any())
                    attachmentcount = DocumentExpense.imageList.Count;
                else
                    attachmentcount = DocumentExpense.routeDetailList.Count;

                // For mileage the attachments and route control is inserted at index 2, after FROM
                // and TO when both are at the top.
                this.attachmentAndRouteControl = new Custom_Controls.AttachmentsControl(this);

                this.fieldStack.Children.Insert(2, this.attachmentAndRouteControl);
            }

            if (DocumentExpense.IsPerDiem)
            {
                // The per-diem detail control goes to index 2, after departure and return when
                // both were placed at the top.
                perDiemDetailControl = new Custom_Controls.PerDiemDetailElementsControl(this);

                this.fieldStack.Children.Insert(2, perDiemDetailControl);
            }

            if (DocumentExpense.IsSettlement)
            {
                // EMVersionFrom650 selects which settlement control is used. Either one sits at
                // index 1, and SettlementControlFieldIndex finds either type.
                if (DataStructure.EMVersionFrom650)
                {
                    settlementDetailControl = new Custom_Controls.SettlementDetailElementsControl(this);
                    this.fieldStack.Children.Insert(1, settlementDetailControl);
                }
                else
                {
                    settlementControl = new Custom_Controls.SettlementElementsControl(this);
                    this.fieldStack.Children.Insert(1, settlementControl);
                }
            }

            // The multi-destination location control goes directly after PD-AMOUNT, which the loop
            // put at the top.
            if (DocumentExpense.IsPerDiemDetail && DataStructure.PerDiemDetailMultiDestinationAllowed)
            {
                perDiemDetailLocationControl = new Custom_Controls.PerDiemDetailsLocationControl(DocumentExpense, this);
                this.fieldStack.Children.Insert(1, perDiemDetailLocationControl);
            }

            // Read-only documents get the attention log element at the very top, hidden at first.
            if (!AllowEdit)
            {
                this.fieldStack.Children.Insert(0, this.attentionLogFieldElement);
                this.attentionLogFieldElement.IsVisible = false;
            }


            // The submit control is offered only on editable documents that are not allocation
            // lines, per-diem details or templates. Non-settlement documents also need
            // OnlyUseSettlement to be off, and the pre-approval status must be NotApproved or
            // Approved.
            if (AllowEdit && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail && !IsTemplateDocument)
            {
                if (DocumentExpense.IsSettlement || !DataStructure.OnlyUseSettlement)
                {
                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.NotApproved || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved)
                    {
                        double widthAdjustment =
                        DeviceInfo.Platform == DevicePlatform.iOS ? 100 : 100;

                        // Width is the page width less 100, so a 400-wide page gives a 300-wide
                        // control at height 60. It is placed in the page's sub-content area, not
                        // in fieldStack.
                        float width = Convert.ToSingle(App.PageWidth - widthAdjustment);

                        this.submitControl = new Custom_Controls.SubmitControl(this, width, 60f) { };
                        double height = this.submitControl.HeightRequest;

                        this.documentPageContent.SubContent = submitControl;

                        // A document that belongs to a settlement never shows it. Otherwise it is
                        // shown for non-settlements, and for settlements only when synchronized
                        // online or already approved.
                        if (DocumentBelongsToSettlement)
                        {
                            this.documentPageContent.SubContentVisibility(false);
                        }
                        else
                        {
                            this.documentPageContent.SubContentVisibility(!DocumentExpense.IsSettlement || IsSynchronizedWithOnline || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved);
                        }
                    }
                }
            }

            // Applies only to non-settlement, non-allocation, non-detail, non-template documents
            // when settlements are enabled. The control goes directly after the index that
            // SettlementSelctionFieldIndex returns.
            if (DataStructure.SettlementEnabled && !DocumentExpense.IsSettlement && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail && !IsTemplateDocument)
            {
                int settlementSelctionFieldIndex = this.SettlementSelctionFieldIndex;

                if (settlementSelctionFieldIndex != -1)
                {
                    string settlementDescription = DataStructure.GetSettlementDescription(DocumentExpense.GetSettlementGuid());

                    this.settlementSelectControl = new Custom_Controls.SettlementSelectControl(this, settlementDescription);

                    // The pre-increment places the control after the anchor. When
                    // OnlyUseSettlement is off the anchor is the last child (Count-1), so the
                    // control is appended: with 7 children the index is 6 and the control lands at
                    // 7.
                    this.fieldStack.Children.Insert(++settlementSelctionFieldIndex, settlementSelectControl);
                }
            }


            SetExternalDocumentField();

            SetDocumentSubmittedByField();

            // History documents that are not allocation lines or per-diem details show their
            // ExpenseId in upper case as a read-only, copyable field at the end of the stack.
            if (DocumentExpense.IsHistoryDocument && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail)
            {
                Custom_Controls.DocumentFields.EntryFieldElement historyDocumentIdField = new Custom_Controls.DocumentFields.EntryFieldElement("Document Id", DocumentExpense.ExpenseId.ToString().ToUpper(), false, true, null)
                {
                    ElementIsEnabled = false,
                    AllowCopyValue = true,
                    SmallValueFontSize = true
                };

                this.fieldStack.Children.Add(historyDocumentIdField);
            }

            // amountLcyField is built but not added to the stack in this method. It starts visible
            // only for mileage, shows the pending placeholder and cannot be edited. Its caption is
            // the expense or mileage title with the default currency in parentheses.
            if (DataStructure.EMVersionFrom650 && !IsTemplateDocument)
            {
                if (DocumentExpense.IsMileage || DocumentExpense.IsExpense || DocumentExpense.IsPerDiem)
                {
                    string captionAmountLcy = (DocumentExpense.IsExpense ? Resx.DalrodexResources.Expense_AmountLcyFieldTitle : Resx.DalrodexResources.Mileage_AmountLcyFieldTitle) +
                        " (" + DataStructure.DefaultCurrency + ")";

                    amountLcyField =
                        new Custom_Controls.DocumentFields.EntryFieldElement(captionAmountLcy, string.Empty, false, true, null)
                        {
                            IsVisible = DocumentExpense.IsMileage,
                            PlaceholderString = Resx.DalrodexResources.PendingLabel_Caption,
                            IsEnabled = false,
                            FieldIconName = DataStructure.GetCompanyCurrencyIconFilename()
                        };

                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        amountLcyField.FontSize = 16;
                    }
                }
            }


            // Bank-transaction expense headers get a read-only transaction description, hidden
            // when the description is empty.
            if (DocumentExpense.IsExpense && !IsTemplateDocument && !DocumentExpense.IsAllocation && DocumentExpense.BankTransaction)
            {
                this.transactionDescriptionField =
                    new Custom_Controls.DocumentFields.TextFieldElement(Resx.DalrodexResources.Expense_TransactionDescriptionFieldTitle, DocumentExpense.TransactionDescription)
                    {
                        IsVisible = string.IsNullOrEmpty(DocumentExpense.TransactionDescription) ? false : true,
                        ElementIsEnabled = false
                    };

                this.SetTransactionDescriptionField();
            }

            this.SetHistoryStatusAndAmountLcyDocumentFields();

            // The limit-exceeded element goes directly after the attachments control. It is
            // skipped when no attachments control was inserted (index -1).
            if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
            {
                int attachmentFieldIndex = this.AttachmentFieldIndex;

                if (attachmentFieldIndex != -1)
                {
                    this.fieldStack.Children.Insert(++attachmentFieldIndex, this.limitExceededFieldElement);
                }
            }

            if (DocumentExpense.IsSettlement)
            {
                int settlementControlFieldIndex = this.SettlementControlFieldIndex;

                if (settlementControlFieldIndex != -1)
                {
                    // The pre-increment twice in a row gives the order settlement control,
                    // limit-exceeded element, pre-approval status element.
                    this.fieldStack.Children.Insert(++settlementControlFieldIndex, this.limitExceededFieldElement);

                    this.fieldStack.Children.Insert(++settlementControlFieldIndex, this.settlementPreApprovalStatusFieldElement);
                }
            }

            // Runs last so that it sees every element and control added above.
            ShowOnlyCompanylessValidFields();
        }


        /// <summary>
        /// Returns true only for the AMOUNT, DOCUMENT DATE and DESCRIPTION elements and for
        /// attachments controls. Every other child, and any exception, yields false.
        /// </summary>
        bool IsCompanylessRelatedField(object field)
        {
            try
            {
                string fieldName = null;

                if (field is DocumentPageElement)
                {
                    fieldName = (field as DocumentPageElement).FieldName;
                }

                if (!string.IsNullOrEmpty(fieldName))
                {
                    switch (fieldName)
                    {
                        case "AMOUNT":
                        case "DOCUMENT DATE":
                        case "DESCRIPTION":
                            return true;
                        default:
                            break;

                    }
                }

                if (field is Custom_Controls.AttachmentsControl)
                {
                    return true;
                }

            }
            catch
            {
            }

            return false;
        }


        /// <summary>
        /// For companyless expenses, each child in fieldStack is made visible only if
        /// IsCompanylessRelatedField accepts it, so everything else is hidden. A child that is not
        /// a View, or that throws, is left unchanged.
        /// </summary>
        void ShowOnlyCompanylessValidFields()
        {
            if (DocumentExpense.IsExpense && DocumentExpense.Companyless)
            {
                foreach (var field in this.fieldStack.Children)
                {
                    try
                    {
                        (field as Microsoft.Maui.Controls.View).IsVisible = IsCompanylessRelatedField(field);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Zero-based position of the first AttachmentsControl in fieldStack for expense or mileage
        /// documents. Returns -1 when it is absent or the document is another kind.
        /// </summary>
        private int AttachmentFieldIndex
        {
            get
            {
                if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is Custom_Controls.AttachmentsControl)
                        {
                            return fieldIndex;
                        }
                        fieldIndex++;
                    }
                    return -1;
                }
                return -1;
            }
        }

        Custom_Controls.CompanyDescription CompanyDescription
        {
            get;
            set;
        }

        public bool SettlementRangeNeedValidation { get; set; } = false;
        public bool ErrorMessageIsActive { get; set; } = false;

        public bool UpdateAccommodationTypeForFollowingDays { get; set; }

        /// <summary>
        /// Position of the first settlement control of either type on a settlement document; -1
        /// otherwise.
        /// </summary>
        private int SettlementControlFieldIndex
        {
            get
            {
                if (DocumentExpense.IsSettlement)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is Custom_Controls.SettlementDetailElementsControl || documentPageElement is Custom_Controls.SettlementElementsControl)
                        {
                            return fieldIndex;
                        }
                        fieldIndex++;
                    }
                    return -1;
                }
                return -1;
            }
        }


        /// <summary>
        /// Returns the slot directly after the kind's anchor control: the attachments control for
        /// mileage and expense, the version-matched settlement control for settlements, or the
        /// per-diem detail control for per diem. For example, attachments at 1 gives 2. The result
        /// is -1 when no anchor is found or the kind has none.
        /// </summary>
        private int HistoryStatusFieldIndex
        {
            get
            {
                if (DocumentExpense.IsMileage || DocumentExpense.IsExpense)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is Custom_Controls.AttachmentsControl)
                        {
                            return ++fieldIndex;
                        }
                        fieldIndex++;
                    }
                }
                else if (DocumentExpense.IsSettlement)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if ((DataStructure.EMVersionFrom650 && documentPageElement is Custom_Controls.SettlementDetailElementsControl) ||
                            (!DataStructure.EMVersionFrom650 && documentPageElement is Custom_Controls.SettlementElementsControl))
                        {
                            return ++fieldIndex;
                        }
                        fieldIndex++;
                    }
                }
                else if (DocumentExpense.IsPerDiem)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is Custom_Controls.PerDiemDetailElementsControl)
                        {
                            return ++fieldIndex;
                        }
                        fieldIndex++;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Only for non-settlement documents. With OnlyUseSettlement on, it returns the attachments
        /// control's position (expense, mileage) or the per-diem detail control's position (per
        /// diem), or -1. With it off, it returns the last index, or 0 for an empty stack. The
        /// caller inserts one slot further on.
        /// </summary>
        private int SettlementSelctionFieldIndex
        {
            get
            {
                if (!(DocumentExpense.IsSettlement))
                {
                    if (DataStructure.OnlyUseSettlement)
                    {
                        if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
                        {
                            int fieldIndex = 0;

                            foreach (var documentPageElement in this.fieldStack.Children)
                            {
                                if (documentPageElement is Custom_Controls.AttachmentsControl)
                                {
                                    return fieldIndex;
                                }
                                fieldIndex++;
                            }
                        }
                        else if (DocumentExpense.IsPerDiem)
                        {
                            int fieldIndex = 0;

                            foreach (var documentPageElement in this.fieldStack.Children)
                            {
                                if (documentPageElement is Custom_Controls.PerDiemDetailElementsControl)
                                {
                                    return fieldIndex;
                                }
                                fieldIndex++;
                            }
                        }
                    }
                    else
                    {
                        int count = this.fieldStack.Children.Count;
                        return count > 0 ? this.fieldStack.Children.Count - 1 : 0;
                    }
                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// Position of the DESCRIPTION element on expenses; -1 when it is absent or the document is
        /// another kind.
        /// </summary>
        private int DescriptionFieldIndex
        {
            get
            {
                if (DocumentExpense.IsExpense)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is DocumentPageElement && ((DocumentPageElement)documentPageElement).FieldName == "DESCRIPTION")
                        {
                            return fieldIndex;
                        }
                        fieldIndex++;
                    }

                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// Position of the DISTANCE element on mileage documents; -1 otherwise.
        /// </summary>
        private int MileageDistanceFieldIndex
        {
            get
            {
                if (DocumentExpense.IsMileage)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is DocumentPageElement && ((DocumentPageElement)documentPageElement).FieldName == "DISTANCE")
                        {
                            return fieldIndex;
                        }
                        fieldIndex++;
                    }

                    return -1;
                }
                return -1;
            }
        }

        private int NumberOfAttachments
        {
            get { return this.DocumentExpense.NumberOfAttachments; }
        }

        /// <summary>
        /// Position of the P-CURRENCY element on per-diem documents; -1 otherwise.
        /// </summary>
        private int PerDiemCurrencyFieldIndex
        {
            get
            {
                if (DocumentExpense.IsPerDiem)
                {
                    int fieldIndex = 0;

                    foreach (var documentPageElement in this.fieldStack.Children)
                    {
                        if (documentPageElement is DocumentPageElement && ((DocumentPageElement)documentPageElement).FieldName == "P-CURRENCY")
                        {
                            return fieldIndex;
                        }
                        fieldIndex++;
                    }

                    return -1;
                }
                return -1;
            }
        }

        /// <summary>
        /// True only for an expense or mileage document whose SettlementGuid is not Guid.Empty.
        /// </summary>
        private bool SettlementRelatedDocument()
        {
            if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
            {
                if (DocumentExpense.SettlementGuid != Guid.Empty)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Pushes a header value onto every allocation line, then rebuilds the allocation
        /// definition and recompiles the page. The three sibling methods below follow the same
        /// pattern for document date, country and cash/private card. Without allocations they do
        /// nothing.
        /// </summary>
        public void ChangeCurrencyCodeOnAllocations(string newCurrencyCode)
        {
            if (this.DocumentExpense.HaveAllocations)
            {
                foreach (var allocation in this.DocumentExpense.allocationList)
                {
                    allocation.CurrencyCode = newCurrencyCode;
                }

                SetAllocationDefinition();

                CompileDocumentElements(false);
            }
        }

        public void ChangeDocumentDateOnAllocations(string newDocumentDate)
        {
            if (this.DocumentExpense.HaveAllocations)
            {
                foreach (var allocation in this.DocumentExpense.allocationList)
                {
                    allocation.SetFieldValue("DOCUMENT DATE", newDocumentDate);
                }

                SetAllocationDefinition();

                CompileDocumentElements(false);
            }
        }

        public void ChangeCountryCodeOnAllocations(string newCountryCode)
        {
            if (this.DocumentExpense.HaveAllocations)
            {
                foreach (var allocation in this.DocumentExpense.allocationList)
                {
                    allocation.CountryRegion = newCountryCode;
                }

                SetAllocationDefinition();

                CompileDocumentElements(false);
            }
        }

        /// <summary>
        /// Applies only when EMVersionFrom900 and a default currency exist. If the payment type is
        /// restricted to the default currency, the AMOUNT element is switched to it with false as
        /// the second argument. For example, with default X, a current code Y and a restricted
        /// payment type, the currency becomes X and the amount is cleared. Otherwise it keeps its
        /// own code and receives true.
        /// </summary>
        public void SetDefaultCurrencyForPaymentType(string paymentTypeValue)
        {
            if (DataStructure.EMVersionFrom900 && DataStructure.HaveDefaultCurrency)
            {
                DocumentPageElement documentPageElement = GetElementField("AMOUNT");

                if (documentPageElement != null)
                {
                    bool paymentTypeUsesOnlyDefaultCurrency = DataStructure.IsLookupValueUseOnlyDefaultCurrency(this.DocumentExpense.RegistrationType, "PAYMENT TYPE", paymentTypeValue);

                    string currencyCode = documentPageElement.CurrencyCode;

                    documentPageElement.SetDefaultCurrency(paymentTypeUsesOnlyDefaultCurrency ? DataStructure.DefaultCurrency : currencyCode, paymentTypeUsesOnlyDefaultCurrency ? false : true);

                    if (paymentTypeUsesOnlyDefaultCurrency && !string.IsNullOrEmpty(currencyCode) && currencyCode != DataStructure.DefaultCurrency)
                        documentPageElement.Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// False when there is no AMOUNT element. Otherwise a restricted document allows only the
        /// element's current currency code, and an unrestricted one allows any code.
        /// </summary>
        private bool IsCurrencyAllowed(string currencyCode)
        {
            DocumentPageElement documentPageElement = GetElementField("AMOUNT");

            if (documentPageElement != null)
            {
                if (!DataStructure.EMVersionFrom900)
                {
                    // Before EMVersionFrom900, the restriction applies when UseOnlyDefaultCurrency
                    // and HaveDefaultCurrency are set and the expense is cash/private. It counts
                    // as cash/private when that element's value is "1" or when the element is
                    // missing.
                    DocumentPageElement cashPrivateCardDocumentPageElement = GetElementField("CASH/PRIVATE CARD");

                    bool cashPrivate = cashPrivateCardDocumentPageElement == null ? true : cashPrivateCardDocumentPageElement.Value == "1";

                    return !(DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency && cashPrivate) || documentPageElement.CurrencyCode == currencyCode ? true : false;
                }
                else
                {
                    // From EMVersionFrom900, the payment type's lookup value decides. A missing
                    // element or an empty payment type allows any currency.
                    DocumentPageElement paymentTypeDocumentPageElement = GetElementField("PAYMENT TYPE");

                    if (paymentTypeDocumentPageElement != null)
                    {
                        string paymentTypeValue = paymentTypeDocumentPageElement.Value;

                        if (!string.IsNullOrEmpty(paymentTypeValue))
                        {
                            bool paymentTypeUsesOnlyDefaultCurrency = DataStructure.IsLookupValueUseOnlyDefaultCurrency(this.DocumentExpense.RegistrationType, "PAYMENT TYPE", paymentTypeValue);

                            string currCode = documentPageElement.CurrencyCode;

                            return !paymentTypeUsesOnlyDefaultCurrency || currCode == currencyCode ? true : false;
                        }
                        else
                            return true;
                    }
                    else
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The AMOUNT element receives the default currency, with false as the second argument for
        /// cash/private expenses and true otherwise.
        /// </summary>
        public void SetDefaultCurrency(bool isCashPrivateExpense)
        {
            if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
            {
                DocumentPageElement documentPageElement = GetElementField("AMOUNT");

                documentPageElement.SetDefaultCurrency(DataStructure.DefaultCurrency, isCashPrivateExpense ? false : true);
            }
        }

        public void ChangeCashPrivateValueOnAllocations(bool newCashPrivateValue)
        {
            if (this.DocumentExpense.HaveAllocations)
            {
                foreach (var allocation in this.DocumentExpense.allocationList)
                {
                    // Cash/private is stored as "1" or "0" on each allocation line, the same
                    // encoding IsCurrencyAllowed reads back.
                    allocation.SetFieldValue("CASH/PRIVATE CARD", newCashPrivateValue ? "1" : "0");
                }

                SetAllocationDefinition();

                CompileDocumentElements(false);
            }
        }

        /// <summary>
        /// Swaps the from and to addresses on the document. FromHome and ToHome are then taken from
        /// the swapped addresses' own flags, and the FROM/TO elements are updated to match.
        /// </summary>
        public void ToggleAddresses()
        {
            MileageAddress newAddressFrom = this.DocumentExpense.AddressTo;
            MileageAddress newAddressTo = this.DocumentExpense.AddressFrom;
            this.DocumentExpense.AddressFrom = newAddressFrom;
            this.DocumentExpense.AddressTo = newAddressTo;

            this.DocumentExpense.FromHome = this.DocumentExpense.AddressFrom.HomeAddress;
            this.DocumentExpense.ToHome = this.DocumentExpense.AddressTo.HomeAddress;

            this.fromAddressField.AddressIsHomeAddress = this.DocumentExpense.FromHome;
            this.toAddressField.AddressIsHomeAddress = this.DocumentExpense.ToHome;

            // Relies on the creation layout, where FROM and TO sit at indices 0 and 1. Only those
            // two children are renamed, and only when they are elements of FieldType 7.
            if (fieldStack.Children.Count > 2)
            {
                DocumentPageElement elm = fieldStack.Children[0] as DocumentPageElement;
                DocumentPageElement elm1 = fieldStack.Children[1] as DocumentPageElement;

                if (elm != null)
                {
                    if (elm.FieldType == 7)
                        elm.Value = DocumentExpense.AddressFrom.GetName(false, false);
                }
                if (elm1 != null)
                {
                    if (elm1.FieldType == 7)
                        elm1.Value = DocumentExpense.AddressTo.GetName(false, false);
                }
            }

            // The line description follows the new destination. The address-changed flag is set
            // and the distance is reset to 0.
            this.DocumentExpense.ExpenseLineDescription = this.DocumentExpense.AddressTo.GetName(false, false);

            this.DocumentExpense.mileageAddressIsChanged = true;

            SetDistanceField(0);
        }

        /// <summary>
        /// True when the element's value, read as a string, is non-null and non-empty.
        /// </summary>
        private bool HaveFieldValue(string fieldname)
        {
            string fieldelementValue = this.GetFieldElementValueAsString(fieldname);

            return fieldelementValue != null && fieldelementValue.Length > 0;
        }

        /// <summary>
        /// True only when the element already has a non-empty value and the new value is non-empty
        /// and different from it.
        /// </summary>
        private bool HaveFieldValueAndDifferent(string fieldname, string newFieldValue)
        {
            string fieldelementValue = this.GetFieldElementValueAsString(fieldname);

            return fieldelementValue != null && fieldelementValue.Length > 0 && fieldelementValue != newFieldValue && !string.IsNullOrEmpty(newFieldValue);
        }

        /// <summary>
        /// Writes a value into every element whose FieldName matches. An expense CURRENCY is
        /// redirected to the AMOUNT element's currency code, and then the existing-value test
        /// checks the currency code instead of the value. With overwriteExistingValue false, an
        /// element that already has a value is left untouched. OCR values go through SetOcrValue,
        /// which for a currency receives the name "CURRENCY".
        /// </summary>
        public void SetFieldValue(string fieldname, string fieldValue, bool isOcrValue = false, bool overwriteExistingValue = true)
        {
            bool expenseCurrency = false;

            if (DocumentExpense.IsExpense && fieldname == "CURRENCY")
            {
                fieldname = "AMOUNT";
                expenseCurrency = true;
            }

            foreach (var element in this.fieldStack.Children)
            {
                if (element != null && element is DocumentPageElement)
                {
                    DocumentPageElement documentPageElement = element as DocumentPageElement;

                    if (documentPageElement.FieldName == fieldname)
                    {
                        bool haveValue = expenseCurrency ? !string.IsNullOrEmpty(documentPageElement.CurrencyCode) : documentPageElement.HaveValue;

                        if (!haveValue || overwriteExistingValue)
                        {
                            if (expenseCurrency)
                            {
                                if (isOcrValue)
                                {
                                    documentPageElement.SetOcrValue("CURRENCY", fieldValue);
                                }
                                else
                                {
                                    documentPageElement.CurrencyCode = fieldValue;
                                }
                            }
                            else
                            {
                                if (isOcrValue)
                                {
                                    documentPageElement.SetOcrValue(fieldname, fieldValue);
                                }
                                else
                                {
                                    documentPageElement.Value = fieldValue;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
