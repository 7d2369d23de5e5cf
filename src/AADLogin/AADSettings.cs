/*
 * Supplies the Azure AD sign-in constants: client ids, API scopes, the redirect URI, the authority
 * template and the tenant. The ApplicationId and Scopes properties pick the demo or the production
 * value at runtime.
 */
using System;
namespace ZennoRa.AADLogin
{
    public static class AADSettings
    {
        public const string ApplicationId_Dev = "YOUR_DEV_APPLICATION_ID";
        public const string ApplicationId_Demo = "YOUR_APPLICATION_ID";
        public const string ApplicationId_Prod = "YOUR_APPLICATION_ID";

        public const string Scopes_Dev = "api://YOUR_DEV_API_ID/loginsso";
        public const string Scopes_Demo = "api://YOUR_API_ID/loginsso";
        public const string Scopes_Prod = "api://YOUR_API_ID/loginsso";

        public const string RedirectURI = "msauth://com.example.expenses";
        /// <summary>
        /// Composite format template with a single slot at {0}, to be filled by string.Format.
        /// </summary>
        public const string AadInstance = "https://login.microsoftonline.com/{0}/v2.0";
        public const string Tenant = "common";

        /// <summary>
        /// Read on every access, so a change to DataStructure.DemoMode takes effect at once. True
        /// returns the Demo id and false returns the Prod id.
        /// </summary>
        public static string ApplicationId
        {
            get
            {
                return DataStructure.DemoMode ? ApplicationId_Demo : ApplicationId_Prod;
            }
        }

        /// <summary>
        /// Uses the same DemoMode switch as ApplicationId, so the client id and the scope always
        /// come from the same environment.
        /// </summary>
        public static string Scopes
        {
            get
            {
                return DataStructure.DemoMode ? Scopes_Demo : Scopes_Prod;
            }
        }
    }
}
