/*
 * Shows a read-only summary of one recognised image description. Each value becomes a disabled
 * label row, and optional values are hidden when they are empty or zero. VAT lines are flattened
 * into one multi-line text block. The constructor stores the description and the browsing page,
 * builds every row into a vertical stack, then wraps that stack in a scroll view under a top bar
 * with a back button. The location row hands the same description object back to the browsing page
 * so it can show the map. Nothing on this page writes values back to the description.
 */
using Microsoft.Maui.Controls;
using System;
using Microsoft.Maui.Layouts;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using ZennoRa.OCR;
using System.Globalization;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Custom_Controls;

namespace ZennoRa.Pages
{
    /// <summary>
    /// Fields are assigned only in InitializeQuickImageDetatilsPage, so the rows show the
    /// description's values as they were when the page was constructed.
    /// </summary>
    public class QuickImageDetailsPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        LabelFieldElement amountField;
        LabelFieldElement currencyField;
        LabelFieldElement documentDateField;
        LabelFieldElement departureDateField;
        LabelFieldElement arrivalDateField;
        LabelFieldElement merchantField;
        LabelFieldElement merchantLegalNameField;
        LabelFieldElement merchantVatNumberField;
        LabelFieldElement attachmentTypeField;
        LabelFieldElement invoiceNumberField;
        LabelFieldElement countryCodeField;
        LabelFieldElement distanceEsgField;
        LabelFieldElement fuelQuantityEsgField;
        LabelFieldElement electricityKwhEsgField;
        LabelFieldElement creditCardIdField;
        TextFieldElement vatLinesField;
        GenericSelectionControl genericSelectionControl;

        StackLayout quickImageDetailsStack;

        QuickImageDescription quickImageDescription;
        /// <summary>
        /// Browsing page that opened this one; the location row calls back into it, and that
        /// callback checks it for null before use.
        /// </summary>
        BrowseQuickImagePage quickImagePage;

        /// <summary>
        /// Order matters here. The description must be stored before
        /// InitializeQuickImageDetatilsPage reads it. CreateQuickImageDetailsPage must run
        /// afterwards because it wraps the stack that initialization fills. A null description
        /// makes initialization throw a NullReferenceException at the first property read.
        /// </summary>
        public QuickImageDetailsPage(BrowseQuickImagePage quickImagePage, QuickImageDescription quickImageDescription)
        {
            // The Shell navigation bar is hidden because the page supplies its own top bar with a
            // back action.
            Shell.SetNavBarIsVisible(this, false);
            this.quickImageDescription = quickImageDescription;
            this.quickImagePage = quickImagePage;

            this.InitializeQuickImageDetatilsPage();
            this.CreateQuickImageDetailsPage();
            base.Content = this.documentPageContent;
        }

        private void InitializeQuickImageDetatilsPage()
        {
            this.pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.SharedReceiptDetails_PageTitle);
            this.pageTopBar.LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Back_Title;
            this.pageTopBar.LeftButtonAction = async delegate ()
            {
                await base.Navigation.PopAsync(true);
            };

