using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace InternetFailover.Monitor;

/// <summary>
/// Reads the cable modem's public (no-login) status page at 192.168.100.1: the product and
/// connection rows, and the first locked downstream channel. Nothing is ever sent to the modem
/// beyond a plain GET.
/// </summary>
internal static partial class ArrisDocsisCollector
{
    internal sealed record Snapshot(bool Valid, string? Model, string? Firmware, string? InternetConnection, long? DownstreamFrequencyHz, double? DownstreamPowerDbmv, double? DownstreamSnrDb, double ElapsedMs, string? Error);

    static readonly Uri StatusPage = new("http://192.168.100.1/cmconnectionstatus.html");
    const int MaximumPageBytes = 256 * 1024;

    /// <summary>A page that cannot be read or parsed gives Valid false, never an exception.</summary>
    public static async Task<Snapshot> ReadPublicStatusAsync(IPAddress sourceAddress, TimeSpan timeout, CancellationToken token)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(timeout);
            using var client = BoundHttpProbe.CreateClient(sourceAddress);
            using var response = await client.GetAsync(StatusPage, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token)) > 0 && body.Length < MaximumPageBytes) body.Write(buffer, 0, read);
            return Parse(System.Text.Encoding.UTF8.GetString(body.ToArray()), Math.Round(clock.Elapsed.TotalMilliseconds, 1));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException && !token.IsCancellationRequested)
        {
            return new(false, null, null, null, null, null, null, Math.Round(clock.Elapsed.TotalMilliseconds, 1), ex is OperationCanceledException ? "timeout" : ex.GetType().Name);
        }
    }

    /// <summary>
    /// Label cells ("Model Name", "Firmware Version", "Internet Connection") are followed by their
    /// value cell; the downstream channel is the first table row that says Locked and carries a
    /// frequency in Hz, a power in dBmV and an SNR in dB.
    /// </summary>
    internal static Snapshot Parse(string html, double elapsedMs)
    {
        var rows = RowRegex().Matches(html).Select(r => CellRegex().Matches(r.Value).Select(c => WebUtility.HtmlDecode(TagRegex().Replace(c.Groups[1].Value, "")).Trim()).ToArray()).ToArray();
        string? Value(string label) => rows.SelectMany(r => r.Zip(r.Skip(1))).Where(p => p.First.TrimEnd(':').Equals(label, StringComparison.OrdinalIgnoreCase)).Select(p => p.Second).FirstOrDefault(v => v.Length > 0);
        var model = Value("Model Name");
        var firmware = Value("Firmware Version");
        var connection = Value("Internet Connection");
        var channel = rows.FirstOrDefault(r => r.Any(c => c.Equals("Locked", StringComparison.OrdinalIgnoreCase)) && r.Any(c => c.EndsWith(" Hz")) && r.Any(c => c.EndsWith(" dBmV")));
        long? frequency = null; double? power = null, snr = null;
        if (channel is not null)
        {
            frequency = long.TryParse(channel.First(c => c.EndsWith(" Hz"))[..^3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hz) ? hz : null;
            power = Number(channel.First(c => c.EndsWith(" dBmV"))[..^5]);
            snr = channel.FirstOrDefault(c => c.EndsWith(" dB")) is { } db ? Number(db[..^3]) : null;
        }
        var valid = model is not null || connection is not null || (power is not null && snr is not null);
        return new(valid, model, firmware, connection, frequency, power, snr, elapsedMs, valid ? null : "status page not recognized");
    }

    static double? Number(string text) => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;

    [GeneratedRegex("<tr[^>]*>.*?</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 200)] private static partial Regex RowRegex();
    [GeneratedRegex("<t[dh][^>]*>(.*?)</t[dh]>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 200)] private static partial Regex CellRegex();
    [GeneratedRegex("<[^>]+>", RegexOptions.None, 200)] private static partial Regex TagRegex();
}
