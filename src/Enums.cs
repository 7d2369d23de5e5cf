namespace ZennoRa
{
    /// <summary>
    /// Document statuses and the list groups named after them. The numbers are those of
    /// ExpenseStatusDefinition (0 draft, 1 submitted, 3 reminder, 4 sent, 7 approved, ...); the
    /// group numbers are the ones CountFolderElement and RefreshDocumentList switch on.
    /// </summary>
    public enum ExpenseStatus
    {
        New = 0,
        Submitted = 1,
        Draft = 2,
        OnlyReminder = 3,
        Reminder = 3,
        WaitingForPayment = 4,
        Sent = 4,
        SendingXml = 5,
        AttachmentIncomplete = 6,
        Approved = 7,
        CreditCardExpense = 8,
        PartlyApproved = 8,
        WaitingApprovment = 9,
        InvalidVersion = 10,
        // 13: a completed settlement waiting to be sent (DocumentPage.Submission.cs sets 13, then uploads).
        FailWhenSubmitting = 13,
        WaitingForProcessing = 12,
        NoCompany = 14,
        NewWithSettlement = 15,
        SubmittedJsonConversionError = 18,
        Paid = 19,
        ForwardApproval = 19
    }

    /// <summary>
    /// Document kinds as FieldBelongsTo numbers them: Mileage 1, Expense 2, Settlement 4,
    /// PerDiem 8, PerDiemDetail 16.
    /// </summary>
    public enum RegistrationType
    {
        Mileage = 1,
        Expense = 2,
        Settlement = 4,
        PerDiem = 8,
        PerDiemDetail = 16
    }

    /// <summary>
    /// The RegistrationType attribute of a stored document. Normal is an expense; Periodization is
    /// the settlement (a document covering a period).
    /// </summary>
    public enum RegistrationTypeEnum
    {
        Mileage = 1,
        Normal = 2,
        Expense = 2,
        Settlement = 4,
        Periodization = 4,
        PerDiem = 8,
        PerDiemDetail = 16
    }

    /// <summary>
    /// ExpenseStatus values as the settlement list pages compare them.
    /// </summary>
    public static class DocumentStatus
    {
        public const int Unreconciled = 0;
        public const int Sending = 1;
        public const int New = 2;
        public const int Reminder = 3;
        public const int Update = 5;
        public const int ImportError = 6;
        public const int Approved = 7;
        public const int Rejected = 8;
        public const int Deleted = 10;
        public const int Reconciled = 18;
        public const int AutomaticImport = 19;
    }

    /// <summary>
    /// Statuses of a document on its way to the server: the list cell shows a running indicator.
    /// </summary>
    public enum DocumentStatusEnum
    {
        Active = 1,
        Submitting = 2,
        FinishedReconcile = 18
    }

    /// <summary>
    /// History statuses of a document (ExpenseStatus values) as the history status line shows them.
    /// </summary>
    public enum StatusTypesEnum
    {
        PreApproved = 3,
        Pending = 4,
        Approved = 7,
        Rejected = 8,
        Completed = 19
    }

    /// <summary>
    /// ExpenseStatus given to a document read from the server: an open document becomes a
    /// reminder, the history statuses become sent, approved, rejected or paid.
    /// </summary>
    public enum StatusType
    {
        Success = 3,
        Completed = 4,
        Approve = 7,
        Reject = 8,
        Reconciled = 19
    }

    /// <summary>
    /// The server's HistoryStatus attribute, numbered as HistoryStatusEnum (1 sent, 2 approved,
    /// 3 rejected, 4 paid).
    /// </summary>
    public enum HistoryStatus
    {
        Released = 1,
        Approved = 2,
        Rejected = 3,
        Reconciled = 4
    }

    /// <summary>
    /// Field types of the field setup (NavDatatype numbers) that need a conversion of the value.
    /// </summary>
    public enum DataFieldTypesEnum
    {
        DecimalBox = 3,
        CheckBox = 5,
        DateBox = 6,
        DateTimeBox = 9
    }

    /// <summary>
    /// ExpenseStatus values as the list cell images read them: open documents (draft, reminder)
    /// and history documents (sent, approved, rejected, paid).
    /// </summary>
    public enum Severity
    {
        ConfirmPending = 0,
        Open = 3,
        Error = 4,
        Completed = 7,
        Rejected = 8,
        Submitted = 19
    }

    /// <summary>
    /// Field types of the field setup (NavDatatype numbers); a lookup field is a Code field.
    /// </summary>
    public enum FieldType
    {
        Lookup = 2,
        Decimal = 3,
        Date = 6,
        Attendee = 8,
        DateTime = 9
    }

    /// <summary>
    /// Field types of the field setup (NavDatatype numbers), compared with int values.
    /// </summary>
    public static class DocumentFieldType
    {
        public const int INTEGER = 0;
        public const int TEXT = 1;
        public const int CODE = 2;
        public const int BOOLEAN = 5;
    }

    /// <summary>
    /// Field descriptions of the field setup.
    /// </summary>
    public static class FieldDescriptor
    {
        /// <summary>
        /// NavDatatype numbers: an Enum field is an Option field.
        /// </summary>
        public enum FieldType
        {
            Code = 2,
            Enum = 4,
            Boolean = 5,
            Date = 6
        }
    }

    /// <summary>
    /// History statuses of the push notifications and the history filter (ExpenseStatus values);
    /// ForwardList and Forwarded documents are still on their way.
    /// </summary>
    public static class ExpenseStatusObject
    {
        public const int Submitted = 4;
        public const int Approved = 7;
        public const int Rejected = 8;
        public const int ForwardList = 10;
        public const int Forwarded = 11;
        public const int Payment = 19;
    }

    /// <summary>
    /// ActiveMainView.ActiveButtonAction values: 0 the documents to send, 2 the history.
    /// </summary>
    public static class MenuButtonAction
    {
        public const int SendDocuments = 0;
        public const int DocumentHistory = 2;
    }

    /// <summary>
    /// ActiveMainView.ActiveButtonAction values as the settlement list reads them.
    /// </summary>
    public static class ActionButtonSelected
    {
        public const int Reminders = 0;
        public const int SubmittedExpenses = 2;
    }

    /// <summary>
    /// Document list groups (RefreshDocumentList) and template list kinds (TemplateListPage).
    /// </summary>
    public static class DocumentList
    {
        public const int None = 0;
        public const int Expense = 2;
        public const int ReminderList = 3;
        public const int Submitted = 16;
    }

    /// <summary>
    /// Page kinds (FieldBelongsTo numbers) for notifications.
    /// </summary>
    public enum ExpenseType
    {
        MILEAGE = 1,
        EXPENSE = 2,
        SETTLEMENT = 4,
        PERDIEM = 8
    }

    /// <summary>
    /// Tabs of the document list pages (ActiveMainView page numbers).
    /// </summary>
    public enum ListPage
    {
        All = 0,
        History = 3
    }

    /// <summary>
    /// Page kinds of the field setup (FieldBelongsTo numbers).
    /// </summary>
    public enum DynamicFieldBelongTo
    {
        Mileage = 1,
        Expense = 2,
        Settlement = 4,
        PerDiem = 8,
        PerDiemDetail = 16
    }

    /// <summary>
    /// Field types of the field setup (NavDatatype numbers); the company name of an attendee is
    /// kept in the Attendees field.
    /// </summary>
    public enum DynamicFieldType
    {
        Date = 6,
        CompanyName = 8,
        DateTime = 9
    }

    /// <summary>
    /// AlternativeRoutesNeedValidate values (AlternativeRouteDefinition): no check is possible
    /// without both geolocations, otherwise the routes are to be checked again.
    /// </summary>
    public static class AlternativeRouteParam
    {
        public const int NotPossible = 0;
        public const int NotValidate = 1;
    }

    /// <summary>
    /// Index of the bottom action bar (MainPageTemplate.SetButtomActionIndex).
    /// </summary>
    public static class ActionBarPageEnum
    {
        public const int Open = 0;
    }

    /// <summary>
    /// Document kinds (FieldBelongsTo numbers).
    /// </summary>
    public static class DocumentType
    {
        public const int PerDiemDetail = 16;
    }

    /// <summary>
    /// DocumentNeedToFinishSyncWithOnline values: 1 the document still waits for the server.
    /// </summary>
    public enum DocumentNeedToFinishSync
    {
        FinishSyncing = 1
    }

    /// <summary>
    /// AttachmentDownloadErrorCode values (AttachmentMissingErrorCode attribute).
    /// </summary>
    public enum UploadAttachmentError
    {
        None = 0
    }

    public enum ToolbarItemButtonAllignmentValue
    {
        ButtonAllignmentToLeft = 0
    }

    public static class CommonDefinitions
    {
        public const string FieldName_Currency = "CURRENCY";
    }

    /// <summary>
    /// Template list kinds (FieldBelongsTo numbers, as TemplateListPage reads them).
    /// </summary>
    public static class TemplateTypes
    {
        public enum Type
        {
            PerDiem = 8
        }
    }

    /// <summary>
    /// Document list groups (RefreshDocumentList): 0 the drafts (API version 1), 3 the open
    /// documents, 9 the settlements.
    /// </summary>
    public static class ExpenseList
    {
        public enum ListType
        {
            DocumentList = 0,
            HistoricalDocumentList = 3,
            SettlementList = 9
        }
    }

    /// <summary>
    /// Distance units of a mileage (DistanceUnit attribute).
    /// </summary>
    public enum DistanceUnit
    {
        Kilometers = 0,
        Miles = 1
    }
}
