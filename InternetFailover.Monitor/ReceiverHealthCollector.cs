/*
 * Builds a one-shot health snapshot of local receivers. It counts decoder-like processes, reads
 * the receiver configuration JSON, probes each entry's SBS and Beast ports on loopback and
 * attaches a live metric from FeederDiagnostics. A receiver counts as live if that metric reports
 * "fresh" or either port delivered a byte. A missing file or a read or parse failure still returns
 * a snapshot, with the process count and an error string in place of receivers. Probes run one
 * after another, so each receiver can add about four seconds.
 */
using InternetFailover.Core;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Monitor;

internal static class ReceiverHealthCollector
{
    internal sealed record PortHealth(int Port, bool Listening, bool DataObserved, string? Error);
    internal sealed record ReceiverHealth(string ReceiverId, string Role, string Product, PortHealth? Sbs, PortHealth? Beast, PortHealth? Vdl2, FeederDiagnostics.LiveInfo LiveMetric);
    internal sealed record Snapshot(DateTimeOffset ObservedAtUtc, bool ConfigurationPresent, bool AnyReceiverLive, int DecoderProcesses, ReceiverHealth[] Receivers, string? Error);

    internal static async Task<Snapshot> CaptureAsync(CancellationToken token)
    {
        // Matching is a case-insensitive substring test, so a name containing any of the three
        // fragments is counted.
        var processes = Process.GetProcesses().Count(x => x.ProcessName.Contains("dump", StringComparison.OrdinalIgnoreCase) || x.ProcessName.Contains("readsb", StringComparison.OrdinalIgnoreCase) || x.ProcessName.Contains("vdl", StringComparison.OrdinalIgnoreCase));
        var path = Path.Combine(@"C:\ProgramData\WelmeRen", "receivers.json");
        if (!File.Exists(path)) return new(DateTimeOffset.UtcNow, false, false, processes, [], "receiver configuration is missing");
        try
        {
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path, token));
            var receivers = new List<ReceiverHealth>();
            // Only the first eight entries are read; later ones are ignored.
            foreach (var item in document.RootElement.GetProperty("receivers").EnumerateArray().Take(8))
            {
                var id = Text(item, "receiverId"); var role = Text(item, "role"); var product = Text(item, "product");
                // Absent or non-integer ports become 0, which Probe treats as unconfigured and
                // answers with null.
                var sbsPort = Number(item, "sbsPort");
                var beastPort = Number(item, "beastPort");
                var vdl2Port = Number(item, "vdl2Port");
                // Fields are cut to 64, 16 and 128 characters, so a 100-character id keeps its
                // first 64.
                receivers.Add(new ReceiverHealth(id[..Math.Min(id.Length,64)], role[..Math.Min(role.Length,16)], product[..Math.Min(product.Length,128)],
                    await Probe(sbsPort, token), await Probe(beastPort, token), null, FeederDiagnostics.Live(role, id, vdl2Port, DateTimeOffset.UtcNow, null)));
            }
            var live = receivers.Any(x => x.LiveMetric.State == "fresh" || new[] { x.Sbs, x.Beast }.Any(p => p?.DataObserved == true));
            return new(DateTimeOffset.UtcNow, true, live, processes, receivers.ToArray(), null);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // ConfigurationPresent stays true because the file existed; only the exception type
            // name is reported.
            return new(DateTimeOffset.UtcNow, true, false, processes, [], error.GetType().Name);
        }
    }
    /// <summary>
    /// One 2-second budget, linked to the caller's token, covers both the connect and the one-byte
    /// read.
    /// </summary>
    private static async Task<PortHealth?> Probe(int port, CancellationToken token)
    {
        if (port is < 1 or > 65535) return null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(2));
            using var client = new TcpClient(); await client.ConnectAsync("127.0.0.1", port, timeout.Token);
            // A read of 0 bytes means the peer closed cleanly, reported as connected without data.
            var buffer = new byte[1]; var read = await client.GetStream().ReadAsync(buffer, timeout.Token);
            return new(port, true, read > 0, read > 0 ? null : "connected without data");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new(port, true, false, "no data within 2 seconds"); }
        catch (SocketException error) { return new(port, false, false, $"socket-{(int)error.SocketErrorCode}"); }
        catch (IOException) { return new(port, true, false, "stream closed"); }
    }
    /// <summary>
    /// Returns an empty string when the property is absent or JSON null.
    /// </summary>
    private static string Text(JsonElement value, string name) => value.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    private static int Number(JsonElement value, string name) => value.TryGetProperty(name, out var v) && v.TryGetInt32(out var number) ? number : 0;
}
