using System.Xml.Linq;
using Xunit;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests.Jobs;

/// <summary>Per diems and settlements, from the app's start on the device against the server stand-in.</summary>
public class PerDiemSettlementJobTests
{
    private static async Task<XElement> Documents(ServerStandIn server) => XElement.Parse(await server.Peek("/_stub/documents"));

    /// <summary>The commands that start a settlement for 7-9 Dec 2026 without pre-approval.</summary>
    private static readonly string[] NewSettlement =
    {
        "tap \"New settlement\"", "answer No", "pick \"Trip start\" \"2026-12-07 09:00\"", "pick \"Trip end\" \"2026-12-09 17:00\"",
        "type Description \"Munich trip\"", "tap Create",
    };

    /// <summary>The commands that add a new parking expense of 8 Dec to the open settlement.</summary>
    private static readonly string[] NewSettlementExpense =
    {
        "tap credit_card_lightblue.png", "type Amount 50", "tap \"Expense type\"", "tap Parking", "tap \"Payment type\"", "tap Cash",
        "pick Date 2026-12-08", "tap Country", "tap Germany", "tap Nights", "type Nights 1", "tap Save",
    };

    /// <summary>
    /// The per diem runs from 1 to 3 Dec. 2 Dec gets an extra stop in Italy at 12:15. Breakfast is
    /// ticked, and then a reset ticks lunch and accommodation for every day; the reset throws the
    /// breakfast away.
    /// </summary>
    [Fact]
    public async Task APerDiemGetsOneLinePerDayWithDestinationsAndTheResetDeductionsAndIsSent()
    {
        await using var server = await ServerStandIn.StartAsync();

        // "show days" prints the day rows after the reset has been applied. "show list" comes
        // after "refresh" on the HISTORY tab, so it shows what the server now holds.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New per diem\"", "tap Departure", "pick Departure \"2026-12-01 08:30\"", "pick Return \"2026-12-03 18:00\"",
            "tap Destination", "tap Germany", "tap \"Per diem group\"", "tap Domestic", "tap \"Departure from\"", "tap Austria",
            "tap \"3 days\"", "tap 12/02/2026", "tap location_white.png", "tap Destination#1", "tap Italy", "pick \"Arrival time\" 12:15", "tap Save",
            "toggle \"Breakfast provided\"", "tap Save",
            "tap reset_white.png", "toggle \"Lunch provided\"", "toggle \"Accommodation provided\"", "tap Apply", "answer Yes", "show days",
            "back", "slide Submit", "wait 3", "tap HISTORY", "refresh", "wait 2", "show list",
        }));

        var screen = PhoneRun.After(output, "show days");
        Assert.Contains("== PerDiemDetailsPage", screen);
        // Rows are numbered from 0, so row 1 is 2 Dec. It lists IT because of the stop added
        // through Destination#1.
        Assert.Contains("row 1: 12/02/2026 | Wednesday | Destination: | IT", screen);
        // Lunch ticked on each day: Germany 50 - 15, then Italy 55 - 15 twice, worked out by the back office.
        Assert.Contains("Submitted | [No description] | 115.00 | EUR | 12/01/2026 - 12/03/2026", PhoneRun.After(output, "show list"));
        var perDiem = (await Documents(server)).Elements("PerDiem").Single();
        // In these tests HistoryStatus "1" follows a submission. "2" is what the approval endpoint
        // is sent in the reconciliation test.
        Assert.Equal("1", (string)perDiem.Attribute("HistoryStatus"));
        Assert.Equal("2026-12-01T08:30:00", (string)perDiem.Attribute("DepartureDateTime"));
        Assert.Equal("AT", (string)perDiem.Attribute("DepartureCountryRegion"));
        var days = perDiem.Descendants("PerDiemDetail").ToList();
        Assert.Equal(new[] { "2026-12-01T00:00:00", "2026-12-02T00:00:00", "2026-12-03T00:00:00" }, days.Select(d => (string)d.Attribute("Date")));
        // The three amounts add up to 35 + 40 + 40 = 115, the total shown in the history list.
        Assert.Equal(new[] { "35", "40", "40" }, days.Select(d => (string)d.Attribute("Amount")));
        // The reset sets every day; the first day never has accommodation; the breakfast ticked before the reset is gone.
        Assert.All(days, d => Assert.Equal(("1", "0"), ((string)d.Attribute("Lunch"), (string)d.Attribute("Breakfast"))));
        Assert.Equal(new[] { "0", "1", "1" }, days.Select(d => (string)d.Attribute("Accommodation")));
        // The Italian stop is stored under the second day's detail and not on the per diem itself.
        var stop = days[1].Descendants("Destination").Single();
        Assert.Equal(("IT", "12:15"), ((string)stop.Attribute("DestinationCountryRegion"), (string)stop.Attribute("ArrivalTime")));
    }

    /// <summary>
    /// Departure is 30 Dec at 22:00 and return is 1 Jan at 06:00. That is only 32 hours, but it
    /// touches three calendar dates, so rows 0 to 2 are expected and row 3 must not exist.
    /// </summary>
    [Fact]
    public async Task DaysRunFromTheDepartureDateToTheReturnDateOverTheYearEnd()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New per diem\"", "tap Departure", "pick Departure \"2026-12-30 22:00\"", "pick Return \"2027-01-01 06:00\"",
            "tap \"Departure from\"", "tap Austria", "tap \"3 days\"", "show",
        }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("row 0: 12/30/2026", screen);
        Assert.Contains("row 2: 01/01/2027", screen);
        Assert.DoesNotContain("row 3:", screen);
    }

    /// <summary>
    /// The first Create has neither dates nor an amount, so it is refused with the missing-amount
    /// message and answered with OK. The second Create, after the fields are filled in, goes
    /// through.
    /// </summary>
    [Fact]
    public async Task ASettlementWithPreApprovalNeedsItsAmountAndIsSentPending()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New settlement\"", "answer Yes", "tap Create", "answer OK",
            "pick \"Trip start\" \"2026-12-07 09:00\"", "pick \"Trip end\" \"2026-12-09 17:00\"",
            "tap \"Pre-approval amount (EUR)\"", "type \"Pre-approval amount (EUR)\" 1200", "type Description \"Client workshop Munich\"", "tap Create", "answer Yes", "show",
        }));

        Assert.Contains("The pre-approval amount is missing.", output);
        Assert.Contains("Pending pre-approval", PhoneRun.After(output, "show"));
        var settlement = (await Documents(server)).Elements("Settlement").Single();
        // PreApprovalStatus "1" goes with the "Pending pre-approval" text shown on the phone.
        Assert.Equal(("Client workshop Munich", "1200", "1"),
            ((string)settlement.Attribute("Description"), (string)settlement.Attribute("PreApprovalAmount"), (string)settlement.Attribute("PreApprovalStatus")));
    }

    /// <summary>
    /// The typed "1850.50" is shown again as "1,850.50", with a group separator and two decimals.
    /// The server stores the number as "1850.5", without the trailing zero.
    /// </summary>
    [Fact]
    public async Task APreApprovalAmountReadsTheSameWhenTheSettlementIsOpenedAgain()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New settlement\"", "answer Yes", "pick \"Trip start\" \"2026-12-07 09:00\"", "pick \"Trip end\" \"2026-12-09 17:00\"",
            "tap \"Pre-approval amount (EUR)\"", "type \"Pre-approval amount (EUR)\" 1850.50", "type Description \"Client workshop Munich\"",
            "tap Create", "answer Yes", "back", "tap OPEN", "tap \"Client workshop\"", "wait 2", "show",
        }));

        Assert.Contains("{}: \"1,850.50\"", PhoneRun.After(output, "show"));
        Assert.Equal("1850.5", (string)(await Documents(server)).Elements("Settlement").Single().Attribute("PreApprovalAmount"));
    }

    /// <summary>
    /// "(1)" opens the settlement's single parking line. "Add" takes an existing document offered
    /// under "Select open document", and the lines then read "(2)". Swiping Detach removes the
    /// parking line again.
    /// </summary>
    [Fact]
    public async Task ASettlementTakesAnOpenDocumentAndLetsANewOneGo()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewSettlement).Concat(NewSettlementExpense).Concat(new[]
        {
            "tap Total:", "tap (1)", "tap Add", "answer \"Select open document\"", "tap \"Hotel Sacher Wien\"", "tap Done", "answer Yes",
            "back", "tap (2)", "show", "swipe Parking Detach", "show",
        }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("Hotel Sacher Wien", screen);
        Assert.DoesNotContain("Parking", screen);
        // On the server, linking shows up as the receipt's SettlementId attribute. The hotel
        // receipt carries the settlement's Id, and the detached parking receipt has no such
        // attribute at all.
        var documents = await Documents(server);
        var settlementId = (string)documents.Elements("Settlement").Single().Attribute("Id");
        Assert.Equal(settlementId, (string)documents.Elements("Receipt").Single(r => (string)r.Attribute("Description") == "Hotel Sacher Wien").Attribute("SettlementId"));
        Assert.Null(documents.Elements("Receipt").Single(r => (string)r.Attribute("Description") == "Parking").Attribute("SettlementId"));
    }

    /// <summary>
    /// The approval has to happen after the phone has submitted, so it sits between the yields of
    /// an iterator rather than before the run starts.
    /// </summary>
    [Fact]
    public async Task ALineOfAnApprovedSettlementIsReconciledOnTheServer()
    {
        await using var server = await ServerStandIn.StartAsync();

        // The code after PhoneRun.Barrier runs only when the enumeration asks for the next
        // command. The blocking .Result calls are there because an iterator method cannot await.
        IEnumerable<string> Commands()
        {
            foreach (var command in PhoneRun.LogIn.Concat(NewSettlement).Concat(NewSettlementExpense)) yield return command;
            foreach (var command in new[] { "slide Submit", "answer Yes", "answer \"Submit without attachments\"", "wait 3", PhoneRun.Barrier }) yield return command;
            // The approver approves the settlement once the phone has sent it.
            var id = (string)Documents(server).Result.Elements("Settlement").Single().Attribute("Id");
            server.Client.PostAsync($"{server.Url}/_stub/documents/{id}/status?historyStatus=2", null).Result.EnsureSuccessStatusCode();
            foreach (var command in new[] { "answer OK", "tap HISTORY", "refresh", "tap \"Munich trip\"", "wait 2", "tap Total:", "tap (1)", "swipe Parking Check", "wait 2", "show" })
                yield return command;
        }

        var output = PhoneRun.Run(server.Url, Commands());

        // The swipe action now offers "Uncheck", which means the parking line was checked.
        Assert.Contains("Uncheck", PhoneRun.After(output, "show"));
        var line = (await Documents(server)).Elements("Receipt").Single(r => (string)r.Attribute("Description") == "Parking");
        Assert.Equal("1", (string)line.Attribute("Reconciled"));
    }

    /// <summary>
    /// Submitting without attachments should mark the settlement as completed and sent. Its own
    /// parking line should carry the same HistoryStatus.
    /// </summary>
    [Fact]
    public async Task ACompletedSettlementIsHeldAsSentWithItsLines()
    {
        await using var server = await ServerStandIn.StartAsync();

        PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewSettlement).Concat(NewSettlementExpense).Concat(new[]
        {
            "slide Submit", "answer Yes", "answer \"Submit without attachments\"", "wait 3", "show",
        }));

        var documents = await Documents(server);
        var settlement = documents.Elements("Settlement").Single();
        Assert.Equal(("1", "1"), ((string)settlement.Attribute("DocumentCompleted"), (string)settlement.Attribute("HistoryStatus")));
        // The line is found by SettlementId, which shows that it is linked to this settlement.
        var line = documents.Elements("Receipt").Single(r => (string)r.Attribute("SettlementId") == (string)settlement.Attribute("Id"));
        Assert.Equal("1", (string)line.Attribute("HistoryStatus"));
    }
}
