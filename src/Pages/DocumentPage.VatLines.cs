/*
 * Turns OCR tax lines into document fields or allocation lines, adds receipt images and files from
 * the camera, photo library or file picker, and keeps per-diem locations, limit messages and
 * mandatory flags in step with DocumentExpense. InsertVatLines picks one of three tax paths
 * through the Apply… checks, tried in a fixed order, and the allocation path fills
 * DocumentExpense.allocationList and AllocationDefinition together, the same pair
 * ClearAllocationLines empties. The three picture methods share the same sequence: check
 * permission, enforce the ten-image limit, save the media, attach it to DocumentExpense, refresh
 * the attachments control, and start OCRScan only when the new item is the first attachment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZennoRa.Custom_Controls;
using ZennoRa.Custom_Controls.DocumentFields;
using ZennoRa.Interface;
using ZennoRa.OCR;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AppCenter.Analytics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
namespace ZennoRa.Pages;

public partial class DocumentPage : ContentPage
{
    /// <summary>
    /// True only for exactly one OCR tax line, a configured VAT AMOUNT or TAX AMOUNT field, and an
    /// AMOUNT field value equal to that line's AmountInclVat. For example AMOUNT "12.50" and
    /// AmountInclVat "12.50" pass, while "12.50" against "12.49" fails. Any exception while reading
    /// or parsing counts as false.
    /// </summary>
    private bool ApplyForVatAmountField(IList<VatDataDescription> vatLines)
    {
        if (vatLines != null && vatLines.Count == 1)
        {
            if (DocumentExpense.IsFieldConfigured("VAT AMOUNT") ||
                DocumentExpense.IsFieldConfigured("TAX AMOUNT"))
            {
                try
                {
                    double amount = DataStructure.GetDoubleValueFromString(GetFieldElementValueAsString("AMOUNT"));
                    double vat_amount = DataStructure.GetDoubleValueFromString(vatLines[0].AmountInclVat);
                    // Exact double equality, so the two strings must parse to the same number.
                    return (amount == vat_amount);
                }
                catch { return false; }
            }
        }
        return false;
    }
    /// <summary>
    /// The allocation path needs more than one tax line, no existing allocations, none of the three
    /// North America fields configured, IsVatLinesSameAsAmount to hold, and a VAT AMOUNT or TAX
    /// AMOUNT field to receive the total.
    /// </summary>
    private bool ApplyForVatAmountWithAllocation(IList<VatDataDescription> vatLines)
    {
        return (!IsNorthAmericaTaxConfiguration() &&
                vatLines != null &&  vatLines.Count > 1 && 
                !DocumentExpense.HaveAllocations && 
                IsVatLinesSameAsAmount(vatLines) &&
                (DocumentExpense.IsFieldConfigured("VAT AMOUNT") || DocumentExpense.IsFieldConfigured("TAX AMOUNT")));
    }
    /// <summary>
    /// Both the HST/GST and the PST field must be configured; one of them alone does not select
    /// this path.
    /// </summary>
    private bool ApplyForNorthAmericaTaxAmount()
    {
        return DocumentExpense.FieldIsConfigured("HST/GST AMOUNT", false) &&
               DocumentExpense.FieldIsConfigured("PST AMOUNT", false);
    }
    /// <summary>
    /// Unlike the check above, any one of the three fields is enough, and this result blocks the
    /// multi-line allocation path.
    /// </summary>
    private bool IsNorthAmericaTaxConfiguration()
    {
        return DocumentExpense.FieldIsConfigured("HST/GST AMOUNT", false) ||
               DocumentExpense.FieldIsConfigured("PST AMOUNT", false) ||
               DocumentExpense.FieldIsConfigured("TAX AMOUNT", false);
    }
    /// <summary>
    /// Turns a percentage written with a '.' decimal point into a prefix such as "(21%) ",
    /// reformatted in App.AppNumberCultureInfo, so "21.5" becomes "(21,5%) " under a comma-decimal
    /// culture. If conversion throws, the raw text is kept, so "abc" gives "(abc%) "; a null input
    /// converts to 0 and gives "(0%) ".
    /// </summary>
    private string GetPercentageStringShort(string percentage)
    {
        string percDoubleDigits = "(" + percentage + "%) ";
        try
        {
            double tax_perc = Convert.ToDouble(percentage, System.Globalization.CultureInfo.InvariantCulture);
            string perc2dec = tax_perc.ToString(App.AppNumberCultureInfo);
            percDoubleDigits = "(" + perc2dec + "%) ";
        }
        catch { }
        return percDoubleDigits;
    }
    private void InsertVatLines(KlippaConnect klippaConnect)
    {
        // Returns before anything is read or changed when the DataStructure.EMVersionFrom1200 flag
        // is off.
        if (!DataStructure.EMVersionFrom1200)
        {
            return; // not applicable to previous Expense Management versions
        }
        // Every amount written below is rounded to the decimal places configured for AMOUNT.
        int maxDecimalPlaces = DocumentExpense.GetMaxDecimalPlaces("AMOUNT", false);
        // The branches are exclusive and tried in order: allocations for several lines, then the
        // North America single line, then the plain single VAT line; when none applies, no field
        // is touched.
        if (ApplyForVatAmountWithAllocation(klippaConnect.VatLines_Ocr))
        {
            bool isFirstAllocation = true;
            double totalTaxAmount = 0;
            double totalAmountIncludingTax = 0;
            foreach (VatDataDescription vatDescription in klippaConnect.VatLines_Ocr)
            {
                // The first tax line reuses allocation id 0 and each later line takes a fresh id
                // from AllocationDefinition.NextId().
                var allocationId = isFirstAllocation ? 0 : AllocationDefinition.NextId();
                Expense allocationExpense = new(DocumentExpense)
                {
                    IsAllocation = true,
                    AllocationId = allocationId,
                    DocumentDate = DocumentExpense.DocumentDate,
                    CurrencyCode = DocumentExpense.CurrencyCode,
                    PaymentType = DocumentExpense.PaymentType,
                    ExpenseType = DocumentExpense.ExpenseType
                };
                string tax_perc = GetPercentageStringShort(vatDescription.Percentage);
                string description = GetFieldElementValueAsString("DESCRIPTION");
                // Each allocation's description is the header description prefixed with its rate,
                // for example "(9%) Lunch".
                allocationExpense.Description = tax_perc + description;
                allocationExpense.SetFieldValue("CASH/PRIVATE CARD", DocumentExpense.GetFieldValue("CASH/PRIVATE CARD"));
                if (isFirstAllocation)
                {
                    // AllocationDefinition is cleared only on the first line, before the first Add
                    // below, so entries from an earlier run are dropped and only this run's lines
                    // remain.
                    AllocationDefinition.Clear();
                    try
                    {
                        // The header amount comes from the document's own Amount, not from the OCR
                        // lines.
                        AllocationDefinition.HeaderAmount = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount);
                        allocationExpense.Amount = DataStructure.FormatDouble(DataStructure.GetDoubleValueFromString(vatDescription.AmountInclVat), maxDecimalPlaces, false, App.AppNumberCultureInfo);
                        allocationExpense.AmountIncludingTax = allocationExpense.Amount;
                        double tax = DataStructure.GetDoubleValueFromString(vatDescription.VatAmount);
                        // The totals add up each line's parsed VatAmount and AmountInclVat; a line
                        // whose parsing throws partway leaves only what was already added. Lines
                        // of 121 incl. 21 tax and 109 incl. 9 tax give totals of 30 and 230.
                        totalTaxAmount += tax;
                        double amount = DataStructure.GetDoubleValueFromString(vatDescription.AmountInclVat);
                        totalAmountIncludingTax += amount;
                        allocationExpense.TaxAmount1 = DataStructure.FormatDouble(tax, maxDecimalPlaces, false, App.AppNumberCultureInfo);
                    }
                    catch
                    {
                        // On a parse failure the header amount and this allocation's amount fall
                        // back to zero, and the loop moves on to the next line.
                        AllocationDefinition.HeaderAmount = 0;
                        allocationExpense.Amount = "0";
                    }
                    isFirstAllocation = false;
                }
                else
                {
                    try
                    {
                        allocationExpense.Amount = DataStructure.FormatDouble(DataStructure.GetDoubleValueFromString(vatDescription.AmountInclVat), maxDecimalPlaces, false, App.AppNumberCultureInfo);
                        allocationExpense.AmountIncludingTax = allocationExpense.Amount;
                        double tax = DataStructure.GetDoubleValueFromString(vatDescription.VatAmount);
                        totalTaxAmount += tax;
                        double amount = DataStructure.GetDoubleValueFromString(vatDescription.AmountInclVat);
                        totalAmountIncludingTax += amount;
                        allocationExpense.TaxAmount1 = DataStructure.FormatDouble(tax, maxDecimalPlaces, false, App.AppNumberCultureInfo);
                    }
                    catch
                    {
                        allocationExpense.Amount = "0";
                    }
                }
                // Each allocation goes into both DocumentExpense.allocationList and
                // AllocationDefinition, and ClearAllocationLines empties both, so the two stay in
                // step.
                DocumentExpense.allocationList.Add(allocationExpense);
                AllocationDefinition.Add(allocationExpense);
                DocumentExpense.HaveAllocations = true;
            }
            // The summed fields are written only when some tax was found; with a zero tax total
            // the allocations still exist but the header fields keep their values.
            if (totalTaxAmount > 0)
            {
                string sTaxAmount = DataStructure.FormatDouble(totalTaxAmount, maxDecimalPlaces, false, App.AppNumberCultureInfo);
                string sAmountIncludingTax = DataStructure.FormatDouble(totalAmountIncludingTax, maxDecimalPlaces, false, App.AppNumberCultureInfo);
                // VAT AMOUNT wins over TAX AMOUNT when both are configured; the same rule picks
                // AMOUNT INCLUDING VAT over AMOUNT INCLUDING TAX below.
                if (DocumentExpense.IsFieldConfigured("VAT AMOUNT"))
                {
                    SetFieldValue("VAT AMOUNT", sTaxAmount, true, true);
                    SetOcrFieldBackgroundColor("VAT AMOUNT");
                }
                else if (DocumentExpense.IsFieldConfigured("TAX AMOUNT"))
                {
                    SetFieldValue("TAX AMOUNT", sTaxAmount, true, true);
                    SetOcrFieldBackgroundColor("TAX AMOUNT");
                }
                // The stored header value uses the invariant culture ("230"), while the fields
                // shown on the page use the app culture and the AMOUNT decimal places.
                DocumentExpense.AmountIncludingTax = totalAmountIncludingTax.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING VAT"))
                {
                    SetFieldValue("AMOUNT INCLUDING VAT", sAmountIncludingTax, true, true);
                    SetOcrFieldBackgroundColor("AMOUNT INCLUDING VAT");
                }
                else if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING TAX"))
                {
                    SetFieldValue("AMOUNT INCLUDING TAX", sAmountIncludingTax, true, true);
                    SetOcrFieldBackgroundColor("AMOUNT INCLUDING TAX");
                }
            }
            // With the allocations in place, the allocation field is refreshed and the
            // detail-lines toggle is made visible and switched on.
            SetAllocationDefinition();
            UpdateAllocationField();
            toggleDetailLines.IsVisible = true;
            MoveAllocationAndSettlementControl();
            ToggleDetailLinesForAllocations();
        }
        else if (ApplyForNorthAmericaTaxAmount() && klippaConnect.VatLines_Ocr != null &&
            klippaConnect.VatLines_Ocr.Count == 1)
        {
            // The entry check allows only one line, so the loop sums a single line; if parsing
            // throws, both strings stay empty and those empty strings are what the fields below
            // receive.
            double taxSum = 0, amountInclTax = 0;
            string tax_total = string.Empty;
            string amount_incl_tax = string.Empty;
            try
            {
                foreach (VatDataDescription vatDescription in klippaConnect.VatLines_Ocr)
                {
                    double tax = DataStructure.GetDoubleValueFromString(vatDescription.VatAmount);
                    taxSum += tax;
                    double amount = DataStructure.GetDoubleValueFromString(vatDescription.AmountInclVat);
                    amountInclTax += amount;
                }
                tax_total = DataStructure.FormatDouble(taxSum, maxDecimalPlaces, false, App.AppNumberCultureInfo);
                amount_incl_tax = DataStructure.FormatDouble(amountInclTax, maxDecimalPlaces, false, App.AppNumberCultureInfo);
            }
            catch
            {}
            // Only the HST/GST field is filled; the PST field, though required by
            // ApplyForNorthAmericaTaxAmount, is left as it was.
            if (DocumentExpense.IsFieldConfigured("HST/GST AMOUNT"))
            {
                SetFieldValue("HST/GST AMOUNT", tax_total, true, true);
                SetOcrFieldBackgroundColor("HST/GST AMOUNT");
            }
            if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING VAT"))
            {
                SetFieldValue("AMOUNT INCLUDING VAT", amount_incl_tax, true, true);
                SetOcrFieldBackgroundColor("AMOUNT INCLUDING VAT");
            }
            else if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING TAX"))
            {
                SetFieldValue("AMOUNT INCLUDING TAX", amount_incl_tax, true, true);
                SetOcrFieldBackgroundColor("AMOUNT INCLUDING TAX");
            }
        }
        else if (ApplyForVatAmountField(klippaConnect.VatLines_Ocr))
        {
            // One exception aborts the rest of the block, so a bad VatAmount also leaves the
            // amount-including fields unchanged.
            try
            {
                string vat_amount = DataStructure.FormatDouble(DataStructure.GetDoubleValueFromString(klippaConnect.VatLines_Ocr[0].VatAmount), maxDecimalPlaces, false, App.AppNumberCultureInfo);
                if (DocumentExpense.IsFieldConfigured("VAT AMOUNT"))
                {
                    SetFieldValue("VAT AMOUNT", vat_amount, true, true);
                    SetOcrFieldBackgroundColor("VAT AMOUNT");
                }
                else if (DocumentExpense.IsFieldConfigured("TAX AMOUNT"))
                {
                    SetFieldValue("TAX AMOUNT", vat_amount, true, true);
                    SetOcrFieldBackgroundColor("TAX AMOUNT");
                }
                string amount_incl_vat = DataStructure.FormatDouble(DataStructure.GetDoubleValueFromString(klippaConnect.VatLines_Ocr[0].AmountInclVat), maxDecimalPlaces, false, App.AppNumberCultureInfo);
                if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING VAT"))
                {
                    SetFieldValue("AMOUNT INCLUDING VAT", amount_incl_vat, true, true);
                    SetOcrFieldBackgroundColor("AMOUNT INCLUDING VAT");
                }
                else if (DocumentExpense.IsFieldConfigured("AMOUNT INCLUDING TAX"))
                {
                    SetFieldValue("AMOUNT INCLUDING TAX", amount_incl_vat, true, true);
                    SetOcrFieldBackgroundColor("AMOUNT INCLUDING TAX");
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Empties both allocation stores filled by InsertVatLines and refreshes the allocation control
    /// if it has been created.
    /// </summary>
    private void ClearAllocationLines()
    {
        AllocationDefinition.Clear();
        DocumentExpense.allocationList.Clear();
        if (allocationSelectControl != null)
        {
            allocationSelectControl.UpdateField();
        }
    }
    public async Task BrowsePicture()
    {
        // Without photo permission, Android sends a "Camera" message through
        // WeakReferenceMessenger and iOS shows an alert; other platforms do nothing.
        bool photosPermissionAllowed = await FileHelper.PhotosPermissionAllowed();
        if (!photosPermissionAllowed)
        {
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                string message = string.Format(Resx.DalrodexResources.Permission_NotGranted_Err, "Photos");
                await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, message, Resx.DalrodexResources.Message_OK);
            }
        }
        else if (DocumentExpense.imageList.Count() >= 10)
        {
            string message = string.Format(Resx.DalrodexResources.ImageList_NoMoreImagesAllowed_Err, 10);
            DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, message, Resx.DalrodexResources.Message_OK);
        }
        else
        {
            string[] choices = new[] { Resx.DalrodexResources.ToolbarButton_BrowseCameraRoll, Resx.DalrodexResources.ToolbarButton_BrowseFiles };
            string action = await DisplayActionSheet(null, Resx.DalrodexResources.MessageConfirm_Cancel, null, choices);
            if (action == Resx.DalrodexResources.ToolbarButton_BrowseCameraRoll)
            {
                MediaPickerControl mediaHelper = new();
                // The change flags are set before the picker opens, so they stay set even if the
                // user picks nothing.
                DocumentExpense.AttachmentsIsChanged = true;
                DocumentExpense.ImageListIsModified = true;
                string ImageFilename = DataStructure.GenerateImageFilename();
                ImageStructure imageStruct = await mediaHelper.GetPicture();
                if (imageStruct != null)
                {
                    string docType = DocumentExpense.IsExpense ? "Expense" : "Mileage";
                    Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> { { "Added From", "Browse_CameraRoll" }, { "DocumentType", docType } });
                    string filename = await mediaHelper.SaveMediaFile(imageStruct.ImageArray, ImageFilename, true, false);
                    // The saved name carries ".thm"; the part before it becomes the name stored on
                    // the document.
                    if ((imageStruct.ImageArray != null) && (!string.IsNullOrEmpty(filename)))
                    {
                        string DalrodexFileNameX = filename.Remove(filename.IndexOf(".thm"));
                        DocumentExpense.SetImage(DalrodexFileNameX, true, DocumentExpense.IsMileage);
                        DocumentDataIsChanged = true;
                        UpdateAttachmentsInList(true);
                        // OCR runs only for the document's first attachment and only when the
                        // picked image allows it.
                        if ((NumberOfAttachments == 1) && imageStruct.AllowOcrScan)
                        {
                            OCRScan(DalrodexFileNameX);
                        }
                    }
                }
            }
            else if (action == Resx.DalrodexResources.ToolbarButton_BrowseFiles)
            {
                DocumentExpense.AttachmentsIsChanged = true;
                DocumentExpense.ImageListIsModified = true;
                try
                {
                    // CameraPictureIsProcessing is raised while the file picker is open and
                    // lowered after it, also after any exception, because the catch swallows it.
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                    FileResult fileResult = await FilePicker.PickAsync();
                    if (fileResult != null)
                    {
                        string docType = DocumentExpense.IsExpense ? "Expense" : "Mileage";
                        Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> { { "Added From", "Browse_Files" }, { "DocumentType", docType } });
                        string FileName = fileResult.FileName;
                        // Image files go through the same media save as photos; any other file is
                        // written as a document file and attached with SetDocument instead of
                        // SetImage.
                        if (DataStructure.IsImageFile(FileName))
                        {
                            MediaPickerControl mediaHelper = new();
                            using (var stream = await fileResult.OpenReadAsync())
                            using (var memStream = new MemoryStream())
                            {
                                await stream.CopyToAsync(memStream);
                                byte[] imageData = memStream.ToArray();
                                string ImageFilename = DataStructure.GenerateImageFilename();
                                string filename = await mediaHelper.SaveMediaFile(imageData, ImageFilename, true, false);
                                if ((imageData != null) && (!string.IsNullOrEmpty(filename)))
                                {
                                    string DalrodexFileNameX = filename.Remove(filename.IndexOf(".thm"));
                                    DocumentExpense.SetImage(DalrodexFileNameX, true, DocumentExpense.IsMileage);
                                    DocumentDataIsChanged = true;
                                    if (NumberOfAttachments == 1)
                                    {
                                        OCRScan(DalrodexFileNameX);
                                    }
                                }
                                imageData = null;
                            }
                        }
                        else
                        {
                            string DocumentFilename = DataStructure.GenerateDocumentFilename(FileName);
                            byte[] documentData = null;
                            using (var stream = await fileResult.OpenReadAsync())
                            using (var memStream = new MemoryStream())
                            {
                                await stream.CopyToAsync(memStream);
                                documentData = memStream.ToArray();
                            }
                            string DalrodexFileNameX = await FileHelper.WriteDocumentfileAsync(DocumentFilename, documentData, false);
                            DocumentExpense.SetDocument(DalrodexFileNameX);
                            if (NumberOfAttachments == 1)
                            {
                                OCRScan(DalrodexFileNameX);
                            }
                        }
                        // The attachment list is refreshed once, after either kind of file has
                        // been attached.
                        UpdateAttachmentsInList(true);
                    }
                }
                catch (System.Exception)
                {
                }
                App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
            }
        }
    }
    /// <summary>
    /// CompileDocumentElements(false) runs first so the quick-image lookup sees the expense as it
    /// stands after that step.
    /// </summary>
    public QuickImageDescription CheckIfQuickImageIsMatching()
    {
        CompileDocumentElements(false);
        return App.ExpensesFolder.FindQuickImageFromExpense(DocumentExpense, quickImageHandler);
    }
    public async Task CapturePicture()
    {
        // When ClickLearnEnabled is set, an alert replaces the camera, and after a 500 ms pause
        // FlashQuickImageAction(false) runs before returning.
        if (DataStructure.ClickLearnEnabled)
        {
            await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle,
                Resx.DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err,
                Resx.DalrodexResources.Message_OK);

            await Task.Delay(500);
            FlashQuickImageAction(false);
            return;
        }

        bool cameraPermissionAllowed = await FileHelper.CameraPermissionAllowed();
        if (!cameraPermissionAllowed)
        {
            // The permission response matches BrowsePicture, except that the iOS alert names the
            // camera permission.
            if (Device.RuntimePlatform == "Android")
            {
                WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                string message = string.Format(Resx.DalrodexResources.Permission_NotGranted_Err, Resx.DalrodexResources.Permission_Camera);
                await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, message, Resx.DalrodexResources.Message_OK);
            }
        }
        else if (FileHelper.CameraPresent())
        {
            // The same limit of 10 images as in BrowsePicture, checked only once a camera is
            // found.
            if (DocumentExpense.imageList.Count() >= 10)
            {
                string message = string.Format(Resx.DalrodexResources.ImageList_NoMoreImagesAllowed_Err, 10);
                DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, message, Resx.DalrodexResources.Message_OK);
                return;
            }
            // When saving to the camera roll is off and the page would still ask, every ask and
            // save flag is set to false and the settings are saved, so the question is not raised
            // again.
            if (!DataStructure.SaveImageInCameraRoll && askToSaveImageInPhotos)
            {
                askToSaveImageInPhotos = false;
                App.ExpensesFolder.AskUserToSaveInCameraRoll = false;
                DataStructure.SaveImageInCameraRoll = false;
                DataStructure.AskToSaveImageInPhotos = false;
                askToSaveImageInPhotos = false;
                App.ExpensesFolder.SaveToCameraRollPermission = DataStructure.SaveImageInCameraRoll;
                DataStructure.SaveDalrodexRegSettings();
            }
            MediaPickerControl mediaHelper = new();
            DocumentExpense.AttachmentsIsChanged = true;
            DocumentExpense.ImageListIsModified = true;
            string ImageFilename = DataStructure.GenerateImageFilename();
            byte[] ImageData = await mediaHelper.CapturePicture(ImageFilename);
            // Unlike the browse path, the captured picture is saved with the third SaveMediaFile
            // argument set to false.
            string filename = await mediaHelper.SaveMediaFile(ImageData, ImageFilename, false, false);
            if ((ImageData != null) && (!string.IsNullOrEmpty(filename)))
            {
                string docType = DocumentExpense.IsExpense ? "Expense" : "Mileage";
                Analytics.TrackEvent("DocumentReceipt", new Dictionary<string, string> { { "Added From", "Camera" }, { "DocumentType", docType } });
                string DalrodexFileNameX = filename.Remove(filename.IndexOf(".thm"));
                DocumentExpense.SetImage(DalrodexFileNameX, true, DocumentExpense.IsMileage);
                DocumentDataIsChanged = true;
                UpdateAttachmentsInList(true);
                // As in the browse paths, OCR starts only when this picture is the first
                // attachment.
                if (NumberOfAttachments == 1)
                {
                    OCRScan(DalrodexFileNameX);
                }
            }
            ImageData = null;
        }
    }
    /// <summary>
    /// Compares only the hour and minute components, so 08:30:15 matches a stored 08:30:00, and
    /// seconds or whole days in either value are ignored.
    /// </summary>
    public bool PerDiemDetailLocationTimeIsUsed(TimeSpan locationTime)
    {
        foreach (KeyValuePair<TimeSpan, string> listElement in DocumentExpense.perDiemDetailLocationList)
        {
            if (locationTime.Hours == listElement.Key.Hours)
            {
                if (locationTime.Minutes == listElement.Key.Minutes)
                {
                    return true;
                }
            }
        }
        return false;
    }
    private void InsertPerDiemDetailLocationInList(string location, TimeSpan locationTime)
    {
        // A single entry needs no sorting, so the first insert returns at once.
        if (!DocumentExpense.perDiemDetailLocationList.Any())
        {
            DocumentExpense.perDiemDetailLocationList.Add(locationTime, location);
            return;
        }
        DocumentExpense.perDiemDetailLocationList.Add(locationTime, location);
        // After the add, the list is cleared and refilled in ascending time order, so readers of
        // perDiemDetailLocationList see locations sorted by time.
        var sortedDict = DocumentExpense.perDiemDetailLocationList.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
        DocumentExpense.perDiemDetailLocationList.Clear();
        foreach (KeyValuePair<TimeSpan, string> listElement in sortedDict)
        {
            DocumentExpense.perDiemDetailLocationList.Add(listElement.Key, listElement.Value);
        }
    }
    /// <summary>
    /// Keeps the field value from before an edit so UpdateAccommodationType can put it back when
    /// the user cancels.
    /// </summary>
    public void SetCodeValueBefore(string valueBefore)
    {
        codeValueBefore = valueBefore;
    }
    /// <summary>
    /// Asks about other days only on per-diem detail documents, with a detail list page present,
    /// when editing the first day.
    /// </summary>
    public async void UpdateAccommodationType(string accommodationType)
    {
        if (DocumentExpense.IsPerDiemDetail)
        {
            if (_DetailListPage != null)
            {
                if (_DetailListPage.IsFirstPerDiemDetailDay(DocumentExpense.PerDiemDetailDate))
                {
                    string OverwriteChoise = Resx.DalrodexResources.AccommodationType_OverwriteAllDays_Txt;
                    string ApplyOnlyToEmptyChoise = Resx.DalrodexResources.AccommodationType_ApplyOnlyEmptyDays_Txt;
                    string[] choices = new[] { OverwriteChoise, ApplyOnlyToEmptyChoise };
                    string action = await DisplayActionSheet(Resx.DalrodexResources.AccommodationType_ConfirmTitle, Resx.DalrodexResources.MileageSubmitAction_Cancel, null, choices);
                    // Cancel restores the value saved by SetCodeValueBefore; any other answer that
                    // is not "overwrite all days", a dismissed sheet included, sets
                    // accommodationTypeOverwriteValues to false, meaning only empty days are
                    // filled.
                    if (action == Resx.DalrodexResources.MileageSubmitAction_Cancel)
                    {
                        SetFieldValue("PD-ACC. TYPE", codeValueBefore, false, true);
                    }
                    else
                    {
                        accommodationTypeOverwriteValues = (action == OverwriteChoise);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Order matters: the location is inserted into the sorted list before the current location is
    /// recomputed, and the location control and detail list are refreshed after that.
    /// </summary>
    public void UpdatePerDiemDetailLocation(string location, TimeSpan locationTime)
    {
        if (DocumentExpense.IsPerDiemDetail)
        {
            InsertPerDiemDetailLocationInList(location, locationTime);
            GetCurrentPerDiemDetailLocation(DocumentExpense);
            perDiemDetailLocationControl.UpdateLocationControl();
            UpdateDetailsList();
        }
    }
    public void UpdateDetailsList()
    {
        if (_DetailListPage != null)
        {
            _DetailListPage.UpdateDetailList();
        }
    }
    /// <summary>
    /// Only the first AttachmentsControl in fieldStack is refreshed; without one the call does
    /// nothing.
    /// </summary>
    private void UpdateAttachmentsInList(bool expandList = false)
    {
        var attachmentsControl = fieldStack.Children.FirstOrDefault(x => x is AttachmentsControl);
        if (attachmentsControl != null)
        {
            (attachmentsControl as AttachmentsControl).UpdateAttachmentList(expandList);
        }
    }
    /// <summary>
    /// Builds the limit text for expenses in the default currency and for mileage in the document's
    /// distance unit. If the limit cannot be parsed it is shown as received; otherwise it is
    /// reformatted with the AMOUNT or DISTANCE field rules.
    /// </summary>
    private string LimitExceededMessage
    {
        get
        {
            if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
            {
                string tempLimit = DocumentExpense.LimitValueExceeded;
                string unit = DocumentExpense.IsExpense ? DataStructure.DefaultCurrency :
                    DataStructure.GetDistanceUnitCaption(DocumentExpense.MileageDistanceUnit);
                string formattedLimit = tempLimit;
                // format the limitvalue fetched from online with xx decimals if value has xx+ decimal digits
                try
                {
                    double dLimitValue = DataStructure.GetDoubleValueFromString(tempLimit);
                    if (DocumentExpense.IsExpense)
                    {
                        formattedLimit = DocumentExpense.FormatDoubleValue("AMOUNT", dLimitValue, true);
                    }
                    else
                    {
                        formattedLimit = DocumentExpense.FormatDoubleValue("DISTANCE", dLimitValue, false);
                    }
                }
                catch { }
                // Period codes 0 to 4 choose the per-document, daily, weekly, monthly or yearly
                // message; any other code gives an empty string.
                switch (DocumentExpense.LimitExceededTimePeriod)
                {
                    case 0:
                        return string.Format(Resx.DalrodexResources.LimitExceeded_PrDocument_Err, formattedLimit, unit);
                    case 1:
                        return string.Format(Resx.DalrodexResources.LimitExceeded_Daily_Err, formattedLimit, unit);
                    case 2:
                        return string.Format(Resx.DalrodexResources.LimitExceeded_Weekly_Err, formattedLimit, unit);
                    case 3:
                        return string.Format(Resx.DalrodexResources.LimitExceeded_Monthly_Err, formattedLimit, unit);
                    case 4:
                        return string.Format(Resx.DalrodexResources.LimitExceeded_Yearly_Err, formattedLimit, unit);
                    default:
                        return string.Empty;
                }
            }
            else if (DocumentExpense.IsSettlement)
            {
                // Settlements get one fixed message without limit or unit.
                return Resx.DalrodexResources.LimitExceeded_Settlement_Msg;
            }
            return string.Empty;
        }
    }
    /// <summary>
    /// A document counts as synchronized once it has a non-empty ExpenseId.
    /// </summary>
    public bool IsSynchronizedWithOnline => DocumentExpense.ExpenseId != Guid.Empty;

    public AllocationsPage _AllocationsPage { get; set; } = null;
    public bool DocumentCreatedFromSettlement { get; set; } = false;
    public bool OpenSettlementSelectionList { get; set; } = false;
    public bool DescriptionJustChanged { get; set; } = false;
    public bool QuickImagesExists
    {
        // False when there is no handler or its selection list is empty.
        get => quickImageHandler != null && quickImageHandler.quickImageSelectionList.Any();
    }
    public bool IsNewAllocation { get; set; } = false;
    public bool NewDocument { get; private set; }
    public string CurrentPageTitle { get; set; }
    bool PerDiemDetailDocumentDataIsChanged { get; set; } = false;
    public bool DocumentDataIsChanged { get; set; } = false;
    public MoveCompanylessExpenseListPage CompanylessListPage { get; set; } = null;
    public bool IsRefundPage { get; private set; } = false;
    public bool IsNegativAllocationAmount { get; set; } = false;
    public bool IsModifiedInvoiceNo { get; set; } = false;
    public bool IsModifiedAmount { get; set; } = false;
    public bool IsModifiedCurrency { get; set; } = false;
    public bool IsModifiedDocumentDate { get; set; } = false;
    public bool IsModifiedCountry { get; set; } = false;
    public bool IsModifiedDescription { get; set; } = false;
    private double YCoordinateAmount { get; set; }
    private double YCoordinateCurrency { get; set; }
    private double YCoordinateDocumentDate { get; set; }
    private double YCoordinateDescription { get; set; }
    private double YCoordinateCountry { get; set; }
    private double YCoordinateEsgDistance { get; set; }
    private double YCoordinateEsgLitre { get; set; }
    private double YCoordinateEsgElectricity { get; set; }

    public bool IsCurrencyCodeVisible
    {
        get
        {
            var amountField = GetElementField("AMOUNT");
            return amountField != null && amountField.IsCurrencyCodeVisible;
        }
    }
    public bool IsFirstStartUp => firstStartup;
    /// <summary>
    /// False whenever klippaConnect has not been created.
    /// </summary>
    private bool IsSmartScanProcessing => klippaConnect != null && klippaConnect.SmartScanIsProcessing;
    public bool IsModalPage { get; set; }
    public bool AllowFocusToAmountField { get; set; }
    public SettlementSearchPage _SettlementSearchPage { get; set; } = null;
    private bool IsFromSettlementSearchPage => _SettlementSearchPage != null;
    public bool AllowEdit { get; set; } = true;
    public Expense DocumentExpense { get; set; } = null;
    public bool ClearAllocationLinesifCancel { get; set; } = false;
    public bool AllowOverWriteWithOCRData { get; set; } = true;
    /// <summary>
    /// Looks up the distance field lazily on first use; without one, reads return an empty string
    /// and writes are dropped.
    /// </summary>
    private string DistanceField
    {
        get
        {
            if (distanceField == null)
            {
                AssignDistanceField();
            }
            if (distanceField != null)
            {
                return distanceField.Value;
            }
            return string.Empty;
        }
        set
        {
            if (distanceField == null)
            {
                AssignDistanceField();
            }
            if (distanceField != null)
            {
                distanceField.Value = value;
            }
        }
    }
    /// <summary>
    /// Sets the mandatory flag on each DocumentPageElement in fieldStack and skips other views.
    /// </summary>
    public async Task UpdateMandatoryFields()
    {
        foreach (IView view in fieldStack.Children)
        {
            if (view is DocumentPageElement)
            {
                DocumentPageElement dpe = view as DocumentPageElement;
                // With CURRENCY configured, the AMOUNT element, which shows the currency code, is
                // mandatory when either field is.
                if (DocumentExpense.IsExpense && (dpe.FieldName == "AMOUNT") && DocumentExpense.FieldIsConfigured("CURRENCY", false))
                {
                    bool amountMandatory = DocumentExpense.IsMandatory("AMOUNT");
                    bool currencyMandatory = DocumentExpense.IsMandatory("CURRENCY");
                    dpe.IsMandatory = amountMandatory || currencyMandatory;
                }
                else if (DocumentExpense.IsSettlement && (dpe.FieldName == "S-PREAPPROVAL AMOUNT") && DocumentExpense.FieldIsConfigured("S-PREAPPROVAL AMOUNT", false))
                {
                    // The pre-approval amount is mandatory only while the pre-approval is pending,
                    // whatever its own field setting says.
                    dpe.IsMandatory = DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending;
                }
                else
                {
                   dpe.IsMandatory = DocumentExpense.IsMandatory(dpe.FieldName);
                }
            }
        }
    }
}
