/*
 * Carries start-page messages and flags for binding. Each setter stores its value and raises
 * PropertyChanged under its own condition. Some properties raise on every assignment. Boolean
 * signals such as RefreshOpenDocumentList raise only when set to true,
 * QuickImageDescriptionIsCaptured raises only for a non-null value, and the two metadata messages
 * raise only for a new, non-empty text. A silent setter still stores the value, except
 * NotSignedInSyncMetadata when the value is equal and ForceOfflineConnectionState, which keeps
 * nothing.
 */
using ZennoRa.Pages;
using System.ComponentModel;

namespace ZennoRa;
public class StartPageMessageInfo : INotifyPropertyChanged
{
    private string connectionNotAllowed;
    private string notPossibleToDownloadMetadata;
    private string notSignedInSyncMetadata;

    private string amountToLarge;
    private string allocationAmountToBig;

    private string logoutFromOnline;

    private bool refreshOpenDocumentList;

    private bool poorInternetConnection;

    private bool showBusyScreen;
    private bool showBusyScreenNoProcessIndicator;
    private bool quickImageCaptured;
    private bool forceNavigateToLoginPage;
    public event PropertyChangedEventHandler PropertyChanged;

    public bool RefreshOpenDocumentList
    {
        get
        {
            return refreshOpenDocumentList;
        }
        set
        {
            refreshOpenDocumentList = value;
            // Only true raises the event, so setting true works as a trigger and resetting to
            // false afterwards updates the field without waking listeners.
            if (PropertyChanged != null && value)
                PropertyChanged(this, new PropertyChangedEventArgs("RefreshOpenDocumentList"));
        }
    }
    QuickImageDescription quickImageDescriptionIsCaptured;
    public QuickImageDescription QuickImageDescriptionIsCaptured
    {
        get
        {
            return quickImageDescriptionIsCaptured;
        }
        set
        {
            quickImageDescriptionIsCaptured = value;
            // Clearing to null is stored silently; only a non-null description notifies.
            if (PropertyChanged != null && value != null)
                PropertyChanged(this, new PropertyChangedEventArgs("QuickImageDescriptionIsCaptured"));
        }
    }
    int debugShowStatus;
    public int DebugShowStatus
    {
        get => debugShowStatus;

        set
        {
            debugShowStatus = value;
            // Raises on every assignment, whatever the value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DebugShowStatus"));
        }
    }

    public string AllocationAmountToBig
    {
        get
        {
            return allocationAmountToBig;
        }
        set
        {
            allocationAmountToBig = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("AllocationAmountToBig"));
        }
    }
    public bool QuickImageCaptured
    {
        get
        {
            return quickImageCaptured;
        }
        set
        {
            quickImageCaptured = value;
            // Same trigger pattern as RefreshOpenDocumentList: only true notifies.
            if (PropertyChanged != null && value)
                PropertyChanged(this, new PropertyChangedEventArgs("QuickImageCaptured"));
        }
    }




    int startPageTabPageNo;
    public int StartPageTabPageNo
    {
        get
        {
            return startPageTabPageNo;
        }
        set
        {
            startPageTabPageNo = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("StartPageTabPageNo"));
        }
    }

    public string AmountToLarge
    {
        get
        {
            return amountToLarge;
        }
        set
        {
            amountToLarge = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("AmountToLarge"));
        }
    }


    public string LogoutFromOnline
    {
        get
        {
            return logoutFromOnline;
        }
        set
        {
            logoutFromOnline = value;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("LogoutFromOnline"));
        }
    }

    public string NotSignedInSyncMetadata
    {
        get
        {
            return notSignedInSyncMetadata;
        }
        set
        {
            // An equal value is ignored, and a new value is stored but notifies only when
            // non-empty. Example: "" to "a" raises; "a" to "a" does nothing; "a" to "" stores
            // silently, so a later "a" raises again.
            if (value != notSignedInSyncMetadata)
            {
                notSignedInSyncMetadata = value;
                if (PropertyChanged != null && !string.IsNullOrEmpty(value))
                    PropertyChanged(this, new PropertyChangedEventArgs("NotSignedInSyncMetadata"));
            }
        }
    }

    public bool PoorInternetConnection
    {
        get
        {
            return poorInternetConnection;
        }
        set
        {
            poorInternetConnection = value;
            if (PropertyChanged != null && value)
                PropertyChanged(this, new PropertyChangedEventArgs("PoorInternetConnection"));
        }
    }
    /// <summary>
    /// Write-only with no backing field: setting true raises the event and setting false does
    /// nothing, so the event itself is the whole signal.
    /// </summary>
    public bool ForceOfflineConnectionState
    {
        set
        {
            if (PropertyChanged != null && value)
                PropertyChanged(this, new PropertyChangedEventArgs("ForceOfflineConnectionState"));
        }
    }
    public bool ForceNavigateToLoginPage
    {
        get
        {
            return forceNavigateToLoginPage;
        }
        set
        {
            forceNavigateToLoginPage = value;
            // Raises for both true and false.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ForceNavigateToLoginPage"));
        }
    }

    public bool ShowBusyScreen
    {
        get => showBusyScreen;
        set
        {
            showBusyScreen = value;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowBusyScreen"));
        }
    }
    public bool ShowBusyScreenNoProcessIndicator
    {
        get => showBusyScreenNoProcessIndicator;
        set
        {
            showBusyScreenNoProcessIndicator = value;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowBusyScreenNoProcessIndicator"));
        }
    }
    bool cameraDoneAfterQuickExpenseStart;
    public bool CameraDoneAfterQuickExpenseStart
    {
        get
        {
            return cameraDoneAfterQuickExpenseStart;
        }
        set
        {
            cameraDoneAfterQuickExpenseStart = value;
            // Only true notifies; false is stored quietly.
            if (cameraDoneAfterQuickExpenseStart)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraDoneAfterQuickExpenseStart"));
        }
    }
    public string NotPossibleToDownloadMetadata
    {
        get
        {
            return notPossibleToDownloadMetadata;
        }
        set
        {
            // changed is computed before the assignment so it compares against the old text.
            // Example: null to "x" raises; "x" to "x" stores but stays silent; "x" to null stores
            // silently. Both operands of & are bools, so it gives the same result as &&.
            bool changed = notPossibleToDownloadMetadata != value;
            notPossibleToDownloadMetadata = value;
            if (!string.IsNullOrEmpty(value) & changed)
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("NotPossibleToDownloadMetadata"));
        }
    }
    public string ConnectionNotAllowed
    {
        get
        {
            return connectionNotAllowed;
        }
        set
        {
            connectionNotAllowed = value;
            // Raises on every assignment, including null or repeated text.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("ConnectionNotAllowed"));
        }
    }

}
