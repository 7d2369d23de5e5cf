using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.ApplicationModel;
using ZennoRa.PushNotification;

namespace ZennoRa.Interface;

/// <summary>
/// Sends every server call of the app (the members of <see cref="IWebServiceHelper"/>) and answers
/// the device questions around them. A web member returns the reply body whatever its status, and
/// an empty string when no answer came; it throws <see cref="ConnectionNotAllowedException"/>
/// when the Wi-Fi-only setting forbids the current network.
/// </summary>
public static class WebServiceHelper
{
    /// <summary>
    /// Environment variable holding a base address (e.g. http://127.0.0.1:5080) that every request
    /// is sent to instead, with the path and query the code built.
    /// </summary>
    public const string ServerUrlVariable = "ZENNORA_SERVER_URL";

    /// <summary>
    /// Seconds a call waits for its answer when it is given no timeout of its own.
    /// </summary>
    private const double DefaultTimeoutSeconds = 100;

    /// <summary>
    /// One client for the whole app; each request carries its own timeout.
    /// </summary>
    internal static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Number of running background tasks; the screen is kept on while it is above zero.
    /// </summary>
    private static int backgroundTaskCount;

    #region Sending

    /// <summary>
    /// The address a request really goes to: the one built, or the base address from
    /// ZENNORA_SERVER_URL with the built path and query.
    /// </summary>
    internal static Uri ResolveUri(string url)
    {
        var uri = new Uri(url);
        string baseUrl = Environment.GetEnvironmentVariable(ServerUrlVariable);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return uri;
        }
        return new Uri(baseUrl.TrimEnd('/') + uri.PathAndQuery);
    }

    /// <summary>
    /// Throws when the Wi-Fi-only setting forbids the current network.
    /// </summary>
    private static void CheckConnectionAllowed()
    {
        if (!DataStructure.IsConnectionAllowed)
        {
            throw new ConnectionNotAllowedException(DataStructure.ConnectionNotAllowedMsg);
        }
    }

    /// <summary>
    /// Sends one request (POST with a body, GET without) and returns the reply, or null when no
    /// answer came.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(string requestUri, HttpContent content, string token, double timeoutSeconds, CancellationToken ct = default)
    {
        CheckConnectionAllowed();
        try
        {
            using var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, ResolveUri(requestUri)) { Content = content };
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : DefaultTimeoutSeconds));
            var response = await Client.SendAsync(request, cts.Token);
            await response.Content.LoadIntoBufferAsync();
            return response;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends one request and returns the reply body, or an empty string when no answer came.
    /// </summary>
    private static async Task<string> SendForStringAsync(string requestUri, HttpContent content, string token, double timeoutSeconds = DefaultTimeoutSeconds, CancellationToken ct = default)
    {
        using var response = await SendAsync(requestUri, content, token, timeoutSeconds, ct);
        if (response == null)
        {
            return string.Empty;
        }
        try
        {
            return await response.Content.ReadAsStringAsync() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static HttpContent XmlContent(string xml) => new StringContent(xml ?? string.Empty, Encoding.UTF8, "application/xml");

    /// <summary>
    /// Adds a file as one form part; a file that cannot be read is left out.
    /// </summary>
    private static void AddFilePart(MultipartFormDataContent form, string partName, string path, string fileName = null)
    {
        try
        {
            if (!Path.IsPathRooted(path))
            {
                path = FileHelper.GetFilePath(path);
            }
            var part = new ByteArrayContent(File.ReadAllBytes(path));
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, partName, fileName ?? Path.GetFileName(path));
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region Auth server

    public static Task<string> WebTestConnectionAsync(string username, string password, string accessTokenUrl)
    {
        return WebGetAccessTokenAsync(username, password, null, accessTokenUrl);
    }

    /// <summary>
    /// Returns "OK" when the server answered at all within the time, else an empty string.
    /// </summary>
    public static async Task<string> WebPingLoginServerConnection(string urlStr, double timeoutSeconds)
    {
        using var response = await SendAsync(urlStr, null, null, timeoutSeconds);
        return response == null ? string.Empty : DataStructure.SendDocument_OK;
    }

    /// <summary>
    /// Ends the Microsoft sign-in session on the server; the reply is not used.
    /// </summary>
    public static async Task WebWindowsLogoutAsync()
    {
        await SendForStringAsync("https://login.microsoftonline.com/common/oauth2/v2.0/logout", null, null);
    }

    public static Task<string> WebLoginRequestAsync(string requestUri, string password)
    {
        return SendForStringAsync(requestUri, new StringContent(password ?? string.Empty, Encoding.UTF8, "text/plain"), null);
    }

    public static Task<string> WebLoginRequestAsync2(string requestUri, string loginContent)
    {
        return SendForStringAsync(requestUri, XmlContent(loginContent), null);
    }

    public static Task<string> WebRequestNewPassword(string requestUri)
    {
        return SendForStringAsync(requestUri, null, null);
    }

    /// <summary>
    /// Body: &lt;AppLoginSSORequest&gt;&lt;AccessToken/&gt; when a Windows token is given, else
    /// &lt;AppLoginRequest&gt;&lt;UserName/&gt;&lt;Password/&gt;, as the login sends.
    /// </summary>
    public static Task<string> WebGetAccessTokenAsync(string username, string password, string winAccessToken, string requestUri)
    {
        XElement body = string.IsNullOrEmpty(winAccessToken)
            ? new XElement("AppLoginRequest", new XElement("UserName", username ?? string.Empty), new XElement("Password", password ?? string.Empty))
            : new XElement("AppLoginSSORequest", new XElement("AccessToken", winAccessToken));
        return SendForStringAsync(requestUri, XmlContent(body.ToString()), null);
    }

    public static Task<string> WebChangePasswordRequestAsync(string changePasswordXml, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(changePasswordXml), token);
    }

    #endregion

    #region CEM server

    public static async Task WebSendNoAttachmentInBlob(string requestUri, string attachmentInfo, string token)
    {
        await SendForStringAsync(requestUri, XmlContent(attachmentInfo), token);
    }

    public static Task<string> WebGetLoginSetupsAsync(string requestUri, string loginContent, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(loginContent), token);
    }

    public static Task<string> WebDeleteExpenseAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebDeleteAttachmentsFromExpenseAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebDeleteExpenseListAsync(string expenseListXml, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(expenseListXml), token);
    }

    public static Task<string> WebGetExpensesAsync(string requestUri, string token, double timeout = 100)
    {
        return SendForStringAsync(requestUri, null, token, timeout);
    }

    public static Task<string> WebGetDocumentAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    /// <summary>
    /// Returns the bytes, the body {4,0,4} when the server says "not found", or null when no
    /// answer came or the server failed otherwise.
    /// </summary>
    public static async Task<byte[]> WebDownloadAttachmentAsync(string uri)
    {
        using var response = await SendAsync(uri, null, null, DefaultTimeoutSeconds);
        if (response == null)
        {
            return null;
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new byte[] { 4, 0, 4 };
        }
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        return await response.Content.ReadAsByteArrayAsync();
    }

    public static Task<string> WebSendExpenseCompleteAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebSendReconcileAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebSendExpenseAsync(string expenseXml, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(expenseXml), token);
    }

    public static Task<string> WebSetCompleteForOpenDocumentAsync(string completeMsg, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(completeMsg), token);
    }

    public static Task<string> WebMoveExpenseToCompanyAsync(string moveCompanyMsg, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(moveCompanyMsg), token);
    }

    public static Task<string> WebMoveDocumentsToSettlement(string documentsContent, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(documentsContent), token);
    }

    public static Task<string> WebSendDeprecatedDocumentAsync(string deprecatedMsg, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(deprecatedMsg), token);
    }

    public static Task<string> WebSendActivityLogAsync(string activityContent, string requestUri, string token)
    {
        return SendForStringAsync(requestUri, new StringContent(activityContent ?? string.Empty, Encoding.UTF8, "text/plain"), token);
    }

    /// <summary>
    /// True when every listed file can be opened for reading.
    /// </summary>
    public static Task<bool> WebTestAccessAttachementAsync(IList<string> filePathList)
    {
        try
        {
            foreach (string filePath in filePathList ?? new List<string>())
            {
                using (File.OpenRead(Path.IsPathRooted(filePath) ? filePath : FileHelper.GetFilePath(filePath)))
                {
                }
            }
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Multipart form: one part "File" per file.
    /// </summary>
    public static Task<string> WebSendExpenseImageAsync(IList<string> filePathList, string requestUri, string token)
    {
        CheckConnectionAllowed();
        var form = new MultipartFormDataContent();
        foreach (string filePath in filePathList ?? new List<string>())
        {
            AddFilePart(form, "File", filePath);
        }
        return SendForStringAsync(requestUri, form, token);
    }

    public static Task<string> WebReOpenDocumentAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebDeleteSavedImageAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    /// <summary>
    /// Multipart form: part "Data" holds the JSON text given first (file name "Data.json", or the
    /// name given as imageFilePath when onlyOCRLog is set); unless onlyOCRLog is set, part "Image"
    /// holds the image file.
    /// </summary>
    public static Task<string> WebSendSavedImageAsync(string dataDocumentPath, string imageFilePath, string requestUri, string token, bool onlyOCRLog)
    {
        CheckConnectionAllowed();
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(dataDocumentPath ?? string.Empty, Encoding.UTF8, "application/json"), "Data", onlyOCRLog ? Path.GetFileName(imageFilePath) : "Data.json");
        if (!onlyOCRLog)
        {
            AddFilePart(form, "Image", imageFilePath);
        }
        return SendForStringAsync(requestUri, form, token);
    }

    /// <summary>
    /// Multipart form: one part per array, named by its first element and holding the file named
    /// by its second (a bare name lies under the documents folder). An unreadable file is left out.
    /// </summary>
    public static Task<string> WebSendDocumentEntirelyAsync(IList<string[]> filePathList, string requestUri, string documentDataType, string token)
    {
        CheckConnectionAllowed();
        var form = new MultipartFormDataContent();
        foreach (string[] file in filePathList ?? new List<string[]>())
        {
            if (file != null && file.Length > 1)
            {
                AddFilePart(form, file[0], file[1]);
            }
        }
        return SendForStringAsync(requestUri, form, token);
    }

    public static Task<string> WebGetFieldSetupAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebGetFieldDataAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebGetFieldMappingAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebGetFieldDependenciesAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    public static Task<string> WebGetGoogleMapKeyAsync(string requestUri, string xmlDocument, string token)
    {
        return SendForStringAsync(requestUri, XmlContent(xmlDocument), token);
    }

    public static Task<string> WebGetOcrKeyAsync(string requestUri, string token)
    {
        return SendForStringAsync(requestUri, null, token);
    }

    #endregion

    #region Google and OCR

    /// <summary>
    /// GET of a Google Maps web service; a non-empty secret key signs the URL first.
    /// </summary>
    public static Task<string> GoogleServiceRequestAsync(string secretKey, string requestUri, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(secretKey))
        {
            requestUri = Sign(requestUri, secretKey);
        }
        return SendForStringAsync(requestUri, null, null, DefaultTimeoutSeconds, ct);
    }

    /// <summary>
    /// Signs a Maps URL: HMAC-SHA1 of its path and query with the URL-safe base64 key, appended
    /// as "&amp;signature=" in URL-safe base64. An empty or unusable key leaves the URL as it is.
    /// </summary>
    public static string Sign(string url, string keyString)
    {
        if (string.IsNullOrEmpty(keyString) || string.IsNullOrEmpty(url))
        {
            return url;
        }
        try
        {
            var uri = new Uri(url);
            byte[] key = Convert.FromBase64String(keyString.Replace('-', '+').Replace('_', '/'));
            string pathAndQuery = uri.AbsolutePath + uri.Query;
            using var hmac = new HMACSHA1(key);
            byte[] hash = hmac.ComputeHash(Encoding.ASCII.GetBytes(pathAndQuery));
            string signature = Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_');
            return uri.GetLeftPart(UriPartial.Authority) + pathAndQuery + "&signature=" + signature;
        }
        catch (Exception)
        {
            return url;
        }
    }

    /// <summary>
    /// Multipart form to the OCR service: part "document" holds the image file under
    /// imageFilename, part "userDataSource" the given text; the OCR key goes as the Bearer token.
    /// </summary>
    public static Task<string> KlippaSendImageAsync(string requestUri, string imageFilePath, string imageFilename, string userDataSource, string token)
    {
        CheckConnectionAllowed();
        var form = new MultipartFormDataContent();
        AddFilePart(form, "document", imageFilePath, string.IsNullOrEmpty(imageFilename) ? null : imageFilename);
        form.Add(new StringContent(userDataSource ?? string.Empty, Encoding.UTF8), "userDataSource");
        return SendForStringAsync(requestUri, form, token);
    }

    #endregion

    #region Device

    /// <summary>
    /// 0 no network, 1 mobile data, 2 Wi-Fi, 3 another network with internet.
    /// </summary>
    public static long NetworkType()
    {
        try
        {
            var profiles = Connectivity.Current.ConnectionProfiles;
            if (profiles.Contains(ConnectionProfile.WiFi))
            {
                return 2;
            }
            if (profiles.Contains(ConnectionProfile.Cellular))
            {
                return 1;
            }
            return Connectivity.Current.NetworkAccess == NetworkAccess.Internet ? 3 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Keeps the screen on until the matching EndBeginBackgroundTask, so a long transfer is not
    /// broken off by the device going to sleep.
    /// </summary>
    public static Task StartBeginBackgroundTask()
    {
        if (Interlocked.Increment(ref backgroundTaskCount) == 1)
        {
            SetKeepScreenOn(true);
        }
        return Task.CompletedTask;
    }

    public static Task EndBeginBackgroundTask()
    {
        if (Interlocked.Decrement(ref backgroundTaskCount) <= 0)
        {
            backgroundTaskCount = 0;
            SetKeepScreenOn(false);
        }
        return Task.CompletedTask;
    }

    private static void SetKeepScreenOn(bool keepOn)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { DeviceDisplay.Current.KeepScreenOn = keepOn; } catch (Exception) { }
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// True when a push notification came while the app was not active.
    /// </summary>
    public static bool HaveNotifications()
    {
        return NotificationStructure.PushNotificationReceived;
    }

    /// <summary>
    /// The current position as "lat,lng" (invariant), or an empty string when none is known.
    /// </summary>
    public static async Task<string> LocationServiceGetCurrentLocationAsync()
    {
        try
        {
            var location = await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)))
                ?? await Geolocation.Default.GetLastKnownLocationAsync();
            if (location == null)
            {
                return string.Empty;
            }
            return location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// False when the device's location service is off or missing.
    /// </summary>
    public static async Task<bool> GpsEnabled()
    {
        try
        {
            await Geolocation.Default.GetLastKnownLocationAsync();
            return true;
        }
        catch (FeatureNotEnabledException)
        {
            return false;
        }
        catch (FeatureNotSupportedException)
        {
            return false;
        }
        catch (PermissionException)
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    #endregion
}
