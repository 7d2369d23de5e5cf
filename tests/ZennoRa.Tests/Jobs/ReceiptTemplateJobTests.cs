using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;
using ZennoRa.StubServer;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests.Jobs;

/// <summary>
/// Saved receipts (quick capture, browse, turn into a document), the OCR scan inside a
/// document, and expense templates, from the app's start on the device.
/// </summary>
public class ReceiptTemplateJobTests
{
    /// <summary>
    /// The user and company the seeded saved image is filed under in the second test.
    /// </summary>
    private const string AnnaGuid = "17ad8f65-4e24-4964-b17a-aeaaa4b660a7";
    private const string AlpineGuid = "842d91bd-79e0-4831-abe6-0ff262ad0139";

    /// <summary>A small receipt photo whose JPEG comment carries the fields the OCR stand-in reads.</summary>
    private static string Receipt(string fields)
    {
        using var bitmap = new SKBitmap(120, 180);
        bitmap.Erase(SKColors.White);
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
        var text = System.Text.Encoding.UTF8.GetBytes(fields);
        // 0xFF 0xFE is the JPEG comment marker. It is followed by a big-endian two-byte length
        // that counts itself plus the text. The 63-byte text used in the first test gives 65,
        // written as 0x00, 0x41. Text longer than 65533 bytes would not fit in this field.
        var comment = new byte[] { 0xFF, 0xFE, (byte)((text.Length + 2) >> 8), (byte)((text.Length + 2) & 0xFF) }.Concat(text);
        var path = Path.Combine(Directory.CreateTempSubdirectory("zennora-receipt").FullName, "receipt.jpg");
        // The segment goes right after the first two bytes, the start-of-image marker, so it
        // becomes the first segment. Each call gets its own temporary folder, so photos never
        // overwrite each other.
        File.WriteAllBytes(path, jpeg.Take(2).Concat(comment).Concat(jpeg.Skip(2)).ToArray());
        return path;
    }

    /// <summary>
    /// The first answer declines the question asked after login. The photo is then handed to the
    /// device and the capture is started the given way. "wait 8" leaves time for the scan, and
    /// "answer Yes" saves the result.
    /// </summary>
    private static string[] Capture(string photo, string how) =>
        new[] { "answer No", $"photo {photo}", how, "wait 8", "answer Yes", "wait 1" };

