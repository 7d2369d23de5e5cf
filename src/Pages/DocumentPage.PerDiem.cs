using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.Resx;
using ZennoRa.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    #region Methods

    /// <summary>
    /// Polls up to 10 times, one second apart, for each value that is still empty, so this can wait
    /// about 20 seconds. It returns whether or not the values arrived, and the caller goes on
    /// regardless.
    /// </summary>
    private async Task VerifySystemVariables()
    {
        // The GPS function need the current GPS postion, the Google key and the Google home address
        if (string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
        {
            documentPageContent.IsProgressing = true;
            for (int i = 0; i < 10; i++)
            {
                if (!string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
                {
                    break;
                }
                await Task.Delay(1000);    
            }
            documentPageContent.IsProgressing = false;
        }

        if (string.IsNullOrEmpty(DataStructure.GoogleApiKey))
        {
            documentPageContent.IsProgressing = true;
            for (int i = 0; i < 10; i++)
            {
                if (!string.IsNullOrEmpty(DataStructure.GoogleApiKey))
                {
                    break;
                }
                await Task.Delay(1000);    
            }
            documentPageContent.IsProgressing = false;
        }

        // Leaves the progress indicator off even when neither wait ran.
        documentPageContent.IsProgressing = false;
    }

    public async Task<string> GetCurrentPositionAddress(string fieldName)
    {
        string formattedAddress = String.Empty;
        if (await WebServiceHelper.GpsEnabled())
        {
            if (DataStructure.IsConnected)
            {
                await VerifySystemVariables(); // Verify that GPS, GoogleMap key and Google Comapany address=Home address are defined

                string fullAddress = await GeoStructure.GetCurrentLocationAddress();
                if (!string.IsNullOrWhiteSpace(fullAddress))
                {
                    // Any field name other than "FROM" is treated as the destination address.
                    if (fieldName == "FROM")
                    {
                        DocumentExpense.AddressFrom.SetAddressFromPageField(fullAddress);
                        DocumentExpense.AddressFrom.AddressLocation = DataStructure.GeoLocationCoordinate;
                        DocumentExpense.AddressFrom.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressFrom);
                        // Each lookup gets a new Id, so it is added to the address list as a
                        // separate entry even when the text matches an earlier one.
                        DocumentExpense.AddressFrom.Id = Guid.NewGuid();
                        DocumentExpense.FromHome = DocumentExpense.AddressFrom.HomeAddress;
                        await DataStructure.AddAddressToList(DocumentExpense.AddressFrom);
                        formattedAddress = DocumentExpense.AddressFrom.GetName(true);

                        // The distance is reset only when the other end of the route is already
                        // set, marking that it must be worked out again.
                        fromAddressField.AddressIsHomeAddress = DocumentExpense.AddressFrom.HomeAddress || DocumentExpense.FromHome;
                        // Have new address
                        if (!MileageAddress.IsEmpty(DocumentExpense.AddressTo))
                        {
                            DocumentExpense.mileageAddressIsChanged = true;
                            SetDistanceField(0);
                        }
                    }
                    else
                    {
                        DocumentExpense.AddressTo.SetAddressFromPageField(fullAddress);
                        DocumentExpense.AddressTo.AddressLocation = DataStructure.GeoLocationCoordinate;
                        DocumentExpense.AddressTo.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressTo);
                        DocumentExpense.AddressTo.Id = Guid.NewGuid();
                        DocumentExpense.ToHome = DocumentExpense.AddressTo.HomeAddress;
                        await DataStructure.AddAddressToList(DocumentExpense.AddressTo);
                        formattedAddress = DocumentExpense.AddressTo.GetName(true);
                        toAddressField.AddressIsHomeAddress = DocumentExpense.AddressTo.HomeAddress || DocumentExpense.ToHome;
                        // Have new address
                        if (!MileageAddress.IsEmpty(DocumentExpense.AddressFrom))
                        {
                            DocumentExpense.mileageAddressIsChanged = true;
                            SetDistanceField(0);
                        }
                    }
                }
                else
                {
                    // An empty lookup is reported in two ways. With no coordinate, the location
                    // could not be read. With a coordinate, the map service gave no details, and
                    // that is reported only when map access exists. These alerts are not awaited.
                    if (string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
                    {
                        _ = DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        if (DataStructure.HaveGoogleMapAccess)
                        {
                            _ = DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_GoogleLackMapDetails_Err, DalrodexResources.Message_OK);
                        }
                    }
                }
            }
            else
            {
                // A free space in the address field, DocumentExpense.AddreDocumenFrom, equals that the user is not asked any more regarding how to index the GPS address.
                await App.ExpensesFolder.GetCurrentGeolocation();
                if (!string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
                {
                    // Ask if the user wants a current GPS, without an address available
                    if (await DisplayAlert(DalrodexResources.PageTitle_Mileage,
                                           DalrodexResources.Mileage_CurrentLocationNoInternet_Confirm,
                                           DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                    {
                        // The user want to save the gps value.  Note the the address is "free space"
                        if (fieldName == "FROM")
                        {
                            DocumentExpense.AddressFrom.AddressLocation = DataStructure.GeoLocationCoordinate;
                        }
                        else
                        {
                            DocumentExpense.AddressTo.AddressLocation = DataStructure.GeoLocationCoordinate;
                        }
                        // Offline, only the coordinate is stored and the returned text is a
                        // bracketed notice, not an address.
                        formattedAddress = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
                    }
                }
                else
                {
                    await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
                }
            }
        }
        else
        {
            await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.GPSLocationServiceNotEnabled_Err, DalrodexResources.Message_OK);
        }
        // Stays empty whenever no address or coordinate was accepted.
        return formattedAddress;
    }

    /// <summary>
    /// This function serarches for all element after a given element including the given element.
    /// If no element is found after all element 0 is returned.
    /// This information is used to calculate the popup window position.
    /// </summary>
    /// <returns></returns>
    private double GetVisibleScrollElementYPositionAfterElement(View afterElement)
    {
        // Adds up the heights of visible views up to and including afterElement. For example,
        // visible heights of 50 and 60 with a hidden 40 between them, where the 60 is
        // afterElement, give 110. If afterElement is not in the stack, the sum covers every
        // visible view.
        double calcScrollYPos = 0;
        foreach (var element in fieldStack.Children)
        {
            if (element is View)
            {
                if ((element as View).IsVisible)
                {
                    calcScrollYPos += (element as View).Height;
                }

                if (element == afterElement)
                {
                    break;
                }
            }
        }
        
        return calcScrollYPos;
    }
    
    public async void ShowSettlementPopupSelection(SettlementSelectionPopup popupWindow, DocumentPageElement afterElement)
    {
        // Activate silhuet background and prevent anything to be beneath
        documentPageContent.DisableBackground = true;
        // Tapping the dimmed overlay closes the popup.
        documentPageContent.BusyOverlayTapAction(() =>
        {
            CloseSettlementPopupSelection(popupWindow);
        });
        documentPageContent.IsBusy(true);
 
        // The popup is only collapsed on close and stays among the children, so a second open just
        // expands it again.
        if (documentPageContent.Children.Contains(popupWindow))
        {
            await popupWindow.ExpandCollapseActionPopupWindow(true);
        }
        else
        {
            // Only placed when the stack has more than one child. Otherwise the popup is not
            // added, but the overlay above stays busy.
            if (fieldStack.Children.Count > 1)
            {
                double calcScrollYPos = GetVisibleScrollElementYPositionAfterElement(afterElement);
                
                // Centers a popup 300 units wide. For example, a page width of 500 gives x = 100.
                double calcWidth = (App.PageWidth - 300) / 2.0;
                // The top is the content height down to the element, plus the top bar, minus the
                // current scroll offset, with a fixed per-platform adjustment.
                AbsoluteLayout.SetLayoutBounds(popupWindow, new Rect(calcWidth, 
                                                                     calcScrollYPos + HelperConstants.DocumentPageTopBarHeight - yScrollPos - (DeviceInfo.Platform == DevicePlatform.Android ? 20 : 15), 
                                                                     AbsoluteLayout.AutoSize,
                                                                     AbsoluteLayout.AutoSize));
                documentPageContent.Children.Add(popupWindow);    
            }
        }
    }

    public async void CloseSettlementPopupSelection(SettlementSelectionPopup popupWindow)
    {
        if (popupWindow != null)
        {
            // Set original background
            documentPageContent.DisableBackground = false;
            documentPageContent.RemoveBusyOverlayTapAction();
            documentPageContent.IsBusy(false);
 
            if (documentPageContent.Children.Contains(popupWindow))
            {
                await popupWindow.ExpandCollapseActionPopupWindow(false);
            }
        }
    }

    public async Task DateTimeFieldChanged(string fieldName)
    {
        bool userChooseDeductions = DataStructure.PerDiemUserChoosesDeductions;
        
        if (DocumentExpense.IsPerDiem && AllowEdit)
        {
            if (DocumentExpense.IsPerDiem && !string.IsNullOrEmpty(perDiemDepartureField.Value) && !string.IsNullOrEmpty(perDiemReturnField.Value))
            {
                // Newer versions take a separate default for each deduction category. Otherwise
                // every category gets the same user-choice flag.
                if (DataStructure.EMVersionFrom2500)
                {
                    // DocumentCreatedFromSettlement is passed as updateDetails, so for such
                    // documents every date change resets all lines to the defaults.
                    await UpdateDetailLines(fieldName,
                                                   DocumentCreatedFromSettlement,
                                                   DataStructure.PDAccommodationDefaultChoice,
                                                   DataStructure.PDBreakfastDefaultChoice,
                                                   DataStructure.PDLunchDefaultChoice,
                                                   DataStructure.PDDinnerDefaultChoice,
                                                   DataStructure.PDEntertainmentDefaultChoice,
                                                   DataStructure.PDDrinksDefaultChoice,
                                                   DataStructure.PDTransportDefaultChoice);

                }
                else
                {
                    await UpdateDetailLines(fieldName,
                                                   DocumentCreatedFromSettlement,
                                                   userChooseDeductions, // PDAccommodation
                                                   userChooseDeductions, // PDBreakfast
                                                   userChooseDeductions, // PDLunch
                                                   userChooseDeductions, // PDDinner
                                                   userChooseDeductions, // PDEntertainment
                                                   userChooseDeductions, // PDDrinks
                                                   userChooseDeductions); // PDTransport
                }
            }
        }
    }
    
    public bool PerDiemDepartureChangeValidateAgainstDetails(DateTime dateTime)
    {
        // A new departure data is not allowed to be sgnaler than a detail daty.
        foreach (Expense detailExpense in DocumentExpense.detailList)
        {
            // Only location entries on the same calendar date as the new departure are checked. An
            // entry earlier than the new time rejects the change.
            if (detailExpense.PerDiemDetailDate.Date == dateTime.Date)
            {
                TimeSpan myTime = dateTime.TimeOfDay;
                foreach (var locationKeyValue in detailExpense.perDiemDetailLocationList)
                {
                    if (locationKeyValue.Key < myTime)
                    {
                        return false;
                    }
                }
            }
        }
        
        return true;
    }
    
    public bool PerDiemReturnChangeValidateAgainstDetails(DateTime dateTime)
    {
        // A new departure data is not allowed to be sgnaler than a detail daty.
        foreach (Expense detailExpense in DocumentExpense.detailList)
        {
            // The same check for the return: any entry on that date later than the new return time
            // rejects it.
            if (detailExpense.PerDiemDetailDate.Date == dateTime.Date)
            {
                TimeSpan myTime = dateTime.TimeOfDay;
                foreach (var locationKeyValue in detailExpense.perDiemDetailLocationList)
                {
                    if (locationKeyValue.Key > myTime)
                    {
                        return false;
                    }
                }
            }
        }
        
        return true;
    }
    
    public DateTime ValidatePerDiemDetailDestinationTime(DateTime datetime)
    {
        // A new detail time is validated against the overall period.  
        if (_DetailListPage != null)
        {
            // Clamps a detail time into the departure-to-return period. Both ends count as inside.
            switch (PerDiemDetailsDestinationTimeOk(datetime))
            {
                case 0 : return datetime;
                case 1 : return _DetailListPage.PerDiemDepartureDateTime;
                case 2 : return _DetailListPage.PerDiemReturnDateTime;
            }
        }
        // Without a detail list page, no range is known and MaxValue is returned.
        return DateTime.MaxValue;
    }
    
    /// <summary>
    /// Returns 0 when inside the period, 1 when before departure, 2 when after return, and -1 when
    /// there is no detail list page.
    /// </summary>
    public int PerDiemDetailsDestinationTimeOk(DateTime destinationDateTime) // Destination detail date time
    {
        if (_DetailListPage != null)
        {
            if (destinationDateTime < _DetailListPage.PerDiemDepartureDateTime) // Must be from departure time
            {
                return 1;
            }
            else if (destinationDateTime > _DetailListPage.PerDiemReturnDateTime) // Must also be before return time
            {
                return 2;
            }
            else
            {
                return 0;
            }
        }
        return -1;
    }

    public DateTime PerDiemDepartureDateTime
    {
        get
        {
            // Any failure, whether an unparsable field or a missing page, gives MinValue, so an
            // unknown departure puts no lower limit on a time.
            try
            {
                if (DocumentExpense.IsPerDiem)
                {
                    return Convert.ToDateTime(perDiemDepartureField.Value);
                }
                else
                {
                    return _DetailListPage.PerDiemDepartureDateTime;
                }
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
    
    public bool IsTemplateDocument
    {
        get;
        private set;
    }
    
    public DateTime PerDiemReturnDateTime
    {
        get
        {
            // Any failure gives MaxValue, so an unknown return puts no upper limit on a time.
            try
            {
                if (DocumentExpense.IsPerDiem)
                {
                    return Convert.ToDateTime(perDiemReturnField.Value);
                }
                else
                {
                    return _DetailListPage.PerDiemReturnDateTime;
                }
            }
            catch
            {
                return DateTime.MaxValue;
            }
        }
    }

    private void InitializePerDiemDateTimeValues()
    {
        try
        {
            // If the departure fails to convert, the return is not read either, and both previous
            // values keep what they held.
            perDiemDepartureDateTimePreviousValue = Convert.ToDateTime(perDiemDepartureField.Value);
            perDiemReturnDateTimePreviousValue = Convert.ToDateTime(perDiemReturnField.Value);
        }
        catch
        {
            // ignored
        }
        // In content
        if (perDiemDepartureField != null)
        {
            // The field counts as assigned only when both dates hold data.
            perDiemDepartureField.FieldIsAssigned(DataStructure.DateTimeDatatypeContainData(perDiemDepartureDateTimePreviousValue) && DataStructure.DateTimeDatatypeContainData(perDiemReturnDateTimePreviousValue));
        }
    }
    
    public DateTime GetInitDateTime(string fieldName)
    {
        DateTime departureDateTime = DateTime.Now;
        DateTime returnDateTime = DateTime.Now;
        DateTime datetime;

        try
        {
            // If either field fails to convert, the result is DateTime.Now, even when the other
            // field is valid.
            departureDateTime = Convert.ToDateTime(perDiemDepartureField.Value);
            returnDateTime = Convert.ToDateTime(perDiemReturnField.Value);

            switch (fieldName)
            {
                case "P-DEPARTURE DATETIME" :
                    // Departure is beside return
                    if (DataStructure.DateTimeDatatypeContainData(departureDateTime))
                    {
                        datetime = departureDateTime;
                        break;
                    }
                    // Default is today 08:00 hours
                    DateTime myTime = DataStructure.DateTimeDatatypeContainData(returnDateTime) ? (returnDateTime - new TimeSpan(1, 0, 0, 0)) : DateTime.Now;
                    datetime = new DateTime(myTime.Year, myTime.Month, myTime.Day, 8, 0, 0);
                    break;
                case "P-RETURN DATETIME" :
                    // Return is beside departure
                    if (DataStructure.DateTimeDatatypeContainData(returnDateTime))
                    {
                        datetime = returnDateTime;
                        break;
                    }
                    // Default is today 16:00 hours or if departure date is registrered, add one day
                    DateTime myReturnTime = DataStructure.DateTimeDatatypeContainData(departureDateTime) ? (departureDateTime + new TimeSpan(1,0,0,0)) : DateTime.Now;
                    datetime = new DateTime(myReturnTime.Year, myReturnTime.Month, myReturnTime.Day, 16, 0, 0);
                    break;
                default:
                    datetime = DateTime.Now;
                    break;

            }
        }
        catch
        {
            datetime = DateTime.Now;
        }
        return datetime;
    }

    public void SetPerDiemDetailsIfChanged()
    {
        // An empty local amount means the computed amount was cleared, so every detail line is
        // flagged as modified.
        if (DocumentExpense.IsPerDiem && amountLcyField != null && string.IsNullOrEmpty(amountLcyField.FieldValue))
        {
            // Positive changes, but document data is already saved
            foreach (Expense PerDiemDetailExpense in DocumentExpense.detailList)
            {
                PerDiemDetailExpense.PerDiemDetailIsModified = true;
            }
        }
    }

    public string GetCurrentPerDiemDetailLocation(Expense perDiemDetailExpense, bool getDescription = false)
    {
        string code = string.Empty;
        TimeSpan ts = new TimeSpan(0);
        foreach (KeyValuePair<TimeSpan, string> keyValuePair in perDiemDetailExpense.perDiemDetailLocationList) 
        {
            // Keeps the entry with the latest hour and minute, ignoring seconds. On a tie, the
            // first entry stays. An empty list returns an empty code, and the rebuild then keeps
            // the previous destination.
            if (keyValuePair.Key.Hours > ts.Hours || (keyValuePair.Key.Hours == ts.Hours && keyValuePair.Key.Minutes > ts.Minutes))
            {
                code = keyValuePair.Value;
                ts = keyValuePair.Key;
            }
        }
        if (getDescription)
        {
            code = DataStructure.GetLookupDescription("P-DEST. COUNTRY/REG", code);
        }
        return code;
    }

    /// <summary>
    /// The meal, drink, accommodation, transport and entertainment flags fill new lines. They
    /// overwrite existing lines only when updateDetails is true.
    /// </summary>
    public async Task UpdateDetailLines(string lastFieldEntryName, bool updateDetails = false, bool accum = false, bool breakfeast = false, bool lunch = false, bool dinner = false, bool entertain = false, bool drinks = false, bool transp = false)
    {
        DateTime departureDateTime = DateTime.MinValue;
        DateTime returnDateTime = DateTime.MaxValue;
        
        bool update = false;

        try
        {
            // This margin keeps a value at or near DateTime.MaxValue, such as the fallback for an
            // unset return, from counting as a real date, so no rebuild starts from it.
            var oneDay = new TimeSpan(1, 0, 0); // The max value is something close to DateTime.MaxValue.  To be sure not adding to more days
            departureDateTime = Convert.ToDateTime(perDiemDepartureField.Value);
            returnDateTime = Convert.ToDateTime(perDiemReturnField.Value);

            // Rebuild only when both dates convert and are below the margin, and either differs
            // from the last values used for a rebuild or updateDetails forces it. A failed
            // conversion leaves update false.
            update = departureDateTime < (DateTime.MaxValue - oneDay) && returnDateTime < (DateTime.MaxValue - oneDay) &&
                     ((departureDateTime != perDiemDepartureDateTimePreviousValue || returnDateTime != perDiemReturnDateTimePreviousValue) || 
                     updateDetails);
        }
        catch
        {
            // Intentionally ignored since failing conversions are handled by the initialized value of update=false
            // Lack of data will not update the line since it is based on error conversion
        }
        
        if (update)
        {
            // The condition to update the detail lines
            // Show message if return date time is not behind the departure date.
            // No data must be in the detal list when the departure date is later than return date.
            if (departureDateTime < returnDateTime)
            {
                // Check for too many days to calculate.  Will lock the app to heavy calculation
                DateTime startDate = departureDateTime.Date;
                DateTime endDate = returnDateTime.Date;
                // Counts calendar dates, not elapsed time. For example, departure on the 3rd at
                // 23:00 and return on the 5th at 01:00 give 2, and the loop below then builds
                // three lines, one per date including both ends.
                int noOfDays = (endDate - startDate).Days;

                if (noOfDays > 180)
                {
                    string msg = string.Format(DalrodexResources.PerDiemDetail_ToManyDays_Error, 180);
                    await DisplayAlert(CurrentPageTitle, msg, DalrodexResources.Message_OK);
                }
                
                if (noOfDays <= 180)
                {
                    // Snapshot the current lines before clearing so a line can be reused for the
                    // same date and keep the user's choices.
                    List<Expense> detailListOld = new List<Expense>();
                    foreach (Expense detailLine in DocumentExpense.detailList)
                    {
                        detailListOld.Add(detailLine);
                    }

                    DocumentExpense.detailList.Clear();

                    DateTime dateIndex = startDate;
                    var oneDay = new TimeSpan(1, 0, 0, 0); // Leap one day
                    int detailDayCount = 1; // 1 based day count while the detail basically means how many days from the document departure date
                    
                    bool createMissingDetailLines = true;
                    
                    string currentDestination = GetPerDiemDepartureLocationCode();

                    while (createMissingDetailLines)
                    {
                        Expense pdExpense = null;
                        if (detailListOld != null && detailListOld.Any())
                        {
                            // Access values already saved. May not update the detail line. Find detail line from date if existing
                            try
                            {
                                // First throws when no line has this date, and the catch leaves
                                // pdExpense null so a new line is made. The match is exact, so
                                // only an old line stamped with this same midnight value is
                                // reused.
                                pdExpense = detailListOld.First(x => x.PerDiemDetailDate == dateIndex);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        
                        // Existing lines are reset to the passed defaults only when updateDetails
                        // is set. Otherwise they keep what the user entered. A reused line's
                        // latest location becomes the destination carried into the following days.
                        if (pdExpense != null && updateDetails)
                        {
                            string location = GetCurrentPerDiemDetailLocation(pdExpense, false);
                            currentDestination = string.IsNullOrEmpty(location) ? currentDestination : location;
                            pdExpense.PerDiemDetailDate = dateIndex;
                            pdExpense.PerDiemDetailBreakfast = breakfeast;
                            pdExpense.PerDiemDetailLunch = lunch;
                            pdExpense.PerDiemDetailDinner = dinner;
                            pdExpense.PerDiemDetailDrinks = drinks;
                            pdExpense.PerDiemDetailAccommodation = detailDayCount > 1 ? accum : false; // First day does not contain accommodation
                            pdExpense.PerDiemDetailTransport = transp;
                            pdExpense.PerDiemDetailEntertainment = entertain;
                        }
                        
                        if (pdExpense == null)
                        {
                            pdExpense = new Expense(string.Empty, (int)RegistrationTypeEnum.PerDiemDetail)
                            {
                                PerDiemDetailDate = dateIndex,
                                PerDiemDetailBreakfast = breakfeast,
                                PerDiemDetailLunch = lunch,
                                PerDiemDetailDinner = dinner,
                                PerDiemDetailDrinks = drinks,
                                PerDiemDetailAccommodation = detailDayCount > 1 ? accum : false, // First day does not contain accommodation
                                PerDiemDetailTransport = transp,
                                PerDiemDetailEntertainment = entertain,
                            };
                            pdExpense.SetPerDiemDetailIsChanged();
                        }
                        // Update the below fixed data
                        pdExpense.PerDiemDetailCurrentLocationCode = currentDestination;
                        pdExpense.PerDiemDetailDocumentDayCount = detailDayCount;
                        // Check if the first day also have a accommodation mark
                        if (detailDayCount == 1 && pdExpense.PerDiemDetailAccommodation)
                        {
                            pdExpense.PerDiemDetailAccommodation = false;
                            pdExpense.PerDiemDetailAmount = string.Empty;
                            pdExpense.PerDiemDetailCurrencyCode = string.Empty;
                        }
                        // Lines are added in date order. Old lines whose dates fall outside the
                        // new period are not re-added and so are dropped.
                        DocumentExpense.detailList.Add(pdExpense);  // If the date is found it is removed from list and added again on the correct place, but with the same settings. 
                        
                        detailDayCount++;
                        dateIndex += oneDay;
                        // startDate is never after endDate here, so at least one line is always
                        // created.
                        if (dateIndex > endDate)
                        {
                            createMissingDetailLines = false;
                        }
                    }

                    perDiemDetailControl.UpdateControlLabel();
                    // detailList now contains the same lines, and hopefully the same dates
                    // Set value of management
                    perDiemDepartureDateTimePreviousValue = departureDateTime;
                    perDiemReturnDateTimePreviousValue = returnDateTime;
                    // If visible set the date date isAssigned field
                    if (perDiemDepartureField != null)
                    {
                        perDiemDepartureField.FieldIsAssigned(true);
                    }
                    // Ensure no fillings
                    ClearPerDiemAmount();
                }
                else
                {
                    // Over the day limit, only the field the user just edited is put back to its
                    // last accepted value. Other field names leave the fields as they are.
                    switch (lastFieldEntryName)
                    {
                        case "P-DEPARTURE DATETIME":
                            perDiemDepartureField.Value = perDiemDepartureDateTimePreviousValue.ToString();
                            break;
                        case "P-RETURN DATETIME":
                            perDiemReturnField.Value = perDiemReturnDateTimePreviousValue.ToString();
                            break;
                        // default the datetime is actually correct
                    }
                }
            }
            else
            {
                // Departure at or after return only warns. The detail list and the stored previous
                // values stay unchanged.
                await DisplayAlert(CurrentPageTitle, DalrodexResources.PerDiem_ReturnDataTimeAfterDeparture_Err, DalrodexResources.Message_OK);
            }
        }
    }
    
    public async Task CompileDocumentElements(bool finalCompile = false)
    {
        // First collect all values
        foreach (var child in fieldStack.Children)
        {
            if (child is DocumentPageElement childPageElement)
            {
                // A non-final compile writes every field, hidden ones included. A final compile
                // writes only visible fields, blanks hidden boolean fields, and leaves other
                // hidden values as they already are in the document.
                if (IsControlVisible(childPageElement) || !finalCompile)
                {
                    DocumentExpense.InsertFieldValue(childPageElement.FieldName, childPageElement.Value, childPageElement.FieldType);    
                }
                else if (!IsControlVisible(childPageElement) 
                         & finalCompile 
                         && childPageElement.FieldType == DataStructure.FieldTypeColumn_Boolean)
                {
                    // Clean out the boolean fields
                    DocumentExpense.InsertFieldValue(childPageElement.FieldName, string.Empty, childPageElement.FieldType);
                }

                // For expenses, the amount's currency is stored every time the amount field is
                // met, whether it is visible or not.
                if (childPageElement.FieldName == "AMOUNT" && DocumentExpense.IsExpense)
                {
                    DocumentExpense.InsertFieldValue("CURRENCY", childPageElement.CurrencyCode, childPageElement.FieldType);
                }
            }
        }
    }

    private async Task DeleteFromQuickImageList(string attachment)
    {
        // From attachment
        string filename = Path.GetFileName(attachment);
        // The quick image entry is keyed by the attachment's file name with ".jpg" appended.
        filename = filename + ".jpg";
        
        QuickImageDescription quickImageDescription = await quickImageHandler.GetQuickImageData(filename);
        if (quickImageDescription != null)
        {
            // The quick image file is removed only when that image is marked as selected.
            if (quickImageDescription.ImageSelected)
            {
                await quickImageHandler.DeleteQuickImageFile(filename);
            }
        }
    }
    
    // Delete all attachments fully and from quick image handler
    private async Task UpdateAttachmentList()
    {
        foreach (string attachment in attachmentsToBeDeleted)
        {
            // Delete from quick image list
            await DeleteFromQuickImageList(attachment);
            
            // Delete file
            await DataStructure.DeleteAttachmentFileAsync(attachment);
        }
    }

    private void SetAllocationHaveErrorImage()
    {
        // When returning from savins allocation lines or other class
        if (allocationSelectControl != null)
        {
            if (AllowEdit && DocumentExpense.IsExpense)
            {
                // Update error display based on server errors
                allocationSelectControl.SetHaveErrorImage(false);
                // The error image is reset first, and then set if any allocation line has a submit
                // error. It is only evaluated in edit mode for expenses.
                foreach (Expense item in DocumentExpense.allocationList)
                {
                    if (item.HaveSubmitError != (int)DataStructure.ErrorType.NoError)
                    {
                        allocationSelectControl.SetHaveErrorImage(true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Actions that are equal whether the user adds or changes the allocation data in Collapsed mode
    /// </summary>
    private async void SetAllocationDefinition()
    {
        // Allocation detail collected using the event HandleLookupItemSelectionChangedV2.
        // not DataStructure please look at the partial class containing the allocation field
        if (!DocumentExpense.IsAllocation)
        {
            AllocationDefinition.Clear();
            // The allocation counts as a refund when the document amount is negative or the header
            // amount is below zero.
            AllocationDefinition.IsRefundAllocations = DocumentExpense.IsNegativeAmount || AllocationDefinition.HeaderAmount < 0;

            AllocationDefinition.UpdateAllocationList(DocumentExpense.allocationList, DocumentExpense.Amount);
            // Percentages are worked out after the list is loaded against the document amount, so
            // this order must stay.
            AllocationDefinition.UpdateAllPctAmounts();

            // Update error display based on server errors
            SetAllocationHaveErrorImage();
        }
    }

    public void ClearPerDiemAmount()
    {
        if (DocumentExpense.IsPerDiem)
        {
            if (perDiemAmountField != null)
            {
                perDiemAmountField.Value = string.Empty;
            }

            DocumentExpense.AmountLCY = string.Empty;
            // Clearing the amount counts as a change to the document.
            DocumentDataIsChanged = true;

            DocumentPageElement currencyField = GetElementField("P-CURRENCY");
            if (currencyField != null)
            {
                currencyField.Value = string.Empty;
            }
            if (amountLcyField != null)
            {
                amountLcyField.FieldValue = string.Empty;
            }
            
            DocumentExpense.NavIsLastActor = false; // NAV
            foreach (Expense PerDiemDetailExpense in DocumentExpense.detailList)
            {
                PerDiemDetailExpense.PerDiemDetailAmount = string.Empty;
                PerDiemDetailExpense.PerDiemDetailCurrencyCode = string.Empty;
                PerDiemDetailExpense.AmountLCY = string.Empty;
                PerDiemDetailExpense.NavIsLastActor = false; // NAV
            }
            // Runs after every detail amount is blank, so the recalculated total reflects the
            // cleared lines.
            UpdateAmountLCY();
           }
    }

    public void ClearPerDiemDetailAmount()
    {
        DocumentPageElement perDiemDetailAmountField = GetElementField("PD-AMOUNT");
        if (perDiemDetailAmountField != null)
        {
            perDiemDetailAmountField.Value = string.Empty;
            perDiemDetailAmountField.CurrencyCode = string.Empty;

            // The change flags are set only when the detail amount field exists.
            PerDiemDetailDocumentDataIsChanged = true;
            DocumentExpense.PerDiemDetailIsModified = true;
        }
    }
    
    // This is the description is still part of the per diem header under arragement - even though the user sees it on the same page it this not saved in the document.
    // The compiler handles it differently from PD header fields.
    private void SetTransactionDescriptionField()
    {
        if (transactionDescriptionField != null && DocumentExpense.IsExpense)
        {
            // Add to document
            int description = DescriptionFieldIndex;
            // Inserted right after the description field. An index of -1 inserts it at the top.
            fieldStack.Children.Insert(++description, transactionDescriptionField);   
        }
    }

    private void SetHistoryStatusAndAmountLcyDocumentFields()
    {
        // The status line is shown only for read-only documents that are not per diem details, and
        // never while pre-approval is pending.
        if (!(DocumentExpense.IsPerDiemDetail || AllowEdit))
        {
            if (DocumentExpense.PreApprovalStatus != Expense.PreApprovalStatusEnum.Pending)
            {
                string historyStatusLine = DocumentExpense.HistoryStatusLine;

                if (!string.IsNullOrWhiteSpace(historyStatusLine))
                {
                    switch (DocumentExpense.RegistrationType)
                    {
                        case (int)RegistrationTypeEnum.Expense:
                        case (int)RegistrationTypeEnum.Mileage:
                        case (int)RegistrationTypeEnum.Periodization:
                        case (int)RegistrationTypeEnum.PerDiem: // Not ok in this context but the Const Expense cannot display per diem
                            historyStatusDocumentField = new EntryFieldElement(DalrodexResources.DocumentField_Status_Caption,
                                                                               historyStatusLine,
                                                                               false,
                                                                               true)
                            {
                                ElementIsEnabled = false
                            };
                            historyStatusDocumentField.SetHistoryStatusBar(DocumentExpense.ExpenseStatus);
                            break;
                    }

                    if (historyStatusDocumentField != null)
                    {
                        int historyStatus = HistoryStatusFieldIndex;
                        // When no slot for the status field exists, it is not shown at all.
                        if (historyStatus != -1)
                        {
                            fieldStack.Children.Insert(historyStatus, historyStatusDocumentField);
                        }
                    }
                }
            }
        }
        
        // This runs after the status field is inserted, because for expense history documents the
        // amount is placed right after that field.
        SetAmountLcyDocumentField();
    }

    private void SetAmountLcyDocumentField()
    {
        if (amountLcyField != null)
        {
            switch (DocumentExpense.RegistrationType)
            {
                case (int)RegistrationTypeEnum.Expense:
                    if (DocumentExpense.IsHistoryDocument)
                    {
                        int historyStatus = HistoryStatusFieldIndex;
                        // There is no -1 check here, so a missing anchor inserts the amount at the
                        // top. Mileage and per diem instead append it when their anchor is
                        // missing.
                        fieldStack.Children.Insert(historyStatus + 1, amountLcyField);
                    }
                    else
                    {
                        int attachment = AttachmentFieldIndex;
                        fieldStack.Children.Insert(attachment + 1, amountLcyField);
                    }
                    break;
                case (int)RegistrationTypeEnum.Mileage:
                    int distance = MileageDistanceFieldIndex;
                    if (distance == -1)
                    {
                        fieldStack.Children.Add(amountLcyField);
                    }
                    else
                    {
                        fieldStack.Children.Insert(distance + 1, amountLcyField);
                    }
                    break;
                case (int)RegistrationTypeEnum.PerDiem:
                    int currency = PerDiemCurrencyFieldIndex;
                    if (currency == -1)
                    {
                        fieldStack.Children.Add(amountLcyField);    
                    }
                    else
                    {
                        fieldStack.Children.Insert(currency + 1, amountLcyField);
                    }
                    break;
            }
        }
    }

    private void SetDocumentSubmittedByField()
    {
        if (DocumentExpense.IsHistoryDocument)
        {
            if (!string.IsNullOrEmpty(DocumentExpense.SubmittedByDelegateUser) || DataStructure.IsDelegateSession)
            {
                // With no delegate recorded on the document, this is a delegate session and the
                // name comes from DelegateForId. Otherwise it comes from the delegation user who
                // updated the document.
                string submittedByValue = string.IsNullOrEmpty(DocumentExpense.SubmittedByDelegateUser)
                                              ? DataStructure.GetSubmittedByNameFromId(DataStructure.DelegateForId)
                                              : DataStructure.GetSubmittedByNameFromId(DocumentExpense.UpdatedByDelegationUser);

                submittedByDeletageUser = new EntryFieldElement(DalrodexResources.Delegate_SubmittedBy_Title,
                                                                submittedByValue,
                                                                false,
                                                                true)
                {
                    ElementIsEnabled = false,
                    AllowCopyValue = true
                };
                // Always appended after every other field.
                fieldStack.Children.Add(submittedByDeletageUser);
            }
        }
    }

    private void SetExternalDocumentField()
    {
        if (!DocumentExpense.IsPerDiemDetail)
        {
            string documentNoValue = DocumentExpense.ExternalDocumentNo;
            bool externalDocumentFieldContainValue = !string.IsNullOrEmpty(documentNoValue);

            switch (DocumentExpense.RegistrationType)
            {
                case (int)RegistrationTypeEnum.Expense:
                case (int)RegistrationTypeEnum.Mileage:
                case (int)RegistrationTypeEnum.PerDiem:
                    {
                        documentNoValue = DocumentExpense.ExternalDocumentNo;
                        // The external document no is only visible in view, or hidden, mode
                        externalDocumentNumberField = new EntryFieldElement(DalrodexResources.Document_DocumentNoLabel,
                                                                            documentNoValue,
                                                                            false,
                                                                            true)
                        {
                            ElementIsEnabled = false,
                            AllowCopyValue = true,
                            IsVisible = !AllowEdit && externalDocumentFieldContainValue
                        };
                    }
                    break;
                case (int)RegistrationTypeEnum.Periodization:
                    {
                        documentNoValue = DocumentExpense.ExternalDocumentNo;
                        externalDocumentNumberField = new EntryFieldElement(DalrodexResources.Settlement_SettlementNoLabel,
                                                                            documentNoValue,
                                                                            false,
                                                                            true)
                        {
                            ElementIsEnabled = false,
                            AllowCopyValue = true,
                            IsVisible = !string.IsNullOrEmpty(documentNoValue)
                        };
                    } 
                    break;
            }

            if (externalDocumentNumberField != null)
            {
                fieldStack.Children.Add(externalDocumentNumberField);
                // The checkmark reflects whether a number exists, whatever the field's visibility.
                externalDocumentNumberField.SetFilledCheckmark(externalDocumentFieldContainValue);
            }
        }
    }
    #endregion
}
