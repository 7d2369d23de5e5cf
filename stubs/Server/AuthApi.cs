// Stand-in for the auth server (https://auth.expenses.example, demo https://demoauth.expenses.example):
// ping, login with user name and password or with a Microsoft access token, the access token for
// the expense server, change password and request a new password. Passwords and tokens are kept
// in ServerState. Also answers the Microsoft sign-out page the app calls at logout
// (https://login.microsoftonline.com/common/oauth2/v2.0/logout), which it only needs to reach.
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ZennoRa.StubServer;

public static class AuthApi
{
    public const string UserDoesNotExist = "No user exists from the given parameters";
    public const string NotAuthorizedForApp = "The user is not authorized for APP use";
    public const string NotSetForPassword = "The user is not set for Username/Password. Call /LoginSSO instead";
    public const string NotSetForSso = "The user is not set for Office365 login";
    public const string InvalidCredentials = "Invalid client credentials";

    public static void Map(WebApplication app, ServerState state)
    {
        // Ping of the bare server address (auth or expense server): "OK".
        app.MapMethods("/", new[] { "GET", "HEAD", "POST" }, () => Http.Text("OK"));

        // Gives plain text and signs nothing out, while Microsoft's endpoint serves an HTML
        // sign-out page.
        app.MapGet("/common/oauth2/v2.0/logout", () => Http.Text("Signed out"));

        app.MapPost("/api/v1/AppController/login", async (HttpRequest req) => Login(state, req, Http.TryParse(await Http.BodyText(req)), sso: false));
        app.MapPost("/api/v1/AppController/loginSso", async (HttpRequest req) => Login(state, req, Http.TryParse(await Http.BodyText(req)), sso: true));

        app.MapPost("/api/v1/oauth/tokenCemApp", async (HttpRequest req) =>
        {
            var (userName, password, winToken) = ReadCredentials(await Http.BodyText(req), req.ContentType);
            lock (state.Sync)
            {
                UserRecord user;
                if (!string.IsNullOrEmpty(winToken))
                    user = UserOfWindowsToken(state, winToken, Http.IsDemoHost(req)) is { AllowsSso: true } ssoUser ? ssoUser : null;
                else
                {
                    user = state.FindUser(userName, Http.IsDemoHost(req));
                    if (user != null && (!user.AllowsPassword || user.Password != password))
                        user = null;
                }
                if (user == null || !user.AppAuthorized)
                    return Http.Xml(new XElement("TokenResponse", new XAttribute("Message", InvalidCredentials)), 401);
                return Http.Xml(new XElement("TokenResponse",
                    new XAttribute("AccessToken", state.IssueToken(user.UserName)),
                    new XAttribute("TokenType", "Bearer"),
                    new XAttribute("ExpiresIn", (int)ServerState.TokenLifetime.TotalSeconds)));
            }
        });

        app.MapPost("/api/v1/AppController/changepassword", async (HttpRequest req) =>
        {
            var body = Http.TryParse(await Http.BodyText(req));
            lock (state.Sync)
            {
                var tokenUser = state.UserOfToken(Http.BearerToken(req));
                if (tokenUser == null)
                    return Http.Error("Authorization has been denied for this request.", 401);
                if (body == null || body.Name.LocalName != "newpasswordrequest")
                    return Http.Error("The request is malformed.", 400);
                string Value(string name) => (string)body.Element(name) ?? string.Empty;
                var user = state.FindUser(Value("username"), null);
                if (user == null || !ReferenceEquals(user, tokenUser))
                    return Http.Error(UserDoesNotExist, 400);
                if (user.Password != Value("oldpassword"))
                    return Http.Error("The old password is not correct.", 400);
                if (Value("newpassword") != Value("newpasswordconfirmation"))
                    return Http.Error("The new password and its confirmation do not match.", 400);
                if (Value("newpassword").Length < 6)
                    return Http.Error("The new password must be at least 6 characters long.", 400);
                user.Password = Value("newpassword");
                return Http.Xml(new XElement("ChangePasswordResponse", new XAttribute("Status", "OK")));
            }
        });

        // A new password is made and "mailed" (kept in the outbox, see ControlApi); an unknown
        // user gets an empty reply, which the app reads as failure.
        app.MapMethods("/api/v1/AppController/requestpassword", new[] { "GET", "POST" }, (HttpRequest req) =>
        {
            lock (state.Sync)
            {
                var user = state.FindUser(Http.Query(req, "userName"), Http.IsDemoHost(req));
                if (user == null || !user.AllowsPassword)
                    return Results.StatusCode(404);
                user.Password = state.NewPassword();
                state.Outbox.Add((user.UserName, user.Password));
                return Http.Xml(new XElement("RequestPasswordResponse", new XAttribute("Status", "OK"),
                    new XAttribute("Message", "A new password has been sent to the e-mail address of the user.")));
            }
        });
    }

