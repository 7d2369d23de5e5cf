// Stands in for Plugin.Fingerprint (CrossFingerprint, the biometric sensor). The sensor answers as
// the device is set (FingerprintSensor.IsAvailable and FingerprintSensor.Authenticates), a moment
// after its prompt opens, when the finger laid on it has been read.
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        private static Func<object> activityResolver;

        /// <summary>The device's fingerprint sensor.</summary>
        public static IFingerprint Current { get; set; } = new FingerprintSensor();

        /// <summary>Tells the plugin how to reach the current activity (kept; the sensor needs none).</summary>
        public static void SetCurrentActivityResolver(Func<object> resolver)
        {
            activityResolver = resolver;
        }
    }

    /// <summary>The device's sensor: answers as it is set.</summary>
    public class FingerprintSensor : IFingerprint
    {
        /// <summary>Whether the device has a usable sensor with an enrolled finger (default true).</summary>
        public static bool IsAvailable { get; set; } = true;

        /// <summary>Whether the finger laid on the sensor is accepted (default false until set).</summary>
        public static bool Authenticates { get; set; }

        /// <summary>The last dialog asked for (title and reason), for the device to show.</summary>
        public static AuthenticationRequestConfiguration LastRequest { get; private set; }

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LastRequest = authRequestConfig;
            var status = !IsAvailable ? FingerprintAuthenticationResultStatus.NotAvailable
                : Authenticates ? FingerprintAuthenticationResultStatus.Succeeded
                : FingerprintAuthenticationResultStatus.Failed;
            // The finger laid on the sensor as the prompt opens is read a second later; no sensor answers at once.
            if (IsAvailable)
                await Task.Delay(1000, cancellationToken);
            return new FingerprintAuthenticationResult { Status = status };
        }
    }
}
