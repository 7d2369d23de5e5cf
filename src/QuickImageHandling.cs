/*
 * Keeps an in-memory list of saved images and documents (quickImageSelectionList), built from the
 * files in the quick-image store, where each main file is paired with a ".dat" sidecar that holds
 * its metadata as XML or in an older "longitude,latitude" text form. CreateQuickImageFileList
 * scans the store and reads each sidecar through ReadQuickImageDataFile. It purges entries marked
 * Deleted once the online delete reports success, then lets SyncImagesWithNoGuid upload entries
 * without a server GUID through SendSavedImageToOnlineAsync and store the returned GUID with
 * SaveQuickImageDataFile. New captures enter through CreateImage and CreateDocument, which write
 * the file and a minimal sidecar and then hand off to OCR. The isSynchronizeWithOnline flag is
 * instance state shared by every upload path, so overlapping uploads on one instance are skipped
 * rather than queued.
 */
using ZennoRa.Interface;
using ZennoRa.Pages;
using System.Xml.Linq;
using Microsoft.AppCenter.Crashes;
using ZennoRa.OCR;
using System.Globalization;
using Newtonsoft.Json;

namespace ZennoRa
{
    /// <summary>
    /// Apart from the static ReadQuickImageDataFile and HaveQuickImages, every member works against
    /// this instance's quickImageSelectionList and isSynchronizeWithOnline.
    /// </summary>
    public class QuickImageHandling
    {
        /// <summary>
        /// Each entry carries both a thumbnail name (empty for documents) and a main file name;
        /// QuickImageExistsInList and GetQuickImageData match a name against either one, ignoring
        /// case. A full rebuild clears this list and add-only mode appends to it, so any caller
        /// holding a reference sees those changes.
        /// </summary>
        public List<QuickImageDescription> quickImageSelectionList = new List<QuickImageDescription>();
        /// <summary>
        /// Guard for SendSavedImageToOnlineAsync: it is set before the upload block and reset after
        /// its try/catch. While it is true, further calls return an empty response, which
        /// SyncImagesWithNoGuid treats as no result, so the entry keeps Guid.Empty and is retried
        /// on the next sync.
        /// </summary>
        bool isSynchronizeWithOnline;
        /// <summary>
        /// The list starts empty; lookups return nothing until CreateQuickImageFileList has run.
        /// </summary>
        public QuickImageHandling()
        {
        }

