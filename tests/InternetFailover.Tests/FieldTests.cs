using System.Diagnostics;
using System.Text.Json;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

/// <summary>
/// One bounded run of the service as Program.cs hosts it, inside the field, driven by a script
/// that waits for its events and changes the field.
/// </summary>
public sealed class ServiceRun
{
    /// <summary>
    /// Each run gets its own data directory, so runs never share logs or status.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("service-data-").FullName;
    public readonly string Status;
    public readonly int ExitCode;

    /// <summary>
    /// "before" runs after the settings are copied and before the process starts. "during" runs
    /// while it is alive, and the constructor returns only after the process exits.
    /// </summary>
    public ServiceRun(Dictionary<string, object> settings, Action<ServiceRun> before, Action<ServiceRun> during)
    {
        Status = Path.Combine(Data, "status.json");
        Directory.CreateDirectory(Path.Combine(Data, "identity"));
        // Data and token paths point into this run's directory and override the shipped settings.
        settings["DataDirectory"] = Data;
        settings["UploadTokenPath"] = Path.Combine(Data, "identity", "upload.token");
        var service = FieldFixture.ServiceCopy(settings);
        before(this);
        // Started from the feeder's folder, where the field lays the feeder's Windows-path files.
        var start = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.Combine(FieldFixture.State, "feeder") };
        // bash runs the field's run stub, which is given the dotnet command line for the service.
        foreach (var argument in new[] { Path.Combine(FieldFixture.Root, "stubs", "field", "run"), "dotnet", Path.Combine(service, "InternetFailover.Monitor.dll") }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Both redirected pipes are drained and discarded so the service never blocks on a full
        // pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        during(this);
        // After three minutes the whole process tree is killed, so a hung service cannot stall the
        // suite.
        if (!process.WaitForExit(180_000)) process.Kill(true);
        ExitCode = process.ExitCode;
    }

    public IReadOnlyList<(string Name, JsonElement Data)> Events()
    {
        // No file yet gives an empty list. More than one events file throws.
        var path = Directory.GetFiles(Path.Combine(Data, "logs", "current"), "events-*.jsonl").SingleOrDefault();
        if (path is null) return [];
        // ReadWrite sharing lets the file be read while the service still has it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var text = new StreamReader(stream).ReadToEnd();
        // The service may be halfway through its last line.
        return text[..(text.LastIndexOf('\n') + 1)].Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).Select(e => (e.GetProperty("eventName").GetString()!, e.GetProperty("data"))).ToList();
    }

    public JsonElement Last(string name) => Events().Last(e => e.Name == name).Data;

    /// <summary>
    /// GetFiles throws on a missing directory, so the check waits for the log directory before
    /// reading events.
    /// </summary>
    public void WaitFor(string name, int? path = null) => WaitUntil(name, () => Directory.Exists(Path.Combine(Data, "logs", "current")) && Events().Any(e => e.Name == name && (path is null || e.Data.GetProperty("path").GetInt32() == path)));

    public static void WaitUntil(string what, Func<bool> condition)
    {
        // 240 polls of 500 ms make the two minutes in the message.
        for (var waited = 0; waited < 240; waited++)
        {
            if (condition()) return;
            Thread.Sleep(500);
        }
        throw new TimeoutException($"no {what} within two minutes");
    }
}

/// <summary>
/// Tests in one xUnit collection never run in parallel, so field tests do not change the shared
/// field under each other.
/// </summary>
[Collection("field")]
public class FieldTests
{
    /// <summary>
    /// These are filled in by the shared run's script and read by the tests; both stay null until
    /// the run has gone past each step.
    /// </summary>
    static JsonDocument? HealthyStatus, OutageStatus;

    /// <summary>The shipped settings with DryRun on: healthy, the primary down, then back.</summary>
    static readonly Lazy<ServiceRun> Run = new(() => new ServiceRun(new()
    {
        ["DryRun"] = true, ["MaxIterations"] = 25, ["ProbeIntervalSeconds"] = 2, ["TopologyDiscoveryJitterSeconds"] = 0,
        ["CapacityTestRunOnStartup"] = true, ["CapacityDownloadMegabytes"] = 1, ["CapacityUploadMegabytes"] = 1, ["RecoverySuccessesRequired"] = 2, ["HoldDownSeconds"] = 4
    }, _ => { }, run =>
    {
        // The healthy status is read only after the first capacity test and observation. The
        // primary then goes down until path 1 is requested, and comes back until path 0 is.
        run.WaitFor("capacity-test");
        run.WaitFor("observation");
        ServiceRun.WaitUntil("status.json", () => File.Exists(run.Status));
        HealthyStatus = new StatusSnapshotReader().Read(run.Status, DateTimeOffset.Now);
        FieldFixture.Primary("down");
        run.WaitFor("route-change-request", 1);
        OutageStatus = JsonDocument.Parse(File.ReadAllText(run.Status));
        FieldFixture.Primary("up");
        run.WaitFor("route-change-request", 0);
    }));

