// Stand-in for what the outside servers keep: the auth server's users, passwords and access
// tokens, the company expense server's companies, metadata, documents, attachments, saved images,
// activity logs and push installations, and the Google Maps place table. Seeded from seed.xml at
// start and kept in memory; every reply is built from this state.
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ZennoRa.StubServer;

/// <summary>One login of the auth server.</summary>
public sealed class UserRecord
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public string UserGuid { get; set; }
    public string FullName { get; set; }
    /// <summary>"password" (default), "sso" (Microsoft sign-in only) or "both".</summary>
    public string LoginType { get; set; } = "password";
    public bool AppAuthorized { get; set; } = true;
    /// <summary>Known only to the demo servers (demoauth/democem).</summary>
    public bool Demo { get; set; }
    public List<string> Companies { get; } = new();
    /// <summary>Pairs of (user this one acts for, company GUID).</summary>
    public List<(string ForUser, string CompanyGuid)> Delegates { get; } = new();

    public bool AllowsPassword => LoginType != "sso";
    public bool AllowsSso => LoginType != "password";
}

/// <summary>One company of the expense server with its setup and metadata.</summary>
public sealed class CompanyRecord
{
    public string Guid { get; set; }
    public string Name { get; set; }
    /// <summary>The seed element; its attributes are the ValidCompany attributes of the setup reply.</summary>
    public XElement Setup { get; set; }
    public XElement FieldSetup { get; set; }
    public XElement FieldData { get; set; }
    public XElement OcrMappingRules { get; set; }
    public XElement FieldDependencies { get; set; }
    /// <summary>The seed's Rates: mileage rate per km and per diem daily rates by destination.</summary>
    public XElement Rates { get; set; }
    public string Attr(string name, string def = "") => (string)Setup.Attribute(name) ?? def;
    public int HistoryLengthInMonths => int.TryParse(Attr("HistoryLengthInMonths", "0"), out var m) ? m : 0;
}

/// <summary>A row of the Google Maps place table.</summary>
public sealed class PlaceRecord
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Street { get; set; }
    public string Number { get; set; }
    public string PostalCode { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; }
    public string Country { get; set; }
    public double Lat { get; set; }
    public double Lng { get; set; }
    public string[] Types { get; set; } = Array.Empty<string>();
    public string StreetLine => string.IsNullOrEmpty(Number) ? Street : Street + " " + Number;
    public string Address => $"{StreetLine}, {PostalCode} {City}, {Country}";
    public string Description => $"{Name}, {Address}";
}

/// <summary>A stored file: a document attachment or a saved receipt image.</summary>
public sealed class AttachmentRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FileName { get; set; }
    public string Type { get; set; }
    public string ContentType { get; set; }
    public byte[] Bytes { get; set; }
}

/// <summary>A document (Receipt, Mileage, Settlement, PerDiem) as the expense server keeps it.</summary>
public sealed class DocumentRecord
{
    public Guid Id { get; set; }
    public string Kind { get; set; }
    /// <summary>Empty for a company-less document.</summary>
    public string CompanyGuid { get; set; }
    public string Owner { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
    /// <summary>The version the app holds while the only change since is the back office's working-out of the amounts.</summary>
    public Guid? UnpricedVersion { get; set; }
    public string DocumentNo { get; set; }
    /// <summary>The document element as last sent (or seeded), without server-kept attributes.</summary>
    public XElement Data { get; set; }
    public List<AttachmentRecord> Attachments { get; } = new();
    /// <summary>0 open; else one of <see cref="HistoryStatuses"/>.</summary>
    public int HistoryStatus { get; set; }
    public int StatusBeforeReconcile { get; set; }
    public bool Reconciled { get; set; }
    public bool Deprecated { get; set; }
    public bool Deleted { get; set; }
    public bool TransferredToApp { get; set; }
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public Guid SettlementId => Guid.TryParse((string)Data.Attribute("SettlementId"), out var g) ? g : Guid.Empty;
    public string Prefix => ServerState.ErrorPrefix(Kind);
}

/// <summary>Values of the app's HistoryStatus enum that the document lists carry.</summary>
public static class HistoryStatuses
{
    public const int Released = 1;
    public const int Approved = 2;
    public const int Rejected = 3;
    public const int Reconciled = 4;
}

/// <summary>A receipt picture kept in the user's shared storage.</summary>
public sealed class SavedImageRecord
{
    public Guid Guid { get; set; }
    public string UserGuid { get; set; }
    public string CompanyGuid { get; set; }
    public string OcrProviderId { get; set; }
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Dictionary<string, string>> VatLines { get; } = new();
    public string OcrLog { get; set; }
    public AttachmentRecord File { get; set; }
}

/// <summary>An access token handed out by the auth server.</summary>
public sealed record TokenRecord(string Token, string UserName, DateTime ExpiresUtc);

/// <summary>
/// The whole state of the stand-in servers. Every member is used under <see cref="Sync"/>.
/// </summary>
public sealed class ServerState
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(60);

