// Stands in for Plugin.Fingerprint.Abstractions: IFingerprint, AuthenticationRequestConfiguration
// and the authentication result.
namespace Plugin.Fingerprint.Abstractions
{
    /// <summary>
    /// Only AuthenticateAsync is declared, while the plugin's interface also offers availability
    /// checks such as IsAvailableAsync.
    /// </summary>
    public interface IFingerprint
    {
        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
    }

    /// <summary>The dialog's title and the reason shown to the user.</summary>
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }

        public string Reason { get; }
    }

    public enum FingerprintAuthenticationResultStatus
    {
        Unknown,
        Succeeded,
        FallbackRequested,
        Failed,
        Canceled,
        TooManyAttempts,
        UnknownError,
        NotAvailable,
        Denied
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;

        public FingerprintAuthenticationResultStatus Status { get; set; }
    }
}
