/*
 * Reports completed internet outages within the last N days from event logs. Raw JSON lines are
 * gathered from the raw_json column of archived Parquet files and from current JSONL files. Each
 * line's timestamp and eventName are parsed, and events before the cutoff are dropped. The kept
 * events are sorted by time and each start is paired with the next end, while a start still
 * unmatched at the end is printed as a current outage.
 */
using System.Text.Json;
using Parquet;
using Parquet.Schema;
using InternetFailover.Core;

// The first argument is the day count, defaulting to 30 when it is missing or not an integer, and
// the second is the data root.
var days = args.Length > 0 && int.TryParse(args[0], out var parsed) ? parsed : 30;
var data = args.Length > 1 ? args[1] : AppPaths.Root;
var now = DateTimeOffset.Now;
var cutoff = now.AddDays(-days);
var lines = new List<string>();

foreach (var file in Directory.EnumerateFiles(Path.Combine(data, "logs", "archive"), "events-*.parquet").Order())
{
    await using var stream = File.OpenRead(file);
    await using var reader = await ParquetReader.CreateAsync(stream, leaveStreamOpen: true);
    var field = reader.Schema.DataFields.Single(x => x.Name == "raw_json");
    for (var i = 0; i < reader.RowGroupCount; i++)
    {
        using var group = reader.OpenRowGroupReader(i);
        // The checked cast throws if a row group holds more than int.MaxValue rows.
        var values = new string[checked((int)group.RowCount)];
        await group.ReadAsync(field, values);
        lines.AddRange(values);
    }
}
foreach (var file in Directory.EnumerateFiles(Path.Combine(data, "logs", "current"), "events-*.jsonl").Order()) lines.AddRange(File.ReadLines(file));
var events = new List<(DateTimeOffset Time, string Name)>();
foreach (var line in lines)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    // A leading byte-order mark is stripped before parsing; a malformed line, such as one cut short
    // by a crash mid-write, is skipped.
    JsonDocument doc;
    try { doc = JsonDocument.Parse(line.TrimStart('\uFEFF')); }
    catch (JsonException) { continue; }
    using var _ = doc;
    var root = doc.RootElement;
    // Because of the cutoff, an outage that started before it loses its start, so its end finds no
    // match and is not reported.
    if (!root.TryGetProperty("timestamp", out var ts) || !DateTimeOffset.TryParse(ts.GetString(), out var time) || time < cutoff) continue;
    events.Add((time, root.TryGetProperty("eventName", out var name) ? name.GetString() ?? "" : ""));
}
DateTimeOffset? start = null;
var outages = new List<(DateTimeOffset Start, DateTimeOffset End, double Seconds)>();
foreach (var item in events.OrderBy(x => x.Time))
{
    // A second start before any end replaces the first, so that outage is timed from the later
    // start, and an end with no pending start is ignored.
    if (item.Name == "primary-outage-start") start = item.Time;
    else if (item.Name == "primary-outage-end" && start is { } actual) { outages.Add((actual, item.Time, (item.Time - actual).TotalSeconds)); start = null; }
}
Console.WriteLine($"Internet outage report: last {days} days");
Console.WriteLine("Started                         Ended                           Seconds");
foreach (var o in outages) Console.WriteLine($"{o.Start:yyyy-MM-dd HH:mm:ss zzz}  {o.End:yyyy-MM-dd HH:mm:ss zzz}  {o.Seconds,7:F1}");
Console.WriteLine();
Console.WriteLine($"Completed outages: {outages.Count}");
Console.WriteLine($"Total downtime seconds: {outages.Sum(x => x.Seconds):F1}");
// The guard is needed because Max throws on an empty list.
Console.WriteLine($"Longest outage seconds: {(outages.Count == 0 ? 0 : outages.Max(x => x.Seconds)):F1}");
if (start is { } current) Console.WriteLine($"CURRENT OUTAGE STARTED: {current:yyyy-MM-dd HH:mm:ss zzz}");
