// Stand-in for LANLAVIO.Biometrics (the fingerprint reader), written from the app's caller (PageLogIn).
// The reader is a device, so the finger's answer comes from the setting below.
// Setting: GEOX_BIOMETRICS "success" or "failed" (unset: the device has no biometrics).
using System;
using Xamarin.Forms;

namespace LANLAVIO.Biometrics
{
    public interface IBiometricsCallbacks
    {
        void AuthenticationSuccessful();

        void AuthenticationFailed(string reason);

        void AuthenticationError(string errorMsg);

        void AuthenticationHelp(string helpMsg);
    }

    public interface IBiometrics
    {
        /// <summary>
        /// The name of the device's biometry, or empty (with error and help set) when there is none.
        /// </summary>
        string CheckAuthenticationEligibility(out string error, out string help);

        /// <summary>
        /// False when the scan could not start; otherwise one callback answers later.
        /// </summary>
        bool StartAuthentication(IBiometricsCallbacks callbacks, string message);

        void CancelAuthentication();

        bool IsCancelled();
    }

    public static class CrossBiometrics
    {
        public static string WaitDialogTitle { get; set; } = "Fingerprint login";

        public static string WaitDialogMessage { get; set; } = "Touch the fingerprint sensor";

        public static string AuthFailedTitle { get; set; } = "Fingerprint not recognised";

        public static string AuthErrorTitle { get; set; } = "Fingerprint error";

        public static IBiometrics Current { get; } = new BiometricsImplementation();
    }

    internal class BiometricsImplementation : IBiometrics
    {
        private const string BIOMETRY_NAME = "Fingerprint";
        private volatile bool _cancelled;

        private static string Setting => Environment.GetEnvironmentVariable("GEOX_BIOMETRICS")?.Trim().ToLowerInvariant();

        public string CheckAuthenticationEligibility(out string error, out string help)
        {
            if (string.IsNullOrEmpty(Setting))
            {
                error = "No biometric hardware";
                help = "This device has no fingerprint reader.";
                return string.Empty;
            }

            error = null;
            help = null;
            return BIOMETRY_NAME;
        }

        public bool StartAuthentication(IBiometricsCallbacks callbacks, string message)
        {
            var setting = Setting;
            if (callbacks == null || string.IsNullOrEmpty(setting))
                return false;

            _cancelled = false;

            // The finger is read after the scan has started; a cancel before then drops the answer.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_cancelled)
                    return;

                if (setting == "success")
                    callbacks.AuthenticationSuccessful();
                else
                    callbacks.AuthenticationFailed("Fingerprint not recognised.");
            });
            return true;
        }

        public void CancelAuthentication()
        {
            _cancelled = true;
        }

        public bool IsCancelled() => _cancelled;
    }
}
