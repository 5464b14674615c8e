/*
 * Drives one shared field run of the failover service, with DryRun off and uploads on, through a
 * primary outage and recovery. It then checks the route switches, restored interface metrics,
 * collector uploads, redacted diagnostics and definitions checks that run left behind. Run is
 * lazy, so whichever fact reads it first performs the setup and scenario, and the rest reuse the
 * same run and the static results it captured. The field collection keeps these facts from running
 * in parallel with other tests that share the fixture state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

[Collection("field")]
public class SwitchingTests
{
    /// <summary>
    /// Captured when the class is first touched, before the run, so a definitions check stamped at
    /// or after it belongs to this run.
    /// </summary>
    static readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    static readonly string Definitions = Path.Combine(FieldFixture.State, "sites", "updates.example", "definitions", "v1");
    /// <summary>
    /// Set only by the scenario callback; facts read them after Run.Value has completed.
    /// </summary>
    static DefinitionUpdateStatus? Automatic, Requested;
    static string Interfaces = "";

    /// <summary>
    /// DryRun off, uploads on: the backup link starts down, the primary goes down and comes back, a
    /// status-app report and a UI log wait to be sent, and the definitions manifest is badly signed.
    /// </summary>
    static readonly Lazy<ServiceRun> Run = new(() => new ServiceRun(new()
    {
        ["DryRun"] = false, ["MaxIterations"] = 40, ["ProbeIntervalSeconds"] = 2, ["RecoverySuccessesRequired"] = 2, ["HoldDownSeconds"] = 4,
        ["UploadEndpoint"] = "https://collector.example/v1/events", ["TopologyDiscoveryEnabled"] = false
    }, run =>
    {
        Assert.Equal(0, FieldFixture.Shell("ip", "-n", "ifo-pc", "link", "set", "Wi-Fi", "down").ExitCode);
        Directory.CreateDirectory(Definitions);
        var manifest = Encoding.UTF8.GetBytes("""{"schemaVersion":1,"version":99,"expiresUtc":"2099-01-01T00:00:00Z","packages":[]}""");
        File.WriteAllBytes(Path.Combine(Definitions, "manifest.json"), manifest);
        // A signature of bytes that no key made.
        File.WriteAllText(Path.Combine(Definitions, "manifest.json.sig"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(72)));
        // The report queued here is the diagnostic the redaction test expects to find with
        // component "updates".
        var queue = Directory.CreateDirectory(Path.Combine(run.Data, "queue", "diagnostics-pending")).FullName;
        File.WriteAllText(Path.Combine(queue, "20261213T000000000-report.json"), JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, @event = "update-check-failed", component = "updates", exception = "HttpRequestException", message = "refused", stack = "", version = "0.2.23" }));
        // This UI failure line is written twice and carries an e-mail address, an IP address and a
        // user path, which the upload must replace with placeholders and send only once.
        var failure = JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, eventName = "report-copy-failed", detail = new { message = @"mail user@example.com from 10.1.2.3 about C:\Users\me\report.txt" } });
        var ui = Directory.CreateDirectory(Path.Combine(run.Data, "diagnostics")).FullName;
        File.WriteAllLines(Path.Combine(ui, $"ui-{DateTime.UtcNow:yyyy-MM-dd}.jsonl"), [failure, failure, JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, eventName = "window-opened" })]);
    }, run =>
    {
        run.WaitFor("observation");
        FieldFixture.Primary("down");
        // Waits for the verified switch to path 1, then restores the primary and waits for the
        // switch back to path 0.
        run.WaitFor("route-change-verified", 1);
        FieldFixture.Primary("up");
        run.WaitFor("route-change-verified", 0);
        // The automatic definitions check must finish during this run before its status is
        // captured.
        ServiceRun.WaitUntil("definitions check", () => DefinitionUpdater.ReadStatus().LastCheckedUtc >= Started);
        Automatic = DefinitionUpdater.ReadStatus();
        // With the signature file gone, the requested check gets a 404 from the site instead of a
        // bad signature.
        File.Delete(Path.Combine(Definitions, "manifest.json.sig"));
        Requested = DefinitionUpdater.RequestCheckAsync(CancellationToken.None).GetAwaiter().GetResult();
        run.WaitFor("shutdown");
        // baseline-restored can follow shutdown in the event log, so it is awaited separately
        // before the interface table is read.
        ServiceRun.WaitUntil("baseline-restored", () => run.Events().Any(e => e.Name == "baseline-restored"));
        Interfaces = FieldFixture.Run("netsh.exe", "interface", "ipv4", "show", "interfaces").Output;
    }));

    static List<JsonElement> Received(ServiceRun run)
    {
        // Only collector lines carrying this run's device id count, so events from other devices
        // in the shared received file are ignored.
        var device = File.ReadAllText(Path.Combine(run.Data, "identity", "device-id.txt")).Trim();
        return File.ReadAllLines(Path.Combine(FieldFixture.State, "collector", "received.jsonl")).Select(line => JsonDocument.Parse(line).RootElement)
            .Where(e => e.GetProperty("deviceId").GetString() == device).ToList();
    }

    [Fact]
    public void Failover_switches_routes_verifies_them_and_restores_automatic_metrics()
    {
        var run = Run.Value;
        var events = run.Events();
        var first = events.First(e => e.Name == "observation").Data.GetProperty("backup");
        Assert.True(first.GetProperty("LinkUp").GetBoolean() && first.GetProperty("Healthy").GetBoolean());
        var verified = events.Where(e => e.Name == "route-change-verified").Select(e => e.Data).ToList();
        Assert.Equal([(1, 10, "172.20.10.2"), (0, 50, "192.168.100.10")], verified.Select(v => (v.GetProperty("path").GetInt32(), v.GetProperty("backupMetric").GetInt32(), v.GetProperty("wan").GetString())));
        Assert.DoesNotContain(events, e => e.Name is "route-change-pending" or "fatal" or "rollback-failed");
        // After shutdown the interface table must show Ethernet at metric 25 and Wi-Fi at 50, the
        // values this test takes as the restored automatic metrics.
        Assert.Matches(@"(?m)^\s*2\s+25\s+\d+\s+connected\s+Ethernet$", Interfaces);
        Assert.Matches(@"(?m)^\s*3\s+50\s+\d+\s+connected\s+Wi-Fi$", Interfaces);
    }

    [Fact]
    public void Uploads_reach_the_collector_after_registration()
    {
        var run = Run.Value;
        var codes = Received(run).Select(e => e.GetProperty("eventCode").GetString()).ToList();
        foreach (var code in new[] { "startup", "vantage-beacon", "primary-outage-start", "primary-outage-end", "route-change-verified" }) Assert.Contains(code, codes);
        // Observation events are not uploaded during this run, while each listed event must be.
        Assert.DoesNotContain("observation", codes);
        Assert.True(File.Exists(Path.Combine(run.Data, "identity", "registered.ok")));
    }

    [Fact]
    public void Status_app_reports_and_ui_failures_arrive_once_and_redacted()
    {
        var diagnostics = Received(Run.Value).Where(e => e.GetProperty("eventCode").GetString() == "client-diagnostic").Select(e => e.GetProperty("data")).ToList();
        // Two, not three: the duplicated UI failure is sent once and the window-opened line not at
        // all, beside the queued report.
        Assert.Equal(2, diagnostics.Count);
        Assert.Contains(diagnostics, d => d.TryGetProperty("component", out var component) && component.GetString() == "updates");
        var backfilled = Assert.Single(diagnostics, d => d.TryGetProperty("componentHash", out _));
        Assert.Equal("report-copy-failed", backfilled.GetProperty("eventName").GetString());
        var detail = backfilled.GetProperty("detailJson").GetString()!;
        Assert.StartsWith("""{"message":"mail [email] from [ip] about [path]""", detail);
        Assert.DoesNotContain("Users", detail);
    }

    [Fact]
    public void Definitions_checks_refuse_a_badly_signed_and_an_unsigned_manifest()
    {
        Assert.Equal(0, Run.Value.ExitCode);
        Assert.Equal(("error", "Definition signature verification failed."), (Automatic!.State, Automatic.Message));
        Assert.Equal("error", Requested!.State);
        Assert.Contains("404", Requested.Message);
        // The requested check ran later than the automatic one, and its request file is gone
        // afterwards.
        Assert.True(Requested.LastCheckedUtc > Automatic.LastCheckedUtc);
        Assert.False(File.Exists(DefinitionUpdater.RequestPath));
    }
}
