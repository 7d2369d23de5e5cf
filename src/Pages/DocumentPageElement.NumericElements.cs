/*
 * Builds and drives the numeric inputs of a document row: a whole-number entry and a decimal
 * entry, each stacked with the caption in elementStack inside this absolute layout. Each builder
 * creates a DoneEntry from elementValue, sets IsAssigned from whether that text is blank,
 * positions caption and entry per platform, adds a bottom separator and registers a tap action
 * that reveals and focuses the entry. While typing, the change handlers and FormatValueStack move
 * the caption into its small, raised place. On unfocus, the handlers parse the text, reject values
 * above DataStructure.MaxAmount with an alert, write the normalized value back to elementValue and
 * set DocumentDataIsChanged.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Keyboard = Microsoft.Maui.Keyboard;

namespace ZennoRa.Pages
{
	public partial class DocumentPageElement: AbsoluteLayout
	{
		/// <summary>
		/// Must run after captionStack, elementStack, elementcaptionLabel and valueStackXCoordinate
		/// exist, because it only positions and adds them.
		/// </summary>
		private void CreateIntegerElement()
        {
			// The entry is 100 units narrower than the page, e.g. a page width of 400 gives a
			// 300-wide entry.
			integerValue = new DoneEntry(this.FieldName) { MyKeyboard = Keyboard.Numeric, Text = this.elementValue, WidthRequest = (App.PageWidth - 100), TextColor = Colors.Black };
			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				integerValue.FontSize = 15;
				integerValue.Margin = new Thickness(0);
				integerValue.VerticalTextAlignment = TextAlignment.Start;
				integerValue.HorizontalTextAlignment = TextAlignment.Start;
				integerValue.HeightRequest = 40;
			}

			// Text cleanup while typing and parsing on unfocus both run through these two
			// handlers.
			this.integerValue.TextChanged += this.IntegerValue_TextChanged;
			this.integerValue.Unfocused += this.IntegerValue_Unfocused;

			// A whitespace-only value such as " " counts as unassigned, which decides caption size
			// and entry visibility below.
			this.IsAssigned = !String.IsNullOrWhiteSpace(this.elementValue);
            this.IsCreated = true;

			// Every branch adds captionStack and then the entry into elementStack before adding
			// elementStack to this layout, so the caption sits above the value.
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					AbsoluteLayout.SetLayoutBounds(integerValue, new Rect(0, 24, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					this.elementStack.Children.Add(captionStack);
					this.elementStack.Children.Add(integerValue);
					// Assigned shows a small caption with the visible value at y 8; unassigned
					// hides the entry and drops a large caption to y 18, so the caption fills the
					// row alone.
					if (this.IsAssigned)
					{
						this.elementcaptionLabel.CaptionSize = "Small";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						this.integerValue.Text = this.elementValue;
						this.integerValue.IsVisible = true;
					}
					else
					{
						this.elementcaptionLabel.CaptionSize = "Large";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);
						this.integerValue.IsVisible = false;
					}

					break;

				case Device.Android:

					AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(3, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					AbsoluteLayout.SetLayoutBounds(integerValue, new Rect(0, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					this.elementStack.Children.Add(captionStack);
					this.elementStack.Children.Add(integerValue);
					this.integerValue.TextColor = Colors.Black;
					if (this.IsAssigned)
					{
						this.elementcaptionLabel.CaptionSize = "Small";

						// The stack moves 3 units left, offsetting the 3-unit caption indent set
						// for Android above.
						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate - 3, 6, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						this.integerValue.Text = this.elementValue;
						this.integerValue.IsVisible = true;
					}
					else
					{
						this.elementcaptionLabel.CaptionSize = "Large";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate - 3, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);
						this.integerValue.IsVisible = false;
					}
					break;

				default:
					AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(5, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					AbsoluteLayout.SetLayoutBounds(integerValue, new Rect(0, 13, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					this.elementStack.Children.Add(captionStack);
					this.elementStack.Children.Add(integerValue);
					if (this.IsAssigned)
					{
						this.elementcaptionLabel.CaptionSize = "Small";

						// Other platforms place the stack at a fixed x of 16 instead of
						// valueStackXCoordinate.
						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 10, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						this.integerValue.IsVisible = true;
						this.integerValue.Text = this.elementValue;
					}
					else
					{
						this.elementcaptionLabel.CaptionSize = "Large";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(16, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);
						this.integerValue.IsVisible = false;
					}
					break;
			}

			DalrodexUnderline elementSeparator = new DalrodexUnderline(1.0f, App.PageWidth, HelperConstants.ColorListSeperatorLine);
			// The separator sits one unit above the row's requested height, e.g. HeightRequest 60
			// puts it at y 59.
			AbsoluteLayout.SetLayoutBounds(elementSeparator, new Rect(0, this.HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			this.Children.Add(elementSeparator);

			// On tap an unassigned row first shows the entry and shrinks the caption; the entry is
			// then enabled and focused after a 100 ms wait.
			this.SetupTabGesture(async () =>
			{
				if (!this.IsAssigned)
                {
					integerValue.IsVisible = true;
					elementcaptionLabel.CaptionSize = "Small";
					AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 10, 100, 15));
				}

				this.integerValue.IsEnabled = true;
				await Task.Delay(100);
				this.integerValue.Focus();

			}, false);
		}

		/// <summary>
		/// Turns the typed text into an int, limits it to DataStructure.MaxAmount and stores it in
		/// elementValue.
		/// </summary>
		private void IntegerValue_Unfocused(object sender, FocusEventArgs e)
		{
			var senderEntry = (DoneEntry)sender;
			// Stays 0 when Convert.ToInt32 throws, for example on empty text, letters or a value
			// beyond int range; the text is then left as typed.
			var resultValue = 0;

			try
			{

				resultValue = Convert.ToInt32(senderEntry.Text);
				// Writing back the parsed number normalizes the text, e.g. "007" becomes "7".
				senderEntry.Text = resultValue.ToString();
			}
			catch
			{

			}

			if (resultValue > DataStructure.MaxAmount)
			{
				// The alert is started without awaiting it; the text is cleared and 0 is stored.
				documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
				senderEntry.Text = string.Empty;
				resultValue = 0;
			}
			else if (String.IsNullOrEmpty(senderEntry.Text))
			{
				// Empty text resets the row to its unassigned look: large caption, hidden entry,
				// caption lowered to y 18.
				this.IsAssigned = false;
				elementcaptionLabel.CaptionSize = "Large";
				integerValue.IsVisible = false;
				this.FieldIsAssigned(false);

				switch (Device.RuntimePlatform)
				{
					case Device.iOS:
						AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, 100, 15));
						break;
					case Device.Android:
						AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, 100, 15));
						break;

					default:
						AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(16, 18, 100, 15));
						break;
				}

				// This branch is reached only with empty text, which fails to parse, so
				// resultValue is 0 and the text stays empty.
				senderEntry.Text = resultValue == 0 ? String.Empty : resultValue.ToString(App.AppLocalCultureInfo);
			}
			else
			{
				// Reached with any non-empty text, including unparsable text or "0": both give
				// resultValue 0, so the text is cleared while the row stays marked assigned.
				this.FieldIsAssigned(true);
				this.IsAssigned = true;
				senderEntry.Text = resultValue == 0 ? String.Empty : resultValue.ToString(App.AppLocalCultureInfo);
			}
			// A value of 0 is stored as an empty string, the same as no value; other values use
			// App.AppLocalCultureInfo.
			this.elementValue = resultValue == 0 ? String.Empty : resultValue.ToString(App.AppLocalCultureInfo);

			
			// Set on every unfocus, whether or not the value changed.
			DocumentDataIsChanged = true;
        }

		private void IntegerValue_TextChanged(object sender, TextChangedEventArgs e)
		{
			var senderEntry = (DoneEntry)sender;

			// Only the first "." is removed per call, but setting Text raises TextChanged again,
			// so "1.2.3" becomes "12.3" and then "123".
			if (senderEntry.Text.Contains("."))
			{
				int index = senderEntry.Text.IndexOf(".");
				senderEntry.Text = senderEntry.Text.Remove(index, 1);
			}

			// Commas are stripped the same way, keeping the field free of any separator.
			if (senderEntry.Text.Contains(","))
			{
				int index = senderEntry.Text.IndexOf(",");
				senderEntry.Text = senderEntry.Text.Remove(index, 1);
			}

			// Reads integerValue, the only entry this handler is attached to, and raises the
			// caption only when text is present.
			if (!string.IsNullOrEmpty(this.integerValue.Text))
			{
				this.FieldIsAssigned(true);
				this.IsAssigned = true;

				FormatValueStack();
			}
			else
			{
				this.FieldIsAssigned(false);

				this.IsAssigned = false;
			}
		}


		/// <summary>
		/// Builds the decimal entry the same way as the integer one, with a placeholder label and a
		/// Focused handler added.
		/// </summary>
		private void CreateDecimalElement()
        {
            // A stored value is normalized through DataStructure and FormatDoubleValue; if either
            // throws, the raw text is kept as it was.
            if (!string.IsNullOrEmpty(this.elementValue))
            {
				double fieldValue = 0;

                try
                {
					fieldValue = DataStructure.GetDoubleValueFromString(this.elementValue);

					this.elementValue = this.DocumentExpense.FormatDoubleValue(this.FieldName, fieldValue, false, true, false);
				}
				catch
				{

				}
			}

			this.decimalValue = new DoneEntry(this.FieldName) { MyKeyboard = Keyboard.Numeric, Text = this.elementValue, WidthRequest = (App.PageWidth - 100), TextColor = Colors.Black };
			if (DeviceInfo.Platform == DevicePlatform.Android)
			{
				this.decimalValue.FontSize = 15;
				this.decimalValue.Margin = new Thickness(0);
				this.decimalValue.VerticalTextAlignment = TextAlignment.Start;
				this.decimalValue.HeightRequest = 40;
			}

			// Focused reformats the value for editing; Unfocused parses and formats it again for
			// display.
			this.decimalValue.TextChanged += this.DecimalValue_TextChanged;			
			this.decimalValue.Unfocused += this.DecimalValue_Unfocused;
			this.decimalValue.Focused += this.DecimalValue_Focused;


			this.IsAssigned = !String.IsNullOrWhiteSpace(this.elementValue);
            this.IsCreated = true;

			// iOS has its own offsets; every other platform, Android included, shares the else
			// branch.
			if (DeviceInfo.Platform == DevicePlatform.iOS)
			{
					AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					AbsoluteLayout.SetLayoutBounds(decimalValue, new Rect(0, 21, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					// placeholderLabel joins elementStack after the entry, overlapping it at its
					// own offset.
					AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(0, 13, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					this.elementStack.Children.Add(captionStack);
					this.elementStack.Children.Add(decimalValue);
					this.elementStack.Children.Add(placeholderLabel);

					if (this.IsAssigned)
					{
						this.elementcaptionLabel.CaptionSize = "Small";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						decimalValue.Text = this.elementValue;
						this.decimalValue.IsVisible = true;
				}
					else
					{
						this.elementcaptionLabel.CaptionSize = "Large";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						this.decimalValue.IsVisible = false;
					}
			}
			else
			{
					AbsoluteLayout.SetLayoutBounds(captionStack, new Rect(3, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					AbsoluteLayout.SetLayoutBounds(decimalValue, new Rect(0, 16, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
					AbsoluteLayout.SetLayoutBounds(placeholderLabel, new Rect(3, 16, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

					this.elementStack.Children.Add(captionStack);
					this.elementStack.Children.Add(decimalValue);
					this.elementStack.Children.Add(placeholderLabel);
					this.decimalValue.TextColor = Colors.Black;
					if (this.IsAssigned)
					{
						this.elementcaptionLabel.CaptionSize = "Small";

						// The assigned value sits at y 5 here, against 8 on iOS.
						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate - 3, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);

						decimalValue.Text = this.elementValue;
						this.decimalValue.IsVisible = true;
					}
					else
					{
						this.elementcaptionLabel.CaptionSize = "Large";

						AbsoluteLayout.SetLayoutBounds(elementStack, new Rect(this.valueStackXCoordinate - 3, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
						this.Children.Add(elementStack);
						this.decimalValue.IsVisible = false;
					}
				}

			
			DalrodexUnderline elementSeparator = new DalrodexUnderline(1.0f, App.PageWidth, HelperConstants.ColorListSeperatorLine);
			AbsoluteLayout.SetLayoutBounds(elementSeparator, new Rect(0, this.HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			this.Children.Add(elementSeparator);

			this.SetupTabGesture(async () =>
			{
				if (!this.IsAssigned)
				{
					this.decimalValue.IsVisible = true;
					elementcaptionLabel.CaptionSize = "Small";
					// These bounds are used on every platform, including iOS, whose assigned
					// layout uses y 8 and no 3-unit shift.
					AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate - 3, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
				}
				this.decimalValue.IsEnabled = true;
				await Task.Delay(100);
				this.decimalValue.Focus();

			}, false);
		}


		private void DecimalValue_Unfocused(object sender, FocusEventArgs e)
		{
            DoneEntry senderEntry;
            string ValueString;
			double ValueDouble;

			senderEntry = (DoneEntry)sender;

            // Runs first, so the layout follows IsAssigned as the TextChanged handler last set it.
            FormatValueStack();

            // Both "," and "." are replaced with DataStructure.DecimalSeparator, so "1,5" and
            // "1.5" give the same number.
            ValueString = string.IsNullOrEmpty(senderEntry.Text) ? string.Empty : senderEntry.Text.Replace(",", DataStructure.DecimalSeparator);
            ValueString = string.IsNullOrEmpty(ValueString) ? string.Empty : ValueString.Replace(".", DataStructure.DecimalSeparator);

			ValueDouble = DataStructure.GetDoubleFromString(ValueString, false);

            // Too-large values raise the alert, clear the text and store 0, as in the integer
            // handler.
            if (ValueDouble > DataStructure.MaxAmount)
			{
				documentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.AmountToLarge_Err, DalrodexResources.Message_OK);
				decimalValue.Text = string.Empty;
				ValueDouble = 0;
			}
			else
			{
				// Only the two amount field names pass isAmount true to FormatDoubleValue.
				bool isAmount = (this.FieldName == "AMOUNT" || this.FieldName == "S-PREAPPROVAL AMOUNT" );

				int maxDecimalPlaces = DocumentExpense.GetMaxDecimalPlaces(this.fieldName, false);

                // The formatted value is written back without the entry's delimiter check.
                decimalValue.SetTextNoDelimiterValidate(this.DocumentExpense.FormatDoubleValue(fieldName, ValueDouble, isAmount, true, false));

				if (this.DocumentExpense.IsMileage && this.FieldName == "DISTANCE")
				{
					// Mileage distance receives the separator-normalized input string, not the
					// formatted text.
					documentPage.SetMileageDistanceEntered(ValueString);
				}
			}
			
			

			// Stored with App.AppLocalCultureInfo, so 12.5 becomes "12,5" under a culture that
			// uses a comma; 0 is stored as empty.
			this.elementValue = (ValueDouble == 0) ? string.Empty : ValueDouble.ToString(App.AppLocalCultureInfo);
			DocumentDataIsChanged = true;
		}

		private void DecimalValue_Focused(object sender, FocusEventArgs e)
		{
			// A disabled row, a missing entry or null text skips all focus handling.
			if (!this.IsEnabled || this.decimalValue == null || this.decimalValue.Text == null)
			{
				return;
			}

			// Moves the cursor to the end of the current text, before the text below is replaced.
			int cursorPosition = this.decimalValue.Text.Length;

			if(cursorPosition > 0)			
			{

				this.decimalValue.CursorPosition = cursorPosition;

			}

			DoneEntry senderEntry;

			senderEntry = (DoneEntry)sender;
			// The placeholder is hidden once the entry has focus.
			this.placeholderLabel.IsVisible = false;
			double fieldValue = 0;
			try
			{
				fieldValue = DataStructure.GetDoubleFromString(senderEntry.Text, false);

				// Zero becomes an empty field, or a lone "-" when DocumentExpense.IsNegativeAmount
				// is set; any other value is reformatted by FormatDoubleValue.
				this.decimalValue.Text = fieldValue == 0 ? DocumentExpense.IsNegativeAmount ? "-" : string.Empty : this.DocumentExpense.FormatDoubleValue(this.fieldName, fieldValue, false, true, false);
			}
			catch
			{

			}
		}

		/// <summary>
		/// Sets the caption size and elementStack position for the current IsAssigned and
		/// HavePlaceholder state, and is shared by all entry types on the row.
		/// </summary>
		private void FormatValueStack()
		{
			// With no value and no placeholder, every entry that exists is shown and the caption
			// stays large.
			if (!this.IsAssigned && !this.HavePlaceholder)
			{
				if (decimalValue != null)
				{
					decimalValue.IsVisible = true;
				}

				if (editorValue != null)
				{
					editorValue.IsVisible = true;
				}

				if (integerValue != null)
				{
					integerValue.IsVisible = true;
				}
				elementcaptionLabel.CaptionSize = "Large";
				switch (Device.RuntimePlatform)
				{
					case Device.iOS:
						// FieldType 2 or 4 lifts the stack to y 15 on iOS and y 10 on Android;
						// other types use y 18.
						if (this.FieldType == 2 || this.FieldType == 4)
						{
							{
								AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 15, 100, 15));
								break;
							}
						}
						else
						{ 
							AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, 100, 15));
							break;
						}

					case Device.Android:
						if (this.FieldType == 2 || this.FieldType == 4)
						{
							AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 10, 100, 15));
							break;
						}
						else
						{
							AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, 100, 15));
							break;
						}

					default:
						AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(16, 10, 100, 15));
						break;
				}
			}

			else
			{
				// Otherwise the placeholder shows only while nothing is assigned.
				this.placeholderLabel.IsVisible = !this.IsAssigned;

				// Header fields and FieldType 5 keep their caption size and position.
				if (!this.IsHeaderField && this.FieldType != 5)
				{
					this.elementcaptionLabel.CaptionSize = "Small";

					switch (Device.RuntimePlatform)
					{
						case Device.iOS:
							{
								// Both arms give valueStackXCoordinate, so x does not depend on
								// FieldType.
								var xx1 = this.FieldType == 2 || this.FieldType == 4 ? this.valueStackXCoordinate : this.valueStackXCoordinate;

								AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(xx1, 5, 100, 15));
								break;
							}

						case Device.Android:
							{
								var xx1 = this.FieldType == 2 || this.FieldType == 4 ? this.valueStackXCoordinate : this.valueStackXCoordinate;
								AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(xx1, 2, 100, 15));
								break;
							}

						default:
							AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(16, 10, 100, 15));
							break;
					}
				}
			}

			// Whichever branch ran, any integer or decimal entry that exists is enabled at the
			// end.
			if (this.integerValue != null)
			{
				this.integerValue.IsEnabled = true;
			}

			if (this.decimalValue != null)
			{
				this.decimalValue.IsEnabled = true;
			}
		}
	}
}
