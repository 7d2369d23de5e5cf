/*
 * Declares the contract for the app's network and device calls, with no state of its own. Most web
 * operations return a Task of string and take a request URI plus a token string, so any order such
 * as getting a token before calling members that need one is left to callers and implementations.
 * Other members return plain Task, byte arrays or bools. Three members are synchronous:
 * NetworkType, HaveNotifications and Sign.
 */
namespace ZennoRa.Interface
{
    public interface IWebServiceHelper
    {
        public Task<string> WebTestConnectionAsync(string username, string password, string accessTokenUrl);
        /// <summary>
        /// The timeout is passed as a double in seconds, so fractional values such as 2.5 can be
        /// expressed.
        /// </summary>
        public Task<string> WebPingLoginServerConnection(string urlStr, double timeoutSeconds);
        public Task WebWindowsLogoutAsync();
        public Task<string> WebLoginRequestAsync(string requestUri, string password);
        /// <summary>
        /// Same return type as the other WebLoginRequestAsync overload, but it takes a loginContent
        /// string where that overload takes a password.
        /// </summary>
        public Task<string> WebLoginRequestAsync2(string requestUri, string loginContent);
        public Task WebSendNoAttachmentInBlob(string requestUri, string attachmentInfo, string token);
        public Task<string> WebGetLoginSetupsAsync(string requestUri, string loginContent, string token);
        public Task<string> WebRequestNewPassword(string requestUri);
        public Task<string> WebDeleteExpenseAsync(string requestUri, string token);
        public Task<string> WebDeleteAttachmentsFromExpenseAsync(string requestUri, string token);
        public Task<string> WebDeleteExpenseListAsync(string expenseListXml, string requestUri, string token);
        /// <summary>
        /// This is the only member with a default argument, so callers that omit timeout get 100.
        /// </summary>
        public Task<string> WebGetExpensesAsync(string requestUri, string token, double timeout = 100);
        public Task<string> WebGetDocumentAsync(string requestUri, string token);
        /// <summary>
        /// Unlike most requests, this takes only a URI and no token, and it yields raw bytes rather
        /// than a string.
        /// </summary>
        public Task<byte[]> WebDownloadAttachmentAsync(string uri);
        public Task<string> WebSendExpenseCompleteAsync(string requestUri, string token);
        /// <summary>
        /// Takes both username and password and a separate winAccessToken string alongside the
        /// request URI.
        /// </summary>
        public Task<string> WebGetAccessTokenAsync(string username, string password, string winAccessToken, string requestUri);
        public Task<string> WebSendReconcileAsync(string requestUri, string token);
        public Task<string> WebSendExpenseAsync(string expenseXml, string requestUri, string token);
        public Task<string> WebChangePasswordRequestAsync(string changePasswordXml, string requestUri, string token);
        public Task<string> WebSetCompleteForOpenDocumentAsync(string completeMsg, string requestUri, string token);
        public Task<string> WebMoveExpenseToCompanyAsync(string moveCompanyMsg, string requestUri, string token);
        public Task<string> WebMoveDocumentsToSettlement(string documentsContent, string requestUri, string token);
        public Task<string> WebSendDeprecatedDocumentAsync(string deprecatedMsg, string requestUri, string token);
        public Task<string> WebSendActivityLogAsync(string activityContent, string requestUri, string token);
        /// <summary>
        /// Takes file paths and returns a bool instead of a server response string.
        /// </summary>
        public Task<bool> WebTestAccessAttachementAsync(IList<string> filePathList);
        public Task<string> WebSendExpenseImageAsync(IList<string> filePathList, string requestUri, string token);
        public Task<string> WebReOpenDocumentAsync(string requestUri, string token);
        public Task<string> WebDeleteSavedImageAsync(string requestUri, string token);
        public Task<string> WebSendSavedImageAsync(string dataDocumentPath, string imageFilePath, string requestUri, string token, bool onlyOCRLog);
        /// <summary>
        /// Each list entry is a string array rather than a single path, unlike the IList of string
        /// taken by WebSendExpenseImageAsync.
        /// </summary>
        public Task<string> WebSendDocumentEntirelyAsync(IList<string[]> filePathList, string requestUri, string documentDataType, string token);
        public Task<string> WebGetFieldSetupAsync(string requestUri, string token);
        public Task<string> WebGetFieldDataAsync(string requestUri, string token);
        public Task<string> WebGetFieldMappingAsync(string requestUri, string token);
        public Task<string> WebGetFieldDependenciesAsync(string requestUri, string token);
        public Task<string> WebGetGoogleMapKeyAsync(string requestUri, string xmlDocument, string token);
        public Task<string> WebGetOcrKeyAsync(string requestUri, string token);
        public long NetworkType();
        /// <summary>
        /// Declared as a pair with EndBeginBackgroundTask; nothing in the interface enforces
        /// calling them in order.
        /// </summary>
        public Task StartBeginBackgroundTask();
        public Task EndBeginBackgroundTask();
        public bool HaveNotifications();
        /// <summary>
        /// This is the only member taking a CancellationToken, so this request alone can be
        /// cancelled by the caller.
        /// </summary>
        public Task<string> GoogleServiceRequestAsync(string secretKey, string requestUri, CancellationToken ct);
        public Task<string> LocationServiceGetCurrentLocationAsync();
        public Task<bool> GpsEnabled();
        public string Sign(string url, string keyString);
        public Task<string> KlippaSendImageAsync(string requestUri, string imageFilePath, string imageFilename, string userDataSource, string token);
    }
}
