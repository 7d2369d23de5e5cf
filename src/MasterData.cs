/*
 * Groups of named constants that act as enumerations. Each struct or static class holds only const
 * fields, so callers pass and compare plain ints or strings and nothing checks that a value
 * belongs to its group. The const values are compiled into each call site, so code that uses them
 * must be rebuilt after a value changes.
 */
namespace ZennoRa
{
	/// <summary>
	/// Period codes run from 0 to 4, from a single document up to a year.
	/// </summary>
	public struct LimitTimePeriodDefinition
	{
		public const int Document = 0;
		public const int Daily = 1;
		public const int Weekly = 2;
		public const int Monthly = 3;
		public const int Yearly = 4;
	}

	/// <summary>
	/// NotDefined is -1, which keeps the unset state apart from the three message levels 0, 1 and
	/// 2.
	/// </summary>
	public struct AttachmentExpectationDefinition
	{
		public const int NotDefined    = -1;
		public const int WarningMessage = 0;
		public const int ErrorMessage = 1;
		public const int NoMessage = 2;
	}

	/// <summary>
	/// These string values are what gets compared. MileageRouteAttachment holds "MapAttachment", so
	/// match on the constant and never on the member name.
	/// </summary>
	public struct AttachmentType
	{
		public const string OtherAttachment = "OtherAttachment";
		public const string MileageRouteAttachment = "MapAttachment";
	}

	/// <summary>
	/// With no access modifier these structs are internal, so only this assembly can see them.
	/// </summary>
	struct DependencyFieldTypeDefinition
	{
		public const int SpecificValue = 0;
		public const int AllValues = 1;
	}

	struct ReferenceFieldTypeDefinition
	{
		public const int Mandatory = 0;
		public const int SpecificValue = 1;
		public const int Empty = 2;
	}

    public struct UserType
    {
		public const int Unknown = 0;
        public const int Pro = 1;
        public const int Light = 2;
    }

    public struct SynchronizeStatus
    {
        public const int SyncOk = 0;
        public const int SyncFail_Saved = 1;
        public const int SyncFail_Submitted = 2;
    }

    /// <summary>
    /// Codes are grouped by area: 1 to 4 for allocation, 5 to 9 plus 23 for settlement lines, 10 to
    /// 22 for document fields, 30 to 35 for document-level errors, and 40. The numbers have gaps,
    /// so check single values and don't use ranges.
    /// </summary>
    public static class SubmitStatus
    {
        public const int Ok = 0;
        public const int SetAllocation_AllocationLineHaveNegativeAmount = 1;
        public const int SetAllocation_MandatoryFieldNotFilled = 2;
		public const int SetAllocation_OnlyOneLine = 3;
		public const int SetAllocation_AllocationLineAmountsDoNotMatchHeader = 4;

        public const int SettlementLine_ExpensesHaveNotAllAttacment = 5;
        public const int SettlementLine_MandatoryFieldNotFilled = 6;
        public const int SettlementLine_MandatoryAttachmentMissingError = 7;
        public const int SettlementLine_MandatoryMileageAttachmentMissingError = 8;
        public const int SettlementLine_ExpenseHaveMatchingExpenseError = 9;
		/// <summary>
		/// Its value of 23 falls outside the 5 to 9 block of its group, next to the document codes.
		/// </summary>
		public const int SettlementLine_ExpenseHaveBothAttachmentAndMatchingExpenseError = 23;

        public const int Document_ExpenseMandatoryFieldNotFilled = 10;
        public const int Document_MileageMandatoryFieldNotFilled = 11;
        public const int Document_SettlementMandatoryFieldNotFilled = 12;
        public const int Document_PerDiemMandatoryFieldNotFilled = 13;
        public const int Document_OnlyOneAllocationline = 14;
        public const int Document_NotAllMandatoryFieldsAreFieldOnAllocationLines = 15;
        public const int Document_AllocationLineAmountsDoNotMatchHeader = 16;
        public const int Document_AllocationLineHaveNegativeAmount = 17;
        public const int Document_ExpenseHaveNotImageAttachedWarning = 18;
        public const int Document_MileageHaveAlternativeRoute = 19;
        public const int Document_AllocationLineHavePositiveAmount = 20;
        public const int Document_AttendeeNameNotFilled = 21;
        public const int Document_NotAllDetailFieldsAreFieldOnPerDiemDetailLines = 22;

		/// <summary>
		/// The 30s start a separate block after the gap above 23.
		/// </summary>
		public const int Document_OneOrMoreDocumentsHaveError = 30;
		public const int Document_NotSyncedWithOnline = 31;
		public const int Document_ExpenseHaveNotImageAttachedError = 32;
		public const int Document_MileageDistanceCannotBeZero = 33;
		public const int Document_MileageHaveNotImageAttachedError = 34;
		public const int Document_MileageHaveNotImageAttachedWarning = 35;

		public const int Document_SettlementHaveNoDocumentsError = 40;
    }

	public struct LoginReturnCodeDefinition
	{
		public const int Ok = 0;
		public const int NotLoggedIn = 1;
		public const int NoCompany = 2;
	}

	public struct OnlineUpdateType
	{
		public const int All = 0;
        public const int ItemOnly = 1;
	}

	public struct MappingCreatorType
	{
        public const int CO = 0;
        public const int App = 1;
        public const int Nav = 2;
		/// <summary>
		/// Unknown takes the next value, 3, instead of a negative one, so a check like value &lt; 3
		/// leaves it out.
		/// </summary>
		public const int Unknown = 3; // special case
	}

	public struct QuickExpenseType
	{
		public const int Template = 0;
        public const int Camera = 1;
        public const int CameraRoll = 2;
	}

    public struct AddressTypeDefinition
    {
        public const int MileageAddress = 0;
        public const int AirportAddress = 1;
        public const int HarborAddress = 2;
        public const int TrainStationAddress = 3;
    }

    /// <summary>
    /// The page state is held as a string, so callers must compare against these exact values.
    /// </summary>
    public struct PinCodePageState
    {
		public const string NewPinCodeState = "NewPinCode";
		public const string ChangePinCodeState = "ChangePinCode";
		public const string AuthenticationState = "Authentication";
		public const string AuthenticationDisablePinState = "AuthenticationDisablePin";
    }
}

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// The int values 0, 1 and 2 stand for left, center and right.
    /// </summary>
    public static class ToolbarAllign
    {
        /// <summary>
        /// The ToolBar located on left side of it's parent
        /// </summary>
        public const int Left = 0;

        /// <summary>
        /// The Toolbar is centered to the middle of it's parent
        /// </summary>
        public const int Center = 1;

        /// <summary>
        /// The Toolbar is located on right side of it's parent
        /// </summary>
        public const int Right = 2;
    }

    /// <summary>
    /// A tri-state value, where PartialChecked (2) is the mixed state besides checked and
    /// unchecked.
    /// </summary>
    public struct CheckboxState
    {
        public const int Unchecked = 0;
        public const int Checked = 1;
        public const int PartialChecked = 2;
    }

    public struct ActionTab
    {
        public const int Open = 0;
        public const int CreateNew = 1;
        public const int History = 2;
    }
}
