using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa.Pages;

/// <summary>
/// Initialises a new instance of the DocumentPageElement class that displays the 
/// value of a particular field within an expense or document.
/// </summary>
public partial class DocumentPageElement : AbsoluteLayout
{    
	/// <summary>
	/// These codes are compared with FieldDefinition.FieldType in the constructor switch, so they
	/// must match the values the field definitions carry. A type outside 0 to 9 gets no value
	/// control, only the mandatory mark and the checkmark.
	/// </summary>
	private const int FieldTypeInteger = 0;
	private const int FieldTypeText = 1;
	private const int FieldTypeLookup = 2;
	private const int FieldTypeMoney = 3;
	private const int FieldTypeTableFilter = 4;
	private const int FieldTypeBoolean = 5;
	private const int FieldTypeDate = 6;
	private const int FieldTypeAddress = 7;
	private const int FieldTypeAttendee = 8;
	private const int FieldTypeDateTime = 9;

	private TapGestureRecognizer focusFieldRecognizer;

	private DoneEntry amountFieldMeasure;
	private DoneEntry vatTaxAmountFieldMeasure;
	private LabelDocumenValue currencyFieldMeasure;
	private LabelDocumenValue documentDateFieldMeasure;


	private string elementCaption;					    // The caption portion of the element.				 
	private string elementValue;	
	                            // The value assigned to the data element.
	private string elementPercentValue;	                // The percent value assigned to the data element. 
	                                               
	private readonly string fieldName;				    // The actual field name of the data element.
								                        // This name must cooincide with the name 
								                        // defined in the data structure for this element. 
	
	private LabelDocumentCaption elementcaptionLabel;
	private LabelDocumenValue elementValueLabel;
	private LabelAddressValue addresselementValueLabel;
	private DalrodexEditor editorValue;
	private RoundedSwitch booleanField;

	private DoneEntry decimalValue;
	private DoneEntry integerValue;
	private DoneEntry amountPercentValue;
	private DoneEntry settlementDescriptionValue;
	private DalrodexDatePicker dateValue;
	private DalrodexDateTimePicker dateTimeValue;

	private AbsoluteLayout elementStack;							  
	private StackLayout captionStack;							 
	private StackLayout currencyStack;							 
	private AbsoluteLayout valueLayout;							
	private Image checkmarkImage;					    // Image element showing the checkbox 
						                                // that indicates that the field 
						                                // value has been assigned to the field. 
	private Image mandatoryMarkImage;				    // Image element showing the mandatory 
						                                // mark. When this element is drawn 
						                                // the value of this element 
						                                // has not been assigned.
	private Image currentPositionImage;				    // This image indicates that the field will
						                                // show the field value retrieved from the 
						                                // currents mobile device location.

	private Image homeAddressImage;				        // This image indicates that the field will 
						                                // show the field value retrieved from the 
						                                // users home address.

	private Image lookupIconImage;
	private CustomImageView dropDownImage;

	private bool isAssigned;						        // True if the user has pressed the Done key 
						                                // on the dataelement after a 
						                                // value has been entered. 
	private bool isMandatoryField;
	private bool formatAsAmountValue;					    // true to display the value formated as 
						                                // $242,22.
	private bool isHomeAddress;						    // True if the field is a "TO" address field 
						                                // and the field value is beeing populated 
						                                // with the users home address.



	private LabelDocumenValue currencyLabel;						    // Shows the currency chosen.
	private Label percentLabel;					// Shows the % sign.

	private Label amountTitleLabel;


	private Label percentTitleLabel;
	private Label placeholderLabel;
	private Label amountLCYLabel;

	private RoundedFrameBox amountOcrBackgrounBox;
	private RoundedFrameBox currencyOcrBackgroundBox;
	private RoundedFrameBox fieldOcrBackgroundBox;

	private readonly DocumentPage documentPage;
	private ActivityIndicator indicator;
	private double editorHeight;
	private double editorHeightDiffernece;
	private double valueStackXCoordinate;
	private double imageXCoordinate;

