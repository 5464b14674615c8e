/*
 * Keeps a rolling window of probe outcomes and latencies and turns it into loss, latency
 * percentile, jitter and loss-burst figures. Add appends a sample and trims the oldest. Summarize
 * works on a snapshot array of the queue and leaves the window unchanged.
 */
namespace InternetFailover.Core;

public sealed record QualitySummary(
    int Samples,
    int Successes,
    double LossPercent,
    double? MedianMs,
    double? P95Ms,
    double? P99Ms,
    double? JitterMs,
    int CurrentLossBurst,
    int MaximumLossBurst);

public sealed class QualityWindow
{
    private readonly int _capacity;
    private readonly Queue<(bool Success, double Milliseconds)> _samples = [];

    public QualityWindow(int capacity = 720)
    {
        // Capacities below 2 are rejected.
        if (capacity < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public void Add(bool success, TimeSpan elapsed)
    {
        _samples.Enqueue((success, elapsed.TotalMilliseconds));
        // The oldest samples are dropped so the count never exceeds capacity, which defaults to
        // 720.
        while (_samples.Count > _capacity)
        {
            _samples.Dequeue();
        }
    }

    public QualitySummary Summarize()
    {
        var items = _samples.ToArray();
        var successful = items.Where(x => x.Success).Select(x => x.Milliseconds).Order().ToArray();
        var current = 0;
        var maximum = 0;

        foreach (var item in items)
        {
            // The maximum burst is the longest run of consecutive failures anywhere in the window.
            current = item.Success ? 0 : current + 1;
            maximum = Math.Max(maximum, current);
        }

        current = 0;
        // The current burst counts only failures after the newest success; for S,F,F,S,F it is 1
        // while the maximum is 2.
        for (var index = items.Length - 1; index >= 0 && !items[index].Success; index--)
        {
            current++;
        }

        // Jitter is the mean gap between consecutive successful latencies, in the order they were
        // measured.
        var measured = items.Where(x => x.Success).Select(x => x.Milliseconds).ToArray();
        // Fewer than two successes gives null jitter; otherwise the mean is rounded to one
        // decimal.
        double? jitter = measured.Length < 2
            ? null
            : Math.Round(measured.Zip(measured.Skip(1), (a, b) => Math.Abs(b - a)).Average(), 1);

        return new QualitySummary(
            items.Length,
            successful.Length,
            items.Length == 0 ? 0 : Math.Round(100d * (items.Length - successful.Length) / items.Length, 2),
            Percentile(successful, 0.50),
            Percentile(successful, 0.95),
            Percentile(successful, 0.99),
            jitter,
            current,
            maximum);
    }

    private static double? Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0)
        {
            return null;
        }
        // Interpolates between the two nearest ranks of the ascending array; with 5 values, p95
        // gives rank 3.8, so the result is sorted[3] + 0.8 × (sorted[4] − sorted[3]).
        var rank = (sorted.Length - 1) * percentile;
        var lower = (int)Math.Floor(rank);
        var upper = (int)Math.Ceiling(rank);
        return Math.Round(sorted[lower] + (sorted[upper] - sorted[lower]) * (rank - lower), 1);
    }
}
