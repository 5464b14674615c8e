/*
 * Traces the network path to a target by running Windows tracert.exe with a hop limit, a per-reply
 * wait and an address-family switch, then turns its text output into one Hop per numbered line.
 * TraceAsync does not throw: a non-zero exit, a cancellation or an exception comes back as a
 * Result with an Error string, and an exception also leaves the hop list empty.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace InternetFailover.Monitor;

/// <summary>
/// Runs native Tracert with bounded lifetime.
/// Draining standard output before waiting avoids a process/pipe deadlock.
/// </summary>
internal static partial class PathTraceCollector
{
    public static async Task<Result> TraceAsync(
        string target, int maximumHops, int timeoutMs, CancellationToken token,
        AddressFamily family = AddressFamily.InterNetwork)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // Any family other than IPv6 is traced as IPv4.
            var familySwitch = family == AddressFamily.InterNetworkV6 ? "-6" : "-4";
            var info = new ProcessStartInfo("tracert.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add(familySwitch);
            // -d turns off reverse name lookup, so hop lines carry numeric addresses for the
            // regexes to find.
            info.ArgumentList.Add("-d");
            info.ArgumentList.Add("-h");
            info.ArgumentList.Add(maximumHops.ToString());
            info.ArgumentList.Add("-w");
            // -w is the wait per reply in milliseconds, so the whole trace can last far longer
            // than timeoutMs.
            info.ArgumentList.Add(timeoutMs.ToString());
            info.ArgumentList.Add(target);
            using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start tracert.exe");
            // If the token is cancelled, the trace is ended and the method returns "timeout"
            // rather than throwing.
            using var kill = token.Register(() => process.Kill(true));
            // Stdout and stderr are read together, so neither pipe can fill and block the tool.
            var reading = process.StandardOutput.ReadToEndAsync(token);
            var error = await process.StandardError.ReadToEndAsync(token);
            var output = await reading;
            await process.WaitForExitAsync(token);
            var hops = ParseOutput(output, family);
            // Exit code 0 gives a null Error; otherwise it is the trimmed stderr text, or "exit N"
            // when stderr is blank. Hops are parsed in both cases.
            var reachable = process.ExitCode == 0;
            return new Result(target, Math.Round(clock.Elapsed.TotalMilliseconds, 1), hops,
                reachable ? null : string.IsNullOrWhiteSpace(error) ? $"exit {process.ExitCode}" : error.Trim());
        }
        catch (Exception exception)
        {
            // Any other exception, such as a failure to start the tool, becomes its type name and
            // message.
            return new Result(target, Math.Round(clock.Elapsed.TotalMilliseconds, 1),
                Array.Empty<Hop>(), exception is OperationCanceledException ? "timeout" : exception.GetType().Name + ": " + exception.Message);
        }
    }

    internal static IReadOnlyList<Hop> ParseOutput(string output, AddressFamily family)
    {
        var hops = new List<Hop>();
        foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Only lines that begin with a number are hop lines, and that number is the TTL.
            var match = TtlRegex().Match(line);
            if (!match.Success) continue;
            var ttl = int.Parse(match.Groups[1].Value);
            var addresses = family == AddressFamily.InterNetworkV6
                ? Ipv6Regex().Matches(line).Select(x => x.Value.Trim('[', ']')).ToArray()
                : Ipv4Regex().Matches(line).Select(x => x.Value).ToArray();
            var latencies = MillisecondRegex().Matches(line)
                .Select(x => double.Parse(x.Groups[1].Value))
                .ToArray();
            // The last address on the line is kept and BestMs is the smallest latency: 12, 9 and
            // 10 ms give 9. A line of asterisks has neither, so Address and BestMs are null and
            // Responded is false.
            hops.Add(new Hop(ttl, addresses.LastOrDefault(), latencies.Length == 0 ? null : latencies.Min(),
                addresses.Length > 0));
        }
        return hops;
    }

    internal sealed record Hop(int Ttl, string? Address, double? BestMs, bool Responded);
    internal sealed record Result(
        string Target,
        double ElapsedMs,
        IReadOnlyList<Hop> Hops,
        string? Error);

    /// <summary>
    /// The number must be followed by whitespace, so a line merely starting with digits inside a
    /// word does not count.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d+)\s+", RegexOptions.None)]
    private static partial Regex TtlRegex();
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex Ipv4Regex();
    // Matches compressed and full IPv6 forms; requires at least two colons to avoid times such as 03:20.
    [GeneratedRegex(@"(?<![0-9A-Fa-f:])\[?(?:[0-9A-Fa-f]{0,4}:){2,7}[0-9A-Fa-f]{0,4}\]?(?![0-9A-Fa-f:])")]
    private static partial Regex Ipv6Regex();
    /// <summary>
    /// The &lt; sits outside the captured group, so a "&lt;1 ms" reading is taken as 1.
    /// </summary>
    [GeneratedRegex(@"<?(\d+)\s*ms", RegexOptions.IgnoreCase)]
    private static partial Regex MillisecondRegex();
}