	DalrodexUnderline seperatorLine;
	bool unfocusingField = false;
	MainBarAction browseQuickImagesAction;
	DateTime PreValueDateTime;
	SettlementSelectionPopup popup;
	ImageSource lookupIconImageSource;
	LongPressImageBox overlayBoxView;

	double descriptionTextLength;
	double amountTextLength;
	double dateTextLength;
	double currencyTextLength;
	double codeFieldTextLength;
	double esgFieldTextLength;


	List<AttendeeDetail> attendeeList = new List<AttendeeDetail>();

	/// <summary>
	/// Initialises a new instance of the DocumentPageElement class that displays the 
	/// value of a particular field within an expense or document.
	/// </summary>
	/// <param name="documentPage">The page where this element is shown and belonging to.</param>
	/// <param name="fieldDefinition">Field definition of the field represented by this document element.</param>
	/// <param name="value">The value of the field to be displayed.</param>
	public DocumentPageElement(DocumentPage documentPage, FieldDefinition fieldDefinition, string value)
	{	

		// Fixed x positions used in the layout bounds: the icon column starts at 5 and the value
		// stack at 33. DateTimeValueUnfocused returns the value stack to the 33 position.
		imageXCoordinate = 5;
		valueStackXCoordinate = 33;

		// This must be assigned before anything reads DocumentExpense or IsHeaderField, because
		// both go through documentPage.
		this.documentPage = documentPage;											// Save a reference
																					// to the document page 
																					// to be used for getting 
																					// the document expense reference, 
																					// and the device current position. 

		 
		elementCaption = DocumentExpense.GetFieldCaption(fieldDefinition.FieldName);				// Find the caption to be used for 
													// the label of this element.
		elementValue = value;				        // Update the element value to the 
													// passed in value.
		fieldName = fieldDefinition.FieldName;
		isMandatoryField = DocumentExpense.IsMandatory(fieldDefinition.FieldName);
		FieldType = fieldDefinition.FieldType;
		this.FieldDefinition = fieldDefinition;										// Update the field definition

		AllowActionClick = true;

		// This must run before the field-type switch, because the switch writes into controls
		// created here, such as currencyLabel for the CURRENCY fields. IsAssigned is still false
		// at this point, so the caption starts as "Large" and the checkmark and editor start
		// hidden.
		InitializeDocumentPageElement();

		CreateMandatoryMark();

		// An element is editable only when the page allows editing and the data structure marks
		// the field editable for this registration type.
		ElementIsEnabled = this.documentPage.AllowEdit && DataStructure.IsFieldEditable(FieldName, DocumentExpense.RegistrationType);

		// CurrencyIsEnabled is set only for the AMOUNT field of an expense. It stays false for
		// every other element.
		if (DocumentExpense.IsExpense && fieldName == "AMOUNT")
		{
			CurrencyIsEnabled = (this.documentPage.AllowEdit 
								&& DataStructure.IsFieldEditable("CURRENCY", DocumentExpense.RegistrationType));
		}

		// && binds tighter than ||, so each clause stands alone. These four cases stay enabled
		// even when ElementIsEnabled is false, for example an expense AMOUNT on a page where
		// editing is not allowed. Every other field follows ElementIsEnabled.
		if (fieldName == "AMOUNT" && DocumentExpense.IsExpense && !DocumentExpense.IsAllocation || FieldName == "TO" && DocumentExpense.IsMileage || FieldName == "PD-AMOUNT" || FieldType == FieldTypeText)
        {
			IsEnabled = true;
        }
        else
        {
			IsEnabled = ElementIsEnabled;
        }

		switch (FieldType)								// Setup the value and presentation of the 
		{												// element, depending on the 
															// field type of this data element.

			case FieldTypeDate:			// The data element shall display a date value.

				CreateDateElement();						// Create the user interface object used for displaying (and maybe editing) this data element.
				break;

			case FieldTypeBoolean:			// The data element shall display a boolean value.

				CreateBooleanElement();	// Create the user interface object used for displaying (and maybe editing) this data element.
				break;

			case FieldTypeInteger:
				CreateIntegerElement();
				break;
			case FieldTypeText:			// The data element shall display a text value.

				if (fieldName == "DESCRIPTION" && DocumentExpense.IsSettlement)
					CreateSettlementDescriptionElement();
				else if (fieldName == "VEHICLE REG. NO.")
					CreateCodeElement();
				else 
					CreateTextElement(false);									// Create the user interface object used for displaying (and maybe editing) this data element.	 				
				break;

			case FieldTypeLookup:						// The data element shall display a table entry.
			case FieldTypeTableFilter:
				// The currency fields create no control of their own here. They only fill
				// currencyLabel, which the amount elements show next to the amount.
				if ((DocumentExpense.IsExpense && FieldName == "CURRENCY") || (DocumentExpense.IsPerDiemDetail && FieldName == "PD-CURRENCY"))
				{
					// An empty or null value leaves the field unassigned.
					IsAssigned = !string.IsNullOrEmpty(elementValue);
					currencyLabel.Text = elementValue;
				}
				else
				{
					CreateCodeElement();								// Create the user interface object used for displaying (and maybe editing) this data element.
				}
				break;

			case FieldTypeMoney:							// The data element shall display a currency value.
				// Assignment is decided from the raw string before any amount control is built.
				IsAssigned = !string.IsNullOrEmpty(elementValue);		
				if (fieldName == "AMOUNT")
				{
					if (DocumentExpense.IsAllocation)
					{
						CreateAmountAllocationElement();
					}
					else if (DocumentExpense.IsExpense)
					{
						CreateAmountElement();
					}
					else
					{
						CreateDecimalElement();
					}
				}
				else if (fieldName == "PD-AMOUNT")
				{
					CreateAmountPerDiemElement();
				}
				else
				{
					CreateDecimalElement();
				}
				break;		

			case FieldTypeAttendee:
				// The attendee field counts as assigned as soon as the expense has at least one
				// attendee, whatever elementValue holds.
				IsAssigned = DocumentExpense.attendeeList.Any();
				CreateAttendeesElement();
				break;

			case FieldTypeAddress:			// The data element shall display an address value.

				if (FieldName == "FROM" && DocumentExpense.IsMileage)
				{
					CreateFromAddressElement();
				}
				else if (FieldName == "TO" && DocumentExpense.IsMileage)
				{
					CreateToAddressElement();
				}
				else
				{
					CreateCodeElement();							// Create the user interface object used for displaying (and maybe editing) this data element.
				}
				break;

			case FieldTypeDateTime:
				if (FieldName == "P-DEPARTURE DATETIME" || FieldName == "P-RETURN DATETIME")
                {
					CreatePerDiemDateTimeElement();
				} else
                {
					CreateDateTimeElement();
                }
				break;
		}

		// This runs last so the checkmark reflects the IsAssigned value set by the switch above.
		CreateCheckmark();
	}