    [Fact]
    public void Discover_topology_prints_the_path_from_this_computer_to_the_internet()
    {
        // This runs the one-off command outside the shared run, against the same field.
        var (exitCode, output, _) = FieldFixture.Run("dotnet", Path.Combine(AppContext.BaseDirectory, "InternetFailover.Monitor.dll"), "--discover-topology");
        Assert.Equal(0, exitCode);
        using var result = JsonDocument.Parse(output);
        var nodes = result.RootElement.GetProperty("Snapshot").GetProperty("Nodes").EnumerateArray().ToDictionary(n => n.GetProperty("Role").GetString()!);
        // The roles must appear in this order, from the endpoint out to the destination.
        Assert.Equal(["Endpoint", "LanInterface", "RouterFirewall", "AccessEquipment", "IspNetwork", "InternetDestination"], nodes.Keys);
        Assert.Equal("Ethernet LAN", nodes["LanInterface"].GetProperty("DisplayName").GetString());
        Assert.True(nodes["RouterFirewall"].GetProperty("Healthy").GetBoolean());
        Assert.Equal(("Field Cable Co", "AS64500"), (nodes["IspNetwork"].GetProperty("DisplayName").GetString(), nodes["IspNetwork"].GetProperty("Model").GetString()));
    }

    [Fact]
    public void Service_reports_status_and_logs_an_outage_and_the_policy_decisions()
    {
        var run = Run.Value;
        Assert.Equal(0, run.ExitCode);
        var healthy = HealthyStatus!.RootElement;
        Assert.Equal((true, true, "Primary"), (healthy.GetProperty("primaryHealthy").GetBoolean(), healthy.GetProperty("backupHealthy").GetBoolean(), healthy.GetProperty("selectedPath").GetString()));
        var outage = OutageStatus!.RootElement;
        Assert.Equal((false, true, "Backup"), (outage.GetProperty("primaryHealthy").GetBoolean(), outage.GetProperty("backupHealthy").GetBoolean(), outage.GetProperty("selectedPath").GetString()));

        var events = run.Events();
        var names = events.Select(e => e.Name).ToList();
        // The outage start must come before the first route change, and a missing start (-1) also
        // fails.
        Assert.InRange(names.IndexOf("primary-outage-start"), 0, names.IndexOf("route-change-request") - 1);
        Assert.Contains(events, e => e.Name == "observation" && !e.Data.GetProperty("primary").GetProperty("Healthy").GetBoolean());
        var requests = events.Where(e => e.Name == "route-change-request").Select(e => e.Data).ToList();
        // Failover asks for path 1 with backup metric 10 and recovery asks for path 0 with 50;
        // DryRun marks both requests.
        Assert.Equal([(1, 10, true), (0, 50, true)], requests.Select(r => (r.GetProperty("path").GetInt32(), r.GetProperty("backupMetric").GetInt32(), r.GetProperty("dryRun").GetBoolean())));
        Assert.True(names.IndexOf("primary-outage-end") > names.IndexOf("primary-outage-start"));
        // MaxIterations of 25 is what ends the run, rather than the three-minute kill.
        Assert.Equal("iteration limit", run.Last("shutdown").GetProperty("reason").GetString());
    }

    [Fact]
    public void Service_collectors_log_their_results_from_the_field()
    {
        var run = Run.Value;
        Assert.True(run.Last("docsis-snapshot").GetProperty("Valid").GetBoolean());
        Assert.Equal("1.1.1.1", run.Last("path-trace").GetProperty("ipv4").GetProperty("Hops")[0].GetProperty("Address").GetString());
        Assert.Contains("Field Cable Co", run.Last("topology-snapshot").GetProperty("snapshot").GetRawText());
        var route = run.Last("route-attribution");
        Assert.Equal([25, 50], route.GetProperty("DefaultRoutes").EnumerateArray().Select(r => r.GetProperty("Metric").GetInt32()));
        // This reads the first attribution, not the last.
        Assert.Equal("192.168.100.10", run.Events().First(e => e.Name == "route-attribution").Data.GetProperty("PublicIpv4").GetString());
        var dns = run.Events().First(e => e.Name == "dns-protocol-summary").Data.GetProperty("probes").EnumerateArray().ToList();
        Assert.All(dns, probe => Assert.True(probe.GetProperty("Success").GetBoolean()));
        Assert.Contains(dns, probe => probe.GetProperty("Role").GetString() == "direct-root-authoritative");
        Assert.Equal(0, run.Events().First(e => e.Name == "icmp-quality-summary").Data.GetProperty("windows").GetProperty("cloudflare").GetProperty("LossPercent").GetDouble());
        Assert.True(run.Last("capacity-test").GetProperty("result").GetProperty("Valid").GetBoolean());
        Assert.True(run.Last("interface-counters").GetProperty("adapters").TryGetProperty("Wi-Fi", out _));
        Assert.Contains(run.Events(), e => e.Name == "transport-counters");
    }

    [Fact]
    public void Service_receiver_health_sees_the_receivers_live()
    {
        var health = Run.Value.Events().First(e => e.Name == "receiver-health").Data;
        Assert.True(health.GetProperty("ConfigurationPresent").GetBoolean() && health.GetProperty("AnyReceiverLive").GetBoolean());
        var receivers = health.GetProperty("Receivers").EnumerateArray().ToDictionary(r => r.GetProperty("Role").GetString()!);
        // The expected receiver roles are exactly these three, in this order.
        Assert.Equal(["adsb", "uat", "vdl2"], receivers.Keys);
        Assert.Equal("fresh", receivers["adsb"].GetProperty("LiveMetric").GetProperty("State").GetString());
        Assert.True(receivers["adsb"].GetProperty("Sbs").GetProperty("DataObserved").GetBoolean());
        Assert.True(receivers["adsb"].GetProperty("Beast").GetProperty("DataObserved").GetBoolean());
        Assert.Equal("fresh", receivers["vdl2"].GetProperty("LiveMetric").GetProperty("State").GetString());
    }
}
