/*
 * Runs GeoStructure's Google Maps calls against a local HttpListener that answers every request
 * with one canned XML reply, then checks what the app makes of it: route distances and polylines,
 * reverse geocoding, place details, the country and currency of a result, and polyline decoding.
 * WithReply points WebServiceHelper at the listener only while one call runs. The private
 * GetCountryCode and GetCurrencyCode are reached by reflection.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using ZennoRa.Interface;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>
/// How GeoStructure reads the Google Maps replies (addresses, coordinates, country, distance) and
/// decodes polylines, through the app's own calls against a loopback listener. They share the
/// process-wide server setting, so they run in the WebServiceHelperTests collection.
/// </summary>
[Collection(nameof(WebServiceHelperTests))]
public class GeoStructureTests
{
    /// <summary>Answers every request with the reply, on a free loopback port set as the server, while the call runs.</summary>
    private static async Task<T> WithReply<T>(string reply, Func<Task<T>> call)
    {
        // Binding port 0 lets the system pick a free port; the TCP listener is stopped at once so
        // that HttpListener can take that same port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves in the background without being awaited: every request, whatever its path or
        // query, gets the same reply, and the loop ends when the listener is disposed as WithReply
        // returns.
        _ = Task.Run(async () =>
        {
            try
            {
                while (listener.IsListening)
                {
                    // GetContextAsync throws once the listener is closed; the catch below swallows
                    // an exception only when listening has already stopped.
                    var context = await listener.GetContextAsync();
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        });
        // WebServiceHelper takes the server from this process-wide variable; the finally block
        // clears it even when the call throws, so a later test does not reach a closed port.
        Environment.SetEnvironmentVariable(WebServiceHelper.ServerUrlVariable, $"http://127.0.0.1:{port}");
        try
        {
            return await call();
        }
        finally
        {
            Environment.SetEnvironmentVariable(WebServiceHelper.ServerUrlVariable, null);
        }
    }

    /// <summary>
    /// One directions step with its distance in metres; a maneuver element, such as ferry, is added
    /// only when one is given.
    /// </summary>
    private static string Step(int metres, string maneuver = null) =>
        $"<step>{(maneuver == null ? "" : $"<maneuver>{maneuver}</maneuver>")}<distance><value>{metres}</value><text>x</text></distance></step>";

    [Fact]
    public async Task DirectionsGiveOneEntryPerRouteWithTheStepsSummedOverLegsLeavingOutFerries()
    {
        // Route one has legs of 1000 plus a 500 ferry, and 250 plus 4, with a leg distance of
        // 99999 that must be ignored; route two has a single 7000 step and no overview polyline.
        string reply = "<DirectionsResponse><status>OK</status>" +
            "<route><leg>" + Step(1000) + Step(500, "ferry") + "<distance><value>99999</value></distance></leg>" +
            "<leg>" + Step(250) + Step(4) + "</leg><overview_polyline><points>_p~iF~ps|U</points></overview_polyline></route>" +
            "<route><leg>" + Step(7000) + "</leg></route></DirectionsResponse>";

        var routes = await WithReply(reply, () => GeoStructure.GetDistanceAndPolylines("Rathaus Graz", "47.81279,13.04584", new List<string> { "Wien" }));

        // Steps are summed over all legs: 1000 + 250 + 4 = 1254, with the ferry's 500 and the leg
        // total 99999 left out; a route without an overview polyline gives an empty string as its
        // second entry.
        Assert.Equal(2, routes.Count);
        Assert.Equal(new[] { "1254", "_p~iF~ps|U" }, routes[0]);
        Assert.Equal(new[] { "7000", "" }, routes[1]);
    }

    [Fact]
    public async Task ADirectionsErrorGivesNoRoute()
    {
        // A status other than OK yields an empty list rather than an exception.
        var routes = await WithReply("<DirectionsResponse><status>NOT_FOUND</status></DirectionsResponse>",
            () => GeoStructure.GetDistanceAndPolylines("Nowhere", "Somewhere", null));

        Assert.Empty(routes);
    }

    [Fact]
    public async Task ReverseGeocodingPrefersAStreetAddressAndFallsBackToAPointOfInterest()
    {
        string poi = "<result><type>point_of_interest</type><formatted_address>Café Central, Wien</formatted_address><geometry><location><lat>48.21036</lat><lng>16.36542</lng></location></geometry></result>";
        string street = "<result><type>street_address</type><formatted_address>Herrengasse 14, 1010 Wien, Austria</formatted_address><geometry><location><lat>48.2104</lat><lng>16.3654</lng></location></geometry></result>";

        // With both results present the street address wins, though the point of interest comes
        // first in the reply.
        var both = await WithReply("<GeocodeResponse><status>OK</status>" + poi + street + "</GeocodeResponse>",
            () => GeoStructure.GetLocationAddressAndGeoCoordinates("48.21,16.36"));
        var poiOnly = await WithReply("<GeocodeResponse><status>OK</status>" + poi + "</GeocodeResponse>",
            () => GeoStructure.GetLocationAddressAndGeoCoordinates("48.21,16.36"));
        // Passing false turns off the point-of-interest fallback, so a reply holding only that
        // result gives two empty strings.
        var streetsOnly = await WithReply("<GeocodeResponse><status>OK</status>" + poi + "</GeocodeResponse>",
            () => GeoStructure.GetLocationAddressAndGeoCoordinates("48.21,16.36", false));

        Assert.Equal(new[] { "Herrengasse 14, 1010 Wien, Austria", "48.2104,16.3654" }, both);
        Assert.Equal(new[] { "Café Central, Wien", "48.21036,16.36542" }, poiOnly);
        Assert.Equal(new[] { "", "" }, streetsOnly);
    }

    [Fact]
    public async Task PlaceDetailsGiveTheAddressTheMapLinkAndTheCoordinates()
    {
        string reply = "<PlaceDetailsResponse><status>OK</status><result><name>Rathaus Graz</name>" +
            "<formatted_address>Hauptplatz 1, 8010 Graz, Austria</formatted_address>" +
            "<address_component><long_name>1</long_name><type>street_number</type></address_component>" +
            "<address_component><long_name>Hauptplatz</long_name><type>route</type></address_component>" +
            "<address_component><long_name>Graz</long_name><type>locality</type></address_component>" +
            "<geometry><location><lat>47.07096</lat><lng>15.43828</lng></location></geometry>" +
            "<url>https://maps.google.com/?q=47.07096,15.43828</url></result></PlaceDetailsResponse>";

        // Place details yield the formatted address, the url element and the location as lat,lng;
        // the address components are not part of the result.
        var details = await WithReply(reply, () => GeoStructure.GetAddressDetailsFromReferenceId("ChIJ-rathaus-graz", CancellationToken.None));
        // The free-text lookup turns a failed status into two empty strings.
        var failed = await WithReply("<PlaceDetailsResponse><status>NOT_FOUND</status></PlaceDetailsResponse>",
            () => GeoStructure.GetLocationAddressFromFreeText("nowhere at all"));

        Assert.Equal(new[] { "Hauptplatz 1, 8010 Graz, Austria", "https://maps.google.com/?q=47.07096,15.43828", "47.07096,15.43828" }, details);
        Assert.Equal(new[] { "", "" }, failed);
    }

    [Fact]
    public void TheCountryIsTheShortNameOfTheFirstCountryComponentAndGivesItsCurrency()
    {
        // Two country components: the first, CH, wins over AT, and the locality is passed over by
        // its type.
        var result = XElement.Parse("<result>" +
            "<address_component><long_name>Wien</long_name><short_name>Wien</short_name><type>locality</type><type>political</type></address_component>" +
            "<address_component><long_name>Switzerland</long_name><short_name>CH</short_name><type>country</type><type>political</type></address_component>" +
            "<address_component><long_name>Austria</long_name><short_name>AT</short_name><type>country</type></address_component></result>");
        var none = XElement.Parse("<result><address_component><short_name>Wien</short_name><type>locality</type></address_component></result>");
        // Calls the named private static method with the element and returns its string result.
        string Call(string name, XElement e) => (string)typeof(GeoStructure).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { e });

        Assert.Equal("CH", Call("GetCountryCode", result));
        // CHF shows that the currency follows the chosen country code.
        Assert.Equal("CHF", Call("GetCurrencyCode", result));
        // Without any country component both methods give empty strings.
        Assert.Equal("", Call("GetCountryCode", none));
        Assert.Equal("", Call("GetCurrencyCode", none));
    }

    [Fact]
    public void PolylinesDecodeToInvariantCoordinatesAndACutOffPointIsDropped()
    {
        // Google's documented example: (38.5, -120.2), (40.7, -120.95), (43.252, -126.453).
        var points = GeoStructure.DecodePolylineList("_p~iF~ps|U_ulLnnqC_mqNvxq`@");
        // The same polyline cut short after the second point has begun: that incomplete point is
        // dropped and only the first remains.
        var cut = GeoStructure.DecodePolylineList("_p~iF~ps|U_ulL");

        // Each point is written with six decimals and a dot, whatever the current culture.
        Assert.Equal(new[] { "38.500000,-120.200000", "40.700000,-120.950000", "43.252000,-126.453000" }, points);
        Assert.Equal(new[] { "38.500000,-120.200000" }, cut);
        // A null polyline gives an empty list, not an exception.
        Assert.Empty(GeoStructure.DecodePolylineList(null));
    }
}