	/// <summary>
	/// Finalizes an instance of the <see cref="DocumentPageElement"/> class.
	/// </summary>
   ~DocumentPageElement()
{
		if (editorValue != null)
		{
			editorValue.Unfocused -= EditorValue_Unfocused;
			editorValue.SizeChanged -= EditorValue_SizeChanged;
			editorValue.TextChanged -= EditorValue_TextChanged;
		}

		if (decimalValue != null)
		{
			decimalValue.Focused -= new EventHandler<FocusEventArgs>(AmountValue_Focused);
			decimalValue.Unfocused -= new EventHandler<FocusEventArgs>(AmountValue_Unfocused);
			decimalValue.TextChanged -= new EventHandler<TextChangedEventArgs>(AmountValue_TextChanged);
			// decimalValue may carry either the Amount handlers or the Decimal handlers, so both
			// sets are removed.
			decimalValue.TextChanged -= new EventHandler<TextChangedEventArgs>(DecimalValue_TextChanged);
			decimalValue.Unfocused -= new EventHandler<FocusEventArgs>(DecimalValue_Unfocused);
			decimalValue.Focused -= new EventHandler<FocusEventArgs>(DecimalValue_Focused);
		}

		if (integerValue != null)
		{
			integerValue.TextChanged -= new EventHandler<TextChangedEventArgs>(IntegerValue_TextChanged);
			integerValue.Unfocused -= new EventHandler<FocusEventArgs>(IntegerValue_Unfocused);
		}

		if (amountPercentValue != null)
		{
			amountPercentValue.Focused -= new EventHandler<FocusEventArgs>(AmountPercentValue_Focused);
			amountPercentValue.Unfocused -= new EventHandler<FocusEventArgs>(AmountPercentValue_Unfocused);
		}

		if (settlementDescriptionValue != null)
		{
			settlementDescriptionValue.Unfocused -= new EventHandler<FocusEventArgs>(SettlementDescriptionValue_Unfocused);
			settlementDescriptionValue.Focused -= new EventHandler<FocusEventArgs>(SettlementDescriptionValue_Focused);
		}

		if (dateValue != null)
		{
			dateValue.DateSelected -= new EventHandler<DateChangedEventArgs>(DateValue_DateSelected);
			dateValue.Unfocused -= new EventHandler<FocusEventArgs>(DateValue_Unfocused);
			dateValue.Focused -= new EventHandler<FocusEventArgs>(DateValue_Focused);
		}

		if (dateTimeValue != null)
		{
			dateTimeValue.DateTimeChangedHandler -= new EventHandler<DateTimeChangedEventArgs>(DateTimeValue_DateTimeChangedHandler);
			dateTimeValue.DateTimeUnfocusedHandler -= new EventHandler<DateTimeUnfocusedEventArgs>(DateTimeValue_DateTimeUnfocusedHandler);
		}
	}

