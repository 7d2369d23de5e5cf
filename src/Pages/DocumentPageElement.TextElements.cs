/*
 * Builds the on-screen rows for free-text, attendee, code/lookup and per-diem date-time fields,
 * placing children in this absolute layout with coordinates that differ by platform. Each Create
 * method sets the IsAssigned and IsCreated flags and stacks the caption, value view and a bottom
 * separator line. Each one also registers a tap handler through SetupTabGesture that either
 * focuses the editor or pushes a lookup, search, attendee or template page. A field with a value
 * shows a "Small" caption near the top of the row, while an empty field shows a "Large" caption
 * lower down where the value would sit. The editor focus and unfocus handlers keep the
 * placeholder, elementValue and DocumentDataIsChanged in step with the typed text.
 */
using CommunityToolkit.Maui.Core.Platform;
using ZennoRa.Custom_Controls;
using ZennoRa.Models;
using Microsoft.Maui.Devices;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using static Android.Content.ClipData;
using Point = Microsoft.Maui.Graphics.Point;

namespace ZennoRa.Pages
{
    public partial class DocumentPageElement : AbsoluteLayout
    {
        /// <summary>
        /// Lays out an editable text row: subscribes the editor events, positions the caption,
        /// editor and placeholder, then registers a tap handler that reveals and focuses the
        /// editor.
        /// </summary>
        private void CreateTextElement(bool forceAddTextField = false)
        {
            amountOcrBackgrounBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.SmallRoundedRectangle, 120, 40, false, false)
            {
                BackgroundColor = Colors.Transparent
            };
            // Uses IsNullOrWhiteSpace, so a value of only spaces counts as unassigned here, unlike
            // CreateCodeElement, which uses IsNullOrEmpty and treats " " as assigned.
            IsAssigned = !String.IsNullOrWhiteSpace(elementValue);
            IsCreated = true;

