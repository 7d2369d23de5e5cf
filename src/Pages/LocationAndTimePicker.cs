/*
 * Lets the user pick a per diem destination code and an arrival time, then writes them back to the
 * owning document page. The constructor stores the expense, the owning page, the initial code and
 * time, builds the UI and sets it as the page content. Save needs a non-empty code and a time not
 * already in use. The expense date plus the chosen time must also fall within the trip. Only then
 * does Save update the location, clear the per diem amount, mark the document changed and pop the
 * page. In modify mode, Cancel restores the initial code and time and clears the expense's
 * destination string before popping.
 */
using System;
using System.Collections.Generic;
using ZennoRa.Resx;
using ZennoRa.Custom_Controls;



namespace ZennoRa.Pages;

public class LocationAndTimePicker : ContentPage
{
	private Custom_Controls.DocumentFields.TimeFieldElement timeField;
	private Custom_Controls.DocumentFields.CodeFieldElement locationSelectionField;
	DocumentPageTopBar pageTopBar;
	DocumentPageTemplate documentPageContent;
	DocumentPage documentPage;

	TimeSpan initTime;
	string initLocationCode;
	/// <summary>
	/// When true, cancelling writes the initial code and time back to the document page instead of
	/// leaving its state untouched.
	/// </summary>
	bool modifyMode;
	public LocationAndTimePicker(Expense perDiemDetailExpense, DocumentPage mainDocumentPage, TimeSpan initTime, string locationCodeValue, bool modifyMode = false)
	{
		Shell.SetNavBarIsVisible(this, false);
		DocumentExpense = perDiemDetailExpense;
		documentPage = mainDocumentPage;
		initLocationCode = locationCodeValue;
        this.initTime = initTime;
		this.modifyMode = modifyMode;
		// Must run before Content is assigned, because it creates documentPageContent.
		InitializeLocationAndTimePicker();

		Content = documentPageContent;
	}

	
	void InitializeLocationAndTimePicker()
	{
		BackgroundColor = HelperConstants.ColorBackgroundColor;
		pageTopBar = new DocumentPageTopBar(DalrodexResources.PerDiemDetail_DestinationLookupPageTitle);
		pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
		pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
		pageTopBar.LeftButtonAction = async () =>
		{
			if (modifyMode)
			{
				documentPage.UpdatePerDiemDetailLocation(initLocationCode, initTime);
				DocumentExpense.PerDiemDetailDestinations = string.Empty;
				await Navigation.PopAsync(true);
			}
			else
			{
				await Navigation.PopAsync(true);
			}
		};
		pageTopBar.RightButtonAction = async () =>
		{
			if (string.IsNullOrEmpty(locationSelectionField.Value)) // User selected location cleared from field
			{
				await DisplayAlert(
					DalrodexResources.PerDiemDetail_DestinationLookupPageTitle,
					DalrodexResources.PerDiemDetail_LocationNeeded_Err,
					DalrodexResources.Message_OK);
			}
			else if (documentPage != null)
			{ // Valid destination is selected
				// Per the case comments below, 1 means earlier than departure and 2 means later
				// than return; any other result counts as in range.
				int dateTimeValid = documentPage.PerDiemDetailsDestinationTimeOk(PerDiemDetailDestinationDateTime);
				// This check comes before the range result, so a time that is already used shows
				// only the duplicate-time alert, even if it is also out of range.
				if (documentPage.PerDiemDetailLocationTimeIsUsed(timeField.Time))
				{
					await DisplayAlert(
                        DalrodexResources.PerDiemDetail_DestinationLookupPageTitle,
                        DalrodexResources.PerDiemDetail_TimeAlreadySelected_Err,
                        DalrodexResources.Message_OK);
				}
				else if (dateTimeValid == 1 || dateTimeValid == 2)
				{// User attempted to set arrival earlier than departure time or later than return time
					String message = String.Empty;
					switch (dateTimeValid)
					{
						case 1: // Location Time is earlier than departure time
                            String departureTime = DataStructure.FormatTime(documentPage.PerDiemDepartureDateTime.TimeOfDay);
							message = String.Format(DalrodexResources.PerDiemDetail_DestinationTimeLessThanDeparture_Err, departureTime);
							break;
						case 2: // Location Time is later than return time
                            string returnTime = DataStructure.FormatTime(documentPage.PerDiemReturnDateTime.TimeOfDay);
                            message = String.Format(DalrodexResources.PerDiemDetail_DestinationTimeGreaterThanReturn_Err, returnTime);
							break;
					}
					await DisplayAlert(
						DalrodexResources.PerDiemDetail_DestinationLookupPageTitle,
						message,
						DalrodexResources.Message_OK);
				}
				else
				{	// Destination is set and valid
					
					// The field's current Value and time are used here, not the initial ones, so a
					// lookup selection made through the search page takes effect.
					documentPage.UpdatePerDiemDetailLocation(locationSelectionField.Value, timeField.Time);
                    documentPage.ClearPerDiemDetailAmount();
                    documentPage.DocumentDataIsChanged = true; 
					Navigation.PopAsync(true);
				}
			}
		};

		locationSelectionField = new Custom_Controls.DocumentFields.CodeFieldElement(
				DalrodexResources.PerDiemDetail_DestinationLookupPageTitle, initLocationCode, true)
		{
			CodeAction = new Action(() =>
			{
				List<string[]> value = new List<string[]> ();
				bool foundEntries;
				// Fills value with entries for the "PD-DEST. COUNTRY/REG" list, using the
				// expense's reference values for that same list.
				DataStructure.GetLookupValues(value, "PD-DEST. COUNTRY/REG",
						string.Empty, out foundEntries, DocumentExpense.GetReferenceValues("PD-DEST. COUNTRY/REG"));

				// When the lookup returns no entries, tapping the code does nothing and no page is
				// opened.
				if(value.Count > 0)
				{					
					// The code field itself is passed to the search page, and Save later reads
					// that field's Value.
					Navigation.PushAsync(new LookupSearchPage(locationSelectionField, value,
							DocumentExpense, "PD-DEST. COUNTRY/REG",
							string.Empty, "Location", false), true);
				}
			})
		};

		timeField = new Custom_Controls.DocumentFields.TimeFieldElement(initTime, DalrodexResources.PerDiemDetail_DestinationArrivalTimeFieldCaption);

		StackLayout frameContent = new StackLayout()
		{
			Spacing = 0,
			Children =
			{
				locationSelectionField,
				timeField,
			}
		};
		documentPageContent = new DocumentPageTemplate(
			pageTopBar,
			frameContent,
			false,
			true);
	}

	DateTime PerDiemDetailDestinationDateTime
	{
		// Adds the picked time to the date part of the expense's per diem date, so a date at
		// midnight plus 14:30 gives that day at 14:30.
		get { return (DocumentExpense.PerDiemDetailDate.Date + timeField.Time); }
	}

	Expense DocumentExpense
	{
		get;
		set;
	}
}