	/// <summary>
	/// Initializes the document page element.
	/// </summary>
	private void InitializeDocumentPageElement()
	{

		seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

		elementcaptionLabel = new LabelDocumentCaption(elementCaption);
		// Small when a value is assigned, Large otherwise.
		elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

		elementValueLabel = new LabelDocumenValue(GetFormattedElementValue(elementValue))
		{
			WidthRequest = App.PageWidth - 75,
			HeightRequest = 25
		};

		fieldOcrBackgroundBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.SmallRoundedRectangle, 120, 25, false) 
		{ BackgroundColor = Colors.Transparent };

		placeholderLabel = new Label
		{
			TextColor = HelperConstants.ColorDropDownTextBoxBig,
			Opacity = 0.6,
			FontSize = 17,
			FontAttributes = FontAttributes.Italic,
			WidthRequest = App.PageWidth - 70,
			HeightRequest = 35,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.Start,
			IsVisible = false
		};

		amountLCYLabel = new Label
		{
			TextColor = HelperConstants.ColorTextBoxBig,
			FontSize = 15,
			FontAttributes = FontAttributes.Italic,
			WidthRequest = App.PageWidth - 70,
			Opacity = 0.7,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center,
			IsVisible = false,
		};
		// Header fields get a larger, centred, full-width placeholder in place of the default
		// left-aligned one.
		if (IsHeaderField)
        {
			placeholderLabel.Opacity = 0.6;
			placeholderLabel.TextColor = HelperConstants.ColorTextBoxBig;
			placeholderLabel.FontSize = 24;
			placeholderLabel.HorizontalTextAlignment = TextAlignment.Center;
			placeholderLabel.WidthRequest = App.PageWidth;
		}

		addresselementValueLabel = new LabelAddressValue(elementCaption);

		elementStack = new AbsoluteLayout();


		captionStack = new StackLayout
		{
			Spacing = 0,
			Orientation = StackOrientation.Horizontal,
			Margin = new Thickness(0, 0, 0, 0),
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.Start,
			HeightRequest = 28
		};

		


