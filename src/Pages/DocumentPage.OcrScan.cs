/*
 * Takes receipt OCR results and writes them into this expense page's fields, either after
 * uploading a file through klippaConnect.SendImage in OCRScan or from stored quick-image data in
 * OCRInsertQuickImageData. Both entry points follow the same sequence: set field Y coordinates,
 * look up merchant and card mappings, ask the user about overwriting through
 * AskUserIfOverwriteWithOcrData, reset the IsModified flags, then call InsertKlippaValues,
 * InsertMappingFields and InsertKlippaSustainabilityValues before ValidateLookupValues and
 * InsertVatLines. The klippaConnect field is reused across scans. The IsModified* flags decide
 * which header fields InsertKlippaValues may write.
 */
using System.Collections.Concurrent;
using ZennoRa.Custom_Controls;
using ZennoRa.OCR;
using System.Diagnostics;
using System.Globalization;
using ZennoRa.Interface;
using ZennoRa.Resx;
using Microsoft.AppCenter.Crashes;
using ZennoRa.Services;

namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    /// <summary>
    /// Copies the OCR header values into the page fields in a fixed order: amount and currency,
    /// country, invoice number, description, then date. A field is skipped when its OCR value is
    /// empty, it is not editable, or its IsModified flag is set. Errors go to Crashes.TrackError
    /// and leave any fields already written in place.
    /// </summary>
    private void InsertKlippaValues(KlippaConnect klippaConnect)
    {
        try
        {
            // This guard reads the page field this.klippaConnect, while every value below is read
            // from the parameter.
            if (this.klippaConnect == null) return;

            bool currencySetManually = false;
            bool countryRegionSetManually = false;

            // Computed once and used for both amount and currency, so an unallowed OCR currency
            // blocks the amount as well.
            bool currencyAllowed = IsCurrencyAllowed(klippaConnect.Currency_Ocr);

            // Currency is only considered inside this block, so when amount is skipped (for
            // example on a bank transaction) the currency is not written either.
            if (!string.IsNullOrEmpty(klippaConnect.Amount_Ocr) && FieldIsEditable("AMOUNT") && !DocumentExpense.BankTransaction &&
                !IsModifiedAmount && currencyAllowed)
            {
                SetFieldValue("AMOUNT", klippaConnect.Amount_Ocr);
                SetOcrFieldBackgroundColor("AMOUNT");
                if (!string.IsNullOrEmpty(klippaConnect.Currency_Ocr) && DataStructure.IsFieldEditable("CURRENCY", DocumentExpense.RegistrationType) && !DocumentExpense.BankTransaction &&
                    !IsModifiedCurrency && currencyAllowed)
                {
                    // The flag only records that currency was written, so its highlight can be
                    // applied after the other fields.
                    currencySetManually = true;
                    // The OCR alias is mapped to the lookup code before it is stored, and the same
                    // applies to country below.
                    string currency = DataStructure.GetLookupCodeFromAliasCode(klippaConnect.Currency_Ocr, "CURRENCY");
                    SetFieldValue("CURRENCY", currency);
                }
            }

            if (!string.IsNullOrEmpty(klippaConnect.Country_Ocr) && FieldIsEditable("COUNTRY/REGION") && !IsModifiedCountry)
            {
                countryRegionSetManually = true;
                string iso = DataStructure.GetLookupCodeFromAliasCode(klippaConnect.Country_Ocr, "COUNTRY/REGION");
                SetFieldValue("COUNTRY/REGION", iso);
            }

            // Get existing value
            string existingInvoiceNo = GetFieldElementValueAsString("INVOICE NO.");
            if (!string.IsNullOrEmpty(klippaConnect.InvoiceNumber_Ocr) && FieldIsEditable("INVOICE NO.") && !IsModifiedInvoiceNo)
            {
                SetFieldValue("INVOICE NO.", klippaConnect.InvoiceNumber_Ocr);
                SetOcrFieldBackgroundColor("INVOICE NO.");
            }
            // existingInvoiceNo was read before INVOICE NO. was overwritten above, so SAFT EXT.
            // DOC. NO. is filled only when the invoice field was empty before this call.
            if (!string.IsNullOrEmpty(klippaConnect.InvoiceNumber_Ocr) && FieldIsEditable("SAFT EXT. DOC. NO.") && string.IsNullOrEmpty(existingInvoiceNo))
            {
                SetFieldValue("SAFT EXT. DOC. NO.", klippaConnect.InvoiceNumber_Ocr, false);
            }

            // Get existing value
            string existingDescription = GetFieldElementValueAsString("DESCRIPTION");
            if (!string.IsNullOrEmpty(klippaConnect.Merchant_Ocr) && FieldIsEditable("DESCRIPTION") && !IsModifiedDescription)
            {
                // For bank transactions the merchant replaces the description only when the
                // description is empty; otherwise it always replaces it.
                if (!IsBankTransaction || string.IsNullOrEmpty(existingDescription))
                {
                    SetFieldValue("DESCRIPTION", klippaConnect.Merchant_Ocr);
                    SetOcrFieldBackgroundColor("DESCRIPTION");
                }
            }
            if (!string.IsNullOrEmpty(klippaConnect.DocumentDate_Ocr) && FieldIsEditable("DOCUMENT DATE") && !DocumentExpense.BankTransaction && !IsModifiedDocumentDate)
            {
                try
                {
                    // The OCR date is parsed with the invariant culture but stored through
                    // DateTime.ToString(), which uses the current culture. A value that cannot be
                    // parsed is silently ignored and leaves the field unchanged.
                    DateTime dateValue = Convert.ToDateTime(klippaConnect.DocumentDate_Ocr, CultureInfo.InvariantCulture);
                    SetFieldValue("DOCUMENT DATE", dateValue.Date.ToString());
                    SetOcrFieldBackgroundColor("DOCUMENT DATE");
                }
                catch { }
            }

            // When setting currency with out from the OCR data, set background color
            if (currencySetManually)
            {
                SetOcrFieldBackgroundColor("CURRENCY");
            }
            // Highlights for currency and country are applied here, after every SetFieldValue call
            // has run.
            if (countryRegionSetManually)
            {
                SetOcrFieldBackgroundColor("COUNTRY/REGION");
            }
            // Set only when no exception reached the outer catch.
            ocrValuesAreInserted = true;
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, new Dictionary<string, string>() { { "Area", "Insert SmartScan Values" } });
        }
    }

    /// <summary>
    /// Tries each extension in DataStructure.AllowedImageExtensionList in order and returns the
    /// first candidate that exists. For example, "scan" with ".jpg" listed before ".png" returns
    /// "scan.jpg" when both exist. It returns string.Empty when none match, which OCRScan treats as
    /// "do not scan".
    /// </summary>
    private async Task<string> GetFullImagePath(string imagePathNoExtension)
    {
        foreach (string ext in DataStructure.AllowedImageExtensionList)
        {
            string aFullImagePath = imagePathNoExtension + ext;
            // Existence is checked by file name only, but the full path with the extension is
            // returned.
            if (FileHelper.ExistsAsync(Path.GetFileName(aFullImagePath)))
            {
                return aFullImagePath;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps the six OCR header field names to their IsModified flags. Any other name counts as
    /// unmodified.
    /// </summary>
    private bool IsFieldModified(string fieldName)
    {
        switch (fieldName)
        {
            case "AMOUNT":
                return IsModifiedAmount;
            case "CURRENCY":
                return IsModifiedCurrency;
            case "DOCUMENT DATE":
                return IsModifiedDocumentDate;
            case "DESCRIPTION":
                return IsModifiedDescription;
            case "COUNTRY/REGION":
                return IsModifiedCountry;
            case "INVOICE NO.":
                return IsModifiedInvoiceNo;
            default:
                return false;
        }
    }

    /// <summary>
    /// Compares the two strings after DataStructure.GetDoubleValueFromString parses them, using
    /// exact double equality. Any parse exception yields false rather than propagating.
    /// </summary>
    private bool NumberIsTheSame(string number1, string number2)
    {
        try
        {
            var num1 = DataStructure.GetDoubleValueFromString(number1);
            var num2 = DataStructure.GetDoubleValueFromString(number2);

            return (num1 == num2);
        }
        catch { }
        return false;
    }

    /// <summary>
    /// An empty OCR amount counts as a match, so callers do not ask about resetting allocations
    /// when the scan found no amount.
    /// </summary>
    private bool AmountFromSmartScanIsTheSameOrEmpty(string smartScanAmount)
    {
        if (string.IsNullOrEmpty(smartScanAmount))
        {
            return true;
        }

        string expenseAmount = GetFieldElementValueAsString("AMOUNT");
        return NumberIsTheSame(expenseAmount, smartScanAmount);
    }

    /// <summary>
    /// Works in two phases. The first decides whether any OCR or mapping value would replace data
    /// already on the page, and only when AllowOverWriteWithOCRData is set. The second builds a
    /// newline-separated summary of the incoming values for the confirmation prompt. The out flag
    /// ends up true exactly when that summary is non-empty, so with no conflict the caller skips
    /// the prompt.
    /// </summary>
    private string AskUserIfOverwriteWithOcrData(out bool overwriteData, IList<MappingFields> matchingMappingFieldList)
    {
        overwriteData = false;

        string formatStringALL = string.Empty;
        string documentDate = string.Empty;
        string merchant = string.Empty;
        string countryAndRegion = string.Empty;

        if (AllowOverWriteWithOCRData)
        {
            // Amount and description count as conflicts when the field already holds a value.
            // Date, country and invoice number below use the IsModified flags instead, so callers
            // must call this method before they reset those flags.
            if (!string.IsNullOrEmpty(klippaConnect.Amount_Ocr) && HaveFieldValue("AMOUNT") && DocumentExpense.FieldIsConfigured("AMOUNT") && !IsBankTransaction)
            {
                overwriteData = true;
            }
            if (!string.IsNullOrEmpty(klippaConnect.Merchant_Ocr) && HaveFieldValue("DESCRIPTION") && DocumentExpense.FieldIsConfigured("DESCRIPTION") && !IsBankTransaction)
            {
                overwriteData = true;
            }
            if (!string.IsNullOrEmpty(klippaConnect.DocumentDate_Ocr) && IsFieldModified("DOCUMENT DATE") && DocumentExpense.FieldIsConfigured("DOCUMENT DATE") && !IsBankTransaction)
            {
                overwriteData = true;
            }
            if (!string.IsNullOrEmpty(klippaConnect.Country_Ocr) && IsFieldModified("COUNTRY/REGION") && DocumentExpense.FieldIsConfigured("COUNTRY/REGION"))
            {
                overwriteData = true;
            }
            if (!string.IsNullOrEmpty(klippaConnect.InvoiceNumber_Ocr) && IsFieldModified("INVOICE NO.") && DocumentExpense.FieldIsConfigured("INVOICE NO."))
            {
                overwriteData = true;
            }
            // Mapping fields are checked only when no OCR field has already triggered a prompt.
            // The first editable mapping whose value differs from the current field value is
            // enough, and the loop stops there.
            if (!overwriteData)
            {
                foreach (var mappingField in matchingMappingFieldList)
                {
                    if (!string.IsNullOrEmpty(mappingField.MappingFieldValue) && HaveFieldValueAndDifferent(mappingField.MappingFieldName, mappingField.MappingFieldValue) && FieldIsEditable(mappingField.MappingFieldName))
                    {
                        overwriteData = true;
                        break;
                    }
                }
            }
        }

        // newRow is empty until the first line is added, so the summary never starts with a
        // newline.
        if (overwriteData)
        {
            string newRow = string.Empty;
            bool amountIsSet = false;
            if (!string.IsNullOrEmpty(klippaConnect.Amount_Ocr) && DocumentExpense.FieldIsConfigured("AMOUNT") && !IsBankTransaction)
            {
                try
                {
                    // The OCR amount is parsed with the invariant culture. If parsing fails,
                    // amountIsSet stays false and the currency alone is shown instead.
                    double amount = Convert.ToDouble(klippaConnect.Amount_Ocr, CultureInfo.InvariantCulture);
                    string amountFormatted = DataStructure.FormatDouble(amount, 2, true, App.AppNumberCultureInfo);
                    // For example, Currency_Ocr "USD" with a parsed amount gives "USD " followed
                    // by the amount as DataStructure.FormatDouble renders it in
                    // App.AppNumberCultureInfo. With no currency, only the formatted amount is
                    // shown.
                    formatStringALL = string.IsNullOrEmpty(klippaConnect.Currency_Ocr) ? amountFormatted : klippaConnect.Currency_Ocr + " " + amountFormatted;
                    newRow = "\n";
                    amountIsSet = true;
                }
                catch { }
            }

            if (!amountIsSet && !string.IsNullOrEmpty(klippaConnect.Currency_Ocr) && !IsBankTransaction)
            {
                formatStringALL = klippaConnect.Currency_Ocr;
                newRow = "\n";
            }
            // The date line uses DataStructure.FormatDate. An unparsable date is dropped from the
            // summary without an error.
            if(!string.IsNullOrEmpty(klippaConnect.DocumentDate_Ocr) && DocumentExpense.FieldIsConfigured("DOCUMENT DATE") && !IsBankTransaction)
            {
                try
                {
                    DateTime dateValue = Convert.ToDateTime(klippaConnect.DocumentDate_Ocr, CultureInfo.InvariantCulture);
                    formatStringALL += newRow + DataStructure.FormatDate(dateValue);
                    newRow = "\n";
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(klippaConnect.Merchant_Ocr) && DocumentExpense.FieldIsConfigured("DESCRIPTION") && !IsBankTransaction)
            {
                formatStringALL += newRow + klippaConnect.Merchant_Ocr;
                newRow = "\n";
            }
            // Invoice number and country are listed even for bank transactions, which matches the
            // conflict checks above.
            if (!string.IsNullOrEmpty(klippaConnect.InvoiceNumber_Ocr) && DocumentExpense.FieldIsConfigured("INVOICE NO."))
            {
                formatStringALL += newRow + klippaConnect.InvoiceNumber_Ocr;
                newRow = "\n";
            }
            if (!string.IsNullOrEmpty(klippaConnect.Country_Ocr) && DocumentExpense.FieldIsConfigured("COUNTRY/REGION"))
            {
                formatStringALL += newRow + klippaConnect.Country_Ocr;
                newRow = "\n";
            }
            // Mapping values follow the OCR lines, one line per name group whose values all agree.
            formatStringALL = GenereateOverWriteMessage(formatStringALL, matchingMappingFieldList);
        }
        // This is recalculated from the summary, so it becomes false whenever the first phase
        // found no conflict, because formatStringALL was never filled.
        overwriteData = !string.IsNullOrEmpty(formatStringALL);
        // The summary fills the first placeholder of the resource string; the other three
        // arguments are always empty here.
        return string.Format(DalrodexResources.SmartScan_OverwriteFollowingData_Confirm, formatStringALL, documentDate, merchant, countryAndRegion);
    }

    /// <summary>
    /// Appends one line for each run of consecutive entries that share a MappingFieldName, but only
    /// when every value in the run is equal and non-empty. Entries with the same name that are not
    /// adjacent form separate runs. For example, (A,"x"),(A,"x"),(B,"y"),(B,"z") adds only "x",
    /// because the B run disagrees.
    /// </summary>
    private string GenereateOverWriteMessage(string startString, IList<MappingFields> mappings)
    {
        string formatStringALL = startString;
        if (mappings != null && mappings.Any())
        {
            // A separator is needed only when the OCR summary already has text.
            string newRow = string.IsNullOrEmpty(formatStringALL) ? string.Empty : "\n";

            var mappingfieldName = mappings[0].MappingFieldName;
            var mappingFieldValue = mappings[0].MappingFieldValue;
            bool sameValues = true;
            int index = 0;
            foreach (var mapping in mappings)
            {
                // When the name changes, the previous run is flushed and a new run starts from the
                // current entry.
                if (mapping.MappingFieldName != mappingfieldName || index == mappings.Count)
                {
                    if (!string.IsNullOrEmpty(mappingFieldValue) && sameValues)
                    {
                        formatStringALL += newRow + mappingFieldValue;
                        newRow = "\n";
                    }
                    mappingfieldName = mapping.MappingFieldName;
                    mappingFieldValue = mapping.MappingFieldValue;
                    sameValues = true;
                }

                // One differing value marks the whole run as disagreeing until the next name
                // change resets it.
                if (mapping.MappingFieldValue != mappingFieldValue && sameValues)
                {
                    sameValues = false;
                }

                index++;
            }

            // The loop only flushes runs when the name changes, so the last run is flushed here.
            if (!string.IsNullOrEmpty(mappingFieldValue) && sameValues)
            {
                formatStringALL += newRow + mappingFieldValue;
            }
        }
        return formatStringALL;
    }

    /// <summary>
    /// Matches the name case-insensitively, via ToUpper, against eight fixed file names. Any other
    /// name returns false.
    /// </summary>
    private bool IsDemoImage(string imageFilename)
    {
        switch (imageFilename.ToUpper())
        {
            case "APPIMAGE1.JPG":
            case "APPIMAGE2.JPG":
            case "APPIMAGE3.JPG":
            case "APPIMAGE4.JPG":
            case "APPIMAGE5.JPG":
            case "APPIMAGE6.JPG":
            case "APPIMAGE7.JPG":
            case "APPIMAGE8.JPG":
                return true;

        }
        return false;
    }

    /// <summary>
    /// Allows OCR in two cases: without quick-image data, when DataStructure.GetOcrKey returns a
    /// non-empty key; with quick-image data, when it carries an OcrProviderId. Any exception is
    /// tracked and yields false.
    /// </summary>
    private async Task<bool> AllowInsertOcrValues(QuickImageDescription quickImageDesc = null)
    {
        bool allowInsertOcr = false;
        try
        {
            if ((!string.IsNullOrEmpty(await DataStructure.GetOcrKey()) && quickImageDesc == null) ||
                (quickImageDesc != null && !string.IsNullOrEmpty(quickImageDesc.OcrProviderId)))
            {
                allowInsertOcr = true;
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, new Dictionary<string, string>() { { "Area", "AllowInsertOcrValues" } });
        }
        return allowInsertOcr;
    }

    /// <summary>
    /// Sets the Y values for each configured OCR field. Amount and currency use a fixed 150, and
    /// the others use their element's Y plus 60. A field whose element is not found keeps its
    /// previous value.
    /// </summary>
    private void SetOcrFieldsYCoordinates()
    {
        try
        {
            if (DocumentExpense.IsFieldConfigured("AMOUNT"))
                YCoordinateAmount = 150;

            if (DocumentExpense.IsFieldConfigured("CURRENCY"))
                YCoordinateCurrency = 150;

            if (DocumentExpense.IsFieldConfigured("DOCUMENT DATE"))
            {
                var docDateElement = GetElementField("DOCUMENT DATE");
                if (docDateElement != null)
                {
                    YCoordinateDocumentDate = docDateElement.Y + 60;
                }
            }

            if (DocumentExpense.IsFieldConfigured("DESCRIPTION"))
            {
                var descriptionElement = GetElementField("DESCRIPTION");
                if (descriptionElement != null)
                {
                    YCoordinateDescription = descriptionElement.Y + 60;
                }
            }

            if (DocumentExpense.IsFieldConfigured("COUNTRY/REGION"))
            {
                var countryElement = GetElementField("COUNTRY/REGION");
                if (countryElement != null)
                {
                    YCoordinateCountry = countryElement.Y + 60;
                }
            }

            // Get Sustainability Infomation
            if (DocumentExpense.IsFieldConfigured("DISTANCE TRAVELED"))
            {
                var element = GetElementField("DISTANCE TRAVELED");
                if (element != null)
                {
                    // For the sustainability fields, an element at Y 0 maps to 1000; otherwise 60
                    // is added, so Y 240 gives 300.
                    YCoordinateEsgDistance = element.Y == 0 ? 1000 : (element.Y + 60);
                }
            }

            if (DocumentExpense.IsFieldConfigured("ELECTRICITY KWH"))
            {
                var element = GetElementField("ELECTRICITY KWH");
                if (element != null)
                {
                    YCoordinateEsgElectricity = element.Y == 0 ? 1000 : (element.Y + 60);
                }
            }

            if (DocumentExpense.IsFieldConfigured(DataStructure.FuelQuantity))
            {
                var element = GetElementField(DataStructure.FuelQuantity);
                if (element != null)
                {
                    YCoordinateEsgLitre = element.Y == 0 ? 1000 : (element.Y + 60);
                }
            }
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, new Dictionary<string, string>() { { "Area", "SetOcrFieldsYCoordinates" } });
        }
    }

    /// <summary>
    /// Applies stored OCR results for a quick image without sending anything. It follows the same
    /// prompt, flag-reset and insert sequence as OCRScan, but the KlippaConnect is filled from
    /// quickImageData.
    /// </summary>
    private async Task OCRInsertQuickImageData(QuickImageDescription quickImageData)
    {
        // Nothing is applied while a cell is highlighted on a page opened from an incoming file.
        if (DocumentExpense.cellIsHighlighted && IsFromIncomingFile)
        {
            return;
        }
        if (quickImageData != null && DocumentExpense.IsExpense)
        {
            // Shows the scan indicator for two seconds for this one file name when
            // DataStructure.ClickLearnEnabled is set. No data changes here.
            if (DataStructure.ClickLearnEnabled && quickImageData.QuickImageFilename.ToUpper() == "APPIMAGE5.JPG")
            {
                documentPageContent.ScanIndicatorStart(DalrodexResources.SmartScan_Title);
                await Task.Delay(2000);
                await documentPageContent.ScanIndicatorStop();
            }

            // The existing connector is reused and refilled so the page keeps a single instance
            // across scans.
            if (klippaConnect == null)
            {
                klippaConnect = new KlippaConnect(quickImageData);
            }
            else
            {
                klippaConnect.InsertImageData(quickImageData);
            }

            bool doOverWriteAllData = false;
            IList<MappingFields> matchingMappingFieldList = GetMatchingMappingFieldList(klippaConnect.Merchant_Ocr, klippaConnect.CreditCardId_Ocr);
            string paymentTypeFromCreditCardId = GetPaymentTypeFromCreditCardId(klippaConnect.CreditCardId_Ocr);

            bool overwriteData;
            // Must run before the IsModified flags are reset below, because its conflict checks
            // read them.
            string confirmOverwrite = AskUserIfOverwriteWithOcrData(out overwriteData, matchingMappingFieldList);

            // No conflict means no prompt, and the values are applied directly. Declining the
            // prompt leaves doOverWriteAllData false.
            bool AskUser = !overwriteData;
            if (!AskUser)
            {
                AskUser = await DisplayAlert("AI Receipt Scanner", confirmOverwrite, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            }
            if (AskUser)
            {
                doOverWriteAllData = AllowOverWriteWithOCRData;
            }
            if (doOverWriteAllData)
            {
                // With several allocation lines, a changed OCR amount needs a second confirmation.
                // Accepting it clears the allocation lines, and declining it cancels the whole
                // insert.
                if (AllocationDefinition.Allocations.Count > 1 && !AmountFromSmartScanIsTheSameOrEmpty(klippaConnect.Amount_Ocr))
                {
                    AskUser = await DisplayAlert("Expense", DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                    doOverWriteAllData = AskUser;
                    if (doOverWriteAllData)
                    {
                        ClearAllocationLines();
                        UpdateAllocationView();
                    }
                }
            }
            // Clearing the flags lets InsertKlippaValues write every field. Setting them marks all
            // OCR fields as user-owned, so later inserts skip them.
            IsModifiedAmount = !doOverWriteAllData;
            IsModifiedCountry = !doOverWriteAllData;
            IsModifiedCurrency = !doOverWriteAllData;
            IsModifiedDescription = !doOverWriteAllData;
            IsModifiedDocumentDate = !doOverWriteAllData;
            IsModifiedInvoiceNo = !doOverWriteAllData;

            SetOcrFieldsYCoordinates();
            ocrValuesAreInserted = false;
            // The OCR metadata is stored on the document even when the user declined the field
            // overwrite.
            DocumentExpense.OcrProviderId = quickImageData.OcrProviderId;
            DocumentExpense.OcrProviderIdFileName = Path.GetFileName(quickImageData.QuickImageFilename);
            DocumentExpense.Merchant = klippaConnect.Merchant_Ocr;
            DocumentExpense.MerchantLegalName = klippaConnect.MerchantLegalName_Ocr;
            DocumentExpense.MerchantVatNumber = klippaConnect.VatNumber_Ocr;
            DocumentExpense.OcrDocumentType = klippaConnect.DocumentType_Ocr;
            DocumentExpense.InvoiceNumber = klippaConnect.InvoiceNumber_Ocr;

            if (doOverWriteAllData)
            {
                InsertKlippaValues(klippaConnect);
                InsertMappingFields(klippaConnect, matchingMappingFieldList, paymentTypeFromCreditCardId);
                InsertKlippaSustainabilityValues(klippaConnect);
            }

            // Lookup validation and VAT lines run whether or not the header fields were
            // overwritten.
            await ValidateLookupValues();
            InsertVatLines(klippaConnect);
        }
    }

    /// <summary>
    /// True when the upper-cased extension contains "PDF" anywhere, so ".pdf" matches and an empty
    /// extension does not.
    /// </summary>
    private bool IsPdfDocument(string filename)
    {
        string fileExt = Path.GetExtension(filename).ToUpper();
        if(fileExt.Contains("PDF"))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uploads the document's file for OCR and applies the result. Bank transactions, a missing OCR
    /// key and non-expense documents are skipped without showing the scan indicator. Once the
    /// indicator has started, every path stops it, including the exception path.
    /// </summary>
    private async Task OCRScan(string imagePathNoExtension)
    {
        try
        {

            bool allowScan = !DocumentExpense.BankTransaction;
            if (allowScan)
            {
                allowScan = await AllowInsertOcrValues();
            }

            if (allowScan && DocumentExpense.IsExpense)
            {
                // Coordinates are set and ocrValuesAreInserted is cleared before the upload, so
                // they are ready when values arrive.
                SetOcrFieldsYCoordinates();
                ocrValuesAreInserted = false;
                // SmartScan - Indicator
                documentPageContent.ScanIndicatorStart(DalrodexResources.SmartScan_Title);
                if (klippaConnect == null)
                {
                    klippaConnect = new KlippaConnect();
                }

                string filepathWithExtension;
                // A PDF path is used as given; for images the stored path has no extension, and
                // one is searched for.
                if (IsPdfDocument(imagePathNoExtension))
                {
                    filepathWithExtension = imagePathNoExtension;
                }
                else
                {
                    // Must find image
                    filepathWithExtension = await GetFullImagePath(imagePathNoExtension);
                }

                // Both a missing file and a failed SendImage skip the insert, but VAT lines,
                // mandatory fields and the indicator stop below still run.
                allowScan = !string.IsNullOrEmpty(filepathWithExtension);
                if (allowScan)
                {
                    allowScan = await klippaConnect.SendImage(filepathWithExtension);
                }
                if (allowScan)
                {
                    DocumentExpense.OcrProviderId = klippaConnect.KlippaRequest_ID;
                    DocumentExpense.OcrProviderIdFileName = Path.GetFileName(filepathWithExtension);
                    DocumentExpense.Merchant = klippaConnect.Merchant_Ocr;
                    DocumentExpense.MerchantLegalName = klippaConnect.MerchantLegalName_Ocr;
                    DocumentExpense.MerchantVatNumber = klippaConnect.VatNumber_Ocr;
                    DocumentExpense.OcrDocumentType = klippaConnect.DocumentType_Ocr;
                    DocumentExpense.InvoiceNumber = klippaConnect.InvoiceNumber_Ocr;

                    bool doOverWriteAllData = false;
                    IList<MappingFields> matchingMappingFieldList = GetMatchingMappingFieldList(klippaConnect.Merchant_Ocr, klippaConnect.CreditCardId_Ocr);
                    string paymentTypeFromCreditCardId = GetPaymentTypeFromCreditCardId(klippaConnect.CreditCardId_Ocr);

                    bool overwriteData;
                    string confirmOverwrite = AskUserIfOverwriteWithOcrData(out overwriteData, matchingMappingFieldList);

                    // The confirmation and allocation logic matches OCRInsertQuickImageData; only
                    // the dialog title differs.
                    allowScan = !overwriteData;
                    if (!allowScan)
                    {
                        allowScan = await DisplayAlert("AI Receipt Scanner", confirmOverwrite, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                    }
                    if (allowScan)
                    {
                        doOverWriteAllData = AllowOverWriteWithOCRData;
                    }
                    if (doOverWriteAllData)
                    {
                        if (AllocationDefinition.Allocations.Count > 1 && !AmountFromSmartScanIsTheSameOrEmpty(klippaConnect.Amount_Ocr))
                        {
                            allowScan = await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.Allocation_ChangeHeaderAmount_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            doOverWriteAllData = allowScan;
                            if (doOverWriteAllData)
                            {
                                ClearAllocationLines();
                                UpdateAllocationView();
                            }
                        }
                    }
                    IsModifiedAmount = !doOverWriteAllData;
                    IsModifiedCountry = !doOverWriteAllData;
                    IsModifiedCurrency = !doOverWriteAllData;
                    IsModifiedDescription = !doOverWriteAllData;
                    IsModifiedDocumentDate = !doOverWriteAllData;
                    IsModifiedInvoiceNo = !doOverWriteAllData;

                    if (doOverWriteAllData)
                    {
                        InsertKlippaValues(klippaConnect);
                        InsertMappingFields(klippaConnect, matchingMappingFieldList, paymentTypeFromCreditCardId);
                        InsertKlippaSustainabilityValues(klippaConnect);
                    }

                    await ValidateLookupValues();
                    // Not awaited, so the scan continues without waiting for the log upload.
                    klippaConnect.SendOcrLogToOnlineAsync();
                }
                // Runs even when the upload failed, using whatever data the connector currently
                // holds.
                InsertVatLines(klippaConnect);
                UpdateMandatoryFields();
                await documentPageContent.ScanIndicatorStop();
            }
        }
        catch (Exception ex)
        {
            // The indicator is stopped here too, because an exception skips the stop call in the
            // try block.
            Crashes.TrackError(ex, new Dictionary<string, string>() { { "Area", "OCRScan" } });
            await documentPageContent.ScanIndicatorStop();
        }
    }

    /// <summary>
    /// Writes distance, fuel quantity, electricity and hotel nights into their fields when the OCR
    /// value is present and the field is editable. Nothing is written unless
    /// DataStructure.EMVersionFrom1200 is set.
    /// </summary>
    private void InsertKlippaSustainabilityValues(KlippaConnect klippaConnect)
    {
        if (!DataStructure.EMVersionFrom1200) { return; }

        var expenseType = GetFieldElementValueAsString("EXPENSE TYPE");
        {
            if (!string.IsNullOrEmpty(klippaConnect.DistanceKm_Ocr) && FieldIsEditable("DISTANCE TRAVELED"))
            {
                InsertSustainabilityValue("DISTANCE TRAVELED", klippaConnect.DistanceKm_Ocr);
            }
            if (!string.IsNullOrEmpty(klippaConnect.FuelLiter_Ocr) && FieldIsEditable(DataStructure.FuelQuantity))
            {
                InsertSustainabilityValue(DataStructure.FuelQuantity, klippaConnect.FuelLiter_Ocr);
            }
            if (!string.IsNullOrEmpty(klippaConnect.ElectricityKwh_Ocr) && FieldIsEditable("ELECTRICITY KWH"))
            {
                InsertSustainabilityValue("ELECTRICITY KWH", klippaConnect.ElectricityKwh_Ocr);
            }
            // Hotel nights are a number, so zero or a negative count means there is nothing to
            // write.
            if (klippaConnect.NumberOfHotelNights > 0 && FieldIsEditable("NUMBER OF NIGHTS"))
            {
                InsertSustainabilityValue("NUMBER OF NIGHTS", klippaConnect.NumberOfHotelNights);
            }
        }
    }

    /// <summary>
    /// CreditCardId can be a 4 digit number e.g 4545 or a number identified by Klippa from the receipt, then creditCardId = KlippaExpensePayment
    /// </summary>
    /// <param name="creditCardId"></param>
    /// <returns></returns>
    private string GetPaymentTypeFromCreditCardId(string creditCardId)
    {
        // Among the mapping definitions with this exact CreditCardId, picks the PAYMENT TYPE value
        // with the latest last-used date. An empty id returns an empty string.
        string paymentType = string.Empty;
        DateTime lastUsedDateResult = DateTime.MinValue;

        if (!string.IsNullOrEmpty(creditCardId))
        {
            foreach (var mappingDefinition in DataStructure.fieldMappingDefinitionValues)
            {
                if (mappingDefinition.CreditCardId == creditCardId)
                {
                    DateTime lastUsedDate = DateTime.MinValue;
                    string payType = mappingDefinition.GetFieldValue("PAYMENT TYPE", out lastUsedDate);
                    // The comparison is strict, so a definition reporting DateTime.MinValue is
                    // never chosen, and on equal dates the first one found wins.
                    if (!string.IsNullOrEmpty(payType) && lastUsedDate > lastUsedDateResult)
                    {
                        paymentType = payType;
                        lastUsedDateResult = lastUsedDate;
                    }
                }
            }
        }
        return paymentType;
    }


    /// <summary>
    /// Collects the mapping fields of every definition whose merchant name matches
    /// case-insensitively and whose CreditCardId matches exactly, then sorts them with
    /// MappingFieldsCompare. Callers rely on entries with the same name being adjacent when they
    /// group values.
    /// </summary>
    private List<MappingFields> GetMatchingMappingFieldList(string merchant, string creditCardId)
    {
        List<MappingFields> matchingMappingFields = new List<MappingFields>();
        try
        {
            foreach (var mappingDefinition in DataStructure.fieldMappingDefinitionValues)
            {
                // A null merchant or MerchantName throws here. The empty catch then returns only
                // the entries gathered so far, which is none when the first definition throws.
                if (mappingDefinition.MerchantName.ToUpper() == merchant.ToUpper() && creditCardId == mappingDefinition.CreditCardId)
                {
                    foreach (var mappingField in mappingDefinition.MappingFields)
                    {
                        // Without a card id, the payment type mapping is skipped.
                        if(mappingField.MappingFieldName == "PAYMENT TYPE" && string.IsNullOrEmpty(creditCardId)) { continue; }
                        // Only fields that DataStructure.AllowAutoFillMapping permits for this
                        // registration type are kept.
                        if (DataStructure.AllowAutoFillMapping(DocumentExpense.RegistrationType, mappingField.MappingFieldName))
                        {
                            matchingMappingFields.Add
                                (
                                    new MappingFields(mappingField.MappingFieldName, mappingField.MappingFieldValue, mappingDefinition.MappingCreator, mappingField.DateModified)
                                 );

                        }
                    }
                }
            }
        }
        catch { }

        if (matchingMappingFields.Any())
        {
            MappingFieldsCompare comp = new MappingFieldsCompare();
            matchingMappingFields.Sort(comp);
        }
        return matchingMappingFields;
    }

    /// <summary>
    /// Walks the sorted mapping list in runs of equal MappingFieldName. For each run it pins the
    /// values as temporary lookup items, and it sets the field only when every value in the run
    /// agrees and passes the lookup list check. Afterwards, a payment type found from the credit
    /// card id overrides any PAYMENT TYPE value set by a mapping.
    /// </summary>
    private void InsertMappingFields(KlippaConnect klippaConnect, IList<MappingFields> matchingMappingFieldList, string paymentTypeFromCreditCardId)
    {
        if (!DataStructure.EMVersionFrom1200) { return; }

        // The merchant and card id are stored on the document whether or not any mapping matched.
        DocumentExpense.FieldMappingCreditCardId = klippaConnect.CreditCardId_Ocr;
        DocumentExpense.FieldMappingMerchantName = klippaConnect.Merchant_Ocr;

        if (matchingMappingFieldList != null && matchingMappingFieldList.Any())
        {
            List<string> values = new List<string>();
            // totalValues counts the entries not yet visited, so totalValues <= 1 marks the last
            // entry.
            string currentMappingFieldName = matchingMappingFieldList[0].MappingFieldName;
            int totalValues = matchingMappingFieldList.Count;
            foreach (var mappingField in matchingMappingFieldList)
            {
                bool addValue = true;
                if (currentMappingFieldName == mappingField.MappingFieldName)
                {
                    values.Add(mappingField.MappingFieldValue);
                }
                else
                {
                    addValue = false;
                }

                // A run is flushed when the name changes or when the last entry joins the current
                // run. For example, (A,x),(B,y) flushes A when B arrives, and the block below then
                // handles B.
                if (!addValue || totalValues <= 1)
                {
                    Debug.WriteLine("Total values:" + totalValues);
                    string dimensionCode = DocumentExpense.PrimaryFieldCodeValue(currentMappingFieldName);
                    // The run's first value is the candidate; any differing or invalid value below
                    // cancels the field update.
                    string oneMappingFieldValue = values.Any() ? values[0] : null;
                    bool foundInDimLookupList = true;

                    foreach (var mappingFieldValue in values)
                    {
                        Debug.WriteLine($"MappinFieldName {currentMappingFieldName}: {mappingFieldValue}");

                        bool foundInDimLookupListForValue = DataStructure.ValidateValueInLookupList(mappingFieldValue, currentMappingFieldName, dimensionCode, null);
                        if (mappingFieldValue != oneMappingFieldValue || !foundInDimLookupListForValue)
                        {
                            foundInDimLookupList = false;
                        }

                        string description = DataStructure.GetLookupDescription(currentMappingFieldName, mappingFieldValue);
                        SearchDescription pinnedDescription =
                            new SearchDescription(DocumentExpense.RegistrationType, mappingFieldValue, description, currentMappingFieldName, dimensionCode, true, false, false);

                        // Each valid value in the run is pinned, even if the run as a whole
                        // disagrees and the field is left unchanged.
                        if (!DataStructure.IsValuePinned(currentMappingFieldName, dimensionCode, pinnedDescription) && foundInDimLookupListForValue && FieldIsEditable(currentMappingFieldName))
                        {
                            pinnedDescription.IsTemporaryItem = true;
                            DataStructure.AddPinnedValue(currentMappingFieldName, dimensionCode, pinnedDescription);
                        }
                    }
                    if (foundInDimLookupList && FieldIsEditable(currentMappingFieldName))
                    {
                        // Both the field name and the value are upper-cased before they are
                        // written.
                        SetFieldValue(currentMappingFieldName.ToUpper(), oneMappingFieldValue.ToUpper());
                        SetOcrFieldBackgroundColor(currentMappingFieldName.ToUpper());
                    }
                }

                // When the last entry starts a new name, it forms a run of one and is applied
                // here, without the lookup list check the run branch performs.
                if (!addValue && totalValues == 1)
                {
                    string dimensionCode = DocumentExpense.PrimaryFieldCodeValue(mappingField.MappingFieldName);
                    string oneMappingFieldValue = mappingField.MappingFieldValue;
                    Debug.WriteLine($"MappinFieldName {mappingField.MappingFieldName}: {oneMappingFieldValue}");

                    string description = DataStructure.GetLookupDescription(mappingField.MappingFieldName, oneMappingFieldValue);
                    SearchDescription pinnedDescription =
                        new SearchDescription(DocumentExpense.RegistrationType, oneMappingFieldValue, description, mappingField.MappingFieldName, dimensionCode, true, false, false);

                    if (!DataStructure.IsValuePinned(mappingField.MappingFieldName, dimensionCode, pinnedDescription))
                    {
                        pinnedDescription.IsTemporaryItem = true;
                        DataStructure.AddPinnedValue(mappingField.MappingFieldName, dimensionCode, pinnedDescription);
                    }

                    if (FieldIsEditable(mappingField.MappingFieldName.ToUpper()))
                    {
                        SetFieldValue(mappingField.MappingFieldName.ToUpper(), mappingField.MappingFieldValue.ToUpper());
                        SetOcrFieldBackgroundColor(mappingField.MappingFieldName.ToUpper());
                    }
                }

                // The entry that broke the previous run becomes the first value of the next run.
                if (!addValue)
                {
                    currentMappingFieldName = mappingField.MappingFieldName;
                    values.Clear();
                    values.Add(mappingField.MappingFieldValue);
                }
                totalValues--;
            }
        }

        var existingPaymentType = GetFieldElementValueAsString("PAYMENT TYPE");
        // Runs after the mappings, so it overwrites any PAYMENT TYPE set from them, except on bank
        // transactions.
        if (!string.IsNullOrEmpty(paymentTypeFromCreditCardId) && !IsBankTransaction && FieldIsEditable("PAYMENT TYPE"))
        {
            SetFieldValue("PAYMENT TYPE", paymentTypeFromCreditCardId);
            SetOcrFieldBackgroundColor("PAYMENT TYPE");
        }
    }

    /// <summary>
    /// This method determines if the Incl VAT value is the same or (sumOfInclIncludingDecimals) equal to AmountInclVat
    /// </summary>
    /// The problem with calculating using Excl VAT is that roudning errors occurs and can differ up to 0.0n (1-2 decimals)
    /// Then the whole sum is 0.0n difference with amount which for exhange rate reason can be more than 2 decimals.
    /// <param name="vatLines"></param>
    /// <returns></returns>
    private bool IsVatLinesSameAsAmount(IList<VatDataDescription> vatLines)
    {
        // An empty or null list never matches, so callers cannot treat "no VAT lines" as
        // agreement.
        if (vatLines == null || vatLines.Count == 0)
        {
            return false;
        }
        try
        {
            double amountDouble = DataStructure.GetDoubleValueFromString(GetFieldElementValueAsString("AMOUNT"));
            decimal amountDecimal = Convert.ToDecimal(amountDouble);

            double sum = 0;
            decimal sumOfInclIncludingDecimals = 0;

            foreach (var vatLine in vatLines)
            {
                double vatLineAmountInclVat = DataStructure.GetDoubleValueFromString(vatLine.AmountInclVat);
                decimal vatLineAmountInclAmount = Convert.ToDecimal(vatLineAmountInclVat);
                sumOfInclIncludingDecimals += vatLineAmountInclAmount;

                sum = sum + vatLineAmountInclVat;
            }

            // A match on either sum is enough. Parse failures are caught and return false.
            return sum == amountDouble || sumOfInclIncludingDecimals == amountDecimal;
        }
        catch { }
        return false;
    }
}
