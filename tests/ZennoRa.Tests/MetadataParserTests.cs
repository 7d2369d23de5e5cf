/*
 * Feeds field setup, lookup, dependency and mapping replies into the app's static metadata lists
 * and checks what each loader keeps, defaults and rejects. The replies come from the seed file's
 * company element, or from small inline XML for the edge cases. The field, dependency and mapping
 * loaders replace their lists on each call. That is why a test can load a tiny reply and expect a
 * single entry, and why a failed load is checked to leave the list empty. These lists are shared
 * by the whole process, so the class runs in a collection with parallel runs turned off. A static
 * constructor installs a connectivity object before any test reaches the loaders.
 */
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Maui.Networking;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>The page field lists are process-wide, so these tests run alone.</summary>
[CollectionDefinition(nameof(MetadataParserTests), DisableParallelization = true)]
public class MetadataParserCollection
{
}

/// <summary>
/// The v2 metadata replies (tools/metadata-v2-format.md) as the app reads them, on the server's
/// seed for Alpine Consulting GmbH.
/// </summary>
[Collection(nameof(MetadataParserTests))]
public class MetadataParserTests
{
    /// <summary>
    /// LoadFields updates App.ExpensesFolder's counters; its constructor listens to the phone's
    /// connectivity, which only a platform (here: this stand-in, as the device gives) provides.
    /// No profile is Wi-Fi, as elsewhere in this process.
    /// </summary>
    private sealed class NoWifiConnectivity : IConnectivity
    {
        /// <summary>
        /// Reports no connection profiles, so nothing is ever seen as Wi-Fi, yet it still reports
        /// Internet access.
        /// </summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles => Array.Empty<ConnectionProfile>();

        public NetworkAccess NetworkAccess => NetworkAccess.Internet;

        /// <summary>
        /// Subscribing and unsubscribing do nothing, so no connectivity change is ever raised.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }
    }

