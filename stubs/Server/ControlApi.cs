// No outside server: the test hooks of the stand-in under /_stub/, to look at and change the
// state the way the back office would (approve or reject a sent document) and to read what the
// servers would have sent elsewhere (password mails, activity logs, push installations).
using System.Xml.Linq;

namespace ZennoRa.StubServer;

public static class ControlApi
{
    public static void Map(WebApplication app, ServerState state)
    {
        // Every stored document with its owner and company.
        app.MapGet("/_stub/documents", (HttpRequest req) =>
        {
            lock (state.Sync)
            {
                var root = new XElement("Documents");
                foreach (var d in state.Documents.Values.Where(d => !d.Deleted))
                {
                    var e = d.Deprecated ? new XElement("Deprecated" + d.Kind, new XAttribute("Id", d.Id)) : CemApi.Render(d, Http.BaseUrl(req));
                    e.SetAttributeValue("Owner", d.Owner);
                    root.Add(e);
                }
                return Http.Xml(root);
            }
        });

        // The approver's decision: historyStatus 2 approved, 3 rejected (1 sent, 4 reconciled).
        app.MapPost("/_stub/documents/{id}/status", (Guid id, int historyStatus) =>
        {
            lock (state.Sync)
            {
                if (!state.Documents.TryGetValue(id, out var d) || d.Deleted || d.Deprecated)
                    return Results.NotFound();
                foreach (var x in new[] { d }.Concat(d.Kind == "Settlement" ? state.Documents.Values.Where(l => l.SettlementId == d.Id && !l.Deleted && !l.Deprecated) : Enumerable.Empty<DocumentRecord>()))
                {
                    x.HistoryStatus = historyStatus;
                    CemApi.Touch(x);
                }
                return Http.Xml(new XElement("Document", new XAttribute("Id", d.Id), new XAttribute("DocumentVersionNo", d.Version), new XAttribute("HistoryStatus", d.HistoryStatus)));
            }
        });

        app.MapGet("/_stub/outbox", () =>
        {
            lock (state.Sync)
                return Http.Xml(new XElement("Outbox", state.Outbox.Select(m => new XElement("Mail", new XAttribute("UserName", m.UserName), new XAttribute("Password", m.Password)))));
        });

        app.MapGet("/_stub/logs", () =>
        {
            lock (state.Sync)
                return Http.Xml(new XElement("Logs", state.ActivityLogs.Select(l => new XElement("Log", l))));
        });

        app.MapGet("/_stub/installations", () =>
        {
            lock (state.Sync)
                return Results.Text("[" + string.Join(",", state.Installations.Values) + "]", "application/json");
        });
    }
}
