// Stands in for the maker's Dalrodex.Nexus records library as ExpensesFolder.cs reads it:
// ServiceTable.GetAllRecords(TableId) -> Document records with GetStringValueByFieldId, and the
// STATUS values. A plain in-memory table: empty until a caller adds records.
using System.Collections.Concurrent;

namespace Dalrodex.Nexus
{
    public enum TableId
    {
        SalesPerson
    }

    /// <summary>
    /// Document states as the app's own status numbers: a document still to send is either new
    /// (0, never sent) or sent before and reopened for sending again (3, see Expense.Upload.cs).
    /// </summary>
    public enum STATUS
    {
        DRAFT = 0,
        SENDT = 3
    }

    /// <summary>One record of a table: string values by field id.</summary>
    public class Document
    {
        private readonly Dictionary<int, string> values;

        public Document(IDictionary<int, string> values)
        {
            this.values = new Dictionary<int, string>(values);
        }

        /// <summary>The value of the field, or null when the record has none.</summary>
        public string GetStringValueByFieldId(int fieldId) =>
            values.TryGetValue(fieldId, out var value) ? value : null;
    }
}

namespace Dalrodex.Nexus.Controller
{
    public static class ServiceTable
    {
        private static readonly ConcurrentDictionary<TableId, List<Document>> tables = new();

        /// <summary>Adds a record to a table.</summary>
        public static void AddRecord(TableId tableId, Document record)
        {
            var table = tables.GetOrAdd(tableId, _ => new List<Document>());
            lock (table)
            {
                table.Add(record);
            }
        }

        /// <summary>A copy of all records of the table (empty when none were added).</summary>
        public static Task<List<Document>> GetAllRecords(TableId tableId)
        {
            var table = tables.GetOrAdd(tableId, _ => new List<Document>());
            lock (table)
            {
                return Task.FromResult(table.ToList());
            }
        }
    }
}
