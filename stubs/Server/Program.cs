// Stand-in for the outside servers the app talks to and that this machine can't reach: the auth
// server (https://auth.expenses.example), the company expense server
// (https://{prefix}cem.expenses.example and the demo variants), the Google Maps web services and
// the OCR service. The app sends every request to this server's base address with the path and
// query it built (ZENNORA_SERVER_URL), so one server answers all of them by path.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--seed FILE]
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;

namespace ZennoRa.StubServer;

public static class StubServerHost
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the server (not started). Tests call this with "--urls http://127.0.0.1:PORT" and
    /// then StartAsync/StopAsync; seedPath defaults to seed.xml beside the program.
    /// </summary>
    public static WebApplication Create(string[] args, string seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 256L * 1024 * 1024);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 256L * 1024 * 1024);

        seedPath ??= builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.xml");
        var state = ServerState.Load(seedPath);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        // "Auth//api/v1/oauth/tokenCemApp" is built with a double slash: routes see single ones.
        app.Use((ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "/";
            if (path.Contains("//"))
                ctx.Request.Path = new PathString(Regex.Replace(path, "/{2,}", "/"));
            return next();
        });
        app.UseRouting();

        AuthApi.Map(app, state);
        CemApi.Map(app, state);
        PushApi.Map(app, state);
        MapsApi.Map(app, state);
        OcrApi.Map(app, state);
        ControlApi.Map(app, state);
        return app;
    }
}

/// <summary>Reply and request helpers shared by the server files.</summary>
public static class Http
{
    public static readonly string[] AnyVerb = { "GET", "POST", "PUT", "DELETE" };

    public static IResult Xml(XElement element, int status = 200) =>
        Results.Text(element.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8", Encoding.UTF8, status);

    /// <summary>The expense server's error reply: &lt;Error Message=".." HttpStatusCode=".."/&gt;.</summary>
    public static IResult Error(string message, int status = 500) =>
        Xml(new XElement("Error", new XAttribute("Message", message), new XAttribute("HttpStatusCode", status)), status);

    public static IResult Text(string text, int status = 200) => Results.Text(text, "text/plain; charset=utf-8", Encoding.UTF8, status);

    public static async Task<string> BodyText(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public static XElement TryParse(string text)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : XElement.Parse(text.Trim().TrimStart('\uFEFF'));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Which server the request was meant for, from the host the app built (sent as
    /// X-Original-Host or X-Forwarded-Host): true for the demo servers, false for the others,
    /// null when the request does not say.
    /// </summary>
    public static bool? IsDemoHost(HttpRequest request)
    {
        string host = request.Headers["X-Original-Host"].FirstOrDefault() ?? request.Headers["X-Forwarded-Host"].FirstOrDefault();
        if (string.IsNullOrEmpty(host))
            return null;
        return host.StartsWith("demo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>This server's own base address, for links that point back at it.</summary>
    public static string BaseUrl(HttpRequest request) => request.Scheme + "://" + request.Host.Value;

    public static string BearerToken(HttpRequest request)
    {
        string header = request.Headers.Authorization.FirstOrDefault() ?? string.Empty;
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : string.Empty;
    }

    /// <summary>Value of a query parameter whatever the case of its name.</summary>
    public static string Query(HttpRequest request, string name)
    {
        foreach (var pair in request.Query)
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                return pair.Value.ToString();
        return string.Empty;
    }
}
