/*
 * Builds the frame and event wiring of the expense document page. InitializeDocumentPage creates
 * the fixed field elements, the top bar with its cancel/back and save actions, and the scroll view
 * and stack that later hold the generated fields, then wraps them all in a DocumentPageTemplate.
 * The save action runs its checks in a fixed order (connectivity, settlement pre-approval amount
 * and description, duplicate merge, allocation amounts, pre-approval confirmations) before it
 * compiles the fields and saves either a template or a document. Cancelling asks for confirmation
 * when data changed, then rolls back per-diem detail data or deletes pending temp attachments and
 * reloads the expense. Scroll and content-size events drive the fading of backgrounds on fields
 * filled by OCR.
 */
namespace ZennoRa.Pages
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using ZennoRa.Custom_Controls;
    using ZennoRa.Custom_Controls.DocumentFields;
    using ZennoRa.Resx;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;

    /// <summary>
    /// Document page that is shown when a expense document is selected or created.
    /// This page will contain a large amount of document fields or form elements that must be generated, depending on the source where the document comes from.
    /// </summary>
    public partial class DocumentPage : ContentPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentPage"/> class.
        /// </summary>
        private void InitializeDocumentPage()
        {
            // All OCR Y coordinates start at -1; FadeOutOcrBackgroundColor tests the amount
            // coordinate against -1, and the content-size handler calls SetOcrFieldsYCoordinates
            // once the scroll view's content has a size.
            YCoordinateCountry = -1;
            YCoordinateAmount = -1;
            YCoordinateCurrency = -1;
            YCoordinateDescription = -1;
            YCoordinateDocumentDate = -1;
            YCoordinateEsgDistance = -1;
            YCoordinateEsgElectricity = -1;
            YCoordinateEsgLitre = -1;
            // Tapping this element pushes an AttentionPage that shows the current expense's
            // attention log.
            this.attentionLogFieldElement = new InformationFieldElement(this.DocumentExpense, "Click to see attention log")
            {
                FieldClickAction = async () =>
                    {
                        await this.Navigation.PushAsync(new AttentionPage(this.DocumentExpense.ExpenseAttentionLog));
                    }
            };

            // The toggle starts hidden and collapsed. Each tap flips FieldsVisible first and then
            // calls ToggleDetailLinesForAllocations, so the allocation detail lines are shown or
            // hidden according to the new state.
            this.toggleDetailLines = new ToggleDetailLines()
            {
                FieldsVisible = false,
                IsVisible = false,
                FieldClickAction = async () =>
                {
                    this.toggleDetailLines.FieldsVisible = !this.toggleDetailLines.FieldsVisible;
                    ToggleDetailLinesForAllocations();
                }
            };

            // The template name field exists only for template documents. The save action reads
            // its FieldValue into RouteName, and the layout puts it above the scroll view. Both
            // uses are guarded by IsTemplateDocument, so the null field is never touched for other
            // documents.
            if (this.IsTemplateDocument)
            {
                this.templateNameField = new EntryFieldElement(
                    DalrodexResources.Template_TemplateName_Text,
                    this.DocumentExpense.RouteName,
                    false, false)
                {
                    CenterTextData = true,
                    FieldColor = HelperConstants.ColorBackgroundColor,
                    FieldSeperatorColor = HelperConstants.ColorBackgroundColor,
                    ShowBackgroundRectangle = true
                };
            }

            // Companyless expenses get a code field at the top of the page. Its action opens the
            // company list in selection mode with this page as parent. The companyless Save action
            // does nothing until CompanyDescription is set.
            if (this.DocumentExpense.Companyless)
            {
                this.companySelectionField = new CodeFieldElement(DalrodexResources.CompanylessExpenseMove_FieldCaption, string.Empty, false)
                {
                    CenterTextData = true,
                    FieldColor = HelperConstants.ColorBackgroundColor,
                    FieldSeperatorColor = HelperConstants.ColorBackgroundColor,
                    ShowBackgroundRectangle = true,
                    CodeAction = () =>
                    {
                        // The lambda is not async, so this push is started but not awaited, and
                        // the action returns before the navigation completes.
                        this.Navigation.PushAsync(new CompanyListSelectionPage(isCompanylessSelection: true, parentPage: this)
                        {
                            IsModalPage = false
                        });
                    }
                };
            }

            // Starts hidden. For settlements, a tap shows the limit message with a Yes/No prompt,
            // and Yes opens the settlement list. For other documents, a tap only shows the message
            // with an OK button.
            this.limitExceededFieldElement = new InformationFieldElement(this.DocumentExpense, this.LimitExceededMessage)
            {
                IsVisible = false,
                FieldClickAction = async () =>
                    {
                        if (this.DocumentExpense.IsSettlement)
                        {
                            if (await this.DisplayAlert(this.CurrentPageTitle, this.LimitExceededMessage + "\n\n" + DalrodexResources.LimitExceeded_OpenSettlementList_Msg, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                            {
                                // Setting _DocumentPage gives the settlement list page a reference
                                // back to this page.
                                await this.Navigation.PushAsync(new SettlementListPage(this.DocumentExpense.Description, this.DocumentExpense, this.IsFromIncomingFile, this.AllowEdit)
                                {
                                    _DocumentPage = this
                                }, animated: true);
                            }
                        }
                        else
                        {
                            await this.DisplayAlert(this.CurrentPageTitle, this.LimitExceededMessage, DalrodexResources.Message_OK);
                        }
                    }
            };

            ImageSource infoImageSource;
            // Approved and Rejected each get their own icon; Pending and any other status share
            // the warning icon.
            switch (this.DocumentExpense.PreApprovalStatus)
            {
                case Expense.PreApprovalStatusEnum.Pending:
                    infoImageSource = ImageSource.FromFile("warning.png");
                    break;
                case Expense.PreApprovalStatusEnum.Approved:
                    infoImageSource = ImageSource.FromFile("approved_item.png");
                    break;
                case Expense.PreApprovalStatusEnum.Rejected:
                    infoImageSource = ImageSource.FromFile("rejected_item.png");
                    break;
                default:
                    infoImageSource = ImageSource.FromFile("warning.png");
                    break;
            }

            // Only the status icon is set here; the information text stays hidden and the message
            // is empty.
            this.settlementPreApprovalStatusFieldElement = new InformationFieldElement(this.DocumentExpense, string.Empty)
            {
                InformationFieldIsVisible = false,
                InformationImageSource = infoImageSource
            };

            this.pageTopBar = new DocumentPageTopBar(this.CurrentPageTitle);
            // The left button has three paths. An allocation opened from an allocations page
            // restores and recalculates its amounts and rolls back. A companyless expense simply
            // closes. Any other document clears its merge state and goes through
            // CancelDocumentPage, which may ask for confirmation.
            this.pageTopBar.LeftButtonAction = async () =>
            {
                if (this.DocumentExpense.IsAllocation && (this._AllocationsPage != null))
                {
                    // Restores the amount captured before editing, then recalculates the
                    // allocation amounts. If UpdateAmountFromId fails, the master amount is
                    // formatted through the AMOUNT field format and shown in the error; otherwise
                    // all percentage amounts are updated. In both cases the allocations page rolls
                    // back its last changes and the page closes.
                    this.DocumentExpense.Amount = this.allocationAmountBefore;
                    if (!AllocationDefinition.UpdateAmountFromId(true))
                    {
                        string totalFormat = this.DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(this.DocumentExpense.AllocationId), true);

                        await this.DisplayAlert(this.CurrentPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, totalFormat), DalrodexResources.Message_OK);
                    }
                    else
                    {
                        AllocationDefinition.UpdateAllPctAmounts();
                    }

                    this._AllocationsPage.RollBackLastAllocationChanges(this.IsNewAllocation, this.DocumentExpense.AllocationId);
                    await this.ClosePage(false);
                }
                else
                {
                    if (this.DocumentExpense.Companyless)
                    {
                        await this.ClosePage(false);
                    }
                    else
                    {
                        // The merge candidate and, for expenses, the in-memory attachment image
                        // are cleared before the cancel flow. This happens even if the user then
                        // declines the confirmation and stays on the page.
                        this.MergeExpense = null;
                        if (this.DocumentExpense.IsExpense)
                        {
                            this.DocumentExpense.AttachmentImage = null;
                        }

                        await this.CancelDocumentPage(false);
                    }
                }
            };

            // For companyless expenses this sets Cancel/Save texts and a move-to-company save
            // action, and hides the right button here. The AllowEdit block below runs afterwards,
            // so when editing is allowed it replaces these texts and this right action.
            if ((this.DocumentExpense != null) && this.DocumentExpense.Companyless)
            {
                this.pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
                this.pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
                this.pageTopBar.RightButtonAction = async () =>
                {
                    if (this.CompanyDescription != null)
                    {
                        // Moves the expense to the chosen company. On success it is flagged as
                        // just added, and a move to the web company tells the companyless list
                        // page to open its start page. If the companyless list is now empty,
                        // navigation pops to the root; otherwise only this page closes. If the
                        // move fails, the page stays open.
                        if (await App.ExpensesFolder.MoveCompanylessExpense(this.CompanyDescription.CompanyGuid, this.DocumentExpense))
                        {
                            this.DocumentExpense.ExpenseJustAdded = true;
                            if ((this.CompanyDescription.CompanyGuid == DataStructure.WebCompanyGuid) && (this.CompanylessListPage != null))
                            {
                                this.CompanylessListPage.SetOpenListStartPage = true;
                            }

                            if (!App.ExpensesFolder.companylessList.Any())
                            {
                                await this.Navigation.PopToRootAsync(true);
                            }
                            else
                            {
                                await this.ClosePage(false);
                            }
                        }
                    }
                };

                this.pageTopBar.RightButtonIsVisible = false;
            }

            // Editable documents get Cancel plus either a create label (for a new settlement) or
            // Save, together with the full validation and save action.
            if (this.AllowEdit)
            {
                this.pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
                if (this.NewDocument && this.DocumentExpense.IsSettlement)
                {
                    this.pageTopBar.RightButtonActionText = DalrodexResources.StartPage_CreatLabel;
                }
                else
                {
                    this.pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
                }

                this.pageTopBar.RightButtonAction = async () =>
                {
                    // The incoming file path and name are cleared on every save tap, even when a
                    // later check stops the save.
                    IncomingFileHandler.IncomingFilepath = string.Empty;
                    IncomingFileHandler.IncomingFilename = string.Empty;
                    if ((this.DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending) && !this.AllowEdit)
                    {
                        return;
                    }

                    this.UnFocusAllFields(null);
                    if (this.DocumentExpense.IsExpense || this.DocumentExpense.IsMileage || this.DocumentExpense.IsSettlement || this.DocumentExpense.IsPerDiem)
                    {
                        // For expense, mileage, settlement and per-diem documents, being offline
                        // only triggers WriteSaveNoConnection; the save still goes on, except for
                        // new settlements, which the next branch blocks.
                        if (!DataStructure.IsConnected)
                        {
                            await UserActions.WriteSaveNoConnection();
                        }
                    }

                    // These checks run in order and only the first failing one shows a message.
                    // For example, a new offline settlement with an empty amount reports only the
                    // connection error.
                    if (this.NewDocument && this.DocumentExpense.IsSettlement && !DataStructure.IsConnected)
                    {
                        await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.CreateSettlement_NoInternetConnection_Err, DalrodexResources.Message_OK);
                    }
                    else if (this.NewDocument && this.DocumentExpense.IsSettlement && this.SettlementPreApprovalAmountIsNeeded())
                    {
                        await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Settlement_PreApprovalAmountIsMissing_Err, DalrodexResources.Message_OK);
                    }
                    else if (this.NewDocument && this.DocumentExpense.IsSettlement && this.SettlementPreApprovalDescriptionIsNeeded())
                    {
                        await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Settlement_PreApprovalDescriptionIsMIssing_Err, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // askToSaveDoc is reused later for several dialog answers. Here it holds
                        // the duplicate check result for new documents that belong to a
                        // settlement, and a true result ends the save action before any other
                        // check.
                        bool askToSaveDoc = this.NewDocument && this.DocumentExpense.BelongsToSettlement;
                        if (askToSaveDoc)
                        {
                            askToSaveDoc = await this.AskToMergeIfDuplicateExists(false, true);
                        }

                        if (askToSaveDoc)
                        {
                            return;
                        }

                        bool allowSaveDoc = true;

                        // For allocations, an AMOUNT value that parses to 0 shows an error and
                        // blocks the save. A parse exception is caught, and the save goes on as if
                        // the amount were valid.
                        if (this.DocumentExpense.IsAllocation)
                        {
                            DocumentPageElement allocationAmount = this.GetElementField("AMOUNT");
                            if (allocationAmount != null)
                            {
                                try
                                {
                                    double amountAsDouble = DataStructure.GetDoubleValueFromString(allocationAmount.Value);

                                    if (amountAsDouble == 0)
                                    {
                                        await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Allocation_AmountMustNotBeZero_Err, DalrodexResources.Message_OK);
                                        allowSaveDoc = false;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        // When opened from an allocations page, the amounts are recalculated
                        // again. If that fails, the error shows the formatted master amount and
                        // the save is blocked. AllocationChanges is set to true whatever the
                        // outcome.
                        if (this.DocumentExpense.IsAllocation && (this._AllocationsPage != null))
                        {
                            if (!AllocationDefinition.UpdateAmountFromId(true))
                            {
                                string totalFormat = this.DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(this.DocumentExpense.AllocationId), true);

                                await this.DisplayAlert(this.CurrentPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, totalFormat), DalrodexResources.Message_OK);
                                allowSaveDoc = false;
                            }
                            else
                            {
                                AllocationDefinition.UpdateAllPctAmounts();
                            }

                            this._AllocationsPage.AllocationChanges = true;
                        }

                        // A new pending settlement needs a Yes to the send-for-pre-approval
                        // prompt; No sets allowSaveDoc to false and nothing is saved.
                        if (this.DocumentExpense.IsSettlement && this.NewDocument && (this.DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending))
                        {
                            askToSaveDoc = await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Settlement_SendForPreApproval_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            allowSaveDoc = askToSaveDoc;
                        }
                        else if (this.DocumentExpense.IsSettlement && this.DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                        {
                            if (this.settlementPreApprovalAmount != null)
                            {
                                var inputAmount = DataStructure.GetDoubleFromString(this.settlementPreApprovalAmount.Value, false);
                                if (this.amountValueAtStartup == inputAmount)
                                {
                                    askToSaveDoc = await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Settlement_PreapprovalAmountNotChanged_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                                    allowSaveDoc = askToSaveDoc;
                                }

                                if (allowSaveDoc)
                                {
                                    askToSaveDoc = await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Settlement_SendForPreApproval_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                                }
                                else
                                {
                                    askToSaveDoc = false;
                                }

                                allowSaveDoc = askToSaveDoc;
                            }

                            if (allowSaveDoc)
                            {
                                // Resubmission sets the status back to Pending and saves locally
                                // before the general compile and save below.
                                this.DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Pending;
                                await this.DocumentExpense.SaveLocalAsync();
                            }
                        }

                        // The final save removes focus from all fields, compiles every element
                        // with finalCompile set, and then saves as a template or as a document.
                        if (allowSaveDoc)
                        {
                            this.UnFocusAllFields(null);

                            await this.CompileDocumentElements(finalCompile: true);

                            if (this.IsTemplateDocument)
                            {
                                // RouteName is assigned before the emptiness check, so an empty
                                // name is already stored in memory when the error shows and the
                                // page stays open.
                                this.DocumentExpense.RouteName = this.templateNameField.FieldValue;
                                this.DocumentExpense.AlternativeRoutesNeedValidate = 0;
                                if (string.IsNullOrEmpty(this.DocumentExpense.RouteName))
                                {
                                    await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.Template_NameNotDefined_Err, DalrodexResources.Message_OK);
                                }
                                else
                                {
                                    // A named template is saved locally, added to the template
                                    // list and has its line description cleared before the page
                                    // closes.
                                    await this.DocumentExpense.SaveLocalAsync();
                                    App.ExpensesFolder.SaveTemplateDocumentToList(this.DocumentExpense);
                                    this.DocumentExpense.ExpenseLineDescription = string.Empty;

                                    //// Here we will now save the Template if the “Add” button is clicked.
                                  await this.ClosePage(false);
                                }
                            }
                            else
                            {
                                await this.SaveDocument();
                            }
                        }

                        // These two updates run even when the save was blocked or declined: the
                        // per-diem detail list clears its amount field if the detail data changed,
                        // and the allocations page is marked as changed.
                        if ((this._DetailListPage != null) && this.PerDiemDetailDocumentDataIsChanged)
                        {
                            this._DetailListPage.ClearAmountField();
                        }

                        if (this._AllocationsPage != null)
                        {
                            this._AllocationsPage.DocumentDataIsChanged = true;
                        }
                    }
                };
            }
            else
            {
                // Read-only documents show Cancel when companyless and Back otherwise. No right
                // action is set here, so only a companyless document has one, from the block
                // above.
                this.pageTopBar.LeftButtonActionText = this.DocumentExpense.Companyless ? DalrodexResources.HeaderAction_Cancel_Title : DalrodexResources.HeaderAction_Back_Title;
            }

            this.pageScrollView = new ScrollView();
            // Scrolling drives the OCR background fading, and content-size changes recompute the
            // OCR field positions.
            this.pageScrollView.Scrolled += this.PageScrollView_Scrolled;
            this.pageScrollView.PropertyChanged += this.PageScrollView_PropertyChanged;
            // fieldStack is the scroll view's content. Generated fields are added to it, and
            // SetEditablePropertyForAllFields walks its children.
            this.fieldStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                BackgroundColor = HelperConstants.ColorBackgroundColor
            };

            this.BackgroundColor = Colors.White;
            this.pageScrollView.Content = this.fieldStack;

            StackLayout documentStack = new StackLayout()
            {
                Padding = 0.0,
                Margin = 0.0,
                Spacing = 1
            };

            // Template documents return early, so a template never gets the companyless layout
            // even when the expense is also companyless.
            if (this.IsTemplateDocument)
            {
                this.pageScrollView.VerticalOptions = LayoutOptions.FillAndExpand;
                documentStack.Children.Add(this.templateNameField);
                documentStack.Children.Add(this.pageScrollView);

                // DocumentPageTemplate combines the top bar with the content stack; the finished
                // layout is kept in documentPageContent.
                this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, documentStack, true, true);
                return;
            }

            if (this.DocumentExpense.Companyless)
            {
                this.pageScrollView.VerticalOptions = LayoutOptions.FillAndExpand;
                documentStack.Children.Add(this.companySelectionField);
                documentStack.Children.Add(this.pageScrollView);

                this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, documentStack, true, true);
            }
            else
            {
                this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, this.pageScrollView, true, true);
            }
        }

        /// <summary>
        /// The size of the page scroll view content has been changed we will resize all the OCR field backgrounds bases on the page height and y offset.
        /// </summary>
        /// <param name="sender">Who send the call.</param>
        /// <param name="e">Give access to new content size properties.</param>
        private void PageScrollView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ContentSize changes recompute the OCR field coordinates; all other property
            // changes on the scroll view are ignored.
            if (e.PropertyName == "ContentSize")
            {
                var runAgain = this.pageScrollView.ContentSize.Height;
                this.SetOcrFieldsYCoordinates();
            }
        }

        private void FadeOutOcrBackgroundColor()
        {
            // Each OCR field is checked on its own. It fades only when OCR values were inserted,
            // its coordinate check passes and IsFieldShownInScrollView reports it as visible, so
            // one scroll event can fade several fields.
            if (this.ocrValuesAreInserted && this.YCoordinateAmount != -1 && this.IsFieldShownInScrollView("AMOUNT"))
            {
                this.FadeOcrBackground("AMOUNT");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateCurrency != 1 && this.IsFieldShownInScrollView("CURRENCY"))
            {
                this.FadeOcrBackground("CURRENCY");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateDocumentDate != 1 && this.IsFieldShownInScrollView("DOCUMENT DATE"))
            {
                this.FadeOcrBackground("DOCUMENT DATE");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateDescription != 1 && this.IsFieldShownInScrollView("DESCRIPTION"))
            {
                this.FadeOcrBackground("DESCRIPTION");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateCountry != 1 && this.IsFieldShownInScrollView("COUNTRY/REGION"))
            {
                this.FadeOcrBackground("COUNTRY/REGION");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateEsgLitre != 1 && this.IsFieldShownInScrollView(DataStructure.FuelQuantity))
            {
                this.FadeOcrBackground(DataStructure.FuelQuantity);
            }

            if (this.ocrValuesAreInserted && this.YCoordinateEsgDistance != 1 && this.IsFieldShownInScrollView("DISTANCE TRAVELED"))
            {
                this.FadeOcrBackground("DISTANCE TRAVELED");
            }

            if (this.ocrValuesAreInserted && this.YCoordinateEsgElectricity != 1 && this.IsFieldShownInScrollView("ELECTRICITY KWH"))
            {
                this.FadeOcrBackground("ELECTRICITY KWH");
            }
        }

        /// <summary>
        /// A scroll action has just happened and we update the current y-scroll position and check if it is needed to change the color on any OCR elements.
        /// </summary>
        /// <param name="sender">Who send the call.</param>
        /// <param name="e">Give access to y-scroll property.</param>
        private void PageScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // The new vertical offset is stored first, and then the fade pass runs on every scroll
            // event.
            this.yScrollPos = e.ScrollY;
            this.FadeOutOcrBackgroundColor();
        }

        private bool SettlementPreApprovalAmountIsNeeded()
        {
            if (this.DocumentExpense.IsSettlement)
            {
                if (this.settlementPreApprovalAmount != null)
                {
                    // The amount counts as missing only when it is null, empty or exactly the
                    // string "0"; a value such as "0.00" is not treated as missing. It is reported
                    // as needed only for a new pending settlement, and the method returns false
                    // when the field does not exist.
                    bool amoutIsMissing = string.IsNullOrEmpty(this.settlementPreApprovalAmount.Value) || this.settlementPreApprovalAmount.Value == "0";
                    return ((this.DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending) && this.NewDocument) && amoutIsMissing;
                }
            }

            return false;
        }

        private bool SettlementPreApprovalDescriptionIsNeeded()
        {
            if (this.DocumentExpense.IsSettlement)
            {
                // The DESCRIPTION element's value is required only for a new settlement with
                // Pending pre-approval status.
                var description = this.GetElementField("DESCRIPTION");
                bool descIsMissing = string.IsNullOrEmpty(description.Value);
                return ((this.DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending) && this.NewDocument) && descIsMissing;
            }

            return false;
        }

        /// <summary>
        /// Works over all the elements in the fieldstack.  Will not fail if not all elements are a DocumentPageElement.
        /// </summary>
        /// <param name="isEditable">sets the IsEnabled propertie to true or false in all fields</param>
        private void SetEditablePropertyForAllFields(bool isEditable)
        {
            // Each child is cast with as, so elements that are not a DocumentPageElement are
            // skipped. Any exception from setting IsEnabled is caught, so the remaining fields are
            // still updated.
            foreach (var element in this.fieldStack.Children)
            {
                try
                {
                    DocumentPageElement aField = element as DocumentPageElement;
                    if (aField != null)
                    {
                        aField.IsEnabled = isEditable;
                    }
                }
                catch
                {
                }
            }
        }

        private async Task CancelDocumentPage(bool forceCancel = false)
        {
            // The page leaves at once when cancelling is forced, nothing changed or editing is not
            // allowed. Reaching the prompt means data changed, so the confirmation dialog is
            // always shown there.
            bool goBack = forceCancel || !this.DocumentDataIsChanged || !this.AllowEdit;

            if (!goBack)
            {
                goBack = this.DocumentDataIsChanged
                    ? await this.DisplayAlert(this.CurrentPageTitle, DalrodexResources.DocumentPage_SureToCancel_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No)
                    : true;
            }

            if (goBack)
            {
                // Per-diem detail documents copy the RollbackExpense data back and restore the
                // location list from startup instead of reloading from storage.
                if (DocumentExpense.IsPerDiemDetail)
                {
                    DocumentExpense.CopyExpenseData(RollbackExpense);
                    RestoreStartUpPerDiemDetailLocationList();
                }
                else
                {
                    //Delete files that belong to document from temp dir since cancel is hit
                    foreach (string file in attachmentsToBeMoved)
                    {
                        // A pending attachment without an extension is deleted under its name with
                        // ".jpg" appended; for example "abc" becomes "abc.jpg", while "abc.png" is
                        // used unchanged.
                        string fileExtension = Path.GetExtension(file);
                        bool hasNoExtension = string.IsNullOrEmpty(fileExtension);
                        var filePath = hasNoExtension ? file + ".jpg" : file;
                        await quickImageHandler.DeleteQuickImageFile(filePath);
                    }

                    // Reloading from local storage replaces the in-memory edits with the last
                    // saved state.
                    await this.DocumentExpense.LoadLocalAsync();

                    if (this.DocumentExpense.IsExpense)
                    {
                        this.DocumentExpense.AttachmentImage = null;
                    }
                }

                await this.ClosePage(false);
            }
        }

        /// <summary>
        /// If the Amount field has been changed for the given Settlement list we need to call "displaySettlement" function to update the
        /// amount left in central data ans save a note in attentionLog. This to prevent users to spend more that the given Settlement amount.
        /// </summary>
        private void NotifyIfAmountIsChangedForSettlementExpense()
        {
            // Only expenses that belong to a settlement are checked. The flag is set when the
            // amount or the cash/private card value differs from its startup value (for example,
            // startup 50 and current 60). The method only ever sets the flag and never clears it.
            if (this.DocumentExpense.BelongsToSettlement)
            {
                double expenseAmount = DataStructure.GetDoubleValueFromString(this.DocumentExpense.Amount);
                bool expenseCashPrivate = this.DocumentExpense.CashPrivateCardValue;
                if (expenseAmount != this.AmountAtStartup || expenseCashPrivate != this.CashPrivateAtStartup)
                {
                    App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;
                }
            }
        }

        private string GetFieldElementValueAsString(string fieldName)
        {
            // For expenses, the currency is stored on the AMOUNT element, so a CURRENCY request
            // returns that element's CurrencyCode. The method returns null when no element matches
            // the name.
            bool CurrencyField = false;
            if (this.DocumentExpense.IsExpense)
            {
                if (fieldName == "CURRENCY")
                {
                    CurrencyField = true;
                    fieldName = "AMOUNT";
                }
            }

            DocumentPageElement element = this.GetElementField(fieldName);

            if (element != null)
            {
                if (!CurrencyField)
                {
                    return element.Value;
                }
                else
                {
                    return element.CurrencyCode;
                }
            }

            return null;
        }

        private void UpdateAccommodationTypeIfChanged()
        {
            // Runs only when the field and the detail list page both exist. The accommodation type
            // list is updated only when the value differs from its startup value and
            // IsFirstPerDiemDetailDay returns true for this detail's date.
            var pdAccType = this.GetElementField("PD-ACC. TYPE");
            if (pdAccType != null && _DetailListPage != null)
            {
                var value = pdAccType.Value;
                bool firstOrLastDetailDay = _DetailListPage.IsFirstPerDiemDetailDay(DocumentExpense.PerDiemDetailDate);

                if (value != this.accommodationTypeStart && firstOrLastDetailDay)
                {
                    _DetailListPage.UpdateAccommodationTypeList(value, this.accommodationTypeOverwriteValues, this.DocumentExpense.PerDiemDetailDate);
                }
            }
        }
    }
}
