/*
 * Pings each distinct configured target three times at once, each probe with a 2-second timeout.
 * Every outcome and its elapsed time goes into a rolling window kept per profile across calls, and
 * the method returns summaries of all windows created so far.
 */
using InternetFailover.Core;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace InternetFailover.Monitor;

/// <summary>Keeps a three-probe ICMP rolling window per operator-configured target.</summary>
internal sealed class IcmpQualityCollector
{
    private readonly Dictionary<string, QualityWindow> _windows = new(StringComparer.OrdinalIgnoreCase);

    public async Task<IReadOnlyDictionary<string, QualitySummary>> SampleAsync(
        IEnumerable<(string Profile, string Target)> targets, CancellationToken token)
    {
        // Targets are deduplicated by address, so when two profiles share a target only the first
        // profile is probed.
        await Task.WhenAll(targets
            .Where(x => !string.IsNullOrWhiteSpace(x.Target))
            .DistinctBy(x => x.Target)
            .ToArray()
            .SelectMany(target => Enumerable.Range(0, 3).Select(async _ =>
            {
                var clock = Stopwatch.StartNew();
                bool success = false;
                try
                {
                    using var ping = new Ping();
                    // A cancelled token is swallowed and recorded as a failed probe, so
                    // cancellation still adds samples.
                    token.ThrowIfCancellationRequested();
                    success = (await ping.SendPingAsync(target.Target, 2_000)).Status == IPStatus.Success;
                }
                catch (Exception exception) when (exception is PingException or OperationCanceledException) { }
                // Probes finish concurrently, so both the lookup-or-create and the add run under
                // the lock on the shared dictionary.
                lock (_windows)
                {
                    if (!_windows.TryGetValue(target.Profile, out var window))
                        _windows[target.Profile] = window = new QualityWindow(720);
                    window.Add(success, clock.Elapsed);
                }
            })));
        lock (_windows)
            return _windows.ToDictionary(x => x.Key, x => x.Value.Summarize(), StringComparer.OrdinalIgnoreCase);
    }
}
