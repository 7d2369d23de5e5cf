/*
 * Tests the app's server-call helper against a one-shot HttpListener on a loopback port. Each test
 * either points the process-wide server URL variable at the listener or clears it so the full URL
 * it passes is used, then calls one helper method and checks what the listener recorded or what
 * the call returned. Serve is listening before it returns, so the helper's request cannot arrive
 * too early. Tests put the variable and the Wi-Fi-only flag back because both outlive a single
 * test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ZennoRa.Interface;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>
/// ZENNORA_SERVER_URL and the Wi-Fi-only setting are process-wide, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(WebServiceHelperTests), DisableParallelization = true)]
public class WebServiceHelperCollection
{
}

/// <summary>
/// The rules the app's server calls rest on, against a loopback listener.
/// </summary>
[Collection(nameof(WebServiceHelperTests))]
public class WebServiceHelperTests
{
    /// <summary>
    /// What the listener saw of the one request it answered.
    /// </summary>
    private sealed class Seen
    {
        public string Method;
        public string PathAndQuery;
        public string Authorization;
        public string ContentType;
        public string Body;
    }

    /// <summary>
    /// Binds port 0 so the operating system picks an unused loopback port, reads that number back
    /// and releases it for the caller to bind again.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Answers one request on a free loopback port with the given status and body.
    /// </summary>
    private static (string baseUrl, Task<Seen> seen) Serve(int status = 200, string reply = "<Root/>")
    {
        int port = FreePort();
        var listener = new HttpListener();
        // HttpListener prefixes must end with a slash; the URL handed back at the end leaves it
        // off so callers can append paths that start with '/'.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The task takes exactly one request: after answering it, the finally block stops the
        // listener, so a second request finds nothing listening.
        var seen = Task.Run(async () =>
        {
            try
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                var result = new Seen
                {
                    Method = request.HttpMethod,
                    PathAndQuery = request.RawUrl,
                    Authorization = request.Headers["Authorization"],
                    ContentType = request.ContentType,
                    Body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd(),
                };
                // The status is set before any body bytes are written, because the headers go out
                // with the first write.
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                return result;
            }
            finally
            {
                listener.Stop();
            }
        });
        return ($"http://127.0.0.1:{port}", seen);
    }

    private static void SetServerUrl(string value) => Environment.SetEnvironmentVariable(WebServiceHelper.ServerUrlVariable, value);

    [Fact]
    public async Task NothingAnsweringGivesAnEmptyString()
    {
        // With the setting cleared, the given URL is used as is, and it names a port with nothing
        // listening; the helper must return an empty string rather than throw.
        SetServerUrl(null);

        string reply = await WebServiceHelper.WebGetExpensesAsync($"http://127.0.0.1:{FreePort()}/api/v2/x", "token", 5);

        Assert.Equal(string.Empty, reply);
    }

    [Fact]
    public async Task AForbiddenNetworkThrowsConnectionNotAllowed()
    {
        SetServerUrl(null);
        // The Wi-Fi-only flag is a static property reached through reflection by type name; the
        // finally block sets it back to false so later tests in this collection are not refused.
        var wifiOnly = typeof(WebServiceHelper).Assembly.GetType("ZennoRa.DataStructure").GetProperty("WiFiOnlyConnection");
        wifiOnly.SetValue(null, true);
        try
        {
            // No Wi-Fi here (NetworkType is not 2), so the Wi-Fi-only setting forbids every call.
            var ex = await Assert.ThrowsAsync<ConnectionNotAllowedException>(() => WebServiceHelper.WebGetDocumentAsync("http://127.0.0.1:1/x", "token"));
            Assert.Equal("Connection Not Allowed", ex.Message);
        }
        finally
        {
            wifiOnly.SetValue(null, false);
        }
    }

    [Fact]
    public async Task TheServerSettingKeepsPathAndQueryAndReturnsTheBody()
    {
        var (baseUrl, seen) = Serve(reply: "<int>3</int>");
        // With the setting pointing at the listener, the host of the https URL below is swapped
        // for the listener's, while path and query stay as they were.
        SetServerUrl(baseUrl);
        try
        {
            string reply = await WebServiceHelper.WebGetExpensesAsync("https://aue-cem.expenses.example/api/v2/company/C1/App/CountDocumentsForAppTransfer?userId=u1", "token");

            Assert.Equal("<int>3</int>", reply);
            // Awaiting the finished task again returns the same Seen, so each assertion can await
            // it.
            Assert.Equal("GET", (await seen).Method);
            Assert.Equal("/api/v2/company/C1/App/CountDocumentsForAppTransfer?userId=u1", (await seen).PathAndQuery);
        }
        finally
        {
            SetServerUrl(null);
        }
    }

    [Fact]
    public async Task TheTokenGoesAsBearerWithTheBodyPosted()
    {
        var (baseUrl, seen) = Serve();
        // Cleared here, so the URL passed below goes straight to the listener.
        SetServerUrl(null);

        await WebServiceHelper.WebMoveExpenseToCompanyAsync("<Receipts/>", baseUrl + "/NAVApp/1/changeexpensecompany", "abc.def");

        Assert.Equal("POST", (await seen).Method);
        Assert.Equal("Bearer abc.def", (await seen).Authorization);
        Assert.Equal("<Receipts/>", (await seen).Body);
    }

    [Fact]
    public async Task ADocumentIsSentAsOnePartPerListedFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string data = Path.Combine(dir, "SendDoc1.expense");
        string image = Path.Combine(dir, "route.jpg");
        File.WriteAllText(data, "<Receipt/>");
        File.WriteAllText(image, "JPEGDATA");
        var (baseUrl, seen) = Serve();
        SetServerUrl(null);

        await WebServiceHelper.WebSendDocumentEntirelyAsync(new List<string[]> { new[] { "ExpenseData", data }, new[] { "MapAttachment", image } }, baseUrl + "/App/AppReceiveExpenseEntirely", "ExpenseData", "t");

        var request = await seen;
        Assert.StartsWith("multipart/form-data", request.ContentType);
        // Splitting on the Content-Disposition header and dropping the text before the first one
        // leaves one chunk per part, in the order of the list passed in; the patterns accept names
        // with or without quotes.
        var parts = request.Body.Split("Content-Disposition: form-data;").Skip(1).ToList();
        Assert.Equal(2, parts.Count);
        Assert.Matches("name=\"?ExpenseData\"?;.*filename=\"?SendDoc1.expense", parts[0]);
        Assert.Contains("<Receipt/>", parts[0]);
        Assert.Matches("name=\"?MapAttachment\"?;.*filename=\"?route.jpg", parts[1]);
        Assert.Contains("JPEGDATA", parts[1]);
    }

    [Fact]
    public async Task NotFoundDownloadsAsTheThreeByteMarker()
    {
        // The recorded request is ignored; only the returned bytes matter: a 404 gives the fixed
        // bytes 4, 0, 4 instead of the body "gone".
        var (baseUrl, _) = Serve(404, "gone");
        SetServerUrl(null);

        byte[] body = await WebServiceHelper.WebDownloadAttachmentAsync(baseUrl + "/blob/x.jpg");

        Assert.Equal(new byte[] { 4, 0, 4 }, body);
    }

    [Fact]
    public void SigningAppendsTheHmacOfPathAndQuery()
    {
        byte[] key = Encoding.ASCII.GetBytes("a-known-secret-key!!");
        // The key is given to Sign in URL-safe Base64; the expected signature is HMAC-SHA1 over
        // only the path and query, encoded the same URL-safe way and appended as "&signature=".
        string urlSafeKey = Convert.ToBase64String(key).Replace('+', '-').Replace('/', '_');
        string url = "https://maps.googleapis.com/maps/api/staticmap?size=100x100&key=K";
        string expected = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.ASCII.GetBytes("/maps/api/staticmap?size=100x100&key=K")))
            .Replace('+', '-').Replace('/', '_');

        Assert.Equal(url + "&signature=" + expected, WebServiceHelper.Sign(url, urlSafeKey));
        // An empty key leaves the URL unchanged.
        Assert.Equal(url, WebServiceHelper.Sign(url, string.Empty));
    }
}