    /// <summary>
    /// Button, app shortcut and launch intent are three ways into quick capture, and each must end
    /// on the same listed receipt.
    /// </summary>
    [Theory]
    [InlineData("tap CREATE")]
    [InlineData("shortcut quickimage")]
    [InlineData("intent ACTION_XE_APP_ACTION")]
    public async Task AQuickCapturedReceiptIsScannedSavedOnlineAndListed(string how)
    {
        await using var server = await ServerStandIn.StartAsync();
        var photo = Receipt("Amount=12.50;Currency=EUR;Merchant=Cafe Central;Date=2026-12-01");

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(Capture(photo, how)).Append("show"));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== BrowseQuickImagePage ==", screen);
        Assert.Contains("Cafe Central | EUR 12.50", screen);
        var state = server.App.Services.GetRequiredService<ServerState>();
        lock (state.Sync)
        {
            // Exactly one record is saved, and its Merchant field comes from the photo's comment,
            // which shows that the scan went through the server.
            var saved = Assert.Single(state.SavedImages.Values);
            Assert.Equal("Cafe Central", saved.Fields["Merchant"]);
            Assert.NotNull(saved.File);
        }
    }

    [Fact]
    public async Task ASavedReceiptIsRescannedShownWithDetailsAndMapAndDeleted()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;
        var state = server.App.Services.GetRequiredService<ServerState>();
        var guid = Guid.NewGuid();
        // The seeded record has a date, an extension and coordinates but no amount or merchant.
        // Amount and merchant can only come from the app scanning the file again.
        lock (state.Sync)
        {
            // Saved from the web without a scan: the app scans it again when it lists it.
            var file = new AttachmentRecord { FileName = "receipt4.jpg", Type = "Image", ContentType = "application/octet-stream", Bytes = File.ReadAllBytes(Receipt("Amount=64.90;Currency=EUR;Merchant=Sushi Bar Mori;Date=2026-11-15")) };
            var image = new SavedImageRecord { Guid = guid, UserGuid = AnnaGuid, CompanyGuid = AlpineGuid, File = file };
            image.Fields["Date"] = "2026-11-15T00:00:00";
            image.Fields["Extension"] = ".jpg";
            // These coordinates are what the Location tap later shows on the MapPage.
            image.Fields["Latitude"] = "48.2082";
            image.Fields["Longitude"] = "16.3738";
            // The file goes into Files as well as SavedImages, so its bytes can be fetched by Id.
            state.Files[file.Id] = file;
            state.SavedImages[guid] = image;
        }

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "answer No", "tap OPEN", "wait 1", "tap OPEN#1", "wait 6", "show",
            "tap \"Sushi Bar Mori\"", "show", "back",
            "swipe \"Sushi Bar Mori\" Edit", "show", "tap Location", "show", "back", "back",
            "swipe \"Sushi Bar Mori\" Delete", "answer Yes", "wait 1", "show",
        }), home);

        // The run makes five shows in all, so ^5 is the list after rescanning and ^1 the list
        // after deleting.
        var shows = output.Split("> show").Skip(1).ToArray();
        Assert.Contains("Sushi Bar Mori | EUR 64.90", shows[^5]);
        Assert.Contains("== ImagePage ==", shows[^4]);
        Assert.Contains("== QuickImageDetailsPage ==", shows[^3]);
        Assert.Contains("64.90", shows[^3]);
        Assert.Contains("== MapPage", shows[^2]);
        Assert.Contains("You have no quick receipts", shows[^1]);
        lock (state.Sync)
            Assert.Empty(state.SavedImages);
        // Deleted online, so the phone keeps none of its files either.
        Assert.Empty(Directory.GetDirectories(Path.Combine(home, "Documents"), "QuickImageFiles*").SelectMany(Directory.GetFiles));
    }

    /// <summary>
    /// The receipt carries VAT fields and is used twice. First it becomes a new expense with its
    /// own amount and VAT; that expense is cancelled. Then it is attached to the existing hotel
    /// document.
    /// </summary>
    [Fact]
    public async Task ASavedReceiptBecomesANewExpenseAndIsAttachedToAnExistingOne()
    {
        await using var server = await ServerStandIn.StartAsync();
        var photo = Receipt("Amount=27.30;Currency=EUR;Merchant=Cafe Central;Date=2026-12-01;VatAmount=2.48;VatPercentage=10");

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(Capture(photo, "tap CREATE")).Concat(new[]
        {
            "swipe \"Cafe Central\" Add", "answer \"Add to new expense\"", "wait 2", "show", "tap Cancel", "wait 1",
            "swipe \"Cafe Central\" Add", "answer \"Add to existing document\"", "wait 1", "tap \"Hotel Sacher Wien\"", "answer Yes", "wait 2", "show",
        }));

        var shows = output.Split("> show").Skip(1).ToArray();
        Assert.Contains("== DocumentPage ==", shows[^2]);
        Assert.Contains("\"27.30\"", shows[^2]);
        Assert.Contains("\"2.48\"", shows[^2]);
        Assert.Contains("\"Cafe Central\"", shows[^2]);
        Assert.Contains("Attachments (1)", shows[^2]);
        Assert.Contains("== DocumentPage ==", shows[^1]);
        // The hotel document keeps its own amount of 245.00 and only gains the attachment.
        Assert.Contains("\"245.00\"", shows[^1]);
        Assert.Contains("Attachments (1)", shows[^1]);
    }

    [Fact]
    public async Task AScannedReceiptFillsTheExpenseThroughOcrAndTheMappingRule()
    {
        await using var server = await ServerStandIn.StartAsync();
        var photo = Receipt("Amount=18.40;Currency=EUR;Merchant=Cafe Central;Date=2026-11-20;VatAmount=1.67;VatPercentage=10");

        // The camera icon inside a new expense runs the OCR on the queued photo straight away,
        // with no save prompt.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "answer No", "tap \"New expense\"", $"photo {photo}", "tap camera_lightblue.png", "show",
        }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("{}: \"18.40\"", screen);
        Assert.Contains("EUR", screen);
        // The comment's 2026-11-20 is shown as a long date with the weekday.
        Assert.Contains("Friday, 20 November 2026", screen);
        Assert.Contains("Meals", screen);          // the seed's mapping rule for Cafe Central
        Assert.Contains("{}: \"1.67\"", screen);
        Assert.Contains("{}: \"Cafe Central\"", screen);
    }

    /// <summary>Opens the expense templates from the start page's tile and adds "Taxi to airport".</summary>
    private static readonly string[] CreateTemplate =
    {
        "answer No", "tap quickexpensetemplate_white.png", "wait 1", "tap Add", "wait 1",
        "tap \"Template name\"", "type \"Template name\" Taxi to airport", "type Amount 35.00",
        "tap \"Expense type\"", "wait 1", "tap Taxi", "wait 1", "tap Save", "wait 1",
        "tap quickexpensetemplate_white.png", "wait 1",
    };

    /// <summary>
    /// The template fills amount and type, but the document it opens is an ordinary expense: it has
    /// no template heading and it has a Submit action.
    /// </summary>
    [Fact]
    public async Task ATemplateFillsANewExpense()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(CreateTemplate).Concat(new[] { "tap \"Taxi to airport\"", "wait 2", "show" }));

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage ==", screen);
        Assert.DoesNotContain("Expense template", screen);
        Assert.Contains("{}: \"35.00\"", screen);
        Assert.Contains("Taxi", screen);
        Assert.Contains("Submit", screen);
    }

    [Fact]
    public async Task ATemplateIsCreatedEditedAndDeleted()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(CreateTemplate).Concat(new[]
        {
            "show", "swipe \"Taxi to airport\" Edit", "wait 1", "tap Edit", "wait 1", "type Amount 42.00", "tap Save", "wait 1",
            "tap quickexpensetemplate_white.png", "wait 1", "show", "swipe \"Taxi to airport\" Delete", "wait 1", "show",
        }));

        // The three shows are the list after creating, after editing to 42.00, and after deleting.
        var shows = output.Split("> show").Skip(1).ToArray();
        Assert.Contains("Taxi to airport | Taxi, EUR 35.00", shows[^3]);
        Assert.Contains("Taxi to airport | Taxi, EUR 42.00", shows[^2]);
        Assert.DoesNotContain("Taxi to airport", shows[^1]);
    }

    /// <summary>
    /// shows[0] is the edit form, which must be in template mode: it has the "Expense template"
    /// heading and no Submit. After synchronizing, neither the phone's list nor the server's
    /// documents may hold an expense for 42.
    /// </summary>
    [Fact]
    public async Task EditingATemplateChangesOnlyTheTemplate()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(CreateTemplate).Concat(new[]
        {
            "swipe \"Taxi to airport\" Edit", "wait 1", "tap Edit", "wait 1", "show", "type Amount 42.00", "tap Save", "wait 1",
            "tap OPEN", "tap burgermenuaction.png", "tap Synchronize", "wait 3", "show",
        }));

        var shows = output.Split("> show").Skip(1).ToArray();
        Assert.Contains("Expense template", shows[0]);
        Assert.DoesNotContain("Submit", shows[0]);
        Assert.DoesNotContain("42.00", shows[1]);
        Assert.DoesNotContain("Amount=\"42\"", await server.Peek("/_stub/documents"));
    }
}
