/*
 * Exercises StatusForm end to end on the shared UI thread. Covers the service report shown and
 * copied, the state when status is stale, the manual update flow driven through the replaceable
 * Confirm callback, a hardware knowledge check answered by a Monitor process started in the field,
 * and single-instance behaviour between two Mono processes run as nobody. Data moves through
 * files: status.json under the data root, an installer run log under the field state and a pipe
 * file in /tmp. Private controls are read through AdsbTabTests.Field.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Status.Tests;

/// <summary>
/// The main window as Program starts it, under Xvfb and inside the field (the test command runs
/// these tests there): the live report, the update check, the hardware knowledge check and a
/// second launch.
/// </summary>
[Collection("window")]
public class WindowTests
{
    static string StatusPath => Path.Combine(AppPaths.Root, "status.json");
    static string Text(StatusForm form, string control) => AdsbTabTests.Field<Control>(form, control).Text;

    /// <summary>A status.json the service wrote in the field, stamped now.</summary>
    static void WriteServiceStatus()
    {
        // The status file sits next to the test binaries. Only its timestamp is replaced, by now
        // serialized as JSON, so the form treats the report as fresh.
        var status = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "service-status.json"));
        Directory.CreateDirectory(AppPaths.Root);
        AtomicJsonFile.Write(StatusPath, Regex.Replace(status, "\"timestamp\":\"[^\"]+\"", "\"timestamp\":" + JsonSerializer.Serialize(DateTimeOffset.Now)));
    }

    [FieldFact]
    public void Window_shows_the_service_report_copies_it_and_says_when_the_monitor_stops() => Ui.Run(async () =>
    {
        // Yields once so the rest of the body runs as a continuation on the UI thread's message
        // loop.
        await Task.Yield();
        WriteServiceStatus();
        // The form is never shown, yet its state and report text are checked straight after
        // construction.
        using var form = new StatusForm(startHidden: true);
        Assert.Contains("Monitor reporting", Text(form, "_state"));
        Assert.Contains("Active path: Primary", Text(form, "_report"));
        Assert.Contains("Router / gateway: 192.168.100.1 — responding", Text(form, "_report"));
        Assert.Contains("Router / firewall: ARRIS gateway/router (moderate)", Text(form, "_report"));
        Assert.Contains("Local gateway / firewall: ARRIS gateway/router (moderate evidence)", Text(form, "_report"));
        Assert.Contains("Provider observed at public exit: Field Cable Co (AS64500) - moderate evidence", Text(form, "_report"));
        Assert.Contains("Cable modem: ARRIS SURFboard S34 DOCSIS 3.1 Cable Modem (S34)", Text(form, "_report"));
        // The clipboard must then hold exactly the report text.
        form.CopyReport();
        Assert.Equal(Text(form, "_report"), Clipboard.GetText());

        // A status stamped in 2020 is old enough that the form must say the monitor is not
        // reporting.
        File.WriteAllText(StatusPath, "{\"timestamp\":\"2020-01-01T00:00:00Z\",\"primaryHealthy\":true,\"backupHealthy\":true,\"selectedPath\":\"Primary\"}");
        form.RefreshStatus();
        Assert.Equal("The monitor is not reporting", Text(form, "_state"));
        Assert.Contains("not reporting", Text(form, "_report"));
    });

    /// <summary>The installer's first line after the log's first <paramref name="before"/> lines, waited for with a bound.</summary>
    static async Task<string?> InstallerRun(string log, int before)
    {
        // Forty tries 250 ms apart wait up to about 10 s; null means no new installer line
        // appeared.
        for (var i = 0; i < 40; i++)
        {
            var lines = File.ReadAllLines(log);
            if (lines.Length > before) return lines[before];
            await Task.Delay(250);
        }
        return null;
    }

    [FieldFact]
    public void Update_check_offers_the_manual_installer_and_installs_it_only_with_approval() => Ui.Run(async () =>
    {
        var downloads = Path.Combine(Path.GetTempPath(), "NorleZo");
        // Records whether the download folder existed, so finally removes it only when this test
        // made it.
        var made = !Directory.Exists(downloads);
        using var form = new StatusForm(startHidden: true);
        var runs = Path.Combine(FieldFixture.State, "installer-runs.log");
        // Runs already in the log are skipped, and only the line after them counts.
        var before = File.ReadAllLines(runs).Length;
        var asked = new List<string>();
        var signed = Path.Combine(FieldFixture.State, "sites", "updates.example", "update", "windows.js");
        try
        {
            // Approves only the first prompt, so the unsigned-update prompt is declined and
            // nothing may be started.
            form.Confirm = (text, caption) => { asked.Add(caption); return caption == "Update available"; };
            await form.CheckForUpdatesAsync();
            Assert.Equal(["Update available", "Unsigned update"], asked);
            Assert.Contains("not approved", Text(form, "_updateState"));
            Assert.Null(await InstallerRun(runs, before));

            form.Confirm = (_, _) => true;
            await form.CheckForUpdatesAsync();
            Assert.Equal("Version 1.1.0 was downloaded, verified and started.", Text(form, "_updateState"));
            // The second space-separated field of the log line is the path of the started
            // installer.
            var started = (await InstallerRun(runs, before))?.Split(' ')[1];
            // The installer is downloaded into a folder named by 32 hex digits under the temp
            // download folder.
            Assert.Matches($"^{Regex.Escape(downloads)}/[0-9a-f]{{32}}/NorleZo-Setup-1\\.1\\.0\\.exe$", started);
            Assert.True(File.Exists(started));

            Directory.CreateDirectory(Path.GetDirectoryName(signed)!);
            // Adding this file, which holds only a version, makes the next check fail. It is
            // deleted in finally.
            File.WriteAllText(signed, "{\"version\":\"9.0.0\"}");
            await form.CheckForUpdatesAsync();
            Assert.StartsWith("The update could not be completed", Text(form, "_updateState"));
        }
        finally
        {
            File.Delete(signed);
            // The app run as a user later makes this folder itself.
            if (made && Directory.Exists(downloads)) Directory.Delete(downloads, true);
        }
    });

    [FieldFact]
    public void Hardware_knowledge_check_is_requested_and_the_service_answers() => Ui.Run(async () =>
    {
        // A unique data root per run keeps this service's identity and files apart from the shared
        // root.
        var data = Path.Combine(Path.GetTempPath(), "status-service-" + Guid.NewGuid().ToString("N"));
        var service = Path.Combine(data, "service");
        Directory.CreateDirectory(Path.Combine(data, "identity"));
        Directory.CreateDirectory(service);
        // Copies the Monitor's Debug build so the service runs with a failover.json of its own.
        foreach (var file in Directory.GetFiles(Path.Combine(FieldFixture.Root, "InternetFailover.Monitor", "bin", "Debug", "net10.0")))
            File.Copy(file, Path.Combine(service, Path.GetFileName(file)));
        // Dry run, bounded to 30 iterations two seconds apart, with its data and upload token
        // under the temporary root.
        File.WriteAllText(Path.Combine(service, "failover.json"), JsonSerializer.Serialize(new { DryRun = true, MaxIterations = 30, ProbeIntervalSeconds = 2, DataDirectory = data, UploadTokenPath = Path.Combine(data, "identity", "upload.token") }));
        // Started in a process group of its own, so Stop ends the service together with its
        // children.
        var process = FieldFixture.Start("dotnet " + Path.Combine(service, "InternetFailover.Monitor.dll"));
        try
        {
            using var form = new StatusForm(startHidden: true);
            var requested = DateTimeOffset.UtcNow;
            await form.CheckKnowledgeAsync();
            var status = DefinitionUpdater.ReadStatus();
            // A check time at or after the request shows that the service answered this request,
            // not an earlier one.
            Assert.True(status.LastCheckedUtc >= requested);
            Assert.Contains($"Hardware knowledge: {status.State}, version {status.Version}", Text(form, "_knowledgeState"));
            Assert.Contains(status.Message, Text(form, "_knowledgeState"));
            // The request file is gone once the service has taken it.
            Assert.False(File.Exists(DefinitionUpdater.RequestPath));
        }
        finally { FieldFixture.Stop(process); }
    });

    /// <summary>
    /// Program.Main as a second process, against a running window in a process of its own. Both run
    /// as an ordinary user (the app refuses SYSTEM, and Mono reports root so), with this display's
    /// cookie.
    /// </summary>
    [FieldFact]
    public void Second_launch_brings_the_running_window_forward_and_a_tray_launch_stays_silent()
    {
        var cookie = Path.GetTempFileName();
        // The display cookie is copied and made world-readable so the nobody user can open the
        // display.
        File.Copy(Environment.GetEnvironmentVariable("XAUTHORITY") ?? "/dev/null", cookie, true);
        FieldFixture.Shell("chmod", "644 " + cookie);
        var pipe = "/tmp/CoreFxPipe_InternetHealthIQ.Status.nobody";
        // Deleting the pipe file first keeps one left from an earlier run from satisfying the wait
        // below.
        File.Delete(pipe);
        var app = $"runuser -u nobody -- env DISPLAY={Environment.GetEnvironmentVariable("DISPLAY")} XAUTHORITY={cookie} mono {Path.Combine(AppContext.BaseDirectory, "InternetFailover.Status.exe")}";
        // Lists the ids of windows titled Internet Health IQ; passing --onlyvisible restricts the
        // search to windows on screen.
        string[] Windows(string visible = "") => FieldFixture.Shell("xdotool", $"search {visible} --name \"Internet Health IQ\"").Output.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
        // A running window started with --tray, and a second launch with the given arguments;
        // true when the running window is then on screen.
        bool SecondLaunchShows(string arguments, int seconds)
        {
            // Windows already present are excluded, so only the new process's window is tracked.
            var others = Windows();
            var first = FieldFixture.Start(app + " --tray");
            try
            {
                string[] window = [];
                // Waits up to 30 s for both the window and the pipe file to appear.
                for (var i = 0; i < 120 && (window.Length == 0 || !File.Exists(pipe)); i++, Thread.Sleep(250)) window = Windows().Except(others).ToArray();
                Assert.True(window.Length == 1 && File.Exists(pipe), "the first window did not start");
                // The second launch must exit with 0 whether or not it brings the window forward.
                Assert.Equal(0, FieldFixture.Run(app + arguments).ExitCode);
                for (var i = 0; i < seconds * 4 && !Windows("--onlyvisible").Contains(window[0]); i++) Thread.Sleep(250);
                return Windows("--onlyvisible").Contains(window[0]);
            }
            finally
            {
                FieldFixture.Stop(first);
                File.Delete(pipe);
            }
        }
        try
        {
            // Each on a window of its own: a launch it answered before would hide a first one lost.
            Assert.True(SecondLaunchShows("", 10));
            // A second launch with --tray must leave the first window hidden for the whole 3
            // seconds watched.
            Assert.False(SecondLaunchShows(" --tray", 3));
        }
        finally { File.Delete(cookie); }
    }
}