        /// <summary>
        /// With onlyAddToList false the list is rebuilt from scratch. With true, existing entries
        /// stay and only files not yet listed are added, shaded LightGray so the new ones stand
        /// out. sendUnsyncedToOnline triggers an upload of GUID-less entries when connected. Any
        /// exception ends the scan silently and leaves the list as far as it got.
        /// </summary>
        public async Task CreateQuickImageFileList(bool onlyAddToList = false, bool markJustAdded=false, bool sendUnsyncedToOnline = true)
        {
            try
            {
                if (!onlyAddToList)
                {
                    // The list stays empty until the awaits below complete, so a reader during the
                    // scan sees no entries.
                    quickImageSelectionList.Clear();
                }

                // Names come from the store for the current DelegateForId.
                var allFiles = await FileHelper.GetQuickImageFilesAsync(DataStructure.DelegateForId);
                // Main files are ".thm" thumbnails for images plus document files picked by
                // extension. EndsWith here is case-sensitive, so only the exact casings listed
                // match: "a.pdf" and "a.PDF" pass, but "a.Pdf" does not.
                var thumbnailFilenames = allFiles.Where(filename => filename.EndsWith(".thm") || filename.EndsWith(".pdf") || filename.EndsWith(".PDF") || filename.EndsWith(".docx") || filename.EndsWith(".DOCX") || filename.EndsWith(".doc") || filename.EndsWith(".DOC") || filename.EndsWith(".xls") || filename.EndsWith(".XLS") || filename.EndsWith(".xlsx") || filename.EndsWith(".XLSX") || filename.EndsWith(".pptx") || filename.EndsWith(".ppt")).OrderBy(filename => filename);

                // Create a list of the quick images names.
                allFiles = await FileHelper.GetQuickImageFilesAsync(DataStructure.DelegateForId);
                // Sidecars are found later by exact file name in GetImageDataFileName, so sorting
                // does not affect which sidecar is picked.
                var dataFilenames = allFiles.Where(filename => filename.EndsWith(".dat")).OrderBy(filename => filename);

                // Each thumbnail or document yields at most one entry, and only if its ".dat"
                // sidecar exists; files without a sidecar are skipped without notice.
                foreach (var item in thumbnailFilenames)
                {
                    // Find only unknown ones
                    bool tryAddFile = !onlyAddToList || !QuickImageExistsInList(item);

                    // In a full rebuild every file is tried. In add-only mode a file already
                    // listed under its thumbnail or main name is skipped.
                    if (tryAddFile)
                    {
                        // Get the image data file name
                        var dataFilename = GetImageDataFileName(item, dataFilenames);

                        // If this data file is found add it to the quick selection list
                        if (!string.IsNullOrEmpty(dataFilename))
                        {
                            // An item counts as an image only when its listed file is a ".thm"
                            // thumbnail, in any case; a document is its own main file.
                            var ext = Path.GetExtension(item);
                            // For example "IMG_1.thm" is treated as an image and "Invoice.pdf" as
                            // a document, which changes how ReadQuickImageDataFile derives the
                            // file names.
                            bool isImageFile = !string.IsNullOrEmpty(ext) && ext.ToUpper() == ".THM";

                            // Unguarded conversions inside ReadQuickImageDataFile, such as a
                            // malformed CreateDateTime, throw out to the outer catch and stop the
                            // scan, so files after that one are not listed.
                            var imageDescription = await ReadQuickImageDataFile(dataFilename, isImageFile);

                            // If image or document is marked as deleted, delete it online and then locally
                            if (imageDescription.Deleted)
                            {
                                // Local files are removed only when the online delete returns
                                // true. When offline or without a token it returns false, so the
                                // files stay and the item is tried again on a later scan.
                                if (await DeleteSavedImageInOnlineAsync(imageDescription))
                                {
                                    // The main file name is passed, and DeleteQuickImageFile
                                    // derives the thumbnail and sidecar names from it.
                                    await DeleteQuickImageFile(imageDescription.QuickImageFilename);
                                }

                            }

                            // An item marked deleted is left out of the list whether or not the
                            // purge succeeded.
                            if (!imageDescription.Deleted)
                            {
                                // Show images that was just added with a background color
                                if (onlyAddToList)
                                imageDescription.ItemBackgroundColor = Colors.LightGray;

                                // In add-only mode the entry has already been shaded before it is
                                // appended.
                                quickImageSelectionList.Add(imageDescription);
                            }

                        }
                    }
                }
                    
                // Send images with no guid to the server 
                if (sendUnsyncedToOnline)
                {
                    // SyncImagesWithNoGuid also requires TemporarySpecialAllowSharedStorageCheck,
                    // so both conditions must hold before anything is uploaded.
                    if (DataStructure.IsConnected)
                    {
                        // This runs after the scan, so it sees every entry added in this pass.
                        await SyncImagesWithNoGuid();
                    }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Uploads each listed entry whose ImageGuid is empty, one at a time in list order, and
        /// stores the GUID the server returns in both the entry and its sidecar. An entry whose
        /// upload or GUID parse fails keeps Guid.Empty and is tried again on the next call. The
        /// method does nothing unless TemporarySpecialAllowSharedStorageCheck is true.
        /// </summary>
        public async Task SyncImagesWithNoGuid()
        {
            if (DataStructure.TemporarySpecialAllowSharedStorageCheck) 
            {
                // The loop awaits each upload before starting the next, so the
                // isSynchronizeWithOnline guard does not skip entries from this loop.
                foreach (var quickImageDesc in quickImageSelectionList)
                {
                    if (quickImageDesc.ImageGuid == Guid.Empty)
                    {
                        // Passing null sends no OCRLOG section. The response is empty when
                        // offline, when the guard is busy, when there is no token, or on error.
                        var response = await SendSavedImageToOnlineAsync(quickImageDesc, null);

                        // An empty response leaves the entry unsynced for the next call.
                        if (!string.IsNullOrEmpty(response))
                        {
                            // Returns the GUIDFilename attribute only when the response root is
                            // AppSavedImageResponseModel; otherwise it returns empty or null, and
                            // both are rejected below.
                            var guidString = GetGuidFromResponse(response);

                            if (!string.IsNullOrEmpty(guidString))
                            {
                                try
                                {
                                    // Guid.Parse throws on malformed text; the catch leaves the
                                    // entry with Guid.Empty so the next sync uploads it again.
                                    var guid = Guid.Parse(guidString);
                                    // From this point the entry counts as synced, and later
                                    // uploads of it carry this GUID in the payload.
                                    quickImageDesc.ImageGuid = guid;
                                    // Once the server has accepted the item, its running-activity
                                    // marker is cleared before the sidecar is rewritten.
                                    quickImageDesc.ActivityIsRunning = false;

                                    // Save local after the change
                                    await SaveQuickImageDataFile(quickImageDesc, false);
                                }
                                catch { }

                            }
                        }
                    }


                }
            }
        }


        /// <summary>
        /// Looks up a street address for the entry's stored geolocation when it has none. It
        /// rewrites the sidecar, and uploads the entry, only if a non-empty address came back. It
        /// does nothing while ClickLearnEnabled is on.
        /// </summary>
        async Task UpdateDetailInformations(QuickImageDescription quickImageDesc)
        {
            // Stays false when the address is already known or the lookup returns nothing, which
            // avoids a pointless write and upload.
            bool needUpdateFile = false;

            // If this image has no address string, try to find it.
            if (!quickImageDesc.HaveAddressInfo)
            {
                // Both a non-empty ImageGeoLocation and ClickLearnEnabled off are required before
                // the lookup is made.
                if (!string.IsNullOrEmpty(quickImageDesc.ImageGeoLocation) && !DataStructure.ClickLearnEnabled)
                {
                    // The geolocation string is passed to GeoStructure.GetLocationAddress as
                    // stored.
                    string address = await GeoStructure.GetLocationAddress(quickImageDesc.ImageGeoLocation);
                    if (!string.IsNullOrEmpty(address))
                    {
                        quickImageDesc.AddressLocationInfo = address;
                        needUpdateFile = true;
                    }
                }
            }


            if (needUpdateFile)
            {
                // Passing true makes SaveQuickImageDataFile also call SendSavedImageToOnlineAsync,
                // unless ClickLearnEnabled is on.
                await SaveQuickImageDataFile(quickImageDesc, true);
            }
        }


        /// <summary>
        /// Builds an indented JSON object with amount, currency, coordinates, physical address and
        /// JsonVersion "1". A zero amount becomes the literal "0"; any other amount is formatted
        /// through DataStructure.FormatDouble with the entry's NumberOfDecimals and
        /// App.AppLocalCultureInfo, so its decimal separator follows the local culture.
        /// SendSavedImageToOnlineAsync, by contrast, uses the invariant culture.
        /// </summary>
        private string CreateImageDataForOnlineJson(QuickImageDescription quickImageDescription)
        {
            // PhysicalAddress is taken from Address, and JsonVersion is fixed at "1".
            SavedImageJsonData savedImageJsonData = new SavedImageJsonData
            {
                Amount = quickImageDescription.Amount == 0? "0" : DataStructure.FormatDouble(quickImageDescription.Amount, quickImageDescription.NumberOfDecimals, true, App.AppLocalCultureInfo),
                Currency = quickImageDescription.Currency,
                Longitude = quickImageDescription.Longitude,
                Latitude = quickImageDescription.Latitude,
                PhysicalAddress = quickImageDescription.Address,
                JsonVersion = "1"

            };

            // Newtonsoft writes the properties in declaration order of SavedImageJsonData.
            return JsonConvert.SerializeObject(savedImageJsonData, Formatting.Indented);
        }


        /// <summary>
        /// Parses the server response as XML and returns the GUIDFilename attribute of the root
        /// element when the root's local name is "AppSavedImageResponseModel". It returns an empty
        /// string for a parse error or a different root, and null when the attribute is missing.
        /// </summary>
        public string GetGuidFromResponse(string responseXml)
        {
            try
            {
                // Non-XML text, such as JSON or an empty string, makes Parse throw, and the catch
                // below returns empty.
                XElement el = XElement.Parse(responseXml);
                var elName = el.Name;
                if (elName != null)
                {
                    // LocalName ignores any XML namespace, so a root declared with an xmlns still
                    // matches.
                    if (elName.LocalName == "AppSavedImageResponseModel")
                    {
                        // The explicit string conversion of a missing XAttribute yields null,
                        // which is why callers test with IsNullOrEmpty.
                        string guidString = (string)el.Attribute("GUIDFilename");
                        return guidString;
                    }
                }
                return string.Empty;
            }
            catch { return string.Empty; };
        }

        /// <summary>
        /// Builds the JSON payload {"SavedImage": {...}, optionally "OCRLOG": {...}} and posts it
        /// together with the entry's file to the AppReceiveSavedImageAndOcrLog endpoint, returning
        /// the raw response text. The result is an empty string when offline, when
        /// TemporarySpecialAllowSharedStorageCheck is false, while another upload on this instance
        /// is running, when no access token is obtained, or after an exception, which is reported
        /// to Crashes.TrackError.
        /// </summary>
        public async Task<string> SendSavedImageToOnlineAsync(QuickImageDescription quickImageDesc, Newtonsoft.Json.Linq.JObject ocrLogDataJson)
        {
            // Every path that skips or fails the request returns this empty value.
            string response = string.Empty;

            if (DataStructure.IsConnected)
            {
                // The setting is read once, so a change during the upload does not affect this
                // call.
                bool specialAllowEnabled = DataStructure.TemporarySpecialAllowSharedStorageCheck;

                // The flag is set before the first await, so a second call that starts while this
                // one is suspended sees it and returns the empty response.
                if (specialAllowEnabled && !isSynchronizeWithOnline)
                {
                    isSynchronizeWithOnline = true;

                    try
                    {
                        // Most properties are added only when they carry data, so zero numbers and
                        // empty strings are left out of the payload rather than sent as 0 or "".
                        var jsonObject = new Newtonsoft.Json.Linq.JObject();

                        // Create and fill special JSON properties
                        jsonObject["JsonVersion"] = "1";

                        if (!string.IsNullOrEmpty(quickImageDesc.Longitude))
                            jsonObject["Longitude"] = quickImageDesc.Longitude;

                        if (!string.IsNullOrEmpty(quickImageDesc.Latitude))
                            jsonObject["Latitude"] = quickImageDesc.Latitude;

                        // Date is added only when DataStructure.DateTimeDatatypeContainData
                        // accepts the value, and it is formatted "yyyy-MM-ddTHH:mm:ss" in the
                        // invariant culture without a time zone.
                        if (DataStructure.DateTimeDatatypeContainData(quickImageDesc.CreateDateTime))
                            jsonObject["Date"] = quickImageDesc.CreateDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

                        if (!string.IsNullOrEmpty(quickImageDesc.Address))
                            jsonObject["PhysicalAddress"] = quickImageDesc.Address;

                        // Extension falls back to the main file name, so for example "Invoice.pdf"
                        // gives ".pdf".
                        jsonObject["Extension"] = string.IsNullOrEmpty(quickImageDesc.FileExtension) ? Path.GetExtension(quickImageDesc.QuickImageFilename) : quickImageDesc.FileExtension;
                        // OriginalFileName is the bare stored name, not the full path that is
                        // uploaded.
                        jsonObject["OriginalFileName"] = quickImageDesc.QuickImageFilename;

                        // Invariant culture keeps a dot as decimal separator regardless of device
                        // locale; 12.5 is sent as "12.5".
                        if (quickImageDesc.Amount != 0)
                            jsonObject["Amount"] = quickImageDesc.Amount.ToString(CultureInfo.InvariantCulture);

                        if (!string.IsNullOrEmpty(quickImageDesc.Currency))
                            jsonObject["Currency"] = quickImageDesc.Currency;

                        if (!string.IsNullOrEmpty(quickImageDesc.Country))
                            jsonObject["Country"] = quickImageDesc.Country;

                        if (!string.IsNullOrEmpty(quickImageDesc.MerchantName))
                            jsonObject["Merchant"] = quickImageDesc.MerchantName;

                        if (!string.IsNullOrEmpty(quickImageDesc.CreditCardId))
                            jsonObject["CreditCardId"] = quickImageDesc.CreditCardId;

                        // DistanceKm, FuelLitre and ElectricityKwh follow the same rule: sent
                        // invariantly and only when non-zero.
                        if (quickImageDesc.DistanceKm != 0)
                            jsonObject["DistanceKm"] = quickImageDesc.DistanceKm.ToString(CultureInfo.InvariantCulture);

                        if (quickImageDesc.FuelLitre != 0)
                            jsonObject["FuelLitre"] = quickImageDesc.FuelLitre.ToString(CultureInfo.InvariantCulture);

                        if (quickImageDesc.ElectricityKwh != 0)
                            jsonObject["ElectricityKwh"] = quickImageDesc.ElectricityKwh.ToString(CultureInfo.InvariantCulture);

                        // Several payload keys differ from the property names: OcrDocumentType is
                        // sent as "OCRAttachmentType", OcrVatNumber as "VatNumber_OCR" and
                        // OcrInvoiceNumber as "InvoiceNo".
                        if (!string.IsNullOrEmpty(quickImageDesc.OcrDocumentType))
                            jsonObject["OCRAttachmentType"] = quickImageDesc.OcrDocumentType;

                        if (!string.IsNullOrEmpty(quickImageDesc.OcrVatNumber))
                            jsonObject["VatNumber_OCR"] = quickImageDesc.OcrVatNumber;

                        if (!string.IsNullOrEmpty(quickImageDesc.MerchantLegalName))
                            jsonObject["MerchantLegalName"] = quickImageDesc.MerchantLegalName;

                        if (!string.IsNullOrEmpty(quickImageDesc.OcrInvoiceNumber))
                            jsonObject["InvoiceNo"] = quickImageDesc.OcrInvoiceNumber;

                        // Unlike the other fields, arrival and departure are written
                        // unconditionally. An entry read with no stored value carries
                        // DateTime.MaxValue from ReadQuickImageDataFile and is sent in that
                        // formatted form.
                        try
                        {
                            jsonObject["DateOfArrival"] = quickImageDesc.ArrivalDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                            jsonObject["DateOfDeparture"] = quickImageDesc.DepartureDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

                        }
                        catch { }


                        // The server GUID is included only for entries already uploaded, so the
                        // first upload of an item carries none and later uploads carry the stored
                        // id.
                        if (quickImageDesc.ImageGuid != Guid.Empty)
                            jsonObject["GUID"] = quickImageDesc.ImageGuid.ToString();


                        // VAT lines are sent as an array of objects with Amount, AmountInclVat,
                        // AmountExclVat, Percentage and Code, taken as the stored strings without
                        // conversion; the property is omitted when the list is null or empty.
                        if (quickImageDesc.VatLines != null && quickImageDesc.VatLines.Any())
                        {
                            var vatLinesJsonArray = new Newtonsoft.Json.Linq.JArray();

                            // Array order follows the VatLines list order.
                            foreach (var vatLine in quickImageDesc.VatLines)
                            {
                                var vatLineObject = new Newtonsoft.Json.Linq.JObject
                                {
                                    new Newtonsoft.Json.Linq.JProperty("Amount", vatLine.VatAmount),
                                    new Newtonsoft.Json.Linq.JProperty("AmountInclVat", vatLine.AmountInclVat),
                                    new Newtonsoft.Json.Linq.JProperty("AmountExclVat", vatLine.AmountExclVat),
                                    new Newtonsoft.Json.Linq.JProperty("Percentage", vatLine.Percentage),
                                    new Newtonsoft.Json.Linq.JProperty("Code", vatLine.Code)
                                };

                                vatLinesJsonArray.Add(vatLineObject);
                            }


                            // The array is added after all other properties, so it appears last
                            // inside SavedImage.
                            var vatLinesProperty = new Newtonsoft.Json.Linq.JProperty("VatLines", vatLinesJsonArray);
                            // Add the enclosing object
                            jsonObject.Add(vatLinesProperty);
                        }



                        // The fields are nested under a single "SavedImage" property.
                        Newtonsoft.Json.Linq.JObject savedImageObject = new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("SavedImage", jsonObject));

                        // A null ocrLogDataJson means the payload carries SavedImage only.
                        if (ocrLogDataJson != null)
                        {
                            // OCRLOG is placed as a sibling directly after SavedImage, not inside
                            // it.
                            savedImageObject.Property("SavedImage").AddAfterSelf(new Newtonsoft.Json.Linq.JProperty("OCRLOG", ocrLogDataJson));
                        }

                        // Indented formatting is used for the text that is sent.
                        var imageDataJsonString = JsonConvert.SerializeObject(savedImageObject, Formatting.Indented,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                        // Without a token no request is made and the empty response is returned.
                        string requestToken = await DataStructure.GetAccessToken();

                        if (!string.IsNullOrEmpty(requestToken))
                        {
                            // The ocrProviderId parameter is always present in the query; with no
                            // provider id it ends as "&ocrProviderId=", otherwise for example
                            // "&ocrProviderId=abc".
                            string ocrProviderIdParameter = string.IsNullOrEmpty(quickImageDesc.OcrProviderId) ? "&ocrProviderId=" : "&ocrProviderId=" + quickImageDesc.OcrProviderId;

                            // The full path is resolved in the current DelegateForId store, and
                            // that file is sent alongside the JSON.
                            string imageFilename = FileHelper.GetQuickImageFilePath(quickImageDesc.QuickImageFilename, DataStructure.DelegateForId); 

                            // The URI is built from the online base URL, API version, company
                            // GUID, the endpoint path and the session user GUID, followed by the
                            // provider parameter.
                            string requestUri = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + 
                                "/App/AppReceiveSavedImageAndOcrLog?userGUID=" + DataStructure.SessionUserGuid + ocrProviderIdParameter;

                            // The raw response text is returned to the caller unchanged; parsing
                            // it is left to GetGuidFromResponse.
                            response = await WebServiceHelper.WebSendSavedImageAsync(imageDataJsonString, imageFilename, requestUri, requestToken, false);

                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The error is tagged with its area and the entry's OcrProviderId;
                        // response stays empty, so callers see a failed upload.
                        Crashes.TrackError(ex, new Dictionary<string, string>
                        {
                            { "Area", "Create Saved Image document" },
                            { "OcrProviderId", quickImageDesc.OcrProviderId },
                        });
                    }

                    // This reset sits after the try/catch, so a failed upload also releases the
                    // guard for the next call.
                    isSynchronizeWithOnline = false;
                }
            }
            // When the outer conditions fail, this returns the initial empty string without
            // touching the guard.
            return response;
        }

        /// <summary>
        /// Returns true only when the response is XML whose root local name is "HttpStatusCode" and
        /// whose text is "OK" in any case. For example
        /// "&lt;HttpStatusCode&gt;ok&lt;/HttpStatusCode&gt;" gives true, while
        /// "&lt;HttpStatusCode&gt;NotFound&lt;/HttpStatusCode&gt;" or non-XML text gives false.
        /// </summary>
        private bool DeleteSavedImageOk(string responseXml)
        {
            try
            {
                XElement el = XElement.Parse(responseXml);
                var elName = el.Name;
                if (elName != null)
                {
                    if (elName.LocalName == "HttpStatusCode")
                    {
                        // ToUpper makes the comparison case-insensitive, so "Ok" is accepted too.
                        if (el.Value.ToUpper() == "OK")
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch { return false; }
        }


        /// <summary>
        /// A true result tells callers the local files may be removed. It is false when offline,
        /// without a token, when the server does not answer OK, or on any exception. It is true
        /// without any request when the entry has no GUID, having never been uploaded, or no
        /// extension can be found.
        /// </summary>
        public async Task<bool> DeleteSavedImageInOnlineAsync(QuickImageDescription quickImageDesc)
        {
            // Every path that skips the request, apart from the no-GUID case, returns this false.
            bool deleteOk = false;

            try
            {
                if (DataStructure.IsConnected)
                {
                    string requestToken = await DataStructure.GetAccessToken();

                    if (!string.IsNullOrEmpty(requestToken))
                    {
                        // The extension comes from FileExtension, falling back to the main file
                        // name, the same rule SendSavedImageToOnlineAsync uses.
                        var ext = string.IsNullOrEmpty(quickImageDesc.FileExtension) ? Path.GetExtension(quickImageDesc.QuickImageFilename) : quickImageDesc.FileExtension;

                        // Both the picture GUID and an extension are needed to address the server
                        // copy.
                        if (quickImageDesc.ImageGuid != Guid.Empty && !string.IsNullOrEmpty(ext))
                        {
                            // The request targets DeleteAppUserPicture with the picture GUID and
                            // extension in the query, for example "&extension=.jpg".
                            string uri = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + 
                                "/App/DeleteAppUserPicture?userGUID=" + DataStructure.SessionUserGuid + "&pictureguid=" + quickImageDesc.ImageGuid.ToString() + "&extension=" + ext;
                            // The response text is judged only by DeleteSavedImageOk.
                            string response = await WebServiceHelper.WebDeleteSavedImageAsync(uri, requestToken);

                            deleteOk = DeleteSavedImageOk(response);

                        }
                        else
                        {
                            // There is nothing online to remove, so the caller may delete the
                            // local files straight away.
                            deleteOk = true;
                        }
                    }
                }

            }
            catch { }

            return deleteOk;

        }


        /// <summary>
        /// Reads a sidecar and builds a QuickImageDescription. It tries XML first and falls back to
        /// the old "longitude,latitude" text when parsing fails. Missing values default to empty
        /// strings, "0" for flags, DateTime.MaxValue for dates, 0 for numbers and 2 decimals. The
        /// dates and the Amount, DistanceKm, FuelLitre and ElectricityKwh conversions are not
        /// guarded and throw to the caller on bad text; the GUID, OCR time and confidence values
        /// are guarded.
        /// </summary>
        public static async Task<QuickImageDescription> ReadQuickImageDataFile(string datFilename, bool isImageFile)
        {
            // The text is read from the current DelegateForId store.
            var savedFileText = await FileHelper.ReadQuickImageTextAsync(datFilename, DataStructure.DelegateForId);

            // New file format
            bool useXmlFormat = false;

            // The element holders stay null when XML parsing fails, so every field below falls
            // back to its default.
            XElement GpsLocationElement = null;
            XElement CreateDateTimeElement = null;
            XElement VendorNameElement = null;
            XElement AddressElement = null;
            XElement AmountElement = null;
            XElement CurrencyElement = null;
            XElement GUIDElement = null;
            XElement DeletedElement = null;
            XElement CountryElement = null;

            XElement OcrProcessTimeElement = null;
            XElement VatNumberElement = null;
            XElement OcrRequestIdElement = null;
            XElement OcrGuidElement = null;
            XElement AmountConfidenceElement = null;
            XElement CurrencyConfidenceElement = null;
            XElement DateConfidenceElement = null;
            XElement MerchantConfidenceElement = null;
            XElement CountryConfidenceElement = null;
            XElement FileExtensionElement = null;
            XElement CreditCardIdElement = null;
            XElement DistanceKmElement = null;
            XElement FuelLitreElement = null;
            XElement ElectricityKwhElement = null;
            XElement DateOfArrivalElement = null;
            XElement DateOfDepartureElement = null;
            XElement VatLinesElement = null;
            XElement ActivityIsRunningElement = null;
            XElement DistanceIsFromDalrodexElement = null;
            XElement MerchantLegalNameElement = null;
            XElement InvoiceNoElement = null;
            XElement OcrAttachmentTypeElement = null;


            try
            {
                // Old-format text is not XML, so Parse throws here and useXmlFormat stays false.
                XElement savedFileTextDoc = XElement.Parse(savedFileText);

                // Element returns the first direct child with that exact, case-sensitive name, or
                // null when it is missing, so an older sidecar lacking newer elements still loads.
                GpsLocationElement = savedFileTextDoc.Element("GpsLocation");
                CreateDateTimeElement = savedFileTextDoc.Element("CreateDateTime");
                VendorNameElement = savedFileTextDoc.Element("VendorName");
                AddressElement = savedFileTextDoc.Element("Address");
                AmountElement = savedFileTextDoc.Element("Amount");
                CurrencyElement = savedFileTextDoc.Element("Currency");
                GUIDElement = savedFileTextDoc.Element("GUID");
                DeletedElement = savedFileTextDoc.Element("Deleted");
                CountryElement = savedFileTextDoc.Element("Country");

                OcrProcessTimeElement = savedFileTextDoc.Element("OcrProcessTime");
                // The VAT number is read from the element named "Cvr", the same name
                // SaveQuickImageDataFile writes.
                VatNumberElement = savedFileTextDoc.Element("Cvr");
                // The OcrRequestId element feeds the OcrProviderId property further down.
                OcrRequestIdElement = savedFileTextDoc.Element("OcrRequestId");
                OcrGuidElement = savedFileTextDoc.Element("OcrGuid");
                AmountConfidenceElement = savedFileTextDoc.Element("AmountConfidence");
                CurrencyConfidenceElement = savedFileTextDoc.Element("CurrencyConfidence");
                DateConfidenceElement = savedFileTextDoc.Element("DateConfidence");
                MerchantConfidenceElement = savedFileTextDoc.Element("MerchantConfidence");
                CountryConfidenceElement = savedFileTextDoc.Element("CountryConfidence");
                FileExtensionElement = savedFileTextDoc.Element("FileExtension");
                CreditCardIdElement = savedFileTextDoc.Element("CreditCardId");
                DistanceKmElement = savedFileTextDoc.Element("DistanceKm");
                FuelLitreElement = savedFileTextDoc.Element("FuelLitre");
                ElectricityKwhElement = savedFileTextDoc.Element("ElectricityKwh");
                DateOfArrivalElement = savedFileTextDoc.Element("DateOfArrival");
                DateOfDepartureElement = savedFileTextDoc.Element("DateOfDeparture");
                VatLinesElement = savedFileTextDoc.Element("VatLines");
                ActivityIsRunningElement = savedFileTextDoc.Element("ActivityIsRunning");
                DistanceIsFromDalrodexElement = savedFileTextDoc.Element("DistanceIsFromDalrodex");
                MerchantLegalNameElement = savedFileTextDoc.Element("MerchantLegalName");
                InvoiceNoElement = savedFileTextDoc.Element("InvoiceNo");
                OcrAttachmentTypeElement = savedFileTextDoc.Element("OCRAttachmentType");
                
                // Element lookups do not throw, so any well-formed XML counts as the new format
                // regardless of its root name.
                useXmlFormat = true;
            }
            catch (System.Exception)
            {
            }


            // It stays empty unless the old text holds exactly two non-zero numbers.
            string oldFormatGpsLocation = string.Empty;

            // Old format
            if (!useXmlFormat)
            {
                try
                {
                    if (!useXmlFormat)
                    {
                        // For example "12.5,55.6" splits into two parts that are parsed
                        // invariantly; a non-numeric part throws, the catch swallows it, and no
                        // location is set.
                        string[] items = savedFileText.Split(new[] { ',' });
                        if (items != null)
                        {
                            // Text with more or fewer than two comma-separated parts is ignored.
                            if (items.Length == 2)
                            {
                                double longitude = Convert.ToDouble(items[0], CultureInfo.InvariantCulture);
                                double latitude = Convert.ToDouble(items[1], CultureInfo.InvariantCulture);

                                // If either coordinate is exactly zero, the text is dropped, so
                                // "0,55.6" gives no location.
                                if (longitude != 0 && latitude != 0)
                                {
                                    // The original text is kept unchanged as the location string,
                                    // not reformatted from the parsed numbers.
                                    oldFormatGpsLocation = savedFileText;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }


            // An XML GpsLocation element wins; only without one is the old-format text used.
            string gpsLocation = (GpsLocationElement != null) ? GpsLocationElement.Value : oldFormatGpsLocation;
            string createDateTime = (CreateDateTimeElement != null) ? CreateDateTimeElement.Value : string.Empty;
            string vendorName = (VendorNameElement != null) ? VendorNameElement.Value : string.Empty;
            string address = (AddressElement != null) ? AddressElement.Value : string.Empty;
            string amount = (AmountElement != null) ? AmountElement.Value : string.Empty;
            string currency = (CurrencyElement != null) ? CurrencyElement.Value : string.Empty;
            string guidString = (GUIDElement != null) ? GUIDElement.Value : string.Empty;
            // With no Deleted element the entry reads as not deleted.
            string deletedString = (DeletedElement != null) ? DeletedElement.Value : "0";
            string country = (CountryElement != null) ? CountryElement.Value : string.Empty;

            string CreditCardId = (CreditCardIdElement != null) ? CreditCardIdElement.Value : string.Empty;
            string DistanceKm = (DistanceKmElement != null) ? DistanceKmElement.Value : string.Empty;
            string FuelLitre = (FuelLitreElement != null) ? FuelLitreElement.Value : string.Empty;
            string ElectricityKwh = (ElectricityKwhElement != null) ? ElectricityKwhElement.Value : string.Empty;

            string ocrProcessTime = (OcrProcessTimeElement != null) ? OcrProcessTimeElement.Value : string.Empty;
            string vatNumber = (VatNumberElement != null) ? VatNumberElement.Value : string.Empty;
            string ocrRequestId = (OcrRequestIdElement != null) ? OcrRequestIdElement.Value : string.Empty;
            string ocrGuidString = (OcrGuidElement != null) ? OcrGuidElement.Value : string.Empty;
            string amountConfidence = (AmountConfidenceElement != null) ? AmountConfidenceElement.Value : string.Empty;
            string currencyConfidence = (CurrencyConfidenceElement != null) ? CurrencyConfidenceElement.Value : string.Empty;
            string dateConfidence = (DateConfidenceElement != null) ? DateConfidenceElement.Value : string.Empty;
            string merchantConfidence = (MerchantConfidenceElement != null) ? MerchantConfidenceElement.Value : string.Empty;
            string countryConfidence = (CountryConfidenceElement != null) ? CountryConfidenceElement.Value : string.Empty;
            string dateOfArrival = (DateOfArrivalElement != null) ? DateOfArrivalElement.Value : string.Empty;
            string dateOfDeparture = (DateOfDepartureElement != null) ? DateOfDepartureElement.Value : string.Empty;
            // A stored running flag counts only while connected; offline it reads as "0", so no
            // entry loads as running.
            string activityIsRunningString = (ActivityIsRunningElement != null) && DataStructure.IsConnected ? ActivityIsRunningElement.Value : "0";
            string distanceIsFromDalrodexString = (DistanceIsFromDalrodexElement != null) ? DistanceIsFromDalrodexElement.Value : "0";
            string merchantLegalName = (MerchantLegalNameElement != null) ? MerchantLegalNameElement.Value : string.Empty;
            string invoiceNo = (InvoiceNoElement != null) ? InvoiceNoElement.Value : string.Empty;

            string ocrAttachmentType = (OcrAttachmentTypeElement != null) ? OcrAttachmentTypeElement.Value : string.Empty;


            // DateTime.MaxValue marks a date that was not stored, and it is what
            // SendSavedImageToOnlineAsync later sends for arrival and departure.
            DateTime dateTime = DateTime.MaxValue;
            DateTime arrivalDateTime = DateTime.MaxValue;
            DateTime departureDateTime = DateTime.MaxValue;
            double amountDouble = 0;
            double distanceKmDouble = 0;
            double fuelLitreDouble = 0;
            double electricityKwhDouble = 0;
            // Two decimals is the default when no Amount text exists to count from.
            int numberOfDecimals = 2;

            Guid guid = Guid.Empty;

            // Flags are true only for exactly "1"; text such as "true" or "01" reads as false.
            bool deleted = (deletedString == "1");
            bool activityIsRunning = (activityIsRunningString == "1");
            bool distanceIsFromDalrodex = (distanceIsFromDalrodexString == "1");

            // Invariant-culture parsing matches how the sidecars are written; unparseable text
            // throws out of this method.
            if (!string.IsNullOrEmpty(createDateTime))
            dateTime = Convert.ToDateTime(createDateTime, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(dateOfArrival))
                arrivalDateTime = Convert.ToDateTime(dateOfArrival, CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(dateOfDeparture))
                departureDateTime = Convert.ToDateTime(dateOfDeparture, CultureInfo.InvariantCulture);

            // NumberOfDecimals is taken from the stored text through
            // DataStructure.GetNumberOfDecimals, so the amount can later be formatted with the
            // same precision it was stored with.
            if (!string.IsNullOrEmpty(amount))
            {
                 amountDouble = Convert.ToDouble(amount, CultureInfo.InvariantCulture);
                 numberOfDecimals = DataStructure.GetNumberOfDecimals(amount);
            }

            // DistanceKm, FuelLitre and ElectricityKwh stay 0 when absent and throw on non-numeric
            // text.
            if (!string.IsNullOrEmpty(DistanceKm))
            {
                distanceKmDouble = Convert.ToDouble(DistanceKm, CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrEmpty(FuelLitre))
            {
                fuelLitreDouble = Convert.ToDouble(FuelLitre, CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrEmpty(ElectricityKwh))
            {
                electricityKwhDouble = Convert.ToDouble(ElectricityKwh, CultureInfo.InvariantCulture);
            }


            // VatLines is never null; it is empty when the element is missing or has no "Line"
            // children.
            List<VatDataDescription> vatDescriptions = new List<VatDataDescription>();
            if (VatLinesElement != null)
            {
                var vatLines = VatLinesElement.Elements("Line");

                if (vatLines != null)
                {
                    foreach (var item in vatLines)
                    {
                        // Each attribute is read as a string with an empty default, so a line
                        // missing an attribute still loads.
                        var attAmount = DataStructure.ReadRegAttributeString(item, "Amount", string.Empty);
                        var attAmountInclVat = DataStructure.ReadRegAttributeString(item, "AmountInclVat", string.Empty);
                        var attAmountExclVat = DataStructure.ReadRegAttributeString(item, "AmountExclVat", string.Empty);
                        var attPercentage = DataStructure.ReadRegAttributeString(item, "Percentage", string.Empty);
                        var attCode = DataStructure.ReadRegAttributeString(item, "Code", string.Empty);

                        vatDescriptions.Add(new VatDataDescription
                        {
                            VatAmount = attAmount,
                            AmountInclVat = attAmountInclVat,
                            AmountExclVat = attAmountExclVat,
                            Percentage = attPercentage,
                            Code = attCode
                        });
                    }
                }
            }

            // A malformed GUID is caught and leaves Guid.Empty, so the entry counts as unsynced
            // and SyncImagesWithNoGuid uploads it again.
            if (!string.IsNullOrEmpty(guidString))
            {
                try
                {
                    guid = Guid.Parse(guidString);
                }
                catch { }
            }


            // The names come from the sidecar name. "IMG_1.dat" gives imageFilename "IMG_1" and an
            // empty ext; "Invoice.pdf.dat" gives "Invoice.pdf" and ".pdf".
            string imageFilename = Path.GetFileNameWithoutExtension(datFilename);
            string ext = Path.GetExtension(imageFilename);
            // Only images get a thumbnail, for example "IMG_1.thm"; documents get an empty
            // thumbnail name.
            string thumbnailFilename = isImageFile ? imageFilename + ".thm" : string.Empty;

            // A stored FileExtension wins; otherwise images default to ".jpg" and documents keep
            // their own extension.
            string fileExt = FileExtensionElement != null ? FileExtensionElement.Value : isImageFile ? ".jpg" : ext;
            // Images therefore become, for example, "IMG_1.jpg", while a document's main name is
            // the sidecar name without ".dat".
            string quickImageFilename = isImageFile ? imageFilename + fileExt : imageFilename;
            
            

            // Values that need guarded parsing, or are set only when present, are assigned after
            // construction below.
            var imageDescription = new QuickImageDescription(thumbnailFilename, quickImageFilename, fileExt, gpsLocation, false, imageFilename, dateTime, false)
            {
                Currency = currency,
                Amount = amountDouble,
                NumberOfDecimals = numberOfDecimals,
                ImageGuid = guid,
                Deleted = deleted,
                Country = country,
                ActivityIsRunning = activityIsRunning,
                DistanceIsFromDalrodex = distanceIsFromDalrodex,
                OcrVatNumber = vatNumber,
                OcrProviderId = ocrRequestId,
                VatLines = vatDescriptions,
                CreditCardId = CreditCardId,
                DistanceKm = distanceKmDouble,
                FuelLitre = fuelLitreDouble,
                ElectricityKwh = electricityKwhDouble,
                ArrivalDateTime = arrivalDateTime,
                DepartureDateTime = departureDateTime,
                MerchantLegalName = merchantLegalName,
                OcrInvoiceNumber = invoiceNo,
                OcrDocumentType = ocrAttachmentType,

            };

            // Each OCR value is parsed separately, so a bad one leaves just that property at its
            // default without failing the whole read.
            if (!string.IsNullOrEmpty(ocrProcessTime))
            {
                try
                {
                    int time = Convert.ToInt32(ocrProcessTime, CultureInfo.InvariantCulture);
                    imageDescription.OcrProcessTime = time;
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(amountConfidence))
            {
                try
                {
                    imageDescription.AmountConfidenceValue = Convert.ToInt32(amountConfidence, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(currencyConfidence))
            {
                try
                {
                    imageDescription.CurrencyConfidenceValue = Convert.ToInt32(currencyConfidence, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(dateConfidence))
            {
                try
                {
                    imageDescription.DateConfidenceValue = Convert.ToInt32(dateConfidence, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(merchantConfidence))
            {
                try
                {
                    imageDescription.MerchantConfidenceValue = Convert.ToInt32(merchantConfidence, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(countryConfidence))
            {
                try
                {
                    imageDescription.CountryConfidenceValue = Convert.ToInt32(countryConfidence, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            // TryParse cannot throw, so a malformed OcrGuid is simply ignored.
            if (!string.IsNullOrEmpty(ocrGuidString) && Guid.TryParse(ocrGuidString, out Guid guidResult))
            {
                imageDescription.OcrGuid = guidResult;
            }

            // An empty stored address leaves AddressLocationInfo as the constructor set it.
            if (!string.IsNullOrEmpty(address))
            {
                imageDescription.AddressLocationInfo = address;
            }

            // Similarly, an empty VendorName leaves MerchantName untouched.
            if (!string.IsNullOrEmpty(vendorName))
            {
                imageDescription.MerchantName = vendorName;
            }


            return imageDescription;
        }

        /// <summary>
        /// Serializes every field into a "QuickImageData" XML document using the element names
        /// ReadQuickImageDataFile looks for, and overwrites the entry's sidecar with it. It then
        /// optionally uploads the entry. Any exception is swallowed, so a failed write leaves the
        /// previous sidecar in place and skips the upload.
        /// </summary>
        public async Task SaveQuickImageDataFile(QuickImageDescription quickImageDescription, bool updateOnline = false)
        {

            try
            {
                XElement rootElement = new XElement("QuickImageData");

                XElement GpsLocationElement = new XElement("GpsLocation");
                XElement CreateDateTimeElement = new XElement("CreateDateTime");
                XElement VendorNameElement = new XElement("VendorName");
                XElement AddressElement = new XElement("Address");
                XElement AmountElement = new XElement("Amount");
                XElement CurrencyElement = new XElement("Currency");
                XElement GUIDElement = new XElement("GUID");
                XElement DeletedElement = new XElement("Deleted");
                XElement CountryElement = new XElement("Country");
                XElement OcrProcessTimeElement = new XElement("OcrProcessTime");
                XElement VatNumberElement = new XElement("Cvr");
                XElement OcrRequestIdElement = new XElement("OcrRequestId");
                XElement OcrGuidElement = new XElement("OcrGuid");
                XElement AmountConfidenceElement = new XElement("AmountConfidence");
                XElement CurrencyConfidenceElement = new XElement("CurrencyConfidence");
                XElement DateConfidenceElement = new XElement("DateConfidence");
                XElement MerchantConfidenceElement = new XElement("MerchantConfidence");
                XElement CountryConfidenceElement = new XElement("CountryConfidence");
                XElement ActivityIsRunningElement = new XElement("ActivityIsRunning");
                XElement FileExtensionElement = new XElement("FileExtension");
                XElement CreditCardIdElement = new XElement("CreditCardId");
                XElement VatLinesElement = new XElement("VatLines");
                XElement DistanceKmElement = new XElement("DistanceKm");
                XElement DistanceIsFromDalrodexElement = new XElement("DistanceIsFromDalrodex");
                XElement FuelLitreElement = new XElement("FuelLitre");
                XElement ElectricityKwhElement = new XElement("ElectricityKwh");
                XElement DateOfArrivalElement = new XElement("DateOfArrival");
                XElement DateOfDepartureElement = new XElement("DateOfDeparture");
                XElement MerchantLegalNameElement = new XElement("MerchantLegalName");
                XElement InvoiceNoElement = new XElement("InvoiceNo");
                XElement OCRAttachmentTypeElement = new XElement("OCRAttachmentType");


                // Dates and numbers are requested as invariant-culture text, which matches the
                // invariant parsing in ReadQuickImageDataFile, so values read back the same way on
                // any device locale.
                string gpsLocation = quickImageDescription.GetGpsLocation();
                string vendorName = quickImageDescription.GetVendorName();
                string createDateTime = quickImageDescription.GetDateTimeString("CreateDateTime", CultureInfo.InvariantCulture);
                string dateOfArrival = quickImageDescription.GetDateTimeString("ArrivalDateTime", CultureInfo.InvariantCulture);
                string dateOfDeparture = quickImageDescription.GetDateTimeString("DepartureDateTime", CultureInfo.InvariantCulture);
                string address = quickImageDescription.GetImageAddress();
                string amount = quickImageDescription.GetDoubleFormat("Amount", CultureInfo.InvariantCulture);
                string distanceKm = quickImageDescription.GetDoubleFormat("DistanceKm", CultureInfo.InvariantCulture);
                bool distanceIsFromDalrodex = quickImageDescription.DistanceIsFromDalrodex;
                string fuelLitre = quickImageDescription.GetDoubleFormat("FuelLitre", CultureInfo.InvariantCulture);
                string electricityKwh = quickImageDescription.GetDoubleFormat("ElectricityKwh", CultureInfo.InvariantCulture);
                string currency = quickImageDescription.GetCurrency();
                string country = quickImageDescription.Country;
                Guid imageGuid = quickImageDescription.ImageGuid;
                bool deleted = quickImageDescription.Deleted;
                int ocrProcessTime = quickImageDescription.OcrProcessTime;
                string ocrVatNumber = quickImageDescription.OcrVatNumber;
                string ocrProviderId = quickImageDescription.OcrProviderId;
                Guid ocrGuidString = quickImageDescription.OcrGuid;
                int amountConfidenceValue = quickImageDescription.AmountConfidenceValue;
                int currencyConfidenceValue = quickImageDescription.CurrencyConfidenceValue;
                int dateConfidenceValue = quickImageDescription.DateConfidenceValue;
                int merchantConfidenceValue = quickImageDescription.MerchantConfidenceValue;
                int countryConfidenceValue = quickImageDescription.CountryConfidenceValue;
                bool activityIsRunning = quickImageDescription.ActivityIsRunning;
                string fileExt = quickImageDescription.FileExtension;
                string creditCardId = quickImageDescription.CreditCardId;
                string merchantLegalName = quickImageDescription.MerchantLegalName;
                string invoiceNo = quickImageDescription.OcrInvoiceNumber;
                string ocrAttachmentType = quickImageDescription.OcrDocumentType;


                // Set element values
                GpsLocationElement.SetValue(string.IsNullOrEmpty(gpsLocation) ? string.Empty : gpsLocation);
                VendorNameElement.SetValue(string.IsNullOrEmpty(vendorName) ? string.Empty : vendorName);
                // Empty values are written as empty elements rather than omitted; the reader then
                // sees empty text and keeps its defaults.
                CreateDateTimeElement.SetValue(string.IsNullOrEmpty(createDateTime) ? string.Empty : createDateTime);
                DateOfArrivalElement.SetValue(string.IsNullOrEmpty(dateOfArrival) ? string.Empty : dateOfArrival);
                DateOfDepartureElement.SetValue(string.IsNullOrEmpty(dateOfDeparture) ? string.Empty : dateOfDeparture);          
                AddressElement.SetValue(string.IsNullOrEmpty(address) ? string.Empty : address);
                AmountElement.SetValue(string.IsNullOrEmpty(amount) ? string.Empty : amount);
                CurrencyElement.SetValue(string.IsNullOrEmpty(currency) ? string.Empty : currency);
                CountryElement.SetValue(string.IsNullOrEmpty(country) ? string.Empty : country);
                // The GUID is always written, and an unsynced entry writes Guid.Empty, which reads
                // back as Empty and keeps it unsynced.
                GUIDElement.SetValue(imageGuid);
                // Flags are written as "1" or "0", the only forms the reader maps to true and
                // false.
                DeletedElement.SetValue(deleted ? "1" : "0");
                OcrProcessTimeElement.SetValue(ocrProcessTime);
                VatNumberElement.SetValue(string.IsNullOrEmpty(ocrVatNumber) ? string.Empty : ocrVatNumber);
                OcrRequestIdElement.SetValue(string.IsNullOrEmpty(ocrProviderId) ? string.Empty : ocrProviderId);
                OcrGuidElement.SetValue(ocrGuidString);
                AmountConfidenceElement.SetValue(amountConfidenceValue);
                CurrencyConfidenceElement.SetValue(currencyConfidenceValue);
                CountryConfidenceElement.SetValue(countryConfidenceValue);
                DateConfidenceElement.SetValue(dateConfidenceValue);
                MerchantConfidenceElement.SetValue(merchantConfidenceValue);
                ActivityIsRunningElement.SetValue(activityIsRunning ? "1" : "0");
                // An empty extension is saved as ".jpg".
                FileExtensionElement.SetValue(string.IsNullOrEmpty(fileExt) ? ".jpg" : fileExt);
                CreditCardIdElement.SetValue(string.IsNullOrEmpty(creditCardId) ? string.Empty : creditCardId);
                DistanceKmElement.SetValue(string.IsNullOrEmpty(distanceKm) ? string.Empty : distanceKm);
                DistanceIsFromDalrodexElement.SetValue(distanceIsFromDalrodex ? "1" : "0");
                FuelLitreElement.SetValue(string.IsNullOrEmpty(fuelLitre) ? string.Empty : fuelLitre);
                ElectricityKwhElement.SetValue(string.IsNullOrEmpty(electricityKwh) ? string.Empty : electricityKwh);
                MerchantLegalNameElement.SetValue(string.IsNullOrEmpty(merchantLegalName) ? string.Empty : merchantLegalName);
                InvoiceNoElement.SetValue(string.IsNullOrEmpty(invoiceNo) ? string.Empty : invoiceNo);
                OCRAttachmentTypeElement.SetValue(string.IsNullOrEmpty(ocrAttachmentType) ? string.Empty : ocrAttachmentType);


                // The VatLines element is always written, empty when there are no lines, which the
                // reader turns into an empty list.
                if (quickImageDescription.VatLines != null && quickImageDescription.VatLines.Any())
                {
                    foreach (var item in quickImageDescription.VatLines)
                    {
                        // One "Line" element per VAT line, with the same attribute names the
                        // reader fetches.
                        XElement VatLineElement = new XElement("Line");
                        VatLineElement.SetAttributeValue("Amount", item.VatAmount);
                        VatLineElement.SetAttributeValue("AmountInclVat", item.AmountInclVat);
                        VatLineElement.SetAttributeValue("AmountExclVat", item.AmountExclVat);
                        VatLineElement.SetAttributeValue("Percentage", item.Percentage);
                        VatLineElement.SetAttributeValue("Code", item.Code);

                        VatLinesElement.Add(VatLineElement);
                    }
                }




                // Generate xml text from elements
                rootElement.Add(GpsLocationElement);
                // Children are added in a fixed order, but the reader finds them by name, so order
                // does not affect reading.
                rootElement.Add(VendorNameElement);
                rootElement.Add(CreateDateTimeElement);
                rootElement.Add(DateOfArrivalElement);
                rootElement.Add(DateOfDepartureElement);
                rootElement.Add(AddressElement);
                rootElement.Add(AmountElement);
                rootElement.Add(CurrencyElement);
                rootElement.Add(GUIDElement);
                rootElement.Add(DeletedElement);
                rootElement.Add(CountryElement);
                rootElement.Add(OcrProcessTimeElement);
                rootElement.Add(VatNumberElement);
                rootElement.Add(OcrRequestIdElement);
                rootElement.Add(OcrGuidElement);
                rootElement.Add(AmountConfidenceElement);
                rootElement.Add(CurrencyConfidenceElement);
                rootElement.Add(DateConfidenceElement);
                rootElement.Add(MerchantConfidenceElement);
                rootElement.Add(CountryConfidenceElement);
                rootElement.Add(ActivityIsRunningElement);
                rootElement.Add(FileExtensionElement);
                rootElement.Add(VatLinesElement);
                rootElement.Add(CreditCardIdElement);
                rootElement.Add(DistanceKmElement);
                rootElement.Add(DistanceIsFromDalrodexElement);
                rootElement.Add(FuelLitreElement);
                rootElement.Add(ElectricityKwhElement);
                rootElement.Add(MerchantLegalNameElement);
                rootElement.Add(InvoiceNoElement);
                rootElement.Add(OCRAttachmentTypeElement);

                // ToString produces indented XML without a declaration.
                var fileText = rootElement.ToString();


                // The sidecar name matches what the readers expect: an image uses its thumbnail
                // name without extension, so "IMG_1.thm" gives "IMG_1.dat", and a document uses
                // its main name, so "Invoice.pdf" gives "Invoice.pdf.dat".
                await FileHelper.WriteQuickImageTextAsync((quickImageDescription.IsImageFile ? Path.GetFileNameWithoutExtension(quickImageDescription.ThmbnailFilename) : quickImageDescription.QuickImageFilename) + ".dat", fileText, DataStructure.DelegateForId);


                // The upload runs after the local write, so the saved state is kept even if the
                // upload fails.
                if (updateOnline && !DataStructure.ClickLearnEnabled)
                {
                    await SendSavedImageToOnlineAsync(quickImageDescription, null);
                }
            }
            catch { }
        }


        /// <summary>
        /// Treats every selected entry as a deletion request. When the online delete succeeds, the
        /// thumbnail, main file and sidecar are removed. Otherwise the entry is marked Deleted and
        /// its sidecar resaved, so the next CreateQuickImageFileList hides it and retries the
        /// purge. Entries stay in the list either way; a failure on one entry does not stop the
        /// others.
        /// </summary>
        public async Task UpdateQuickImageFiles()
        {
            foreach (var quickSelection in quickImageSelectionList)
            {
                if (quickSelection != null && quickSelection.ImageSelected)
                {
                    try
                    {
                        if (await DeleteSavedImageInOnlineAsync(quickSelection))
                        {
                            // The sidecar name is derived from the thumbnail, so "IMG_1.thm" gives
                            // "IMG_1.dat".
                            var dataFilename = GetImageDataFileNameFromThumbnail(quickSelection.ThmbnailFilename);

                            // Delete the image files
                            if (!string.IsNullOrEmpty(quickSelection.ThmbnailFilename))
                            {
                                // Documents have an empty thumbnail name and skip this step.
                                await FileHelper.DeleteQuickImageFileAsync(quickSelection.ThmbnailFilename, DataStructure.DelegateForId);
                            }

                            await FileHelper.DeleteQuickImageFileAsync(quickSelection.QuickImageFilename, DataStructure.DelegateForId);
                            await FileHelper.DeleteQuickImageFileAsync(dataFilename, DataStructure.DelegateForId);
                        }
                        else
                        {
                            // Do this to hide the document when sync operation happens
                            quickSelection.Deleted = true;
                            // The entry is saved without upload, since the online copy is exactly
                            // what could not be removed.
                            await SaveQuickImageDataFile(quickSelection, false);
                        }
                        
                            
                        
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// First throws when nothing matches, or when a compared name is null; the catch turns that
        /// into false. Both sides are lowered, so "IMG_1.THM" matches an entry with thumbnail
        /// "img_1.thm".
        /// </summary>
        public bool QuickImageExistsInList(string filename)
        {
            try
            {
                var quickImgFile = quickImageSelectionList.First(x => x.ThmbnailFilename.ToLower() == filename.ToLower() || x.QuickImageFilename.ToLower() == filename.ToLower());

                return quickImgFile != null;
            }
            catch { return false; }
        }


        /// <summary>
        /// Uses the same match as QuickImageExistsInList and returns the first entry in list order,
        /// or null when none matches.
        /// </summary>
        public async Task<QuickImageDescription?> GetQuickImageData(string imageFileName)
        {
            try
            {
                var quickImgFile = quickImageSelectionList.First(x => x.ThmbnailFilename.ToLower() == imageFileName.ToLower() || x.QuickImageFilename.ToLower() == imageFileName.ToLower());

                return quickImgFile;
            }
            catch { return null; }
        }




        /// <summary>
        /// Derives all three names from one main file name. For an image (no extension, or
        /// DataStructure.IsImageFile) such as "IMG_1.jpg", it deletes "IMG_1.thm", "IMG_1.jpg" and
        /// "IMG_1.dat". For a document such as "Invoice.pdf", the sidecar is "Invoice.pdf.dat", and
        /// a thumbnail named "Invoice.thm" is still tried. An exception stops the remaining
        /// deletions.
        /// </summary>
        public async Task DeleteQuickImageFile(string filenameToDelete)
        {
            try
            {
                var imageFile = string.IsNullOrEmpty(Path.GetExtension(filenameToDelete)) || DataStructure.IsImageFile(filenameToDelete);
                var thumbnailFilename = Path.GetFileNameWithoutExtension(filenameToDelete) + ".thm";
                var quickImageFilename = filenameToDelete;
                // For images, GetImageDataFileNameFromThumbnail turns "IMG_1.thm" into
                // "IMG_1.dat".
                var dataFilename = imageFile ? GetImageDataFileNameFromThumbnail(thumbnailFilename) : filenameToDelete + ".dat";

                // Delete the image files
                if (!string.IsNullOrEmpty(thumbnailFilename))
                {
                     // The thumbnail name is never empty here because ".thm" is always appended,
                     // so the delete is always attempted.
                     await FileHelper.DeleteQuickImageFileAsync(thumbnailFilename, DataStructure.DelegateForId);
                }
     
                // The main file is deleted under the name given, unchanged.
                await FileHelper.DeleteQuickImageFileAsync(quickImageFilename, DataStructure.DelegateForId);

                // The guard covers an empty result from GetImageDataFileNameFromThumbnail.
                if (!string.IsNullOrEmpty(dataFilename))
                {
                    await FileHelper.DeleteQuickImageFileAsync(dataFilename, DataStructure.DelegateForId);
                }

            }
            catch { }

        }

        /// <summary>
        /// Names are compared without extension and case-sensitively, so "IMG_1.thm" selects the
        /// entry whose main file is "IMG_1.jpg". When two entries share a base name, such as
        /// "Invoice.pdf" and "Invoice.docx", only the first in list order is updated.
        /// </summary>
        public void SetFileSelection(string filename, bool isSelected)
        {
            // Compare without extension
            var selectedFile = Path.GetFileNameWithoutExtension(filename);

            foreach (var quickSelection in quickImageSelectionList)
            {
                // GetFileName strips any directory part before the extension is removed.
                var compareFile = Path.GetFileNameWithoutExtension(Path.GetFileName(quickSelection.QuickImageFilename));

            
                if (selectedFile == compareFile)
                {
                    quickSelection.ImageSelected = isSelected;
                    // Stopping at the first match means later entries with the same base name keep
                    // their selection.
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the first ".thm" from the name and returns the first candidate that contains the
        /// remainder as a substring, so candidate order decides between, for example, "IMG_1.jpg"
        /// and "IMG_10.jpg" for "IMG_1.thm". It returns empty when nothing contains it.
        /// </summary>
        private string GetImageFileName(string thumbnailFileName, IEnumerable<string> imageFilenames)
        {
            var fileStringToSearch = "**";

            // Remove .thm
            fileStringToSearch = thumbnailFileName.EndsWith(".thm") ? thumbnailFileName.Remove(thumbnailFileName.IndexOf(".thm"), 4) : thumbnailFileName;

            foreach (var filename in imageFilenames)
            {
                if (filename.Contains(fileStringToSearch))
                {
                    // The best match
                    return filename;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes ".thm" and looks for an exact file name of the remainder plus ".dat", so
        /// "IMG_1.thm" finds "IMG_1.dat", while a document "Invoice.pdf" keeps its full name and
        /// finds "Invoice.pdf.dat". An empty result makes CreateQuickImageFileList skip the file.
        /// </summary>
        private string GetImageDataFileName(string thumbnailFileName, IEnumerable<string> dataFilenames)
        {
            var fileStringToSearch = "**";

            // Remove .thm
            fileStringToSearch = thumbnailFileName.EndsWith(".thm") ? thumbnailFileName.Remove(thumbnailFileName.IndexOf(".thm"), 4) : thumbnailFileName;

            foreach (var filename in dataFilenames)
            {
                // Path.GetFileName lets candidates carry a directory part while only the file name
                // is compared.
                if (Path.GetFileName(filename) == fileStringToSearch + ".dat")
                {
                    // The best match
                    return filename;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the minimal sidecar written for a new capture: GpsLocation and CreateDateTime
        /// only. CreateDateTime uses the invariant general format, which Convert.ToDateTime with
        /// the invariant culture reads back in ReadQuickImageDataFile. All other fields are absent
        /// and take their defaults when read.
        /// </summary>
        private string GenerateQuickImageData(string gpsLocation, string imageName, DateTime createDateTime)
        {
            XElement rootElement = new XElement("QuickImageData");

            XElement GpsLocationElement = new XElement("GpsLocation");
            XElement CreateDateTimeElement = new XElement("CreateDateTime");

            GpsLocationElement.SetValue(string.IsNullOrEmpty(gpsLocation) ? string.Empty: gpsLocation);
            // Invariant-culture text keeps the stored date readable regardless of device locale.
            CreateDateTimeElement.SetValue(createDateTime.ToString(CultureInfo.InvariantCulture));


            rootElement.Add(GpsLocationElement);
            rootElement.Add(CreateDateTimeElement);

            return rootElement.ToString();
        }


        // Receipt handling

        private async Task<QuickImageDescription> CreateReceiptOcrData(string receiptFilename, string dataFilename)
        {
            // Image or document is decided from the receipt name, and this choice drives the file
            // names ReadQuickImageDataFile derives.
            bool isImageFile = DataStructure.IsImageFile(receiptFilename);

            // The sidecar that was just written is read back, so the description starts from the
            // defaults plus GPS location and creation time.
            var quickImageDesc = await ReadQuickImageDataFile(dataFilename, isImageFile);

            // The full path is what the OCR step receives.
            string imageFilename = FileHelper.GetQuickImageFilePath(receiptFilename, string.Empty);

            // The OCR step gets this instance as well, and its returned description replaces the
            // one read from the sidecar.
            quickImageDesc = await App.ExpensesFolder.SetOcrValuesAndSendQuickImage(quickImageDesc, imageFilename, this, false);

            return quickImageDesc;
        }


        /// <summary>
        /// Saves the image bytes through MediaPickerControl, writes a minimal sidecar named
        /// imageFileName + ".dat", then reads it back and runs OCR on imageFileName + ".jpg".
        /// imageFileName is therefore expected without an extension. It returns null on any
        /// failure, and files written before the failure stay in the store.
        /// </summary>
        public async Task<QuickImageDescription> CreateImage(byte[] imageData, string imageFileName, string gpsLocation, string imageName, bool resizeImage)
        {
            QuickImageDescription quickImageDescription = null;

            try
            {
                MediaPickerControl mediaControl = new MediaPickerControl();

                // The image must be stored before the OCR step runs, since that step works on the
                // file by path.
                await mediaControl.SaveMediaFile(imageData, imageFileName, false, true, resizeImage);

                // Create quick image data to accompany it
                string quickImageWithGpsData = this.GenerateQuickImageData(gpsLocation, imageName, DateTime.Now);
                // For an image name "IMG_1" the sidecar is "IMG_1.dat", the name
                // GetImageDataFileName later finds from "IMG_1.thm".
                await FileHelper.WriteQuickImageTextAsync(imageFileName + ".dat", quickImageWithGpsData, DataStructure.DelegateForId);

                // ".jpg" is appended so that DataStructure.IsImageFile treats the receipt as an
                // image.
                quickImageDescription = await CreateReceiptOcrData(imageFileName + ".jpg", imageFileName + ".dat");

                // This flag is set only after the whole capture succeeded.
                DataStructure.allowSetLastEnteredPinTime = true;
            }
            catch (Exception)
            {
            }

            return quickImageDescription;
        }


        /// <summary>
        /// Same flow as CreateImage for a document: documentFileName includes its extension, so the
        /// sidecar becomes, for example, "Invoice.pdf.dat", the document-style name the readers
        /// expect. It returns null on failure.
        /// </summary>
        public async Task<QuickImageDescription> CreateDocument(byte[] documentData, string documentFileName, string gpsLocation, string documentName)
        {
            QuickImageDescription quickImageDescription = null;

            try
            {
                // The document is stored first so that the OCR step can find it by name.
                await FileHelper.WriteDocumentfileAsync(documentFileName, documentData, true);

                    // Create quick image data to accompany it
                    string quickImageWithGpsData = this.GenerateQuickImageData(gpsLocation, documentFileName, DateTime.Now);
                await FileHelper.WriteQuickImageTextAsync(documentFileName + ".dat", quickImageWithGpsData, DataStructure.DelegateForId);

                // The document name is passed unchanged, so DataStructure.IsImageFile decides
                // whether it is read as a document.
                quickImageDescription = await CreateReceiptOcrData(documentFileName, documentFileName + ".dat");

                // As in CreateImage, this is set only after the whole capture succeeded.
                DataStructure.allowSetLastEnteredPinTime = true;

            }
            catch (Exception)
            {

            }

            return quickImageDescription;
        }

        /// <summary>
        /// True when at least one ".thm" thumbnail exists in the store; documents do not count. The
        /// sort has no effect on the result.
        /// </summary>
        public static async Task<bool> HaveQuickImages()
        {
            var allFiles = await FileHelper.GetQuickImageFilesAsync(DataStructure.DelegateForId);
            var Filenames = allFiles.Where(filename => filename.EndsWith(".thm")).OrderBy(filename => filename);

            return (Filenames.Any());
        }

        /// <summary>
        /// Turns a thumbnail name into its sidecar name, so "IMG_1.THM" gives "IMG_1.dat". It
        /// returns empty for names of four characters or fewer, such as ".thm", for any other
        /// extension such as "x.jpg", and for null, which throws and is caught.
        /// </summary>
        public string GetImageDataFileNameFromThumbnail(string thumbnailFilename)
        {
            try
            {
                // Only image files
                if ((thumbnailFilename.Length > 4) && (thumbnailFilename.ToUpper().EndsWith(".THM")))
                {
                    // Any directory part is dropped, so the result is a bare file name.
                    string name = Path.GetFileNameWithoutExtension(thumbnailFilename);
                    return name + ".dat";
                }
                return string.Empty;             
            }
            catch { return string.Empty; };
        }




    }

}
