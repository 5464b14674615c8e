/*
 * Covers pure decision logic from the core library, with every input built in memory and time
 * passed as elapsed spans. It checks failover switching and hold-down, quality-window statistics,
 * fault-domain blame and monitoring adapter selection. It also checks the receiver driver plan and
 * the stable discovery jitter.
 */
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

public class PolicyTests
{
    static TimeSpan S(int seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void Policy_switches_only_on_a_full_window_with_a_healthy_backup()
    {
        var policy = new FailoverPolicy(new PolicyOptions(5, 3, 2, S(10)));
        // Four failures with a healthy backup change nothing; the fifth, below, switches.
        for (int i = 0; i < 4; i++) Assert.False(policy.Observe(false, true, S(i)).Changed);
        var unavailable = new FailoverPolicy(new PolicyOptions(5, 3, 2, S(10)));
        // With the backup unhealthy, each failure reports backup unavailable instead of switching.
        for (int i = 0; i < 5; i++) Assert.Equal("backup unavailable", unavailable.Observe(false, false, S(i)).Reason);
        var decision = policy.Observe(false, true, S(4));
        Assert.True(decision.Changed);
        Assert.Equal(ActivePath.Backup, decision.SelectedPath);
    }

    [Fact]
    public void Policy_holds_down_then_returns_after_consecutive_successes()
    {
        var policy = new FailoverPolicy(new PolicyOptions(1, 1, 2, S(10)));
        // A window of one switches at 0 s, and the 10-second hold-down keeps a success at 1 s from
        // returning.
        Assert.True(policy.Observe(false, true, S(0)).Changed);
        Assert.Equal("hold-down active", policy.Observe(true, true, S(1)).Reason);
        // After hold-down, the failure at 11 s does not return; the successes at 12 s and 13 s are
        // two in a row and the second brings the primary back.
        Assert.False(policy.Observe(false, true, S(11)).Changed);
        Assert.False(policy.Observe(true, true, S(12)).Changed);
        var back = policy.Observe(true, true, S(13));
        Assert.True(back.Changed);
        Assert.Equal(ActivePath.Primary, policy.SelectedPath);
        Assert.Throws<ArgumentOutOfRangeException>(() => new FailoverPolicy(new PolicyOptions(2, 3)));
    }

    [Fact]
    public void Quality_window_summarizes_loss_percentiles_jitter_and_bursts()
    {
        var window = new QualityWindow(9);
        // This 9-second sample is the first of ten added to a window of nine, so it is evicted
        // before summarizing.
        window.Add(true, S(9));
        foreach (var success in new[] { false, false, false }) window.Add(success, TimeSpan.Zero);
        foreach (var ms in new[] { 50, 10, 40, 20, 30 }) window.Add(true, TimeSpan.FromMilliseconds(ms));
        window.Add(false, TimeSpan.Zero);
        var summary = window.Summarize();
        // Four failures in nine samples give 44.44% loss; latencies sorted 10 to 50 give median
        // 30, p95 = 40 + 0.8 × 10 = 48 and p99 = 49.6 by interpolation; jitter 25 is the mean of
        // 40, 30, 20 and 10, the gaps between consecutive latencies.
        Assert.Equal(new QualitySummary(9, 5, 44.44, 30, 48, 49.6, 25, 1, 3), summary);
        Assert.Throws<ArgumentOutOfRangeException>(() => new QualityWindow(1));
        // An empty window reports null latency figures rather than zeros.
        Assert.Equal(new QualitySummary(0, 0, 0, null, null, null, null, 0, 0), new QualityWindow().Summarize());
    }

    [Theory]
    [InlineData(true, true, true, true, true, "", FaultDomain.NoFault, "high")]
    [InlineData(false, true, true, false, true, "", FaultDomain.LocalLink, "high")]
    [InlineData(true, false, true, false, true, "", FaultDomain.LocalGateway, "high")]
    [InlineData(true, true, false, false, true, "", FaultDomain.ModemAccess, "medium")]
    [InlineData(true, true, true, true, false, "Not Synchronized", FaultDomain.DocsisRfOrAccess, "high")]
    [InlineData(true, true, true, true, false, "connected", FaultDomain.Dns, "high")]
    [InlineData(true, true, true, false, true, "", FaultDomain.IspUpstream, "medium")]
    [InlineData(true, true, true, false, false, "", FaultDomain.IspUpstream, "high")]
    public void Fault_classifier_blames_the_first_layer_that_fails(bool link, bool gateway, bool modem, bool https, bool dns, string modemState, FaultDomain domain, string confidence)
    {
        // Link, gateway and modem failures name their layer; with HTTPS up and DNS down the modem
        // state separates DOCSIS from DNS; HTTPS down gives IspUpstream, high only when DNS also
        // fails.
        var assessment = FaultClassifier.Assess(new FaultEvidence(link, gateway, modem, https, dns, modemState));
        Assert.Equal(domain, assessment.Domain);
        Assert.Equal(confidence, assessment.Confidence);
    }

    [Fact]
    public void Adapter_selection_prefers_physical_and_never_repeats_a_name()
    {
        var adapters = new[] { new MonitoringAdapter("VPN", true, false), new MonitoringAdapter("Wi-Fi", true, true), new MonitoringAdapter("Ethernet", true, true), new MonitoringAdapter("Down", false, true) };
        // A virtual adapter gives way to a physical one, an empty list keeps the given names, and
        // with only Wi-Fi present it becomes primary while the backup takes the other name.
        Assert.Equal(("Ethernet", "Wi-Fi"), MonitoringAdapterSelection.Select("Ethernet", "Wi-Fi", adapters));
        Assert.Equal(("Wi-Fi", "Ethernet"), MonitoringAdapterSelection.Select("VPN", "Ethernet", adapters.Where(a => a.Name != "Ethernet").Append(new("Ethernet", true, false))));
        Assert.Equal(("Ethernet", "Wi-Fi"), MonitoringAdapterSelection.Select("Ethernet", "Wi-Fi", []));
        Assert.Equal(("Wi-Fi", "Ethernet"), MonitoringAdapterSelection.Select("Ethernet", "Wi-Fi", [new("Wi-Fi", true, true)]));
    }

    [Fact]
    public void Receiver_driver_plan_targets_each_unbound_receiver_once()
    {
        var devices = new[]
        {
            new ReceiverUsbDevice(@"USB\VID_0BDA&PID_2838\SERIAL", "usbccgp", 0),
            new ReceiverUsbDevice(@"USB\VID_0BDA&PID_2838&MI_00\7&1", "", 28),
            new ReceiverUsbDevice(@"USB\VID_0BDA&PID_2832\OTHER", "", 28),
            new ReceiverUsbDevice(@"USB\VID_1234&PID_2832\X", "", 28),
        };
        // The two 2838 entries form one target whose first flag is set, giving --iid 0, and the
        // device under another vendor ID is left out.
        var plan = ReceiverDriverPolicy.Plan(devices);
        Assert.Equal([new ReceiverDriverTarget("2838", true, true), new ReceiverDriverTarget("2832", false, true)], plan);
        Assert.Equal(["--iid", "0"], ReceiverDriverPolicy.Arguments(plan[0], "d")[^2..]);
        Assert.DoesNotContain("--iid", ReceiverDriverPolicy.Arguments(plan[1], "d"));
        // The code 28 entries raise the warning; the bound device alone raises none.
        Assert.Contains("code 28", ReceiverDriverPolicy.ReadinessWarning(devices));
        Assert.Null(ReceiverDriverPolicy.ReadinessWarning([devices[0]]));
        Assert.False(ReceiverDriverPolicy.CanRepair(false, false));
    }

    [Fact]
    public void Discovery_jitter_is_stable_across_runs_bounded_and_spread()
    {
        // The first four bytes of SHA-256("site"), little-endian, modulo 601: the same on every run and machine.
        Assert.Equal(142, DiscoverySchedule.StableJitterSeconds("site", 600));
        // Across 200 site names the delay stays within 0 to 30 s and takes more than 20 distinct
        // values.
        var delays = Enumerable.Range(0, 200).Select(i => DiscoverySchedule.InitialDelaySeconds("site" + i, 600)).ToList();
        Assert.All(delays, delay => Assert.InRange(delay, 0, 30));
        Assert.True(delays.Distinct().Count() > 20);
        Assert.Equal(0, DiscoverySchedule.StableJitterSeconds("site", 0));
    }
}
