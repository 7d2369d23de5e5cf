/*
 * Keeps one document field element's display in sync with its value and relays user actions to the
 * owning documentPage. The Value setter is the main path. It stores the value, copies it into
 * whichever input controls exist, records it through DocumentExpense.InsertFieldValue, and applies
 * type-specific formatting. It ends by calling UpdateField, which decides per field type whether
 * the field counts as assigned, sets the caption size, positions elementStack, and shows or hides
 * placeholderLabel. SetOcrValue feeds recognised receipt text into Value or CurrencyCode; on
 * Android it also adds hidden copies of the value to the layout with PropertyChanged handlers
 * attached. The lookup-icon helpers share the single lookupIconImage control.
 */
using ZennoRa.Custom_Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using System.Dynamic;
using System.Globalization;

namespace ZennoRa.Pages
{
    public partial class DocumentPageElement: AbsoluteLayout
    {
        #region Field

        /// <summary>
        /// Updates the current GUI element according to its field type
        /// </summary>
        public void UpdateField()
        {
            // Field type 8 takes its label text from DocumentExpense.FormatAttendeeValue instead
            // of elementValue, so the text is rebuilt from the expense data on every call.
            if (FieldType == 8)
            {
                elementValueLabel.Text = DocumentExpense.FormatAttendeeValue();
                // An empty label means unassigned: large caption, FieldIsAssigned(false) and the
                // value stack at Y 18. Any text gives a small caption and the stack at Y 5.
                if (String.IsNullOrEmpty(elementValueLabel.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";
                    FieldIsAssigned(false);
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 18, 100, 15));
                }
                else
                {
                    FieldIsAssigned(true);
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, Device.RuntimePlatform == Device.iOS ? 5 : 5, 100, 15));
                }             
            }
            else if (FieldType == 1)
            {
                // Field type 1 judges assignment by editorValue.Text rather than a label, so its
                // state follows the editor's current content.
                if (String.IsNullOrEmpty(editorValue.Text))
                {
                    IsAssigned = false;
                    elementcaptionLabel.CaptionSize = "Large";
                    FieldIsAssigned(false);
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 18, 100, 15));
                    
                }
                else
                {
                    FieldIsAssigned(true);
                    IsAssigned = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    // When assigned, the stack's Y offset depends on the platform: 5 on iOS, 8 on
                    // Android and 10 anywhere else.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 15));
                            break;
                        case Device.Android:
                            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 8, 100, 15));
                            break;
                        default:
                            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 10, 100, 15));
                            break;
                    }
                }
            }
            else
            {  
                // Lookup fields, table-lookup fields and the six airport, harbor and station
                // address names share this branch. That is the same set IsSustainabilityAddress
                // tests, and assignment is read from elementValueLabel.Text.
                if (FieldType == DataStructure.FieldTypeColumn_Lookup || FieldType == DataStructure.FieldTypeColumn_TableLookup || (FieldType == DataStructure.FieldTypeColumn_Address && (FieldName == "FROM AIRPORT" || FieldName == "TO AIRPORT" || FieldName == "FROM HARBOR" || FieldName == "TO HARBOR" || FieldName == "FROM STATION" || FieldName == "TO STATION")))
                {

                    if (String.IsNullOrEmpty(elementValueLabel.Text))
                    {
                        IsAssigned = false;
                        elementcaptionLabel.CaptionSize = "Large";
                        FieldIsAssigned(false);
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 18, 100, 15));
                    }
                    else
                    {
                        // Unlike the other branches, IsAssigned and the bounds are set before
                        // FieldIsAssigned(true). The assigned offset is 8 on iOS and on other
                        // platforms, and 2 on Android.
                        IsAssigned = true;
                        elementcaptionLabel.CaptionSize = "Small";
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 8, 100, 15));
                                break;
                            case Device.Android:
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 2, 100, 15));
                                break;
                            default:
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 8, 100, 15));
                                break;
                        }
                        FieldIsAssigned(true);
                    }
                    // FormatValueStack runs for both the empty and the filled case, after the
                    // bounds have been applied.
                    FormatValueStack();
                } 
           
            else if (FieldType == DataStructure.FieldTypeColumn_Date)
                {
                    // For date fields the label only holds text when the Value setter found an
                    // assigned date, so an empty label here means no date.
                    if (String.IsNullOrEmpty(elementValueLabel.Text))
                    {
                        IsAssigned = false;
                        elementcaptionLabel.CaptionSize = "Large";
                        FieldIsAssigned(false);
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 18, 100, 15));
                        
                    }
                    else
                    {
                        FieldIsAssigned(true);
                        IsAssigned = true;
                        elementcaptionLabel.CaptionSize = "Small";
                        switch (Device.RuntimePlatform)
                        {
                            case Device.iOS:
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 15));
                                break;
                            case Device.Android:
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 2, 100, 15));
                                break;
                            default:
                                // On platforms other than iOS and Android the X position is a
                                // fixed 16 instead of valueStackXCoordinate.
                                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, 100, 15));
                                break;
                        }
                    }
                }
                else if (FieldType == DataStructure.FieldTypeColumn_Boolean)
                {
                    // Boolean fields only update the switch from elementValue and leave IsAssigned
                    // untouched, so the placeholder at the end follows whatever IsAssigned held
                    // before.
                    booleanField.IsToggled = DocumentExpense.GetBooleanValue(elementValue);
                }
                else if (FieldType == DataStructure.FieldTypeColumn_Address && (FieldName == "FROM" || FieldName == "TO"))
                {
                    // The search-process flag is raised before the name is read and lowered
                    // afterwards. FROM reads AddressFrom and TO reads AddressTo.
                    SetAddressSearchProcess(true);
                    string addressName = FieldName == "FROM" ? DocumentExpense.AddressFrom.GetName(true, true) : DocumentExpense.AddressTo.GetName(true, true);
                    addresselementValueLabel.TextValue = addressName;
                    SetAddressSearchProcess(false);
                }
                else if (FieldType == DataStructure.FieldTypeColumn_DateTime && (FieldName == "P-DEPARTURE DATETIME" || FieldName =="P-RETURN DATETIME"))
                {
                    DateTime dateTimeFieldValue;
                    try
                    {
                        // An empty value is replaced by DateTime.MaxValue's text, so elementValue
                        // itself keeps that text and the conversion below parses it back. If
                        // parsing throws, today's date is used, and that date counts as assigned.
                        if (string.IsNullOrEmpty(elementValue)) 
                        {
                            elementValue = DateTime.MaxValue.ToString();
                        }
                        dateTimeFieldValue = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(elementValue);
                    }
                    catch
                    {
                        dateTimeFieldValue = DateTime.Today;
                    }
                    // ToString drops the sub-second ticks, so the parsed maximum lands a fraction
                    // of a second below DateTime.MaxValue. Comparing against MaxValue minus one
                    // hour still treats that value as unassigned, while any real date passes the
                    // test.
                    TimeSpan addedTime = new TimeSpan(1, 0, 0);

                    IsAssigned = dateTimeFieldValue <= DateTime.MaxValue - addedTime;
                    // The date is written into dateTimeValue and formatted only when it is
                    // assigned and the control exists. Otherwise the control is reset to
                    // DateTime.MaxValue and the field is marked unassigned.
                    if (IsAssigned && dateTimeValue is not null)
                    {
                        dateTimeValue.NullableDateTime = dateTimeFieldValue;
                        FieldIsAssigned(true);
                        dateTimeValue.FormatDateTime();
                    }
                    else
                    {
                        dateTimeValue.NullableDateTime = DateTime.MaxValue;
                        FieldIsAssigned(false);
                    }
                }
            }
            // Every branch ends here, so the placeholder is visible exactly when IsAssigned is
            // false after the branch has run.
            placeholderLabel.IsVisible = !IsAssigned;
        }

        #endregion

        #region Global Methods
        /// <summary>
        /// Set visibility of quick image action button.
        /// It can be set start or end of editor/image layout. IsVisible = true/false
        /// </summary>
        /// <param name="isVisible">IsVisible variable is set visibility of quick image action button </param>
        public void QuickImageActionButtonVisibility(bool isVisible)
        {
            // Does nothing when the quick-image button was never created for this element.
            if (browseQuickImagesAction != null)
            {
                browseQuickImagesAction.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// Determines the function when done button is clicked.
        /// After the distance calculation made on GM request than document page is called to review page and validate mandatory fields.
        /// </summary>
        /// <param name="addressTypeSearch">Origin-destination typing information corresponding to from-to</param>
        public void RecalculateDistance(int addressTypeSearch = 0)
        {
            // Passes the from/to search type straight to the page; the default 0 is forwarded
            // unchanged.
            documentPage.SetDistanceField(addressTypeSearch);
        }

        /// <summary>
        /// Mandatory field information entered in the fields is checked and records the mandatory field information
        /// </summary>
        public void UpdateMandatoryFields()
        {
            documentPage.UpdateMandatoryFields();

        }

        /// <summary>
        /// If the country/region field is selected from the lookup other than the records found, the page is 
        /// notified and the lookup information should be validated on the review page.
        /// </summary>
        /// <param name="fieldName">The selected lookup field</param>
        /// <param name="lookupValueSelected">Is a lookup element selected or not</param>
        public void SetFieldIsChanged(string fieldName,bool lookupValueSelected)
        {
            // Only the COUNTRY/REGION field has an effect. The page's IsModifiedCountry flag is
            // set even when no lookup entry was picked. SetOcrBackgrounColor is called with false
            // only when an entry was picked on an expense document.
            if (fieldName == "COUNTRY/REGION")
            {
                documentPage.IsModifiedCountry = true;
                if (lookupValueSelected && DocumentExpense.IsExpense)
                {
                    
                    SetOcrBackgrounColor(fieldName, false);
                }
            }
        }

        /// <summary>
        /// If the accommodation type is selected on the lookup page, notify the page and update other fields according to the accommodation type.
        /// </summary>
        /// <param name="accommodationType">Accommodation type description</param>
        public void UpdateAccommodationTypeValues(string accommodationType)
        {
            documentPage.UpdateAccommodationType(accommodationType);
        }

        /// <summary>
        /// In the case of disbursements, to determine the default currency according to the selected payment type and 
        /// to make a change directly in all allocations with split expense 
        /// </summary>
        /// <param name="paymentType"></param>
        public void UpdateCurrencyWhenPaymentTypeIsChanged(string paymentType)
        {
            // The page sets the default currency first. The payment type is then copied to every
            // allocation only when there is more than one; a null list or a single allocation is
            // left as it is.
            documentPage.SetDefaultCurrencyForPaymentType(paymentType);
            if (AllocationDefinition.Allocations != null && AllocationDefinition.Allocations.Count > 1)
            {
                foreach (var item in AllocationDefinition.Allocations)
                {
                    item.PaymentType = paymentType;
                }
            }
        }

        public void UpdateFieldsFromSustainability(string fieldName, string newFieldValue, string oldFieldValue)
        {
            // Passes the sustainability field name with its new and old values to the page, which
            // handles the dependent updates.
            documentPage.SustainabilityFieldsUpdate(fieldName, newFieldValue, oldFieldValue);
        }

        public void UpdateDescriptionFromExpenseType(string expenseTypeDescription)
        {
            // Forwards the chosen expense type description so the page can update its description
            // field.
            documentPage.UpdateDescriptionFromExpenseType(expenseTypeDescription);
        }

        #endregion

        #region Format Amount extension
        /// <summary>
        /// Event to write decimal values with format
        /// </summary>
        private void FormatDecimalValue()
        {
            // Formats elementValue using this element's FieldName and the FormatAsAmountValue
            // flag, and writes the result through SetTextNoDelimiterValidate. Nothing happens when
            // there is no decimal control.
            if (decimalValue != null)
            {
                decimalValue.SetTextNoDelimiterValidate(DocumentExpense.FormatAmountValue(FieldName, elementValue, FormatAsAmountValue, true));
            }
        }

        #endregion

        #region Address 

        /// <summary>
        /// The getter returns the stored flag as it is. The setter shows homeAddressImage only when
        /// the flag is true and DataStructure.AddressManagementEnabled is also true.
        /// </summary>
        public bool AddressIsHomeAddress {
            get {
                return isHomeAddress;
            }
            set {
                isHomeAddress = value;
                if (homeAddressImage != null)
                { 
                    homeAddressImage.IsVisible = value && DataStructure.AddressManagementEnabled;
                
                }
            }
        
        }
        #endregion
        /// <summary>
        /// Making the element visible replaces the separator line with a new one built at the
        /// current App.PageWidth and placed on the element's last pixel row. For example, a
        /// HeightRequest of 60 puts the line at Y 59.
        /// </summary>
        public bool FieldIsVisible
        { 
            get => base.IsVisible;
            set
            {
                base.IsVisible = value;
                if (value && seperatorLine != null)
                {
                    if (base.Children.Contains(seperatorLine))
                    {
                        base.Children.Remove(seperatorLine);
                    }
                    seperatorLine = null;
                    seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
                    AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, base.HeightRequest - 1, App.PageWidth, 1));
                    base.Children.Add(seperatorLine);
                }
                seperatorLine.IsVisible = value;
            }
        }
        public bool CurrencyIsEnabled { get; set; }
        public bool ElementIsEnabled { get; set; }

        /// <summary>
        /// Setting the flag reformats the decimal control at once, so the new format applies
        /// without assigning Value again.
        /// </summary>
        public bool FormatAsAmountValue
        {
            get => formatAsAmountValue;
            set
            {
                formatAsAmountValue = value; FormatDecimalValue();
            }
        }

        #region LOOKUP_ICON
        /// <summary>
        /// Updates lookup icon image for the specified field.
        /// </summary>
        private void UpdateLookupIconImage()
        {
            // Works only when the version flag is on. The icon id is derived from the registration
            // type, the field name and the current value; an empty filename clears the source and
            // hides the image.
            if (lookupIconImage != null && DataStructure.EMVersionFrom900)
            {
                string lookupIconFilename = DataStructure.GetLookupIconFilename(DataStructure.GetLookupIconId(DocumentExpense.RegistrationType, FieldName, elementValue));
                bool isLookupIconFilePresent = !string.IsNullOrEmpty(lookupIconFilename);
                lookupIconImage.Source = isLookupIconFilePresent ? ImageSource.FromFile(lookupIconFilename) : null;
                lookupIconImage.IsVisible = isLookupIconFilePresent;

            }
        }

        /// <summary>
        /// Set the car image to fit license plate
        /// </summary>
        /// <param name="data"></param>
        private void SetVehicleIconImage(string data)
        {
            // Always shows the fixed LicensePlate icon whenever the version flag is on, whatever
            // string is passed in.
            if (DataStructure.EMVersionFrom900)
            {
                string lookupIconFilename = DataStructure.GetLookupIconFilename("LicensePlate");
                lookupIconImage.Source = ImageSource.FromFile(lookupIconFilename);
                lookupIconImage.IsVisible = true;

            }
        }

        /// <summary>
        /// Update the lookup image for attendee or owner specified field.
        /// </summary>
        public void SetAttendeeIconImage()
        {
            if (DataStructure.EMVersionFrom900)
            {
                // The people icon's source is always set, but it is visible only while the
                // attendee list has at least one entry.
                string lookupIconFilename = DataStructure.GetLookupIconFilename("people");
                lookupIconImage.Source = ImageSource.FromFile(lookupIconFilename);
                lookupIconImage.IsVisible = DocumentExpense.attendeeList.Any();

            }
        }

        /// <summary>
        /// Update the lookup image to display as calendar with the date of the field.
        /// </summary>
        /// <param name="day"></param>
        private void SetDateIconImage(int day)
        {
            // Days outside 1 to 31 hide the icon. The Value setter passes 0 for an unassigned
            // date, and a date of the 14th selects the calendar icon for day 14.
            if (day >= 1 && day <= 31 && DataStructure.EMVersionFrom900)
            {
                string lookupIconFilename = DataStructure.GetLookupCalendarIconFilename(day);
                lookupIconImage.Source = ImageSource.FromFile(lookupIconFilename);
                lookupIconImage.IsVisible = true;
            }
            else
            {
                lookupIconImage.IsVisible = false;
            }
        }
        /// <summary>
        /// Update the lookup image source according to the lookup id
        /// </summary>
        /// <param name="iconImageSource"></param>
        public void LookupIconImageSource(ImageSource iconImageSource)
        {
            // The source is remembered in lookupIconImageSource only when the version flag is on,
            // but the image is updated in every case; a null source hides it.
            if (DataStructure.EMVersionFrom900)
            {
                lookupIconImageSource = iconImageSource;
            }
            lookupIconImage.Source = iconImageSource;
            lookupIconImage.IsVisible = lookupIconImage.Source != null;
        }



        #endregion

        /// <summary>
        /// Fills the value of the matching field according to the fieldName with the result of the optical character recognition
        /// and enters the ready field
        /// </summary>
        /// <param name="fieldName">Receipt data field name</param>
        /// <param name="value">Information read from the receipt</param>
        public void SetOcrValue(string fieldName, string value)
        {
            // The switch uses the OCR field name passed in, not this element's own FieldName.
            // Several cases therefore also check FieldName before doing the Android measuring
            // work.
            switch (fieldName)
            {
                case "VAT AMOUNT":
                case "TAX AMOUNT":
                case "HST/GST AMOUNT":
                case "DISTANCE TRAVELED":
                case "FUEL LITERS":
                case "FUEL QTY":
                case "ELECTRICITY KWH":
                    DocumentExpense.FormatAmountValue(fieldName, value, true, true);
                    // On Android, a hidden, disabled DoneEntry holding the raw OCR text is added
                    // at Y 20, and its PropertyChanged goes to EntryTemp_PropertyChanged.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        vatTaxAmountFieldMeasure = new DoneEntry(FieldName)
                        {
                            IsVisible = false,
                            VerticalOptions = LayoutOptions.Start,
                            IsEnabled = false,
                            TextColor = Colors.Black,
                            Text = value
                        };
                        vatTaxAmountFieldMeasure.PropertyChanged += EntryTemp_PropertyChanged;
                        AbsoluteLayout.SetLayoutBounds(vatTaxAmountFieldMeasure, new Rect(0, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        this.Children.Add(vatTaxAmountFieldMeasure);
                    }
                    Value = value;
                    break;

                case "AMOUNT":
                    // The hidden entry receives the formatted amount, but Value is given the raw
                    // OCR text. For a decimal field, the Value setter then formats AMOUNT again
                    // itself.
                    string formattedValue = DocumentExpense.FormatAmountValue("AMOUNT", value, true, true);
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        // Any earlier measuring entry is unhooked and removed first, so repeated
                        // OCR runs keep only one entry and one handler.
                        if (amountFieldMeasure != null)
                        {
                            amountFieldMeasure.PropertyChanged -= EntryTemp_PropertyChanged;
                            if (this.Children.Contains(amountFieldMeasure))
                            {
                                this.Children.Remove(amountFieldMeasure);
                            }
                        }

                        amountFieldMeasure = new DoneEntry(FieldName)
                        {
                            MyKeyboard = Keyboard.Numeric,
                            FontSize = 24,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = HelperConstants.ColorTextBoxBig,
                            HorizontalOptions = LayoutOptions.Center,
                            IsEnabled = !DocumentExpense.BankTransaction && ElementIsEnabled,
                            HorizontalTextAlignment = TextAlignment.Center,
                            IsVisible = false
                        };
                        amountFieldMeasure.PropertyChanged += EntryTemp_PropertyChanged;
                        amountFieldMeasure.Text = formattedValue;
                        AbsoluteLayout.SetLayoutBounds(amountFieldMeasure, new Rect(0, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        this.Children.Add(amountFieldMeasure);
                    }
                    Value = value;
                    break;
                case "CURRENCY":
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        if (currencyFieldMeasure != null)
                        {
                            currencyFieldMeasure.PropertyChanged -= LabelTemp_PropertyChanged;
                            if (this.Children.Contains(currencyFieldMeasure))
                            {
                                this.Children.Remove(currencyFieldMeasure);
                            }
                        }

                        // The hidden currency label sits at X 100, Y 20, replaces any earlier one,
                        // and reports to LabelTemp_PropertyChanged.
                        currencyFieldMeasure = new LabelDocumenValue(value, false)
                        {
                            TextColor = HelperConstants.ColorDropDownTextBoxBig,
                            Opacity = 0.7,
                            FontSize = 18,
                            HeightRequest = 35,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.End,
                            IsVisible = false
                        };
                        currencyFieldMeasure.PropertyChanged += LabelTemp_PropertyChanged;
                        AbsoluteLayout.SetLayoutBounds(currencyFieldMeasure, new Rect(100, 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        this.Children.Add(currencyFieldMeasure);
                    }

                    // The currency is passed to CurrencyCode instead of Value.
                    CurrencyCode = value;
                    break;
                case "DOCUMENT DATE":
                    DateTime dateValue;
                    // The hidden date label is built only when this element is itself DOCUMENT
                    // DATE on Android. The text is parsed in CurrentCulture and shown through
                    // DataStructure.FormatDate. A parse failure just skips the label, and Value is
                    // still set.
                    if (FieldName == "DOCUMENT DATE" && DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        try
                        {
                            dateValue = Convert.ToDateTime(value, CultureInfo.CurrentCulture);
                            string formattedDateValue = DataStructure.FormatDate(dateValue.Date);
                            if (documentDateFieldMeasure != null)
                            {
                                documentDateFieldMeasure.PropertyChanged -= LabelTemp_PropertyChanged;
                                if (this.Children.Contains(documentDateFieldMeasure))
                                {
                                    this.Children.Remove(documentDateFieldMeasure);
                                }
                            }

                            documentDateFieldMeasure = new LabelDocumenValue(formattedDateValue, false)
                            {
                                IsVisible = false
                            };
                            documentDateFieldMeasure.PropertyChanged += LabelTemp_PropertyChanged;
                            AbsoluteLayout.SetLayoutBounds(documentDateFieldMeasure, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            this.Children.Add(documentDateFieldMeasure);
                        }
                        catch { }
                    }

                    Value = value;
                    break;
                case "DESCRIPTION":
                case "INVOICE NO.":
                    // Both names are tested against the element's own FieldName as well. The
                    // hidden editor grows with its text, and its PropertyChanged goes to
                    // TestEditor_PropertyChanged.
                    if (FieldName == "DESCRIPTION" || FieldName == "INVOICE NO.")
                    {
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            DalrodexEditor testDescription = new DalrodexEditor("TestDescription")
                            {
                                IsVisible = false,
                                VerticalOptions = LayoutOptions.Start,
                                IsEnabled = false,
                                AutoSize = EditorAutoSizeOption.TextChanges,
                                TextColor = Colors.Black,
                                Text = value
                            };
                            testDescription.PropertyChanged += TestEditor_PropertyChanged;
                            AbsoluteLayout.SetLayoutBounds(testDescription, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            this.Children.Add(testDescription);
                        }
                    }
                    Value = value;
                    break;
                case "COUNTRY/REGION":
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        // This local variable shadows the currencyFieldMeasure field, so the field
                        // and any label it holds are left untouched.
                        LabelDocumenValue currencyFieldMeasure = new LabelDocumenValue(value, false)
                        {
                            IsVisible = false
                        };
                        currencyFieldMeasure.PropertyChanged += LabelTemp_PropertyChanged;
                        AbsoluteLayout.SetLayoutBounds(currencyFieldMeasure, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        this.Children.Add(currencyFieldMeasure);
                    }
                    Value = value;
                    break;
                default:
                    // Any other OCR field name is applied only to lookup-type elements; for every
                    // other element type the value is ignored.
                    if (FieldType == DataStructure.FieldTypeColumn_Lookup)
                    {
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            LabelDocumenValue currencyFieldMeasure = new LabelDocumenValue(value, false)
                            {
                                IsVisible = false
                            };
                            currencyFieldMeasure.PropertyChanged += LabelTemp_PropertyChanged;
                            AbsoluteLayout.SetLayoutBounds(currencyFieldMeasure, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                            this.Children.Add(currencyFieldMeasure);
                        }
                        Value = value;
                    }
                    break;
            }
        }
        /// <summary>
        /// True for the six airport, harbor and station address names. For those names the Value
        /// setter stores the value like an ordinary field instead of skipping storage.
        /// </summary>
        private bool IsSustainabilityAddress => FieldType == DataStructure.FieldTypeColumn_Address && (FieldName == "FROM AIRPORT" || FieldName == "TO AIRPORT" || FieldName == "FROM HARBOR" || FieldName == "TO HARBOR" || FieldName == "FROM STATION" || FieldName == "TO STATION");

        /// <summary>
        /// Formats the element value which includes code + description. Displays the description on label and entry - but saves value with code.
        /// </summary>
        /// <param name="elementValue"></param>
        /// <returns></returns>
        private string GetFormattedElementValue(string elementValue)
        {
            // A null or empty value returns an empty string, so no lookup is attempted.
            if (string.IsNullOrEmpty(elementValue))
            {
                return string.Empty;
            }
            // Lookup fields other than the expense currency field show their description instead
            // of the stored code. If GetLookupDescription returns nothing, the raw value is shown,
            // so an unknown code still appears as typed.
            if (FieldType == DataStructure.FieldTypeColumn_Lookup && (!DocumentExpense.IsExpense || FieldName != CommonDefinitions.FieldName_Currency))
            {
                string primaryFieldCodeValue = DocumentExpense.PrimaryFieldCodeValue(FieldName);
                string description = DataStructure.GetLookupDescription(FieldName, elementValue, primaryFieldCodeValue);
                if (!string.IsNullOrEmpty(description))
                    return description;
            }
            return elementValue;
        }

        /// <summary> 
        /// Updates GUI controls which are input controls of the specified columns (header and line)
        /// with values entered by the user. the element value and updates the element
        /// to be ready according to its type
        /// </summary>
        public string Value
        {
            get
            {
                return elementValue;
            }
            set
            {
                // Attendee and address elements skip this storage step, apart from the
                // sustainability addresses. For FROM and TO, only the address label below receives
                // the text, and elementValue keeps its old content.
                if ((FieldType != DataStructure.FieldTypeColumn_Attendee &&  FieldType != DataStructure.FieldTypeColumn_Address) || IsSustainabilityAddress )
                {
                    elementValue = value;
                    if (editorValue != null)
                    {
                        editorValue.Text = value;
                    }

                    if (elementValueLabel != null)
                    {
                        elementValueLabel.Text = value;
                    }

                    if (integerValue != null)
                    {
                        integerValue.Text = value;
                    }

                    DocumentExpense.InsertFieldValue(fieldName, value, FieldType);
                }
                if (FieldType == DataStructure.FieldTypeColumn_Address && (FieldName == "FROM" || FieldName == "TO"))
                {
                    addresselementValueLabel.TextValue = value;
                }
                else if (FieldType == DataStructure.FieldTypeColumn_Decimal)
                {
                    // For AMOUNT, the value is formatted and written while the control is
                    // disabled, focus is dropped, and the control is re-enabled. Other decimal
                    // fields are reformatted through FormatDecimalValue after the same disable,
                    // unfocus and enable sequence.
                    elementValue = value;
                    if (FieldName == "AMOUNT")
                    {
                        string formattedValue = DocumentExpense.FormatAmountValue("AMOUNT", value, true, true);
                        decimalValue.IsEnabled = false;
                        decimalValue.SetTextNoDelimiterValidate(formattedValue);
                        decimalValue.Unfocus();
                        decimalValue.IsEnabled = true;
                    }
                    else
                    {
                        decimalValue.IsEnabled = false;
                        decimalValue.Unfocus();
                        decimalValue.IsEnabled = true;
                        FormatDecimalValue();
                    }

                    // Assignment is judged by the control's text after formatting, not by the
                    // value that was passed in.
                    IsAssigned = !string.IsNullOrEmpty(decimalValue.Text);
                    FormatValueStack();
                }
                else if (FieldType == DataStructure.FieldTypeColumn_Date)
                {
                    DateTime dateValue;
                
                    try
                    {
                        // The DateTime.MaxValue fallback is the same one UpdateField uses.
                        // DOCUMENT DATE writes and parses in the device's CurrentCulture; all
                        // other dates use App.AppLocalCultureInfo, so each string round-trips in
                        // its own culture.
                        if (string.IsNullOrEmpty(elementValue)) 
                        {
                            elementValue = DateTime.MaxValue.ToString(FieldName == "DOCUMENT DATE" ? CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
                        }
                        dateValue = string.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(elementValue, FieldName == "DOCUMENT DATE" ? CultureInfo.CurrentCulture : App.AppLocalCultureInfo);
                    }
                    catch
                    {
                        dateValue = DateTime.Today;
                    }
                    TimeSpan addedTime = new TimeSpan(1, 0, 0);
                    IsAssigned = dateValue <= DateTime.MaxValue - addedTime;
                    if (IsAssigned)
                    {
                        // The day of the month selects the calendar icon before the date is pushed
                        // into the date control.
                        int d = dateValue.Day;
                        SetDateIconImage(d);
                        this.dateValue.NullableDate = dateValue;
                        elementcaptionLabel.CaptionSize = "Small";
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 15));
                        FieldIsAssigned(true);
                        // The label text is built from the control's stored date, and UpdateField
                        // later reads this label to decide assignment.
                        elementValueLabel.Text = DataStructure.FormatDate(this.dateValue.Date.Value);
                    }
                    else
                    {
                        SetDateIconImage(0);
                        this.dateValue.NullableDate = null;
                        elementcaptionLabel.CaptionSize = "Large";
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                        // When unassigned, elementStack is added back to the layout if it is
                        // missing, so the large caption stays visible.
                        if (!this.Children.Contains(elementStack))
                        {
                            this.Add(elementStack);
                        }
                        FieldIsAssigned(false);
                    }
                }
                else
                {
                    // Attendee elements rebuild their text from the attendee list; other types go
                    // through GetFormattedElementValue. Pending fields are then cleared with a
                    // fresh list, and the page refreshes which document fields are visible.
                    elementValueLabel.Text = FieldType == DataStructure.FieldTypeColumn_Attendee ? DocumentExpense.FormatAttendeeValue() : GetFormattedElementValue(value);
                    List<string> fieldsToClear = new List<string>();
                    DocumentExpense.ClearPendingField(fieldName, fieldsToClear);
                    fieldsToClear.Clear();
                    documentPage.UpdateVisibilityForDocumentFields();

                    // An empty value puts the stack at Y 15. UpdateField runs afterwards and may
                    // reposition it again for the types it handles.
                    if (string.IsNullOrEmpty(value))
                    {
                        IsAssigned = false;
                        elementcaptionLabel.CaptionSize = "Large";
                        FieldIsAssigned(false);
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15, 100, 15));
                    }
                    else
                    {
                        // Boolean fields keep their current stack position when they hold a value.
                        if (FieldType != DataStructure.FieldTypeColumn_Boolean)
                        {
                            AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 15));
                        }
                        FieldIsAssigned(true);
                        IsAssigned = true;
                    }
                    if (FieldType == DataStructure.FieldTypeColumn_Attendee)
                    {
                        SetAttendeeIconImage();
                    }
                    FormatValueStack();
                }

                // Allocations are updated after the type-specific handling and before UpdateField,
                // using the raw value rather than the displayed description.
                if (DocumentExpense.HaveAllocations && FieldName == "COUNTRY/REGION")
                {
                    // Special handling for Allocations when entering country/region. Sets the country for the other allocations
                    documentPage.ChangeCountryCodeOnAllocations(value);
                }
                // UpdateField runs last and can override IsAssigned, the caption size and the
                // bounds set above. For example, a filled lookup field on iOS ends at Y 8 rather
                // than the 5 set earlier.
                UpdateField();
            }
        }
    }
}
