// Stand-in for the OCR service the app sends receipt pictures to (POST
// https://ocr.expenses.example/ocr/v1/parseDocument, Bearer = a company's OCR key, multipart part
// "document"; JSON reply as src/OCR/KlippaConnect.cs, ParseReply, reads it). No served package reads
// a receipt, so it answers the fields written into the picture's own metadata: a JPEG comment (COM
// segment) or PNG text chunk such as "Amount=12.50;Currency=EUR;Merchant=Cafe Central;Date=2026-12-01",
// and an empty result (only RequestId and ProcessTimeMs) for a picture without them.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ZennoRa.StubServer;

public static class OcrApi
{
    /// <summary>Comment keys whose values are money or percentages, sent in hundredths.</summary>
    private static readonly string[] Hundredths = { "Amount" };
    private static readonly string[] Texts = { "Currency", "Merchant", "MerchantLegalName", "Country", "VatNumber", "InvoiceNumber", "DocumentType", "CreditCardId" };
    private static readonly string[] Decimals = { "DistanceKm", "FuelLitre", "ElectricityKwh" };
    private static readonly string[] Dates = { "Date", "ArrivalDate", "DepartureDate" };

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapPost("/ocr/v1/parseDocument", async (HttpRequest req) =>
        {
            var watch = Stopwatch.StartNew();
            string key = Http.BearerToken(req);
            lock (state.Sync)
            {
                if (string.IsNullOrEmpty(key) || !state.Companies.Values.Any(c => c.Attr("OcrKey") == key))
                    return Results.Text(new JsonObject { ["Error"] = "Invalid key" }.ToJsonString(), "application/json", statusCode: 401);
            }
            byte[] image = null;
            string fileName = string.Empty;
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                var file = form.Files.GetFile("document") ?? form.Files.FirstOrDefault();
                if (file != null)
                {
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    image = ms.ToArray();
                    fileName = file.FileName;
                }
            }
            if (image == null || image.Length == 0)
                return Results.Text(new JsonObject { ["Error"] = "No document was sent." }.ToJsonString(), "application/json", statusCode: 400);
            lock (state.Sync)
                state.OcrRequests.Add(fileName);
            var reply = Result(ReadFields(image));
            reply["ProcessTimeMs"] = (int)watch.ElapsedMilliseconds;
            return Results.Text(reply.ToJsonString(), "application/json");
        });
    }

    /// <summary>
    /// The service's reply for the fields found: money in hundredths (12.50 -> 1250), decimals as
    /// they are, dates as yyyy-MM-dd[THH:mm:ss], a confidence of 95 for each field; VatAmount,
    /// VatPercentage and VatCode make one VAT line.
    /// </summary>
    public static JsonObject Result(Dictionary<string, string> fields)
    {
        var reply = new JsonObject { ["RequestId"] = Guid.NewGuid().ToString() };
        var inv = CultureInfo.InvariantCulture;
        foreach (var name in Hundredths)
            if (fields.TryGetValue(name, out var v) && decimal.TryParse(v, NumberStyles.Float, inv, out var d))
            {
                reply[name] = (long)Math.Round(d * 100);
                reply[name + "Confidence"] = 95;
            }
        foreach (var name in Texts)
            if (fields.TryGetValue(name, out var v) && v.Length > 0)
            {
                reply[name] = v;
                reply[name + "Confidence"] = 95;
            }
        foreach (var name in Decimals)
            if (fields.TryGetValue(name, out var v) && decimal.TryParse(v, NumberStyles.Float, inv, out var d))
                reply[name] = d;
        foreach (var name in Dates)
            if (fields.TryGetValue(name, out var v) && DateTime.TryParse(v, inv, DateTimeStyles.None, out var date))
            {
                reply[name] = date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", inv) : date.ToString("yyyy-MM-ddTHH:mm:ss", inv);
                reply[name + "Confidence"] = 95;
            }
        if (fields.TryGetValue("HotelNights", out var nights) && int.TryParse(nights, out var n))
            reply["HotelNights"] = n;
        if (fields.TryGetValue("VatAmount", out var vat) && decimal.TryParse(vat, NumberStyles.Float, inv, out var vatAmount))
        {
            decimal.TryParse(fields.GetValueOrDefault("VatPercentage") ?? "0", NumberStyles.Float, inv, out var pct);
            decimal.TryParse(fields.GetValueOrDefault("Amount") ?? "0", NumberStyles.Float, inv, out var gross);
            reply["VatLines"] = new JsonArray(new JsonObject
            {
                ["Amount"] = (long)Math.Round(vatAmount * 100),
                ["AmountInclVat"] = (long)Math.Round(gross * 100),
                ["AmountExclVat"] = (long)Math.Round((gross - vatAmount) * 100),
                ["Percentage"] = (long)Math.Round(pct * 100),
                ["Code"] = fields.GetValueOrDefault("VatCode") ?? string.Empty,
            });
        }
        return reply;
    }

    /// <summary>The Key=Value pairs of the picture's comment, or none.</summary>
    public static Dictionary<string, string> ReadFields(byte[] image)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in Comments(image))
        {
            foreach (var pair in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim().Length > 0)
                    fields[kv[0].Trim()] = kv[1].Trim();
            }
        }
        return fields;
    }

    private static IEnumerable<string> Comments(byte[] b)
    {
        if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            while (i + 4 <= b.Length && b[i] == 0xFF)
            {
                byte marker = b[i + 1];
                if (marker == 0xD9 || marker == 0xDA)
                    break;
                int length = (b[i + 2] << 8) | b[i + 3];
                if (marker == 0xFE && i + 2 + length <= b.Length)
                    yield return Encoding.UTF8.GetString(b, i + 4, length - 2);
                i += 2 + length;
            }
        }
        else if (b.Length > 8 && b[0] == 0x89 && b[1] == (byte)'P')
        {
            int i = 8;
            while (i + 12 <= b.Length)
            {
                int length = (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
                string type = Encoding.ASCII.GetString(b, i + 4, 4);
                if (type == "tEXt" && i + 8 + length <= b.Length)
                {
                    string text = Encoding.Latin1.GetString(b, i + 8, length);
                    int zero = text.IndexOf('\0');
                    yield return zero >= 0 ? text.Substring(zero + 1) : text;
                }
                if (type == "IEND" || length < 0)
                    break;
                i += 12 + length;
            }
        }
    }
}