    public object Sync { get; } = new();
    public Dictionary<string, UserRecord> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CompanyRecord> Companies { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<PlaceRecord> Places { get; } = new();
    public Dictionary<Guid, DocumentRecord> Documents { get; } = new();
    public Dictionary<Guid, AttachmentRecord> Files { get; } = new();
    public Dictionary<Guid, SavedImageRecord> SavedImages { get; } = new();
    public Dictionary<string, TokenRecord> Tokens { get; } = new();
    public List<string> ActivityLogs { get; } = new();
    public List<string> MissingAttachmentReports { get; } = new();
    /// <summary>Password mails the auth server would have sent: (user, new password).</summary>
    public List<(string UserName, string Password)> Outbox { get; } = new();
    /// <summary>Push installations by InstallationId, as the JSON text the app sent.</summary>
    public Dictionary<string, string> Installations { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>File names of the pictures the OCR service was asked to read.</summary>
    public List<string> OcrRequests { get; } = new();
    /// <summary>OCR logs the app sent without a picture.</summary>
    public List<string> OcrLogs { get; } = new();

    public string AppVersion { get; private set; } = "0";
    public string CurrencyKey { get; private set; } = string.Empty;
    public string GoogleOsKey { get; private set; } = string.Empty;
    public string GoogleSigningKey { get; private set; } = string.Empty;
    private int documentCounter = 1000;

    /// <summary>Reads the seed file: settings, users, companies (with metadata and documents), places.</summary>
    public static ServerState Load(string seedPath)
    {
        var state = new ServerState();
        var seed = XElement.Load(seedPath);

        var settings = seed.Element("Settings");
        if (settings != null)
        {
            state.AppVersion = (string)settings.Attribute("AppVersion") ?? "0";
            state.CurrencyKey = (string)settings.Attribute("GoogleCurrencyKey") ?? string.Empty;
            state.GoogleOsKey = (string)settings.Attribute("GoogleOsKey") ?? string.Empty;
            state.GoogleSigningKey = (string)settings.Attribute("GoogleSigningKey") ?? string.Empty;
        }

        foreach (var c in seed.Elements("Companies").Elements("Company"))
        {
            var company = new CompanyRecord
            {
                Guid = (string)c.Attribute("CompanyGUID"),
                Name = (string)c.Attribute("CompanyName"),
                FieldSetup = c.Element("FieldSetupReply")?.Elements().FirstOrDefault(),
                FieldData = c.Element("FieldDataReply")?.Elements().FirstOrDefault(),
                OcrMappingRules = c.Element("OcrMappingRulesReply")?.Elements().FirstOrDefault(),
                FieldDependencies = c.Element("FieldDependenciesReply")?.Elements().FirstOrDefault(),
                Rates = c.Element("Rates"),
            };
            company.Setup = new XElement("ValidCompany", c.Attributes());
            state.Companies[company.Guid] = company;
            foreach (var d in c.Elements("Documents").Elements())
                state.AddSeedDocument(d, company.Guid);
        }
        foreach (var c in seed.Elements("Companies").Elements("Company").Where(c => c.Attribute("MetadataFrom") != null))
        {
            var company = state.Companies[(string)c.Attribute("CompanyGUID")];
            var source = state.Companies[(string)c.Attribute("MetadataFrom")];
            company.FieldSetup ??= source.FieldSetup;
            company.FieldData ??= source.FieldData;
            company.OcrMappingRules ??= source.OcrMappingRules;
            company.FieldDependencies ??= source.FieldDependencies;
            company.Setup.SetAttributeValue("MetadataFrom", null);
        }
        foreach (var d in seed.Elements("CompanylessDocuments").Elements())
            state.AddSeedDocument(d, string.Empty);

        foreach (var u in seed.Elements("Users").Elements("User"))
        {
            var user = new UserRecord
            {
                UserName = (string)u.Attribute("UserName"),
                Password = (string)u.Attribute("Password") ?? string.Empty,
                UserGuid = (string)u.Attribute("UserGUID"),
                FullName = (string)u.Attribute("FullName") ?? string.Empty,
                LoginType = ((string)u.Attribute("LoginType") ?? "password").ToLowerInvariant(),
                AppAuthorized = (bool?)u.Attribute("AppAuthorized") ?? true,
                Demo = (bool?)u.Attribute("Demo") ?? false,
            };
            user.Companies.AddRange(u.Elements("Company").Select(x => (string)x.Attribute("CompanyGUID")));
            foreach (var d in u.Elements("DelegateFor"))
                user.Delegates.Add(((string)d.Attribute("UserName"), (string)d.Attribute("CompanyGUID")));
            state.Users[user.UserName] = user;
        }

        foreach (var p in seed.Elements("Places").Elements("Place"))
        {
            state.Places.Add(new PlaceRecord
            {
                Id = (string)p.Attribute("PlaceId"),
                Name = (string)p.Attribute("Name"),
                Street = (string)p.Attribute("Street") ?? string.Empty,
                Number = (string)p.Attribute("Number") ?? string.Empty,
                PostalCode = (string)p.Attribute("PostalCode") ?? string.Empty,
                City = (string)p.Attribute("City") ?? string.Empty,
                CountryCode = (string)p.Attribute("CountryCode") ?? string.Empty,
                Country = (string)p.Attribute("Country") ?? string.Empty,
                Lat = double.Parse((string)p.Attribute("Latitude"), CultureInfo.InvariantCulture),
                Lng = double.Parse((string)p.Attribute("Longitude"), CultureInfo.InvariantCulture),
                Types = ((string)p.Attribute("Types") ?? "street_address").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            });
        }
        return state;
    }

    /// <summary>A seeded document: the element in the app's own document format plus Owner and HistoryStatus.</summary>
    private void AddSeedDocument(XElement element, string companyGuid)
    {
        var data = new XElement(element);
        var owner = (string)data.Attribute("Owner");
        var historyStatus = (int?)data.Attribute("HistoryStatus") ?? 0;
        data.SetAttributeValue("Owner", null);
        data.SetAttributeValue("HistoryStatus", null);
        var doc = new DocumentRecord
        {
            Id = Guid.Parse((string)data.Attribute("Id")),
            Kind = data.Name.LocalName,
            CompanyGuid = companyGuid,
            Owner = owner,
            HistoryStatus = historyStatus,
            Reconciled = (bool?)data.Attribute("Reconciled") ?? false,
            Data = data,
        };
        doc.DocumentNo = (string)data.Attribute("DocumentNo") ?? NextDocumentNo(doc.Kind);
        data.SetAttributeValue("Reconciled", null);
        if (string.IsNullOrEmpty((string)data.Attribute("EmployeeNo")))
            data.SetAttributeValue("EmployeeNo", owner.ToUpperInvariant());
        Documents[doc.Id] = doc;
    }

    /// <summary>The next back-office number for a new document, e.g. "EXP-001001".</summary>
    public string NextDocumentNo(string kind) => ErrorPrefix(kind) + "-" + (++documentCounter).ToString("000000", CultureInfo.InvariantCulture);

    /// <summary>The prefix the expense server puts in its error codes for a document kind.</summary>
    public static string ErrorPrefix(string kind) => kind switch
    {
        "Mileage" => "MIL",
        "Settlement" => "SET",
        "PerDiem" => "PD",
        _ => "EXP",
    };

    public string IssueToken(string userName)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Tokens[token] = new TokenRecord(token, userName, DateTime.UtcNow + TokenLifetime);
        return token;
    }

    /// <summary>The user of a valid, unexpired token, else null.</summary>
    public UserRecord UserOfToken(string token)
    {
        if (string.IsNullOrEmpty(token) || !Tokens.TryGetValue(token, out var record))
            return null;
        if (record.ExpiresUtc < DateTime.UtcNow)
        {
            Tokens.Remove(token);
            return null;
        }
        return Users.TryGetValue(record.UserName, out var user) ? user : null;
    }

    /// <summary>Users visible on a server: the demo servers know only demo users, the others only the rest.</summary>
    public UserRecord FindUser(string userName, bool? demo)
    {
        if (string.IsNullOrEmpty(userName) || !Users.TryGetValue(userName.Trim(), out var user))
            return null;
        return demo == null || user.Demo == demo ? user : null;
    }

    /// <summary>True when the user may work on the company's documents itself or as a delegate.</summary>
    public bool MayUseCompany(UserRecord user, string companyGuid) =>
        user.Companies.Contains(companyGuid, StringComparer.OrdinalIgnoreCase)
        || user.Delegates.Any(d => string.Equals(d.CompanyGuid, companyGuid, StringComparison.OrdinalIgnoreCase));

    public string NewPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        return new string(Enumerable.Range(0, 10).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }
}
