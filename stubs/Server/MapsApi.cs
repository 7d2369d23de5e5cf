// Stand-in for the Google Maps web services (https://maps.googleapis.com/maps/api/...), on the
// same paths and in the XML shapes the app reads: place autocomplete, place details, find place
// from text, geocode, directions and static maps, all over the seed table of places. Directions
// take each leg's distance from the coordinates (great-circle distance times a road factor) and
// encode the overview polyline with Google's polyline encoding; static maps are PNG images drawn
// here. The URL signature is checked loosely: a request is answered with or without one.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZennoRa.StubServer;

public static class MapsApi
{
    /// <summary>Roads are longer than the straight line: each leg is the great-circle distance times this.</summary>
    public const double RoadFactor = 1.25;
    private const double EarthRadiusMetres = 6371008.8;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Map(WebApplication app, ServerState state)
    {
        app.MapGet("/maps/api/place/autocomplete/xml", (HttpContext ctx) =>
        {
            CheckSignature(ctx, state);
            // Only input and types shape the predictions here. Location, radius, components and
            // language are never read, whereas Google uses them to bias or restrict its
            // predictions.
            var places = Match(state, Http.Query(ctx.Request, "input"), TypesFilter(Http.Query(ctx.Request, "types"))).Take(5).ToList();
            var reply = new XElement("AutocompletionResponse", Status(places.Any() ? "OK" : "ZERO_RESULTS"));
            foreach (var p in places)
            {
                var prediction = new XElement("prediction", new XElement("description", p.Description));
                prediction.Add(p.Types.Select(t => new XElement("type", t)));
                prediction.Add(new XElement("reference", p.Id), new XElement("place_id", p.Id));
                int offset = 0;
                foreach (var term in new[] { p.Name, p.StreetLine, p.PostalCode + " " + p.City, p.Country })
                {
                    prediction.Add(new XElement("term", new XElement("offset", offset), new XElement("value", term)));
                    offset += term.Length + 2;
                }
                reply.Add(prediction);
            }
            return Http.Xml(reply);
        });

        app.MapGet("/maps/api/place/details/xml", (HttpContext ctx) =>
        {
            CheckSignature(ctx, state);
            string id = Http.Query(ctx.Request, "place_id");
            if (string.IsNullOrEmpty(id))
                id = Http.Query(ctx.Request, "reference");
            // The fields parameter is ignored, so the full result is always built. Google returns
            // only the fields asked for when fields is given.
            var p = state.Places.FirstOrDefault(x => x.Id == id);
            if (p == null)
                return Http.Xml(new XElement("PlaceDetailsResponse", Status(string.IsNullOrEmpty(id) ? "INVALID_REQUEST" : "NOT_FOUND")));
            var result = new XElement("result", new XElement("name", p.Name));
            result.Add(p.Types.Select(t => new XElement("type", t)));
            result.Add(new XElement("formatted_address", p.Address), AddressComponents(p), Geometry(p.Lat, p.Lng),
                new XElement("url", "https://maps.google.com/?q=" + Coordinates(p.Lat, p.Lng)), new XElement("place_id", p.Id));
            return Http.Xml(new XElement("PlaceDetailsResponse", Status("OK"), result));
        });

        app.MapGet("/maps/api/place/findplacefromtext/xml", (HttpContext ctx) =>
        {
            CheckSignature(ctx, state);
            // Google needs inputtype (textquery or phonenumber) and answers INVALID_REQUEST
            // without it. Here inputtype is never read, the input is always matched as text, and
            // at most one candidate comes back.
            var p = Match(state, Http.Query(ctx.Request, "input"), null).FirstOrDefault();
            if (p == null)
                return Http.Xml(new XElement("FindPlaceFromTextResponse", Status("ZERO_RESULTS")));
            return Http.Xml(new XElement("FindPlaceFromTextResponse", Status("OK"),
                new XElement("candidates", new XElement("name", p.Name), new XElement("formatted_address", p.Address), Geometry(p.Lat, p.Lng), new XElement("place_id", p.Id))));
        });

        // Reverse geocoding (latlng: the nearest place within 200 m) or geocoding of an address text.
        app.MapGet("/maps/api/geocode/xml", (HttpContext ctx) =>
        {
            CheckSignature(ctx, state);
            PlaceRecord p = null;
            string latlng = Http.Query(ctx.Request, "latlng");
            if (!string.IsNullOrEmpty(latlng))
            {
                if (!TryCoordinates(latlng, out var lat, out var lng))
                    return Http.Xml(new XElement("GeocodeResponse", Status("INVALID_REQUEST")));
                // Google's reverse geocoding is not limited to a list of known places. Here only a
                // seed place within 200 m counts, and a point farther from all of them gives
                // ZERO_RESULTS.
                p = state.Places.Where(x => Distance(lat, lng, x.Lat, x.Lng) < 200).OrderBy(x => Distance(lat, lng, x.Lat, x.Lng)).FirstOrDefault();
            }
            else
                p = Match(state, Http.Query(ctx.Request, "address"), null).FirstOrDefault();
            if (p == null)
                return Http.Xml(new XElement("GeocodeResponse", Status("ZERO_RESULTS")));

            var reply = new XElement("GeocodeResponse", Status("OK"),
                new XElement("result", new XElement("type", "street_address"), new XElement("formatted_address", p.Address), AddressComponents(p), Geometry(p.Lat, p.Lng), new XElement("place_id", p.Id)));
            if (!p.Types.Contains("street_address"))
            {
                var poi = new XElement("result", p.Types.Select(t => new XElement("type", t)));
                poi.Add(new XElement("type", "point_of_interest"), new XElement("type", "establishment"),
                    new XElement("formatted_address", p.Description), AddressComponents(p), Geometry(p.Lat, p.Lng), new XElement("place_id", p.Id));
                reply.Add(poi);
            }
            reply.Add(new XElement("result", new XElement("type", "locality"), new XElement("type", "political"),
                new XElement("formatted_address", p.City + ", " + p.Country),
                Component(p.City, p.City, "locality", "political"), Component(p.Country, p.CountryCode, "country", "political"), Geometry(p.Lat, p.Lng)));
            return Http.Xml(reply);
        });

        app.MapGet("/maps/api/directions/xml", (HttpContext ctx) => Directions(ctx, state));

        app.MapGet("/maps/api/staticmap", (HttpContext ctx) =>
        {
            CheckSignature(ctx, state);
            return Results.Bytes(StaticMap(ctx.Request), "image/png");
        });
    }

