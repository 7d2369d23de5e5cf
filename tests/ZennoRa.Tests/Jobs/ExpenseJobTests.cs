using System.Xml.Linq;
using SkiaSharp;
using Xunit;
using ZennoRa.Interface;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests;

/// <summary>Documents: expenses with photos, submit, allocations, attendees, lookups.</summary>
public class ExpenseJobTests
{
    /// <summary>A receipt photo as the camera gives it: a landscape JPEG.</summary>
    private static byte[] Jpeg(int width, int height)
    {
        // The 1600x1200 size matters: it is the landscape photo whose resized sizes the last test
        // checks.
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Beige);
            // For 1600x1200 this draws at (160, 120) with width 800 and height 400, so the picture
            // is not one flat colour.
            canvas.DrawRect(width / 10, height / 10, width / 2, height / 3, new SKPaint { Color = SKColors.DarkBlue });
        }
        // Quality 90 is the camera's encoding; FileHelper re-encodes later at its own quality.
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        return data.ToArray();
    }

    /// <summary>
    /// A new directory per call, so the app's files, drafts and contacts never carry over between
    /// tests unless the same home is passed again.
    /// </summary>
    private static string NewHome() => Directory.CreateTempSubdirectory("zennora-phone").FullName;

    /// <summary>Writes a receipt photo into the phone's home (outside the app's files) for "photo".</summary>
    private static string Photo(string home)
    {
        // The name is fixed, so a second call in the same home overwrites the first photo with an
        // identical one.
        var path = Path.Combine(home, "receipt.jpg");
        File.WriteAllBytes(path, Jpeg(1600, 1200));
        return path;
    }

    /// <summary>
    /// Checks only the JPEG start-of-image marker FF D8, not that the whole file decodes.
    /// </summary>
    private static bool IsJpeg(byte[] bytes) => bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    /// <summary>The expense documents the app keeps on the phone.</summary>
    private static List<XElement> LocalDocuments(string home) =>
        Directory.GetFiles(Path.Combine(home, "Documents"), "Exp_*.expense").Select(f => XElement.Load(f)).ToList();

    /// <summary>
    /// An amount typed as "23.80" is saved as "23.8", which is why the checks below filter on the
    /// shorter form.
    /// </summary>
    private static IEnumerable<string> NewTaxiExpense(string amount) => new[]
    {
        "tap \"New expense\"", $"type Amount {amount}", "tap \"Expense type\"", "tap Taxi",
    };

    [Fact]
    public async Task AnExpenseWithAPhotoAndAFileIsSavedAsADraftAndACancelledOneIsNot()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();
        var pdf = Path.Combine(home, "invoice.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");

        // The taxi expense gets a camera photo and a PDF picked through "Files", then is saved. A
        // second expense is started with amount 12 and cancelled with Yes.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewTaxiExpense("23.80")).Concat(new[]
        {
            $"photo {Photo(home)}", "tap camera_lightblue.png",
            $"file {pdf}", "tap attachment_lightblue.png", "answer Files", "show", "tap Save",
            "tap \"New expense\"", "type Amount 12", "tap Cancel", "answer Yes", "show",
        }), home);

        // Index 1 is the text between the first and second "> show", that is, the document screen
        // before Save.
        var documentScreen = output.Split("> show")[1];
        Assert.Contains(".thm]", documentScreen);
        Assert.Contains("[image pdf_doc_white.png]", documentScreen);
        Assert.Contains("== StartPage ==", PhoneRun.After(output, "show"));
        // Filtering on the amount separates the saved draft from any other local document.
        var drafts = LocalDocuments(home).Where(d => (string)d.Attribute("Amount") == "23.8").ToList();
        var draft = Assert.Single(drafts);
        Assert.Equal("EUR", (string)draft.Attribute("CurrencyCode"));
        Assert.Equal("TAXI", (string)draft.Attribute("ExpenseType"));
        // Saving without submitting leaves the draft incomplete.
        Assert.Equal("false", (string)draft.Attribute("DocumentCompleted"));
        // The photo's FieldValue is a base path without an extension; the full picture and its
        // thumbnail sit beside it as .jpg and .thm. The PDF's value is the complete copied path.
        var attachments = draft.Element("DalrodexAttachments").Elements().Select(a => (string)a.Attribute("FieldValue")).ToList();
        Assert.Equal(2, attachments.Count);
        Assert.True(IsJpeg(File.ReadAllBytes(attachments[0] + ".jpg")));
        Assert.True(IsJpeg(File.ReadAllBytes(attachments[0] + ".thm")));
        Assert.EndsWith(".pdf", attachments[1]);
        Assert.Equal(File.ReadAllText(pdf), File.ReadAllText(attachments[1]));
        // The cancelled expense with amount 12 must not be written to disk.
        Assert.DoesNotContain(LocalDocuments(home), d => (string)d.Attribute("Amount") == "12");
    }

    [Fact]
    public async Task APictureFromTheCameraAndOneFromTheGalleryLeaveTheAttachmentsIdle()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();

        // One photo comes through the camera button and one through the attachment button's "Photo
        // library" choice. Picking a payment type before "show" lets the attachment handling
        // finish.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New expense\"", $"photo {Photo(home)}", "tap camera_lightblue.png",
            $"photo {Photo(home)}", "tap attachment_lightblue.png", "answer \"Photo library\"", "tap \"Payment type\"", "tap Cash", "show",
        }), home);

        var screen = PhoneRun.After(output, "show");
        // Both pictures must be attached and none may still be shown as busy.
        Assert.Contains("Attachments (2)", screen);
        Assert.DoesNotContain("(busy)", screen);
    }

    [Fact]
    public async Task TypingByALabelFillsTheEntryOfThatLabelAlsoWhereItStandsAboveTheLabel()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();

        // Description is typed by its label. Attendees is a picker, so typing into it must fail.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New expense\"", "type Amount 12", "tap Description", "type Description \"Airport run\"", "type Attendees Nobody", "tap Save",
        }), home);

        // The runner reports the failed command in its output and carries on, so Save still runs.
        Assert.Contains("?? could not type Attendees Nobody", output);
        Assert.Equal("Airport run", (string)Assert.Single(LocalDocuments(home), d => (string)d.Attribute("Amount") == "12").Attribute("Description"));
    }

    [Fact]
    public async Task SlidingToSubmitFirstNamesTheEmptyMandatoryFieldsThenSendsTheExpenseWithItsPhoto()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();

        // The first Submit is refused for empty mandatory fields and OK closes the notice. After
        // the payment type and Nights are filled, the second Submit sends the expense.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(NewTaxiExpense("23.80")).Concat(new[]
        {
            "pick Date 2026-12-01", $"photo {Photo(home)}", "tap camera_lightblue.png",
            "slide Submit", "show", "answer OK",
            "tap \"Payment type\"", "tap \"Company card\"", "tap Nights", "type Nights 1",
            "slide Submit", "show",
        }), home);

        Assert.Contains("Not all mandatory fields are filled in.", output.Split("> show")[1]);
        Assert.Contains("== StartPage ==", PhoneRun.After(output, "show"));
        // The server keeps the expense type as ReceiptType and DocumentCompleted as "1", where the
        // local draft used ExpenseType and "false".
        var sent = XElement.Parse(await server.Peek("/_stub/documents")).Elements("Receipt").Where(d => (string)d.Attribute("Amount") == "23.8").ToList();
        var receipt = Assert.Single(sent);
        Assert.Equal("1", (string)receipt.Attribute("DocumentCompleted"));
        Assert.Equal("CC", (string)receipt.Attribute("PaymentType"));
        Assert.Equal("TAXI", (string)receipt.Attribute("ReceiptType"));
        Assert.Equal("2026-12-01T00:00:00", (string)receipt.Attribute("DocumentDate"));
        var attachment = Assert.Single(receipt.Element("Attachments").Elements());
        Assert.EndsWith(".jpg", (string)attachment.Attribute("OriginalFilename"));
        Assert.True(IsJpeg(await server.Client.GetByteArrayAsync((string)attachment.Attribute("AttachmentLink"))));
    }

    [Fact]
    public async Task AnExpenseIsSplitIntoAllocationLinesThatSumToItsAmountAndTakeItsCountry()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();

        // 150 is more than the expense's 100 and is refused. Entering 30 leaves the first line
        // with the remaining 70, and the lines sum to 100.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New expense\"", "type Amount 100", "tap \"Expense type\"", "tap Taxi",
            "tap \"Add allocation\"", "tap plus_white.png", "type Amount 150", "answer OK", "type Amount 30", "tap Save", "show",
            "tap Save", "tap \"Show more\"", "tap Country", "tap Germany", "tap Save", "show",
        }), home);

        Assert.Contains("The allocated amount cannot be larger than 100.00", output);
        var allocations = output.Split("> show")[1];
        Assert.Contains("== AllocationsPage ==", allocations);
        Assert.Contains("row 0: Taxi | 70.00", allocations);
        Assert.Contains("row 1: Taxi | 30.00", allocations);
        Assert.Contains("== StartPage ==", PhoneRun.After(output, "show"));
        var expense = Assert.Single(LocalDocuments(home), d => (string)d.Attribute("Amount") == "100");
        Assert.Equal("true", (string)expense.Attribute("HaveAllocations"));
        Assert.Equal(new[] { "70", "30" }, expense.Element("Allocations").Elements().Select(a => (string)a.Attribute("Amount")));
        // Setting the country to Germany on the expense after allocating must carry DE and EUR
        // onto every allocation line.
        Assert.All(expense.Element("Allocations").Elements(), a => Assert.Equal(("DE", "EUR"), ((string)a.Attribute("CountryRegion"), (string)a.Attribute("CurrencyCode"))));
    }

    [Fact]
    public async Task AttendeesAreAddedFromThePhonesContactsAndTypedAndKeptInTheAttendeeList()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();
        // The contact is in the phone's address book before the app starts.
        PhoneRun.Run(server.Url, new[] { "contact \"Max Muster\" max@muster.example \"+43 660 1234567\"" }, home);

        // The contact was added in the first run with the same home, so it is already in the
        // address book here.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New expense\"", "tap \"Expense type\"", "tap \"Client entertainment\"", "tap Attendees",
            "tap plus_white.png", "answer \"Select from contacts\"", "show", "tap \"Max Muster\"",
            "type Search Max", "type Search \"\"", "show", "tap Save",
            "tap plus_white.png", "answer \"Create attendee details\"", "type Name \"Erika Beispiel\"", "toggle \"External attendee\"", "tap Save",
            "show", "tap Save", "show",
        }), home);

        // screens[2] follows a search for "Max" and then a cleared search, so the tick must
        // survive the list being filtered and restored.
        var screens = output.Split("> show");
        Assert.Contains("row 0: *(tap area checkbox_unchecked.png) | Max Muster", screens[1]);
        Assert.Contains("row 0: *(tap area checkbox_checked.png) | Max Muster", screens[2]);
        Assert.Contains("Max Muster", screens[3]);
        Assert.Contains("Erika Beispiel | External attendee", screens[3]);
        Assert.Contains("2 attendees", screens[4]);
        // The attendee list file is named after the user, with '@' replaced by '_'.
        var list = XElement.Load(Path.Combine(home, "Documents", $"AttendeeList{PhoneRun.User.Replace('@', '_')}.xml"));
        Assert.Equal(new[] { "Erika Beispiel", "Max Muster" }, list.Elements("Attendee").Select(a => (string)a.Attribute("Name")).OrderBy(n => n));
    }

    [Fact]
    public async Task LookupValuesArePickedAPinnedTypeComesFirstAndATaskFollowsItsProject()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = NewHome();

        // Choosing P200 and T210 and then switching to P100 before opening Task checks that the
        // task list follows the project now chosen.
        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(new[]
        {
            "tap \"New expense\"", "tap \"Expense type\"", "tap favorite.png#3", "tap Taxi",
            "tap \"Payment type\"", "tap \"Company card\"", "tap Project", "tap P200", "tap Task", "tap T210",
            "tap Project", "tap P100", "tap Task", "show", "tap Cancel", "tap \"Expense type\"", "show", "tap Cancel", "show",
        }), home);

        var screens = output.Split("> show");
        Assert.Contains("row 1: T110 | Workshops", screens[1]);
        Assert.DoesNotContain("T210", screens[1]);
        Assert.Contains("row 0: TAXI | Taxi | *(tap area favorite_selected.png)", screens[2]);
        var document = PhoneRun.After(output, "show");
        Assert.Contains("== DocumentPage ==", document);
        foreach (var value in new[] { "Taxi", "Company card", "EUR", "P100" })
            Assert.Contains(value, document);
        Assert.DoesNotContain("Data migration", document);
        // A single pinned-values file is expected, and its EXPENSE TYPE list must hold the TAXI
        // pin.
        var pins = Directory.GetFiles(Path.Combine(home, "Documents"), "ExpensePinnedValues*.xml").Single();
        var pin = XElement.Load(pins).Elements("PinnedValueList").Single(l => (string)l.Attribute("FieldName") == "EXPENSE TYPE").Element("Pin");
        Assert.Equal("TAXI", (string)pin.Attribute("FieldHeader"));
    }

    [Fact]
    public async Task ANewExpenseTakesTheCurrencyWhereThePhoneIsElseTheCompanys()
    {
        await using var server = await ServerStandIn.StartAsync();

        // Harbourside pays in AUD; the phone starts in Vienna, and no place of the maps is near Oslo.
        string NewExpense(params string[] first) => PhoneRun.After(PhoneRun.Run(server.Url, first.Concat(PhoneRun.LogIn)
            .Select(c => c.Replace("Alpine Consulting GmbH", "Harbourside Traders Pty Ltd")).Concat(new[] { "tap \"New expense\"", "show" })), "show");

        // Carriage returns are removed so the expected "\n" line breaks match on any platform.
        Assert.Contains("{}: \"\"\nEUR\n", NewExpense().Replace("\r", ""));
        Assert.Contains("{}: \"\"\nAUD\n", NewExpense("location 59.9139 10.7522").Replace("\r", ""));
    }

    [Fact]
    public async Task APhotoIsScaledToThePictureSizeAndWrittenUprightAsJpeg()
    {
        var photo = Jpeg(1600, 1200);
        var folder = Directory.CreateTempSubdirectory("zennora-image").FullName;

        // The full picture is limited to 1000 and the thumbnail to 300. For 1600x1200 the
        // thumbnail scale is 300/1600, giving 300x225.
        var full = await FileHelper.ResizeImage(photo, 1000, 80, false);
        var thumbnail = await FileHelper.ResizeImage(photo, 300, 80, true);
        var written = await FileHelper.WriteImagefileAsync(Path.Combine(folder, "receipt.jpg"), full);

        // An 800x600 photo is already within 1000, and the expected result is null.
        Assert.Null(await FileHelper.ResizeImage(Jpeg(800, 600), 1000, 80, false));
        using var thumb = SKBitmap.Decode(thumbnail);
        Assert.Equal((300, 225), (thumb.Width, thumb.Height));
        Assert.True(IsJpeg(File.ReadAllBytes(written)));
        using var upright = SKBitmap.Decode(written);
        // The 1000x750 landscape picture is expected on disk turned upright as 750x1000.
        Assert.Equal((750, 1000), (upright.Width, upright.Height));
    }
}
