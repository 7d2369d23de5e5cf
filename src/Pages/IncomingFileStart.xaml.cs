/*
 * Shows the first step for handling an incoming file: the user picks the company and whether the
 * file goes into a new expense, a new mileage entry or an existing document. The constructor
 * builds the controls first and then places them in a page template, so the two setup methods must
 * run in that order. The Next button turns the selected radio index into a new Expense opened in
 * DocumentPage, or into the existing-document selection page. The page reads shared state from
 * DataStructure and App.ExpensesFolder, and it follows the metadata loading flag only while it is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Resx;

namespace ZennoRa.Pages;

public class IncomingFileStart : ContentPage
{
    private DocumentPageTopBar pageTopBar;
    private Custom_Controls.DocumentPageTemplate documentPageContent;
    private Custom_Controls.DocumentFields.CodeFieldElement companySelectionField;
    private Custom_Controls.DocumentFields.RadioButtonFieldElement radioButtons;
    private Label helperTextCompanySelection;
    private Label helperTextAttachmentSelection;
    private StackLayout contentStack;
    private bool createNewExpense = true;

    public IncomingFileStart()
    {
        Shell.SetNavBarIsVisible(this, false);
        InitiallizeIncomingFileStart();
        CreateIncomingFileStart();
        
        // The page subscribes to a long-lived object only while it is shown (see OnAppearing and
        // OnDisappearing), so the handler does not keep this page reachable after it closes.

        Content = documentPageContent;
    }

    /// <summary>
    /// Removes the handler again if the page is finalized without OnDisappearing having run;
    /// removing a handler that is not attached does nothing.
    /// </summary>
    ~IncomingFileStart() {
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the work is moved to the main thread before
    /// any control is changed. Only the MetadataIsLoading property is handled.
    /// </summary>
    private void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            if (e.PropertyName == "MetadataIsLoading")
            {
                LoadingData(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
            }
        });
    }

    /// <summary>
    /// Shows the progress state while metadata loads. When loading ends, it reads the company name
    /// again so the field shows the company that is now current.
    /// </summary>
    private void LoadingData(bool metadataIsLoading) {
        documentPageContent.IsProgressing = metadataIsLoading;
        if (!metadataIsLoading) {
            companySelectionField.Value = DataStructure.CurrentCompanyName;
        }
    }

    private void InitiallizeIncomingFileStart() 
    {
        BackgroundColor = HelperConstants.ColorBackgroundColor;
        
        pageTopBar = new DocumentPageTopBar(DalrodexResources.Attachment_PageTitle)
        {
            LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
            RightButtonActionText = DalrodexResources.HeaderAction_Next_Title
        };
        // Cancel drops the whole navigation stack back to the root page rather than popping just
        // this page.
        pageTopBar.LeftButtonAction = async () =>
        {
            await Navigation.PopToRootAsync(true); 
        };
        // The radio indexes depend on which options were added below. With mileage shown, 0 is new
        // expense, 1 is new mileage and 2 is existing. Without it, 0 is new expense and 1 is
        // existing. The third branch covers the existing choice in both layouts because the
        // mileage condition is tested first.
        pageTopBar.RightButtonAction = async () =>
        {
            if (createNewExpense)
            {
                if (radioButtons.RadioButtonIndex == 0)
                    CreateNewExpense(2);
                else if (DataStructure.AllowMileageAttachment && DataStructure.MileageEnabled && radioButtons.RadioButtonIndex == 1)
                    CreateNewExpense(1);
                else if (radioButtons.RadioButtonIndex == 1 || radioButtons.RadioButtonIndex == 2)
                {
                    // Opening the selection page is refused when there is nothing to attach to.
                    if (!AnyExistingOpenDocument())
                        await DisplayAlert(DalrodexResources.Attachment_PageTitle, DalrodexResources.IncomingFile_NoExistingFileDocument_Err, DalrodexResources.Message_OK);
                    else
                        await Navigation.PushAsync(new IncomingFileSelectExistingExpense(DataStructure.DocumentSelectionType.IncomingFile));
                }
                else
                {
                    // Reached for any index other than 0, 1 or 2, such as a negative one.
                    await DisplayAlert(DalrodexResources.Attachment_PageTitle, DalrodexResources.IncomingFile_ChooseWhereToAddAttachment_Err, DalrodexResources.Message_OK);
                }
            }
        };

        List<string> radioOptions = new List<string>();
        radioOptions.Add(DalrodexResources.IncomingFile_AddToNewExpense_Caption);
        
        // The mileage option is offered under the same two flags that the Next handler checks, so
        // the indexes stay in line.
        if (DataStructure.AllowMileageAttachment && DataStructure.MileageEnabled) 
            radioOptions.Add(DalrodexResources.IncomingFile_AddToNewMileage_Caption);
        
        radioOptions.Add(DalrodexResources.IncomingFile_AddToExistingDocument_Caption);

        var actions = radioOptions.ToArray();
        radioButtons = new Custom_Controls.DocumentFields.RadioButtonFieldElement(actions, false, -1)
        {
            Margin = new Thickness(18, 0, 0, 0),
        };

        companySelectionField = new CodeFieldElement(DalrodexResources.Attendee_CompanyLabel, DataStructure.CurrentCompanyName, true);
        helperTextCompanySelection = new Label { TextColor = HelperConstants.ColorForegroundBlue, Margin = new Thickness(18, 0, 0, 0) };
        helperTextAttachmentSelection = new Label { Text = DalrodexResources.IncomingFile_AddAttachmentChooseText + " ..", TextColor = HelperConstants.ColorForegroundBlue, Margin = new Thickness(18, 50, 0, 0) };  

        // A company picker is only offered when there is more than one company to choose from;
        // otherwise the helper text is emptied.
        if (DataStructure.companyList.Count > 1) {
            companySelectionField.CodeAction = () =>
            {
                Navigation.PushModalAsync(new CompanyListSelectionPage(false) { IsModalPage = true });
            };
            helperTextCompanySelection.Text = DalrodexResources.IncomingFile_AddToCompanyText;
        }
        else {
            helperTextCompanySelection.Text = "";
        }

        contentStack = new StackLayout()
        {
            Margin = new Thickness(0, 50, 0, 0),
            WidthRequest = App.PageWidth,    
            Spacing = 15
        };
    }

    /// <summary>
    /// API version 1 counts any draft. Later versions count reminders that are expenses, or mileage
    /// entries when mileage attachments are allowed. Any exception while reading the lists gives
    /// false.
    /// </summary>
    private bool AnyExistingOpenDocument() 
    {
        bool isNotEmpty = false;
        try {
            if (DataStructure.IsApiVersion1)
                isNotEmpty = App.ExpensesFolder.draftList.Any();
            else
                isNotEmpty = App.ExpensesFolder.reminderList.Any(x => x.IsExpense || (x.IsMileage && DataStructure.AllowMileageAttachment));
        }
        catch { }

        return isNotEmpty;
    }

    /// <summary>
    /// The belongsTo value is passed straight to the Expense constructor: 2 for the new-expense
    /// choice and 1 for the mileage choice.
    /// </summary>
    private async void CreateNewExpense(int belongsTo) 
    {
        if (DataStructure.IsLoginToService(true))
        {
            // An empty or null name means the incoming file could not be stored, which leads to
            // the alert and the return to root below.
            string incomingFilename = await App.ExpensesFolder.SetIncomingFile(false);
            if (!String.IsNullOrEmpty(incomingFilename)) {
                // Metadata is missing only if reading it from the service fails and no cached copy
                // exists for the current company GUID.
                if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid)) {
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                }
                else if (!String.IsNullOrEmpty(DataStructure.DublicatedFieldName)) {
                    // The field name is inserted into the localized message through its format
                    // placeholder.
                    string info = String.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, info, DalrodexResources.Message_OK);
                }
                else {
                    DateTime dateTimeUTC = DateTime.UtcNow;
                    string ExtensionExpenseFile = ".expense";
                    // The name is "Exp_", then 17 digits of UTC time down to milliseconds (4 for
                    // the year and 2 each for month, day, hour, minute and second, plus 3 for
                    // milliseconds), then ".expense".
                    string currentFilename = dateTimeUTC.ToString("Exp_yyyyMMddHHmmssfff") + ExtensionExpenseFile;
                    Expense expense = new Expense(currentFilename, belongsTo);
                    // Defaults are loaded before single-option lookups are filled in, so those
                    // lookups are applied on top of the defaults.
                    await expense.LoadDefaultValuesAsync();
                    expense.InsertLookupValuesIfOnlyOne();

                    // Clear any pending fields
                    List<string> missingExpenseInfo = new List<string>();
                    expense.ClearPendingField("EXPENSE TYPE", missingExpenseInfo);
                    missingExpenseInfo.Clear();
            
                    // Set Attachments
                    if (DataStructure.IsImageFile(incomingFilename)) {
                        // Images are attached as an "OtherAttachment" image; any other file type
                        // is attached as a document.
                        expense.SetImage(incomingFilename, "OtherAttachment", true, -1);
                    }
                    else {
                        expense.SetDocument(incomingFilename);
                    }
                
                    // The flags tell the document page that this expense came from an external
                    // incoming file.
                    await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false, null) { IsModalPage = false, IsFromIncomingFile = true, IncomingFileFromExternal = true }, true);
                }
            }
            else {
                await DisplayAlert(DalrodexResources.ExpenseListPageTitle, "Not possible to save file. Please try again.", DalrodexResources.Message_OK);
                await Navigation.PopToRootAsync(true); 
            }
        }
    }

    /// <summary>
    /// Uses the controls created in InitiallizeIncomingFileStart, so it must run after that method.
    /// </summary>
    private void CreateIncomingFileStart() 
    {
        contentStack.Children.Add(helperTextCompanySelection);
        contentStack.Children.Add(companySelectionField);
        contentStack.Children.Add(helperTextAttachmentSelection);
        contentStack.Children.Add(radioButtons);
        // Hides the company helper label when only one company exists.
        helperTextCompanySelection.IsVisible = DataStructure.companyList.Count > 1;
        documentPageContent = new Custom_Controls.DocumentPageTemplate(pageTopBar, contentStack, false, true);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps repeated appearances from attaching the handler twice.
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
        // Changes made while the page was hidden were not observed, so the current loading state
        // is applied directly.
        LoadingData(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
    }

    protected override void OnDisappearing()
    {
        // Detaching here keeps the long-lived expenseInfoPart from raising events on a page that
        // is no longer shown.
        App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        base.OnDisappearing();
    }
}
