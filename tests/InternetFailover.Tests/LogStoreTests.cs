/*
 * Checks the monthly log store and the tools built on it, using throwaway data directories.
 * Maintenance folds finished months, including older daily and gzip files, into one archive per
 * month, then applies age retention and a size cap. The manifest records the active log's last
 * hash and size, and the outage report program reads archived and current lines together. Lines
 * come from an EvidenceChain so they match what the service writes.
 */
using System.IO.Compression;
using System.Text.Json;
using InternetFailover.Core;
using InternetFailover.Monitor;
using Xunit;

namespace InternetFailover.Tests;

public class LogStoreTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Now;
    // The store is maintained as of noon on the 1st, so last month's archive is inside the 30 days'
    // retention on any day; last month's events fall on its last day, inside the report's window.
    static readonly DateTimeOffset ThisMonth = new(Now.Year, Now.Month, 1, 12, 0, 0, Now.Offset);
    /// <summary>
    /// The last day of the previous month, used both for that month's file names and for its event
    /// times.
    /// </summary>
    static readonly DateTimeOffset LastMonth = ThisMonth.AddDays(-1);

    static string Current(string data, DateTimeOffset month) => Path.Combine(data, "logs", "current", $"events-{month:yyyy-MM}.jsonl");
    static string Archive(string data, DateTimeOffset month) => Path.Combine(data, "logs", "archive", $"events-{month:yyyy-MM}.parquet");

    /// <summary>Writes hash-chained lines the way the service's Log does.</summary>
    static string[] Write(EvidenceChain chain, string path, params (string Name, DateTimeOffset At)[] events)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each call continues the given chain, so lines written across several files still link to
        // one another.
        var lines = events.Select(e => chain.Create(e.Name, new { startedAt = e.At }, e.At, 0)).ToArray();
        File.AppendAllLines(path, lines);
        return lines;
    }

    [Fact]
    public void Log_store_compacts_finished_months_with_legacy_files_and_writes_the_manifest()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var store = new MonthlyLogStore(data, 256, 30);
        var chain = new EvidenceChain();
        Write(chain, Current(data, LastMonth), ("startup", LastMonth));
        Write(chain, Path.Combine(data, "logs", "current", $"failover-{LastMonth:yyyy-MM}-02.jsonl"), ("observation", LastMonth.AddDays(1)));
        // A legacy gzip archive whose single line starts with a byte-order mark; maintenance must
        // fold it in and remove it.
        using (var gzip = new GZipStream(File.Create(Path.Combine(data, "logs", "archive", $"failover-{LastMonth:yyyy-MM}-03.jsonl.gz")), CompressionLevel.Fastest))
        using (var writer = new StreamWriter(gzip)) writer.WriteLine("\uFEFF" + chain.Create("shutdown", new { }, LastMonth.AddDays(2), 0));
        var active = Write(chain, store.ActivePath(Now), ("startup", Now));

        // Maintaining as of the 1st moves last month's current file and both legacy files into
        // last month's parquet archive while the active file stays.
        store.Maintain(ThisMonth);

        Assert.False(File.Exists(Current(data, LastMonth)));
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "logs", "current"), "failover-*"));
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "logs", "archive"), "*.gz"));
        Assert.True(File.Exists(Archive(data, LastMonth)));
        Assert.True(File.Exists(store.ActivePath(Now)));

        EvidenceManifest.Write(data, store.ActivePath(Now), Now);
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "manifests", $"manifest-{Now:yyyy-MM}.json")));
        // The manifest must carry the hash of the active file's last line and that file's exact
        // byte length.
        Assert.Equal(JsonDocument.Parse(active[^1]).RootElement.GetProperty("hash").GetString(), manifest.RootElement.GetProperty("lastLogEventHash").GetString());
        Assert.Equal(new FileInfo(store.ActivePath(Now)).Length, manifest.RootElement.GetProperty("logBytes").GetInt64());
    }

    [Fact]
    public void Outage_report_prints_completed_totals_longest_and_open_outages()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var store = new MonthlyLogStore(data, 256, 30);
        var chain = new EvidenceChain();
        Write(chain, Current(data, LastMonth), ("primary-outage-start", LastMonth), ("primary-outage-end", LastMonth.AddSeconds(90)));
        // A line cut short by a crash mid-write.
        File.AppendAllText(Current(data, LastMonth), "{\"eventName\":\"observ\n");
        store.Maintain(ThisMonth);
        Assert.False(File.Exists(Current(data, LastMonth)));
        // This month adds a 30-second outage with an observation inside it, then a start with no
        // end one minute ago; with last month's 90 seconds this gives two completed outages, 120 s
        // in all, longest 90 s, and the open one printed, despite the cut-off line.
        Write(chain, store.ActivePath(Now), ("primary-outage-start", Now.AddMinutes(-10)), ("observation", Now.AddMinutes(-9)), ("primary-outage-end", Now.AddMinutes(-10).AddSeconds(30)), ("primary-outage-start", Now.AddMinutes(-1)));

        var (exitCode, output, _) = Programs.Run("InternetFailover.OutageReport", "60", data);

        Assert.Equal(0, exitCode);
        Assert.Contains("Completed outages: 2", output);
        Assert.Contains("Total downtime seconds: 120.0", output);
        Assert.Contains("Longest outage seconds: 90.0", output);
        Assert.Contains($"CURRENT OUTAGE STARTED: {Now.AddMinutes(-1):yyyy-MM-dd HH:mm:ss zzz}", output);
    }

    [Fact]
    public void Log_store_applies_retention_then_the_size_cap()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // A size cap of 1 instead of 256, small enough for the byte arrays below to exceed it.
        var store = new MonthlyLogStore(data, 1, 30);
        var expired = Archive(data, Now.AddMonths(-3));
        var recent = Archive(data, LastMonth);
        File.WriteAllBytes(expired, new byte[10]);
        File.WriteAllBytes(recent, new byte[300_000]);
        File.WriteAllBytes(store.ActivePath(Now), new byte[600_000]);

        // The three-month-old archive is outside the 30-day retention and goes; at 900,000 bytes
        // in total the recent archive survives the cap.
        store.Maintain(ThisMonth);
        Assert.False(File.Exists(expired));
        Assert.True(File.Exists(recent));

        // At 800,000 bytes the total becomes 1,100,000, and the cap removes the archive rather
        // than the current month's log.
        File.WriteAllBytes(store.ActivePath(Now), new byte[800_000]);
        store.Maintain(ThisMonth);
        Assert.False(File.Exists(recent));
        Assert.True(File.Exists(store.ActivePath(Now)));
    }
}
