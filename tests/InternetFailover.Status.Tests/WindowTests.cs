using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Status.Tests;

/// <summary>
/// The main window as Program starts it, under Xvfb and inside the field (the test command runs
/// these tests there): the live report, the update check and the hardware knowledge check.
/// </summary>
[Collection("window")]
public class WindowTests
{
    static readonly string Root = FindRoot();
    static readonly string State = Environment.GetEnvironmentVariable("FIELD_STATE") ?? "/run/ifo-field";
    static string StatusPath => Path.Combine(AppPaths.Root, "status.json");

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "InternetFailover.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>A status.json the service wrote in the field, stamped now.</summary>
    static void WriteServiceStatus()
    {
        var status = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "service-status.json"));
        Directory.CreateDirectory(AppPaths.Root);
        AtomicJsonFile.Write(StatusPath, Regex.Replace(status, "\"timestamp\":\"[^\"]+\"", "\"timestamp\":" + JsonSerializer.Serialize(DateTimeOffset.Now)));
    }

    [Fact]
    public void Window_shows_the_service_report_copies_it_and_says_when_the_monitor_stops() => Ui.Run(async () =>
    {
        await Task.Yield();
        WriteServiceStatus();
        using var form = new StatusForm(startHidden: true);
        Assert.Contains("Monitor reporting", form.StateText);
        Assert.Contains("Active path: Primary", form.ReportText);
        Assert.Contains("Router / gateway: 192.168.100.1 — responding", form.ReportText);
        Assert.Contains("Router / firewall: ARRIS gateway/router (moderate)", form.ReportText);
        Assert.Contains("Local gateway / firewall: ARRIS gateway/router (moderate evidence)", form.ReportText);
        Assert.Contains("Provider observed at public exit: Field Cable Co (AS64500) - moderate evidence", form.ReportText);
        Assert.Contains("Cable modem: ARRIS SURFboard S34 DOCSIS 3.1 Cable Modem (S34)", form.ReportText);
        form.CopyReport();
        Assert.Equal(form.ReportText, Clipboard.GetText());

        File.WriteAllText(StatusPath, "{\"timestamp\":\"2020-01-01T00:00:00Z\",\"primaryHealthy\":true,\"backupHealthy\":true,\"selectedPath\":\"Primary\"}");
        form.RefreshStatus();
        Assert.Equal("The monitor is not reporting", form.StateText);
        Assert.Contains("not reporting", form.ReportText);
    });

    [Fact]
    public void Update_check_offers_the_manual_installer_and_installs_it_only_with_approval() => Ui.Run(async () =>
    {
        using var form = new StatusForm(startHidden: true);
        var runs = Path.Combine(State, "installer-runs.log");
        var before = File.ReadAllLines(runs).Length;
        var asked = new List<string>();
        form.Confirm = (text, caption) => { asked.Add(caption); return caption == "Update available"; };
        await form.CheckForUpdatesAsync();
        Assert.Equal(["Update available", "Unsigned update"], asked);
        Assert.Contains("not approved", form.UpdateText);
        Assert.Equal(before, File.ReadAllLines(runs).Length);

        form.Confirm = (_, _) => true;
        await form.CheckForUpdatesAsync();
        Assert.Equal("Version 1.1.0 was downloaded, verified and started.", form.UpdateText);
        Assert.EndsWith("NorleZo-Setup-1.1.0.exe ", File.ReadAllLines(runs).Last());

        var signed = Path.Combine(State, "sites", "updates.example", "update", "windows.js");
        Directory.CreateDirectory(Path.GetDirectoryName(signed)!);
        File.WriteAllText(signed, "{\"version\":\"9.0.0\"}");
        try
        {
            await form.CheckForUpdatesAsync();
            Assert.StartsWith("The update could not be completed", form.UpdateText);
        }
        finally { File.Delete(signed); }
    });

    [Fact]
    public void Hardware_knowledge_check_is_requested_and_the_service_answers() => Ui.Run(async () =>
    {
        var data = Path.Combine(Path.GetTempPath(), "status-service-" + Guid.NewGuid().ToString("N"));
        var service = Path.Combine(data, "service");
        Directory.CreateDirectory(Path.Combine(data, "identity"));
        Directory.CreateDirectory(service);
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "001_InternetFailoverMonitor", "bin", "Debug", "net10.0")))
            File.Copy(file, Path.Combine(service, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(service, "failover.json"), JsonSerializer.Serialize(new { DryRun = true, MaxIterations = 30, ProbeIntervalSeconds = 2, DataDirectory = data, UploadTokenPath = Path.Combine(data, "identity", "upload.token") }));
        using var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(service, "InternetFailover.Monitor.dll")) { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        try
        {
            using var form = new StatusForm(startHidden: true);
            var requested = DateTimeOffset.UtcNow;
            await form.CheckKnowledgeAsync();
            var status = DefinitionUpdater.ReadStatus();
            Assert.True(status.LastCheckedUtc >= requested);
            Assert.Contains($"Hardware knowledge: {status.State}, version {status.Version}", form.KnowledgeText);
            Assert.Contains(status.Message, form.KnowledgeText);
            Assert.False(File.Exists(DefinitionUpdater.RequestPath));
        }
        finally { process.Kill(); }
    });
}
