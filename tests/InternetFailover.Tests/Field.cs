using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace InternetFailover.Tests;

/// <summary>
/// Brings the field (stubs/field) up for the tests that reach the code's fixed addresses, and takes
/// it down afterwards when it was not up before. Everything those tests run goes through
/// stubs/field/run, inside the field's namespaces.
/// </summary>
public sealed class FieldFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string State = Environment.GetEnvironmentVariable("FIELD_STATE") ?? "/run/ifo-field";
    readonly bool _started;

    public FieldFixture()
    {
        _started = !Shell("ip", "netns", "list").Output.Contains("ifo-pc");
        var up = Shell("bash", Path.Combine(Root, "stubs", "field", "up"));
        Assert.True(up.ExitCode == 0, "field did not come up: " + up.Output + up.Error);
    }

    public void Dispose()
    {
        Shell("bash", Path.Combine(Root, "stubs", "field", "primary"), "up");
        // A test that took the backup link down leaves it connected again, at its metric.
        Run("netsh.exe", "wlan", "connect", "name=field", "interface=Wi-Fi");
        if (_started) Shell("bash", Path.Combine(Root, "stubs", "field", "down"));
    }

    /// <summary>Runs a command inside the field as this computer.</summary>
    public static (int ExitCode, string Output, string Error) Run(params string[] command) => Shell(["bash", Path.Combine(Root, "stubs", "field", "run"), .. command]);

    public static void Primary(string state) => Assert.Equal(0, Shell("bash", Path.Combine(Root, "stubs", "field", "primary"), state).ExitCode);

    /// <summary>A copy of the service's build with its own failover.json, so a run can change settings.</summary>
    public static string ServiceCopy(object settings)
    {
        var directory = Directory.CreateTempSubdirectory("service-").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(directory, "failover.json"), JsonSerializer.Serialize(settings));
        return directory;
    }

    public static (int ExitCode, string Output, string Error) Shell(params string[] command)
    {
        var start = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in command.Skip(1)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "InternetFailover.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}

[CollectionDefinition("field")]
public sealed class FieldCollection : ICollectionFixture<FieldFixture>;
