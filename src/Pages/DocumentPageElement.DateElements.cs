namespace ZennoRa.Pages
{
    using ZennoRa.Custom_Controls;
    using ZennoRa.Resx;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Graphics;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public partial class DocumentPageElement : AbsoluteLayout
    {
        private void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            Editor editor = sender as Editor;
            int maxLength = DataStructure.GetFieldLength(this.FieldName, this.DocumentExpense.RegistrationType);
            if (editor.Text.Length > maxLength)
            {
                string message = string.Format(DalrodexResources.TextLengthExceeded_Err, DocumentExpense.GetFieldCaption(this.FieldName), maxLength);
                this.documentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, message, DalrodexResources.Message_OK);
                editor.Text = editor.Text.Substring(0, maxLength);
            }

            if (this.FieldName == "DESCRIPTION")
            {
                this.documentPage.IsModifiedDescription = true;
            }

            if (this.FieldName == "INVOICE NO.")
            {
                this.documentPage.IsModifiedInvoiceNo = true;
            }

            this.isAssigned = !String.IsNullOrEmpty(editor.Text);
            if (this.elementValueLabel != null)
            {
                this.elementValueLabel.IsVisible = this.isAssigned;
                if (this.checkmarkImage != null)
                {
                    this.FieldIsAssigned(this.isAssigned);
                }
            }
        }
        private void SetTextControlHeight(double height)
        {
            HeightRequest = Math.Max(height + editorHeightDiffernece, 60d);
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Microsoft.Maui.Graphics.Rect(0, HeightRequest - 1, App.PageWidth, 1));
        }

        private void EditorValue_SizeChanged(object sender, EventArgs e)
        {
            Editor editor = sender as Editor;
            if (editorHeight == 0)
            {
                editorHeight = Device.RuntimePlatform == "iOS" ? 36.3333333333 : 39d;
                editorHeightDiffernece = HeightRequest - editorHeight;
            }

            if (editor.Height > 0 && editor.Height != editorHeight)
            {
                editorHeight = editor.Height;
                this.SetTextControlHeight(editor.Height);
            }
        }

        private void DecimalValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!String.IsNullOrEmpty(decimalValue.Text))
            {
                this.FieldIsAssigned(true);
                this.IsAssigned = true;
                this.FormatValueStack();
            }
            else
            {
                this.FieldIsAssigned(false);
                this.IsAssigned = false;
            }
        }

        private void UpdateMandatoryMark(bool isAssigned)
        {
            if (this.mandatoryMarkImage != null)
            {
                this.mandatoryMarkImage.Source =
                    !isAssigned &&
                    this.IsMandatory &&
                    this.documentPage.AllowEdit &&
                    !this.documentPage.IsTemplateDocument ? ImageSource.FromFile("mandatorymark.png") : ImageSource.FromFile("mandatorymarkblank.png");
            }
        }
        public void FieldIsAssigned(bool isAssigned)
        {
            this.isAssigned = isAssigned;
            bool haveMandatoryField = this.isAssigned;
            if (this.FieldName == "AMOUNT" && this.DocumentExpense.IsExpense)
            {
                haveMandatoryField = haveMandatoryField && !String.IsNullOrEmpty(this.CurrencyCode);
            }

            this.UpdateMandatoryMark(haveMandatoryField);
            if (!this.IsHeaderField)
            {
                this.checkmarkImage.IsVisible = isAssigned;
            }
        }

        private void BooleanField_Toggled(object sender, ToggledEventArgs e)
        {
            bool fieldValue = DataStructure.EvaluateBooleanString(this.elementValue);
            if (fieldValue != this.booleanField.IsToggled)
            {
                if (this.DocumentExpense.IsPerDiemDetail && this.FieldName == "PD-ACCOMMODATION" && this.DocumentExpense.PerDiemDetailDocumentDayCount == 1)
                {
                    this.booleanField.IsToggled = false;
                    this.documentPage.DisplayAlert(this.documentPage.CurrentPageTitle, DalrodexResources.PerDiemDetail_AccommodationMustBeFalse_Msg, DalrodexResources.Message_OK);
                    return;
                }

                if (this.DocumentExpense.BankTransaction && this.FieldName == "CASH/PRIVATE CARD")
                {
                    this.booleanField.IsToggled = false;
                    string message = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, this.DocumentExpense.GetFieldCaption("CASH/PRIVATE CARD"));
                    this.documentPage.DisplayAlert(this.documentPage.CurrentPageTitle, message, DalrodexResources.Message_OK);
                    return;
                }

                this.elementValue = this.booleanField.IsToggled.ToString();
                if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency && this.FieldName == "CASH/PRIVATE CARD")
                {
                    this.documentPage.SetDefaultCurrency(this.booleanField.IsToggled);

                    if (this.DocumentExpense.HaveAllocations && this.FieldName == "CASH/PRIVATE CARD")
                    {
                        this.documentPage.ChangeCashPrivateValueOnAllocations(this.booleanField.IsToggled);
                    }
                }
                else if (this.DocumentExpense.HaveAllocations && this.FieldName == "CASH/PRIVATE CARD")
                {
                    this.documentPage.ChangeCashPrivateValueOnAllocations(this.booleanField.IsToggled);
                }

                this.DocumentDataIsChanged = true;
            }
        }
        public void SetDefaultCurrency(string currency, bool allowSetCurrency)
        {
            this.CurrencyCode = currency;
            AllowSelectCurrency(allowSetCurrency);
        }

        public void AllowSelectCurrency(bool allow)
        {
            if (currencyStack != null)
            {
                currencyStack.IsEnabled = allow;
            }

            if (dropDownImage != null)
            {
                dropDownImage.IsVisible = allow;
            }
        }

        public async void GiveFocus()
        {
            if (this.FieldType == 3)
                this.decimalValue.Focus();
            else if (this.FieldType == 1)
            {
                if (this.settlementDescriptionValue != null)
                {
                    this.settlementDescriptionValue.Focus();
                }
                else
                {
                    this.editorValue.Focus();
                }
            }
        }

        private void DateValue_Focused(object sender, FocusEventArgs e)
        {
            if (!this.dateValue.NullableDate.HasValue)
            {
                this.dateValue.NullableDate = DateTime.Today.Date;
            }
            else if (this.dateValue.NullableDate <= DataStructure.MinDateTime)
            {
                this.dateValue.NullableDate = DateTime.Today.Date;
            }
            else if (this.dateValue.NullableDate >= DataStructure.MaxDateTime)
            {
                this.dateValue.NullableDate = DateTime.Today.Date;
            }
            
        }

        private void DateValue_Unfocused(object sender, FocusEventArgs e)
        {
            if (!this.dateValue.NullableDate.HasValue)
            {
                this.dateValue.NullableDate = DateTime.Today;
                this.IsAssigned = true;
                this.elementcaptionLabel.CaptionSize = "Small";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 10, 100, 15));
                this.elementValueLabel.Text = DataStructure.FormatDate(this.dateValue.Date.Value);
                this.elementValue = this.dateValue.Date.ToString();
                this.FieldIsAssigned(true);
                this.DocumentDataIsChanged = true;
            }


            try
            {
                int day = this.dateValue.NullableDate.Value.Day;
                SetDateIconImage(day);
            }
            catch
            {
            }
        }

        private void DateValue_DateSelected(object sender, DateChangedEventArgs e)
        {
            DalrodexDatePicker dateValue = sender as DalrodexDatePicker;
            if (!dateValue.NullableDate.HasValue)
            {
                this.SetDateIconImage(0);
                this.IsAssigned = false;
                this.elementValueLabel.Text = dateValue.NullableDate.ToString();
                this.FieldIsAssigned(false);
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, 100, 15));
                this.elementcaptionLabel.CaptionSize = "Large";
            }
            else
            {
                int day = dateValue.NullableDate.Value.Day;
                SetDateIconImage(day);
                this.IsAssigned = true;
                this.elementcaptionLabel.CaptionSize = "Small";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 5, 100, 15));
                this.elementValueLabel.Text = DataStructure.FormatDate(dateValue.Date.Value);
                this.FieldIsAssigned(true);
            }

            this.elementValue = this.dateValue.Date.ToString();
            if (this.FieldName == "DOCUMENT DATE")
            {
                this.documentPage.ChangeDocumentDateOnAllocations(this.elementValue);
                this.documentPage.IsModifiedDocumentDate = true;
            }
        }

        private void ClearTabGesture()
        {
            if (this.GestureRecognizers.Any())
            {
                this.GestureRecognizers.Clear();
            }
        }

        private void SetupTabGesture(Action action, bool isAmountField = false)
        {
            this.ClearTabGesture();
            this.focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            if (isAmountField)
            {
                TapGestureRecognizer currencyRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1,
                    Command = new Command(() =>
                    {
                        if (this.ElementIsEnabled)
                        {
                            this.SetOcrBackgrounColor("CURRENCY", false);
                            if (this.DocumentExpense.BankTransaction)
                            {
                                string message = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, this.DocumentExpense.GetFieldCaption("CURRENCY"));
                                this.documentPage.DisplayAlert(this.documentPage.CurrentPageTitle, message, DalrodexResources.Message_OK);
                            }
                            else if (!this.DocumentExpense.IsAllocation && this.CurrencyIsEnabled)
                            {
                                List<string[]> currencies = new List<string[]>();
                                string currency = this.DocumentExpense.PrimaryFieldCodeValue("CURRENCY");
                                bool missingValue;
                                DataStructure.GetLookupValues(currencies, "CURRENCY", currency, out missingValue, this.DocumentExpense.GetReferenceValues("CURRENCY"));
                                if (currencies.Count > 0)
                                {
                                    this.Navigation.PushAsync(new LookupSearchPage(this, currencies, this.DocumentExpense, "CURRENCY", currency, this.elementCaption, missingValue));
                                }
                            }
                        }
                    })};

                this.currencyStack.GestureRecognizers.Add(currencyRecognizer);

                this.focusFieldRecognizer.Command = new Command(action);
                this.GestureRecognizers.Add(this.focusFieldRecognizer);
            }
            else
            {
                this.focusFieldRecognizer.Command = new Command(action);
                this.GestureRecognizers.Add(this.focusFieldRecognizer);
            }
        }

        private void CreateCheckmark()
        {
            if (!this.IsHeaderField && this.FieldType != 5)
            {
                AbsoluteLayout.SetLayoutBounds(this.checkmarkImage, new Rect(App.PageWidth - 45, 15, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.checkmarkImage);
            }
        }

        private void CreateMandatoryMark()
        {
            this.captionStack.Children.Add(this.elementcaptionLabel);
            if (this.fieldName != "AMOUNT" &&
                FieldType != 5 &&
                FieldName != "P-DEPARTURE DATETIME" &&
                FieldName != "P-RETURN DATETIME" &&
                this.fieldName != "PD-AMOUNT")
            {
                this.captionStack.Children.Add(this.mandatoryMarkImage);
            }
        }

        private void CreateBooleanElement()
        {
            this.IsAssigned = true;
            this.IsCreated = true;

            this.elementcaptionLabel.LabelWidth = App.PageWidth - 120;

            bool fieldValue = this.DocumentExpense.GetBooleanValue(this.elementValue);
            this.booleanField.IsToggled = fieldValue;

            DalrodexUnderline seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            AbsoluteLayout.SetLayoutBounds(this.elementcaptionLabel, new Rect(0, 4, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(this.booleanField, new Rect(App.PageWidth - 100, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.elementStack.Children.Add(this.elementcaptionLabel);
            this.elementStack.Children.Add(this.booleanField);
            AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 14, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(this.elementStack);
            this.Children.Add(seperatorLine);
        }

        private bool IsSystemFieldAndDate()
        {
            if (FieldType == 6)
                switch (FieldName)
                {
                    case "DOCUMENT DATE":
                    case "PD-DATE":
                        return true;
                    default:
                        return false;
                }

            return false;
        }

        private void CreateDateElement()
        {
            DateTime fieldValue;
            try
            {
                if (string.IsNullOrEmpty(this.elementValue))
                {
                    this.elementValue = IsSystemFieldAndDate() ? DateTime.MaxValue.ToString(CultureInfo.CurrentCulture): DateTime.MaxValue.ToString(App.AppLocalCultureInfo);
                }

                fieldValue = String.IsNullOrEmpty(this.elementValue) ? DateTime.MaxValue : Convert.ToDateTime(this.elementValue, IsSystemFieldAndDate() ? CultureInfo.CurrentCulture: App.AppLocalCultureInfo);
            }
            catch
            {
                fieldValue = DateTime.Today;
            }

            TimeSpan hoursDifference = new TimeSpan(0, 1, 0, 0);
            this.IsAssigned = fieldValue <= DateTime.MaxValue - hoursDifference;
            this.IsCreated = true;
            AbsoluteLayout.SetLayoutBounds(this.captionStack, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(this.dateValue, new Rect(0, 22, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(this.elementValueLabel, new Rect(0, 22, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.elementStack.Children.Add(this.captionStack);
            this.elementStack.Children.Add(this.dateValue);
            this.elementStack.Children.Add(this.elementValueLabel);
            AbsoluteLayout.SetLayoutBounds(this.lookupIconImage, new Rect(this.imageXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(this.lookupIconImage);

            if (this.IsAssigned)
            {
                int day = fieldValue.Day;
                SetDateIconImage(day);
                this.dateValue.NullableDate = fieldValue;
                this.elementcaptionLabel.CaptionSize = "Small";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.elementStack);
                this.FieldIsAssigned(true);
                this.elementValueLabel.Text = DataStructure.FormatDate(this.dateValue.Date.Value);
            }
            else
            {
                this.dateValue.NullableDate = null;
                this.elementcaptionLabel.CaptionSize = "Large";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.elementStack);
                this.FieldIsAssigned(false);
            }

            DalrodexUnderline seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(seperatorLine);

            this.SetupTabGesture(() =>
            {
                this.SetOcrBackgrounColor("DOCUMENT DATE", false);
                if (this.DocumentExpense.BankTransaction && this.FieldName == "DOCUMENT DATE" && !this.dateValue.IsEnabled) 
                {
                    string message = string.Format(DalrodexResources.Expense_NotPossibleToChangeField_Err, this.DocumentExpense.GetFieldCaption("DOCUMENT DATE"));
                    this.documentPage.DisplayAlert(this.documentPage.CurrentPageTitle, message, DalrodexResources.Message_OK);
                }
                else if (!this.IsAssigned)
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        this.dateValue.Date = DateTime.Today.Date;
                    }

                    this.elementcaptionLabel.CaptionSize = "Small";
                    this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 10, 100, 15));
                }

#if ANDROID
                    var dateHandler = this.dateValue.Handler as Microsoft.Maui.Handlers.IDatePickerHandler;
                    dateHandler?.PlatformView.PerformClick();
#else
                this.dateValue.Focus();
#endif
            }, false);
        }

        private void CreateDateTimeElement()
        {
            double dateTimeHeight = this.IsHeaderField ? 50 : 50;
            double dateTimeWidth = this.IsHeaderField ? App.PageWidth - 60 : App.PageWidth - 50;
            this.dateTimeValue = new DalrodexDateTimePicker(dateTimeWidth, dateTimeHeight, DateTime.MaxValue, this.IsHeaderField, this.FieldName)
            {
                PlaceholderString = this.IsHeaderField ? this.elementCaption: String.Empty
            };

            this.dateTimeValue.DateTimeChangedHandler += this.DateTimeValue_DateTimeChangedHandler;
            this.dateTimeValue.DateTimeUnfocusedHandler += this.DateTimeValue_DateTimeUnfocusedHandler;

            DateTime fieldValue;
            try
            {
                if (string.IsNullOrEmpty(this.elementValue))
                {
                    this.elementValue = DateTime.MaxValue.ToString(App.AppLocalCultureInfo);
                }

                fieldValue = String.IsNullOrEmpty(this.elementValue) ? DateTime.MaxValue : Convert.ToDateTime(this.elementValue, App.AppLocalCultureInfo);
            }
            catch
            {
                fieldValue = DateTime.Today;
            }

            this.elementValue = fieldValue.ToString(App.AppLocalCultureInfo);
            TimeSpan hoursDifference = new TimeSpan(0, 1, 0, 0);
            this.IsAssigned = fieldValue <= DateTime.MaxValue - hoursDifference;
            this.IsCreated = true;
            AbsoluteLayout.SetLayoutBounds(this.captionStack, new Rect(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.elementStack.Children.Add(this.captionStack);
            AbsoluteLayout.SetLayoutBounds(this.dateTimeValue, new Rect(0, DeviceInfo.Platform == DevicePlatform.iOS ? 23 : 20, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.elementStack.Children.Add(this.dateTimeValue);

            AbsoluteLayout.SetLayoutBounds(this.lookupIconImage, new Rect(this.imageXCoordinate, 18, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(this.lookupIconImage);

            if (this.IsAssigned)
            {
                int day = fieldValue.Day;
                this.SetDateIconImage(day);
                this.dateTimeValue.NullableDateTime = fieldValue;
                this.elementcaptionLabel.CaptionSize = "Small";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, 8, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.elementStack);
                this.FieldIsAssigned(true);
                this.dateTimeValue.FormatDateTime();
            }
            else
            {
                this.SetDateIconImage(0);
                this.elementcaptionLabel.CaptionSize = "Large";
                this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 18 : 21, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                this.Children.Add(this.elementStack);
                this.FieldIsAssigned(false);
            }

            DalrodexUnderline seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            AbsoluteLayout.SetLayoutBounds(seperatorLine, new Rect(0, HeightRequest - 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            this.Children.Add(seperatorLine);


            this.SetupTabGesture(() =>
            {
                if (!this.IsAssigned)
                {
                    DateTime initDateTime = this.documentPage.GetInitDateTime(this.FieldName);
                    this.dateTimeValue.GiveFocus(initDateTime);
                    this.elementcaptionLabel.CaptionSize = "Small";
                    this.elementStack.SetLayoutBounds(this.elementStack, new Rect(this.valueStackXCoordinate, DeviceInfo.Platform == DevicePlatform.iOS ? 10 : 8, 100, 15));
                }
                else
                {
                    this.dateTimeValue.GiveFocus();
                }
            }, false);
        }
    }
}