    private static XElement Status(string status) => new("status", status);

    private static string Coordinates(double lat, double lng) => lat.ToString("0.0######", Inv) + "," + lng.ToString("0.0######", Inv);

    private static XElement Location(string name, double lat, double lng) =>
        new(name, new XElement("lat", lat.ToString("0.0######", Inv)), new XElement("lng", lng.ToString("0.0######", Inv)));

    /// <summary>
    /// Every geometry here carries location_type ROOFTOP. Google also gives RANGE_INTERPOLATED,
    /// GEOMETRIC_CENTER or APPROXIMATE, depending on how precise the location is.
    /// </summary>
    private static XElement Geometry(double lat, double lng) =>
        new("geometry", Location("location", lat, lng), new XElement("location_type", "ROOFTOP"));

    private static XElement Component(string longName, string shortName, params string[] types)
    {
        var e = new XElement("address_component", new XElement("long_name", longName), new XElement("short_name", shortName));
        e.Add(types.Select(t => new XElement("type", t)));
        return e;
    }

    private static IEnumerable<XElement> AddressComponents(PlaceRecord p)
    {
        if (!string.IsNullOrEmpty(p.Number))
            yield return Component(p.Number, p.Number, "street_number");
        yield return Component(p.Street, p.Street, "route");
        yield return Component(p.City, p.City, "locality", "political");
        yield return Component(p.Country, p.CountryCode, "country", "political");
        yield return Component(p.PostalCode, p.PostalCode, "postal_code");
    }

    private static string[] TypesFilter(string types) =>
        string.IsNullOrEmpty(types) ? null : types.Split('|', StringSplitOptions.RemoveEmptyEntries);

