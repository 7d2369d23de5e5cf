/*
 * Drives the app through scripted phone commands against a fresh test server for each test, then
 * checks the printed output and the documents the server holds. Each test starts from the shared
 * log-in script and adds its own taps, pushes or shares, and it reads the screen dump that follows
 * a "show" command. Two tests build their commands in iterators so that server calls can run
 * between phone steps. The code after a yield runs only when the phone runner asks for the next
 * command.
 */
using System.Text.RegularExpressions;
using Xunit;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests.Jobs;

/// <summary>
/// The settings menu (Wi-Fi-only uploads, the phone's app settings, About), a push about
/// a document, and a file shared into the app, from the app's start on the device.
/// </summary>
public class SettingsPushJobTests
{
    private const string Company = "842d91bd-79e0-4831-abe6-0ff262ad0139";
    private const string HotelSacher = "7b70a25a-50ed-45e7-a643-0ac50098990b";


    /// <summary>The log-in, with the company-less documents question answered too.</summary>
    private static readonly string[] LogIn = PhoneRun.LogIn.Append("answer No").ToArray();

    /// <summary>
    /// Writes a minimal PDF into a new temporary subdirectory, so each call returns a different
    /// path even though the file name never changes; the file stays on disk after the test.
    /// </summary>
    private static string Pdf()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("zennora-pdf").FullName, "receipt.pdf");
        File.WriteAllText(path, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
        return path;
    }

    [Fact]
    public async Task WithWiFiOnlyOnCellularTheSubmitWaitsUntilWiFi()
    {
        await using var server = await ServerStandIn.StartAsync();
        // The iterator fills this in partway through the run, so it holds the server's documents
        // as they were while the phone was on cellular.
        string onCellular = null;

        IEnumerable<string> Commands()
        {
            foreach (var command in LogIn) yield return command;
            foreach (var command in new[]
            {
                "tap burgermenuaction.png", "toggle \"Synchronize on Wi-Fi only\"", "tap closeburgermenuaction.png", "network cellular",
                "tap \"New expense\"", "type Amount 12.50", "tap \"Expense type\"", "tap Taxi", "tap \"Payment type\"", "tap \"Company card\"",
                "tap Nights", "type Nights 1", "pick Date 2026-12-01", $"file {Pdf()}", "tap attachment_lightblue.png", "answer Files",
                "slide Submit", PhoneRun.Barrier,
            }) yield return command;
            // This runs only once the phone has used up every command up to the barrier, because
            // the iterator resumes lazily; .Result blocks because an iterator can't await.
            onCellular = server.Peek("/_stub/documents").Result;
            // OK dismisses the connection message, and the second Submit goes out once Wi-Fi is
            // back.
            foreach (var command in new[] { "answer OK", "network wifi", "slide Submit", "show" }) yield return command;
        }

        var output = PhoneRun.Run(server.Url, Commands());

        Assert.Contains("An internet connection is needed to submit", output);
        // The typed 12.50 is stored as 12.5, so its absence here shows the first Submit never
        // reached the server.
        Assert.DoesNotContain("Amount=\"12.5\"", onCellular);
        Assert.Contains("== StartPage ==", PhoneRun.After(output, "show"));
        Assert.Contains("Amount=\"12.5\"", await server.Peek("/_stub/documents"));
    }

    [Fact]
    public async Task TheMenuOpensThePhonesAppSettings()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, LogIn.Concat(new[] { "tap burgermenuaction.png", "tap \"App settings\"" }));

        // Only the output after the App settings tap is searched, so an earlier line of the same
        // kind would not satisfy this check.
        Assert.Contains("[phone] opened app settings", PhoneRun.After(output, "tap \"App settings\""));
    }

    [Fact]
    public async Task TappingAPushAboutADocumentFetchesAndOpensIt()
    {
        await using var server = await ServerStandIn.StartAsync();

        IEnumerable<string> Commands()
        {
            foreach (var command in LogIn) yield return command;
            yield return PhoneRun.Barrier;
            // The approver rejects the hotel receipt after the phone has loaded it as open.
            server.Client.PostAsync($"{server.Url}/_stub/documents/{HotelSacher}/status?historyStatus=3", null).Result.EnsureSuccessStatusCode();
            yield return $"notification companyGuid={Company} documentid={HotelSacher} historyStatusEnum=3 notificationDocumentType=0 "
                + $"notificationStatus=0 documentOwnerUserId={PhoneRun.User}";
            // Gives the fetch and the page change time to finish before the screen is dumped.
            yield return "wait 6";
            yield return "show";
        }

        var output = PhoneRun.Run(server.Url, Commands());

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage ==", screen);
        Assert.Contains("\"Hotel Sacher Wien\"", screen);
        Assert.Contains("\"Rejected\"", screen);
    }

    [Fact]
    public async Task APushAboutAnotherOfTheUsersCompaniesNamesIt()
    {
        await using var server = await ServerStandIn.StartAsync();
        var data = "companyGuid=e20a403f-8037-4cb9-937b-5e421c24de27 documentid=c5ba6e22-289d-4327-8d37-52ef319c99c8 historyStatusEnum=2 "
            + $"notificationDocumentType=0 notificationStatus=0 documentOwnerUserId={PhoneRun.User}";

        // The same payload arrives once as a push while the app runs and once as a tapped
        // notification, and OK dismisses the first alert before the second arrives.
        var output = PhoneRun.Run(server.Url, LogIn.Concat(new[] { "push " + data, "wait 2", "answer OK", "notification " + data, "wait 6" }));

        // Both paths must name the other company, so exactly two alerts are expected; the final
        // dot is escaped so it matches only a literal dot.
        Assert.Equal(2, Regex.Matches(output, @"shows alert: Notification - There is an update in Harbourside Traders Pty Ltd\.").Count);
    }

    [Fact]
    public async Task ASharedPdfLandsInTheQuickReceipts()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, LogIn.Concat(new[] { $"share {Pdf()}", "answer Yes", "show" }));

        Assert.Contains("The receipt was added to your quick receipts", output);
        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== BrowseQuickImagePage", screen);
        // Row 0 present and row 1 absent means the share added exactly one receipt.
        Assert.Contains("row 0:", screen);
        Assert.DoesNotContain("row 1:", screen);
    }

    [Fact]
    public async Task AboutShowsTheVersionAndOpensTheCompanyAndPrivacyLinks()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, LogIn.Concat(new[]
        {
            "tap burgermenuaction.png", "tap \"About the expense app\"", "show", "tap \"Company information\"", "tap \"Privacy policy\"",
        }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== AboutPage", screen);
        // Requires a dotted number on the line after "Version", such as 1.4 or 2.0.3; a bare 7
        // would fail.
        Assert.Matches(new Regex(@"Version\r?\n\d+(\.\d+)+"), screen);
        // The opened lines come from the taps after show, so they are searched for in the same
        // text that follows it.
        Assert.Contains("[phone] opened https://www.alpine-consult.example/travel-policy", screen);
        Assert.Contains("[phone] opened https://www.expensevendor.example/legal/cookies-and-privacy-policy", screen);
    }
}
