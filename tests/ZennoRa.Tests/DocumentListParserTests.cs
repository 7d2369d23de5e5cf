using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>
/// A document of a v2 history list reply as Expense.ParseExpenseXml reads it: the list's swipe
/// actions (reconcile, re-open) rest on the status, reconciled and re-open values it sets.
/// </summary>
[Collection(nameof(MetadataParserTests))]
public class DocumentListParserTests
{
    static DocumentListParserTests()
    {
        // The app's folder (behind App) needs the phone's connectivity, which that class provides.
        RuntimeHelpers.RunClassConstructor(typeof(MetadataParserTests).TypeHandle);
    }

    /// <summary>A receipt as GetAllHistoryDocuments carries it (the server stand-in's form).</summary>
    private static string Receipt(int historyStatus, string navIsLastActor, string reconciled) =>
        new XElement("Receipt",
            new XAttribute("Id", "d8ba09b6-46af-4862-b090-20d7580d665a"), new XAttribute("DocumentVersionNo", "0f5b3c1e-2a4d-4e6f-8a9b-1c2d3e4f5a6b"),
            new XAttribute("Description", "Taxi to the airport"), new XAttribute("DocumentDate", "2026-11-03T00:00:00"), new XAttribute("CurrencyCode", "EUR"),
            new XAttribute("Amount", "42.5"), new XAttribute("AmountLCY", "42.5"), new XAttribute("ReceiptType", "TAXI"), new XAttribute("PaymentType", "CC"),
            new XAttribute("DocumentCompleted", "1"), new XAttribute("HistoryStatus", historyStatus), new XAttribute("Reconciled", reconciled),
            new XAttribute("NavIsLastActor", navIsLastActor), new XElement("Dims")).ToString();

    [Theory]
    // Sent for approval, the approver not yet acting: can be re-opened.
    [InlineData(1, "0", "0", 4, true, false)]
    [InlineData(2, "1", "0", 7, false, false)]
    [InlineData(3, "0", "0", 8, true, false)]
    [InlineData(4, "1", "1", 19, false, true)]
    public async Task TheHistoryStatusGivesTheDocumentsStatusAndWhetherItCanBeReopenedOrIsReconciled(int historyStatus, string navIsLastActor, string reconciled, int status, bool reopen, bool isReconciled)
    {
        var expense = new Expense("Exp_test.expense", 2);

        await expense.ParseExpenseXml(Receipt(historyStatus, navIsLastActor, reconciled), fromWeb: true, refreshExistingExpense: false, isAllocationExpense: false, isHistoryDocumentXml: true);

        Assert.Equal(Guid.Parse("d8ba09b6-46af-4862-b090-20d7580d665a"), expense.ExpenseId);
        Assert.Equal(Guid.Parse("0f5b3c1e-2a4d-4e6f-8a9b-1c2d3e4f5a6b"), expense.DocumentVersionNo);
        Assert.Equal(status, expense.ExpenseStatus);
        Assert.Equal(reopen, expense.AllowReOpen);
        Assert.Equal(isReconciled, expense.IsReconciled);
        Assert.Equal("Taxi to the airport", expense.Description);
    }
}
