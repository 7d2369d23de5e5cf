/*
 * Turns a receipt picture into OCR fields and an OCR log entry. SendImage marks a scan as running
 * and clears the fields. It then takes its reply either from the ExpensesFolder mockup or from
 * WebServiceHelper with the company key, and hands it to ParseReply. ParseReply uses Text,
 * FromHundredths, Number and Date to turn hundredths, numbers and dates into invariant text. After
 * a good parse, SendImage stamps a new log id and passes the log built by GetOcrLogData to
 * OCRLogSynchronizeSerivice under the request id. InsertImageData rebuilds the same fields from a
 * stored QuickImageDescription, and SendOcrLogToOnlineAsync merges the current log with the queue
 * saved in OcrLogElementsToSync.Json before uploading.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Globalization;
using ZennoRa.Interface;
using ZennoRa.Pages;

namespace ZennoRa.OCR
{
    /// <summary>
    /// The app's receipt-scanning client. SendImage sends a picture to the OCR service and keeps
    /// what it read in the *_Ocr fields: numbers and dates as invariant text ("12.5",
    /// "2024-03-01T14:05:00"), empty when not read. InsertImageData fills the same fields from an
    /// image that was scanned earlier.
    /// </summary>
    public class KlippaConnect
    {
        /// <summary>
        /// The OCR service. Reply: a JSON object, see ParseReply.
        /// </summary>
        internal const string OcrServiceUrl = "https://ocr.expenses.example/ocr/v1/parseDocument";

        /// <summary>
        /// Sent with every picture as the userDataSource part, like the source=App of the document
        /// calls.
        /// </summary>
        internal const string UserDataSource = "App";

        /// <summary>
        /// Extension of the scanned file, for example ".jpg" for "receipt.jpg". Only a successful
        /// SendImage or InsertImageData sets it, and the log sends it as FileExtension.
        /// </summary>
        private string fileExtension = string.Empty;

        public KlippaConnect()
        {
            // Every string field starts as an empty string rather than null, so callers can test
            // each one with string.IsNullOrEmpty.
            ClearOcrData();
        }

        public KlippaConnect(QuickImageDescription quickImageDescription) : this()
        {
            // this() has already cleared everything, so a null description leaves the object
            // empty.
            InsertImageData(quickImageDescription);
        }

        /// <summary>
        /// Set on the first line of SendImage and reset in its finally block, so it is false again
        /// after early returns and exceptions. ClearOcrData never touches it.
        /// </summary>
        public bool SmartScanIsProcessing { get; private set; }

        /// <summary>
        /// Empty means there is no scan. The value keys the log hand-off in SendImage and the
        /// OcrLogQueDict lookup, and it decides OcrScanPerformed in the log.
        /// </summary>
        public string KlippaRequest_ID { get; private set; }

        /// <summary>
        /// Milliseconds, taken from the reply or, failing that, from SendImage's stopwatch.
        /// </summary>
        public int ProcessTime { get; private set; }

        /// <summary>
        /// A new Guid for each successful SendImage, and Guid.Empty after a clear.
        /// </summary>
        public Guid OCRLogId { get; private set; }

        public string Amount_Ocr { get; private set; }

        public string Amount_Ocr_Confidence { get; private set; }

        public string Currency_Ocr { get; private set; }

        public string Currency_Ocr_Confidence { get; private set; }

        public string DocumentDate_Ocr { get; private set; }

        public string DocumentDate_Ocr_Confidence { get; private set; }

        public string Merchant_Ocr { get; private set; }

        public string Merchant_Ocr_Confidence { get; private set; }

        public string MerchantLegalName_Ocr { get; private set; }

        public string Country_Ocr { get; private set; }

        public string Country_Ocr_Confidence { get; private set; }

        public string CreditCardId_Ocr { get; private set; }

        public string VatNumber_Ocr { get; private set; }

        public string InvoiceNumber_Ocr { get; private set; }

        public string DocumentType_Ocr { get; private set; }

        public string DistanceKm_Ocr { get; private set; }

        /// <summary>
        /// Read from the reply's DistanceIsCalculated flag, or copied from the stored description.
        /// </summary>
        public bool DistanceIsFromDalrodex { get; private set; }

        public string FuelLiter_Ocr { get; private set; }

        public string ElectricityKwh_Ocr { get; private set; }

        public string DateOfArrival_Ocr { get; private set; }

        public string DateOfDeparture_Ocr { get; private set; }

        public int NumberOfHotelNights { get; private set; }

        /// <summary>
        /// Never null after ClearOcrData, ParseReply or InsertImageData; each of them assigns a
        /// list.
        /// </summary>
        public IList<VatDataDescription> VatLines_Ocr { get; private set; }

        /// <summary>
        /// Resets every scan value, including the VAT list and the file extension, but not
        /// SmartScanIsProcessing. Each fill calls it first, so no value from an earlier scan
        /// carries into a new one.
        /// </summary>
        private void ClearOcrData()
        {
            KlippaRequest_ID = string.Empty;
            ProcessTime = 0;
            OCRLogId = Guid.Empty;
            Amount_Ocr = Amount_Ocr_Confidence = Currency_Ocr = Currency_Ocr_Confidence = string.Empty;
            DocumentDate_Ocr = DocumentDate_Ocr_Confidence = Merchant_Ocr = Merchant_Ocr_Confidence = string.Empty;
            MerchantLegalName_Ocr = Country_Ocr = Country_Ocr_Confidence = CreditCardId_Ocr = string.Empty;
            VatNumber_Ocr = InvoiceNumber_Ocr = DocumentType_Ocr = string.Empty;
            DistanceKm_Ocr = FuelLiter_Ocr = ElectricityKwh_Ocr = DateOfArrival_Ocr = DateOfDeparture_Ocr = string.Empty;
            DistanceIsFromDalrodex = false;
            NumberOfHotelNights = 0;
            VatLines_Ocr = new List<VatDataDescription>();
            fileExtension = string.Empty;
        }

        /// <summary>
        /// Sends the picture with the company's OCR key and reads the reply. False, with every
        /// field empty, when there is no key, no answer or no request id in it.
        /// </summary>
        public async Task<bool> SendImage(string imagePath)
        {
            // Set before the try, so the finally block resets it on every path out of the method.
            SmartScanIsProcessing = true;
            try
            {
                // Clearing first means an early return or failure below leaves every field empty.
                ClearOcrData();
                string reply;
                // Times the key lookup and the upload as well. The value is used only when the
                // reply gives no process time.
                var watch = Stopwatch.StartNew();
                // In mockup mode the key and the image path are not checked and no request is
                // sent.
                if (App.ExpensesFolder != null && App.ExpensesFolder.IsMockupEnabled_KlippaGetReceiptData)
                {
                    reply = App.ExpensesFolder.MockupData_KlippaGetReceiptData;
                }
                else
                {
                    string ocrKey = await DataStructure.GetOcrKey();
                    // An empty key or path ends the scan with false before any request; the fields
                    // are already empty.
                    if (string.IsNullOrEmpty(ocrKey) || string.IsNullOrEmpty(imagePath))
                    {
                        return false;
                    }
                    reply = await WebServiceHelper.KlippaSendImageAsync(OcrServiceUrl, imagePath, Path.GetFileName(imagePath), UserDataSource, ocrKey);
                }

                // ParseReply can return false after writing KlippaRequest_ID, and the fields of an
                // earlier scan may remain, so everything is cleared again.
                if (!ParseReply(reply))
                {
                    ClearOcrData();
                    return false;
                }
                // Example: a reply with no ProcessTimeMs, or with 0, that came back after 1800 ms
                // of key lookup and upload gives ProcessTime 1800.
                if (ProcessTime == 0)
                {
                    ProcessTime = (int)watch.ElapsedMilliseconds;
                }
                OCRLogId = Guid.NewGuid();
                // Set before GetOcrLogData runs on the next line, so the log includes the
                // extension.
                fileExtension = Path.GetExtension(imagePath);
                // If this hand-off throws, the catch clears the fields and returns false, even
                // though the reply parsed well.
                await OCRLogSynchronizeSerivice.SetOcrLogForSending(KlippaRequest_ID, GetOcrLogData().GenerateOcrLogJsonString("OCRLOG"));
                return true;
            }
            catch (Exception)
            {
                // Reached on failure of the key lookup, the upload, a value conversion in
                // ParseReply or the log hand-off. All of them end as an empty object and false.
                ClearOcrData();
                return false;
            }
            finally
            {
                SmartScanIsProcessing = false;
            }
        }

        /// <summary>
        /// Reads the service's JSON reply. Money amounts and VAT percentages come in hundredths
        /// ("1250" = 12.50), other numbers as invariant decimals, dates as yyyy-MM-dd[THH:mm:ss],
        /// confidences as 0-100. A reply without RequestId is a failure.
        /// </summary>
        internal bool ParseReply(string reply)
        {
            // An empty reply returns false without touching any field.
            if (string.IsNullOrWhiteSpace(reply))
            {
                return false;
            }
            JObject json;
            try
            {
                // Dates stay text, so they are read with the invariant culture below.
                using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(reply)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
                // Malformed JSON, or a reply whose top level is an array, throws here and gives
                // false.
                json = JObject.Load(reader);
            }
            catch (Exception)
            {
                return false;
            }

            // Read first because without it nothing else is parsed. On the early return below, the
            // other fields keep whatever they held, which is why SendImage clears after a false.
            KlippaRequest_ID = Text(json, "RequestId");
            if (string.IsNullOrEmpty(KlippaRequest_ID))
            {
                return false;
            }
            // A missing or null ProcessTimeMs gives 0. A value that is not an integer, such as
            // "fast", throws here instead of returning false, and SendImage's catch turns that
            // into false.
            ProcessTime = (int)(json.Value<int?>("ProcessTimeMs") ?? 0);
            // An Amount of 1250 becomes "12.5". A missing amount or 0 becomes an empty string.
            Amount_Ocr = FromHundredths(Text(json, "Amount"));
            Amount_Ocr_Confidence = Text(json, "AmountConfidence");
            Currency_Ocr = Text(json, "Currency");
            Currency_Ocr_Confidence = Text(json, "CurrencyConfidence");
            // A date-only value gets midnight as its time. Unreadable text becomes an empty
            // string.
            DocumentDate_Ocr = Date(Text(json, "Date"));
            DocumentDate_Ocr_Confidence = Text(json, "DateConfidence");
            Merchant_Ocr = Text(json, "Merchant");
            Merchant_Ocr_Confidence = Text(json, "MerchantConfidence");
            MerchantLegalName_Ocr = Text(json, "MerchantLegalName");
            Country_Ocr = Text(json, "Country");
            Country_Ocr_Confidence = Text(json, "CountryConfidence");
            CreditCardId_Ocr = Text(json, "CreditCardId");
            VatNumber_Ocr = Text(json, "VatNumber");
            InvoiceNumber_Ocr = Text(json, "InvoiceNumber");
            DocumentType_Ocr = Text(json, "DocumentType");
            // Zero and negative values are dropped: "0" and "-4" become empty, while "12.30"
            // becomes "12.3".
            DistanceKm_Ocr = Number(Text(json, "DistanceKm"));
            DistanceIsFromDalrodex = json.Value<bool?>("DistanceIsCalculated") ?? false;
            FuelLiter_Ocr = Number(Text(json, "FuelLitre"));
            ElectricityKwh_Ocr = Number(Text(json, "ElectricityKwh"));
            DateOfArrival_Ocr = Date(Text(json, "ArrivalDate"));
            DateOfDeparture_Ocr = Date(Text(json, "DepartureDate"));
            // Same rule as ProcessTimeMs: missing gives 0, and text that is not an integer throws.
            NumberOfHotelNights = (int)(json.Value<int?>("HotelNights") ?? 0);

            var vatLines = new List<VatDataDescription>();
            // A missing or non-array VatLines gives an empty list, and OfType skips entries that
            // are not objects. Each value goes to SetDataInHundred as raw invariant text, and any
            // conversion happens there.
            if (json["VatLines"] is JArray vatArray)
            {
                foreach (var line in vatArray.OfType<JObject>())
                {
                    var vatLine = new VatDataDescription();
                    vatLine.SetDataInHundred(Text(line, "Amount"), Text(line, "AmountInclVat"), Text(line, "Percentage"), Text(line, "Code"), Text(line, "AmountExclVat"));
                    vatLines.Add(vatLine);
                }
            }
            // Replaces the whole list, so no lines from an earlier scan remain.
            VatLines_Ocr = vatLines;
            return true;
        }

        private static string Text(JObject json, string name)
        {
            // A missing property gives an empty string. An object or array gives its JSON text.
            var token = json[name];
            if (token is JValue value)
            {
                // Invariant conversion keeps the number 12.5 as "12.5" whatever the device culture
                // is. A JSON null converts to an empty string.
                return Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            return token == null ? string.Empty : token.ToString();
        }

        /// <summary>
        /// "1250" gives "12.5"; zero, empty or unreadable text gives an empty string.
        /// </summary>
        private static string FromHundredths(string value)
        {
            // Only zero is excluded, so "-250" gives "-2.5". "12,50" fails the invariant parse and
            // gives an empty string.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number != 0
                ? (number / 100).ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// An invariant number above zero, else an empty string.
        /// </summary>
        private static string Number(string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number > 0
                ? number.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// A readable date as "yyyy-MM-ddTHH:mm:ss", else an empty string.
        /// </summary>
        private static string Date(string value)
        {
            // Parsed with the invariant culture, so the order of day and month does not follow the
            // device setting.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                ? DateString(date) : string.Empty;
        }

        private static string DateString(DateTime date)
        {
            // A date that DataStructure.DateTimeDatatypeContainData rejects is treated as unset
            // and becomes an empty string.
            return DataStructure.DateTimeDatatypeContainData(date) ? date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Fills the fields from an image scanned earlier, as SendImage would have left them.
        /// </summary>
        public void InsertImageData(QuickImageDescription quickImageDescription)
        {
            // Clearing first leaves every field that the description does not supply empty or
            // zero.
            ClearOcrData();
            if (quickImageDescription == null)
            {
                return;
            }
            KlippaRequest_ID = quickImageDescription.OcrProviderId ?? string.Empty;
            ProcessTime = quickImageDescription.OcrProcessTime;
            OCRLogId = quickImageDescription.OcrGuid;
            // An amount of 0 means no amount and becomes empty. The confidences below are always
            // written, so a zero confidence shows as "0", while ParseReply gives an empty string
            // for a missing one.
            Amount_Ocr = quickImageDescription.Amount != 0 ? quickImageDescription.Amount.ToString(CultureInfo.InvariantCulture) : string.Empty;
            Amount_Ocr_Confidence = quickImageDescription.AmountConfidenceValue.ToString(CultureInfo.InvariantCulture);
            Currency_Ocr = quickImageDescription.Currency ?? string.Empty;
            Currency_Ocr_Confidence = quickImageDescription.CurrencyConfidenceValue.ToString(CultureInfo.InvariantCulture);
            DocumentDate_Ocr = DateString(quickImageDescription.CreateDateTime);
            DocumentDate_Ocr_Confidence = quickImageDescription.DateConfidenceValue.ToString(CultureInfo.InvariantCulture);
            Merchant_Ocr = quickImageDescription.MerchantName ?? string.Empty;
            Merchant_Ocr_Confidence = quickImageDescription.MerchantConfidenceValue.ToString(CultureInfo.InvariantCulture);
            MerchantLegalName_Ocr = quickImageDescription.MerchantLegalName ?? string.Empty;
            Country_Ocr = quickImageDescription.Country ?? string.Empty;
            Country_Ocr_Confidence = quickImageDescription.CountryConfidenceValue.ToString(CultureInfo.InvariantCulture);
            CreditCardId_Ocr = quickImageDescription.CreditCardId ?? string.Empty;
            VatNumber_Ocr = quickImageDescription.OcrVatNumber ?? string.Empty;
            InvoiceNumber_Ocr = quickImageDescription.OcrInvoiceNumber ?? string.Empty;
            DocumentType_Ocr = quickImageDescription.OcrDocumentType ?? string.Empty;
            // The stored number is formatted invariantly and passed through Number, so 0 or a
            // negative value becomes empty, as it would in ParseReply.
            DistanceKm_Ocr = Number(quickImageDescription.DistanceKm.ToString(CultureInfo.InvariantCulture));
            DistanceIsFromDalrodex = quickImageDescription.DistanceIsFromDalrodex;
            FuelLiter_Ocr = Number(quickImageDescription.FuelLitre.ToString(CultureInfo.InvariantCulture));
            ElectricityKwh_Ocr = Number(quickImageDescription.ElectricityKwh.ToString(CultureInfo.InvariantCulture));
            DateOfArrival_Ocr = DateString(quickImageDescription.ArrivalDateTime);
            DateOfDeparture_Ocr = DateString(quickImageDescription.DepartureDateTime);
            // The description's own list object is used rather than a copy, so changes to one show
            // in the other.
            VatLines_Ocr = quickImageDescription.VatLines ?? new List<VatDataDescription>();
            // A stored FileExtension wins. Otherwise the extension comes from the file name, so
            // "scan.png" gives ".png" and a null name gives an empty string.
            fileExtension = string.IsNullOrEmpty(quickImageDescription.FileExtension) ? Path.GetExtension(quickImageDescription.QuickImageFilename ?? string.Empty) : quickImageDescription.FileExtension;
        }

        /// <summary>
        /// The scan as an OCR log entry (what the service read; the user's values are not known yet).
        /// </summary>
        private LogData GetOcrLogData()
        {
            // Built fresh on each call, with CreatedOn set to the current local time. The three
            // dates start as DateTime.MinValue, which stands for not read.
            var logData = new LogData
            {
                CreatedOn = DateTime.Now,
                ProcessTimeInMilliSeconds_OCR = ProcessTime,
                Amount_OCR = DataStructure.GetDoubleFromString(Amount_Ocr, true),
                Amount_Confidence_OCR = DataStructure.EvaluateIntString(Amount_Ocr_Confidence),
                Currency_OCR = Currency_Ocr,
                Currency_Confidence_OCR = DataStructure.EvaluateIntString(Currency_Ocr_Confidence),
                DocumentDate_Confidence_OCR = DataStructure.EvaluateIntString(DocumentDate_Ocr_Confidence),
                MerchantName_OCR = Merchant_Ocr,
                Description_Confidence_OCR = DataStructure.EvaluateIntString(Merchant_Ocr_Confidence),
                Country_OCR = Country_Ocr,
                Country_Confidence_OCR = DataStructure.EvaluateIntString(Country_Ocr_Confidence),
                CreditCardId_OCR = CreditCardId_Ocr,
                VatNumber_OCR = VatNumber_Ocr,
                OcrProviderId = KlippaRequest_ID,
                Device = DeviceModel(),
                FileExtension = fileExtension,
                OcrScanPerformed = !string.IsNullOrEmpty(KlippaRequest_ID),
                DistanceTraveled_OCR = DataStructure.GetDoubleFromString(DistanceKm_Ocr, true),
                FuelQty_Ocr = DataStructure.GetDoubleFromString(FuelLiter_Ocr, true),
                ElectricityKwh = DataStructure.GetDoubleFromString(ElectricityKwh_Ocr, true),
                MerchantLegalName_Ocr = MerchantLegalName_Ocr,
                DocumentType_Ocr = DocumentType_Ocr,
                InvoiceNumber_Ocr = InvoiceNumber_Ocr,
                DocumentDate_OCR = DateTime.MinValue,
                DateOfArrival_Ocr = DateTime.MinValue,
                DateOfDeparture_Ocr = DateTime.MinValue,
            };
            // The stored "yyyy-MM-ddTHH:mm:ss" text parses back. Empty text fails, so MinValue
            // stays.
            if (DateTime.TryParse(DocumentDate_Ocr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime documentDate))
                logData.DocumentDate_OCR = documentDate;
            if (DateTime.TryParse(DateOfArrival_Ocr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime arrival))
                logData.DateOfArrival_Ocr = arrival;
            if (DateTime.TryParse(DateOfDeparture_Ocr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime departure))
                logData.DateOfDeparture_Ocr = departure;
            return logData;
        }

        private static string DeviceModel()
        {
            try
            {
                // Any exception gives an empty model, so missing device information never stops
                // the log from being built.
                return DeviceInfo.Current.Model;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The OCR log of the last scan, for the saved-image upload ({"SavedImage":..,"OCRLOG":..}).
        /// </summary>
        public JObject GetOcrLogDataJson()
        {
            // Each call builds a new log, so CreatedOn is the time of this call.
            return GetOcrLogData().GenerateOcrLogJson();
        }

        /// <summary>
        /// Queues the last scan's OCR log ({"OCRLOG":{...}}) and uploads the queue, oldest first;
        /// what is not sent stays in OcrLogElementsToSync.Json for the next call.
        /// </summary>
        public async Task SendOcrLogToOnlineAsync()
        {
            // Any exception, from reading the file to the upload, ends the method without anything
            // the caller can see.
            try
            {
                // The queue is reloaded from the file only when the queue in memory is empty, so
                // entries already in memory are not added a second time. Each array entry is kept
                // as its JSON text.
                if (!OCRLogSynchronizeSerivice.OcrLogQue.Any() && FileHelper.ExistsAsync("OcrLogElementsToSync.Json"))
                {
                    foreach (var entry in JArray.Parse(File.ReadAllText(FileHelper.GetFilePath("OcrLogElementsToSync.Json"))))
                    {
                        OCRLogSynchronizeSerivice.OcrLogQue.Add(entry.ToString());
                    }
                }
                // Without a request id no log is added, but the existing queue is still uploaded.
                if (!string.IsNullOrEmpty(KlippaRequest_ID))
                {
                    // Uses the log stored under this request id when OcrLogQueDict has one.
                    // Otherwise the log is rebuilt from the current fields, for example after
                    // InsertImageData.
                    if (!OCRLogSynchronizeSerivice.OcrLogQueDict.TryGetValue(KlippaRequest_ID, out string ocrLog))
                    {
                        ocrLog = GetOcrLogData().GenerateOcrLogJsonString("OCRLOG");
                    }
                    // Removing the entry means a later call for the same scan builds its log again
                    // from the fields.
                    OCRLogSynchronizeSerivice.OcrLogQueDict.Remove(KlippaRequest_ID);
                    OCRLogSynchronizeSerivice.OcrLogQue.Add(ocrLog);
                }
                // Uploading runs before saving, so the saved file holds what is left after the
                // upload.
                await OCRLogSynchronizeSerivice.UploadOcrLogQue();
                await OCRLogSynchronizeSerivice.SaveUploadQue();
            }
            catch (Exception)
            {
            }
        }
    }
}