		// The element height depends on the field and the document kind. Every other field falls
		// back to HelperConstants.DocumentElementHeight on a white background.
		switch(fieldName)
		{
			case "AMOUNT":
				if (DocumentExpense.IsAllocation)
				{
					HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 170 : 170;
					BackgroundColor = Colors.Transparent;
				}
				else if (DocumentExpense.IsExpense)
				{
					// For example, an Android expense amount is 215 high, or 155 on a template or
					// companyless document.
					HeightRequest = AmountFieldHeight();						//Default height for Expense Amount fields
					BackgroundColor = Colors.Transparent;
				}                
				else
                {
					HeightRequest = HelperConstants.DocumentElementHeight;              //Default height for other fields
					BackgroundColor = Colors.White;
				}

				break;
			case "PD-AMOUNT":
				{
					int extraPerDiemDetailHeight = 0;
					if (DataStructure.PerDiemDetailMultiDestinationAllowed)
					{
						extraPerDiemDetailHeight = 60;
					}
					// Multi-destination per diem details need 60 more points. For example, on
					// Android with multiple destinations the height is 146 + 60 = 206.
					HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 125 + extraPerDiemDetailHeight : 146 + extraPerDiemDetailHeight;
					BackgroundColor = Colors.Transparent;
					break;
				}
			case "DESCRIPTION":
				if (DocumentExpense.IsSettlement)
				{
					// A read-only settlement hides 60 points of editing controls. For example, iOS
					// gives 195 - 60 = 135.
					double extraHeight = documentPage.AllowEdit ? 0 : 60;
					HeightRequest = DeviceInfo.Platform == DevicePlatform.iOS ? 195 - extraHeight : 220 - extraHeight;
					BackgroundColor = Colors.Transparent;
				}
				else
                {
					HeightRequest = HelperConstants.DocumentElementHeight;              //Default height for other fields
					BackgroundColor = Colors.White;
				}

				break;
			case "FROM":
				HeightRequest = 120;
				BackgroundColor = Colors.Transparent;
				break;
			case "TO":
				// Template documents show a shorter TO element, 80 instead of 140.
				HeightRequest = documentPage.IsTemplateDocument ? 80 : 140;
				BackgroundColor = Colors.Transparent;
				break;
            case "P-DEPARTURE DATETIME":
				HeightRequest = 110;
				break;
            case "P-RETURN DATETIME":
				// The return element is taller than the departure element, 165 against 110.
				HeightRequest = 165;
				break;
			default:
				HeightRequest = HelperConstants.DocumentElementHeight;              //Default height for other fields
				BackgroundColor = Colors.White;
				break;
		}



		currencyLabel = new LabelDocumenValue(string.Empty, false)
		{
			TextColor = HelperConstants.ColorDropDownTextBoxBig,
			Opacity = 0.7,
			FontSize = 18,
			WidthRequest = 70,
			HeightRequest = 35,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.End,
		};
		// The handler is empty, so this subscription has no effect.
		currencyLabel.PropertyChanging += CurrencyLabel_PropertyChanging;

		percentLabel = new Label
		{
			TextColor = HelperConstants.ColorDropDownTextBoxBig,
			Text = "%",
			Opacity = 0.7,
			FontSize = 18,
			WidthRequest = 50,
			HeightRequest = 35,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.End,
			IsVisible = false,
		};

		lookupIconImage = new Image
		{
			Aspect = Aspect.AspectFit,
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.Start,
			Margin = new Thickness(0, 0, 0, 0),
			HeightRequest = 22,
			WidthRequest = 22,
			IsVisible = false
		};

		checkmarkImage = new Image
		{
			Source = ImageSource.FromFile("checkmark_darkblue.png"),
			WidthRequest = 25,
			HeightRequest = 25,
			IsVisible = IsAssigned,
			Scale =0.90
		};

