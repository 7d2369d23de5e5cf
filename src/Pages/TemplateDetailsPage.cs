/*
 * Shows one saved template (route, expense or per diem) as a read-only detail page. The
 * constructor stores the list page, the template and the create flag.
 * InitializeTemplateDetailsPage builds the top bar and every field element from the template's
 * data. CreateTemplateDetailsPage then stacks those elements in a fixed order inside a ScrollView,
 * and the result becomes the page content. The right header button either saves a new template
 * through the list page and returns, or swaps this page for a DocumentPage for editing.
 */
using System.ComponentModel;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Microsoft.Maui.Controls;


namespace ZennoRa.Pages;

public class TemplateDetailsPage : ContentPage
{
    DocumentPageTopBar pageTopBar;
    DocumentPageTemplate documentPageContent;
    AllocationSelectControl allocationSelectControl;
    StackLayout templateDetailStack;
    EntryNameFieldElement nameField;
    TextFieldElement fromAddressField, toAddressField;
    EntryFieldElement distanceField;
    TextFieldElement descriptionField;
    TextFieldElement descriptionField2;
    Image mapImage;

    /// <summary>
    /// These lists are filled during initialization in the order fields are found. Layout appends
    /// all code entries first, then booleans, then texts, so list order is the on-screen order
    /// within each group.
    /// </summary>
    List<EntryFieldElement> ListOfCodeElements = new List<EntryFieldElement>();
    List<BooleanFieldElement> ListOfBoolElements = new List<BooleanFieldElement>();
    List<TextFieldElement> ListOfTextElements = new List<TextFieldElement>();

    TemplateListPage templateList;
    Expense templateDetails;

    string nameValue;
    string fromAddressValue;
    string toAddressValue;
    string pageTitle;
    /// <summary>
    /// Decides whether the name field can be edited and whether the right button saves the template
    /// or opens editing.
    /// </summary>
    bool createNewMode;

    #region Constructors

    public TemplateDetailsPage(TemplateListPage templateList, Expense template, bool createNew)
    {
        Shell.SetNavBarIsVisible(this, false);
        this.templateList = templateList;
        this.templateDetails = template;
        this.createNewMode = createNew;

        // Initialization must run before layout. Layout reads nameField, the description fields
        // and the element lists, and templateDetailStack is only created at the end of
        // initialization.
        InitializeTemplateDetailsPage();
        CreateTemplateDetailsPage();
        this.Content = documentPageContent;
    }
    #endregion

    #region Initialization

    private void InitializeTemplateDetailsPage()
    {
        BackgroundColor = Colors.White;
        // The title stays empty if the template is none of the three kinds checked below.
        pageTitle = string.Empty;

        if (templateDetails.IsRouteTemplate)
            pageTitle = DalrodexResources.TemplateDetail_MileageDetail_Title;
        else if (templateDetails.IsExpenseTemplate)
            pageTitle = DalrodexResources.TemplateDetail_ExpenseDetail_Title;
        else if (templateDetails.IsPerDiemTemplate)
            pageTitle = DalrodexResources.PerDiemDetail_PageTitle;
        
        pageTopBar = new DocumentPageTopBar(pageTitle);
        pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
        pageTopBar.RightButtonActionText = createNewMode ? DalrodexResources.HeaderAction_Save_Title : DalrodexResources.ActionMenu_Editing;

        pageTopBar.LeftButtonAction = async () =>
        {
            await Navigation.PopAsync(true);
        };

        // The name is read from nameField at click time, not from the nameValue field, so text
        // typed into the element is what gets saved.
        pageTopBar.RightButtonAction = async () =>
        {
            if (createNewMode)
            {
                // A new template needs a non-empty name. The name is copied into RouteName before
                // SaveTemplate, and the page closes only after saving. With no name, an alert is
                // shown and the page stays open.
                if (!string.IsNullOrEmpty(nameField.FieldValue))
                {
                    templateDetails.RouteName = nameField.FieldValue;
                    await templateList.SaveTemplate(templateDetails);
                    await Navigation.PopAsync(true);
                }
                else
                {
                    await DisplayAlert(pageTitle, DalrodexResources.Template_NameNotDefined_Err, DalrodexResources.Message_OK);
                }
            }
            else
            {
                // The DocumentPage is inserted beneath this page and this page is then popped, so
                // the back stack holds the DocumentPage in this page's place.
                Navigation.InsertPageBefore(new DocumentPage(templateDetails, false, false, false, true, null), this);
                await Navigation.PopAsync(true);
            }
        };

        nameValue = templateDetails.RouteName;
        // The address name is put in front of the detail text unless that text already starts with
        // it. For example, name "Home" with details "A\nB" becomes "Home\nA\nB", but details
        // "Home\nA" are left unchanged.
        var fromString = templateDetails.AddressFrom.GetDetailsWithNewline();
        var fromStringNew = fromString.StartsWith(templateDetails.AddressFrom.AddressName) ? fromString : templateDetails.AddressFrom.AddressName + "\n" + fromString;
        fromAddressValue = fromStringNew;
        var toString = templateDetails.AddressTo.GetDetailsWithNewline();
        var toStringNew = toString.StartsWith(templateDetails.AddressTo.AddressName) ? toString : templateDetails.AddressTo.AddressName + "\n" + toString;
        toAddressValue = toStringNew;

        // NameValue here only returns the value stored above. The property setters must not be
        // called before these elements exist, because they write to the element.
        nameField = new EntryNameFieldElement(DalrodexResources.Attendee_NameLabel, NameValue) {IsEnabled = createNewMode};
        fromAddressField = new TextFieldElement(DalrodexResources.FromAddress_FieldCaption, FromAddressValue) {FieldIsEnabled = false};
        toAddressField = new TextFieldElement(DalrodexResources.ToAddress_FieldCaption, ToAddressValue) {FieldIsEnabled = false};
        distanceField = new EntryFieldElement(templateDetails.GetFieldCaption("DISTANCE"), templateDetails.Distance.DistanceEntered, false, true) { ElementIsEnabled = false };
        descriptionField = new TextFieldElement(templateDetails.GetFieldCaption("DESCRIPTION"), templateDetails.Description) {FieldIsEnabled = false};
        descriptionField2 = new TextFieldElement(templateDetails.GetFieldCaption("DESCRIPTION 2"), templateDetails.Description2) {FieldIsEnabled = false};
        // The map is a square as wide as the page. AspectFill crops the picture to fill the square
        // rather than letting it bleed outside.
        mapImage = new Image()
        {
            WidthRequest = App.PageWidth,
            HeightRequest = App.PageWidth,
            Aspect = Aspect.AspectFill,
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 1, 0, 0)
        };