    private static string Fold(string text)
    {
        var decomposed = (text ?? string.Empty).ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        return new string(decomposed.Where(c => CharInfo(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
    }

    private static System.Globalization.UnicodeCategory CharInfo(char c) => CharUnicodeInfo.GetUnicodeCategory(c);

    /// <summary>
    /// Places whose description holds every word of the input as the start of one of its words
    /// (case and accents ignored), best first; when none holds all, those holding the most.
    /// </summary>
    public static IEnumerable<PlaceRecord> Match(ServerState state, string input, string[] types)
    {
        var words = Regex.Split(Fold(input), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
        if (words.Length == 0)
            return Enumerable.Empty<PlaceRecord>();
        var scored = state.Places
            .Where(p => types == null || p.Types.Intersect(types).Any())
            .Select(p =>
            {
                var placeWords = Regex.Split(Fold(p.Description), @"[^\p{L}\p{N}]+");
                int hits = words.Count(w => placeWords.Any(pw => pw.StartsWith(w, StringComparison.Ordinal)));
                bool nameHit = words.Any(w => Fold(p.Name).Contains(w));
                return (Place: p, Hits: hits, NameHit: nameHit);
            })
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits).ThenByDescending(x => x.NameHit).ToList();
        if (scored.Any(x => x.Hits == words.Length))
            scored = scored.Where(x => x.Hits == words.Length).ToList();
        else if (words.Length > 1)
            scored = scored.Where(x => x.Hits * 2 > words.Length).ToList();
        return scored.Select(x => x.Place);
    }

    private static bool TryCoordinates(string text, out double lat, out double lng)
    {
        lat = lng = 0;
        var m = Regex.Match(text ?? string.Empty, @"^\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)\s*$");
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out lat) && double.TryParse(m.Groups[2].Value, NumberStyles.Float, Inv, out lng)
            && Math.Abs(lat) <= 90 && Math.Abs(lng) <= 180;
    }

    /// <summary>A point of a directions request: "lat,lng", "place_id:ID" or an address text.</summary>
    private static (double Lat, double Lng, string Address, string PlaceId)? Resolve(ServerState state, string text)
    {
        text = (text ?? string.Empty).Trim();
        if (TryCoordinates(text, out var lat, out var lng))
        {
            var near = state.Places.OrderBy(p => Distance(lat, lng, p.Lat, p.Lng)).FirstOrDefault();
            return (lat, lng, near != null && Distance(lat, lng, near.Lat, near.Lng) < 200 ? near.Address : Coordinates(lat, lng), near?.Id ?? string.Empty);
        }
        var place = text.StartsWith("place_id:", StringComparison.OrdinalIgnoreCase)
            ? state.Places.FirstOrDefault(p => p.Id == text.Substring(9))
            : Match(state, text, null).FirstOrDefault();
        return place == null ? null : (place.Lat, place.Lng, place.Address, place.Id);
    }

    /// <summary>Great-circle (haversine) distance in metres.</summary>
    public static double Distance(double lat1, double lng1, double lat2, double lng2)
    {
        double toRad = Math.PI / 180;
        double dLat = (lat2 - lat1) * toRad, dLng = (lng2 - lng1) * toRad;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 2 * EarthRadiusMetres * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Google's encoded polyline of the points (1e-5 degree steps, zig-zag, 5-bit chunks).</summary>
    public static string EncodePolyline(IEnumerable<(double Lat, double Lng)> points)
    {
        var sb = new StringBuilder();
        long prevLat = 0, prevLng = 0;
        foreach (var (lat, lng) in points)
        {
            long iLat = (long)Math.Round(lat * 1e5), iLng = (long)Math.Round(lng * 1e5);
            Encode(iLat - prevLat, sb);
            Encode(iLng - prevLng, sb);
            prevLat = iLat;
            prevLng = iLng;
        }
        return sb.ToString();

        static void Encode(long value, StringBuilder sb)
        {
            long v = value < 0 ? ~(value << 1) : value << 1;
            while (v >= 0x20)
            {
                sb.Append((char)((0x20 | (v & 0x1f)) + 63));
                v >>= 5;
            }
            sb.Append((char)(v + 63));
        }
    }

    public static List<(double Lat, double Lng)> DecodePolyline(string encoded)
    {
        var points = new List<(double, double)>();
        int index = 0;
        long lat = 0, lng = 0;
        while (index < encoded.Length)
        {
            lat += Next();
            if (index >= encoded.Length)
                break;
            lng += Next();
            points.Add((lat / 1e5, lng / 1e5));
        }
        return points;

        long Next()
        {
            long result = 0;
            int shift = 0, chunk;
            do
            {
                chunk = encoded[index++] - 63;
                result |= (long)(chunk & 0x1f) << shift;
                shift += 5;
            }
            while (chunk >= 0x20 && index < encoded.Length);
            return (result & 1) != 0 ? ~(result >> 1) : result >> 1;
        }
    }

    private static IResult Directions(HttpContext ctx, ServerState state)
    {
        CheckSignature(ctx, state);
        var req = ctx.Request;
        var origin = Resolve(state, Http.Query(req, "origin"));
        var destination = Resolve(state, Http.Query(req, "destination"));
        if (origin == null || destination == null)
            return Http.Xml(new XElement("DirectionsResponse", Status("NOT_FOUND")));

        // Waypoints: "optimize:true|A|B" are stops (each starts a new leg), "via:A" pass-through points.
        var stops = new List<((double Lat, double Lng, string Address, string PlaceId) Point, bool Via)>();
        string waypoints = Http.Query(req, "waypoints");
        foreach (var raw in waypoints.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // The optimize:true entry is only skipped, so stops keep the order given and the
            // waypoint_index elements count them in that order. Google reorders optimized
            // waypoints and reports the new order there.
            if (raw.StartsWith("optimize:", StringComparison.OrdinalIgnoreCase))
                continue;
            var pieces = raw.StartsWith("via:", StringComparison.OrdinalIgnoreCase)
                ? raw.Split("via:", StringSplitOptions.RemoveEmptyEntries).Select(x => (Text: x, Via: true))
                : new[] { (Text: raw, Via: false) };
            foreach (var (text, via) in pieces)
            {
                var point = Resolve(state, text);
                if (point == null)
                    return Http.Xml(new XElement("DirectionsResponse", Status("NOT_FOUND")));
                stops.Add((point.Value, via));
            }
        }

        // Each mode is only a fixed speed over the same straight stretches. Google's modes follow
        // different road, path or transit networks, and its transit answers carry timetable
        // details.
        string mode = Http.Query(req, "mode").ToLowerInvariant();
        (string travelMode, double speedKmh) = mode switch
        {
            "walking" => ("WALKING", 5.0),
            "bicycling" => ("BICYCLING", 16.0),
            "transit" => ("TRANSIT", 60.0),
            _ => ("DRIVING", 70.0),
        };

        var reply = new XElement("DirectionsResponse", Status("OK"));
        foreach (var p in new[] { origin.Value }.Concat(stops.Select(s => s.Point)).Append(destination.Value))
            reply.Add(new XElement("geocoded_waypoint", new XElement("geocoder_status", "OK"), new XElement("place_id", p.PlaceId)));

        var all = new List<((double Lat, double Lng, string Address, string PlaceId) Point, bool Via)> { (origin.Value, false) };
        all.AddRange(stops);
        all.Add((destination.Value, false));
        reply.Add(Route(all, travelMode, speedKmh, detour: 0));
        // One alternative, through a point beside the middle of the way, when no waypoints are given.
        if (string.Equals(Http.Query(req, "alternatives"), "true", StringComparison.OrdinalIgnoreCase) && stops.Count == 0
            && Distance(origin.Value.Lat, origin.Value.Lng, destination.Value.Lat, destination.Value.Lng) > 1000)
            reply.Add(Route(all, travelMode, speedKmh, detour: 0.15));
        return Http.Xml(reply);
    }

    /// <summary>
    /// One route over the points: a leg from each stop to the next, one step per stretch between
    /// consecutive points (via points included), each stretch's distance the great-circle distance
    /// times <see cref="RoadFactor"/>. A detour above 0 bends each stretch through a point beside
    /// its middle, that share of the stretch's length away.
    /// </summary>
    private static XElement Route(List<((double Lat, double Lng, string Address, string PlaceId) Point, bool Via)> points, string travelMode, double speedKmh, double detour)
    {
        var route = new XElement("route", new XElement("summary", detour > 0 ? "Alternative route" : "Fastest route"));
        var overview = new List<(double, double)>();
        XElement leg = null;
        double legMetres = 0, legSeconds = 0;
        int stopIndex = 0;
        for (int i = 0; i < points.Count - 1; i++)
        {
            var a = points[i].Point;
            var b = points[i + 1].Point;
            if (leg == null)
            {
                leg = new XElement("leg");
                legMetres = legSeconds = 0;
            }
            var path = Stretch((a.Lat, a.Lng), (b.Lat, b.Lng), detour);
            double metres = Math.Round(path.Zip(path.Skip(1), (p, q) => Distance(p.Item1, p.Item2, q.Item1, q.Item2)).Sum() * RoadFactor);
            double seconds = Math.Round(metres / (speedKmh / 3.6));
            leg.Add(new XElement("step",
                new XElement("travel_mode", travelMode),
                Location("start_location", a.Lat, a.Lng),
                Location("end_location", b.Lat, b.Lng),
                new XElement("polyline", new XElement("points", EncodePolyline(path))),
                new XElement("duration", new XElement("value", seconds), new XElement("text", DurationText(seconds))),
                new XElement("html_instructions", "Head towards " + b.Address),
                new XElement("distance", new XElement("value", metres), new XElement("text", DistanceText(metres)))));
            overview.AddRange(overview.Count == 0 ? path : path.Skip(1));
            legMetres += metres;
            legSeconds += seconds;
            if (points[i + 1].Via && i + 1 < points.Count - 1)
            {
                leg.Add(new XElement("via_waypoint", Location("location", b.Lat, b.Lng), new XElement("step_index", leg.Elements("step").Count())));
                continue;
            }
            var start = points.Take(i + 1).Last(p => !p.Via).Point;
            leg.Add(new XElement("duration", new XElement("value", legSeconds), new XElement("text", DurationText(legSeconds))),
                new XElement("distance", new XElement("value", legMetres), new XElement("text", DistanceText(legMetres))),
                Location("start_location", start.Lat, start.Lng), Location("end_location", b.Lat, b.Lng),
                new XElement("start_address", start.Address), new XElement("end_address", b.Address));
            route.Add(leg);
            leg = null;
            if (i + 1 < points.Count - 1)
                route.Add(new XElement("waypoint_index", stopIndex++));
        }
        route.Add(new XElement("copyrights", "Map data ©" + DateTime.UtcNow.Year + " ZennoRa stand-in"));
        route.Add(new XElement("overview_polyline", new XElement("points", EncodePolyline(overview))));
        route.Add(new XElement("bounds",
            Location("southwest", overview.Min(p => p.Item1), overview.Min(p => p.Item2)),
            Location("northeast", overview.Max(p => p.Item1), overview.Max(p => p.Item2))));
        return route;
    }

    /// <summary>Points along a stretch (straight, or bent through a point beside the middle).</summary>
    private static List<(double, double)> Stretch((double Lat, double Lng) a, (double Lat, double Lng) b, double detour)
    {
        var corners = new List<(double, double)> { a };
        if (detour > 0)
            corners.Add(((a.Lat + b.Lat) / 2 - (b.Lng - a.Lng) * detour, (a.Lng + b.Lng) / 2 + (b.Lat - a.Lat) * detour));
        corners.Add(b);
        var points = new List<(double, double)> { a };
        for (int c = 0; c < corners.Count - 1; c++)
        {
            const int parts = 8;
            for (int k = 1; k <= parts; k++)
                points.Add((corners[c].Item1 + (corners[c + 1].Item1 - corners[c].Item1) * k / parts, corners[c].Item2 + (corners[c + 1].Item2 - corners[c].Item2) * k / parts));
        }
        return points;
    }

    private static string DistanceText(double metres) => metres < 1000 ? metres.ToString("0", Inv) + " m" : (metres / 1000).ToString("0.0", Inv) + " km";

    private static string DurationText(double seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // Google writes the singular for one ("1 hour", "1 min"). This text always says "hours"
        // and "mins": 3900 seconds reads "1 hours 5 mins", and anything under a minute gives "1
        // mins" through Math.Max.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} hours {t.Minutes} mins" : $"{Math.Max(1, t.Minutes)} mins";
    }

    /// <summary>
    /// Google's URL signing: HMAC-SHA1 of path and query (without the signature) with the
    /// URL-safe base64 signing key. Answered either way; the result is told in X-Signature-Check.
    /// </summary>
    private static void CheckSignature(HttpContext ctx, ServerState state)
    {
        // Neither the key parameter nor the signature decides the answer. A request with no key,
        // any key or a wrong signature is served like any other, whereas Google refuses such
        // requests.
        string signature = Http.Query(ctx.Request, "signature");
        string result = "absent";
        if (!string.IsNullOrEmpty(signature))
        {
            result = "invalid";
            try
            {
                string pathAndQuery = ctx.Request.Path + Regex.Replace(ctx.Request.QueryString.Value ?? string.Empty, @"&signature=[^&]*", string.Empty);
                byte[] key = Convert.FromBase64String(Pad(state.GoogleSigningKey.Replace('-', '+').Replace('_', '/')));
                string expected = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.ASCII.GetBytes(pathAndQuery))).Replace('+', '-').Replace('/', '_');
                if (expected == signature)
                    result = "valid";
            }
            catch (FormatException)
            {
            }
        }
        ctx.Response.Headers["X-Signature-Check"] = result;

        static string Pad(string s) => s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
    }

    /// <summary>
    /// A plain map picture: a light background with a grid, the paths (encoded or as points) in
    /// their colour and weight, and the markers, fitted into the requested size.
    /// </summary>
    private static byte[] StaticMap(HttpRequest req)
    {
        int width = 400, height = 400;
        // Google's static maps require size and cap it at 640x640 at scale 1. Here a missing or
        // malformed size falls back to 400x400, each side may reach 2048, and scale is never read.
        var size = Regex.Match(Http.Query(req, "size"), @"^(\d+)x(\d+)$");
        if (size.Success)
        {
            width = Math.Clamp(int.Parse(size.Groups[1].Value, Inv), 16, 2048);
            height = Math.Clamp(int.Parse(size.Groups[2].Value, Inv), 16, 2048);
        }
        var paths = new List<(List<(double, double)> Points, (byte, byte, byte) Color, int Weight)>();
        var markers = new List<((double, double) Point, (byte, byte, byte) Color)>();
        foreach (var pair in req.Query.Where(q => q.Key is "path" or "markers"))
        {
            foreach (var value in pair.Value)
            {
                var color = ((byte)0, (byte)0, (byte)255);
                int weight = 5;
                var points = new List<(double, double)>();
                foreach (var part in (value ?? string.Empty).Split('|'))
                {
                    if (part.StartsWith("color:"))
                        color = ParseColor(part.Substring(6));
                    else if (part.StartsWith("weight:"))
                        int.TryParse(part.Substring(7), out weight);
                    else if (part.StartsWith("enc:"))
                        points.AddRange(DecodePolyline(part.Substring(4)));
                    else if (TryCoordinates(part, out var lat, out var lng))
                        points.Add((lat, lng));
                }
                if (pair.Key == "path")
                    paths.Add((points, color, Math.Clamp(weight, 1, 20)));
                else
                    markers.AddRange(points.Select(p => (p, color == (0, 0, 255) ? ((byte)220, (byte)40, (byte)40) : color)));
            }
        }

        var all = paths.SelectMany(p => p.Points).Concat(markers.Select(m => m.Point)).ToList();
        bool haveCenter = TryCoordinates(Http.Query(req, "center"), out var cLat, out var cLng);
        // With no path, marker or center, Google needs center and zoom and answers with an error.
        // Here the picture is drawn around center, or around a fixed point when center is missing
        // as well.
        if (all.Count == 0)
            all.Add(haveCenter ? (cLat, cLng) : (48.2082, 16.3738));
        static (double X, double Y) Mercator((double Lat, double Lng) p) =>
            ((p.Lng + 180) / 360, (1 - Math.Log(Math.Tan(p.Lat * Math.PI / 180) + 1 / Math.Cos(p.Lat * Math.PI / 180)) / Math.PI) / 2);
        var projected = all.Select(Mercator).ToList();
        double minX = projected.Min(p => p.X), maxX = projected.Max(p => p.X), minY = projected.Min(p => p.Y), maxY = projected.Max(p => p.Y);
        double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-4);
        double scale = Math.Min(width, height) * 0.8 / span;
        // Google applies a given center and zoom whatever markers or paths there are. Here zoom
        // counts only when exactly one point (or the lone center) is drawn, and center only when
        // there are no points. Otherwise the view is fitted to all points.
        if (int.TryParse(Http.Query(req, "zoom"), out var zoom) && all.Count == 1)
            scale = 256 * Math.Pow(2, Math.Clamp(zoom, 0, 21));
        double midX = (minX + maxX) / 2, midY = (minY + maxY) / 2;
        (int, int) ToPixel((double, double) p)
        {
            var m = Mercator(p);
            return ((int)Math.Round(width / 2.0 + (m.X - midX) * scale), (int)Math.Round(height / 2.0 + (m.Y - midY) * scale));
        }

        var image = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                bool grid = x % 64 == 0 || y % 64 == 0;
                int i = (y * width + x) * 3;
                image[i] = grid ? (byte)214 : (byte)236;
                image[i + 1] = grid ? (byte)219 : (byte)240;
                image[i + 2] = grid ? (byte)206 : (byte)228;
            }
        foreach (var (points, color, weight) in paths)
            for (int k = 0; k + 1 < points.Count; k++)
                Line(image, width, height, ToPixel(points[k]), ToPixel(points[k + 1]), weight / 2.0, color);
        foreach (var (point, color) in markers)
        {
            var p = ToPixel(point);
            Disc(image, width, height, p.Item1, p.Item2, 9, (40, 40, 40));
            Disc(image, width, height, p.Item1, p.Item2, 7, color);
        }
        return Png(image, width, height);
    }

    private static (byte, byte, byte) ParseColor(string text)
    {
        text = text.StartsWith("0x") ? text.Substring(2) : text;
        // Google colours are 24-bit 0xRRGGBB or 32-bit with alpha. Only the first six hex digits
        // are read, so the alpha is dropped and Disc paints every path opaque.
        if (text.Length >= 6 && int.TryParse(text.Substring(0, 6), NumberStyles.HexNumber, Inv, out var rgb))
            return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        // Google also accepts names such as blue, brown, purple, yellow, gray, orange and white.
        // Here only red, green and black are known, and any other word gives blue.
        return text.ToLowerInvariant() switch
        {
            "red" => (220, 40, 40),
            "green" => (40, 160, 60),
            "black" => (0, 0, 0),
            _ => (0, 0, 255),
        };
    }

    private static void Line(byte[] image, int width, int height, (int X, int Y) a, (int X, int Y) b, double radius, (byte, byte, byte) color)
    {
        int steps = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        steps = Math.Min(steps, 20000);
        for (int s = 0; s <= steps; s++)
        {
            double t = steps == 0 ? 0 : (double)s / steps;
            Disc(image, width, height, (int)Math.Round(a.X + (b.X - a.X) * t), (int)Math.Round(a.Y + (b.Y - a.Y) * t), radius, color);
        }
    }

    private static void Disc(byte[] image, int width, int height, int cx, int cy, double radius, (byte R, byte G, byte B) color)
    {
        int r = (int)Math.Ceiling(radius);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= width || y >= height || (x - cx) * (x - cx) + (y - cy) * (y - cy) > radius * radius + 0.5)
                    continue;
                int i = (y * width + x) * 3;
                image[i] = color.R;
                image[i + 1] = color.G;
                image[i + 2] = color.B;
            }
    }

    /// <summary>An 8-bit RGB PNG of the pixels (rows unfiltered, zlib-compressed).</summary>
    public static byte[] Png(byte[] rgb, int width, int height)
    {
        var raw = new byte[(width * 3 + 1) * height];
        for (int y = 0; y < height; y++)
            Buffer.BlockCopy(rgb, y * width * 3, raw, y * (width * 3 + 1) + 1, width * 3);
        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(raw);

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8;
        header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();

        static void Chunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            s.Write(length);
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(typed);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(typed));
            s.Write(crc);
        }
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}
