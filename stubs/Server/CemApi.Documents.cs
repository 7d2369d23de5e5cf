// Stand-in for the company expense server (https://{prefix}cem.expenses.example), part 2: the
// document calls. Documents sent by the app (AppReceive*Entirely) are stored with their
// attachments, get an Id and a new DocumentVersionNo (mileages and per diems then their amounts from
// the company's rates, in a version of their own), and come back in the lists, the history and
// GetSingleDocument in the shape the app's document parser reads; deprecated, reconcile, reopen,
// delete approved/rejected, move to settlement and change company change that stored state.
using System.Globalization;
using System.Xml.Linq;

namespace ZennoRa.StubServer;

public static partial class CemApi
{
    public const string CompanylessCompany = "PLEASE-SELECT-COMPANY";
    public const string AlreadyUpdatedElsewhere = "This expense has already been updated elsewhere";
    public const string NotValidCombination = "Not a valid combination of company- and receiptGUID";

    private static readonly string[] AmountAttributes = { "Amount", "AmountLCY", "TaxAmount1", "TaxAmount2", "AmountIncludingTax" };
    private static readonly string[] DateAttributes = { "DocumentDate", "DepartureDateTime", "ReturnDateTime", "Date", "PeriodStartDate", "PeriodEndDate" };

    private static void MapDocuments(RouteGroupBuilder cem, ServerState state)
    {
        // Open documents (and deprecated ones as Deprecated*), or company-less ones.
        foreach (var call in new[] { "GetNewExpensesFromNAV", "GetAlreadySentExpenses" })
        {
            cem.MapMethods("/App/" + call, Http.AnyVerb, (HttpContext ctx, string co) =>
            {
                lock (state.Sync)
                {
                    string baseUrl = Http.BaseUrl(ctx.Request);
                    if (string.Equals(co, CompanylessCompany, StringComparison.OrdinalIgnoreCase))
                    {
                        string owner = User(ctx).UserName;
                        return Http.Xml(new XElement("Root", OwnDocuments(state, string.Empty, owner)
                            .Where(d => !d.Deprecated && d.HistoryStatus == 0).Select(d => Render(d, baseUrl))));
                    }
                    if (!TryCompany(state, ctx, co, out var company, out var error))
                        return error;
                    // Without online history (HistoryLengthInMonths 0) the history documents come with the open ones.
                    bool withHistory = company.HistoryLengthInMonths == 0;
                    return Http.Xml(new XElement("Root", OwnDocuments(state, company.Guid, Owner(state, ctx, company.Guid))
                        .Where(d => d.Deprecated || d.HistoryStatus == 0 || withHistory)
                        .Select(d => d.Deprecated ? RenderDeprecated(d) : Render(d, baseUrl))));
                }
            });
        }

        cem.MapMethods("/App/GetAllHistoryDocuments", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                string baseUrl = Http.BaseUrl(ctx.Request);
                return Http.Xml(new XElement("Root", OwnDocuments(state, company.Guid, Owner(state, ctx, company.Guid))
                    .Where(d => !d.Deprecated && d.HistoryStatus > 0).Select(d => Render(d, baseUrl))));
            }
        });

        // History documents not yet handed to this app, and their number.
        cem.MapMethods("/App/CountDocumentsForAppTransfer", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                int count = OwnDocuments(state, company.Guid, Owner(state, ctx, company.Guid)).Count(d => !d.Deprecated && d.HistoryStatus > 0 && !d.TransferredToApp);
                return Http.Xml(new XElement("int", count));
            }
        });
        cem.MapMethods("/App/GetNewExpensesFromNAVForAppTransfer", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                string baseUrl = Http.BaseUrl(ctx.Request);
                var docs = OwnDocuments(state, company.Guid, Owner(state, ctx, company.Guid)).Where(d => !d.Deprecated && d.HistoryStatus > 0 && !d.TransferredToApp).ToList();
                docs.ForEach(d => d.TransferredToApp = true);
                return Http.Xml(new XElement("Root", docs.Select(d => Render(d, baseUrl))));
            }
        });

        cem.MapMethods("/App/GetSingleDocument", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                var root = new XElement("Root");
                if (Guid.TryParse(Http.Query(ctx.Request, "itemGuid"), out var id) && state.Documents.TryGetValue(id, out var d)
                    && !d.Deleted && string.Equals(d.CompanyGuid, company.Guid, StringComparison.OrdinalIgnoreCase))
                    root.Add(d.Deprecated ? RenderDeprecated(d) : Render(d, Http.BaseUrl(ctx.Request)));
                return Http.Xml(root);
            }
        });

        MapReceive(cem, state, "/App/AppReceiveExpenseEntirely", "Receipt");
        MapReceive(cem, state, "/App/Mileage/AppReceiveMileageEntirely", "Mileage");
        MapReceive(cem, state, "/App/Settlement/AppReceiveSettlementEntirelyV2", "Settlement");
        MapReceive(cem, state, "/App/Settlement/AppReceiveSettlementEntirely", "Settlement");
        MapReceive(cem, state, "/App/PerDiem/AppReceivePerDiemEntirely", "PerDiem");

        cem.MapMethods("/App/deprecated", Http.AnyVerb, async (HttpContext ctx, string co) =>
        {
            var body = Http.TryParse(await Http.BodyText(ctx.Request));
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                if (body == null)
                    return Http.Error("The request is malformed.", 400);
                var reply = new XElement("Root");
                foreach (var list in body.Elements())
                {
                    var replyList = new XElement(list.Name);
                    foreach (var item in list.Elements())
                    {
                        string kind = item.Name.LocalName.Replace("Deprecated", string.Empty);
                        string status;
                        if (!Guid.TryParse((string)item.Attribute("Id"), out var id) || id == Guid.Empty)
                            status = ServerState.ErrorPrefix(kind) + "-GUID-EMPTY";
                        else if (!state.Documents.TryGetValue(id, out var d) || d.Deleted || d.Deprecated || !SameCompany(d, company))
                            status = ServerState.ErrorPrefix(kind) + "-NOT-FOUND";
                        else if (d.HistoryStatus > 0)
                            status = d.Prefix + "-UNABLE-DEPR";
                        else
                        {
                            d.Deprecated = true;
                            Touch(d);
                            status = "OK";
                        }
                        replyList.Add(new XElement(item.Name, new XAttribute("Id", (string)item.Attribute("Id") ?? string.Empty), new XAttribute("Status", status)));
                    }
                    reply.Add(replyList);
                }
                return Http.Xml(reply);
            }
        });

        // The root's text is the document's new DocumentVersionNo.
        cem.MapMethods("/App/ReconcileHistoryDocument", Http.AnyVerb, (HttpContext ctx, string co) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                if (!Guid.TryParse(Http.Query(ctx.Request, "documentId"), out var id) || !state.Documents.TryGetValue(id, out var d)
                    || d.Deleted || d.Deprecated || !SameCompany(d, company))
                    return Http.Error("EXP-NOT-FOUND", 404);
                bool reconciled = bool.TryParse(Http.Query(ctx.Request, "Reconciled"), out var r) && r;
                if (reconciled && !d.Reconciled && d.HistoryStatus > 0)
                {
                    d.StatusBeforeReconcile = d.HistoryStatus;
                    d.HistoryStatus = HistoryStatuses.Reconciled;
                }
                else if (!reconciled && d.Reconciled && d.HistoryStatus == HistoryStatuses.Reconciled)
                {
                    d.HistoryStatus = d.StatusBeforeReconcile > 0 ? d.StatusBeforeReconcile : HistoryStatuses.Approved;
                }
                d.Reconciled = reconciled;
                Touch(d);
                return Http.Xml(new XElement("Guid", d.Version));
            }
        });

        // A sent (Released) or rejected document becomes open again; a settlement takes its lines along.
        cem.MapMethods("/App/{id}/reopen", Http.AnyVerb, (HttpContext ctx, string co, string id) =>
        {
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                string kind = KindOfType(Http.Query(ctx.Request, "Type"));
                if (kind == null)
                    return Http.Error("UNKNOWN-DOCTYPE", 400);
                if (!Guid.TryParse(id, out var guid) || !state.Documents.TryGetValue(guid, out var d) || d.Deleted || d.Deprecated
                    || !SameCompany(d, company) || d.Kind != kind)
                    return Http.Error(ServerState.ErrorPrefix(kind) + "-NOT-FOUND", 404);
                if (d.HistoryStatus != HistoryStatuses.Released && d.HistoryStatus != HistoryStatuses.Rejected)
                    return Http.Error("DOC-COULD-NOT-OPEN", 400);
                var reopened = new List<DocumentRecord> { d };
                if (d.Kind == "Settlement")
                    reopened.AddRange(state.Documents.Values.Where(x => x.SettlementId == d.Id && !x.Deleted && !x.Deprecated && x.HistoryStatus == d.HistoryStatus));
                string baseUrl = Http.BaseUrl(ctx.Request);
                foreach (var x in reopened)
                {
                    x.HistoryStatus = 0;
                    x.Data.SetAttributeValue("DocumentCompleted", null);
                    Touch(x);
                }
                return Http.Xml(new XElement("Root", reopened.Select(x => Render(x, baseUrl))));
            }
        });

        foreach (var (prefix, kind) in new[] { ("", "Receipt"), ("mileage/", "Mileage"), ("settlement/", "Settlement"), ("perdiem/", "PerDiem") })
        {
            cem.MapMethods("/App/" + prefix + "deleteapprovedrejected", Http.AnyVerb, async (HttpContext ctx, string co) =>
            {
                var body = Http.TryParse(await Http.BodyText(ctx.Request));
                lock (state.Sync)
                {
                    if (!TryCompany(state, ctx, co, out var company, out var error))
                        return error;
                    var reply = new XElement("Root");
                    foreach (var item in body?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        string status = ServerState.ErrorPrefix(kind) + "-NOT-FOUND";
                        if (Guid.TryParse((string)item.Attribute("GUID"), out var id) && state.Documents.TryGetValue(id, out var d)
                            && !d.Deleted && SameCompany(d, company) && d.Kind == kind)
                        {
                            if (d.HistoryStatus is HistoryStatuses.Approved or HistoryStatuses.Rejected or HistoryStatuses.Reconciled)
                            {
                                d.Deleted = true;
                                status = "OK";
                            }
                            else
                                status = d.Prefix + "-UNABLE-DEL";
                        }
                        reply.Add(new XElement("ApproveRejected", new XAttribute("GUID", (string)item.Attribute("GUID") ?? string.Empty), new XAttribute("Status", status)));
                    }
                    return Http.Xml(reply);
                }
            });
        }

        // Documents join an open settlement; each gets the settlement's id, the Dims the app sends
        // along and a new version, which the reply lists.
        cem.MapMethods("/App/settlement/{sid}/{sversion}/moveDocumentsToSettlement", Http.AnyVerb, async (HttpContext ctx, string co, string sid) =>
        {
            var body = Http.TryParse(await Http.BodyText(ctx.Request));
            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                static IResult Status(string s) => Http.Xml(new XElement("Response", new XAttribute("Status", s)));
                if (body == null)
                    return Status("REQ-MALFORMED");
                if (!Guid.TryParse(sid, out var settlementId) || !state.Documents.TryGetValue(settlementId, out var settlement)
                    || settlement.Kind != "Settlement" || settlement.Deleted || settlement.Deprecated || !SameCompany(settlement, company))
                    return Status("SET-NOT-FOUND");
                if (settlement.HistoryStatus > 0)
                    return Status("SET-WRONG-STATUS");

                var items = body.Descendants().Where(e => e.Name.LocalName is "Receipt" or "Mileage" or "PerDiem").ToList();
                var moves = new List<(DocumentRecord Doc, XElement Item)>();
                foreach (var item in items)
                {
                    if (!Guid.TryParse((string)item.Attribute("GUID"), out var id) || !state.Documents.TryGetValue(id, out var d)
                        || d.Deleted || d.Deprecated || !SameCompany(d, company) || d.Kind != item.Name.LocalName)
                        return Status("REQ-MALFORMED");
                    Guid.TryParse((string)item.Attribute("DocumentVersion"), out var version);
                    if (d.HistoryStatus > 0 || !IsCurrent(d, version))
                        return Status(d.Kind == "Mileage" ? "MIL-WRONT-STATUS" : "EXP-WRONG-STATUS");
                    moves.Add((d, item));
                }
                var reply = new XElement("Root");
                foreach (var group in moves.GroupBy(m => m.Doc.Kind))
                {
                    var list = new XElement(group.Key + "List");
                    foreach (var (d, item) in group)
                    {
                        d.Data.SetAttributeValue("SettlementId", settlementId);
                        MergeDims(d.Data, item.Element("Dims"));
                        Touch(d);
                        list.Add(new XElement(d.Kind, new XAttribute("GUID", d.Id), new XAttribute("DocumentVersion", d.Version)));
                    }
                    reply.Add(list);
                }
                return Http.Xml(reply);
            }
        });

        // A company-less document gets one of the user's companies.
        cem.MapMethods("/NAVApp/{id}/changeexpensecompany", Http.AnyVerb, async (HttpContext ctx, string id) =>
        {
            var body = Http.TryParse(await Http.BodyText(ctx.Request));
            lock (state.Sync)
            {
                var user = User(ctx);
                string target = (string)body?.Descendants("Receipt").FirstOrDefault()?.Attribute("CompanyGUID") ?? string.Empty;
                if (!state.Companies.TryGetValue(target, out var company) || !user.Companies.Contains(company.Guid, StringComparer.OrdinalIgnoreCase))
                    return Http.Error("The company " + target + " is not valid for the user.", 400);
                if (!Guid.TryParse(id, out var guid) || !state.Documents.TryGetValue(guid, out var d) || d.Deleted || d.Deprecated
                    || d.CompanyGuid != string.Empty || !string.Equals(d.Owner, user.UserName, StringComparison.OrdinalIgnoreCase))
                    return Http.Error("EXP-NOT-FOUND", 404);
                // The version stays: the app keeps the one it has and sends it with the document later.
                d.CompanyGuid = company.Guid;
                d.LastModified = DateTime.UtcNow;
                return Http.Xml(new XElement("Root", new XAttribute("Status", "OK")));
            }
        });

        foreach (var (call, kind) in new[] { ("GetExpenseAttachmentLinks", "Receipt"), ("GetMileageAttachmentLinks", "Mileage") })
        {
            cem.MapMethods("/App/" + call, Http.AnyVerb, (HttpContext ctx, string co) =>
            {
                lock (state.Sync)
                {
                    if (!TryCompany(state, ctx, co, out var company, out var error))
                        return error;
                    string idText = Http.Query(ctx.Request, kind == "Receipt" ? "receiptGuid" : "mileageguid");
                    if (!Guid.TryParse(idText, out var id) || !state.Documents.TryGetValue(id, out var d) || d.Deleted || !SameCompany(d, company))
                        return Http.Error(ServerState.ErrorPrefix(kind) + "-NOT-FOUND", 404);
                    return Http.Xml(new XElement("Root", RenderAttachments(d, Http.BaseUrl(ctx.Request))));
                }
            });
        }
    }

    private static void MapReceive(RouteGroupBuilder cem, ServerState state, string pattern, string kind)
    {
        cem.MapMethods(pattern, Http.AnyVerb, async (HttpContext ctx, string co) =>
        {
            var req = ctx.Request;
            string dataText = null;
            var files = new List<AttachmentRecord>();
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                foreach (var f in form.Files)
                {
                    using var ms = new MemoryStream();
                    await f.CopyToAsync(ms);
                    if (dataText == null && f.Name.EndsWith("Data", StringComparison.OrdinalIgnoreCase))
                        dataText = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                    else
                        files.Add(new AttachmentRecord
                        {
                            FileName = Path.GetFileName(f.FileName ?? f.Name),
                            Type = f.Name is "MapAttachment" or "OtherAttachment" ? f.Name : "OtherAttachment",
                            ContentType = string.IsNullOrEmpty(f.ContentType) ? "application/octet-stream" : f.ContentType,
                            Bytes = ms.ToArray(),
                        });
                }
                dataText ??= form.Where(kv => kv.Key.EndsWith("Data", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value.ToString()).FirstOrDefault();
            }
            else
            {
                dataText = await Http.BodyText(req);
            }

            lock (state.Sync)
            {
                if (!TryCompany(state, ctx, co, out var company, out var error))
                    return error;
                var data = Http.TryParse(dataText);
                if (data == null)
                    return Http.Error("ERROR_ADDINGFILETOCONTENT_DATAFILE", 400);
                if (data.Name.LocalName != kind)
                    return Http.Error("UNKNOWN-DOCTYPE", 400);
                return Receive(state, ctx, company, kind, data, files, !string.Equals(Http.Query(req, "updatetype"), "ItemOnly", StringComparison.OrdinalIgnoreCase));
            }
        });
    }

    /// <summary>
    /// Stores a sent document. A known Id must come with the version the server holds, else it
    /// was changed elsewhere; a sent (history) or deprecated one can't change. Every store gives a
    /// new DocumentVersionNo. DocumentCompleted="1" submits it (history status Released), and a
    /// submitted settlement takes its open lines along.
    /// </summary>
    private static IResult Receive(ServerState state, HttpContext ctx, CompanyRecord company, string kind, XElement data, List<AttachmentRecord> files, bool replaceAttachments)
    {
        string prefix = ServerState.ErrorPrefix(kind);
        Guid.TryParse((string)data.Attribute("Id"), out var id);
        Guid.TryParse((string)data.Attribute("DocumentVersionNo"), out var sentVersion);
        state.Documents.TryGetValue(id, out var doc);
        if (doc != null && !doc.Deleted)
        {
            if (!SameCompany(doc, company) || doc.Kind != kind)
                return Http.Error(NotValidCombination, 400);
            if (doc.Deprecated)
                return Http.Error(prefix + "-NOT-FOUND", 400);
            if (doc.HistoryStatus > 0)
                return Http.Error(prefix + "-IS-HISTORY", 400);
            if (!IsCurrent(doc, sentVersion))
                return Http.Error(AlreadyUpdatedElsewhere, 409);
        }
        if (kind != "Settlement" && Guid.TryParse((string)data.Attribute("SettlementId"), out var settlementId) && settlementId != Guid.Empty)
        {
            if (!state.Documents.TryGetValue(settlementId, out var settlement) || settlement.Deleted || settlement.Deprecated)
                return Http.Error("SET-NULL", 400);
            if (settlement.HistoryStatus > 0)
                return Http.Error("SET-ALREADY-SENT", 400);
        }

        if (doc == null || doc.Deleted)
        {
            doc = new DocumentRecord
            {
                Id = id == Guid.Empty ? Guid.NewGuid() : id,
                Kind = kind,
                CompanyGuid = company.Guid,
                Owner = Owner(state, ctx, company.Guid),
                DocumentNo = state.NextDocumentNo(kind),
            };
            state.Documents[doc.Id] = doc;
        }
        data.Element("Attachments")?.Remove();
        doc.Data = data;
        if (replaceAttachments)
        {
            foreach (var old in doc.Attachments)
                state.Files.Remove(old.Id);
            doc.Attachments.Clear();
            foreach (var f in files)
            {
                doc.Attachments.Add(f);
                state.Files[f.Id] = f;
            }
        }
        Touch(doc);
        var version = doc.Version;
        // The back office then works out the amounts, a change of its own that the app fetches at its next sync.
        if (Price(company, kind, data))
        {
            Touch(doc);
            doc.UnpricedVersion = version;
        }
        if (IsTrue((string)data.Attribute("DocumentCompleted")))
        {
            doc.HistoryStatus = HistoryStatuses.Released;
            if (kind == "Settlement")
            {
                foreach (var line in state.Documents.Values.Where(x => x.SettlementId == doc.Id && !x.Deleted && !x.Deprecated && x.HistoryStatus == 0))
                {
                    line.HistoryStatus = HistoryStatuses.Released;
                    Touch(line);
                }
            }
        }
        return Http.Xml(new XElement("Root", new XElement(kind + "List",
            new XElement(kind, new XAttribute("Id", doc.Id), new XAttribute("DocumentVersionNo", version)))));
    }

    /// <summary>
    /// The amounts the back office works out from the company's rates: a mileage's AmountLCY is
    /// its Distance times the rate per km; each per diem day gets the daily rate of its destination
    /// (the last one it arrives at, else the one before, starting with the per diem's) less the
    /// meals ticked as provided, and the per diem their sum. A day without a rate stays pending.
    /// True when an amount changed.
    /// </summary>
    private static bool Price(CompanyRecord company, string kind, XElement data)
    {
        static decimal Number(XElement e, string name) =>
            decimal.TryParse((string)e?.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        static bool Set(XElement e, string name, decimal value)
        {
            bool changed = Number(e, name) != value;
            e.SetAttributeValue(name, Invariant(value));
            return changed;
        }
        if (company.Rates == null || kind is not ("Mileage" or "PerDiem"))
            return false;
        if (kind == "Mileage")
            return Set(data, "AmountLCY", Math.Round(Number(data, "Distance") * Number(company.Rates, "MileagePerKm"), 2, MidpointRounding.AwayFromZero));
        string currency = company.Attr("DefaultCurrency");
        string destination = (string)data.Attribute("DestinationCountryRegion");
        decimal total = 0;
        bool changed = false;
        foreach (var day in data.Descendants("PerDiemDetail"))
        {
            destination = (string)day.Descendants("Destination").LastOrDefault()?.Attribute("DestinationCountryRegion") ?? destination;
            var rate = company.Rates.Elements("PerDiemRate").FirstOrDefault(r => (string)r.Attribute("CountryRegion") == destination);
            if (rate == null)
                continue;
            decimal amount = Number(rate, "Daily") - new[] { "Breakfast", "Lunch", "Dinner" }.Where(m => IsTrue((string)day.Attribute(m))).Sum(m => Number(rate, m));
            changed |= Set(day, "Amount", amount);
            day.SetAttributeValue("CurrencyCode", currency);
            total += amount;
        }
        changed |= Set(data, "Amount", total);
        data.SetAttributeValue("AmountLCY", Invariant(total));
        data.SetAttributeValue("CurrencyCode", currency);
        return changed;
    }

    private static IEnumerable<DocumentRecord> OwnDocuments(ServerState state, string companyGuid, string owner) =>
        state.Documents.Values.Where(d => !d.Deleted
            && string.Equals(d.CompanyGuid, companyGuid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(d.Owner, owner, StringComparison.OrdinalIgnoreCase));

    private static bool SameCompany(DocumentRecord d, CompanyRecord company) =>
        string.Equals(d.CompanyGuid, company.Guid, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every change of a stored document gives it a new version.</summary>
    internal static void Touch(DocumentRecord d)
    {
        d.Version = Guid.NewGuid();
        d.UnpricedVersion = null;
        d.LastModified = DateTime.UtcNow;
    }

    /// <summary>A version the app may change the document from: the current one, or the one before the amounts were worked out.</summary>
    private static bool IsCurrent(DocumentRecord d, Guid version) => version == d.Version || version == d.UnpricedVersion;

    private static bool IsTrue(string value) => value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static string KindOfType(string type) => type?.ToLowerInvariant() switch
    {
        "expense" or "receipt" => "Receipt",
        "mileage" => "Mileage",
        "settlement" => "Settlement",
        "perdiem" => "PerDiem",
        _ => null,
    };

    /// <summary>Sets each Dim of <paramref name="dims"/> in the document's Dims, by FieldName.</summary>
    private static void MergeDims(XElement data, XElement dims)
    {
        if (dims == null)
            return;
        var target = data.Element("Dims");
        if (target == null)
            data.Add(target = new XElement("Dims"));
        foreach (var dim in dims.Elements())
        {
            string name = (string)dim.Attribute("FieldName");
            if (string.IsNullOrEmpty(name))
                continue;
            var existing = target.Elements().FirstOrDefault(e => (string)e.Attribute("FieldName") == name);
            if (existing != null)
                existing.SetAttributeValue("FieldValue", (string)dim.Attribute("FieldValue") ?? string.Empty);
            else
                target.Add(new XElement(dim));
        }
    }

    /// <summary>
    /// A stored document as the lists carry it: the element the app sent, with the server's Id,
    /// DocumentVersionNo, DocumentNo, state attributes, invariant amounts that are never empty and
    /// the links of its attachments.
    /// </summary>
    public static XElement Render(DocumentRecord d, string baseUrl)
    {
        var e = new XElement(d.Data) { Name = d.Kind };
        e.Element("Attachments")?.Remove();
        e.SetAttributeValue("Id", d.Id);
        e.SetAttributeValue("DocumentVersionNo", d.Version);
        e.SetAttributeValue("CompanyGUID", d.CompanyGuid);
        if (string.IsNullOrEmpty((string)e.Attribute("EmployeeNo")))
            e.SetAttributeValue("EmployeeNo", d.Owner.ToUpperInvariant());
        e.SetAttributeValue("DocumentNo", d.DocumentNo);
        if (d.Kind == "Settlement" && string.IsNullOrEmpty((string)e.Attribute("SettlementNo")))
            e.SetAttributeValue("SettlementNo", d.DocumentNo);
        e.SetAttributeValue("DocumentCompleted", d.HistoryStatus > 0 ? "1" : "0");
        e.SetAttributeValue("HistoryStatus", d.HistoryStatus > 0 ? d.HistoryStatus : null);
        e.SetAttributeValue("Reconciled", d.Reconciled ? "1" : "0");
        e.SetAttributeValue("NavIsLastActor", d.HistoryStatus is HistoryStatuses.Approved or HistoryStatuses.Reconciled ? "1" : "0");
        e.SetAttributeValue("LastModified", d.LastModified.ToString("s", CultureInfo.InvariantCulture));

        foreach (var x in new[] { e }.Concat(e.Descendants().Where(x => x.Name.LocalName is "ReceiptAllocation" or "PerDiemDetail")))
            foreach (var name in AmountAttributes)
                x.SetAttributeValue(name, InvariantNumber((string)x.Attribute(name)));
        if (d.Kind == "Mileage")
        {
            e.SetAttributeValue("Distance", InvariantNumber((string)e.Attribute("Distance")));
            e.SetAttributeValue("CalculatedDistance", InvariantNumber((string)e.Attribute("CalculatedDistance")));
            if (e.Attribute("TravelTime") != null)
                e.SetAttributeValue("TravelTime", InvariantNumber((string)e.Attribute("TravelTime")));
        }
        // The app sends dates as "MM/dd/yyyy HH:mm:ss" and reads them as xs:dateTime.
        foreach (var x in e.DescendantsAndSelf())
            foreach (var name in DateAttributes)
                if (x.Attribute(name) is XAttribute date && DateTime.TryParse(date.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    date.Value = parsed.ToString("s", CultureInfo.InvariantCulture);
        foreach (var dim in e.Elements("Dims").Elements())
            if (dim.Attribute("FieldValue") == null)
                dim.SetAttributeValue("FieldValue", string.Empty);
        if (d.Attachments.Any())
            e.Add(RenderAttachments(d, baseUrl));
        return e;
    }

    private static XElement RenderDeprecated(DocumentRecord d) =>
        new("Deprecated" + d.Kind, new XAttribute("Id", d.Id), new XAttribute("DocumentVersionNo", d.Version),
            new XAttribute("EmployeeNo", d.Owner.ToUpperInvariant()), new XAttribute("CompanyGUID", d.CompanyGuid));

    private static XElement RenderAttachments(DocumentRecord d, string baseUrl) =>
        new("Attachments", d.Attachments.Select(a => new XElement("Attachment",
            new XAttribute("OriginalFilename", a.FileName),
            new XAttribute("AttachmentLink", FileLink(baseUrl, a)),
            new XAttribute("AttachmentType", a.Type))));

    /// <summary>A number in the invariant form the app's Convert.ToDecimal reads; "0" when empty or unreadable.</summary>
    private static string InvariantNumber(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? Invariant(number) : "0";
}
