/*
 * Runs a program's .dll from the test output directory under the dotnet host and returns its exit
 * code and both captured output streams.
 */
using System.Diagnostics;

namespace InternetFailover.Tests;

/// <summary>Runs one of the project's programs, built beside the tests, as its own process.</summary>
static class Programs
{
    public static (int ExitCode, string Output, string Error) Run(string assembly, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Reading error in the background while output is read here keeps either full pipe from
        // stalling the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        return (process.ExitCode, output, error.Result);
    }
}
