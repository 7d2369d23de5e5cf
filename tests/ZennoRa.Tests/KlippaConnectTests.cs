/*
 * Checks how the OCR reply parser turns the service's JSON into text fields. A full reply fills
 * every field, and a reply with only its ids still succeeds with nothing read. An error, an XML
 * body or an empty string fails and leaves every field empty.
 */
using ZennoRa.OCR;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>
/// The rules by which KlippaConnect reads the OCR service's JSON reply into its *_Ocr fields.
/// </summary>
public class KlippaConnectTests
{
    /// <summary>
    /// Returns the parse result together with the instance, so each test can check both the success
    /// flag and the fields it filled.
    /// </summary>
    private static (bool Ok, KlippaConnect Scan) Scan(string reply)
    {
        var scan = new KlippaConnect();
        return (scan.ParseReply(reply), scan);
    }

    [Fact]
    public void AmountsAndVatLinesComeInHundredthsAndDatesAsInvariantText()
    {
        var (ok, scan) = Scan("""
            {"RequestId":"r-1","ProcessTimeMs":812,"Amount":1250,"AmountConfidence":95,"Currency":"EUR",
             "Date":"2024-03-01","Merchant":"Cafe Central","CreditCardId":"4545","DistanceKm":12.4,"FuelLitre":0,
             "HotelNights":2,"VatLines":[{"Amount":217,"AmountInclVat":1250,"AmountExclVat":1033,"Percentage":2100,"Code":"A"}]}
            """);

        Assert.True(ok);
        Assert.Equal("r-1", scan.KlippaRequest_ID);
        Assert.Equal(812, scan.ProcessTime);
        // Amounts arrive in hundredths: 1250 becomes 12.5 here with the trailing zero dropped,
        // while the VAT line below keeps two places (1250 becomes 12.50, 2100 becomes 21.00).
        Assert.Equal("12.5", scan.Amount_Ocr);
        Assert.Equal("95", scan.Amount_Ocr_Confidence);
        Assert.Equal("EUR", scan.Currency_Ocr);
        // A plain date comes back as invariant date-and-time text with a midnight time.
        Assert.Equal("2024-03-01T00:00:00", scan.DocumentDate_Ocr);
        Assert.Equal("Cafe Central", scan.Merchant_Ocr);
        Assert.Equal("4545", scan.CreditCardId_Ocr);
        Assert.Equal("12.4", scan.DistanceKm_Ocr);
        // A zero reading comes back as an empty string, not as 0.
        Assert.Equal(string.Empty, scan.FuelLiter_Ocr);
        Assert.Equal(2, scan.NumberOfHotelNights);
        var vat = Assert.Single(scan.VatLines_Ocr);
        Assert.Equal(("2.17", "12.50", "10.33", "21.00", "A"), (vat.VatAmount, vat.AmountInclVat, vat.AmountExclVat, vat.Percentage, vat.Code));
    }

    [Fact]
    public void AReplyWithoutFieldsIsAScanWithNothingRead()
    {
        var (ok, scan) = Scan("""{"RequestId":"r-2","ProcessTimeMs":5}""");

        Assert.True(ok);
        Assert.Equal(string.Empty, scan.Amount_Ocr);
        Assert.Equal(string.Empty, scan.Merchant_Ocr);
        Assert.Equal(string.Empty, scan.DocumentDate_Ocr);
        Assert.Empty(scan.VatLines_Ocr);
    }

    [Theory]
    [InlineData("""{"Error":"Invalid key"}""")]
    [InlineData("<Error Message=\"Bad gateway\"/>")]
    [InlineData("")]
    public void AnErrorOrAReplyWithoutRequestIdFailsAndLeavesEveryFieldEmpty(string reply)
    {
        var (ok, scan) = Scan(reply);

        Assert.False(ok);
        Assert.Equal(string.Empty, scan.KlippaRequest_ID);
        Assert.Equal(string.Empty, scan.Amount_Ocr);
        Assert.Equal(string.Empty, scan.Currency_Ocr);
        Assert.Empty(scan.VatLines_Ocr);
    }
}