    static MetadataParserTests()
    {
        // Sets the platform's current connectivity through its non-public static setter, by
        // reflection; the static constructor runs before the first test instance is made, so this
        // happens before any loader runs.
        typeof(Connectivity).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new NoWifiConnectivity() });
    }

    /// <summary>
    /// Loads the seed once and picks the company element by its name attribute; First throws if the
    /// seed lacks that company.
    /// </summary>
    private static readonly XElement Alpine = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "seed.xml"))
        .Descendants("Company").First(c => (string)c.Attribute("CompanyName") == "Alpine Consulting GmbH");

    /// <summary>
    /// The loaders are given the first child of the named reply element, serialized back to text.
    /// </summary>
    private static string Reply(string name) => Alpine.Element(name).Elements().First().ToString();

    [Fact]
    public void FieldSetupPutsEachFieldOnThePagesOfItsBitsWithItsDefaults()
    {
        Assert.True(DataStructure.LoadFields(Reply("FieldSetupReply")));

        // BelongsTo 3 = mileage + expense; 15 = all but the per diem day; 16 = the per diem day only.
        Assert.Contains(DataStructure.mileagePageFields, f => f.FieldName == "DOCUMENT DATE");
        Assert.Contains(DataStructure.expensePageFields, f => f.FieldName == "DOCUMENT DATE");
        Assert.DoesNotContain(DataStructure.settlementPageFields, f => f.FieldName == "DOCUMENT DATE");
        Assert.Contains(DataStructure.perDiemPageFields, f => f.FieldName == "DEPARTMENT");
        Assert.DoesNotContain(DataStructure.perDiemDetailPageFields, f => f.FieldName == "DEPARTMENT");
        Assert.Contains(DataStructure.perDiemDetailPageFields, f => f.FieldName == "PD-BREAKFAST");
        Assert.DoesNotContain(DataStructure.expensePageFields, f => f.FieldName == "PD-BREAKFAST");

        var task = DataStructure.expensePageFields.Single(f => f.FieldName == "PROJECT TASK");
        Assert.Equal(("Task", 2, 20, false, "PROJECT", true, "2:2"), (task.FieldCaption, task.FieldType, task.Length, task.Mandatory, task.PrimaryField, task.Editable, task.DecimalPlaces));
        var day = DataStructure.perDiemDetailPageFields.Single(f => f.FieldName == "PD-DATE");
        Assert.False(day.Mandatory);
        Assert.False(day.Editable);
        Assert.Equal(1, DataStructure.mileagePageFields.Single(f => f.FieldName == "DISTANCE").DecimalPlacesMaximum());
    }

    [Fact]
    public void FieldSetupSkipsTextAreasKeepsTheFirstOfATwiceGivenNameAndRejectsAMissingType()
    {
        // Field type 10 is dropped, and the second DISTANCE entry is ignored while its name is
        // recorded.
        Assert.True(DataStructure.LoadFields(
            "<FieldSetups><FieldSetup FieldName='NOTE' BelongsTo='2' FieldType='10'/>" +
            "<FieldSetup FieldName='DISTANCE' BelongsTo='1' FieldType='3' FieldCaption='First'/>" +
            "<FieldSetup FieldName='DISTANCE' BelongsTo='1' FieldType='3' FieldCaption='Second'/></FieldSetups>"));

        Assert.DoesNotContain(DataStructure.expensePageFields, f => f.FieldName == "NOTE");
        // A single entry shows that the earlier fields were replaced and the duplicate was not
        // added; a type 3 field with no decimal places given gets 0:1.
        var distance = Assert.Single(DataStructure.mileagePageFields);
        // A field set up without Mandatory is mandatory.
        Assert.Equal(("First", "0:1", true), (distance.FieldCaption, distance.DecimalPlaces, distance.Mandatory));
        Assert.Equal("DISTANCE", DataStructure.DublicatedFieldName);

        // A single field without FieldType makes the whole load fail.
        Assert.False(DataStructure.LoadFields("<FieldSetups><FieldSetup FieldName='AMOUNT' BelongsTo='2'/></FieldSetups>"));
    }

    [Fact]
    public void LookupValuesCarryTheirPaymentMatchAliasAndPrimaryCode()
    {
        Assert.True(DataStructure.LoadLookupValues(Reply("FieldDataReply")));

        // Single throws if a field name appears more than once in the lookup list.
        List<LookupDefinition> Values(string field) => DataStructure.pageFieldLookupValues.Single(v => v.FieldName == field).lookupValues;
        var card = Values("PAYMENT TYPE").Single(l => l.Code == "CC");
        // Payment matching tolerances come with the lookup value, here 5 percent on the amount and
        // 3 days on the date.
        Assert.Equal((5.0, 3, "Company card"), (card.MatchAmountVariancePct, card.MatchDocumentDateVarianceDays, card.Description));
        var taxi = Values("EXPENSE TYPE").Single(l => l.Code == "TAXI");
        Assert.Equal(("CAB", "7", 1, true), (taxi.AliasCode, taxi.Icon, taxi.AttachmentExpectation, taxi.Selectable));
        Assert.Equal(AttachmentExpectationDefinition.NotDefined, Values("CURRENCY").First().AttachmentExpectation);
        // PrimaryCode ties a task to its project, and the tasks come back in the order of the
        // reply.
        Assert.Equal(new[] { "T210", "T220" }, Values("PROJECT TASK").Where(l => l.PrimaryCode == "P200").Select(l => l.Code));

        // A lookup without Code fails the load.
        Assert.False(DataStructure.LoadLookupValues("<FieldData><Field FieldName='CURRENCY'><Lookup Description='no code'/></Field></FieldData>"));
    }

    [Fact]
    public void DependenciesAreReadFromTheirReplyOrFromInsideTheFieldSetup()
    {
        Assert.True(DataStructure.LoadDependencyValues(Reply("FieldDependenciesReply")));

        Assert.Equal(4, DataStructure.pageDependencyValues.Count);
        // The TAXI rows with reference type 1 list its allowed payment types in the order of the
        // reply.
        Assert.Equal(new[] { "CASH", "CC" }, DataStructure.pageDependencyValues
            .Where(d => d.FieldValue == "TAXI" && d.ReferenceFieldName == "PAYMENT TYPE" && d.ReferenceFieldType == 1).Select(d => d.ReferenceFieldValue));
        Assert.Equal(2, DataStructure.pageDependencyValues.Single(d => d.ReferenceFieldName == "NUMBER OF NIGHTS").ReferenceFieldType);

        // A dependency block nested inside a field setup reply is found as well, and value types
        // that are not given default to 0 and 1.
        Assert.True(DataStructure.LoadDependencyValues(
            "<FieldSetups><FieldDependencies><FieldDependency FieldName='PAYMENT TYPE' FieldValue='CASH' ReferenceFieldName='DESCRIPTION'/></FieldDependencies></FieldSetups>"));
        var inside = Assert.Single(DataStructure.pageDependencyValues);
        Assert.Equal((0, 1), (inside.FieldValueType, inside.ReferenceFieldType));

        // An empty reply counts as success and clears the list; a dependency lacking its value
        // attributes fails and still leaves the list empty.
        Assert.True(DataStructure.LoadDependencyValues(string.Empty));
        Assert.Empty(DataStructure.pageDependencyValues);
        Assert.False(DataStructure.LoadDependencyValues("<FieldDependencies><FieldDependency FieldName='X'/></FieldDependencies>"));
        Assert.Empty(DataStructure.pageDependencyValues);
    }

    [Fact]
    public void MappingRulesKeepTheMerchantCardAndTheChosenValues()
    {
        Assert.True(DataStructure.LoadFieldMapping(Reply("OcrMappingRulesReply")));

        Assert.Equal(2, DataStructure.fieldMappingDefinitionValues.Count);
        var sacher = DataStructure.fieldMappingDefinitionValues.Single(m => m.MerchantName == "Hotel Sacher");
        Assert.Equal(("4545", 2), (sacher.CreditCardId, sacher.MappingCreator));
        // The field is asked for in lower case, and the call returns the value along with its
        // modification time.
        Assert.Equal("CC", sacher.GetFieldValue("payment type", out var modified));
        Assert.Equal(new DateTime(2026, 10, 1, 9, 0, 0), modified);

        // Here the field has no creator or time of its own, so it takes both from its rule.
        Assert.True(DataStructure.LoadFieldMapping(
            "<OcrMappingRules><MappingRule MerchantName='Kiosk' MappingCreator='2' CreationTime='2026-01-02T03:04:05'><MappingField FieldName='EXPENSE TYPE' FieldValue='MEALS'/></MappingRule></OcrMappingRules>"));
        var field = Assert.Single(Assert.Single(DataStructure.fieldMappingDefinitionValues).MappingFields);
        Assert.Equal((2, new DateTime(2026, 1, 2, 3, 4, 5)), (field.MappingCreator, field.DateModified));

        // A rule without a merchant fails the load and clears the list.
        Assert.False(DataStructure.LoadFieldMapping("<OcrMappingRules><MappingRule CreditCardId='1'/></OcrMappingRules>"));
        Assert.Empty(DataStructure.fieldMappingDefinitionValues);
    }
}