        if (templateDetails.IsRouteTemplate)
        {
            // Only the first image in the list is shown. With no image, the "empty.png"
            // placeholder is used, and ".jpg" is appended to the name GetOrgRouteImageFilename
            // returns.
            var imageName = templateDetails.imageList.Any() ? templateDetails.imageList[0] : string.Empty;

            if (!string.IsNullOrEmpty(imageName))
            {
                var imageFilename = templateDetails.GetOrgRouteImageFilename(imageName);
                mapImage.Source = ImageSource.FromFile(imageFilename+".jpg");
            }
            else
            {
                mapImage.Source = ImageSource.FromFile("empty.png");
            }
        }

        
        // The same condition is checked again during layout. If they ever differ, layout would add
        // a null control.
        if (templateDetails.IsExpenseTemplate && templateDetails.HaveAllocations)
        {
            allocationSelectControl = new (templateDetails, false) { IsEnabled = false };
            allocationSelectControl.UpdateField();
        }


        // Fixed fields are added in this order. Each appears only if it has a value and is
        // configured, so fields that don't apply to a given kind of template simply drop out.
        AddCodeElement("AMOUNT");
        AddCodeElement("CURRENCY");
        AddCodeElement("PAYMENT TYPE");
        AddCodeElement("EXPENSE TYPE");
        
        // Attendees are only looked up when the list exists and has at least one entry.
        if (templateDetails.attendeeList != null && templateDetails.attendeeList.Any())
            AddCodeElement("ATTENDEES");
        
        AddCodeElement("COUNTRY/REGION");

        AddCodeElement("P-PER DIEM GROUP");
        AddCodeElement("P-DESCRIPTION");
        AddCodeElement("P-DESCRIPTION 2");
        AddCodeElement("P-DEP. COUNTRY/REG");
        AddCodeElement("P-DEST. COUNTRY/REG");

        // Dynamic fields follow the fixed ones, in the dictionary's enumeration order. Each is
        // sorted by the type DataStructure reports for its key. Empty values, unconfigured keys
        // and types other than CODE, INTEGER, BOOLEAN and TEXT are not shown.
        foreach (var dynField in templateDetails.dynFieldValues)
        {
            var name = templateDetails.GetFieldCaption(dynField.Key);
            var value = dynField.Value;
            var type = DataStructure.GetFieldType(dynField.Key);

            if (templateDetails.IsFieldConfigured(dynField.Key))
            {
                if (!string.IsNullOrEmpty(value) && (type == ZennoRa.DocumentFieldType.CODE ||
                                                     type == ZennoRa.DocumentFieldType.INTEGER))
                {
                    this.ListOfCodeElements.Add(new EntryFieldElement(name, value, false, true)
                        { ElementIsEnabled = false });
                }
                else if (!string.IsNullOrEmpty(value) && type == ZennoRa.DocumentFieldType.BOOLEAN)
                {
                    // CASH/PRIVATE CARD is shown only when DataStructure.CorporateCreditCard is
                    // set, while every other boolean is always shown. The box is checked for "1"
                    // or any casing of "true": "True" gives checked, "0" or "yes" gives unchecked.
                    if (dynField.Key == "CASH/PRIVATE CARD" && DataStructure.CorporateCreditCard)
                        this.ListOfBoolElements.Add(new BooleanFieldElement(name, value == "1" || value.ToLower() == "true")
                        {
                            IsEnabled = false
                        });
                    else if (dynField.Key != "CASH/PRIVATE CARD")
                        this.ListOfBoolElements.Add(new BooleanFieldElement(name, value == "1" || value.ToLower() == "true")
                        {
                            IsEnabled = false
                        });
                }
                else if (!string.IsNullOrEmpty(value) && type == ZennoRa.DocumentFieldType.TEXT)
                {
                    this.ListOfTextElements.Add(new TextFieldElement(name, value)
                        { IsEnabled = false });
                }
            }
        }
        
