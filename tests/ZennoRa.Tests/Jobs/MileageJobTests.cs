using Xunit;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests;

/// <summary>Mileage documents, addresses, home address, routes and car registrations, from the app's start on the device.</summary>
public class MileageJobTests
{
    /// <summary>Standing at Graz town hall, a new mileage asks for the home address first (picked from the search).</summary>
    private static readonly string[] NewMileageAtGraz =
    {
        "location 47.07096 15.43828", "tap \"New mileage\"", "answer OK", "type Search Lindengasse", "tap \"Lindengasse 12\"",
    };

    /// <summary>
    /// Joins the text of every matching file in Documents into one string, so a value is found
    /// whichever file holds it; with no match it returns an empty string, and GetFiles throws if
    /// Documents was never created.
    /// </summary>
    private static string Documents(string home, string pattern) =>
        string.Concat(Directory.GetFiles(Path.Combine(home, "Documents"), pattern).Select(File.ReadAllText));

    [Fact]
    public async Task AMileageFromTheCurrentPositionToASearchedPlaceGetsItsDistanceRouteMapAndAfterASyncItsAmount()
    {
        await using var server = await ServerStandIn.StartAsync();
        // Kept and passed to Run so the files read afterwards are the ones this phone wrote.
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewMileageAtGraz).Concat(new[]
        {
            "tap To", "type Search Salzburg", "tap \"Salzburg Hauptbahnhof\"", "pick Date 2026-12-01", "show page", "tap Save", "answer Save",
            "tap OPEN", "refresh", "wait 2", "show list",
        }), home);

        // After starts at the last "> show page", so the captured text also runs on through the
        // later commands' output.
        var screen = PhoneRun.After(output, "show page");
        Assert.Contains("Hauptplatz 1", screen);
        // Replace drops carriage returns so the label and value match as two lines; the list
        // amount below is 247.4 × 0.42 = 103.908, shown as 103.91.
        Assert.Contains("Distance (km)\n{}: \"247.4\"", screen.Replace("\r", ""));
        // 247.4 km at Alpine's 0.42 per km, worked out by the back office.
        Assert.Contains("To: Salzburg Hauptbahnhof | 103.91 | EUR", PhoneRun.After(output, "show list"));
        // Checked on the whole output, not on a captured screen.
        Assert.Contains("Save and create return trip | Save and create via trip", output);
        var mileage = Documents(home, "Exp_*.expense");
        Assert.Contains("To=\"Salzburg Hauptbahnhof;Südtiroler Platz 1, 5020 Salzburg, Austria;False\"", mileage);
        Assert.Contains("Distance=\"247.4;247.4\"", mileage);
        Assert.Contains("AttachmentType=\"MapAttachment\"", mileage);
        // The route map must also exist as an image file, not only as an attachment entry.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(home, "Documents"), "RouImage*.jpg"));
    }

    [Fact]
    public async Task AnAddressFoundBySearchIsEditedSavedAndKeptAsAFavouriteWhenAllAreDeleted()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewMileageAtGraz).Concat(new[]
        {
            "tap To", "type Search Cafe", "swipe \"Café Central\" Edit", "type Name \"Client cafe\"", "tap Save",
            "swipe \"Client cafe\" Favorite", "tap \"Delete all\"", "answer Yes", "show list", "tap \"Set location from map\"", "show map",
        }), home);

        // Splitting at "> tap" keeps only the list printed by "show list", before the map is
        // opened.
        var screen = PhoneRun.After(output, "show list").Split("> tap")[0];
        Assert.Contains("Client cafe | Herrengasse 14, 1010 Wien, Austria | *(tap area favorite_selected.png)", screen);
        // After "Delete all", the address of the starting position is gone while the pinned one
        // remains.
        Assert.DoesNotContain("Hauptplatz 1", screen);
        Assert.Contains("== MapPage", PhoneRun.After(output, "show map"));
        var addresses = Documents(home, "AddressList*.xml");
        Assert.Contains("Name=\"Client cafe\" Details=\"Herrengasse 14, 1010 Wien, Austria\" HomeAddress=\"false\" Pinned=\"true\"", addresses);
    }

    [Fact]
    public async Task ALocationSetFromTheMapTakesTheAddressAtTheMapsCentre()
    {
        // No home folder is kept, since only printed output is checked.
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewMileageAtGraz).Concat(new[]
        {
            "tap To", "tap \"Set location from map\"", "wait 2", "show map", "pan 48.21036 16.36542", "wait 2", "tap Done", "wait 1", "show",
        }));

        // The map opens on the current Graz position before the pan moves it.
        Assert.Contains("Hauptplatz 1, 8010 Graz, Austria", PhoneRun.After(output, "show map"));
        // "> show" also matches "> show map", but LastIndexOf finds the final plain "show" here.
        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage ==", screen);
        Assert.Contains("Herrengasse 14", screen);
        // Checked across the whole output, so no address lookup failed at any step.
        Assert.DoesNotContain("could not be retrieved", output);
    }

    [Fact]
    public async Task TheHomeAddressIsSetFromTheBurgerMenu()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap burgermenuaction.png", "tap \"Home address\"", "type Search Mariahilfer", "tap \"Alpine Consulting GmbH\"", "show",
        }), home);

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== BurgerMenuPage ==", screen);
        Assert.Contains("Mariahilfer Straße 88, 1070 Wien, Austria", screen);
        // The chosen address is stored with HomeAddress="true", unlike a favourite, which keeps it
        // false.
        Assert.Contains("Details=\"Mariahilfer Straße 88, 1070 Wien, Austria\" HomeAddress=\"true\"", Documents(home, "AddressList*.xml"));
    }

    [Fact]
    public async Task AViaPointChangesTheRouteSeenOnTheMapAndTheDocumentsDistance()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewMileageAtGraz).Concat(new[]
        {
            "tap To", "type Search Salzburg", "tap \"Salzburg Hauptbahnhof\"", "tap \"Routes (2) and attachments\"", "tap RouImage",
            "show details", "tap \"Add via point\"", "type Search \"Wien Hauptbahnhof\"", "tap \"Wien Hauptbahnhof\"", "tap RouImage",
            "show map", "back", "tap Done", "show",
        }));

        Assert.Contains("Route 1 of 2", PhoneRun.After(output, "show details"));
        var map = PhoneRun.After(output, "show map");
        Assert.Contains("== MapPage", map);
        // The via point through Wien lengthens the route from 247.4 to 492.1 km.
        Assert.Contains("492.1 km", map);
        // The document's distance field takes the new route's 492.1, not the first route's.
        Assert.Contains("{}: \"492.1\"", PhoneRun.After(output, "show"));
    }

    [Fact]
    public async Task ACarRegistrationAddedToTheListIsPickedIntoTheMileage()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewMileageAtGraz).Concat(new[]
        {
            "tap \"Registration no.\"", "tap Add", "tap \"Registration no.\"", "type \"Registration no.\" \"G 2026 XY\"",
            "tap Description", "type Description \"VW Passat\"", "tap Save", "tap \"G 2026 XY\"", "show", "tap Save", "answer Save",
        }), home);

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage ==", screen);
        // Carriage returns are removed so the label and value match across the line break.
        Assert.Contains("Registration no.\nG 2026 XY", screen.Replace("\r", ""));
        Assert.Contains("RegistrationNo=\"G 2026 XY\" RegistrationDesc=\"VW Passat\"", Documents(home, "CarRegistrationList*.xml"));
        // The picked registration is written into the mileage document under its field name.
        Assert.Contains("FieldName=\"VEHICLE REG. NO.\" FieldValue=\"G 2026 XY\"", Documents(home, "Exp_*.expense"));
    }
}
