using System;
using System.Collections.Generic;

namespace ZennoRa
{
    /// <summary>
    /// One field of a document page, as the field setup defines it (see DataStructure.LoadFields).
    /// </summary>
    public class FieldDefinition
    {
        public enum FieldTypes
        {
            TEXTAREA = 10
        }

        public FieldDefinition(string fieldName, string fieldCaption, int fieldType, int length, bool mandatory, DateTime creationTime,
            int belongsTo, string primaryField, bool editable, bool defaultVisibility, string decimalPlaces, int displayOrder, bool giveOcrSuggestion)
        {
            FieldName = fieldName;
            FieldCaption = fieldCaption;
            FieldType = fieldType;
            Length = length;
            Mandatory = mandatory;
            CreationTime = creationTime;
            BelongsTo = belongsTo;
            PrimaryField = primaryField;
            Editable = editable;
            DefaultVisibility = defaultVisibility;
            DecimalPlaces = decimalPlaces;
            DisplayOrder = displayOrder;
            GiveOcrSuggestion = giveOcrSuggestion;
        }

        public string FieldName { get; set; }
        public string FieldCaption { get; set; }
        public int FieldType { get; set; }
        public int Length { get; set; }
        public bool Mandatory { get; set; }
        public DateTime CreationTime { get; set; }
        // The page (FieldBelongsTo bit) this definition belongs to.
        public int BelongsTo { get; set; }
        // The field whose code filters this field's lookup values (LookupDefinition.PrimaryCode).
        public string PrimaryField { get; set; }
        public bool Editable { get; set; }
        public bool DefaultVisibility { get; set; }
        // "min:max" decimal places, e.g. "2:2".
        public string DecimalPlaces { get; set; }
        // Position in the field setup; -1 for a v1 setup.
        public int DisplayOrder { get; set; }
        public bool GiveOcrSuggestion { get; set; }

        public int DecimalPlacesesMinimum()
        {
            return ParseDecimalPlaces(0, DataStructure.DecimalPlacesDefaultMinimum);
        }

        public int DecimalPlacesMaximum()
        {
            return ParseDecimalPlaces(1, DataStructure.DecimalPlacesDefaultMaximum);
        }

        /// <summary>
        /// Reads part 0 (minimum) or 1 (maximum) of "min:max"; a single number sets both.
        /// </summary>
        private int ParseDecimalPlaces(int part, int defaultValue)
        {
            if (string.IsNullOrEmpty(DecimalPlaces))
            {
                return defaultValue;
            }
            string[] parts = DecimalPlaces.Split(':');
            string value = parts.Length > part ? parts[part] : parts[0];
            return int.TryParse(value.Trim(), out int decimals) && decimals >= 0 ? decimals : defaultValue;
        }
    }

    /// <summary>
    /// One lookup value of a field (see DataStructure.LoadLookupValues).
    /// </summary>
    class LookupDefinition
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PrimaryCode { get; set; } = string.Empty;
        public string AliasCode { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public bool Selectable { get; set; } = true;
        // AttachmentExpectationDefinition
        public int AttachmentExpectation { get; set; } = AttachmentExpectationDefinition.NotDefined;
        public bool UseOnlyDefaultCurrency { get; set; }
        public double MatchAmountVariancePct { get; set; }
        public int MatchDocumentDateVarianceDays { get; set; }
        public Guid SettlementGuid { get; set; } = Guid.Empty;
    }

    /// <summary>
    /// When field FieldName has FieldValue (FieldValueType 0) or any value (1), the rule
    /// ReferenceFieldType applies to field ReferenceFieldName: 1 lookup filter (ReferenceFieldValue
    /// is an allowed code), DataStructure.FieldType_Dependency, _VisibilityRule, _MandatoryRule.
    /// </summary>
    class DependencyDefinition
    {
        public string FieldName { get; set; } = string.Empty;
        public string FieldValue { get; set; } = string.Empty;
        public int FieldValueType { get; set; }
        public string ReferenceFieldName { get; set; } = string.Empty;
        public int ReferenceFieldType { get; set; }
        public string ReferenceFieldValue { get; set; } = string.Empty;
    }

    /// <summary>
    /// Field values learned from a scanned receipt of a merchant and card (see
    /// DataStructure.LoadFieldMapping).
    /// </summary>
    class FieldMappingDefinition
    {
        public FieldMappingDefinition(string merchantName, string creditCardId, int mappingCreator, Guid expenseId, DateTime dateCreated)
        {
            MerchantName = merchantName;
            CreditCardId = creditCardId ?? string.Empty;
            MappingCreator = mappingCreator;
            ExpenseId = expenseId;
            DateCreated = dateCreated;
        }

        public string MerchantName { get; set; }
        public string CreditCardId { get; set; }
        // 1 = learned in the app
        public int MappingCreator { get; set; }
        public Guid ExpenseId { get; set; }
        public DateTime DateCreated { get; set; }
        public List<MappingFields> MappingFields { get; } = new List<MappingFields>();

        /// <summary>
        /// Sets the value of a field (case-insensitive name), adding the field when new.
        /// </summary>
        public void SetMappingField(string fieldName, string fieldValue, int mappingCreator, DateTime dateModified)
        {
            MappingFields field = MappingFields.Find(x => string.Equals(x.MappingFieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                MappingFields.Add(new MappingFields(fieldName, fieldValue, mappingCreator, dateModified));
                return;
            }
            field.MappingFieldValue = fieldValue;
            field.MappingCreator = mappingCreator;
            field.DateModified = dateModified;
        }

        /// <summary>
        /// The value of a field and when it was set; string.Empty and DateTime.MinValue when absent.
        /// </summary>
        public string GetFieldValue(string fieldName, out DateTime dateModified)
        {
            MappingFields field = MappingFields.Find(x => string.Equals(x.MappingFieldName, fieldName, StringComparison.OrdinalIgnoreCase));
            dateModified = field?.DateModified ?? DateTime.MinValue;
            return field?.MappingFieldValue ?? string.Empty;
        }
    }

    class MappingFields
    {
        public MappingFields(string mappingFieldName, string mappingFieldValue, int mappingCreator, DateTime dateModified)
        {
            MappingFieldName = mappingFieldName;
            MappingFieldValue = mappingFieldValue;
            MappingCreator = mappingCreator;
            DateModified = dateModified;
        }

        public string MappingFieldName { get; set; }
        public string MappingFieldValue { get; set; }
        public int MappingCreator { get; set; }
        public DateTime DateModified { get; set; }
    }

    /// <summary>
    /// Orders by field name, so values of one field are next to each other, then newest first.
    /// </summary>
    class MappingFieldsCompare : IComparer<MappingFields>
    {
        public int Compare(MappingFields x, MappingFields y)
        {
            int byName = string.Compare(x?.MappingFieldName, y?.MappingFieldName, StringComparison.Ordinal);
            return byName != 0 ? byName : Nullable.Compare(y?.DateModified, x?.DateModified);
        }
    }
}