        // The stack is created empty here and filled during layout.
        templateDetailStack = new StackLayout { Spacing = 0, Padding = new Thickness(0, 0, 0, 0) };
    }

    /// <summary>
    /// Adds one fixed field as a disabled entry. The value normally comes from GetFieldValue, but
    /// ATTENDEES uses FormatAttendeeValue and AMOUNT on an expense uses FormatAmountValue on the
    /// Amount property. The override happens before the emptiness check, so a formatted value can
    /// make a field visible that GetFieldValue alone would hide.
    /// </summary>
    private void AddCodeElement(string fieldName)
    {
        var fieldValue = templateDetails.GetFieldValue(fieldName);

        if (fieldName == "ATTENDEES")
            fieldValue = templateDetails.FormatAttendeeValue();

        var fieldCaption = templateDetails.GetFieldCaption(fieldName);

        if (templateDetails.IsExpense && fieldName == "AMOUNT")
            fieldValue = templateDetails.FormatAmountValue("AMOUNT", templateDetails.Amount, true, true, false);

        if (!string.IsNullOrEmpty(fieldValue) && templateDetails.IsFieldConfigured(fieldName))
            this.ListOfCodeElements.Add(new EntryFieldElement(fieldCaption, fieldValue, false, true) { ElementIsEnabled = false });
    }
    #endregion

    #region Layout
    /// <summary>
    /// On screen the order is: name, then from, to and distance for routes, then both descriptions,
    /// code entries, booleans, texts, the route map and finally the allocation control.
    /// </summary>
    private void CreateTemplateDetailsPage()
    {
        templateDetailStack.Children.Add(nameField);

        if (templateDetails.IsRouteTemplate)
        {
            templateDetailStack.Children.Add(fromAddressField);
            templateDetailStack.Children.Add(toAddressField);
            templateDetailStack.Children.Add(distanceField);
        }

        // The description elements are always built, but each is added only here, when its value
        // is non-empty and the field is configured.
        if (!string.IsNullOrEmpty(descriptionField.FieldValue) && templateDetails.IsFieldConfigured("DESCRIPTION"))
            templateDetailStack.Children.Add(descriptionField);

        if (!string.IsNullOrEmpty(descriptionField2.FieldValue) && templateDetails.IsFieldConfigured("DESCRIPTION 2"))
            templateDetailStack.Children.Add(descriptionField2);

        foreach (var codeElement in ListOfCodeElements)
            templateDetailStack.Children.Add(codeElement);

        foreach (var boolElement in ListOfBoolElements)
            templateDetailStack.Children.Add(boolElement);

        foreach (var textElement in ListOfTextElements)
            templateDetailStack.Children.Add(textElement);

        if (templateDetails.IsRouteTemplate)
        {
            templateDetailStack.Children.Add(mapImage);
        }

        if (templateDetails.IsExpenseTemplate && templateDetails.HaveAllocations)
        {
            templateDetailStack.Children.Add(allocationSelectControl);
        }

        // The scroll view wraps the whole stack, so long templates with many dynamic fields stay
        // reachable.
        var templateScrollLayout = new ScrollView()
        {
            Content = templateDetailStack
        };

        documentPageContent = new DocumentPageTemplate(pageTopBar, templateScrollLayout, false, true);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Each setter updates both the stored string and the visible element, keeping the two in step.
    /// Setting any of them before initialization would dereference a null element.
    /// </summary>
    public string NameValue
    {
        get { return nameValue; }
        set
        {
            nameValue = value;
            nameField.FieldValue = value;
        }
    }

    public string ToAddressValue
    {
        get { return toAddressValue; }
        set
        {
            toAddressValue = value;
            toAddressField.FieldValue = value;
        }
    }

    public string FromAddressValue
    {
        get { return fromAddressValue; }
        set
        {
            fromAddressValue = value;
            fromAddressField.FieldValue = value;
        }
    }

    #endregion
}