            this.quickImageDetailsStack = new StackLayout()
            {
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 0)
            };

            // detailValue is reused as scratch text for the merchant, ESG and VAT rows below, and
            // each use overwrites it before reading it.
            string detailValue = string.Empty;

            // Amount is always formatted with two decimals in the number culture, but the zero
            // case discards this string and shows the "no amount detected" caption instead. For
            // example, Amount 0 shows that caption in italic dim gray, while Amount 12.5 shows the
            // formatted value in the label's own default color.
            string amountString = DataStructure.FormatDouble(this.quickImageDescription.Amount, 2, true, App.AppNumberCultureInfo);
            this.amountField = new LabelFieldElement(Resx.DalrodexResources.AmountPlaceholder,
                                                           this.quickImageDescription.Amount == 0 ? Resx.DalrodexResources.SharedImage_NoAmountDetected_Caption : amountString,
                                                           false, true);
            // Every label row is disabled, so values can be read but not edited.
            this.amountField.ElementIsEnabled = false;

            if (quickImageDescription.Amount == 0)
            {
                this.amountField.FieldFontAttribute = FontAttributes.Italic;
                this.amountField.FieldTextColor = Colors.DimGray;
            }

            // The currency and document date rows have no visibility rule, so they are shown even
            // when the currency string is empty.
            this.currencyField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_Currency_Caption,
                                                             this.quickImageDescription.Currency,
                                                             false, true);
            this.currencyField.ElementIsEnabled = false;
            this.currencyField.FieldTextColor = Colors.Black;

            string dateString = DataStructure.FormatDate(this.quickImageDescription.CreateDateTime);
            this.documentDateField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_Date_Caption,
                                                           dateString,
                                                           false, true);
            this.documentDateField.ElementIsEnabled = false;
            this.documentDateField.FieldTextColor = Colors.Black;

            // The departure and arrival rows reuse dateString and are shown only when
            // DataStructure.DateTimeDatatypeContainData reports a value, so an unset travel date
            // hides its row instead of printing whatever FormatDate produces for it.
            dateString = DataStructure.FormatDate(this.quickImageDescription.DepartureDateTime);
            this.departureDateField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_DepartureDate_Caption,
                                                   dateString,
                                                   false, true);
            this.departureDateField.ElementIsEnabled = false;
            this.departureDateField.IsVisible = DataStructure.DateTimeDatatypeContainData(this.quickImageDescription.DepartureDateTime);
            this.departureDateField.FieldTextColor = Colors.Black;

            dateString = DataStructure.FormatDate(this.quickImageDescription.ArrivalDateTime);
            this.arrivalDateField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_ArrivalDate_Caption,
                                                   dateString,
                                                   false, true);
            this.arrivalDateField.ElementIsEnabled = false;
            this.arrivalDateField.IsVisible = DataStructure.DateTimeDatatypeContainData(this.quickImageDescription.ArrivalDateTime);
            this.arrivalDateField.FieldTextColor = Colors.Black;

            // An empty or null merchant name is replaced by the "no merchant detected" caption and
            // styled italic dim gray just below, matching the zero-amount treatment.
            detailValue = string.IsNullOrEmpty(this.quickImageDescription.MerchantName) ? Resx.DalrodexResources.SharedImage_NoMerchantDetected_Caption : this.quickImageDescription.MerchantName;

            this.merchantField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_Merchant_Caption,
                                                       detailValue,
                                                       false, true);
            this.merchantField.ElementIsEnabled = false;
            this.merchantField.FieldTextColor = Colors.Black;

            if (string.IsNullOrEmpty(this.quickImageDescription.MerchantName))
            {
                this.merchantField.FieldFontAttribute = FontAttributes.Italic;
                this.merchantField.FieldTextColor = Colors.DimGray;
            }

            // This row and the following text rows (legal name, VAT number, document type, invoice
            // number, country, card id) share one rule: each is visible only when its string is
            // non-empty, so both null and "" hide the row.
            this.merchantLegalNameField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_MerchantLegalName_Caption,
                                                      this.quickImageDescription.MerchantLegalName,
                                                      false, true);
            this.merchantLegalNameField.ElementIsEnabled = false;
            this.merchantLegalNameField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.MerchantLegalName) ? false : true;
            this.merchantLegalNameField.FieldTextColor = Colors.Black;

            // The caption joins a fixed "VAT/TAX " prefix to the resource label, so the prefix
            // stays the same in every language.
            this.merchantVatNumberField = new LabelFieldElement("VAT/TAX " + Resx.DalrodexResources.Document_DocumentNoLabel,
                                                                this.quickImageDescription.OcrVatNumber,
                                                                false, true);
            this.merchantVatNumberField.ElementIsEnabled = false;
            this.merchantVatNumberField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.OcrVatNumber) ? false : true;
            this.merchantVatNumberField.FieldTextColor = Colors.Black;

            this.attachmentTypeField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_AttachmentType_Caption,
                                                      this.quickImageDescription.OcrDocumentType,
                                                      false, true);
            this.attachmentTypeField.ElementIsEnabled = false;
            this.attachmentTypeField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.OcrDocumentType) ? false : true;
            this.attachmentTypeField.FieldTextColor = Colors.Black;

            this.invoiceNumberField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_InvoiceNumber_Caption,
                                                      this.quickImageDescription.OcrInvoiceNumber,
                                                      false, true);
            this.invoiceNumberField.ElementIsEnabled = false;
            this.invoiceNumberField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.OcrInvoiceNumber) ? false : true;
            this.invoiceNumberField.FieldTextColor = Colors.Black;

            this.countryCodeField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_Country_Caption,
                                                       this.quickImageDescription.Country,
                                                       false, true);
            this.countryCodeField.ElementIsEnabled = false;
            this.countryCodeField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.Country) ? false : true;
            this.countryCodeField.FieldTextColor = Colors.Black;

            this.creditCardIdField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_PaymentCardId_Caption,
                                                        this.quickImageDescription.CreditCardId,
                                                        false, true);
            this.creditCardIdField.ElementIsEnabled = false;
            this.creditCardIdField.IsVisible = string.IsNullOrEmpty(this.quickImageDescription.CreditCardId) ? false : true;
            this.creditCardIdField.FieldTextColor = Colors.Black;

            // ESG quantities use one decimal in the local culture, not the number culture used for
            // money. Each row appears only for values above zero, so a zero or negative distance,
            // fuel or electricity value hides its row.
            detailValue = DataStructure.FormatDouble(this.quickImageDescription.DistanceKm, 1, false, App.AppLocalCultureInfo);
            this.distanceEsgField = new LabelFieldElement(Resx.DalrodexResources.MapPage_DistanceLabel + " (Km)",
                                                        detailValue,
                                                        false, true);
            this.distanceEsgField.ElementIsEnabled = false;
            this.distanceEsgField.IsVisible = this.quickImageDescription.DistanceKm > 0;
            this.distanceEsgField.FieldTextColor = Colors.Black;

            detailValue = DataStructure.FormatDouble(this.quickImageDescription.FuelLitre, 1, false, App.AppLocalCultureInfo);
            this.fuelQuantityEsgField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_VolumeLiter_Caption + " (Liter)",
                                                        detailValue,
                                                        false, true);
            this.fuelQuantityEsgField.ElementIsEnabled = false;
            this.fuelQuantityEsgField.IsVisible = this.quickImageDescription.FuelLitre > 0;
            this.fuelQuantityEsgField.FieldTextColor = Colors.Black;

            detailValue = DataStructure.FormatDouble(this.quickImageDescription.ElectricityKwh, 1, false, App.AppLocalCultureInfo);
            this.electricityKwhEsgField = new LabelFieldElement(Resx.DalrodexResources.SharedReceipt_Electricity_Caption + " (kWh)",
                                                        detailValue,
                                                        false, true);
            this.electricityKwhEsgField.ElementIsEnabled = false;
            this.electricityKwhEsgField.IsVisible = this.quickImageDescription.ElectricityKwh > 0;
            this.electricityKwhEsgField.FieldTextColor = Colors.Black;

            // The VAT text is built before the field so that its emptiness can decide visibility:
            // a null or empty VatLines list yields "" and hides the field.
            detailValue = FormatVatLines(quickImageDescription.VatLines, quickImageDescription.Currency);

            this.vatLinesField = new TextFieldElement(Resx.DalrodexResources.SharedReceipt_VatTax_Caption,
                                                      detailValue
                                                      );
            this.vatLinesField.IsVisible = string.IsNullOrEmpty(detailValue) ? false : true;
            // Font size differs by platform: 16 on Android and 15 everywhere else.
            this.vatLinesField.FieldFontSize = Device.RuntimePlatform == "Android" ? 16 : 15;

            // The location row has an empty second text. Tapping it asks the browsing page to show
            // the map for this description, and does nothing when no browsing page was given.
            this.genericSelectionControl = new GenericSelectionControl(Resx.DalrodexResources.Permission_Location, string.Empty);
            this.genericSelectionControl.ControlTabAction = async delegate ()
            {
                if (this.quickImagePage != null)
                    await this.quickImagePage.ShowImageLocationMap(this.quickImageDescription);
            };

            // Display order comes only from this Add sequence, not from the order in which the
            // rows were built above; for example, arrival is listed before departure. Hidden rows
            // stay in the stack but are not laid out.
            this.quickImageDetailsStack.Children.Add(this.amountField);
            this.quickImageDetailsStack.Children.Add(this.currencyField);
            this.quickImageDetailsStack.Children.Add(this.documentDateField);
            this.quickImageDetailsStack.Children.Add(this.merchantField);
            this.quickImageDetailsStack.Children.Add(this.countryCodeField);
            this.quickImageDetailsStack.Children.Add(this.creditCardIdField);
            this.quickImageDetailsStack.Children.Add(this.distanceEsgField);
            this.quickImageDetailsStack.Children.Add(this.fuelQuantityEsgField);
            this.quickImageDetailsStack.Children.Add(this.electricityKwhEsgField);
            this.quickImageDetailsStack.Children.Add(this.arrivalDateField);
            this.quickImageDetailsStack.Children.Add(this.departureDateField);
            this.quickImageDetailsStack.Children.Add(this.merchantLegalNameField);
            this.quickImageDetailsStack.Children.Add(this.merchantVatNumberField);
            this.quickImageDetailsStack.Children.Add(this.attachmentTypeField);
            this.quickImageDetailsStack.Children.Add(this.invoiceNumberField);
            this.quickImageDetailsStack.Children.Add(this.vatLinesField);
            this.quickImageDetailsStack.Children.Add(this.genericSelectionControl);
        }

        /// <summary>
        /// Returns the percentage text followed by "% ". It first parses the text with the
        /// invariant culture and reformats it with two decimals in the number culture, so "19"
        /// becomes 19 as formatted by FormatDouble. If the conversion throws, as for "abc", the raw
        /// text is kept, giving "abc% ".
        /// </summary>
        private string GetPercentageStringShort(string percentage)
        {
            string percentageString = percentage + "% ";

            try
            {
                percentageString = DataStructure.FormatDouble(Convert.ToDouble(percentage, CultureInfo.InvariantCulture), 2, false, App.AppNumberCultureInfo) + "% ";
            }
            catch
            {
            }

            return percentageString;
        }

        /// <summary>
        /// Compact form of the VAT text. Each line contributes its short percentage and, only when
        /// the parsed VAT amount is above zero, two spaces, the amount and the currency. A newline
        /// follows only a positive amount that is not on the last line, so text from a line without
        /// a positive amount is followed directly by the next line's text.
        /// </summary>
        private string FormatVatLines2(IList<VatDataDescription> vatLines, string currency)
        {
            string displayString = string.Empty;

            if (vatLines != null && vatLines.Count > 0)
            {
                int index = 0;
                int total = vatLines.Count;
                foreach (VatDataDescription vatDataLine in vatLines)
                {
                    string caption = string.Empty;
                    index++;

                    if (!string.IsNullOrEmpty(vatDataLine.Percentage))
                    {
                        caption = this.GetPercentageStringShort(vatDataLine.Percentage);
                    }

                    double vatAmount = DataStructure.GetDoubleValueFromString(vatDataLine.VatAmount);

                    if (vatAmount > 0)
                    {
                        caption += "  " + DataStructure.FormatDouble(vatAmount, 2, true, App.AppNumberCultureInfo) + " " + currency;
                        if (index < total)
                        {
                            caption += "\n";
                        }
                    }

                    displayString += caption;

                }
            }

            return displayString;
        }

        /// <summary>
        /// Builds the detailed VAT block shown on the page. Each line gets an optional percentage
        /// heading ending in ":\n", then indented Amount, Incl. and Excl. rows with two decimals.
        /// For example, two lines where the first has Percentage "25" and the second has none give
        /// a "% :" heading with the formatted 25, three rows, then three rows for the second line
        /// with no heading and no final newline.
        /// </summary>
        private string FormatVatLines(IList<VatDataDescription> vatLines, string currency)
        {
            string displayString = string.Empty;

            if (vatLines != null && vatLines.Count > 0)
            {
                displayString = string.Empty;
                int index = 0;
                int total = vatLines.Count;
                foreach (VatDataDescription vatDataLine in vatLines)
                {
                    string caption = string.Empty;
                    // index counts from 1, so index < total is false only on the last line, which
                    // is how the trailing newline is left off.
                    index++;

                    if (!string.IsNullOrEmpty(vatDataLine.Percentage))
                    {
                        caption = this.GetPercentageStringShort(vatDataLine.Percentage);
                        caption += ":\n";
                    }

                    // The amounts are parsed with invariant culture first. Text that does not
                    // parse that way goes through the shared string-to-number helper. A null
                    // string converts to 0.
                    double decimalValue = ParseVatValue(vatDataLine.VatAmount);
                    caption += "   Amount: " + DataStructure.FormatDouble(decimalValue, 2, true, App.AppNumberCultureInfo) + "\n";

                    decimalValue = ParseVatValue(vatDataLine.AmountInclVat);
                    caption += "   Incl.: " + DataStructure.FormatDouble(decimalValue, 2, true, App.AppNumberCultureInfo) + "\n";

                    decimalValue = ParseVatValue(vatDataLine.AmountExclVat);
                    caption += "   Excl.: " + DataStructure.FormatDouble(decimalValue, 2, true, App.AppNumberCultureInfo);
                    if (index < total)
                    {
                        caption += "\n";
                    }

                    displayString += caption;
                }
            }

            return displayString;
        }

        /// <summary>
        /// The invariant parse uses NumberStyles.Float, which allows a sign, a decimal point and an
        /// exponent but no group separators. So "1234.5" parses here, while "1,234.5" or "12,5"
        /// fall through to DataStructure.GetDoubleValueFromString.
        /// </summary>
        private static double ParseVatValue(string value)
        {
            if (value == null)
                return 0;

            double result;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;

            return DataStructure.GetDoubleValueFromString(value);
        }

        /// <summary>
        /// Wraps the filled stack in a ScrollView and combines it with the top bar in a
        /// DocumentPageTemplate. The constructor assigns this template as the page content, so this
        /// method must run after the stack is built.
        /// </summary>
        private void CreateQuickImageDetailsPage()
        {
            ScrollView scrollView = new ScrollView()
            {
                Content = this.quickImageDetailsStack
            };

            this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, scrollView);
        }
    }
}
