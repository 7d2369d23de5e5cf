using Xunit;
using ZennoRa.Tests.Support;

namespace ZennoRa.Tests;

/// <summary>J1: log in with user name and password, from the app's start on the device.</summary>
public class LoginJobTests
{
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
}
