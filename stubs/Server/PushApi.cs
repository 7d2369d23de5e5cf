// Stand-in for the push registration endpoints of the company expense server (Base + "/api/v2/"),
// which NotificationRegistrationService calls at login and logout: PUT an installation (JSON
// DeviceInstallation), DELETE one by id. The installations are kept in ServerState; GET on the
// same path lists them for tests.
using System.Text.Json;

namespace ZennoRa.StubServer;

public static class PushApi
{
    private static readonly string[] Prefixes = { "/api/v2/notifications/installations", "/api/v2/api/notifications/installations" };

    public static void Map(WebApplication app, ServerState state)
    {
        foreach (var prefix in Prefixes)
        {
            app.MapMethods(prefix, new[] { "PUT", "POST" }, async (HttpRequest req) =>
            {
                string json = await Http.BodyText(req);
                string id;
                try
                {
                    var root = JsonDocument.Parse(json).RootElement;
                    id = root.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, "InstallationId", StringComparison.OrdinalIgnoreCase)).Value.ToString();
                }
                catch (JsonException)
                {
                    return Results.BadRequest();
                }
                if (string.IsNullOrEmpty(id))
                    return Results.BadRequest();
                lock (state.Sync)
                    state.Installations[id] = json;
                return Results.Ok();
            });

            app.MapDelete(prefix + "/{id}", (string id) =>
            {
                lock (state.Sync)
                    return state.Installations.Remove(id) ? Results.Ok() : Results.NotFound();
            });

            app.MapGet(prefix, () =>
            {
                lock (state.Sync)
                    return Results.Text("[" + string.Join(",", state.Installations.Values) + "]", "application/json");
            });
        }
    }
}
