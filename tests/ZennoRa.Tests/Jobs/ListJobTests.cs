using System.Xml.Linq;
using Xunit;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests;

/// <summary>
/// The start page and its lists: switch company, browse, filter and search, sync, delete,
/// reconcile, re-open, drag onto a settlement, give company-less expenses a company.
/// </summary>
public class ListJobTests
{
    private const string Harbourside = "e20a403f-8037-4cb9-937b-5e421c24de27";
    private const string Hotel = "7b70a25a-50ed-45e7-a643-0ac50098990b";
    private const string Taxi = "d8ba09b6-46af-4862-b090-20d7580d665a";
    private const string Graz = "59215051-071e-4b32-b224-e9f97312d30b";
    private const string JonasTrain = "cd223ab9-fa43-49fe-ada4-97a5289b53bf";
    private const string Parking = "46abfed4-4245-4c0c-942a-6b346f6e6bd0";

    /// <summary>The screen after the n-th "show" (0 = the first).</summary>
    private static string Shown(string output, int n) => output.Split("> show")[n + 1];

    private static async Task<XElement> Document(ServerStandIn server, string id) =>
        XElement.Parse(await server.Peek("/_stub/documents")).Elements().Single(e => (string)e.Attribute("Id") == id);

    [Fact]
    public async Task SwitchingToTheOtherCompanyAndToADelegatesCompanyShowsTheirDocuments()
    {
        await using var server = await ServerStandIn.StartAsync();

        // Switches from the own company to Harbourside's history, then to Jonas Keller's company
        // as his delegate and to his open list; each show captures one screen, read back by Shown
        // with 0 and 1.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"Alpine Consulting GmbH\"", "tap Harbourside", "tap HISTORY", "show",
            "tap \"Harbourside Traders Pty Ltd\"", "tap \"Jonas Keller\"", "tap OPEN", "show",
        }));

        var harbourside = Shown(output, 0);
        Assert.Contains("Harbourside Traders Pty Ltd", harbourside);
        Assert.Contains("Office supplies", harbourside);
        Assert.DoesNotContain("Taxi to the airport", harbourside);
        var delegation = Shown(output, 1);
        Assert.Contains("Jonas Keller", delegation);
        Assert.Contains("Train Vienna - Munich", delegation);
        Assert.DoesNotContain("Hotel Sacher Wien", delegation);
    }

    [Fact]
    public async Task TheHistoryListFiltersAndSearchesAndATappedRowOpensTheDocument()
    {
        await using var server = await ServerStandIn.StartAsync();

        // The Mileage filter is turned off and then put back before searching, so the last screen
        // shows that the search by itself hides the Graz trip.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap HISTORY", "show",
            "tap filtericon_white.png", "tap Mileage", "show", "tap Mileage", "tap filtericon_white.png",
            "tap search_white.png", "type search airport", "show",
            "tap \"Taxi to\"", "show",
        }));

        Assert.Contains("Client visit Graz", Shown(output, 0));
        var filtered = Shown(output, 1);
        Assert.DoesNotContain("Client visit Graz", filtered);
        Assert.Contains("Taxi to the airport", filtered);
        var found = Shown(output, 2);
        Assert.DoesNotContain("Client visit Graz", found);
        Assert.Contains("Taxi to the airport", found);
        // Tapping the found row must open the document page itself, with the receipt's details on
        // it.
        var document = Shown(output, 3);
        Assert.Contains("== DocumentPage", document);
        Assert.Contains("TAXI 31300 WIEN", document);
    }

    [Fact]
    public async Task PullToRefreshAndTheBurgerSyncBringTheBackOfficesDecisions()
    {
        await using var server = await ServerStandIn.StartAsync();
        void Decide(string id, int historyStatus) =>
            server.Client.PostAsync($"{server.Url}/_stub/documents/{id}/status?historyStatus={historyStatus}", null).Result.EnsureSuccessStatusCode();

        // The iterator is lazy, so each Decide runs only when PhoneRun asks for the command after
        // the preceding barrier; the server changes between the phone's steps, not before the run
        // starts.
        IEnumerable<string> Commands()
        {
            foreach (var command in PhoneRun.LogIn.Concat(new[] { "tap OPEN", "show", PhoneRun.Barrier })) yield return command;
            Decide(Hotel, 2);
            foreach (var command in new[] { "refresh", "show", "tap HISTORY", "show", PhoneRun.Barrier }) yield return command;
            Decide(Taxi, 3);
            foreach (var command in new[] { "tap burgermenuaction.png", "tap Synchronize", "tap HISTORY", "show" }) yield return command;
        }

        var output = PhoneRun.Run(server.Url, Commands());

        // The approved hotel leaves the open list after pull-to-refresh and shows as Approved in
        // history; the taxi's rejection appears only after the burger menu's Synchronize.
        Assert.Contains("Hotel Sacher Wien", Shown(output, 0));
        Assert.DoesNotContain("Hotel Sacher Wien", Shown(output, 1));
        Assert.Contains("Approved | Hotel Sacher Wien", Shown(output, 2));
        Assert.Contains("Approved | Taxi to the airport", Shown(output, 2));
        Assert.Contains("Rejected | Taxi to the airport", Shown(output, 3));
    }

    [Fact]
    public async Task ASyncRefusedWithoutNetworkSaysWhyAndLeavesTheStartPageUsable()
    {
        await using var server = await ServerStandIn.StartAsync();

        // With the network cut, Synchronize must raise an alert; after OK and a wait the burger
        // menu must still open, which the last show checks.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "network none", "tap burgermenuaction.png", "tap Synchronize", "answer OK", "wait 3", "tap burgermenuaction.png", "show",
        }));

        Assert.Contains("shows alert: Error - The connection is not allowed.", output);
        Assert.Contains("== BurgerMenuPage", PhoneRun.After(output, "show"));
    }

    [Fact]
    public async Task DeletingASyncedDocumentDeprecatesItAndAHistoryOneIsDeletedOnThePhone()
    {
        await using var server = await ServerStandIn.StartAsync();
        // A home folder of its own lets the test read the phone's saved .expense files after the
        // run.
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"Alpine Consulting GmbH\"", "tap \"Jonas Keller\"", "tap OPEN", "swipe Train Delete", "answer Yes", "wait 1", "show",
            "tap \"Alpine Consulting GmbH\"", "tap Harbourside", "tap HISTORY", "show", "swipe \"Office supplies\" Delete", "answer Yes", "show",
        }), home);

        Assert.DoesNotContain("Train Vienna - Munich", Shown(output, 0));
        // A synced open document is not removed from the server; it stays there under a Deprecated
        // element name.
        Assert.Equal("DeprecatedReceipt", (await Document(server, JonasTrain)).Name.LocalName);
        Assert.Contains("Office supplies", Shown(output, 1));
        Assert.DoesNotContain("Office supplies", Shown(output, 2));
        // The history document is gone from the phone's screen and from every saved .expense file
        // in its Documents folder.
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(home, "Documents"), "*.expense"), f => File.ReadAllText(f).Contains("Office supplies"));
    }

    [Fact]
    public async Task ReconcilingAnApprovedCardExpenseMarksItReconciled()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[] { "tap HISTORY", "swipe Taxi Check", "show" }));

        // After the Check swipe the row offers Uncheck, and the server holds Reconciled 1 and
        // HistoryStatus 4, the Reconciled value.
        Assert.Contains("Uncheck", PhoneRun.After(output, "show"));
        var taxi = await Document(server, Taxi);
        Assert.Equal("1", (string)taxi.Attribute("Reconciled"));
        Assert.Equal("4", (string)taxi.Attribute("HistoryStatus"));
    }

    [Fact]
    public async Task ReopeningADocumentWaitingForApprovalOpensItForEditing()
    {
        await using var server = await ServerStandIn.StartAsync();
        (await server.Client.PostAsync($"{server.Url}/_stub/documents/{Graz}/status?historyStatus=1", null)).EnsureSuccessStatusCode();

        // The Graz trip is first set to Released (1) on the server, so that it waits for approval
        // and offers Edit; Continue confirms the re-open.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[] { "tap HISTORY", "swipe \"Client visit\" Edit", "answer Continue", "show" }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage", screen);
        Assert.Contains("Hauptplatz 1", screen);
        // Re-opening clears the history status on the server, so the listing carries no
        // HistoryStatus attribute.
        Assert.Null((await Document(server, Graz)).Attribute("HistoryStatus"));
    }

    [Fact]
    public async Task DraggingAnExpenseOntoASettlementMovesItThere()
    {
        await using var server = await ServerStandIn.StartAsync();

        // Creates the settlement, declines the dialog that follows and leaves the page, then drags
        // the hotel row from the open list onto the settlement.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New settlement\"", "pick \"Trip start\" \"2026-11-15 08:00\"", "pick \"Trip end\" \"2026-11-20 18:00\"",
            "type Description \"Vienna workshop\"", "tap Create", "answer No", "tap Cancel",
            "tap OPEN", "drag \"Hotel Sacher\" \"Vienna workshop\"", "show",
        }));

        Assert.DoesNotContain("Hotel Sacher Wien", PhoneRun.After(output, "show"));
        // The new settlement's Id is known only to the server, so it is found by its description
        // and compared with the hotel receipt's SettlementId.
        var settlement = XElement.Parse(await server.Peek("/_stub/documents")).Elements("Settlement").Single(s => (string)s.Attribute("Description") == "Vienna workshop");
        Assert.Equal((string)settlement.Attribute("Id"), (string)(await Document(server, Hotel)).Attribute("SettlementId"));
    }

    [Fact]
    public async Task ACompanylessCardTransactionIsMovedToTheChosenCompany()
    {
        await using var server = await ServerStandIn.StartAsync();

        // Only the first four login commands run; the two answers that follow lead to the list of
        // company-less expenses, the first screen shown.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Take(4).Concat(new[]
        {
            "answer Later", "answer Yes", "show", "tap 18.40", "tap \"Move to company\"", "tap Harbourside", "tap Save", "show",
        }));

        Assert.Contains("== MoveCompanylessExpenseListPage", Shown(output, 0));
        Assert.Contains("== StartPage", Shown(output, 1));
        // The row is tapped by its amount; the server's parking document must now carry
        // Harbourside's company GUID.
        Assert.Equal(Harbourside, (string)(await Document(server, Parking)).Attribute("CompanyGUID"));
    }
}
