using System.ComponentModel;

namespace ZennoRa
{
    public partial class Expense : INotifyPropertyChanged
    {
        /// <summary>
        /// RegistrationType values (FieldBelongsTo numbers); an invoice is an expense.
        /// </summary>
        public static class ExpenseRegistrationType
        {
            public const int Mileage = 1;
            public const int Invoice = 2;
            public const int PerDiem = 8;
        }

        /// <summary>
        /// ExpenseStatus values of a document on its way to or from the server (the list cell shows
        /// a running indicator for them) or waiting for the user.
        /// </summary>
        public enum ExpenseState
        {
            PendingApproval = 1,
            AutoPreApprovalRequested = 2,
            // An open document waiting for the user (a reminder).
            OnHold = 3,
            ApprovedBeingCancelled = 5,
            Rejected = 10,
            PreApprovalRequested = 18
        }

        /// <summary>
        /// ExpenseStatus values that decide whether a document may be edited: not yet sent (draft,
        /// reminder), failed to send, or waiting in the upload queue.
        /// </summary>
        public static class ExpenseStatusEnum
        {
            public const int Ready_To_Sync = 0;
            public const int Sending_ERP = 1;
            public const int OverrulePreApproval = 3;
            public const int Error_Sending = 6;
        }

        /// <summary>
        /// IsListSectionBox values of the section headers in the history list: 1 sent, 2 approved.
        /// </summary>
        public enum ExpensesViewType
        {
            ClaimList = 1,
            ApprovedList = 2
        }

        /// <summary>
        /// Copies an entry under the same file name, as the four-argument constructor does, and
        /// keeps its allocation line values (id, flag and percentage).
        /// </summary>
        public Expense(Expense copyFrom) : this(copyFrom, copyFrom.Filename)
        {
            IsAllocation = copyFrom.IsAllocation;
            AllocationId = copyFrom.AllocationId;
            AmountPct = copyFrom.AmountPct;
        }
    }
}