    /// <summary>
    /// Login reply: UserGUID, AppVersion and the user's companies, or an empty UserGUID with the
    /// Message the app compares.
    /// </summary>
    private static IResult Login(ServerState state, HttpRequest req, XElement body, bool sso)
    {
        static XElement Failed(string message) =>
            new("AppLoginResponse", new XAttribute("UserGUID", string.Empty), new XAttribute("Message", message));

        lock (state.Sync)
        {
            UserRecord user;
            if (sso)
            {
                var token = body?.Name.LocalName == "AppLoginSSORequest" ? (string)body.Element("AccessToken") : null;
                user = string.IsNullOrEmpty(token) ? null : UserOfWindowsToken(state, token, Http.IsDemoHost(req));
                if (user == null)
                    return Http.Xml(Failed("IDX10223: Lifetime validation failed. The token is expired or not valid."));
                if (!user.AllowsSso)
                    return Http.Xml(Failed(NotSetForSso));
            }
            else
            {
                if (body?.Name.LocalName != "AppLoginRequest")
                    return Http.Xml(Failed("No valid login values. Contact your local administrator."));
                user = state.FindUser((string)body.Element("UserName"), Http.IsDemoHost(req));
                if (user == null || (user.AllowsPassword && user.Password != ((string)body.Element("Password") ?? string.Empty)))
                    return Http.Xml(Failed(UserDoesNotExist));
                if (!user.AllowsPassword)
                    return Http.Xml(Failed(NotSetForPassword));
            }
            if (!user.AppAuthorized)
                return Http.Xml(Failed(NotAuthorizedForApp));

            var companies = new XElement("ValidCompanies");
            foreach (var guid in user.Companies.Concat(user.Delegates.Select(d => d.CompanyGuid)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!state.Companies.TryGetValue(guid, out var company))
                    continue;
                companies.Add(new XElement("ValidCompany",
                    new XAttribute("CompanyGUID", company.Guid),
                    new XAttribute("CompanyName", company.Name),
                    new XAttribute("Version", company.Attr("Version")),
                    new XAttribute("DataCenterPrefix", company.Attr("DataCenterPrefix"))));
            }
            return Http.Xml(new XElement("AppLoginResponse",
                new XAttribute("UserGUID", user.UserGuid),
                new XAttribute("AppVersion", state.AppVersion),
                new XAttribute("Message", string.Empty),
                companies));
        }
    }

    /// <summary>
    /// Reads user name, password and Microsoft token from the token request: XML (any element or
    /// attribute named UserName/Password/AccessToken/WindowsAccessToken, any case), form fields or JSON.
    /// </summary>
    public static (string UserName, string Password, string WindowsToken) ReadCredentials(string body, string contentType)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var xml = Http.TryParse(body);
        if (xml != null)
        {
            foreach (var e in xml.DescendantsAndSelf())
            {
                if (!e.HasElements)
                    values.TryAdd(e.Name.LocalName, e.Value);
                foreach (var a in e.Attributes())
                    values.TryAdd(a.Name.LocalName, a.Value);
            }
        }
        else if (body.TrimStart().StartsWith("{"))
        {
            try
            {
                foreach (var p in JsonDocument.Parse(body).RootElement.EnumerateObject())
                    values.TryAdd(p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString());
            }
            catch (JsonException)
            {
            }
        }
        else if (!string.IsNullOrEmpty(body))
        {
            foreach (var pair in body.Split('&'))
            {
                var kv = pair.Split('=', 2);
                values.TryAdd(Uri.UnescapeDataString(kv[0].Replace('+', ' ')), kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty);
            }
        }
        string First(params string[] names) => names.Select(n => values.TryGetValue(n, out var v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;
        return (First("UserName", "Username", "User", "Login", "client_id"),
                First("Password", "client_secret"),
                First("WindowsAccessToken", "WinAccessToken", "AccessToken", "Token", "assertion"));
    }

    /// <summary>
    /// The user a Microsoft access token stands for: a JWT's preferred_username/upn/unique_name/email
    /// claim, or the token text itself being the user name; the callers refuse one not set up for Microsoft sign-in.
    /// </summary>
    public static UserRecord UserOfWindowsToken(ServerState state, string token, bool? demo)
    {
        string name = token.Trim();
        var parts = name.Split('.');
        if (parts.Length == 3)
        {
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))).RootElement;
                name = new[] { "preferred_username", "upn", "unique_name", "email" }
                    .Select(c => claims.TryGetProperty(c, out var v) ? v.GetString() : null)
                    .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;
            }
            catch (Exception)
            {
                // Not a JWT after all (e.g. a user name with two dots): the text is the user name.
            }
        }
        var user = state.FindUser(name, demo);
        return user;
    }
}
