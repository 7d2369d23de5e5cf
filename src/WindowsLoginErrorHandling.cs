/*
 * Maps sign-in error messages to localized alert text and decides which errors call for another
 * silent sign-in. Both methods look for known error codes or phrases as substrings of the message
 * and test them in the listed order, so the first match decides. A null message is treated as
 * empty text.
 */
using ZennoRa.Resx;

namespace ZennoRa
{
    public static class WindowsLoginErrorHandling
    {
        /// <summary>
        /// Results of App.SilentSignIn: 0 success, 1 the token was not accepted (sign-in needs the
        /// user), 2 any other error.
        /// </summary>
        public enum LoginFunctionType
        {
            SilentLoginAccessTokenNotValid = 1,
            SilentLoginError = 2
        }

        /// <summary>
        /// Shows one alert on the given page and does nothing when parent is null. Most matches,
        /// and any message with no match, show NotPossibleToLogin_Err with the raw message
        /// inserted; only IDX10511, the user-cancel phrase and the Username/Password phrase get
        /// their own text.
        /// </summary>
        public static async Task ShowMicroSoftError(string systemErrorMsg, Microsoft.Maui.Controls.Page parent)
        {
            if (parent != null)
            {
                string msg = string.Empty;
                // Cases are checked top to bottom, so a message containing both COA10001 and
                // IDX10511 shows the generic text from the first case rather than the
                // connection-failed text.
                switch (systemErrorMsg ?? string.Empty)
                {
                    case var s when s.Contains("COA10001"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10002"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10003"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10004"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10005"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10006"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10007"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("COA10008"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS50020"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS50076"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS500113"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS50173"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS650057"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS700016"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS90002"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS90008"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("AADSTS90135"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("IDX10223"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("IDX10231"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("IDX20803"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("IDX10511"):
                        // The raw message is not inserted here; the resource text stands alone.
                        msg = DalrodexResources.LoginError_ConnectingToDalrodexOnlineFailed_Err;
                        break;
                    case var s when s.Contains("User canceled authentication"):
                        msg = DalrodexResources.LoginError_UserCancelMicrosoftLogin_Err;
                        break;
                    case var s when s.Contains("The user is not set for Office365 login"):
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                    case var s when s.Contains("The user is not set for Username/Password. Call /LoginSSO instead"):
                        msg = DalrodexResources.LoginError_UseMicrosoftLoginCredentials_Err;
                        break;
                    // A null message lands here, and string.Format inserts nothing for the null
                    // argument.
                    default:
                        msg = string.Format(DalrodexResources.NotPossibleToLogin_Err, systemErrorMsg);
                        break;
                }
                // The alert is awaited, so the returned task completes only after the user
                // dismisses it.
                await parent.DisplayAlert(DalrodexResources.ErrorMessageTitle, msg, DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Returns true when the message contains any of five codes (COA10001, COA10002,
        /// AADSTS50173, IDX10223 or IDX10511) and false otherwise, including for null. For example,
        /// a message containing AADSTS50076 gives false even though ShowMicroSoftError has a case
        /// for it.
        /// </summary>
        public static bool Error_RequireNewSilentLogin(string systemErrorMsg)
        {
            switch (systemErrorMsg ?? string.Empty)
            {
                case var s when s.Contains("COA10001"):
                    return true;
                case var s when s.Contains("COA10002"):
                    return true;
                case var s when s.Contains("AADSTS50173"):
                    return true;
                case var s when s.Contains("IDX10223"):
                    return true;
                case var s when s.Contains("IDX10511"):
                    return true;
            }
            return false;
        }
    }
}
