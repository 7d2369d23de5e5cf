/*
 * Calls the test server over real HTTP the way the app does: log-in and token calls, the bearer
 * check on company routes, document versioning, the shape of error replies, route distances and
 * OCR reading. Each test starts its own seeded server and wraps it in a small helper. The helper
 * builds absolute addresses, attaches the bearer token, parses the XML replies and stops the
 * server when disposed. Most tests first get a token for the fixed account and pass it to later
 * calls.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZennoRa.StubServer;

namespace ZennoRa.Tests;

/// <summary>
/// The rules of the server stand-in that the app relies on, over HTTP on a free loopback port,
/// each test with a server of its own seeded from stubs/Server/seed.xml.
/// </summary>
public class ServerTests
{
    private const string User = "anna.berger@alpine-consult.example";
    private const string Password = "Alpine#2026";
    private const string Company = "842d91bd-79e0-4831-abe6-0ff262ad0139";

    /// <summary>A started server and a client for it; disposing stops the server.</summary>
    private sealed class Running : IAsyncDisposable
    {
        /// <summary>
        /// The app, the client and the address are set by StartAsync and released in DisposeAsync;
        /// the client is separate from the server's own.
        /// </summary>
        public WebApplication App;
        public HttpClient Client;
        public string BaseUrl;

        /// <summary>An absolute address, so that a path starting "//" stays a path.</summary>
        public Uri At(string path) => new Uri(BaseUrl + path);

        public static async Task<Running> StartAsync()
        {
            // Reuses the shared server starter, then keeps its app and address along with a fresh
            // client.
            var server = await Support.ServerStandIn.StartAsync();
            return new Running { App = server.App, Client = new HttpClient(), BaseUrl = server.Url };
        }

        public async Task<XElement> PostXml(string path, string body, string token = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, At(path)) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/xml") };
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Client.SendAsync(request);
            // Every reply is parsed as XML whatever its status, so a body that isn't XML throws
            // here.
            return XElement.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Also returns the status, for the tests that check refusals.
        /// </summary>
        public async Task<(HttpStatusCode Status, XElement Body)> Get(string path, string token = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, At(path));
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Client.SendAsync(request);
            return (response.StatusCode, XElement.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>The token call as the app builds it, with its double slash.</summary>
        public async Task<string> Token(string user = User, string password = Password) =>
            (string)(await PostXml("//api/v1/oauth/tokenCemApp",
                $"<AppLoginRequest><UserName>{user}</UserName><Password>{password}</Password></AppLoginRequest>")).Attribute("AccessToken");

        /// <summary>Sends a receipt package as the app does (multipart, part ExpenseData).</summary>
        public async Task<XElement> SendReceipt(string receiptXml, string token)
        {
            // An octet-stream part named ExpenseData with a file name; the route carries the
            // company, the user and the update type.
            using var form = new MultipartFormDataContent();
            var data = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(receiptXml));
            data.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(data, "ExpenseData", "SendDoc.expense");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                At($"/api/v2/company/{Company}/App/AppReceiveExpenseEntirely?userId={User}&updatetype=all&source=App")) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Client.SendAsync(request);
            return XElement.Parse(await response.Content.ReadAsStringAsync());
        }

        public async ValueTask DisposeAsync()
        {
            // The client is disposed first, then the app is stopped before it is disposed.
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }

    [Fact]
    public async Task AWrongPasswordIsAnsweredWithTheMessageTheAppCompares()
    {
        await using var server = await Running.StartAsync();

        var wrong = await server.PostXml("/api/v1/AppController/login",
            $"<AppLoginRequest><UserName>{User}</UserName><Password>wrong</Password></AppLoginRequest>");
        var right = await server.PostXml("/api/v1/AppController/login",
            $"<AppLoginRequest><UserName>{User}</UserName><Password>{Password}</Password></AppLoginRequest>");

        // A failed log-in still answers with XML: an empty UserGUID and this exact message text.
        Assert.Equal(string.Empty, (string)wrong.Attribute("UserGUID"));
        Assert.Equal("No user exists from the given parameters", (string)wrong.Attribute("Message"));
        Assert.False(string.IsNullOrEmpty((string)right.Attribute("UserGUID")));
        // The seeded company must be among the valid ones and carry this version attribute.
        Assert.Contains(right.Element("ValidCompanies").Elements(), c => (string)c.Attribute("CompanyGUID") == Company && (string)c.Attribute("Version") == "250000");
        // A refused password gets no AccessToken attribute, so the cast in Token yields null.
        Assert.Null(await server.Token(password: "wrong"));
    }

    [Fact]
    public async Task ACompanyCallWithoutAValidTokenIsRefused()
    {
        await using var server = await Running.StartAsync();
        string path = $"/api/v2/company/{Company}/App/GetNewExpensesFromNAV?userId={User}";

        // The same route is called three ways: with no header, with a made-up token, and with a
        // real one.
        var none = await server.Get(path);
        var forged = await server.Get(path, "not-a-token");
        var valid = await server.Get(path, await server.Token());

        Assert.Equal(HttpStatusCode.Unauthorized, none.Status);
        // Even the refusal body is XML with an Error root.
        Assert.Equal("Error", none.Body.Name.LocalName);
        Assert.Equal(HttpStatusCode.Unauthorized, forged.Status);
        Assert.Equal(HttpStatusCode.OK, valid.Status);
        Assert.Equal("Root", valid.Body.Name.LocalName);
    }

    [Fact]
    public async Task AReSentDocumentMustCarryTheLatestVersionAndGetsANewOne()
    {
        await using var server = await Running.StartAsync();
        string token = await server.Token();
        // The date is written month first, as the app sends it; the listing below must return it
        // in ISO form.
        const string receipt = "<Receipt Description=\"Lunch\" DocumentDate=\"12/01/2026 00:00:00\" CurrencyCode=\"EUR\" Amount=\"12.5\" AmountLCY=\"12.5\" ReceiptType=\"MEALS\" PaymentType=\"CASH\"><Dims/></Receipt>";

        var first = (await server.SendReceipt(receipt, token)).Descendants("Receipt").Single();
        string id = (string)first.Attribute("Id");
        string v1 = (string)first.Attribute("DocumentVersionNo");
        // Resending with the version just received is accepted and earns a new version under the
        // same Id.
        var second = (await server.SendReceipt(receipt.Replace("<Receipt ", $"<Receipt Id=\"{id}\" DocumentVersionNo=\"{v1}\" "), token)).Descendants("Receipt").Single();
        // Sending the first version again is now stale, because the server has moved on to the
        // second.
        var stale = await server.SendReceipt(receipt.Replace("<Receipt ", $"<Receipt Id=\"{id}\" DocumentVersionNo=\"{v1}\" "), token);
        var listed = (await server.Get($"/api/v2/company/{Company}/App/GetSingleDocument?userId={User}&itemGuid={id}&isHistory=false", token)).Body.Element("Receipt");

        Assert.True(Guid.TryParse(v1, out _));
        Assert.Equal(id, (string)second.Attribute("Id"));
        Assert.NotEqual(v1, (string)second.Attribute("DocumentVersionNo"));
        Assert.Equal("Error", stale.Name.LocalName);
        Assert.Equal("This expense has already been updated elsewhere", (string)stale.Attribute("Message"));
        // The conflict must not come back as a server failure.
        Assert.NotEqual("500", (string)stale.Attribute("HttpStatusCode"));
        Assert.Equal((string)second.Attribute("DocumentVersionNo"), (string)listed.Attribute("DocumentVersionNo"));
        Assert.Equal("2026-12-01T00:00:00", (string)listed.Attribute("DocumentDate"));
        // A tax amount that was never sent is listed as 0.
        Assert.Equal("0", (string)listed.Attribute("TaxAmount1"));
    }

    [Fact]
    public async Task ErrorsComeAsAnErrorRootWithMessageAndStatus()
    {
        await using var server = await Running.StartAsync();
        string token = await server.Token();

        // A random company id is unknown to the server.
        var unknownCompany = await server.Get($"/api/v2/company/{Guid.NewGuid()}/App/GetFieldSetup?userId={User}", token);
        // The seed's approved taxi expense: approved documents can't be re-opened.
        var reopenApproved = await server.Get($"/api/v2/company/{Company}/App/d8ba09b6-46af-4862-b090-20d7580d665a/reopen?Type=Expense", token);
        // Fetched without a token; a missing blob must give 404 and a fixed three-byte body.
        using var download = await server.Client.GetAsync(server.At("/blob/" + Guid.NewGuid() + "/missing.jpg"));

        Assert.Equal("Error", unknownCompany.Body.Name.LocalName);
        Assert.False(string.IsNullOrEmpty((string)unknownCompany.Body.Attribute("Message")));
        // The HttpStatusCode attribute repeats the real status as invariant digits.
        Assert.Equal(((int)unknownCompany.Status).ToString(CultureInfo.InvariantCulture), (string)unknownCompany.Body.Attribute("HttpStatusCode"));
        Assert.Equal("DOC-COULD-NOT-OPEN", (string)reopenApproved.Body.Attribute("Message"));
        Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
        Assert.Equal(new byte[] { 4, 0, 4 }, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task DirectionsGiveTheGreatCircleDistanceTimesTheRoadFactor()
    {
        await using var server = await Running.StartAsync();
        // Wien, Mariahilfer Straße 88 -> Graz, Hauptplatz 1: 142.38 km as the crow flies.
        var (status, body) = await server.Get("/maps/api/directions/xml?origin=48.19638,16.34478&destination=Rathaus%20Graz&alternatives=true&language=en&key=k");

        // The origin is given as coordinates and the destination as a place name, which the server
        // has to resolve.
        var route = body.Element("route");
        // Sums the steps' metres; at 1.25 times 142.3 to 142.5 km, the total must lie between
        // 177,875 and 178,125 m.
        double metres = route.Elements("leg").Elements("step").Sum(s => double.Parse(s.Element("distance").Element("value").Value, CultureInfo.InvariantCulture));
        // The decoded overview line must start at the origin and end at the resolved destination,
        // to four decimals.
        var points = MapsApi.DecodePolyline(route.Element("overview_polyline").Element("points").Value);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("OK", body.Element("status").Value);
        Assert.InRange(metres, 1.25 * 142_300, 1.25 * 142_500);
        Assert.Equal(48.19638, points.First().Lat, 4);
        Assert.Equal(15.43828, points.Last().Lng, 4);
        // Encoding three fixed points must give exactly this string.
        Assert.Equal("_p~iF~ps|U_ulLnnqC_mqNvxq`@", MapsApi.EncodePolyline(new[] { (38.5, -120.2), (40.7, -120.95), (43.252, -126.453) }));
    }

    [Fact]
    public async Task OcrAnswersTheFieldsWrittenInThePicturesComment()
    {
        await using var server = await Running.StartAsync();
        // Key=value pairs separated by semicolons, which the server reads from the picture's bytes
        // rather than from its pixels.
        byte[] comment = System.Text.Encoding.UTF8.GetBytes("Amount=12.50;Currency=EUR;Merchant=Cafe Central;Date=2026-12-01");
        // The sixth byte holds the comment length plus two, so a single byte limits the text to
        // 253 bytes.
        byte[] jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0, (byte)(comment.Length + 2) }.Concat(comment).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();

        async Task<System.Text.Json.JsonElement> Scan(byte[] picture)
        {
            // Sent the way the app sends a scan: the picture as document, plus the data source
            // field and a bearer key.
            using var form = new MultipartFormDataContent { { new ByteArrayContent(picture), "document", "APPIMAGE1.jpg" }, { new StringContent("App"), "userDataSource" } };
            using var request = new HttpRequestMessage(HttpMethod.Post, server.At("/ocr/v1/parseDocument")) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "ocr-alpine-5d21e8");
            using var response = await server.Client.SendAsync(request);
            // Clone detaches the root from the parsed document, so the element can be used after
            // the method returns.
            return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        var read = await Scan(jpeg);
        // A picture with no comment still gets a RequestId but no fields.
        var empty = await Scan(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

        // The text 12.50 comes back as 1250, in hundredths.
        Assert.Equal(1250, read.GetProperty("Amount").GetInt32());
        Assert.Equal("Cafe Central", read.GetProperty("Merchant").GetString());
        Assert.Equal("2026-12-01", read.GetProperty("Date").GetString());
        Assert.True(empty.TryGetProperty("RequestId", out _));
        Assert.False(empty.TryGetProperty("Amount", out _));
    }
}
