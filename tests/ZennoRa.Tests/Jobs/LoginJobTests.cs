using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZennoRa.StubServer;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests;

/// <summary>Login and security, from the app's start on the device.</summary>
public class LoginJobTests
{
    private const string UserTag = "17AD8F65-4E24-4964-B17A-AEAAA4B660A7";

    /// <summary>The commands that open App security from the start page.</summary>
    private static readonly string[] OpenAppSecurity = { "tap burgermenuaction.png", "tap \"App security\"" };

    private static IEnumerable<string> Pin(string digits) => digits.Select(d => "tap " + d);

    /// <summary>The screen after each "show", in order.</summary>
    private static string[] Screens(string output) => output.Split("> show").Skip(1).ToArray();

    private static ServerState State(ServerStandIn server) => server.App.Services.GetRequiredService<ServerState>();

    [Fact]
    public async Task LoggingInShowsTheCompanyAndTheStartPage()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Append("show"));

        Assert.Contains("== LoginPage ==", output);
        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== StartPage ==", screen);
        Assert.Contains("Alpine Consulting GmbH", screen);
        Assert.Contains("Anna Berger", screen);
    }

    [Fact]
    public async Task AWrongPasswordShowsTheServersMessageAndStaysOnTheLoginPage()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, new[] { $"type \"User name\" {PhoneRun.User}", "type Password wrong", "tap \"Sign in\"", "show" });

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== LoginPage ==", screen);
        Assert.Contains("No user exists", output);
    }

    /// <summary>The Microsoft sign-in prompt answered with an account set up for it.</summary>
    [Fact]
    public async Task SigningInWithMicrosoftOpensTheStartPage()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, new[] { "tap \"Sign in with Microsoft\"", "answer lena.hofer@alpine-consult.example", "show" });

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== StartPage ==", screen);
        Assert.Contains("Lena Hofer", screen);
    }

    /// <summary>A password-only account is refused, and the refusal is said once.</summary>
    [Fact]
    public async Task AMicrosoftSignInOfAPasswordOnlyUserShowsTheRefusalOnce()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, new[] { "tap \"Sign in with Microsoft\"", "answer jonas.keller@alpine-consult.example", "show" });

        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== LoginPage ==", screen);
        Assert.Contains(">> alert: Error - It was not possible to sign in: The user is not set for Office365 login", screen);
    }

    /// <summary>The login reply: a refusal shows the server's message, several companies are offered to choose from.</summary>
    [Fact]
    public async Task TheLoginReplyGivesEachRefusalItsMessageAndOffersEveryCompany()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, new[]
        {
            "type \"User name\" otto.gruber@alpine-consult.example", "type Password Gruber-2026", "tap \"Sign in\"", "answer OK",
            "type \"User name\" max.neu@alpine-consult.example", "type Password NoCompany-1", "tap \"Sign in\"", "answer OK",
            $"type \"User name\" {PhoneRun.User}", $"type Password {PhoneRun.Password}", "tap \"Sign in\"", "show",
        });

        Assert.Contains("The user is not authorized for APP use", output);
        Assert.Contains("No companies are registered for this login", output);
        var screen = PhoneRun.After(output, "show");
        Assert.Contains("== CompanyListSelectionPage ==", screen);
        Assert.Contains("Alpine Consulting GmbH", screen);
        Assert.Contains("Harbourside Traders Pty Ltd", screen);
        Assert.Contains("Jonas Keller", screen);
    }

    /// <summary>Logging in registers the phone for pushes, logging out removes it.</summary>
    [Fact]
    public async Task LoggingOutRemovesThePushInstallationThatLoggingInRegistered()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        PhoneRun.Run(server.Url, PhoneRun.LogIn, home);
        Assert.Contains(UserTag, await server.Peek("/_stub/installations"));

        var output = PhoneRun.Run(server.Url, new[] { "answer Later", "answer No", "tap burgermenuaction.png", "tap \"Sign out\"", "show" }, home);

        Assert.Contains("== LoginPage ==", PhoneRun.After(output, "show"));
        Assert.Equal("[]", await server.Peek("/_stub/installations"));
    }

    /// <summary>The reset link on the login page.</summary>
    [Fact]
    public async Task RequestingANewPasswordMailsOneAndReturnsToTheLoginPage()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, new[]
        {
            "tap \"Reset password\"", $"type \"User name\" {PhoneRun.User}", "tap \"Request new password\"", "answer Yes", "answer OK", "wait 3", "show",
        });

        Assert.Contains("A new password has been sent to your email address", output);
        Assert.Contains("== LoginPage ==", PhoneRun.After(output, "show"));
        var mail = Assert.Single(State(server).Outbox);
        Assert.Equal(PhoneRun.User, mail.UserName);
        Assert.Equal(State(server).FindUser(PhoneRun.User, null).Password, mail.Password);
    }

    /// <summary>App security, Password.</summary>
    [Fact]
    public async Task ChangingThePasswordInAppSecurityChangesItOnTheServer()
    {
        await using var server = await ServerStandIn.StartAsync();

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(OpenAppSecurity).Concat(new[]
        {
            "tap Password", $"type \"Current password\" {PhoneRun.Password}", "type \"New password\" Summit2027",
            "type \"Repeat new password\" Summit2027", "tap Change", "answer OK", "type \"New password\" Summit#2027",
            "type \"Repeat new password\" Summit#2027", "tap Change", "answer OK", "show",
        }));

        // A password without a special character is refused with the rule that DataStructure.IsValidPassword applies.
        Assert.Contains("at least 6 characters long, without spaces, and contain an upper-case letter, a digit and a special character", output);
        Assert.Contains("Your password has been changed", output);
        Assert.Contains("== SecuritySettingsPage ==", PhoneRun.After(output, "show"));
        Assert.Equal("Summit#2027", State(server).FindUser(PhoneRun.User, null).Password);
    }

    /// <summary>
    /// A PIN set, changed (a mistyped repeat of the new PIN typed again), turned off and set
    /// again, with fingerprint unlock; a wrong PIN still counts after a restart; after a restart
    /// (the settings file read back) a refused finger leaves the PIN page and the PIN unlocks;
    /// after more than a minute away the PIN page's own prompt takes an accepted finger.
    /// </summary>
    [Fact]
    public async Task APinAndAFingerprintGuardTheApp()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var setup = Screens(PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(OpenAppSecurity)
            .Append("toggle \"PIN code\"").Concat(Pin("12341234"))
            .Append("tap \"Change PIN code\"").Concat(Pin("123456785679")).Append("answer OK").Concat(Pin("56785678"))
            .Append("toggle \"PIN code\"").Concat(Pin("5678")).Append("show")
            .Append("toggle \"PIN code\"").Concat(Pin("24682468"))
            .Concat(new[] { "fingerprint yes", "toggle \"Biometric unlock\"", "wait 2", "show" }), home));

        Assert.Contains("PIN code\n*<off>", setup[0]);
        Assert.Contains("PIN code\n*<on>", setup[1]);
        Assert.Contains("Biometric unlock\n*<on>", setup[1]);

        PhoneRun.Run(server.Url, Pin("1111"), home);
        var unlock = Screens(PhoneRun.Run(server.Url, new[] { "show", "tap biometric_unlock_darkblue.png", "wait 2", "show" }
            .Concat(Pin("2468")).Concat(new[] { "show", "fingerprint yes", "home 61", "wait 2", "show" }), home));

        Assert.Contains("== PinCodePage ==", unlock[0]);
        Assert.Contains("4 attempts left", unlock[0]);
        Assert.Contains("== PinCodePage ==", unlock[1]);
        Assert.Contains("== StartPage ==", unlock[2]);
        Assert.Contains("== StartPage ==", unlock[3]);
    }

    /// <summary>
    /// In a session that came through the login page: back within a minute, no
    /// PIN; after more than a minute away from an open document the PIN page, whose Back is refused
    /// with its text; too many wrong PINs end on the login page.
    /// </summary>
    [Fact]
    public async Task OnResumeThePinIsAskedAfterAMinuteAwayAndALockOutEndsOnTheLoginPage()
    {
        await using var server = await ServerStandIn.StartAsync();
        var home = Directory.CreateTempSubdirectory("zennora-phone").FullName;

        var output = PhoneRun.Run(server.Url, PhoneRun.LogIn.Concat(OpenAppSecurity).Append("toggle \"PIN code\"").Concat(Pin("12341234"))
            .Concat(new[] { "back", "back", "home 5", "show", "tap \"New expense\"", "home 61", "wait 2", "back", "show" })
            .Concat(Pin("99999999999999999999")).Concat(new[] { "answer OK", "wait 4", "show" }), home);

        var screens = Screens(output);
        Assert.Contains("== StartPage ==", screens[0]);
        Assert.Contains("[toast] Authentication is required to continue!", output);
        Assert.Contains("== PinCodePage ==", screens[1]);
        Assert.Contains("There are no more attempts left", output);
        Assert.Contains("== LoginPage ==", screens[2]);
        Assert.DoesNotContain("UserPinCode=\"1234\"", File.ReadAllText(Path.Combine(home, "Documents", "DalrodexRegEntries.xml")));
    }
}