		mandatoryMarkImage = new Image
		{
			Source = ImageSource.FromFile("mandatorymark.png"),
			WidthRequest = 20,
			HeightRequest = 20,
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.Start,
			Opacity = 0.7
		};

		homeAddressImage = new Image()
		{
			Source = ImageSource.FromFile("homeaddress_darkblue.png"),
			WidthRequest = 22,
			HeightRequest = 22,
			Margin = Device.RuntimePlatform == "iOS" ? new Thickness(0, 4, 0, 0) : new Thickness(0, 7, 0, 0),
			VerticalOptions = LayoutOptions.Start,
			HorizontalOptions = LayoutOptions.Start,
			Opacity = 0.9,
			IsVisible = false
		};


		

		dateValue = new DalrodexDatePicker(FieldName, false)
		{
			WidthRequest = App.PageWidth - 50,
			NullableDate = null,
			Format = "d",
			HorizontalOptions = LayoutOptions.FillAndExpand,
			IsEnabled = !DocumentExpense.BankTransaction || FieldName != "DOCUMENT DATE",
			IsVisible = false
		};
		dateValue.DateSelected += new EventHandler<DateChangedEventArgs>(DateValue_DateSelected);
		dateValue.Unfocused += new EventHandler<FocusEventArgs>(DateValue_Unfocused);
		dateValue.Focused += new EventHandler<FocusEventArgs>(DateValue_Focused);



		editorValue = new DalrodexEditor(FieldName)
		{
			WidthRequest = App.PageWidth - 75,
			FontSize = DeviceInfo.Platform == DevicePlatform.Android ? 17 : 16,
			VerticalOptions = LayoutOptions.Start,
			IsEnabled = false,
			AutoSize = EditorAutoSizeOption.TextChanges,
			TextColor = Colors.Black,
			IsVisible = IsAssigned
			
		};



		booleanField = new RoundedSwitch(DocumentExpense.GetBooleanValue(elementValue));
		booleanField.Toggled += BooleanField_Toggled;

