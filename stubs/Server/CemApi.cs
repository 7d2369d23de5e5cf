// Stand-in for the company expense server (https://{prefix}cem.expenses.example, demo
// https://democem.expenses.example), part 1: the Bearer token check, company setups, field
// metadata, OCR and Google Maps keys, the activity log, saved receipt images and the download
// links of stored files. The document calls are in CemApi.Documents.cs.
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace ZennoRa.StubServer;

public static partial class CemApi
{
    private const string UserKey = "cem-user";
    /// <summary>The body of a download whose file is unknown, as the app checks it.</summary>
    public static readonly byte[] NotFoundBytes = { 4, 0, 4 };

    public static void Map(WebApplication app, ServerState state)
    {
        // Every call under /api/{v}/company/{co} needs "Authorization: Bearer <token>" from the auth server.
        var cem = app.MapGroup("/api/{v}/company/{co}").AddEndpointFilter(async (ctx, next) =>
        {
            UserRecord user;
            lock (state.Sync)
                user = state.UserOfToken(Http.BearerToken(ctx.HttpContext.Request));
            if (user == null)
                return Http.Error("Authorization has been denied for this request.", 401);
            ctx.HttpContext.Items[UserKey] = user;
            return await next(ctx);
        });

        cem.MapMethods("/App/GetExpenseSetups", Http.AnyVerb, async (HttpContext ctx) =>
        {
            var body = Http.TryParse(await Http.BodyText(ctx.Request));
            lock (state.Sync)
                return GetExpenseSetups(state, User(ctx), body);
        });

        MapMetadata(cem, state, "GetFieldSetup", c => c.FieldSetup, "FieldSetups");
        MapMetadata(cem, state, "GetFieldData", c => c.FieldData, "FieldData");
        MapMetadata(cem, state, "GetOcrMappingrules", c => c.OcrMappingRules, "OcrMappingRules");
        MapMetadata(cem, state, "getfielddependencies", c => c.FieldDependencies, "FieldDependencies");

        cem.MapMethods("/App/GetOCRKeyForApp", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                string key = company.Attr("OcrKey");
                return string.IsNullOrEmpty(key)
                    ? Http.Xml(new XElement("OcrKey", new XAttribute("Message", "No OCR key is set up for the company.")))
                    : Http.Xml(new XElement("OcrKey", key));
            }
        });

        cem.MapMethods("/App/GetGoogleMapsKeyForApp", Http.AnyVerb, (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                if (string.IsNullOrEmpty(state.GoogleOsKey))
                    return Http.Error("No Google Maps key is set up.", 404);
                return Http.Xml(new XElement("GoogleMapsKey", new XAttribute("OsKey", state.GoogleOsKey), new XAttribute("SigningKey", state.GoogleSigningKey)));
            }
        });

        cem.MapMethods("/App/logs", Http.AnyVerb, async (HttpContext ctx) =>
        {
            string text = await Http.BodyText(ctx.Request);
            lock (state.Sync)
                state.ActivityLogs.Add(text);
            return Http.Text("Accepted", 202);
        });

        cem.MapMethods("/App/HandleNoAttachmentInBlob", Http.AnyVerb, async (HttpContext ctx) =>
        {
            string text = await Http.BodyText(ctx.Request);
            lock (state.Sync)
                state.MissingAttachmentReports.Add(text);
            return Http.Xml(new XElement("Root", new XAttribute("Status", "OK")));
        });

        // An OCR log without a picture (part Data: {"OCRLOG":{...}}).
        cem.MapMethods("/App/ReceiveOcrLog", Http.AnyVerb, async (HttpContext ctx) =>
        {
            string json = null;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                if (form.Files.FirstOrDefault() is IFormFile f)
                    json = await new StreamReader(f.OpenReadStream()).ReadToEndAsync();
                json ??= form.Select(kv => kv.Value.ToString()).FirstOrDefault();
            }
            else
                json = await Http.BodyText(ctx.Request);
            if (!IsJsonObject(json))
                return Http.Error("The OCR log is missing.", 400);
            lock (state.Sync)
                state.OcrLogs.Add(json);
            return Http.Xml(new XElement("Root", new XAttribute("Status", "OK")));
        });

        MapSavedImages(cem, state);
        MapDocuments(cem, state);

        // Stored files (attachments, saved images): the bytes, or {4,0,4} when unknown. No token.
        app.MapMethods("/blob/{**path}", new[] { "GET", "HEAD" }, async (HttpContext ctx, string path) =>
        {
            var id = (path ?? string.Empty).Split('/')[0];
            AttachmentRecord file = null;
            lock (state.Sync)
            {
                if (Guid.TryParse(id, out var guid))
                    state.Files.TryGetValue(guid, out file);
            }
            ctx.Response.StatusCode = file == null ? 404 : 200;
            ctx.Response.ContentType = file?.ContentType ?? "application/octet-stream";
            await ctx.Response.Body.WriteAsync(file?.Bytes ?? NotFoundBytes);
        });
    }

    private static UserRecord User(HttpContext ctx) => (UserRecord)ctx.Items[UserKey];

    /// <summary>The company of the path, known and open to the token's user; else an error reply.</summary>
    private static bool TryCompany(ServerState state, HttpContext ctx, string co, out CompanyRecord company, out IResult error)
    {
        error = null;
        if (!state.Companies.TryGetValue(co ?? string.Empty, out company))
        {
            error = Http.Error("The company " + co + " does not exist.", 404);
            return false;
        }
        if (!state.MayUseCompany(User(ctx), company.Guid))
        {
            error = Http.Error("No valid client to the user", 403);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The user whose documents a call is about: the userId of the query when it is the token's
    /// user or one the token's user acts for in this company, else the token's user.
    /// </summary>
    private static string Owner(ServerState state, HttpContext ctx, string co)
    {
        var user = User(ctx);
        string userId = Http.Query(ctx.Request, "userId");
        if (!string.IsNullOrEmpty(userId) && !string.Equals(userId, user.UserName, StringComparison.OrdinalIgnoreCase))
        {
            var d = user.Delegates.FirstOrDefault(x => string.Equals(x.ForUser, userId, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(x.CompanyGuid, co, StringComparison.OrdinalIgnoreCase));
            if (d.ForUser != null && state.Users.TryGetValue(d.ForUser, out var other))
                return other.UserName;
        }
        return user.UserName;
    }

    private static IResult GetExpenseSetups(ServerState state, UserRecord user, XElement body)
    {
        if (body == null)
            return Http.Error("The request is malformed.", 400);
        var asked = body.Descendants("ValidCompany").Select(c => (string)c.Attribute("CompanyGUID") ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var companies = new XElement("ValidCompanies");
        foreach (var guid in user.Companies.Where(asked.Contains))
            if (state.Companies.TryGetValue(guid, out var company))
                companies.Add(new XElement(company.Setup));

        var reply = new XElement("GetExpenseSetupsResponse",
            new XAttribute("UserFullName", user.FullName),
            new XAttribute("Key", state.CurrencyKey),
            companies);

        var delegates = new XElement("ValidDelegateCompanies");
        foreach (var (forUser, guid) in user.Delegates.Where(d => asked.Contains(d.CompanyGuid)))
        {
            if (!state.Companies.TryGetValue(guid, out var company) || !state.Users.TryGetValue(forUser, out var other))
                continue;
            delegates.Add(new XElement("ValidDelegateCompany",
                new XAttribute("Version", company.Attr("Version")),
                new XAttribute("CompanyName", company.Name),
                new XAttribute("DelegateForName", other.FullName),
                new XAttribute("DelegateForID", other.UserName),
                new XAttribute("DelegateForGUID", other.UserGuid),
                new XElement(company.Setup)));
        }
        if (delegates.HasElements)
            reply.Add(delegates);
        return Http.Xml(reply);
    }

    /// <summary>A metadata call: the company's part of the seed, as it stands.</summary>
    private static void MapMetadata(RouteGroupBuilder cem, ServerState state, string call, Func<CompanyRecord, XElement> part, string emptyRoot)
    {
        cem.MapMethods("/App/" + call, Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                return Http.Xml(part(company) is XElement e ? new XElement(e) : new XElement(emptyRoot));
            }
        });
    }

    private static void MapSavedImages(RouteGroupBuilder cem, ServerState state)
    {
        cem.MapMethods("/App/AppReceiveSavedImageAndOcrLog", Http.AnyVerb, async (HttpContext ctx, string co) =>
        {
            var req = ctx.Request;
            string json = null;
            AttachmentRecord file = null;
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                foreach (var f in form.Files)
                {
                    using var ms = new MemoryStream();
                    await f.CopyToAsync(ms);
                    var bytes = ms.ToArray();
                    string asText = bytes.Length > 0 && bytes[0] == (byte)'{' ? System.Text.Encoding.UTF8.GetString(bytes) : null;
                    if (asText != null && json == null && IsJsonObject(asText))
                        json = asText;
                    else if (file == null)
                        file = new AttachmentRecord { FileName = Path.GetFileName(f.FileName), Type = f.Name, ContentType = f.ContentType, Bytes = bytes };
                }
                json ??= form.Select(kv => kv.Value.ToString()).FirstOrDefault(IsJsonObject);
            }
            else
            {
                json = await Http.BodyText(req);
            }
            if (!IsJsonObject(json))
                return Http.Error("The saved image data is missing.", 400);

            var root = JsonDocument.Parse(json).RootElement;
            var saved = root.TryGetProperty("SavedImage", out var s) ? s : root;
            lock (state.Sync)
            {
                var user = User(ctx);
                string userGuid = Http.Query(req, "userGUID");
                if (string.IsNullOrEmpty(userGuid))
                    userGuid = user.UserGuid;
                Guid guid = saved.ValueKind == JsonValueKind.Object && saved.TryGetProperty("GUID", out var g) && Guid.TryParse(g.GetString(), out var parsed) ? parsed : Guid.Empty;
                if (guid == Guid.Empty || !state.SavedImages.TryGetValue(guid, out var image))
                {
                    image = new SavedImageRecord { Guid = guid == Guid.Empty ? Guid.NewGuid() : guid, UserGuid = userGuid, CompanyGuid = co };
                    state.SavedImages[image.Guid] = image;
                }
                if (saved.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in saved.EnumerateObject())
                    {
                        if (p.Name == "VatLines" && p.Value.ValueKind == JsonValueKind.Array)
                        {
                            image.VatLines.Clear();
                            foreach (var line in p.Value.EnumerateArray())
                                image.VatLines.Add(line.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ToString(), StringComparer.OrdinalIgnoreCase));
                        }
                        else if (p.Value.ValueKind != JsonValueKind.Object && p.Value.ValueKind != JsonValueKind.Array)
                            image.Fields[p.Name] = p.Value.ToString();
                    }
                }
                string ocrProvider = Http.Query(req, "ocrProviderId");
                if (!string.IsNullOrEmpty(ocrProvider))
                    image.OcrProviderId = ocrProvider;
                if (root.TryGetProperty("OCRLOG", out var ocrLog))
                    image.OcrLog = ocrLog.GetRawText();
                if (file != null)
                {
                    if (image.File != null)
                        state.Files.Remove(image.File.Id);
                    if (string.IsNullOrEmpty(file.FileName))
                        file.FileName = image.Fields.GetValueOrDefault("OriginalFileName") ?? image.Guid.ToString();
                    image.File = file;
                    state.Files[file.Id] = file;
                }
                return Http.Xml(new XElement("AppSavedImageResponseModel", new XAttribute("GUIDFilename", image.Guid)));
            }
        });

        cem.MapMethods("/App/GetAppUserPictures", Http.AnyVerb, (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                string userGuid = Http.Query(ctx.Request, "userGUID");
                if (string.IsNullOrEmpty(userGuid))
                    userGuid = User(ctx).UserGuid;
                var list = new XElement("AppPictureList");
                foreach (var image in state.SavedImages.Values.Where(i => string.Equals(i.UserGuid, userGuid, StringComparison.OrdinalIgnoreCase)))
                    list.Add(RenderSavedImage(image, Http.BaseUrl(ctx.Request)));
                return Http.Xml(new XElement("Root", list));
            }
        });

        cem.MapMethods("/App/DeleteAppUserPicture", Http.AnyVerb, (HttpContext ctx) =>
        {
            lock (state.Sync)
            {
                string userGuid = Http.Query(ctx.Request, "userGUID");
                if (!Guid.TryParse(Http.Query(ctx.Request, "pictureguid"), out var guid)
                    || !state.SavedImages.TryGetValue(guid, out var image)
                    || (!string.IsNullOrEmpty(userGuid) && !string.Equals(image.UserGuid, userGuid, StringComparison.OrdinalIgnoreCase)))
                    return Http.Xml(new XElement("HttpStatusCode", "NotFound"), 404);
                state.SavedImages.Remove(guid);
                if (image.File != null)
                    state.Files.Remove(image.File.Id);
                return Http.Xml(new XElement("HttpStatusCode", "OK"));
            }
        });
    }

    private static bool IsJsonObject(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("{"))
            return false;
        try
        {
            return JsonDocument.Parse(text).RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>One picture of GetAppUserPictures, with the attribute names the app reads.</summary>
    private static XElement RenderSavedImage(SavedImageRecord image, string baseUrl)
    {
        string F(string name) => image.Fields.GetValueOrDefault(name) ?? string.Empty;
        string ext = F("Extension");
        string original = F("OriginalFileName");
        if (string.IsNullOrEmpty(original))
            original = image.File?.FileName ?? image.Guid + ext;
        if (string.IsNullOrEmpty(ext))
            ext = Path.GetExtension(original);
        var e = new XElement("AppPicture",
            new XAttribute("BlobStorageUrl", image.File == null ? string.Empty : FileLink(baseUrl, image.File)),
            new XAttribute("GUIDFilename", image.Guid),
            new XAttribute("FileExtension", ext),
            new XAttribute("OriginalFilename", original),
            new XAttribute("AddressString", F("PhysicalAddress")),
            new XAttribute("PictureDate", F("Date")),
            new XAttribute("OcrProviderId", image.OcrProviderId ?? F("OcrProviderId")));
        foreach (var name in new[] { "Amount", "Longitude", "Latitude", "Currency", "Country", "Merchant", "CreditCardId", "DistanceKm", "FuelLitre",
                                     "ElectricityKwh", "DateOfArrival", "DateOfDeparture", "MerchantLegalName", "VatNumber_OCR", "OCRAttachmentType", "InvoiceNo" })
        {
            if (!string.IsNullOrEmpty(F(name)))
                e.SetAttributeValue(name, F(name));
        }
        if (image.VatLines.Any())
        {
            e.Add(new XElement("VatLines", image.VatLines.Select(v => new XElement("VatLine",
                new XAttribute("VatAmount", v.GetValueOrDefault("Amount") ?? v.GetValueOrDefault("VatAmount") ?? string.Empty),
                new XAttribute("AmountInclVat", v.GetValueOrDefault("AmountInclVat") ?? string.Empty),
                new XAttribute("AmountExclVat", v.GetValueOrDefault("AmountExclVat") ?? string.Empty),
                new XAttribute("Percentage", v.GetValueOrDefault("Percentage") ?? string.Empty),
                new XAttribute("Code", v.GetValueOrDefault("Code") ?? string.Empty)))));
        }
        return e;
    }

    /// <summary>The download address of a stored file on this server.</summary>
    public static string FileLink(string baseUrl, AttachmentRecord file) =>
        baseUrl + "/blob/" + file.Id.ToString("D") + "/" + Uri.EscapeDataString(file.FileName ?? "file");

    internal static string Invariant(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
