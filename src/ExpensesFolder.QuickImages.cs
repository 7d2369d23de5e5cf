/*
 * Quick images are receipt pictures or documents that the user takes with the camera, picks from
 * the photo library or picks as a file. Each capture path saves the media and a description file
 * locally. It then calls SetOcrValuesAndSendQuickImage, which runs OCR through KlippaConnect,
 * copies the results onto the description, uploads it through QuickImageHandling and saves the
 * description again. InsertQuickImageInReceiptList decides what happens to a new quick image: it
 * checks for a duplicate among the saved quick images and for a matching expense in reminderList,
 * sentList and approvedList. It may then open that expense with the image attached, keep the
 * image, or delete it locally and online. The matching helpers compare amount, currency and date,
 * with tolerances looked up per payment type.
 */
using CommunityToolkit.Mvvm.Messaging;
using ExifLib;
using Microsoft.Maui.Devices;
using System.ComponentModel;
using System.Xml.Linq;
using ZennoRa.Interface;
using ZennoRa.OCR;

namespace ZennoRa
{
    public partial class ExpensesFolder : INotifyPropertyChanged
    {
        /// <summary>
        /// Fills quickImageDesc from an OCR scan of imagePath, uploads it, and saves its data file.
        /// The same object is mutated and returned. When quickImageHandling is null, nothing is
        /// done and the description comes back unchanged.
        /// </summary>
        public async Task<Pages.QuickImageDescription> SetOcrValuesAndSendQuickImage(Pages.QuickImageDescription quickImageDesc, string imagePath, QuickImageHandling quickImageHandling, bool rescanOcr)
        {
            if (quickImageHandling != null)
            {
                // These defaults survive whenever OCR fails or a field will not parse. The receipt
                // date falls back to the time of this call, and arrival and departure fall back to
                // DateTime.MaxValue.
                var receiptDatetime = DateTime.Now;
                var arrivalDateTime = DateTime.MaxValue;
                var departureDateTime = DateTime.MaxValue;

                var klippaConnect = new KlippaConnect();

                double ocrAmount = 0;
                double fuelLitre = 0;
                double distanceKm = 0;
                double electricityKwh = 0;

                // Stays null when the scan fails, so the upload below then carries no OCR log
                // data.
                Newtonsoft.Json.Linq.JObject ocrLogData = null;
                
                // When SendImage returns false, none of the OCR fields are copied, but the
                // description is still uploaded and saved below.
                if (await klippaConnect.SendImage(imagePath))
                {
                    // Each conversion has its own try block, so one unparseable field only leaves
                    // its own default in place and does not stop the other fields. All parsing
                    // uses the invariant culture, so an OCR value such as "12.50" reads as twelve
                    // and a half whatever the device culture is.
                    try
                    {
                        ocrAmount = Convert.ToDouble(klippaConnect.Amount_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        arrivalDateTime = Convert.ToDateTime(klippaConnect.DateOfArrival_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        departureDateTime = Convert.ToDateTime(klippaConnect.DateOfDeparture_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        receiptDatetime = Convert.ToDateTime(klippaConnect.DocumentDate_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        fuelLitre = Convert.ToDouble(klippaConnect.FuelLiter_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        distanceKm = Convert.ToDouble(klippaConnect.DistanceKm_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        electricityKwh = Convert.ToDouble(klippaConnect.ElectricityKwh_Ocr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }

                    // The OCR currency string is mapped to a code from the CURRENCY lookup through
                    // its alias table before it is stored.
                    var currencyCode = DataStructure.GetLookupCodeFromAliasCode(klippaConnect.Currency_Ocr, "CURRENCY", true);
                    quickImageDesc.Currency = currencyCode;
                    quickImageDesc.Amount = ocrAmount;
                    quickImageDesc.MerchantName = klippaConnect.Merchant_Ocr;
                    quickImageDesc.Country = klippaConnect.Country_Ocr;

                    quickImageDesc.OcrProcessTime = klippaConnect.ProcessTime;
                    quickImageDesc.OcrProviderId = klippaConnect.KlippaRequest_ID;
                    quickImageDesc.OcrVatNumber = klippaConnect.VatNumber_Ocr;
                    quickImageDesc.OcrGuid = klippaConnect.OCRLogId;
                    quickImageDesc.CreditCardId = klippaConnect.CreditCardId_Ocr;

                    quickImageDesc.CreateDateTime = receiptDatetime;
                    // The confidence strings for amount, currency, date, merchant and country are
                    // turned into integers by EvaluateIntString and stored next to the values they
                    // rate.
                    quickImageDesc.AmountConfidenceValue = DataStructure.EvaluateIntString(klippaConnect.Amount_Ocr_Confidence);
                    quickImageDesc.CurrencyConfidenceValue = DataStructure.EvaluateIntString(klippaConnect.Currency_Ocr_Confidence);
                    quickImageDesc.DateConfidenceValue = DataStructure.EvaluateIntString(klippaConnect.DocumentDate_Ocr_Confidence);
                    quickImageDesc.MerchantConfidenceValue = DataStructure.EvaluateIntString(klippaConnect.Merchant_Ocr_Confidence);
                    quickImageDesc.CountryConfidenceValue = DataStructure.EvaluateIntString(klippaConnect.Country_Ocr_Confidence);
                    quickImageDesc.VatLines = klippaConnect.VatLines_Ocr;

                    quickImageDesc.DistanceKm = distanceKm;
                    quickImageDesc.DistanceIsFromDalrodex = klippaConnect.DistanceIsFromDalrodex;
                    quickImageDesc.FuelLitre = fuelLitre;
                    quickImageDesc.ElectricityKwh = electricityKwh;
                    quickImageDesc.ArrivalDateTime = arrivalDateTime;
                    quickImageDesc.DepartureDateTime = departureDateTime;
                    quickImageDesc.MerchantLegalName = klippaConnect.MerchantLegalName_Ocr;
                    quickImageDesc.OcrDocumentType = klippaConnect.DocumentType_Ocr;
                    quickImageDesc.OcrInvoiceNumber = klippaConnect.InvoiceNumber_Ocr;

                    ocrLogData = klippaConnect.GetOcrLogDataJson();
                }

                // The upload response is reduced to an id string. Only a non-empty id that parses
                // as a Guid replaces ImageGuid; anything else leaves ImageGuid as it was.
                var returnResponse = await quickImageHandling.SendSavedImageToOnlineAsync(quickImageDesc, ocrLogData);
                var returnId = quickImageHandling.GetGuidFromResponse(returnResponse);
                if (!string.IsNullOrEmpty(returnId))
                {
                    try
                    {
                        var parsedGuid = Guid.Parse(returnId);
                        quickImageDesc.ImageGuid = parsedGuid;
                    }
                    catch { }
                }
                
                // The activity flag is cleared and the receipt date is written again before the
                // description is saved. Even when the scan failed, CreateDateTime therefore ends
                // up as the time of this call, replacing the date the caller put in the
                // constructor.
                quickImageDesc.ActivityIsRunning = false;
                quickImageDesc.CreateDateTime = receiptDatetime;
                await quickImageHandling.SaveQuickImageDataFile(quickImageDesc, false);
                // rescanOcr selects which expenseInfoPart property receives the filename to signal
                // that processing has stopped. Every caller in this file passes false.
                if (rescanOcr)
                {
                    expenseInfoPart.SharedImageFileRescanStoppedProgressing = quickImageDesc.QuickImageFilename;
                }
                else
                {
                    expenseInfoPart.SharedImageFileIsStoppedProgressing = quickImageDesc.QuickImageFilename;
                }
            }
            return quickImageDesc;
        }

        /// <summary>
        /// Lets the user pick a file and turns it into a quick image. Image files go through the
        /// media saver and get a thumbnail; allowed document types are written as documents without
        /// a thumbnail; any other type only produces an alert. The method returns null when nothing
        /// was picked, the type was rejected, or an exception occurred.
        /// </summary>
        public async Task<Pages.QuickImageDescription> QuickBrowseFile(Page parentControl = null)
        {
            Pages.QuickImageDescription quickImageDescription = null;

            // allow browsing from file
            if (!await FileHelper.PhotosPermissionAllowed() && parentControl != null)
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    // On Android, missing permission is reported as a "Camera" message through the
                    // messenger. On iOS an alert is shown instead. On either platform no file is
                    // picked.
                    WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                }
                else if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    string msg = string.Format(Resx.DalrodexResources.Permission_NotGranted_Err, "Photos");
                    await parentControl.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, msg, Resx.DalrodexResources.Message_OK);
                }
            }
            else
            {
                // Every exception from picking, reading or saving is swallowed here, so the caller
                // only sees a null result.
                try
                {
                    FileResult fileResult = await FilePicker.PickAsync();

                    if (fileResult != null)
                    {
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SavedReceipt", new Dictionary<string, string> { { "Added From", "Browse_File" } });

                        var imageName = fileResult.FileName;
                        if (DataStructure.IsImageFile(imageName))
                        {
                            var mediaHelper = new MediaPickerControl();

                            // The whole picked file is copied into memory because SaveMediaFile
                            // takes a byte array.
                            var stream = await fileResult.OpenReadAsync();
                            byte[] imageData;
                            using (var memStream = new MemoryStream())
                            {
                                await stream.CopyToAsync(memStream);
                                imageData = memStream.ToArray();
                            }

                            // The image gets a generated name, not the picked file's name. The
                            // local copy is then addressed as that name plus ".jpg", and its
                            // thumbnail as that name plus ".thm".
                            var imageFileName = DataStructure.GenerateImageFilename();
                            var savedFile = await mediaHelper.SaveMediaFile(imageData, imageFileName, true, true, true);
                            if (imageData != null && !string.IsNullOrEmpty(savedFile))
                            {
                                var thumbnailFileName = savedFile.Remove(savedFile.IndexOf(".thm"));
                                var imagePath = FileHelper.GetQuickImageFilePath(imageFileName + ".jpg", DataStructure.DelegateForId);

                                var receiptDatetime = DateTime.Now;
                                // The description is saved once before OCR, so a local record
                                // exists even if the scan or upload that follows is slow or fails.
                                var quickImageDesc = new Pages.QuickImageDescription(
                                    imageFileName + ".thm",
                                    imageFileName + ".jpg",
                                    ".jpg",
                                    string.Empty,
                                    false,
                                    imageFileName,
                                    receiptDatetime,
                                    false);

                                var quickImageHandling = new QuickImageHandling();
                                await quickImageHandling.SaveQuickImageDataFile(quickImageDesc, false);
                                quickImageDescription = await SetOcrValuesAndSendQuickImage(quickImageDesc, imagePath, quickImageHandling, false);
                            }
                            imageData = null;
                        }
                        else if (DataStructure.IsAllowedDocumentFile(imageName))
                        {
                            byte[] fileData = null;

                            // A document keeps a name derived from the picked file's name, and its
                            // file type is taken from the extension of the path it was written to.
                            var imageFileName = DataStructure.GenerateDocumentFilename(imageName);

                            var stream = await fileResult.OpenReadAsync();
                            using (var memStream = new MemoryStream())
                            {
                                await stream.CopyToAsync(memStream);
                                fileData = memStream.ToArray();
                            }

                            var imagePath = await FileHelper.WriteDocumentfileAsync(
                                                imageFileName,
                                                fileData,
                                                true);

                            var receiptDatetime = DateTime.Now;
                            // Documents have no thumbnail or GPS data, so both are empty strings
                            // here.
                            var quickImageDesc = new Pages.QuickImageDescription(
                                string.Empty,
                                imageFileName,
                                Path.GetExtension(imagePath),
                                string.Empty,
                                false,
                                string.Empty,
                                receiptDatetime,
                                false);

                            var quickImageHandling = new QuickImageHandling();
                            await quickImageHandling.SaveQuickImageDataFile(quickImageDesc, false);
                            quickImageDescription = await SetOcrValuesAndSendQuickImage(quickImageDesc, imagePath, quickImageHandling, false);
                        }
                        else if (parentControl != null)
                        {
                            string errMsg = string.Format(Resx.DalrodexResources.SharedImage_NotAllowedReceiptType_Err, imageName);
                            await parentControl.DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, errMsg, Resx.DalrodexResources.Message_OK);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return quickImageDescription;
        }

        /// <summary>
        /// Takes a picture from the photo library through MediaPickerControl.GetPicture and saves
        /// it as a quick image. The picture's own date and GPS position are used where it supplies
        /// them. The description is returned even when OCR is skipped; it stays null when no image
        /// data came back or permission was missing.
        /// </summary>
        public async Task<Pages.QuickImageDescription> QuickBrowseCameraRoll(Page parentControl = null)
        {
            Pages.QuickImageDescription quickImageDescription = null;

            // allow browsing from camera roll
            if (!await FileHelper.PhotosPermissionAllowed() && parentControl != null)
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    string msg = string.Format(Resx.DalrodexResources.Permission_NotGranted_Err, "Photos");
                    await parentControl.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, msg, Resx.DalrodexResources.Message_OK);
                }
            }
            else
            {
                var mediaHelper = new MediaPickerControl();
                var createDateTime = DateTime.UtcNow;
                // The file name is "AppImage" followed by the current UTC time down to
                // milliseconds, so two picks in the same millisecond would get the same name.
                var imageFileName = "AppImage" + createDateTime.ToString("yyyyMMddhhmmssfff");

                ImageStructure imageStruct = await mediaHelper.GetPicture();
                byte[] imageData = imageStruct != null ? imageStruct.ImageArray : null;

                // An empty byte array is treated like no picture at all.
                if (imageData != null && imageData.Length > 0)
                {
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SavedReceipt", new Dictionary<string, string> { { "Added From", "Browse_CameraRoll" } });

                    await mediaHelper.SaveMediaFile(imageData, imageFileName, false, true, true);

                    var imagePath = FileHelper.GetQuickImageFilePath(imageFileName + ".jpg", DataStructure.DelegateForId);

                    // DateTime.MaxValue marks a picture without a date; the current local time is
                    // used then.
                    var imageDateTime = imageStruct.dateTime == DateTime.MaxValue ? DateTime.Now : imageStruct.dateTime;
                    // A coordinate of exactly 0.0 on either axis counts as no position. Otherwise
                    // the position becomes "lat,lon" in the invariant culture: latitude 52.1 and
                    // longitude 4.3 give "52.1,4.3".
                    var gpsCoordinate = imageStruct.Latitude == 0.0 || imageStruct.Longitude == 0.0 ? string.Empty : imageStruct.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + imageStruct.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    var quickImageDesc = new Pages.QuickImageDescription(
                        imageFileName + ".thm",     // thumbnail
                        imageFileName + ".jpg",     // image
                        ".jpg",                    // file type
                        gpsCoordinate,
                        false,
                        imageFileName,
                        imageDateTime,
                        false);

                    var quickImageHandling = new QuickImageHandling();
                    await quickImageHandling.SaveQuickImageDataFile(quickImageDesc, false);

                    // OCR and upload run only when the picked image allows a scan. Otherwise only
                    // the local description file exists.
                    if (imageStruct.AllowOcrScan)
                    {
                        await SetOcrValuesAndSendQuickImage(quickImageDesc, imagePath, quickImageHandling, false);
                    }

                    quickImageDescription = quickImageDesc;
                }
            }

            return quickImageDescription;
        }

        /// <summary>
        /// Gives the analytics label that says where a camera capture was started. A null page maps
        /// to "QuickImage_3DTouch", the start page and the browse page have their own labels, and
        /// any other page gives an empty string.
        /// </summary>
        string QuickImageActor(Page parentPage)
        {
            if (parentPage == null)
                return "QuickImage_3DTouch";
            else if (parentPage is StartPage)
                return "QuickImage_StartPage";
            else if (parentPage is Pages.BrowseQuickImagePage)
                return "QuickImage_SavedReceipt";

            return string.Empty;
        }

        /// <summary>
        /// Decides what to do with a new quick image. It returns true when the image is kept as a
        /// free quick image. It returns false when the image was deleted, when it was opened inside
        /// a matching expense, or when the description is null.
        /// </summary>
        public async Task<bool> InsertQuickImageInReceiptList(Pages.QuickImageDescription quickImageDescription, Page parentPage)
        {
            var startPage = parentPage is StartPage ? parentPage as StartPage : null;

            bool insertedOk = false;
            var quickImageHandler = new QuickImageHandling();
            // The saved quick image list is rebuilt first, so the duplicate search below sees the
            // files currently on disk.
            await quickImageHandler.CreateQuickImageFileList(false, false, false);
            var foundDuplicateReceipt = await App.ExpensesFolder.FindQuickImageFromQuickImage(quickImageDescription, quickImageHandler);
            // With no duplicate, any non-null description counts as confirmed. When a duplicate
            // exists, the user's answer decides. A null description finds no duplicate and falls
            // through both branches, so the method returns false.
            bool duplicateReceiptConfirmed = quickImageDescription != null;
            if (foundDuplicateReceipt != null)
            {
                duplicateReceiptConfirmed = await parentPage.DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, Resx.DalrodexResources.SharedImage_MatchingReceiptAlreadyExists_Confirm, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
            }
            if (duplicateReceiptConfirmed)
            {
                var matchingExpense = App.ExpensesFolder.FindExpenseFromQuickImageDescription(quickImageDescription);
                var actionUserQuestion = string.Empty;
                bool documentIsOpenOrNavigationInprogress = false;

                // The question text names the matching expense by its amount with currency, its
                // date and its description. Each part after the amount starts on a new line only
                // when an amount string exists; for example, "EUR 12.50", then the date and the
                // description on following lines.
                if (matchingExpense != null)
                {
                    var doubleValue = DataStructure.GetDoubleFromString(matchingExpense.Amount);
                    var stringValue = matchingExpense.FormatAmountValue("AMOUNT", matchingExpense.Amount);
                    var expenseAmountCurrency = string.IsNullOrEmpty(matchingExpense.CurrencyCode) ? stringValue : (matchingExpense.CurrencyCode + " " + stringValue);
                    var nlString = string.IsNullOrEmpty(stringValue) ? string.Empty : "\n";
                    var expenseDate = nlString + DataStructure.FormatDate(matchingExpense.DocumentDate);
                    var expenseDescription = string.IsNullOrEmpty(matchingExpense.Description) ? string.Empty : nlString + matchingExpense.Description;

                    // Only a start page can report a document page on its navigation stack. For
                    // any other page this stays false.
                    documentIsOpenOrNavigationInprogress = startPage != null ? startPage.NavigationStackContainsDocumentPage() : false;

                    actionUserQuestion = matchingExpense.IsHistoryDocument ? Resx.DalrodexResources.SharedImage_HistoryDocumentExistMatchingReceipt_Confirm :
                                          string.Format(Resx.DalrodexResources.SmartScan_InsertReceiptInExpenseWithData_Confirm, expenseAmountCurrency, expenseDate, expenseDescription);
                }

                // An offer to insert the image into the expense is made only when no document page
                // is open, a match exists, and the match is not a history document. A history
                // match gets its own question in the branch below.
                bool insertInMatchingExpense = !documentIsOpenOrNavigationInprogress && matchingExpense != null && !matchingExpense.IsHistoryDocument;
                if (insertInMatchingExpense)
                {
                    insertInMatchingExpense = await parentPage.DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, actionUserQuestion, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No);
                }

                if (insertInMatchingExpense)
                {
                    // The quick image is handed over through IncomingFileHandler's static filename
                    // and path, which SetIncomingFile then reads.
                    IncomingFileHandler.IncomingFilename = quickImageDescription.QuickImageFilename;
                    IncomingFileHandler.IncomingFilepath = FileHelper.GetQuickImageFilePath(quickImageDescription.QuickImageFilename, DataStructure.DelegateForId);

                    var insertedQuickImageFile = await App.ExpensesFolder.SetIncomingFile(true);
                    if (!string.IsNullOrEmpty(insertedQuickImageFile))
                    {
                        // The inserted file becomes an "OtherAttachment" image when it is an image
                        // file, and a document otherwise.
                        if (DataStructure.IsImageFile(insertedQuickImageFile))
                            matchingExpense.SetImage(insertedQuickImageFile, "OtherAttachment");
                        else
                            matchingExpense.SetDocument(insertedQuickImageFile);
                    }

                    await parentPage.Navigation.PushAsync(new Pages.DocumentPage(matchingExpense, false, false, false, false, null)
                    {
                        IsFromIncomingFile = true,
                        AllowOverWriteWithOCRData = false,
                        IncomingFilename = Path.GetFileName(quickImageDescription.QuickImageFilename)
                    });
                    insertedOk = false; // do never delete the quickimage if not explicit confirmed by user
                }
                else if (matchingExpense != null && matchingExpense.IsHistoryDocument)
                {
                    if (await parentPage.DisplayAlert(Resx.DalrodexResources.ImageListPageTitle, actionUserQuestion, Resx.DalrodexResources.MessageConfirm_Yes, Resx.DalrodexResources.MessageConfirm_No))
                    {
                        insertedOk = true;
                    }
                    else
                    {
                        await quickImageHandler.DeleteQuickImageFile(quickImageDescription.QuickImageFilename);
                        await quickImageHandler.DeleteSavedImageInOnlineAsync(quickImageDescription);
                        insertedOk = false;
                    }
                }
                else
                {
                    insertedOk = true;
                }
            }
            else if (quickImageDescription != null)
            {
                await quickImageHandler.DeleteQuickImageFile(quickImageDescription.QuickImageFilename);
                await quickImageHandler.DeleteSavedImageInOnlineAsync(quickImageDescription);
                insertedOk = false;
            }
            return insertedOk;
        }

        /// <summary>
        /// Captures a receipt with the camera, stores it as a quick image and runs OCR and upload
        /// on it. It can also report the result to the start page and switch that page to tab 2.
        /// When the user is not logged in and no page was given, it only flags navigation to the
        /// login page.
        /// </summary>
        public async Task<Pages.QuickImageDescription> QuickCaptureImage(bool navigateToCreatePage = true, bool broadcastResult = false, Page parentPage = null)
        {
            Pages.QuickImageDescription quickImageDescription = null;

            // The two-second delay is skipped only when App.IsOnResume is set.
            if (!App.IsOnResume)
                await Task.Delay(2000);

            bool LoginIsOk = DataStructure.IsLoginToService(true);
            if (LoginIsOk)
            {
                if (!await FileHelper.CameraPermissionAllowed() && parentPage != null)
                {
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        WeakReferenceMessenger.Default.Send(new MessageContainer("Camera"), "Camera");
                    }
                    else if (DeviceInfo.Platform == DevicePlatform.iOS)
                    {
                        string msg = string.Format(Resx.DalrodexResources.Permission_NotGranted_Err, Resx.DalrodexResources.Permission_Camera);
                        await parentPage.DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, msg, Resx.DalrodexResources.Message_OK);
                    }
                }
                else
                {
                    // When a page is given, camera-roll saving is not allowed, and the app still
                    // wants to ask about it, every camera-roll setting is switched off and the
                    // settings are saved, so the question is not raised again.
                    if (!SaveToCameraRollPermission && parentPage != null && AskUserToSaveInCameraRoll)
                    {
                        DataStructure.AskToSaveImageInPhotos = false;
                        AskUserToSaveInCameraRoll = false;
                        DataStructure.SaveImageInCameraRoll = false;
                        SaveToCameraRollPermission = false;

                        DataStructure.AskToSaveImageInPhotos = false;
                        AskUserToSaveInCameraRoll = false;
                        await DataStructure.SaveDalrodexRegSettings();
                    }

                    // allowSetLastEnteredPinTime is turned off around the capture. It is turned
                    // back on only on the path where the camera returned image data.
                    DataStructure.allowSetLastEnteredPinTime = false;
                    // A GeoLocation message is sent and the current position is awaited before the
                    // camera opens, so DataStructure.GeoLocationCoordinate is fresh when it is
                    // copied after the capture.
                    WeakReferenceMessenger.Default.Send(new MessageContainer("GeoLocation"), "GeoLocation");
                    await GetCurrentGeolocation();

                    var mediaHelper = new MediaPickerControl();
                    var createDateTime = DateTime.UtcNow;
                    var imageFileName = "AppImage" + createDateTime.ToString("yyyyMMddhhmmssfff");

                    var imageData = await mediaHelper.CapturePicture(imageFileName);

                    if (imageData != null)
                    {
                        var actor = QuickImageActor(parentPage);
                        Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SavedReceipt", new Dictionary<string, string> { { "Added From", actor } });

                        await mediaHelper.SaveMediaFile(imageData, imageFileName, false, true, true);

                        var imagePath = FileHelper.GetQuickImageFilePath(imageFileName + ".jpg", DataStructure.DelegateForId);

                        var receiptDatetime = DateTime.Now;

                        DataStructure.ImageTakenGeoLocationCoordinate = DataStructure.GeoLocationCoordinate;

                        // The presence of an OCR key decides whether a scan is considered allowed.
                        // That flag drives ActivityIsRunning, but it does not stop
                        // SetOcrValuesAndSendQuickImage from running.
                        var ocrKey = await DataStructure.GetOcrKey();
                        var smartScanAllowed = !string.IsNullOrEmpty(ocrKey);

                        var quickImageDesc = new Pages.QuickImageDescription(
                            imageFileName + ".thm",     // thumbnail
                            imageFileName + ".jpg",     // image
                            ".jpg",                    // file type
                            DataStructure.ImageTakenGeoLocationCoordinate,
                            false,
                            imageFileName,
                            receiptDatetime,
                            false)
                        {
                            ActivityIsRunning = smartScanAllowed
                        };

                        var quickImageHandling = new QuickImageHandling();
                        await quickImageHandling.SaveQuickImageDataFile(quickImageDesc, false);
                        quickImageDescription = await SetOcrValuesAndSendQuickImage(quickImageDesc, imagePath, quickImageHandling, false);

                        // SetOcrValuesAndSendQuickImage always clears ActivityIsRunning, so the
                        // flag is set again here from the OCR key check.
                        quickImageDescription.ActivityIsRunning = smartScanAllowed;

                        if (broadcastResult)
                        {
                            // Putting the description on startPageMessageInfo is how the start
                            // page learns about the capture when broadcastResult is set.
                            startPageMessageInfo.QuickImageDescriptionIsCaptured = quickImageDescription;
                        }

                        if (imageData != null && imageData.Length > 0)
                        {
                            // Tab 2 is selected only when navigateToCreatePage is true.
                            if (navigateToCreatePage)
                                startPageMessageInfo.StartPageTabPageNo = 2;
                        }

                        DataStructure.allowSetLastEnteredPinTime = true;
                        ForcedPressStartup = false;
                    }
                }
            }
            else
            {
                // When the user is not logged in and no page is given, the only effect is the flag
                // that sends the start page to the login page; a null description is returned.
                if (parentPage == null)
                    startPageMessageInfo.ForceNavigateToLoginPage = true;
            }
            return quickImageDescription;
        }


