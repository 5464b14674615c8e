/*
 * Tests the monitor's collectors and helpers against canned inputs. These cover the
 * endpoint-health command's JSON, DNS query encoding, parsing of a cable modem status page,
 * traceroute text and a feeder's sidecar file. An HTTP probe runs against a one-shot loopback
 * server, and command-line tools are replaced by shell scripts placed first on PATH. The tests
 * that start processes rely on a Unix shell, and the PATH change is undone before the test
 * returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using InternetFailover.Monitor;
using Xunit;

namespace InternetFailover.Tests;

public class MonitorTests
{
    [Fact]
    public void Endpoint_health_command_prints_the_snapshot()
    {
        // Expects a version 1 snapshot on standard output, with a filled OS caption and a Normal
        // assessment.
        var (exitCode, output, _) = Programs.Run("InternetFailover.Monitor", "--endpoint-health");
        Assert.Equal(0, exitCode);
        using var snapshot = JsonDocument.Parse(output);
        Assert.Equal(1, snapshot.RootElement.GetProperty("SchemaVersion").GetInt32());
        Assert.False(string.IsNullOrEmpty(snapshot.RootElement.GetProperty("Hardware").GetProperty("OsCaption").GetString()));
        Assert.Equal("Normal", snapshot.RootElement.GetProperty("Assessment").GetProperty("State").GetString());
    }

    [Fact]
    public void Dns_query_is_one_question_on_the_wire()
    {
        // DNS wire format: two-byte ID, flags 0x0100 when recursion is requested and zero
        // otherwise, one question and zero for the other three counts, length-prefixed labels, a
        // zero terminator, then two-byte type and class; the trailing dot in com. adds no empty
        // label.
        Assert.Equal(
            [0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'w', (byte)'w', (byte)'w', 6, (byte)'g', (byte)'o', (byte)'o', (byte)'g', (byte)'l', (byte)'e', 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1],
            DnsProtocolCollector.BuildQuery(0x1234, "www.google.com", 1, true));
        Assert.Equal([0, 7, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 2, 0, 1], DnsProtocolCollector.BuildQuery(7, "com.", 2, false));
    }

    [Fact]
    public void Docsis_page_gives_product_connection_and_first_locked_channel()
    {
        const string page = """
            <table><tr><td>Model Name:</td><td>S34</td></tr><tr><td>Firmware Version</td><td>AT01.01.010</td></tr>
            <tr><td>Internet Connection</td><td>Connected</td></tr></table>
            <table><tr><th>Channel ID</th><th>Lock Status</th><th>Frequency</th><th>Power</th><th>SNR/MER</th></tr>
            <tr><td>9</td><td>Not Locked</td><td>0 Hz</td><td>0.0 dBmV</td><td>0.0 dB</td></tr>
            <tr><td>5</td><td>Locked</td><td>597000000 Hz</td><td>-2.4 dBmV</td><td>41.2 dB</td></tr></table>
            """;
        // Channel 9 is Not Locked and skipped, so frequency, power and SNR come from channel 5,
        // read without their unit suffixes.
        var snapshot = ArrisDocsisCollector.Parse(page, 1);
        Assert.Equal(new ArrisDocsisCollector.Snapshot(true, "S34", "AT01.01.010", "Connected", 597000000, -2.4, 41.2, 1, null), snapshot);
        // A login page lacking the status tables yields a snapshot marked invalid.
        Assert.False(ArrisDocsisCollector.Parse("<html><title>Login</title></html>", 1).Valid);
    }

    /// <summary>Answers one HTTP request on loopback with the given status line, or never answers.</summary>
    static (Uri Uri, Task Served) Serve(string? status)
    {
        // Port 0 lets the operating system choose a free port, read back from LocalEndpoint for
        // the URI.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var served = Task.Run(async () =>
        {
            // One that never answers leaves the connection unaccepted: the probe may give up before
            // it is made, or reset it before it is read.
            if (status is null) await Task.Delay(3000);
            else
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The request is read once before replying; Content-Length 0 and Connection: close
                // let the client finish without waiting for a body.
                await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
            // Stopping the listener is what makes the last probe in the test below find its port
            // refusing connections.
            listener.Stop();
        });
        return (new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/generate_204"), served);
    }

    [Fact]
    public async Task Bound_probe_reports_status_timing_and_failures()
    {
        var (uri, served) = Serve("204 No Content");
        var ok = await BoundHttpProbe.RunAsync(IPAddress.Loopback, new("endpoint-1", uri), TimeSpan.FromSeconds(5), CancellationToken.None);
        await served;
        Assert.Equal(("endpoint-1", true, "HTTP 204"), (ok.Name, ok.Success, ok.Detail));
        // Time to first byte must be at least the connect time, so both are measured from one
        // start.
        Assert.True(ok.TcpConnectMs >= 0 && ok.TimeToFirstByteMs >= ok.TcpConnectMs && ok.TlsAndServerMs >= 0);

        (uri, served) = Serve("503 Service Unavailable");
        var failed = await BoundHttpProbe.RunAsync(IPAddress.Loopback, new("endpoint-1", uri), TimeSpan.FromSeconds(5), CancellationToken.None);
        await served;
        Assert.Equal((false, "HTTP 503"), (failed.Success, failed.Detail));

        (uri, served) = Serve(null);
        var slow = await BoundHttpProbe.RunAsync(IPAddress.Loopback, new("endpoint-1", uri), TimeSpan.FromMilliseconds(300), CancellationToken.None);
        Assert.Equal((false, "timeout"), (slow.Success, slow.Detail));
        await served;

        // The served task has stopped the listener, so this probe fails at connect and its detail
        // must not look like an HTTP status.
        var refused = await BoundHttpProbe.RunAsync(IPAddress.Loopback, new("endpoint-1", uri), TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.False(refused.Success);
        Assert.DoesNotContain("HTTP ", refused.Detail);
    }

    [Fact]
    public void Feeder_sidecar_is_live_only_when_fresh_active_and_owned()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "adsb-live-a1.json");
        var now = DateTimeOffset.UtcNow;
        FeederDiagnostics.LiveInfo Read(object sidecar, string role = "adsb", int port = 0)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(sidecar));
            // Writes the sidecar, then reads it back as of now for the given role, receiver ID and
            // port.
            return FeederDiagnostics.Live(role, "a1", port, now, path);
        }
        // An update one second ahead of now still counts as fresh; six seconds old is stale,
        // active false is inactive and a role mismatch is invalid.
        Assert.Equal(new FeederDiagnostics.LiveInfo("fresh", -1, 12.5), Read(new { role = "adsb", receiverId = "a1", active = true, updatedAt = now.AddSeconds(1), messagesPerSecond = 12.5 }));
        Assert.Equal("stale", Read(new { role = "adsb", receiverId = "a1", active = true, updatedAt = now.AddSeconds(-6), messagesPerSecond = 12.5 }).State);
        Assert.Equal("inactive", Read(new { role = "adsb", receiverId = "a1", active = false, updatedAt = now, messagesPerSecond = 1 }).State);
        Assert.Equal("invalid", Read(new { role = "uat", receiverId = "a1", active = true, updatedAt = now, messagesPerSecond = 1 }).State);
        // A vdl2 sidecar is matched on localPort, so a different port is invalid.
        Assert.Equal("fresh", Read(new { localPort = 5555, active = true, updatedAt = now, messagesPerSecond = 3.0 }, "vdl2", 5555).State);
        Assert.Equal("invalid", Read(new { localPort = 5556, active = true, updatedAt = now, messagesPerSecond = 3.0 }, "vdl2", 5555).State);
        // A receiver ID with path characters is unsupported, and a deleted file reads as missing.
        Assert.Equal("unsupported", FeederDiagnostics.Live("adsb", "../x", 0, now, path).State);
        File.Delete(path);
        Assert.Equal("missing", FeederDiagnostics.Live("adsb", "a1", 0, now, path).State);
    }

    [Fact]
    public void Tracert_output_gives_hops_best_times_and_silent_hops()
    {
        const string output = "\r\nTracing route to 1.1.1.1 over a maximum of 12 hops\r\n\r\n  1    <1 ms    <1 ms    <1 ms  192.168.100.1\r\n  2     *        *        *     Request timed out.\r\n  3    14 ms    12 ms     *     100.64.0.1\r\n\r\nTrace complete.\r\n";
        // Hop 1's <1 ms counts as 1, hop 2's asterisks give no address or time and mark it silent,
        // and hop 3's best of 14, 12 and * is 12; header and trailer lines yield no hops.
        Assert.Equal([new(1, "192.168.100.1", 1, true), new(2, null, null, false), new(3, "100.64.0.1", 12, true)], PathTraceCollector.ParseOutput(output, AddressFamily.InterNetwork));
        Assert.Equal("2606:4700:4700::1111", PathTraceCollector.ParseOutput("  4    20 ms    21 ms    19 ms  2606:4700:4700::1111", AddressFamily.InterNetworkV6).Single().Address);
    }

    [Fact]
    public async Task Command_that_fills_its_error_pipe_first_is_read_whole()
    {
        // 200 kB on stderr, more than its pipe holds, before anything on stdout.
        var command = typeof(FailoverWorker).GetMethod("RunHidden", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, ["sh", "-c \"head -c 200000 /dev/zero >&2; echo done\"", new CancellationTokenSource(20_000).Token, true]);
        // RunHidden is private and static, hence the reflection; the await completes only if
        // stderr is drained alongside stdout, and the 20-second token bounds a hang.
        await (Task)command!;
    }

    [Fact]
    public async Task Route_and_clock_tools_are_read_from_their_windows_layout()
    {
        var tools = Directory.CreateTempSubdirectory().FullName;
        void Tool(string name, string script)
        {
            // Each script is named like the Windows executable and made executable so the
            // collectors find it through PATH.
            File.WriteAllText(Path.Combine(tools, name), "#!/bin/sh\n" + script);
            File.SetUnixFileMode(Path.Combine(tools, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Tool("route.exe", "printf 'Active Routes:\\n          0.0.0.0          0.0.0.0      172.20.10.1     172.20.10.2     50\\n        127.0.0.0        255.0.0.0         On-link         127.0.0.1    331\\n          0.0.0.0          0.0.0.0    192.168.100.1   192.168.100.10     25\\n'\n");
        Tool("w32tm.exe", "printf 'Stratum: 1 (primary reference)\\nSource: Local CMOS Clock\\nLast Successful Sync Time: 1/1/2026 1:02:03 AM\\n'\n");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
        try
        {
            var route = await RouteAttributionCollector.ReadAsync("Nord", "", null!, _ => Task.FromResult("198.51.100.7"), CancellationToken.None);
            Assert.Equal([new("192.168.100.1", "192.168.100.10", 25), new("172.20.10.1", "172.20.10.2", 50)], route.DefaultRoutes);
            Assert.Equal(("DirectOrUnknown", "198.51.100.7"), (route.EffectivePath, route.PublicIpv4));
            var clock = await ClockStatusCollector.ReadAsync(CancellationToken.None);
            // A Local CMOS Clock source means not synchronized even though w32tm answered.
            Assert.Equal(new ClockStatusCollector.Result(false, "Local CMOS Clock", "1 (primary reference)", "1/1/2026 1:02:03 AM", null), clock);
            Tool("w32tm.exe", "echo 'The service has not been started.' >&2; exit 1\n");
            var failed = await ClockStatusCollector.ReadAsync(CancellationToken.None);
            // When w32tm exits with an error, its stderr text becomes the Error.
            Assert.Equal((false, "The service has not been started."), (failed.Synchronized, failed.Error));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