            editorValue.IsEnabled = ElementIsEnabled;
			editorValue.Unfocused += EditorValue_Unfocused;
            editorValue.Focused += EditorValue_Focused;
            editorValue.SizeChanged += EditorValue_SizeChanged;
            editorValue.TextChanged += EditorValue_TextChanged;
            // The iOS branch also adds fieldOcrBackgroundBox and uses slightly different offsets.
            // Other platforms force black editor text and put an empty caption at y 18 instead of
            // 15.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                AbsoluteLayout.SetLayoutBounds(fieldOcrBackgroundBox, new Rect(30, 28, AutoSize, AutoSize));
                AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0,
                                                                     AutoSize, AutoSize));
                // The editor starts a few points left of the value column: with
                // valueStackXCoordinate 20, it sits at x 15 on iOS and x 17 elsewhere, while the
                // placeholder sits at x 20, y 23.
                AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(valueStackXCoordinate - 5, 21,
                                                                     AutoSize, AutoSize));
                AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate, 23,
                                                                     AutoSize, AutoSize));
                this.Children.Add(fieldOcrBackgroundBox);

                this.Children.Add(editorValue);
                elementStack.Children.Add(captionStack);

                this.Children.Add(placeholderLabel);

                // With a value, the small caption sits at y 5 above the editor text at y 21, and
                // the editor is filled from elementValue. Without one, the large caption at y 15
                // occupies the editor's place.
                if (IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5,
                                                                AutoSize, AutoSize));
                    this.Children.Add(elementStack);
                    editorValue.Text = elementValue;
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15,
                                                                AutoSize, AutoSize));
                    this.Children.Add(elementStack);
                }
                // For read-only history documents, a full-width overlay 60 high is added after the
                // other children, so it lies on top of them and takes the touches instead of the
                // editor.
                if (!documentPage.AllowEdit && DocumentExpense.IsHistoryDocument)
                {
                    overlayBoxView = new LongPressImageBox(FieldName, this, App.PageWidth, 60);
                    AbsoluteLayout.SetLayoutBounds(overlayBoxView, new Rect(0, 0,
                                                    AutoSize, AutoSize));
                    this.Children.Add(overlayBoxView);
                }
            }
            else
            {
                AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0,
                                                                     AutoSize, AutoSize));
                AbsoluteLayout.SetLayoutBounds(editorValue, new Rect(valueStackXCoordinate - 3, 21,
													 AutoSize, AutoSize));
                AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(valueStackXCoordinate, 23,
                                                                     AutoSize, AutoSize));
                elementStack.Children.Add(captionStack);
                this.Children.Add(editorValue);
                this.Children.Add(placeholderLabel);

                editorValue.TextColor = Colors.Black;


                if (IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
					AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5,
                                                                AutoSize, AutoSize));
                    this.Children.Add(elementStack);
                    editorValue.Text = elementValue;
                }
                else
                {
                    elementcaptionLabel.CaptionSize = "Large";
                    AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 18,
                                                                AutoSize, AutoSize));
                    this.Children.Add(elementStack);
                }
                if (!documentPage.AllowEdit && DocumentExpense.IsHistoryDocument)
                {
                    overlayBoxView = new LongPressImageBox(FieldName, this, App.PageWidth, 60);
                    AbsoluteLayout.SetLayoutBounds(overlayBoxView, new Rect(0, 0,
                                                    AutoSize, AutoSize));
                    this.Children.Add(overlayBoxView);
                }
            }
            // Puts the separator on the last row of the element, so HeightRequest must already
            // hold the row height when this runs.
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, this.HeightRequest - 1,
                                                        AutoSize, AutoSize));
            this.Children.Add(seperatorLine);

            // On tap, an empty field first shows the editor and lifts the small caption. The
            // handler then waits 200 ms before focusing and another 200 ms before checking the
            // soft keyboard, opening it only if it is not already showing.
            SetupTabGesture(async () =>
            {

				if (!IsAssigned)
                {
                    editorValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5,
                                                               100, 15));
                    }
                    else
                    {
                        // Outside iOS the caption stack gets an explicit 100 x 39.25 box, and the
                        // editor switches to growing with its text.
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 2,
                                                    100, 39.25));
                        editorValue.AutoSize = EditorAutoSizeOption.TextChanges;
                    }
                }
                editorValue.IsEnabled = ElementIsEnabled;
                await Task.Delay(200);
                editorValue.Focus();
                await Task.Delay(200);
                if (!editorValue.IsSoftKeyboardShowing())
                {
                    await editorValue.ShowKeyboardAsync();
                }
            }, false);
        }

		/// <summary>
		/// Focusing hides the placeholder. For the DESCRIPTION field it also calls
		/// SetOcrBackgrounColor with false.
		/// </summary>
		private void EditorValue_Focused(object sender, FocusEventArgs e)
		{
            placeholderLabel.IsVisible = false;
            if (FieldName == "DESCRIPTION")
            {
                SetOcrBackgrounColor("DESCRIPTION", false);
			}

        }

        /// <summary>
        /// Runs as async void because it is an event handler. It reformats the value stack, copies
        /// the editor text into elementValue and hides an empty editor, so the next tap re-reveals
        /// it through the unassigned path. It then marks the document changed even when the text
        /// did not change, and hides the keyboard after 100 ms. IsAssigned is not recomputed here.
        /// </summary>
        private async void EditorValue_Unfocused(object sender, FocusEventArgs e)
        {
			FormatValueStack();

            if (FieldName == "DESCRIPTION")
            {
                    documentPage.DescriptionJustChanged = false;
            }
            elementValue = editorValue.Text;
            if (String.IsNullOrEmpty(editorValue.Text)) 
            { 
			    editorValue.IsVisible = false;
            }
            DocumentDataIsChanged = true;
			await Task.Delay(100);
            await editorValue.HideKeyboardAsync();
        }

        /// <summary>
        /// Lays out the attendee row: caption and a read-only value label inside the element stack,
        /// a lookup icon, a separator, and a tap that opens the attendee page.
        /// </summary>
        private void CreateAttendeesElement()
        {
            SetAttendeeIconImage();
            IsCreated = true;

            AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0,
                                                        AutoSize, AutoSize));


            // Inside the element stack, the value label sits at y 21 on iOS and y 24 elsewhere,
            // just under the caption.
            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0,
                                                        DeviceInfo.Platform == DevicePlatform.iOS ? 21 : 24,
                                                        AutoSize, AutoSize));

            elementStack.Children.Add(captionStack);
            elementStack.Children.Add(elementValueLabel);

            AbsoluteLayout.SetLayoutBounds(lookupIconImage, new Rect(imageXCoordinate, 18,
                                                       AutoSize, AutoSize));
            this.Children.Add(lookupIconImage);

            // IsAssigned is read here but not set by this method. When it is true, the label shows
            // the text built by DocumentExpense.FormatAttendeeValue.
            if (IsAssigned)
            {
				elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5,
                                                            AutoSize, AutoSize));
                this.Children.Add(elementStack);
				elementValueLabel.Text = DocumentExpense.FormatAttendeeValue();
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15,
                                                           AutoSize, AutoSize));
                this.Children.Add(elementStack);
            }

            // This separator is a new local underline, separate from the seperatorLine field used
            // by CreateTextElement.
            DalrodexUnderline seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, this.HeightRequest - 1,
                                                        AutoSize, AutoSize));
            this.Children.Add(seperatorLine);
            // Appends the expense's attendees to this element's attendeeList. Calling the method
            // again would append them a second time.
            foreach (AttendeeDetail attendee in DocumentExpense.attendeeList)
            {
                attendeeList.Add(attendee);
            }
            SetupTabGesture(async () =>
            {
                // AllowActionClick stays false while the page is pushed and for 3 seconds after
                // the push completes, so repeated taps in that window open no second
                // AttendeesAddedPage.
                if (AllowActionClick)
                {
                    AllowActionClick = false;
                    await Navigation.PushAsync(new AttendeesAddedPage(documentPage));
                    await Task.Delay(3000);
                    AllowActionClick = true;
                }
            }, false);
        }

        /// <summary>
        /// Lays out a code row whose value is picked from another page. The tap handler routes by
        /// field: vehicle registration lookup, address search, or a generic lookup list.
        /// </summary>
        private void CreateCodeElement()
        {
            // Only a vehicle-type field named "VEHICLE REG. NO." gets an icon derived from its
            // current value; every other code field gets the standard lookup icon.
            if (FieldType == (int)DataStructure.FieldTypeEnum.FtVehicle && FieldName == "VEHICLE REG. NO.")
            {
                SetVehicleIconImage(elementValue);
            }
            else
            {
                UpdateLookupIconImage();
            }
            IsAssigned = !String.IsNullOrEmpty(elementValue);
            IsCreated = true;

            AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0,
                                                        AutoSize, AutoSize));


            AbsoluteLayout.SetLayoutBounds(elementValueLabel, new Rect(0,
                                                        DeviceInfo.Platform == DevicePlatform.iOS ? 21 : 24,
                                                        AutoSize, AutoSize));

            // The placeholder is placed in the stack at y 13 on iOS and 16 elsewhere, a few points
            // above the value label.
            AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(0,
                                                       DeviceInfo.Platform == DevicePlatform.iOS ? 13 : 16,
                                                       AutoSize, AutoSize));
            elementStack.Children.Add(captionStack);
            elementStack.Children.Add(elementValueLabel);
            elementStack.Children.Add(placeholderLabel);

            AbsoluteLayout.SetLayoutBounds(lookupIconImage, new Rect(imageXCoordinate, 18,
                                                       AutoSize, AutoSize));
            this.Children.Add(lookupIconImage);
            if (IsAssigned)
            {
                elementcaptionLabel.CaptionSize = "Small";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 5,
                                                            AutoSize, AutoSize));
                this.Children.Add(elementStack);
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 15,
                                                           AutoSize, AutoSize));
                this.Children.Add(elementStack);
            }

            DalrodexUnderline seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, this.HeightRequest - 1,
                                                        AutoSize, AutoSize));
            this.Children.Add(seperatorLine);

            SetupTabGesture(() =>
            {
                // Checks the view's own IsEnabled, not ElementIsEnabled, which the text editor
                // uses.
                if (!IsEnabled)
                    return;

                if (FieldName == "COUNTRY/REGION")
                    SetOcrBackgrounColor("COUNTRY/REGION", false);

                // On a bank-transaction expense, a PAYMENT TYPE that already has a value cannot be
                // changed: the user gets an alert naming the field caption, and no page opens. An
                // empty payment type can still be picked.
                if (DocumentExpense.BankTransaction && FieldName == "PAYMENT TYPE" && !String.IsNullOrEmpty(Value))
                {
                    string errorMessage = string.Format(Resx.DalrodexResources.Expense_NotPossibleToChangeField_Err, DocumentExpense.GetFieldCaption("PAYMENT TYPE"));
                    documentPage.DisplayAlert(documentPage.CurrentPageTitle, errorMessage, Resx.DalrodexResources.Message_OK);
                    return;
                }
                if (fieldName == "VEHICLE REG. NO.")
                {
                    Navigation.PushAsync(new CarRegistrationNumberLookup(documentPage));
                    return;
                }

                if (FieldType == (int)DataStructure.FieldTypeEnum.FtAddress)
                {
                    // Each FROM/TO pair of airport, harbor and station maps to its address type.
                    // Any other address field name keeps 0.
                    int addressType = 0;
                    switch (FieldName)
                    {
                        case "FROM AIRPORT":
                        case "TO AIRPORT":
                            addressType = (int)DataStructure.AddressTypeEnum.Airport;
                            break;
                        case "FROM HARBOR":
                        case "TO HARBOR":
                            addressType = (int)DataStructure.AddressTypeEnum.Harbor;
                            break;
                        case "FROM STATION":
                        case "TO STATION":
                            addressType = (int)DataStructure.AddressTypeEnum.Station;
                            break;

                    }

                    // The lambda is synchronous, so PushAsync is started without being awaited and
                    // the handler returns at once.
                    Navigation.PushAsync(new AddressSearchPage(
                        this,
                        DocumentExpense,
                        FieldName,
                        null,
                        addressType));

                }
                else
                {
                    // For the generic lookup, the code of the field's primary field is fetched,
                    // and GetLookupValues fills items and reports whether a sub-level choice is
                    // needed. The current Value is passed to SetCodeValueBefore before any page is
                    // shown.
                    var items = new List<string[]>();

                    string lookupCodename = DocumentExpense.PrimaryFieldCodeValue(fieldName);

                    DataStructure.GetLookupValues(items, fieldName, lookupCodename, out bool needsSubLevelSelection, DocumentExpense.GetReferenceValues(fieldName));
                    documentPage.SetCodeValueBefore(Value);

                    // With no lookup items, no page is pushed, but an unassigned caption below is
                    // still shrunk and moved.
                    if (items.Count > 0)
                    {
                        Navigation.PushAsync(new LookupSearchPage(this, items, DocumentExpense,
                                                                    fieldName, lookupCodename, elementCaption, needsSubLevelSelection), true);
                    }

					if (!IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";

                        // Moves the small caption to y 8 in a 100 x 15 box, a little lower than
                        // the y 5 used for assigned rows.
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(valueStackXCoordinate, 8,
                                                        100, 15));
                    }
                }
            }, false);
        }

        /// <summary>
        /// Builds a per-diem departure or return date-time row: the picker, an underline, and for
        /// the first and last fields a title or a template button. Tapping gives the picker focus
        /// at a start time chosen by the page.
        /// </summary>
        private void CreatePerDiemDateTimeElement()
        {
            double rowHeight = 50;
            // Header fields are 60 narrower than the page, and others 50: with PageWidth 400 the
            // picker is 340 or 350 wide.
            double width = IsHeaderField ? App.PageWidth - 60 : App.PageWidth - 50;
            dateTimeValue = new DalrodexDateTimePicker(width, rowHeight, DateTime.MaxValue, IsHeaderField, FieldName)
            {
                PlaceholderString = IsHeaderField ? elementCaption : String.Empty
            };
            dateTimeValue.DateTimeChangedHandler += DateTimeValue_DateTimeChangedHandler;
            dateTimeValue.DateTimeUnfocusedHandler += DateTimeValue_DateTimeUnfocusedHandler;
			Label perDiemHeaderTitle = new Label()
			{
				Text = Resx.DalrodexResources.PerDiem_PeriodHeaderTitle,
				TextColor = HelperConstants.ColorTextBoxBig,
				FontSize = 20,
				HorizontalOptions = LayoutOptions.Center
			};

			StackLayout titleStack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 1,
				HorizontalOptions = LayoutOptions.Center,
				Margin = new Thickness(20, 0, 0, 0)
			};
			titleStack.Children.Add(perDiemHeaderTitle);
			titleStack.Children.Add(mandatoryMarkImage);

			DalrodexUnderline fieldLine = new DalrodexUnderline(2, App.PageWidth - 60,
                                                                HelperConstants.ColorUnderlineTextBoxBig);
			fieldLine.Opacity = 0.6;
			StackLayout underlineStack = new StackLayout
			{
				Margin = new Thickness(30, 0, 30, 20)
			};
			underlineStack.Children.Add(fieldLine);

            // An empty value is replaced by the text of DateTime.MaxValue, and elementValue keeps
            // that text. The parse then goes through Convert.ToDateTime, and a failed parse falls
            // back to today's date.
            DateTime parsedDateTime;
			try {
                if (String.IsNullOrEmpty(elementValue))
                    elementValue = DateTime.MaxValue.ToString();
				parsedDateTime = String.IsNullOrEmpty(elementValue) ? DateTime.MaxValue : Convert.ToDateTime(elementValue);
			}
			catch
			{
				parsedDateTime = DateTime.Today;
            }
			PreValueDateTime = parsedDateTime; 
            // The text round trip drops MaxValue's sub-second ticks, so the parsed sentinel sits
            // just below MaxValue. The one-hour margin makes anything within an hour of MaxValue
            // count as unassigned.
            TimeSpan difference = new TimeSpan(0, 1, 0, 0);
            IsAssigned = parsedDateTime <= DateTime.MaxValue - difference;
            IsCreated = true;

            MainBarAction mainBarAction = new MainBarAction(ImageSource.FromFile("perdiemtemplate_white.png"), ImageSource.FromFile("perdiemtemplate_white.png"), true, true)
            {
                MainActionColor = HelperConstants.ColorForegroundBlue
            };

            // The template button checks AllowActionClick but, unlike the attendee row, does not
            // clear it while the page is open.
            mainBarAction.MainAction = (async () =>
            {
                if (AllowActionClick)
                {
                    await Navigation.PushAsync(new TemplateListPage(documentPage,  false, (int)TemplateTypes.Type.PerDiem), true);
                }

            });

            StackLayout actionStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 1, 0, 0),
                Spacing = 20
            };
            actionStack.Children.Add(mainBarAction);
            // Only a real date is pushed into the picker and formatted; the sentinel leaves the
            // picker empty with FieldIsAssigned(false).
            if (IsAssigned)
            {
                dateTimeValue.NullableDateTime = parsedDateTime; 
                FieldIsAssigned(true);
                dateTimeValue.FormatDateTime();
            }
            else
            {
                FieldIsAssigned(false);
			}
            // This local elementStack is separate from the elementStack field used by the other
            // Create methods. It is indented 30 and is 60 narrower than the page.
            StackLayout elementStack = new StackLayout();
            elementStack.Margin = new Thickness(30, 15, 0, 0);
            elementStack.HorizontalOptions = LayoutOptions.Center;
            elementStack.WidthRequest = App.PageWidth - 60;
            elementStack.Spacing = 11;

            // "P-DEPARTURE DATETIME" gets the title above its picker and "P-RETURN DATETIME" gets
            // the template button below. Any other name gets only the picker and line.
            if (FieldName == "P-DEPARTURE DATETIME")
            {
                elementStack.Children.Add(titleStack);
            }
            elementStack.Children.Add(dateTimeValue);
            elementStack.Children.Add(fieldLine);
            if (FieldName == "P-RETURN DATETIME")
            {
                elementStack.Children.Add(actionStack);
            }
            this.Children.Add(elementStack);

            // The tap asks documentPage for the start time to use for this field name and hands it
            // to the picker's GiveFocus.
            SetupTabGesture(() =>
            {
                DateTime initDateTime = documentPage.GetInitDateTime(FieldName);

                dateTimeValue.GiveFocus(initDateTime);
            }, false);
        }

    }
}