        /// <summary>
        /// Compares amounts with a percentage tolerance looked up for the expense's payment type.
        /// Any exception during the lookup or parsing gives false.
        /// </summary>
        public bool ExpenseAmountMatchQuickImageAmount(Expense expense, Pages.QuickImageDescription quickImage)
        {
            try
            {
                var expenseAmountDifferenceValue = (double)(DataStructure.GetLookupAmountDifferenceForPaymentType(expense.PaymentType));
                var expenseAmountStringValue = DataStructure.GetDoubleValueFromString(expense.Amount);
                var quickImageAmount = quickImage.Amount;

                if (expenseAmountDifferenceValue > 0)
                {
                    var amountDifference = Math.Abs(expenseAmountStringValue - quickImageAmount);

                    // The expression reduces to percentage / 100 × OCR amount. With 5 percent and
                    // an OCR amount of 100 the tolerance is 5, so an expense of 104 matches and
                    // one of 106 does not.
                    double toleranceAmount = (expenseAmountDifferenceValue / 100.0 + 1) * quickImageAmount - quickImageAmount;
                    return amountDifference <= toleranceAmount;
                }
                // Without a positive percentage, only exact equality of the two doubles counts as
                // a match.
                return expenseAmountStringValue == quickImageAmount;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches when the quick image's calendar date falls between the expense date minus N days
        /// and the expense date itself, where N is the day tolerance looked up for the payment
        /// type. With N = 3, an expense dated the 10th matches images from the 7th through the
        /// 10th; an image from the 11th fails the first test.
        /// </summary>
        public bool ExpenseDateMatchQuickImageDate(Expense expense, Pages.QuickImageDescription quickImage)
        { 
            var expenseDateDifferenceValue = (double)(DataStructure.GetLookupDocumentDateDifferenceForPaymentType(expense.PaymentType));
            // The looked-up value is cut to whole days before it becomes a TimeSpan.
            var expenseDateDifference = new TimeSpan((int)expenseDateDifferenceValue, 0, 0, 0);
            var differenceFromQuickImageDate = expense.DocumentDate - expenseDateDifference;
           
            if (expense.DocumentDate >= quickImage.CreateDateTime.Date)
                 return differenceFromQuickImageDate <= quickImage.CreateDateTime.Date;

            return false;
        }

        /// <summary>
        /// An expense matches a quick image only when the image is not already selected, the
        /// currency codes are equal, and both the amount check and the date check pass. Any
        /// exception counts as no match.
        /// </summary>
        public bool ExpenseMatchQuickImageDescription(Expense expense, Pages.QuickImageDescription quickImageDesc)
        {
            try
            {
                var expenseAmount = DataStructure.GetDoubleValueFromString(expense.Amount);
                var quickImageAmount = quickImageDesc.Amount;
                return !quickImageDesc.ImageSelected && expense.CurrencyCode == quickImageDesc.Currency &&
                        ExpenseAmountMatchQuickImageAmount(expense, quickImageDesc) &&
                        ExpenseDateMatchQuickImageDate(expense, quickImageDesc);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Two descriptions count as the same receipt when they share a non-zero amount, currency,
        /// calendar day and merchant name but have different filenames. The filename test stops an
        /// image from matching its own entry in the saved list, and the zero test stops two
        /// unscanned images from matching each other.
        /// </summary>
        public bool QuickImageDescriptionMatch(Pages.QuickImageDescription quickImageDesc1, Pages.QuickImageDescription quickImageDesc2)
        {
            if (quickImageDesc1 != null && quickImageDesc2 != null)
            {
                return quickImageDesc1.Amount == quickImageDesc2.Amount &&
                        quickImageDesc1.Amount != 0.0 && quickImageDesc2.Amount != 0.0 &&
                        quickImageDesc1.Currency == quickImageDesc2.Currency  &&
                        quickImageDesc1.CreateDateTime.Date == quickImageDesc2.CreateDateTime.Date &&
                        quickImageDesc1.MerchantName == quickImageDesc2.MerchantName &&
                        quickImageDesc1.QuickImageFilename != quickImageDesc2.QuickImageFilename;
            }
            return false;
        }

        /// <summary>
        /// Searches reminderList, then sentList, then approvedList and returns the first matching
        /// expense. An expense appearing in an earlier list wins over one in a later list.
        /// </summary>
        public Expense FindExpenseFromQuickImageDescription(Pages.QuickImageDescription quickImageDesc)
        {
            if (quickImageDesc != null)
            {
                foreach (var expenseInfo in reminderList)
                {
                    if (ExpenseMatchQuickImageDescription(expenseInfo, quickImageDesc))
                    {
                        return expenseInfo;
                    }
                }
                foreach (var expenseInfo in sentList)
                {
                    if (ExpenseMatchQuickImageDescription(expenseInfo, quickImageDesc))
                    {
                        return expenseInfo;
                    }
                }
                foreach (var expenseInfo in approvedList)
                {
                    if (ExpenseMatchQuickImageDescription(expenseInfo, quickImageDesc))
                    {
                        return expenseInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a fresh quick image list before searching, so it can be called without a prepared
        /// handler.
        /// </summary>
        public async Task<Pages.QuickImageDescription> FindQuickImageFromQuickImage(Pages.QuickImageDescription quickImageDesc)
        {
            var quickImageHandler = new QuickImageHandling();
            await quickImageHandler.CreateQuickImageFileList(false, false, false);
            return await FindQuickImageFromQuickImage(quickImageDesc, quickImageHandler);
        }

        /// <summary>
        /// Searches only what is already in the handler's quickImageSelectionList, so
        /// CreateQuickImageFileList must have run on that handler first. The first match is
        /// returned, or null.
        /// </summary>
        public async Task<Pages.QuickImageDescription> FindQuickImageFromQuickImage(Pages.QuickImageDescription quickImageDesc, QuickImageHandling quickImageHandler)
        {
            if (quickImageDesc != null && quickImageHandler != null)
            {
                foreach (var quickImageDescInfo in quickImageHandler.quickImageSelectionList)
                {
                    if (QuickImageDescriptionMatch(quickImageDesc, quickImageDescInfo))
                    {
                        return quickImageDescInfo;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same expense-to-image test as FindExpenseFromQuickImageDescription, but looks
        /// the other way round, from one expense through the loaded quick images. It returns null
        /// for a null expense or handler.
        /// </summary>
        public Pages.QuickImageDescription FindQuickImageFromExpense(Expense expense, QuickImageHandling quickImageHandler)
        {
            if (expense != null && quickImageHandler != null)
            {
                foreach (var quickImageDesc in quickImageHandler.quickImageSelectionList)
                {
                    if (ExpenseMatchQuickImageDescription(expense, quickImageDesc))
                    {
                        return quickImageDesc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the XML text for a quick image's ".dat" file: a QuickImageData element holding
        /// GpsLocation, VendorName and CreateDateTime in that order. A null or empty location or
        /// vendor becomes an empty element, and the date is written in the invariant culture.
        /// </summary>
        string GenerateQuickImageData(string gpsLocation, string vendorName, DateTime createDateTime)
        {
            XElement xmlParams = new XElement("QuickImageData");

            XElement xmlGpsLocation = new XElement("GpsLocation");
            XElement xmlCreateDateTime = new XElement("CreateDateTime");
            XElement xmlVendorName = new XElement("VendorName");
            xmlGpsLocation.SetValue(string.IsNullOrEmpty(gpsLocation) ? string.Empty : gpsLocation);
            xmlVendorName.SetValue(string.IsNullOrEmpty(vendorName) ? string.Empty : vendorName);

            xmlCreateDateTime.SetValue(createDateTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

            xmlParams.Add(xmlGpsLocation);
            xmlParams.Add(xmlVendorName);
            xmlParams.Add(xmlCreateDateTime);

            return xmlParams.ToString();
        }

        /// <summary>
        /// Saves the image through MediaPickerControl, then writes the XML from
        /// GenerateQuickImageData next to it as imageFileName plus ".dat". Both files are written
        /// even for empty image data.
        /// </summary>
        public async Task SaveQuickImage(byte[] imageData, string imageFileName, string gpsLocation, string vendorName, bool showToastMessage, bool resizeImage, DateTime createDateTime)
        {
            var mediaHelper = new MediaPickerControl();
            await mediaHelper.SaveMediaFile(imageData, imageFileName, false, true, resizeImage);

            var quickImageData = GenerateQuickImageData(gpsLocation, vendorName, createDateTime);
            await FileHelper.WriteQuickImageTextAsync(
                                imageFileName + ".dat",
                                quickImageData,
                                DataStructure.DelegateForId);

            // allowSetLastEnteredPinTime is set back to true here no matter whether any data was
            // saved.
            DataStructure.allowSetLastEnteredPinTime = true;

            // The quick image list refresh, the switch to tab 2 and the optional toast all happen
            // only for non-empty image data.
            if (imageData != null && imageData.Length > 0)
            {
                expenseInfoPart.UpdateQuickImageFileList = true;
                startPageMessageInfo.StartPageTabPageNo = 2;

                if (showToastMessage)
                {
                    WeakReferenceMessenger.Default.Send(new MessageContainer(Resx.DalrodexResources.QuickExpenseImageToast_SavedSuccess_Msg), "ToastMessage");
                }
            }
        }
    }
}
