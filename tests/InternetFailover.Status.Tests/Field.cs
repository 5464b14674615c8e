using System.Diagnostics;
using Xunit;

namespace InternetFailover.Status.Tests;

/// <summary>
/// Brings the field (stubs/field) up for the window's tests and takes it down afterwards when it was
/// not up before, as the Core tests' FieldFixture does. What these tests start goes through
/// stubs/field/run; the window itself calls the field's addresses from this process, so its tests
/// run only when the test run is inside the field (./test) and are skipped elsewhere.
/// </summary>
public sealed class FieldFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string State = Environment.GetEnvironmentVariable("FIELD_STATE") ?? "/run/ifo-field";
    public static readonly bool Inside = Shell("ip", "netns identify").Output.Trim() == "ifo-pc";
    readonly bool _started;

    public FieldFixture()
    {
        _started = !Shell("ip", "netns list").Output.Contains("ifo-pc");
        var up = Shell("bash", Path.Combine(Root, "stubs", "field", "up"));
        Assert.True(up.ExitCode == 0, "field did not come up: " + up.Output);
    }

    public void Dispose()
    {
        if (_started) Shell("bash", Path.Combine(Root, "stubs", "field", "down"));
    }

    /// <summary>Starts a command inside the field as this computer, in a process group of its own that Stop ends whole.</summary>
    public static Process Start(string command)
    {
        var process = Process.Start(new ProcessStartInfo("setsid", $"bash {Path.Combine(Root, "stubs", "field", "run")} {command}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static void Stop(Process process)
    {
        Shell("kill", $"-KILL -- -{process.Id}");
        process.WaitForExit(10_000);
    }

    /// <summary>Runs a command inside the field as this computer and waits for it.</summary>
    public static (int ExitCode, string Output) Run(string command) => Shell("bash", $"{Path.Combine(Root, "stubs", "field", "run")} {command}");

    public static (int ExitCode, string Output) Shell(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "InternetFailover.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>Every test class that touches the data root runs in this one collection, one test at a time.</summary>
[CollectionDefinition("window")]
public sealed class WindowCollection : ICollectionFixture<FieldFixture>;

/// <summary>A test whose window calls the field from this process: skipped outside the field.</summary>
public sealed class FieldFactAttribute : FactAttribute
{
    public FieldFactAttribute()
    {
        if (!FieldFixture.Inside) Skip = "reaches the field from the test process: run it through ./test";
    }
}
