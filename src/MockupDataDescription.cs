namespace ZennoRa;

/// <summary>
/// Test switches and the canned server answers that ExpensesFolder uses in place of a service
/// call when a switch is on.
/// </summary>
internal class MockupDataDescription
{
    public bool IsTestKlippaSendImageToScan { get; set; }
    public bool IsTestGetExpensesFromOnline { get; set; }
    public bool IsTestAuthLogin { get; set; }
    public bool IsTestGetFieldSetup { get; set; }
    public bool IsTestNoGoogleMapsAccess { get; set; }
    public bool IsTestGetFieldData { get; set; }
    public bool IsTestGetFieldMapping { get; set; }
    public bool IsTestGetExpenseSetupsWithDelegate { get; set; }

    public string GetReceiptData_DevKlippa { get; set; } = string.Empty;
    public string GetExpensesFromOnline_DevCem { get; set; } = string.Empty;
    public string GetLogin_DevAuth { get; set; } = string.Empty;
    public string GetExpenseSetupsWithDelegate_DevCem { get; set; } = string.Empty;
    public string NoGoogleMapsDataAccess_DevCem { get; set; } = string.Empty;
    public string GetFieldSetup_DevCem { get; set; } = string.Empty;
    public string GetFieldData_DevCem { get; set; } = string.Empty;
    public string GetFieldMapping_DevCem { get; set; } = string.Empty;
}
