using System.Diagnostics;
using System.Reflection;

namespace ZennoRa.Tests.Support;

/// <summary>
/// Runs the app from its start on the device stand-in (stubs/Device), as a process of its own
/// with its own HOME, pointed at a server; the typed commands go in, the screen text comes out.
/// </summary>
public static class PhoneRun
{
    public const string User = "anna.berger@alpine-consult.example";
    public const string Password = "Alpine#2026";

    /// <summary>The commands that log the seed user in and choose the first company.</summary>
    public static readonly string[] LogIn =
    {
        $"type \"User name\" {User}", $"type Password {Password}", "tap \"Sign in\"", "tap \"Alpine Consulting GmbH\"",
        "answer Later", "answer No",
    };

    /// <summary>
    /// A comment line far longer than the pipe holds: writing it returns only once the phone has
    /// carried out every command before it, so a test that yields its commands lazily can change
    /// the server at that point (the back office acting while the app is open).
    /// </summary>
    public static readonly string Barrier = "#" + new string(' ', 1 << 20);

    /// <summary>Runs the commands on a fresh phone (or in the given home folder) and returns all it printed.</summary>
    public static string Run(string serverUrl, IEnumerable<string> commands, string home = null)
    {
        home ??= Directory.CreateTempSubdirectory("zennora-phone").FullName;
        var program = typeof(PhoneRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PhoneProgram").Value;
        var start = new ProcessStartInfo("dotnet", program)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.Environment["HOME"] = home;
        start.Environment["ZENNORA_SERVER_URL"] = serverUrl;
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            process.Kill(true);
            throw new TimeoutException("the phone did not finish: " + output.Result);
        }
        return output.Result + errors.Result;
    }

    /// <summary>The screen text after the last command with that text (e.g. the last "> show").</summary>
    public static string After(string output, string command)
    {
        var at = output.LastIndexOf("> " + command, StringComparison.Ordinal);
        return at < 0 ? "" : output[at..];
    }
}
