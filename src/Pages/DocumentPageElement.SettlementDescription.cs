/*
 * Builds the editable settlement-description field of a document page element and handles focus
 * changes for its description, amount and percent entries. CreateSettlementDescriptionElement
 * stacks a caption row, an entry with a placeholder over it, an underline and a row of action
 * buttons. Those buttons open new child documents, the open-document picker or the template list.
 * The focus handlers parse what was typed, check it against allocation rules and write the result
 * back to DocumentExpense. They also keep the shared elementValue and isAssigned fields current
 * and call FormatValueStack and FieldIsAssigned. The button handlers share AllowActionClick and
 * the lazily created popup field.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using CommunityToolkit.Maui.Core.Platform;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;

namespace ZennoRa.Pages;

public partial class DocumentPageElement : AbsoluteLayout
{
    /// <summary>
    /// Builds the whole visual tree for this element and adds it to this layout. From top to bottom
    /// it holds the caption row, the entry with its placeholder overlay, the underline and the
    /// action row. The separator line comes last and is placed from base.HeightRequest, so the
    /// element's height must already be set when this runs.
    /// </summary>
    private void CreateSettlementDescriptionElement()
    {
        IsCreated = true;

        // Null and empty both count as unassigned, so a new, blank description starts unmarked.
        if (string.IsNullOrEmpty(elementValue))
        {
            isAssigned = false;
        }
        else
        {
            isAssigned = true;
        }

        AbsoluteLayout absoluteLayout = new AbsoluteLayout();

        Label elementCaptionText = new Label()
        {
            Text = elementCaption,
            TextColor = HelperConstants.ColorTextBoxBig,
            FontSize = 20,
            HorizontalOptions = LayoutOptions.Center
        };

        // Tail truncation keeps a long caption on a single line.
        elementCaptionText.LineBreakMode = LineBreakMode.TailTruncation;

        StackLayout smallStackLayout = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 1,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(20, 0, 0, 0)
        };
        smallStackLayout.Children.Add(elementCaptionText);
        smallStackLayout.Children.Add(mandatoryMarkImage);

        StackLayout descriptionUnderlineLayout = smallStackLayout;
        // The underline's width, App.PageWidth - 100, matches the WidthRequest given to the
        // description entry below, so the line spans the entry.
        DalrodexUnderline descriptionUnderline = new DalrodexUnderline(2, App.PageWidth - 100, HelperConstants.ColorUnderlineTextBoxBig);

        descriptionUnderline.Opacity = 0.6;

        StackLayout fieldLayout = new StackLayout();
        fieldLayout.Margin = new Thickness(40, 0, 40, 0);
        fieldLayout.Children.Add(descriptionUnderline);
        StackLayout descriptionUnderlineLayout2 = fieldLayout;

        // Each action uses the same image for both of its image arguments. The handler only acts
        // when AllowActionClick and documentPage.AllowEdit are both true. A Pending or Rejected
        // pre-approval stops it with an alert, and so does a page that is not synchronized with
        // online.
        MainBarAction createExpenseAction = new MainBarAction(ImageSource.FromFile("credit_card_lightblue.png"), ImageSource.FromFile("credit_card_lightblue.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        // Only this action has the extra PaymentTypesAllNotSelectable(2) check. If it returns
        // true, an error is shown and no document is created.
        createExpenseAction.MainAction = async () =>
        {
            if (AllowActionClick && documentPage.AllowEdit)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else if (DataStructure.PaymentTypesAllNotSelectable(2))
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.PaymentType_AllNotSelectable_Err, DalrodexResources.Message_OK);
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        // Clearing AllowActionClick before navigating makes later taps on every
                        // action of this element do nothing until the flag is set true again.
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        // Passes 2 as belogngsTo, the same number given to the payment-type check
                        // above.
                        CreateNewDocument(2);
                    }
                    else if (!documentPage.IsSynchronizedWithOnline)
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };
        MainBarAction createMileageAction = new MainBarAction(ImageSource.FromFile("car_lightblue.png"), ImageSource.FromFile("car_lightblue.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        // Follows the same guard chain as the expense action, minus the payment-type check, and
        // passes 1 to CreateNewDocument.
        createMileageAction.MainAction = async () =>
        {
            if (AllowActionClick && documentPage.AllowEdit)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        CreateNewDocument(1);
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };
        MainBarAction createPerDiemAction = new MainBarAction(ImageSource.FromFile("perdiemicon_white.png"), ImageSource.FromFile("perdiemicon_white.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        // Follows the same guard chain as the mileage action and passes 8 to CreateNewDocument.
        createPerDiemAction.MainAction = async () =>
        {
            if (AllowActionClick && documentPage.AllowEdit)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        CreateNewDocument(8);
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };

        MainBarAction selectOpenDocumentsAction = new MainBarAction(ImageSource.FromFile("plus_white.png"), ImageSource.FromFile("plus_white.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        // Checks AllowActionClick but not AllowEdit. This action is only reachable from the row or
        // the popup, and both are built only inside the AllowEdit branch below.
        selectOpenDocumentsAction.MainAction = async () =>
        {
            if (AllowActionClick)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        SelectDocumentPage selectDocumentPage = new SelectDocumentPage();
                        // Gives the picker a reference to the current page, so the chosen
                        // documents can be tied to this settlement.
                        selectDocumentPage._DocumentPage = documentPage;
                        Navigation.PushAsync(selectDocumentPage, true);
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };
        MainBarAction createFromTemplateAction = new MainBarAction(ImageSource.FromFile("quicksettlementtemplate_white.png"), ImageSource.FromFile("quicksettlementtemplate_white.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        createFromTemplateAction.MainAction = async () =>
        {
            if (AllowActionClick)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        AllowActionClick = false;
                        documentPage.CloseSettlementPopupSelection(popup);
                        // The template list receives the settlement expense through
                        // SettlementDocument, so a document created from a template can be linked
                        // to it.
                        TemplateListPage templateListPage = new TemplateListPage(null, false, DocumentList.Expense);
                        templateListPage.SettlementDocument = DocumentExpense;
                        await Navigation.PushAsync(templateListPage, true);
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };

        MainBarAction showListAction = new MainBarAction(ImageSource.FromFile("assistmoreoptions_white.png"), ImageSource.FromFile("assistmoreoptions_white.png"), true, true)
        {
            MainActionColor = HelperConstants.ColorForegroundBlue
        };
        // Toggles the secondary-action popup. The first tap creates it with the select and
        // template actions and shows it. Later tap's close it if visible and reopen it otherwise.
        // The popup is kept in the shared popup field, which the other handlers close before
        // navigating.
        showListAction.MainAction = async () =>
        {
            if (AllowActionClick)
            {
                if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
                {
                    await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, "Pending Pre-approval", DalrodexResources.Message_OK);
                    return;
                }
                else
                {
                    if (documentPage.IsSynchronizedWithOnline)
                    {
                        if (popup == null)
                        {
                            popup = new SettlementSelectionPopup(selectOpenDocumentsAction, DalrodexResources.SettlementList_SelectDocument, createFromTemplateAction, DalrodexResources.SettlementList_CreateFromTemplate);
                            documentPage.ShowSettlementPopupSelection(popup, this);
                        }
                        else if (popup.IsVisible)
                        {
                            documentPage.CloseSettlementPopupSelection(popup);
                        }
                        else
                        {
                            documentPage.ShowSettlementPopupSelection(popup, this);
                        }
                    }
                    else
                    {
                        await documentPage.DisplayAlert(DalrodexResources.ExpenseState_Settlement, DalrodexResources.Settlement_CannotAddDocumentBeforeSync_Err, DalrodexResources.Message_OK);
                    }
                }
            }
        };

        StackLayout settlementDocumentsActionStackLayout = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 2, 0, 0),
            Spacing = 20
        };

        // Counts the enabled create actions to choose the row layout. With all three enabled, the
        // row shows them plus showListAction, and select and template move into the popup.
        // Otherwise both secondary actions sit in the row. For example, expense and mileage only
        // give expense, mileage, select and template, while none enabled gives just select and
        // template. Without AllowEdit the row stays empty.
        int actionCount = 0;
        if (documentPage.AllowEdit)
        {

            if (DataStructure.ExpenseEnabled)
            {
                settlementDocumentsActionStackLayout.Children.Add(createExpenseAction);
                ++actionCount;
            }
            if (DataStructure.MileageEnabled)
            {
                settlementDocumentsActionStackLayout.Children.Add(createMileageAction);
                ++actionCount;
            }
            if (DataStructure.PerDiemEnabled)
            {
                settlementDocumentsActionStackLayout.Children.Add(createPerDiemAction);
                ++actionCount;
            }
            if (actionCount == 3)
            {
                settlementDocumentsActionStackLayout.Children.Add(showListAction);
            }
            else
            {
                settlementDocumentsActionStackLayout.Children.Add(selectOpenDocumentsAction);
                settlementDocumentsActionStackLayout.Children.Add(createFromTemplateAction);
            }
        }

        // The entry starts from elementValue, and its focus events drive placeholder hiding and
        // the write-back of the typed text.
        settlementDescriptionValue = new DoneEntry(FieldName)
        {
            Text = elementValue,
            IsEnabled = ElementIsEnabled,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = HelperConstants.ColorTextBoxBig,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        settlementDescriptionValue.Unfocused += SettlementDescriptionValue_Unfocused;
        settlementDescriptionValue.Focused += SettlementDescriptionValue_Focused;

        // The two branches differ only in HeightRequest: 55 on Android and 40 elsewhere. Margin
        // and width are the same.
        if (Device.RuntimePlatform == "Android")
        {
            settlementDescriptionValue.HeightRequest = 55;
            settlementDescriptionValue.Margin = new Thickness(50, 0, 50, 0);
            settlementDescriptionValue.WidthRequest = App.PageWidth - 100;
        }
        else
        {
            settlementDescriptionValue.HeightRequest = 40;
            settlementDescriptionValue.Margin = new Thickness(50, 0, 50, 0);
            settlementDescriptionValue.WidthRequest = App.PageWidth - 100;
        }
        // Tapping anywhere on the element moves focus to the entry, but only while the page allows
        // editing.
        SetupTabGesture(() =>
        {
            if (documentPage.AllowEdit)
            {
                settlementDescriptionValue.Focus();

            }
        });
        AbsoluteLayout absoluteLayout2 = new AbsoluteLayout();
        // The entry and placeholderLabel share the origin of absoluteLayout2, so the label lies
        // over the entry. It is added second, so it draws on top, and
        // SettlementDescriptionValue_Focused hides it.
        AbsoluteLayout.SetLayoutBounds(settlementDescriptionValue, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        absoluteLayout2.Children.Add(settlementDescriptionValue);
        absoluteLayout2.Children.Add(placeholderLabel);

        StackLayout verticalStackLayout = new StackLayout
        {
            Margin = new Thickness(0, 15, 0, 0),
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = App.PageWidth,
            Spacing = 11
        };
        verticalStackLayout.Children.Add(descriptionUnderlineLayout);
        verticalStackLayout.Children.Add(absoluteLayout2);
        verticalStackLayout.Children.Add(descriptionUnderlineLayout2);
        verticalStackLayout.Children.Add(settlementDocumentsActionStackLayout);
        StackLayout elementLabelLayout = verticalStackLayout;

        absoluteLayout.Children.Add(elementLabelLayout);
        this.Children.Add(absoluteLayout);

        // One unit above the bottom edge: with a HeightRequest of 120 the separator sits at y 119.
        AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, base.HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        this.Children.Add(seperatorLine);

    }

    /// <summary>
    /// Creates a child expense for this settlement and opens it in a new DocumentPage. The file
    /// name is "Exp_" plus the UTC time down to milliseconds, plus ".expense". Default values load
    /// first. The settlement defaults, taken from the parent's ExpenseId and dynFieldValues, are
    /// inserted after them, and lookups with a single option are filled last. The new page is
    /// flagged DocumentCreatedFromSettlement before it is pushed.
    /// </summary>
    private async Task CreateNewDocument(int belogngsTo)
    {
        DateTime utcDateTimeNow = DateTime.UtcNow;
        var docExt = ".expense";
        var fileName = utcDateTimeNow.ToString("Exp_yyyyMMddHHmmssfff") + docExt;
        Expense newExpense = new Expense(fileName, belogngsTo);
        await newExpense.LoadDefaultValuesAsync();
        newExpense.InsertSettlementDefaultValues(DocumentExpense.ExpenseId, DocumentExpense.dynFieldValues);
        newExpense.InsertLookupValuesIfOnlyOne();
        DocumentPage documentPage = new DocumentPage(newExpense, true, false, false, false, null);
        documentPage.DocumentCreatedFromSettlement = true;
        await Navigation.PushAsync(documentPage);
    }

    /// <summary>
    /// Both comma and period are turned into DataStructure.DecimalSeparator before parsing, so
    /// either key works. The value is rounded to four places. Input of 12.5 shows as "12.50" in the
    /// app number culture. A value of 100 or more, or one that fails to parse, empties the field's
    /// text.
    /// </summary>
    private async void AmountPercentValue_Unfocused(object sender, FocusEventArgs e)
    {
        Entry returnedSender = (Entry)sender;

        double tempPercentValue = 0;
        try
        {
            tempPercentValue = DataStructure.GetDoubleFromString(returnedSender.Text.Replace(",", DataStructure.DecimalSeparator).Replace(".", DataStructure.DecimalSeparator), false);

            tempPercentValue = Math.Round(tempPercentValue, 4);
            if (tempPercentValue >= 100)
            {
                amountPercentValue.Text = string.Empty;
            }
            else
            {
                amountPercentValue.Text = tempPercentValue.ToString("0.00", App.AppNumberCultureInfo);
            }
        }
        catch
        {
            amountPercentValue.Text = string.Empty;
        }
        // The pct is stored with AppNumberCultureInfo, while the amounts below use
        // AppLocalCultureInfo.
        DocumentExpense.AmountPct = tempPercentValue.ToString(App.AppNumberCultureInfo);

        // If the allocation pct cannot be applied, the user sees the master pct. The pct and
        // amount are cleared and the field takes focus again. Otherwise the amount is derived from
        // the pct for this AllocationId, rounded to four places and shown. It is stored in
        // elementValue and Amount, and UpdateAmountFromId(true) then runs.
        if (!AllocationDefinition.UpdatePctAmountFromId())
        {
            await documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, string.Format(DalrodexResources.Allocation_PctAmountToBig_Err, AllocationDefinition.MasterPctAmount().ToString()), DalrodexResources.Message_OK);
            amountPercentValue.Text = string.Empty;
            DocumentExpense.AmountPct = string.Empty;
            this.amountPercentValue.Focus();
            amountPercentValue.Text = string.Empty;
            DocumentExpense.Amount = string.Empty;
        }
        else
        {
            double newAmountValue = AllocationDefinition.GetAmountFromPct(DocumentExpense.AllocationId);
            newAmountValue = Math.Round(newAmountValue, 4);

            decimalValue.Text = DocumentExpense.FormatDoubleValue("AMOUNT", newAmountValue, true, true);
            elementValue = newAmountValue.ToString(App.AppLocalCultureInfo);
            DocumentExpense.Amount = newAmountValue.ToString(App.AppLocalCultureInfo);
            AllocationDefinition.UpdateAmountFromId(true);
        }
    }

    /// <summary>
    /// amountFieldBefore keeps the previous value so it can be restored when the new one is
    /// rejected. unfocusingField stays true for the whole handler, across the awaits, and is
    /// cleared only at the end.
    /// </summary>
    private async void AmountValue_Unfocused(object sender, FocusEventArgs e)
    {
        Entry returnedSender = (Entry)sender;

        double tempAmountDec = 0;

        string amountFieldBefore = elementValue;
        DocumentDataIsChanged = true;
        unfocusingField = true;
        try
        {
            // A lone "-" is the text AmountValue_Focused shows for an empty negative amount, so it
            // is treated as no input.
            string amountToConvert = returnedSender.Text == "-" ? string.Empty : returnedSender.Text;
            // Only on iOS are comma and period turned into the decimal separator before parsing.
            if (Device.RuntimePlatform == "iOS" && !string.IsNullOrEmpty(amountToConvert))
            {
                amountToConvert = returnedSender.Text.Replace(",", DataStructure.DecimalSeparator);
                amountToConvert = amountToConvert.Replace(".", DataStructure.DecimalSeparator);
            }
            tempAmountDec = DataStructure.GetDoubleValueFromString(amountToConvert);
            tempAmountDec = Math.Round(tempAmountDec, 4);
            if (tempAmountDec > DataStructure.MaxAmount)
            {
                // The alert is not awaited, so the handler goes on while it is shown.
                _ = documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
                decimalValue.Text = string.Empty;
            }
            else
            {
                DocumentExpense.GetMaxDecimalPlaces("AMOUNT", false);
                decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatDoubleValue("AMOUNT", tempAmountDec, true, true));
            }
        }
        catch
        {
            decimalValue.Text = string.Empty;
        }
        // Positive values are always accepted. Negatives are accepted when the entry allows them
        // or the page reports a negative allocation amount. When negatives are off, the second
        // branch also accepts a negative if the expense IsNegativeAmount. Zero clears the field.
        // Any other negative restores the previous value. For example, -5 with all these flags
        // false reverts to amountFieldBefore.
        if (tempAmountDec > 0 || (tempAmountDec < 0 && (decimalValue.NegativeNumberEnabled || documentPage.IsNegativAllocationAmount)))
        {
            elementValue = tempAmountDec.ToString(App.AppLocalCultureInfo);
        }
        else if (decimalValue.NegativeNumberEnabled == false &
            ((tempAmountDec > 0 && DocumentExpense.IsNegativeAmount == false) ||
             (tempAmountDec < 0 && DocumentExpense.IsNegativeAmount == true)))
        {
            elementValue = tempAmountDec.ToString(App.AppLocalCultureInfo);
        }
        else if (tempAmountDec == 0)
        {
            elementValue = string.Empty;
            decimalValue.Text = string.Empty;
        }
        else
        {
            elementValue = amountFieldBefore;
            decimalValue.Text = elementValue;
        }
        if (DocumentExpense.IsAllocation)
        {
            // The check sums the lines' amounts, so this line counts with its new amount.
            DocumentExpense.Amount = elementValue;
            // If the allocation lines would exceed the master amount, the previous value is shown
            // again and the master amount appears in the alert.
            if (!AllocationDefinition.UpdateAmountFromId(false))
            {
                decimalValue.Text = amountFieldBefore;
                string allocationAmountDec = DocumentExpense.FormatDoubleValue("AMOUNT", AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true);
                await documentPage.DisplayAlert("Expense", string.Format(DalrodexResources.Allocation_AmountToBig_Err, allocationAmountDec), DalrodexResources.Message_OK);
                elementValue = amountFieldBefore;
            }
        }
        else if (DocumentExpense.HaveAllocations)
        {
            // Changing a header amount that has allocations removes all of them. A single
            // allocation is changed without asking, while several need the user's confirmation.
            // Declining restores and reformats the previous amount, normalizing its separators on
            // iOS as above.
            bool changeHeaderAmount;
            if (AllocationDefinition.Allocations.Count == 1)
            {
                changeHeaderAmount = true;
            }
            else
            {
                changeHeaderAmount = await documentPage.DisplayAlert("Expense", DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            }
            if (changeHeaderAmount)
            {
                AllocationDefinition.Clear();
                DocumentExpense.allocationList.Clear();
                // UpdateFields(true) refreshes the page after the allocations are cleared.
                documentPage.UpdateFields(true);
            }
            else
            {
                string amountFieldAsDouble = amountFieldBefore;
                elementValue = amountFieldBefore;
                if (Device.RuntimePlatform == "iOS")
                {
                    amountFieldAsDouble = elementValue.Replace(",", DataStructure.DecimalSeparator);
                    amountFieldAsDouble = amountFieldAsDouble.Replace(".", DataStructure.DecimalSeparator);
                }

                double amountDec = DataStructure.GetDoubleFromString(amountFieldAsDouble, false);

                string amountStr = DocumentExpense.FormatDoubleValue("AMOUNT", amountDec, true, true);
                decimalValue.Text = amountStr;
            }
            // HeaderAmount takes the newly typed value only when the user accepted the change.
            if (changeHeaderAmount)
            {
                AllocationDefinition.HeaderAmount = tempAmountDec;
            }
        }
        // Written after every branch above, so any reverted value also replaces the expense
        // amount.
        DocumentExpense.Amount = elementValue;

        // The assigned state comes from the entry's displayed text, not from elementValue.
        isAssigned = string.IsNullOrEmpty(decimalValue.Text) ? false : true;

        FormatValueStack();
        FieldIsAssigned(isAssigned);

        // The local-currency amount is recalculated from the new Amount before the keyboard is
        // hidden.
        documentPage.UpdateAmountLCY();
        await this.decimalValue.HideKeyboardAsync(CancellationToken.None);

        unfocusingField = false;
    }

    /// <summary>
    /// Hides the placeholder overlay as soon as the entry takes focus.
    /// </summary>
    private void SettlementDescriptionValue_Focused(object sender, FocusEventArgs e)
    {
        placeholderLabel.IsVisible = false;
    }

    /// <summary>
    /// Copies the typed description into elementValue and updates the assigned state and value
    /// display. Empty or null text makes the field unassigned.
    /// </summary>
    private void SettlementDescriptionValue_Unfocused(object sender, FocusEventArgs e)
    {
        elementValue = settlementDescriptionValue.Text;

        isAssigned = string.IsNullOrEmpty(settlementDescriptionValue.Text) ? false : true;

        FormatValueStack();
        FieldIsAssigned(isAssigned);
    }

    /// <summary>
    /// Switches the amount to its editing form when the entry gains focus. It clears the OCR
    /// background for AMOUNT and reformats with the third FormatDoubleValue argument set to false,
    /// where the unfocus handler passes true. A zero amount shows "-" when the expense
    /// IsNegativeAmount and empty text otherwise. Parse errors are ignored and leave the text as it
    /// was.
    /// </summary>
    private void AmountValue_Focused(object sender, FocusEventArgs e)
    {
        Entry returnedSender = (Entry)sender;

        placeholderLabel.IsVisible = false;

        SetOcrBackgrounColor("AMOUNT", false);

        double amountFocused = 0;
        try
        {
            amountFocused = DataStructure.GetDoubleFromString(returnedSender.Text, false);
            DocumentExpense.GetMinDecimalPlaces("AMOUNT", false);

            decimalValue.Text = amountFocused == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty :
                DocumentExpense.FormatDoubleValue("AMOUNT", amountFocused, false, true);

        }
        catch { }
    }

    /// <summary>
    /// Does the same focus reformatting for the percent entry, using the AMOUNT decimal places and
    /// the same "-" rule for zero.
    /// </summary>
    private void AmountPercentValue_Focused(object sender, FocusEventArgs e)
    {
        Entry returnedSender = (Entry)sender;

        double amountPercentFocused = 0;
        try
        {
            amountPercentFocused = DataStructure.GetDoubleFromString(amountPercentValue.Text, false);
            DocumentExpense.GetMinDecimalPlaces("AMOUNT", false);

            amountPercentValue.Text = amountPercentFocused == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty :
                DocumentExpense.FormatDoubleValue("AMOUNT", amountPercentFocused, false, true);

        }
        catch { }
    }

    /// <summary>
    /// Reads documentPage.DocumentExpense on each access, so every handler sees the page's current
    /// expense. documentPage must be set before any of them runs.
    /// </summary>
    private Expense DocumentExpense
    {
        get
        {
            return documentPage.DocumentExpense;
        }
    }
}
