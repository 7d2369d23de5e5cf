// Stands in for MSAL's interactive sign-in (Microsoft.Identity.Client's AcquireTokenInteractive ...
// ExecuteAsync, which here throws "Only loopback redirect uri is supported": Microsoft's sign-in
// service and the app's registration are not to be had). The phone shows a "Microsoft sign-in"
// prompt; the user answers with the account name (an access token naming that account comes back,
// read by the server stand-in's loginSso as Microsoft's would be) or cancels (MSAL's cancel error).
using System.Reflection;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Identity.Client;

namespace ZennoRa.Phone;

public static class MicrosoftSignIn
{
    private static Phone phone;

    /// <summary>Patches the interactive request's execution only; the rest of MSAL runs as it is.</summary>
    public static void Install(Phone on)
    {
        phone = on;
        new Harmony("zennora.phone.msal").Patch(
            typeof(AcquireTokenInteractiveParameterBuilder).GetMethod("ExecuteInternalAsync", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: new HarmonyMethod(typeof(MicrosoftSignIn).GetMethod(nameof(ExecutePrefix), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    private static bool ExecutePrefix(ref Task<AuthenticationResult> __result)
    {
        __result = SignInAsync();
        return false;
    }

    private static async Task<AuthenticationResult> SignInAsync()
    {
        var dialog = new Dialog { Kind = "prompt", Title = "Microsoft sign-in", Message = "Account name", Buttons = { "Cancel" } };
        var name = await phone.ShowDialog(dialog, s => s == "Cancel" ? null : s.Trim());
        if (string.IsNullOrEmpty(name))
            throw new MsalClientException(MsalError.AuthenticationCanceledError, "User canceled authentication.");
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        static string Part(object value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // An unsigned JWT with the claims the expense back-end reads (preferred_username).
        var token = Part(new { alg = "none", typ = "JWT" }) + "." + Part(new { preferred_username = name, upn = name, exp = expires.ToUnixTimeSeconds() }) + ".";
        var account = new Account(name);
        return new AuthenticationResult(token, false, name, expires, expires, "common", account, null, ZennoRa.AADLogin.AADSettings.Scopes.Split(' '), Guid.NewGuid());
    }

    private sealed class Account : IAccount
    {
        public Account(string name) => Username = name;

        public string Username { get; }

        public string Environment => "login.microsoftonline.com";

        public AccountId HomeAccountId => new(Username, Username, "common");
    }
}
