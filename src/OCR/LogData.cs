/*
 * Builds a sparse JSON record of one document scan, with OCR-read values beside user-entered ones,
 * and queues such records for upload. LogData holds the fields. GenerateOcrLogJson copies only the
 * fields that hold data into a JObject, and GenerateOcrLogJsonString serializes that object,
 * optionally wrapped under an "OCRLOG" key. OCRLogSynchronizeSerivice keeps static state shared by
 * all callers: a list of JSON strings and a dictionary keyed by request id. UploadOcrLogQue sends
 * the list's entries front to back and removes each one only after the server accepts it.
 * SaveUploadQue writes the list to a file as one JSON array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Xml.Linq;

namespace ZennoRa.OCR
{
    public class LogData
    {
        public LogData()
        {

        }

        public DateTime CreatedOn { get; set; }

        public int ProcessTimeInMilliSeconds_OCR { get; set; }

        public double Amount_OCR { get; set; }

        public int Amount_Confidence_OCR { get; set; }

        public double Amount_User { get; set; }

        public string? Currency_OCR { get; set; }

        public int Currency_Confidence_OCR { get; set; }

        public string? Currency_User { get; set; }

        public DateTime DocumentDate_OCR { get; set; }

        public int DocumentDate_Confidence_OCR { get; set; }

        public DateTime DocumentDate_User { get; set; }

        public string? MerchantName_OCR { get; set; }

        public int Description_Confidence_OCR { get; set; }

        public string? Description_User { get; set; }

        public string? Country_OCR { get; set; }

        public int Country_Confidence_OCR { get; set; }

        public string? CreditCardId_OCR { get; set; }

        public int CreditCardId_Confidence_OCR { get; set; }

        public string? Country_User { get; set; }

        public string? VatNumber_OCR { get; set; }

        public string? OcrProviderId { get; set; }

        public string? Device { get; set; }

        public string? FileExtension { get; set; }

        public bool OcrScanPerformed { get; set; }

        public double DistanceTraveled_OCR { get; set; }

        public double FuelQty_Ocr { get; set; }

        public double ElectricityKwh { get; set; }

        public DateTime DateOfArrival_Ocr { get; set; }

        public DateTime DateOfDeparture_Ocr { get; set; }

        public string? MerchantLegalName_Ocr { get; set; }

        public string? DocumentType_Ocr { get; set; }

        public string? InvoiceNumber_Ocr { get; set; }

        /// <summary>
        /// Skips every default value: numbers equal to 0, strings that are null or empty, and dates
        /// that DataStructure.DateTimeDatatypeContainData rejects. A genuine zero amount or
        /// confidence therefore looks the same as a missing one. Dates are written as
        /// "yyyy-MM-ddTHH:mm:ss" with no time zone. For example, Amount_OCR 12.5 and Currency_OCR
        /// "EUR", with the dates rejected and all else default, gives
        /// {"Amount_OCR":"12.5","Currency_OCR":"EUR","OcrScanPerformed":"false"}.
        /// </summary>
        public JObject GenerateOcrLogJson()
        {
            JObject jsonObject = new JObject();

            if (DataStructure.DateTimeDatatypeContainData(CreatedOn))
            {
                jsonObject["CreatedOn"] = CreatedOn.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (Amount_OCR != 0)
            {
                // The invariant-culture string keeps a dot as the decimal separator, giving "12.5"
                // even under a comma culture. Amount_User below is stored as a JSON number
                // instead.
                jsonObject["Amount_OCR"] = Amount_OCR.ToString(CultureInfo.InvariantCulture);
            }

            if (Amount_Confidence_OCR != 0)
            {
                jsonObject["Amount_Confidence_OCR"] = Amount_Confidence_OCR;
            }

            if (Amount_User != 0)
            {
                jsonObject["Amount_User"] = Amount_User;
            }

            if (!String.IsNullOrEmpty(Currency_OCR))
            {
                jsonObject["Currency_OCR"] = Currency_OCR;
            }

            if (Currency_Confidence_OCR != 0)
            {
                jsonObject["Currency_Confidence_OCR"] = Currency_Confidence_OCR;
            }

            if (!String.IsNullOrEmpty(Currency_User))
            {
                jsonObject["Currency_User"] = Currency_User;
            }

            if (DataStructure.DateTimeDatatypeContainData(DocumentDate_OCR))
            {
                jsonObject["DocumentDate_OCR"] = DocumentDate_OCR.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (DocumentDate_Confidence_OCR != 0)
            {
                jsonObject["DocumentDate_Confidence_OCR"] = DocumentDate_Confidence_OCR;
            }

            if (DataStructure.DateTimeDatatypeContainData(DocumentDate_User))
            {
                jsonObject["DocumentDate_User"] = DocumentDate_User.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (!String.IsNullOrEmpty(MerchantName_OCR))
            {
                // MerchantName_OCR goes out under the key "Description_OCR", alongside
                // Description_Confidence_OCR and Description_User. Several keys differ from their
                // property names (DistanceKm_OCR, FuelLitre_OCR, ElectricityKwh_OCR,
                // MerchantLegalName, OCRAttachmentType, InvoiceNo). Renaming a property leaves the
                // output unchanged, but editing a key string changes what is sent.
                jsonObject["Description_OCR"] = MerchantName_OCR;
            }

            if (Description_Confidence_OCR != 0)
            {
                jsonObject["Description_Confidence_OCR"] = Description_Confidence_OCR;
            }

            if (!String.IsNullOrEmpty(Description_User))
            {
                jsonObject["Description_User"] = Description_User;
            }

            if (!String.IsNullOrEmpty(Country_OCR))
            {
                jsonObject["Country_OCR"] = Country_OCR;
            }

            if (Country_Confidence_OCR != 0)

            {
                jsonObject["Country_Confidence_OCR"] = Country_Confidence_OCR;
            }

            if (!String.IsNullOrEmpty(Country_User))
            {
                jsonObject["Country_User"] = Country_User;
            }

            if (!String.IsNullOrEmpty(CreditCardId_OCR))
            {
                jsonObject["CreditCardId_OCR"] = CreditCardId_OCR;
            }

            if (CreditCardId_Confidence_OCR != 0)
            {
                jsonObject["CreditCardId_Confidence_OCR"] = CreditCardId_Confidence_OCR;
            }

            if (DistanceTraveled_OCR != 0)
            {
                // Distance, fuel and electricity are written as invariant-culture strings, like
                // Amount_OCR, rather than as JSON numbers.
                jsonObject["DistanceKm_OCR"] = DistanceTraveled_OCR.ToString(CultureInfo.InvariantCulture);
            }

            if (FuelQty_Ocr != 0)
            {
                jsonObject["FuelLitre_OCR"] = FuelQty_Ocr.ToString(CultureInfo.InvariantCulture);
            }

            if (ElectricityKwh != 0)
            {
                jsonObject["ElectricityKwh_OCR"] = ElectricityKwh.ToString(CultureInfo.InvariantCulture);
            }

            if (DataStructure.DateTimeDatatypeContainData(DateOfArrival_Ocr))
            {
                jsonObject["DateOfArrival_OCR"] = DateOfArrival_Ocr.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (DataStructure.DateTimeDatatypeContainData(DateOfDeparture_Ocr))
            {
                jsonObject["DateOfDeparture_OCR"] = DateOfDeparture_Ocr.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }

            if (!String.IsNullOrEmpty(MerchantLegalName_Ocr))
            {
                jsonObject["MerchantLegalName"] = MerchantLegalName_Ocr;
            }

            if (!String.IsNullOrEmpty(DocumentType_Ocr))
            {
                jsonObject["OCRAttachmentType"] = DocumentType_Ocr;
            }

            if (!String.IsNullOrEmpty(InvoiceNumber_Ocr))
            {
                jsonObject["InvoiceNo"] = InvoiceNumber_Ocr;
            }

            if (!String.IsNullOrEmpty(VatNumber_OCR))
            {
                jsonObject["VatNumber_OCR"] = VatNumber_OCR;
            }

            if (ProcessTimeInMilliSeconds_OCR != 0)
            {
                jsonObject["ProcessTimeInMilliSeconds_OCR"] = ProcessTimeInMilliSeconds_OCR;
            }

            if (!String.IsNullOrEmpty(Device))
            {
                jsonObject["Device"] = Device;
            }

            if (!String.IsNullOrEmpty(FileExtension))
            {
                jsonObject["FileExtension"] = FileExtension;
            }

            // This key is always written, as the string "true" or "false" rather than a JSON
            // boolean, so even an otherwise empty record has one key.
            jsonObject["OcrScanPerformed"] = OcrScanPerformed ? "true" : "false";

            return jsonObject;
        }

        /// <summary>
        /// Only whether propertyName is empty matters, never its text. Any non-empty value wraps
        /// the record as {"OCRLOG": {...}}, while null or empty returns the bare object. Null
        /// handling changes nothing here, because GenerateOcrLogJson never stores a null.
        /// </summary>
        public string GenerateOcrLogJsonString(string propertyName = null!)
        {
            var jsonObject = GenerateOcrLogJson();

            JObject wrapperObject = string.IsNullOrEmpty(propertyName) ? jsonObject : new JObject(new JProperty("OCRLOG", jsonObject));

            return JsonConvert.SerializeObject(wrapperObject, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }

    static class OCRLogSynchronizeSerivice
    {
        /// <summary>
        /// Holds serialized log records in send order. Index 0 is always the next one
        /// UploadOcrLogQue tries, and an entry leaves only after its upload succeeds.
        /// </summary>
        internal static List<string> OcrLogQue = new List<string>();
        /// <summary>
        /// Dictionary.Add throws on a repeated key, and SetOcrLogForSending swallows that
        /// exception. The first log stored for a request id is therefore kept and later ones are
        /// dropped.
        /// </summary>
        internal static Dictionary<string, string> OcrLogQueDict = new();

        /// <summary>
        /// Returns true only when the response is non-empty, parses as XML, and has a root element
        /// not named "Error". "&lt;Ok/&gt;" gives true; "&lt;Error&gt;…&lt;/Error&gt;", "" and any
        /// non-XML text give false, the last because the parse exception is caught.
        /// </summary>
        static bool IsSyncResponseOk(string response)
        {
            if (!String.IsNullOrEmpty(response))
            {
                try
                {
                    XElement innerXmlResponse = XElement.Parse(response);
                    if (innerXmlResponse == null)
                    {
                        return false;
                    }

                    if (innerXmlResponse.Name.LocalName == "Error")
                    {
                        return false;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Each queued string is parsed back into a JObject, so the file holds an array of objects
        /// rather than an array of quoted strings. With no try block, an entry that fails to parse
        /// throws out of the method before anything is written. An empty queue writes "[]".
        /// </summary>
        public async static Task SaveUploadQue()
        {
            var ocrLogsArray = new JArray();

            foreach (var ocrLog in OcrLogQue)
            {
                var jsonObject = JObject.Parse(ocrLog);
                ocrLogsArray.Add(jsonObject);
            }

            var ocrLogsJsonString = JsonConvert.SerializeObject(ocrLogsArray, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            await Interface.FileHelper.WriteTextAsync($"OcrLogElementsToSync.Json", ocrLogsJsonString);
        }

        /// <summary>
        /// Nothing is awaited, so this completes synchronously. A duplicate or null request id
        /// makes Add throw, and the empty catch leaves the dictionary unchanged.
        /// </summary>
        public static async Task SetOcrLogForSending(string requestId, string ocrLog)
        {
                try
                {
                    OcrLogQueDict.Add(requestId, ocrLog);
                }
                catch { }
        }

        public static async Task UploadOcrLogQue()
        {
            // Any exception from fetching the token, sending or checking ends the loop silently in
            // the empty catch. Entries not yet removed stay queued for a later call.
            try
            {
                while (OcrLogQue.Any())
                {
                    // The entry is read without removal so that it stays queued until the server
                    // confirms it.
                    var ocrLog = OcrLogQue[0];


                    // A fresh token is fetched on every pass. An empty token stops the loop and
                    // leaves the rest of the queue untouched.
                    var accessToken = await DataStructure.GetAccessToken();
                    if (!String.IsNullOrEmpty(accessToken))
                    {
                        var url = $"{DataStructure.WebDalrodexOnlineUrl}/api/{DataStructure.WebApiOnlineUrlVersion}/company/" +
                                    $"{DataStructure.WebCompanyGuid}/App/ReceiveOcrLog";

                        // The record is sent as the content of a file named "OCRLog.json" to the
                        // company's ReceiveOcrLog endpoint.
                        var response = await Interface.WebServiceHelper.WebSendSavedImageAsync(ocrLog, "OCRLog.json", url, accessToken, true);
                        bool syncResponseOk = IsSyncResponseOk(response);

                        if (syncResponseOk)
                        {
                            // The loop breaks on failure instead of skipping the entry, so order
                            // is kept and a rejected entry blocks those behind it. With queue [A,
                            // B, C], if A succeeds and B gets "<Error/>", the queue becomes [B,
                            // C].
                            OcrLogQue.RemoveAt(0);
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch
            {

            }
        }
    }
}
