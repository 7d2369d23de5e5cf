/*
 * Sends one locally stored document (a receipt, mileage, settlement or per diem record) to the
 * online service and turns the reply into a new local state. SendDocumentEntirely builds the XML
 * package for the document's kind, writes it to a temporary file, and uses CreateMultiContentList
 * to bundle it with the image attachments into one multipart upload. The reply is cut down by
 * GetDocumentFromResponse and read by ParseExpenseId; on failure ExpenseIsProcessed maps the
 * server's error text to a numeric continuation code that picks the next ExpenseStatus. Separate
 * paths send delete (deprecated) and reconcile requests, and helper methods build and recognise
 * the file names that attachments are stored under.
 */
using ZennoRa.Interface;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Newtonsoft.Json;
using System.ComponentModel;
using ZennoRa.Resx;
using System.Collections;
using ExifLib;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.ComponentModel.DataAnnotations;
using Microsoft.AppCenter.Analytics;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads the HttpStatusCode attribute when the reply's root element is named Error. Any
        /// other root gives an empty string, and a root of Error without that attribute gives null.
        /// An empty or null reply counts as a server failure ("500"), except when the document is
        /// already completed, which gives an empty string. Unparseable XML also gives an empty
        /// string, so callers only ever see "500" from an empty reply or from an Error element that
        /// says so.
        /// </summary>
        private string GetHttpStatusCode(string responseXml)
        {
            string errMessage;

            try
            {
                string httpStatusXml = "";

                // An empty reply never reaches XElement.Parse, because parsing it would throw and
                // end up as an empty string in the catch below instead of "500".
                if (!string.IsNullOrEmpty(responseXml))
                {
                    XElement xmlStatus = XElement.Parse(responseXml);
                    XName rootName = xmlStatus.Name;
                    if (rootName != null && rootName.LocalName == "Error")
                        httpStatusXml = (string)xmlStatus.Attribute("HttpStatusCode");
                }
                else
                {
                    //500 internal Server error
                    errMessage = DocumentCompleted ? string.Empty : "500";
                    return errMessage;
                }

                errMessage = httpStatusXml;
            }
            catch
            {
                // Malformed XML means "no status code", not a failure, so the caller then depends
                // only on IsErrorResponse.
                errMessage = string.Empty;
            }

            return errMessage;
        }
        /// <summary>
        /// Returns true when the error has been dealt with and the document must not simply be sent
        /// again as it is. allowContinue tells SendDocumentEntirely what to do next: 0 stop
        /// sending, 1 the document was already updated elsewhere, 2 a newer API rejected the update
        /// so a synchronize is needed, 3 server error, 4 the settlement was already sent or is
        /// missing, 5 an attachment could not be added. A false result with attempts left means the
        /// upload will be tried again.
        /// </summary>
        private bool ExpenseIsProcessed(string responseXml, out int allowContinue)
        {
            string errMessage = this.IsErrorResponse(responseXml);
            string errorHttpStatusCode = GetHttpStatusCode(responseXml);
            // Stays 0 unless one of the branches below sets it, and 0 is also the value the caller
            // sees when there is no error at all.
            allowContinue = 0;

            // Enters only when IsErrorResponse reported a message or the status code is "500", so
            // a successful reply leaves the attempt counter alone.
            if (!string.IsNullOrEmpty(errMessage) || errorHttpStatusCode == "500")
            {
                // Upper-casing the message, and each pattern below, makes every match
                // case-insensitive; for example "exp-unable-to-update" still matches
                // "EXP-UNABLE-TO-UPDATE".
                string printErrMessage = errMessage.ToUpper();
                string debugInformation = string.Empty;

                // Counted on each failed reply; once it passes 20, an error that matches no
                // pattern is treated as final (see the end of this block).
                NumberOfSendAttempt++;

                try
                {
                    // The id and company go into each attention entry as context, prefixed with a
                    // number that identifies the branch; if building this text throws, the entries
                    // carry only the number.
                    debugInformation = "Id=" + ExpenseId.ToString() + " Company=" + DataStructure.CurrentCompanyName;
                }
                catch
                {
                    debugInformation = string.Empty;
                }
                // A 500 sets code 3 and skips the two attachment and concurrency checks, but the
                // message still goes through the pattern checks below, and a match there
                // overwrites the code.
                if (errorHttpStatusCode == "500")
                {
                    allowContinue = 3;
                }
                else
                {
                    // Attachment or data file failures return at once with code 5 and record no
                    // attention text.
                    if (printErrMessage.Contains("ERROR_ADDINGFILETOCONTENT_ATTACHMENTFILE") || printErrMessage.Contains("ERROR_ADDINGFILETOCONTENT_DATAFILE"))
                    {
                        allowContinue = 5;
                        return true;
                    }

                    // Both messages log an attention entry, but only "already updated elsewhere"
                    // gives code 1; a GUID mismatch keeps code 0, so the caller marks the document
                    // as not to be sent again.
                    if (printErrMessage.Contains("This expense has already been updated elsewhere".ToUpper()) || printErrMessage.Contains("Not a valid combination of company- and receiptGUID".ToUpper()))
                    {
                        string expenseAttention = printErrMessage.Contains("This expense has already been updated elsewhere".ToUpper()) ? DalrodexResources.AttentionInfo_AlreadyUpdated : DalrodexResources.AttentionInfo_NoMatch;
                        this.AddExpenseAttention(expenseAttention, "10 - " + debugInformation);

                        allowContinue = printErrMessage.Contains("This expense has already been updated elsewhere".ToUpper()) ? 1 : 0;
                        return true;
                    }
                }

                // A missing expense is final: it logs an attention entry and returns true with
                // whatever code is already set, which is 3 after a 500 and 0 otherwise.
                if (printErrMessage.Contains("No expense was found with the given parameters".ToUpper()))
                {
                    string expenseAttention = DalrodexResources.UploadeComplete_ExpenseNotFound_Err;
                    this.AddExpenseAttention(expenseAttention, "11 - " + debugInformation);

                    return true;
                }
                // Each "unable" pattern follows the same rule: API version 1 logs a "cannot
                // update, synchronize" attention entry and keeps code 0, while later versions log
                // nothing and return code 2 so the caller can request a synchronize. The checks
                // run in order and the first match returns.
                if (printErrMessage.Contains("EXP-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "12 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }


                    return true;
                }
                if (printErrMessage.Contains("MIL-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "13 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }


                    return true;
                }
                if (printErrMessage.Contains("SET-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "14 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                // A general suffix check, so any "...-NOT-FOUND" code matches here. Unlike the
                // branches before it, the non-version-1 path also logs an empty attention entry.
                if (printErrMessage.Contains("-NOT-FOUND".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "15 - " + debugInformation);
                    }
                    else
                    {
                        // The empty text records only the branch number and the context.
                        this.AddExpenseAttention(string.Empty, "15 - " + debugInformation);
                        allowContinue = 2;
                    }

                    return true;
                }
                if (printErrMessage.Contains("-UNABLE-DEPR".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "16 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                if (printErrMessage.Contains("-UNABLE-DEL".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "17 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                if (printErrMessage.Contains("-GUID-EMPTY".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "18 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                if (printErrMessage.Contains("PD-UNABLE-TO-UPDATE".ToUpper()))
                {
                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "19 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                if (printErrMessage.Contains("-IS-HISTORY".ToUpper()))
                {

                    if (DataStructure.DalrodexApiVersion == 1)
                    {
                        string expenseAttention = DalrodexResources.AttentionInfo_CannotUpdateSynchronize;
                        this.AddExpenseAttention(expenseAttention, "20 - " + debugInformation);
                    }
                    else
                    {
                        allowContinue = 2;
                    }

                    return true;
                }
                // Both settlement messages, and SET-NULL below, give code 4, which makes the
                // caller unlink the settlement and stop treating the document as completed.
                if (printErrMessage.Contains("SET-ALREADY-SENT".ToUpper()) || printErrMessage.Contains("SETTLEMENT-ALREADY-SENT".ToUpper()))
                {
                    allowContinue = 4;
                    return true;
                }
                if (printErrMessage.Contains("SET-NULL".ToUpper()))
                {
                    allowContinue = 4;
                    return true;
                }

                // An error that matches no known pattern is logged with its raw text, so the user
                // can see what the server said.
                this.AddExpenseAttention(errMessage, "19 - " + debugInformation);

                // Below 21 attempts an unmatched error returns false, so the document stays
                // eligible for another send. After a 500 with no message the code stays 3, but the
                // false result means the caller's code 3 branch is not taken.
                if (NumberOfSendAttempt > 20)
                    return true;
            }

            // Reached when there was no error, or when an unmatched error still has attempts left.
            return false;
        }

        /// <summary>
        /// Name layout: "RouImage" + UTC timestamp to the millisecond + extension. For example,
        /// "RouImage" (8 characters) + 17 digits + ".jpg" (4) gives the 29 characters that
        /// IsMobileImageFilename checks for.
        /// </summary>
        public string GenerateMileageRouteFilename(bool isThumbnailImage = false)
        {
            DateTime dt = DateTime.UtcNow;
            string ext = isThumbnailImage ? ".thm" : ".jpg";
            string mobileRoutePre = "RouImage";
            // yyyyMMddHHmmssfff is always 17 digits, which keeps the name length fixed.
            string filename = mobileRoutePre + dt.ToString("yyyyMMddHHmmssfff") + ext;

            return filename;
        }
        /// <summary>
        /// Prefixes the file name with "EXP" and the 36-character GUID, so files with the same name
        /// on different expenses do not clash; GetOriginalFilenameWithoutExpenseId removes this
        /// prefix.
        /// </summary>
        public string MakeExpenseDependedFilename(string filenameOrg, Guid expenseId)
        {
            return "EXP" + expenseId.ToString() + filenameOrg;
        }
        /// <summary>
        /// Reverses MakeExpenseDependedFilename. For example, "EXP" + 36-character GUID +
        /// "photo.jpg" gives back "photo.jpg". Any name that is too short, lacks the prefix or has
        /// an invalid GUID after it is returned as it is.
        /// </summary>
        private string GetOriginalFilenameWithoutExpenseId(string filenameWithExpenseId)
        {
            // Guid.ToString() uses the hyphenated form, so this is 36, the same length
            // MakeExpenseDependedFilename writes.
            int guidLen = Guid.NewGuid().ToString().Length;
            // The name must be longer than 39 characters, so at least one character of the
            // original name must follow the prefix.
            if ((filenameWithExpenseId.Length > guidLen + 3) && filenameWithExpenseId.StartsWith("EXP"))
            {
                string expIdStr = filenameWithExpenseId.Substring(3, guidLen);
                try
                {
                    // Guid.Parse is used only as a check here; a throw means the prefix was not a
                    // real expense id.
                    Guid tst = Guid.Parse(expIdStr);
                }
                catch
                {
                    return filenameWithExpenseId;
                }

                // Drops the 3-character "EXP" and the 36-character GUID.
                return filenameWithExpenseId.Substring(guidLen + 3);
            }
            else
                return filenameWithExpenseId;
        }
        /// <summary>
        /// Recognises image names the app generated itself: a fixed prefix, 17 digits of timestamp
        /// and a 4-character extension. Receipts accept "AppImage" names (29 characters) and "Con"
        /// names (24 characters); mileage accepts "RouImage" names (29 characters).
        /// </summary>
        public bool IsMobileImageFilename(string filename)
        {
            if (IsExpense)
            {
                // The 17 characters after the prefix must parse as a number; "AppImage" + 17 + 4 =
                // 29.
                if (filename.Length == 29 && filename.StartsWith("AppImage"))
                {
                    string timeStampStr = filename.Substring("AppImage".Length, 17);
                    try
                    {
                        Convert.ToDouble(timeStampStr);
                    }
                    catch
                    {
                        return false;
                    }

                    return true;
                }
                // "Con" + 17 + 4 = 24.
                if (filename.Length == 24 && filename.StartsWith("Con"))
                {
                    string timeStampStr = filename.Substring("Con".Length, 17);
                    try
                    {
                        Convert.ToDouble(timeStampStr);
                    }
                    catch
                    {
                        return false;
                    }

                    return true;
                }
            }
            else if (IsMileage && filename.Length == 29 && filename.StartsWith("RouImage"))
            {
                // Same layout as GenerateMileageRouteFilename produces.
                string timeStampStr = filename.Substring("RouImage".Length, 17);
                try
                {
                    Convert.ToDouble(timeStampStr);
                }
                catch
                {
                    // A RouImage name whose timestamp is not numeric still counts when it carries
                    // the "#DalrodexRouteImage" marker.
                    return filename.Contains("#DalrodexRouteImage");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes from a non-version-1 reply the list element that matches RegistrationType (2
        /// receipt, 1 mileage, 4 settlement, 8 per diem), which is what ParseExpenseId reads next.
        /// An unknown type gives an empty string, which SendDocumentEntirely treats as a server
        /// failure.
        /// </summary>
        private string GetDocumentFromResponse(string responseString)
        {
            // Version 1 replies are passed through as they are.
            if (DataStructure.DalrodexApiVersion == 1)
                return responseString;

            try
            {
                var result = XElement.Parse(responseString);

                // When the expected list element is missing, Element returns null and ToString
                // throws. The catch then returns the full reply, so an Error reply still reaches
                // ExpenseIsProcessed as it was sent.
                switch (RegistrationType)
                {
                    case 2:
                        return result.Element("ReceiptList").ToString();
                    case 1:
                        return result.Element("MileageList").ToString();
                    case 4:
                        return result.Element("SettlementList").ToString();
                    case 8:
                        return result.Element("PerDiemList").ToString();
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                // Unparseable text is also passed through untouched for the error checks.
                return responseString;
            }
        }
        /// <summary>
        /// Asks the server to mark the document as deprecated. A reply containing OK, a not-found
        /// code or an "unable to deprecate" code all count as done. Status 10 then moves to 11 and
        /// status 12 moves back to 0; any other status, and any other reply, leaves the status
        /// unchanged.
        /// </summary>
        private async Task SendDeleteExpense(string token)
        {
            string deletePackage = this.CreateDeletePackage();

            string uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/deprecated";
            var responseString = await WebServiceHelper.WebSendDeprecatedDocumentAsync(deletePackage, uriString, token);

            // Plain substring checks on the raw reply, with no XML parsing.
            if (responseString.Contains("OK") || responseString.Contains("-NOT-FOUND") || responseString.Contains("-UNABLE-DEPR"))
            {
                if (this.ExpenseStatus == 10)
                {
                    this.ExpenseStatus = 11;
                }
                else
                {
                    if (this.ExpenseStatus == 12)
                        this.ExpenseStatus = 0;
                }
            }
        }
        /// <summary>
        /// Sends the IsReconciled flag to ReconcileHistoryDocument. A GUID in the reply's text
        /// becomes the new DocumentVersionNo, and the status is set to 18 whether or not a value
        /// came back.
        /// </summary>
        private async Task SendRecocileExpense(string token)
        {
            string documentId = this.ExpenseId.ToString();
            string recStatus = this.IsReconciled.ToString();
            string documentType = string.Empty;

            // RegistrationType codes map to the server's document type names; an unknown code
            // sends an empty documentTypeEnum.
            switch (RegistrationType)
            {
                case 2:
                    documentType = "Expense";
                    break;
                case 1:
                    documentType = "Mileage";
                    break;
                case 4:
                    documentType = "Settlement";
                    break;
                case 8:
                    documentType = "PerDiem";
                    break;
                default:
                    break;
            }

            var responseString = await WebServiceHelper.WebSendReconcileAsync(DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/ReconcileHistoryDocument?" + "documentId=" + documentId + "&Reconciled=" + recStatus + "&documentTypeEnum=" + documentType, token);

            string status = string.Empty;
            try
            {
                // Value is the text inside the root element, which is expected to hold the new
                // version GUID.
                status = XElement.Parse(responseString).Value;
            }
            catch
            {
                ; //nothing to do: status = string.Empty;
            }

            // Non-GUID text updates no version, but it still gives status 18, as an empty reply
            // does.
            if (!string.IsNullOrEmpty(status))
            {
                if (Guid.TryParse(status, out Guid versionNo))
                    DocumentVersionNo = versionNo;
                this.ExpenseStatus = 18;
            }
            else
            {
                this.ExpenseStatus = 18;
            }
        }
        /// <summary>
        /// Public version of the reconcile call: it fetches its own token and does nothing without
        /// one. It leaves ExpenseStatus alone and saves locally only when the server returns a new
        /// version GUID.
        /// </summary>
        public async Task SendRecocileExpenseAsync()
        {
            string token = await DataStructure.GetAccessToken();

            if (!string.IsNullOrEmpty(token))
            {
                string documentId = this.ExpenseId.ToString();
                string recStatus = this.IsReconciled.ToString();
                string documentType = string.Empty;

                switch (RegistrationType)
                {
                    case 2:
                        documentType = "Expense";
                        break;
                    case 1:
                        documentType = "Mileage";
                        break;
                    case 4:
                        documentType = "Settlement";
                        break;
                    case 8:
                        documentType = "PerDiem";
                        break;
                    default:
                        break;
                }

                var responseString = await WebServiceHelper.WebSendReconcileAsync(DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/ReconcileHistoryDocument?" + "documentId=" + documentId + "&Reconciled=" + recStatus + "&documentTypeEnum=" + documentType, token);

                string status = string.Empty;
                // Cleared once the reply has arrived, whatever the reply says.
                this.ReconcileLineActionDescription = string.Empty;

                try
                {
                    status = XElement.Parse(responseString).Value;
                }
                catch
                {
                    ; //nothing to do: status = string.Empty;
                }

                // Saving only on a valid GUID keeps the stored version in line with the server's
                // version.
                if (Guid.TryParse(status, out Guid versionNo))
                {
                    DocumentVersionNo = versionNo;
                    await this.SaveLocalAsync();
                }
            }
        }

        /// <summary>
        /// Compares calendar dates only in local time, so today and any earlier day pass and only
        /// future dates fail.
        /// </summary>
        public bool DocumentDateIsFine()
        {
            if (this.DocumentDate.Date <= DateTime.Today.Date)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the multipart parts as pairs of [part type, file path]. The first pair is always
        /// the data file; the image attachments follow it. Returns null when the package cannot be
        /// written or the data file is not present.
        /// </summary>
        private async Task<IList<string[]>> CreateMultiContentList(string fileStr, string documentFileName, string documentDataType)
        {
            try
            {
                // With no package text nothing is written and the file must already exist; text
                // with no file name returns null at once.
                if (!string.IsNullOrEmpty(fileStr))
                {
                    if (!string.IsNullOrEmpty(documentFileName))
                        await FileHelper.WriteTextAsync(documentFileName, fileStr);
                    else
                        return null;
                }
            }
            catch
            {
                ;
            }

            // A write that threw is caught above, so this existence check is what actually stops a
            // send without its data file.
            if (!FileHelper.ExistsAsync(documentFileName))
                return null;

            List<string[]> multiContentList = new List<string[]>();
            // The data part comes first, for example ["ExpenseData", "SendDoc<guid>.expense"].
            multiContentList.Add(new string[] { documentDataType, documentFileName });

            bool routeAttachmentAdded = false;
            foreach (string attName in imageList)
            {
                // Route images become MapAttachment parts; everything else is sent as
                // OtherAttachment.
                string multiType = IsMileageRouteImage(attName) ? "MapAttachment" : "OtherAttachment";
                string fullPath = GetOrgRouteImageFilename(attName);
                // A stored name with no extension is tried against each allowed image extension in
                // turn, and ".jpg" is used when none of them exists.
                bool checkForImgExt = string.IsNullOrEmpty(Path.GetExtension(fullPath));
                string fullPathName = string.Empty;
                if (checkForImgExt)
                {
                    foreach (string ext in DataStructure.AllowedImageExtensionList)
                    {
                        var fpn = fullPath + ext;
                        if (FileHelper.ExistsAsync(Path.GetFileName(fpn)))
                        {
                            fullPathName = fpn;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(fullPathName))
                        fullPathName = fullPath + ".jpg";
                }
                else
                    fullPathName = fullPath;

                var fileName = Path.GetFileName(fullPathName);
                // A missing file is only reported to analytics; the part is still added and sent.
                if (string.IsNullOrEmpty(fileName) || !FileHelper.ExistsAsync(fileName))
                {
                    Analytics.TrackEvent("AttachmentMissingWhenSending", new Dictionary<string, string> {
                         { "File Name", fileName } });
                }

                // Mileage takes at most one map image, and takes other images only when mileage
                // attachments are allowed. Other document kinds take every image.
                if (IsMileage)
                {
                    if ((multiType == "MapAttachment" && !routeAttachmentAdded) || (multiType == "OtherAttachment" && DataStructure.AllowMileageAttachment))
                    {
                        multiContentList.Add(new string[] { multiType, fullPathName });
                        if (!routeAttachmentAdded && multiType == "MapAttachment")
                            routeAttachmentAdded = true;
                    }
                }
                else
                {
                    multiContentList.Add(new string[] { multiType, fullPathName });
                }

                // When mileage attachments are not allowed, only the first image in imageList is
                // looked at. With [route, photo] the route is added; with [photo, route] neither
                // is.
                if (IsMileage && !DataStructure.AllowMileageAttachment)
                    break;
            }

            return multiContentList;
        }
        /// <summary>
        /// Sends the whole document with its attachments and sets the resulting status. The
        /// document kind chooses the data type, the package, the temporary file extension and the
        /// endpoint. On success the status becomes 3 or 4 depending on the settlement and
        /// completion state; on failure the code from ExpenseIsProcessed picks one branch below.
        /// settlementCompleted changes success into only setting DocumentCompleted.
        /// </summary>
        private async Task SendDocumentEntirely(string token, bool settlementCompleted = false)
        {
            string documentPackage = string.Empty;
            string uriString = string.Empty;
            string fileNameTemp = string.Empty;
            string documentDataType = string.Empty;

            // The first matching kind wins. If none matches, the package stays empty and the final
            // else marks the document for a later sync.
            if (IsMileage)
            {
                documentDataType = "MileageData";
                documentPackage = CreateMileagePackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".mileage";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/Mileage/" + "AppReceiveMileageEntirely" + "?userId=" + DataStructure.SessionAppId + "&updatetype=all" + "&source=App";
            }
            else if (IsExpense)
            {
                documentDataType = "ExpenseData";
                documentPackage = CreateExpensePackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".expense";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/" + "AppReceiveExpenseEntirely" + "?userId=" + DataStructure.SessionAppId + "&updatetype=all" + "&source=App";

            }
            else if (IsSettlement)
            {
                documentDataType = "SettlementData";
                documentPackage = CreateSettlementPackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".settlement";
                // Settlements use the V2 endpoint with updatetype=ItemOnly; the other kinds send
                // updatetype=all.
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/Settlement/" + "AppReceiveSettlementEntirelyV2" + "?userId=" + DataStructure.SessionAppId + "&updatetype=ItemOnly" + "&source=App";
            }
            else if (IsPerDiem)
            {
                documentDataType = "PerDiemData";
                documentPackage = CreatePerDiemPackage();
                fileNameTemp = "SendDoc" + Guid.NewGuid().ToString() + ".perdiem";
                uriString = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/PerDiem/" + "AppReceivePerDiemEntirely" + "?userId=" + DataStructure.SessionAppId + "&updatetype=all" + "&source=App";
            }

            if (!string.IsNullOrEmpty(documentPackage))
            {
                var multiContentList = await this.CreateMultiContentList(documentPackage, fileNameTemp, documentDataType);

                // Without a data file nothing is sent and the status is not changed.
                if (multiContentList == null)
                {
                    return;
                }

                string responseString = string.Empty;
                responseString = await WebServiceHelper.WebSendDocumentEntirelyAsync(multiContentList, uriString, documentDataType, token);

                // The temporary package file is deleted once the upload has returned, whatever the
                // result.
                await FileHelper.DeleteFileAsync(fileNameTemp);

                // The cut-down document goes to ParseExpenseId for success, and to
                // ExpenseIsProcessed for errors.
                var returnDocument = GetDocumentFromResponse(responseString);
                var sendOk = this.ParseExpenseId(returnDocument);

                int allowContinue = 0;

                if (!sendOk)
                {
                    bool errorFound;
                    // An empty document, whether from an empty reply or an unknown type, is
                    // treated as a server failure (code 3) without asking ExpenseIsProcessed.
                    if (string.IsNullOrEmpty(returnDocument))
                    {
                        errorFound = true;
                        allowContinue = 3; //Send next expense                       
                    }
                    else
                    {
                        errorFound = this.ExpenseIsProcessed(returnDocument, out allowContinue);
                    }

                    // Code 0 is final: status 4 and no more sends. When errorFound is false (an
                    // unmatched error with attempts left), no branch runs and the status stays as
                    // it was.
                    if (errorFound && allowContinue == 0)
                    {
                        this.ExpenseStatus = 4;
                        //Don't send this documet any more
                    }
                    else if (errorFound && allowContinue == 1)
                    {
                        // Code 1 also ends sending, but first clears the attention log and the
                        // attempt counter.
                        this.ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;

                        this.ExpenseStatus = 4;
                        //Don't send this documet any more
                    }
                    else if (errorFound && allowContinue == 2)
                    {
                        // Code 2 returns the document to status 3 and raises the folder's
                        // synchronize flag so the server copy can be fetched.
                        this.ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;

                        this.ExpenseStatus = 3;
                        App.ExpensesFolder.expenseInfoPart.SynchronizeIsNeeded = true;
                    }
                    else if (errorFound && allowContinue == 3)
                    {
                        // Code 3 on API version 1 puts a document with no server id back to status
                        // 0 and one with an id to status 3; later versions always use 3.
                        if (DataStructure.IsApiVersion1)
                            this.ExpenseStatus = this.ExpenseId == Guid.Empty ? 0 : 3;
                        else
                            this.ExpenseStatus = 3;

                        this.NumberOfSendAttempt = 0;

                        // On later versions the sync flag is 2 for a completed document and 1
                        // otherwise.
                        if (DataStructure.IsApiVersion1)
                            this.DocumentNeedToFinishSyncWithOnline = 2;
                        else
                            this.DocumentNeedToFinishSyncWithOnline = this.DocumentCompleted ? 2 : 1;

                        // A completed document loses its completed flag, and its description is
                        // reported to the folder as an unknown send error.
                        if (this.DocumentCompleted)
                        {
                            App.ExpensesFolder.expenseInfoPart.UnknownErrorSendingDocument = this.Description;
                            this.DocumentCompleted = false;
                        }
                    }
                    else if (errorFound && allowContinue == 4)
                    {
                        // Code 4 follows the same status rules as code 3.
                        if (DataStructure.IsApiVersion1)
                        {
                            this.ExpenseStatus = this.ExpenseId == Guid.Empty ? 0 : 3;
                        }
                        else
                        {
                            this.ExpenseStatus = 3;
                            // On later versions a receipt, mileage or per diem record is unlinked
                            // from its settlement; a settlement keeps its own id.
                            if (!this.IsSettlement)
                                this.SettlementGuid = Guid.Empty;
                        }

                        this.NumberOfSendAttempt = 0;

                        if (DataStructure.IsApiVersion1)
                            this.DocumentNeedToFinishSyncWithOnline = 2;
                        else
                            this.DocumentNeedToFinishSyncWithOnline = this.DocumentCompleted ? 2 : 1;

                        // The description is reported to the folder, and the document always
                        // becomes not completed here.
                        App.ExpensesFolder.expenseInfoPart.SettlementAlreadySentDescriptionString = this.Description;
                        this.DocumentCompleted = false;
                    }
                    else if (errorFound && allowContinue == 5)
                    {
                        // Code 5 keeps the document at status 3 and raises the folder flag that an
                        // attachment could not be added.
                        this.ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;

                        this.ExpenseStatus = 3;
                        App.ExpensesFolder.expenseInfoPart.NotPossibleToAddAttachment = true;
                    }
                }
                else
                {
                    // Success with a server id. If the id is empty and this is not a settlement
                    // completion, nothing changes.
                    if (this.ExpenseId != Guid.Empty && !settlementCompleted)
                    {
                        this.UpdateFieldMapping();
                        this.SetSubmittedByDelegation();

                        this.ClearExpenseAttentionLog();
                        this.NumberOfSendAttempt = 0;

                        // A linked settlement keeps a child document at status 3. On non-version-1
                        // APIs with no settlement, the status depends on completion instead: not
                        // completed gives status 3, completed gives status 4.
                        bool hasSettlement = false;
                        if (this.IsExpense || this.IsMileage || this.IsPerDiem)
                        {
                            if (this.GetSettlementGuid() != Guid.Empty)
                            {
                                hasSettlement = true;
                            }
                        }
                        if (DataStructure.DalrodexApiVersion != 1 && this.GetSettlementGuid() == Guid.Empty)
                            hasSettlement = !this.DocumentCompleted;

                        // Status 4 with no settlement on a settlement document also completes all
                        // items in that settlement.
                        this.ExpenseStatus = hasSettlement ? 3 : 4;
                        this.AttachmentsIsChanged = false;
                        this.LastModified = DateTime.Today;

                        if (this.IsSettlement && !hasSettlement)
                        {
                            await App.ExpensesFolder.CompleteSettlementItemsAsync(this.ExpenseId);
                        }
                    }
                    else if (settlementCompleted)
                    {
                        // A completion upload only marks the document completed; the status and
                        // the attention log are left alone.
                        this.DocumentCompleted = true;
                    }
                }
            }
            else
            {
                // No package was produced, so the document waits at status 3 and is marked for a
                // later sync.
                DocumentNeedToFinishSyncWithOnline = 1;
                this.ExpenseStatus = 3;
            }
        }
        /// <summary>
        /// Records the delegate user on the document only when the current session is a delegation.
        /// </summary>
        private void SetSubmittedByDelegation()
        {
            if (DataStructure.IsDelegateSession)
            {
                this.UpdatedByDelegationUser = DataStructure.AppUserId;
                this.UpdatedByDelegationUserName = DataStructure.FullUserName;
            }
        }
        /// <summary>
        /// Stores the merchant and the values of the dynamic fields for a sent receipt. It needs
        /// the version flag, a receipt and a server id, and does nothing when the expense page has
        /// no field definitions.
        /// </summary>
        private void UpdateFieldMapping()
        {
            if (DataStructure.EMVersionFrom1200 && this.IsExpense && this.ExpenseId != Guid.Empty)
            {
                IList<FieldDefinition> fields = DataStructure.GetPageFields(2); //Expense page

                if (fields != null)
                {
                    // The merchant row is inserted only once per expense and only when a merchant
                    // name is known.
                    if (!DataStructure.FieldMappingExist(this.ExpenseId))
                    {
                        if (!string.IsNullOrEmpty(this.FieldMappingMerchantName))
                        {
                            DataStructure.InsertFieldMapping(this.ExpenseId, this.FieldMappingMerchantName, this.FieldMappingCreditCardId, DateTime.Now);
                        }
                    }

                    foreach (var field in fields)
                    {
                        // Only fields of type 2 are mapped, and CURRENCY is left out.
                        if (field.FieldType == 2)
                        {
                            string fieldName = field.FieldName;

                            if (fieldName != "CURRENCY")
                            {
                                string fieldValue = this.GetFieldValue(fieldName);

                                DataStructure.UpdateFieldMapping(this.ExpenseId, fieldName, fieldValue, DateTime.Now);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds Root/&lt;List&gt;/&lt;Item Id="..."&gt; for the deprecated endpoint. For a
        /// receipt this gives Root/DeprecatedReceiptList/DeprecatedReceipt with the expense id. The
        /// names are set only for types 2, 1, 4 and 8.
        /// </summary>
        private string CreateDeletePackage()
        {
            XElement root = new XElement("Root");
            string ListElementName = string.Empty;
            string ElementName = string.Empty;

            switch (this.RegistrationType)
            {
                case 2:
                    ListElementName = "DeprecatedReceiptList";
                    ElementName = "DeprecatedReceipt";
                    break;
                case 1:
                    ListElementName = "DeprecatedMileageList";
                    ElementName = "DeprecatedMileage";
                    break;
                case 4:
                    ListElementName = "DeprecatedSettlementList";
                    ElementName = "DeprecatedSettlement";
                    break;
                case 8:
                    ListElementName = "DeprecatedPerDiemList";
                    ElementName = "DeprecatedPerDiem";
                    break;
                default:
                    break;
            }

            XElement listElement = new XElement(ListElementName);

            XElement nod = new XElement(ElementName);
            // Only the id is sent; the server needs nothing else to deprecate the document.
            nod.SetAttributeValue("Id", this.ExpenseId);

            listElement.Add(nod);
            root.Add(listElement);

            return root.ToString();
        }
        /// <summary>
        /// Turns this expense into one ReceiptAllocation element at the given position in its
        /// parent's list; returns null when the generated text does not parse.
        /// </summary>
        public XElement CreateAllocationExpense(int order)
        {
            string allocationExpensePack = this.CreateExpensePackage(true, order);

            try
            {
                return XElement.Parse(allocationExpensePack);
            }
            catch
            {
                // XContainer.Add ignores null, so a failed allocation is left out of the parent's
                // Allocations.
                return null;
            }
        }
        /// <summary>
        /// Serialises a receipt to XML. The allocation form drops Id, DocumentDate, CountryRegion
        /// and CurrencyCode and adds Order and SystemCreatedAllocation. Only the top-level form
        /// nests Allocations, so allocations go one level deep. Attributes set to null are removed
        /// by SetAttributeValue, so empty optional fields leave no attribute behind.
        /// </summary>
        private string CreateExpensePackage(bool isAllocationExpense = false, int order = 0)
        {
            // The root name tells the server whether this is a whole receipt or one split line.
            XElement receiptElem = isAllocationExpense ? new XElement("ReceiptAllocation") : new XElement("Receipt");

            CultureInfo culture = CultureInfo.InvariantCulture;
            receiptElem.SetAttributeValue("EmployeeNo", this.EmployeeNo);
            // A new receipt has no server id yet, so the Id attribute is left out until
            // ParseExpenseId sets one.
            if (!isAllocationExpense)
            {
                if (ExpenseId != Guid.Empty)
                    receiptElem.SetAttributeValue("Id", this.ExpenseId);
            }
            receiptElem.SetAttributeValue("Description", this.Description);
            receiptElem.SetAttributeValue("Description2", this.Description2);

            if (!isAllocationExpense)
            {
                // Only the date part is sent, written in the invariant general format, so the time
                // always appears as midnight.
                string rspDate = DocumentDate.Date.ToString(culture);
                receiptElem.SetAttributeValue("DocumentDate", rspDate);
                receiptElem.SetAttributeValue("CountryRegion", this.CountryRegion);
                receiptElem.SetAttributeValue("CurrencyCode", this.CurrencyCode);
            }
            if (isAllocationExpense)
            {
                receiptElem.SetAttributeValue("Order", order);
                receiptElem.SetAttributeValue("SystemCreatedAllocation", this.SystemCreatedAllocation ? "1" : "0");
            }

            // Each amount is parsed by GetDoubleValueFromString and written with the invariant "G"
            // format, so "133,16" typed with a comma becomes "133.16" if that parser accepts it.
            // An empty amount is sent as "0".
            string valueStr = "0";
            if (!string.IsNullOrEmpty(this.Amount))
            {
                double aval = DataStructure.GetDoubleValueFromString(this.Amount);
                valueStr = aval.ToString("G", culture); //C# double to WS decimal format, e.g '133.16', JAVA BigDecimal format 
            }
            receiptElem.SetAttributeValue("Amount", valueStr);

            valueStr = "0";
            if (!string.IsNullOrEmpty(this.AmountLCY))
            {
                double aval = DataStructure.GetDoubleValueFromString(this.AmountLCY);
                valueStr = aval.ToString("G", culture); //C# double to WS decimal format, e.g '133.16', JAVA BigDecimal format 
            }
            receiptElem.SetAttributeValue("AmountLCY", valueStr);
            receiptElem.SetAttributeValue("ReceiptType", this.ExpenseType);
            receiptElem.SetAttributeValue("PaymentType", this.PaymentType);

            valueStr = "0";
            if (!string.IsNullOrEmpty(this.TaxAmount1))
            {
                double aval = DataStructure.GetDoubleValueFromString(this.TaxAmount1);
                valueStr = aval.ToString("G", culture); //C# double to WS decimal format, e.g '133.16', JAVA BigDecimal format 
            }
            receiptElem.SetAttributeValue("TaxAmount1", valueStr);

            valueStr = "0";
            if (!string.IsNullOrEmpty(this.TaxAmount2))
            {
                double aval = DataStructure.GetDoubleValueFromString(this.TaxAmount2);
                valueStr = aval.ToString("G", culture); //C# double to WS decimal format, e.g '133.16', JAVA BigDecimal format 
            }
            receiptElem.SetAttributeValue("TaxAmount2", valueStr);

            valueStr = "0";
            if (!string.IsNullOrEmpty(this.AmountIncludingTax))
            {
                double aval = DataStructure.GetDoubleValueFromString(this.AmountIncludingTax);
                valueStr = aval.ToString("G", culture); //C# double to WS decimal format, e.g '133.16', JAVA BigDecimal format 
            }
            receiptElem.SetAttributeValue("AmountIncludingTax", valueStr);

            // The settlement link is sent only when there is one.
            if (this.SettlementGuid != Guid.Empty)
                receiptElem.SetAttributeValue("SettlementId", this.SettlementGuid);

            receiptElem.SetAttributeValue("TransactionDescription", this.TransactionDescription);
            receiptElem.SetAttributeValue("Merchant", this.Merchant);

            receiptElem.SetAttributeValue("MerchantLegalName", this.MerchantLegalName);
            receiptElem.SetAttributeValue("MerchantVATRegNo", this.MerchantVatNumber);
            receiptElem.SetAttributeValue("OCRAttachmentType", this.OcrDocumentType);
            receiptElem.SetAttributeValue("InvoiceNo", this.InvoiceNumber);

            // The OCR provider attributes are always present, as an empty string when not known.
            receiptElem.SetAttributeValue("OcrProviderId", !string.IsNullOrEmpty(this.OcrProviderId) ? this.OcrProviderId : string.Empty);
            receiptElem.SetAttributeValue("OcrProviderIdFileName", !string.IsNullOrEmpty(this.OcrProviderIdFileName) ? this.OcrProviderIdFileName : string.Empty);

            // The version is sent only when known, so the server can detect updates made elsewhere
            // (the "already updated elsewhere" error).
            if (this.DocumentVersionNo != Guid.Empty)
                receiptElem.SetAttributeValue("DocumentVersionNo", this.DocumentVersionNo);

            // Completion is sent only as "1"; an incomplete document has no DocumentCompleted
            // attribute.
            if (DocumentCompleted)
                receiptElem.SetAttributeValue("DocumentCompleted", "1");

            var dynamicFieldsElem = this.CreateDynamicFieldsXml();
            receiptElem.Add(dynamicFieldsElem);

            // The Attendees element appears only when there is at least one attendee.
            if (this.attendeeList != null)
            {
                if (this.attendeeList.Any())
                {
                    XElement attendeesList = new XElement("Attendees");
                    foreach (AttendeeDetail attend in this.attendeeList)
                    {
                        XElement attendee = new XElement("Attendee");

                        attendee.SetAttributeValue("Type", attend.Type.ToString());
                        attendee.SetAttributeValue("Name", attend.Name);
                        attendee.SetAttributeValue("Company", attend.Company);

                        attendeesList.Add(attendee);
                    }

                    receiptElem.Add(attendeesList);
                }
            }
            // Allocations are included only for a top-level receipt that has them switched on and
            // has at least one.
            if (!isAllocationExpense && this.HaveAllocations)
            {
                if (this.allocationList != null)
                {
                    if (this.allocationList.Any())
                    {
                        XElement allocations = new XElement("Allocations");
                        // Orders start at 0 and follow the list order, so three allocations get 0,
                        // 1 and 2.
                        int allocationOrder = 0;
                        foreach (Expense allocExp in this.allocationList)
                        {
                            var expAlloc = allocExp.CreateAllocationExpense(allocationOrder++);
                            allocations.Add(expAlloc);
                        }

                        receiptElem.Add(allocations);
                    }
                }
            }

            dynamicFieldsElem = null; //memory handling

            return receiptElem.ToString();
        }
    }
}