		indicator = new ActivityIndicator
        {
			HeightRequest = 40,
			WidthRequest = 40,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			Color = HelperConstants.ColorProgressIndicatorBigBox,
			IsVisible = false
		};
		// Both bindings resolve "IsBusy" against the inherited BindingContext, so the spinner
		// shows and runs only while that context reports busy.
		indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
		indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
	}

	private void CurrencyLabel_PropertyChanging(object sender, PropertyChangingEventArgs e)
	{
		
	}

	/// <summary>
	/// Gets the height of the amount field.
	/// </summary>
	/// <returns>The amount field height.</returns>
	private double AmountFieldHeight()
    {
		// The mileage and default branches are reached only when this method is called for a field
		// other than the expense AMOUNT.
		if (DocumentExpense.IsExpense && FieldName == "AMOUNT")
        {
			// Template and companyless expenses drop 60 points of content. For example, iOS gives
			// 195 - 60 = 135.
			double extraHeight = documentPage.IsTemplateDocument || DocumentExpense.Companyless ? 60 : 0;
			return DeviceInfo.Platform == DevicePlatform.iOS ? 195 - extraHeight : 215 - extraHeight;
		}
		else if (DocumentExpense.IsMileage)
        {
			return 140;
		}
		else
        {
			return DeviceInfo.Platform == DevicePlatform.iOS ? 195 : 215;
		}
	}

    /// <summary>
    /// This is async void, so callers do not wait for the alert. ErrorMessageIsActive is true only
    /// while the alert is open. On a failed check the picker goes back to PreValueDateTime, the
    /// last accepted value, and elementValue is left unchanged.
    /// </summary>
    private async void DateTimeValueUnfocused(DateTime dateTime)
    {
        if (FieldName == "P-DEPARTURE DATETIME")
        {
			
			// A departure time is rejected when it does not fit the times of the recorded per diem
			// destinations. The message shows only the time of day.
			if (!documentPage.PerDiemDepartureChangeValidateAgainstDetails(dateTime))
            {
				string timeString = DataStructure.FormatTime(dateTime.TimeOfDay);
				string msg = string.Format(DalrodexResources.PerDiemDetail_DestinationTimeLessThanDeparture_Err, timeString);
				documentPage.ErrorMessageIsActive = true;
				await documentPage.DisplayAlert(documentPage.CurrentPageTitle, msg, DalrodexResources.Message_OK);
				documentPage.ErrorMessageIsActive = false;
				dateTimeValue.NullableDateTime = PreValueDateTime;
			}
            else
			{
				// Only a value that passed validation becomes the new fallback, and only then is
				// the page told that the field changed.
				PreValueDateTime = dateTimeValue.NullableDateTime;
				// DateTime.ToString() uses the current culture, so the stored text follows the
				// device's date format.
				elementValue = dateTime.ToString();
				documentPage.DateTimeFieldChanged(FieldName);
			}
		}
        else if (FieldName == "P-RETURN DATETIME")
        {
			// The return time is checked against the destination times in the same way as the
			// departure time, with its own message.
			if (!documentPage.PerDiemReturnChangeValidateAgainstDetails(dateTime))
			{
				//Show validation message
				string timeString = DataStructure.FormatTime(dateTime.TimeOfDay);
				string msg = string.Format(DalrodexResources.PerDiemDetail_DestinationTimeGreaterThanReturn_Err, timeString);
				documentPage.ErrorMessageIsActive = true;
				await documentPage.DisplayAlert(documentPage.CurrentPageTitle, msg, DalrodexResources.Message_OK);
				documentPage.ErrorMessageIsActive = false;
				dateTimeValue.NullableDateTime = PreValueDateTime;
			}
			else
			{
				PreValueDateTime = dateTimeValue.NullableDateTime;
				elementValue = dateTime.ToString();
				documentPage.DateTimeFieldChanged(FieldName);
			}
		}
        else
        {
			// A generic date-time field left empty when it loses focus is filled with today's date
			// and marked assigned.
			if (!DataStructure.DateTimeDatatypeContainData(dateTimeValue.NullableDateTime))
			{
				dateTimeValue.NullableDateTime = DateTime.Today;

				int DocumentDay = dateTimeValue.NullableDateTime.Day;
				SetDateIconImage(DocumentDay);

				IsAssigned = true;
			}
		}

        // Only non-per diem fields move the value stack back to its resting bounds at x 33, y 5,
        // size 100 by 15.
        if (FieldName != "P-DEPARTURE DATETIME" && FieldName != "P-RETURN DATETIME")
        {
			AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5, 100, 15));	//Put back to original position
		}
	}

    private void DateTimeValue_DateTimeChangedHandler(object sender, DateTimeChangedEventArgs e)
    {
		// A value of DateTime.MaxValue counts as "no date", so the date icon is reset with 0.
		if (dateTimeValue.NullableDateTime < DateTime.MaxValue)
		{
			// On Android a change also runs the unfocus logic at once, so per diem validation
			// happens when the value is picked. On other platforms it runs only from the unfocused
			// handler.
			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				DateTimeValueUnfocused(dateTimeValue.NullableDateTime);
			}


			// The per diem fields are not written here. They update elementValue only after
			// validation in DateTimeValueUnfocused, so a rejected time is never stored.
			if (FieldName != "P-DEPARTURE DATETIME" && FieldName != "P-RETURN DATETIME")
			{
				elementValue = dateTimeValue.NullableDateTime.ToString();
				FieldIsAssigned(true);	
			}
			int date = dateTimeValue.NullableDateTime.Day;
			SetDateIconImage(date);
		}
		else
        {
			SetDateIconImage(0);
		}
		
	}


    private async void DateTimeValue_DateTimeUnfocusedHandler(object sender, DateTimeUnfocusedEventArgs e)
	{
		DateTimeValueUnfocused(dateTimeValue.NullableDateTime);
	}
}
