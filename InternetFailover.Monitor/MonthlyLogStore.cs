/*
 * Keeps event logs as one JSON-lines file per month under logs/current and turns each finished
 * month into a Zstd-compressed Parquet file under logs/archive. Maintain is the only public step
 * that changes files. It first folds legacy daily files and gzip archives into the monthly
 * JSON-lines files, then compacts every month except the active one. After that it deletes
 * archives past the retention age, and finally deletes the oldest archives while the combined size
 * exceeds the cap. A compaction writes to a temporary file and promotes it, deleting its source,
 * only after the row count read back matches the rows written.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Parquet;
using Parquet.Schema;

namespace InternetFailover.Monitor;

internal sealed class MonthlyLogStore
{
    /// <summary>
    /// Rows buffered per Parquet row group: a month of 25,000 lines becomes groups of 10,000,
    /// 10,000 and 5,000.
    /// </summary>
    private const int RowGroupSize = 10_000;
    private readonly string _currentDir;
    private readonly string _archiveDir;
    /// <summary>
    /// The multiplication is done in long so a cap such as 2048 MB, which is 2,147,483,648 bytes,
    /// does not overflow int.
    /// </summary>
    private readonly long _capBytes;
    private readonly int _retentionDays;

    public MonthlyLogStore(string dataDirectory, int maxMegabytes, int retentionDays)
    {
        _currentDir = Path.Combine(dataDirectory, "logs", "current");
        _archiveDir = Path.Combine(dataDirectory, "logs", "archive");
        _capBytes = maxMegabytes * 1024L * 1024L;
        _retentionDays = retentionDays;
        // Both folders are created up front so the later GetFiles calls on them cannot fail for a
        // missing directory.
        Directory.CreateDirectory(_currentDir);
        Directory.CreateDirectory(_archiveDir);
    }

    /// <summary>
    /// The month comes from now in its own offset, and Maintain builds the same name to decide
    /// which file to leave uncompacted.
    /// </summary>
    public string ActivePath(DateTimeOffset now) =>
        Path.Combine(_currentDir, $"events-{now:yyyy-MM}.jsonl");

    public void Maintain(DateTimeOffset now)
    {
        // Migration runs first so legacy content lands in monthly files that the loop below
        // compacts in this same pass, unless it belongs to the active month.
        MigrateLegacyDailyFiles();
        var activeName = $"events-{now:yyyy-MM}.jsonl";
        // The active month's file is still being appended to, so it is skipped; the name match
        // ignores case.
        foreach (var source in new DirectoryInfo(_currentDir).GetFiles("events-*.jsonl")
                     .Where(x => !x.Name.Equals(activeName, StringComparison.OrdinalIgnoreCase)))
            CompactAndVerify(source);
        // TTL runs before the cap, so archives it removes no longer count toward the size total.
        EnforceTtl(now);
        EnforceCap();
    }

    private void MigrateLegacyDailyFiles()
    {
        // Daily files are grouped by the seven characters after the "failover-" prefix, which
        // become the month part of the monthly file name.
        foreach (var group in new DirectoryInfo(_currentDir).GetFiles("failover-*.jsonl")
                     .GroupBy(x => x.Name[9..16]))
        {
            var monthly = Path.Combine(_currentDir, $"events-{group.Key}.jsonl");
            // Within a month the daily files are appended in name order, and each is deleted only
            // after its lines have been copied.
            foreach (var daily in group.OrderBy(x => x.Name))
            {
                using (var reader = daily.OpenText()) AppendLines(monthly, reader);
                daily.Delete();
            }
        }
        // Legacy gzip archives are decompressed back into the current folder's monthly files, from
        // where they are compacted to Parquet later in this pass.
        foreach (var archive in new DirectoryInfo(_archiveDir).GetFiles("failover-*.jsonl.gz").OrderBy(x => x.Name))
        {
            var month = archive.Name[9..16];
            var monthly = Path.Combine(_currentDir, $"events-{month}.jsonl");
            using (var input = archive.OpenRead())
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
                AppendLines(monthly, reader);
            archive.Delete();
        }
    }

    /// <summary>
    /// Appends in UTF-8 without a byte-order mark, creating the file if needed, strips leading
    /// byte-order marks from each line and drops blank lines.
    /// </summary>
    private static void AppendLines(string destination, TextReader reader)
    {
        using var writer = new StreamWriter(destination, true, new UTF8Encoding(false));
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            line = line.TrimStart('\uFEFF');
            if (!string.IsNullOrWhiteSpace(line)) writer.WriteLine(line);
        }
    }

    private void CompactAndVerify(FileInfo source)
    {
        // Takes the seven characters after "events-" as the month, the same slice EnforceTtl
        // parses.
        var month = source.Name[7..14];
        var archive = Path.Combine(_archiveDir, $"events-{month}.parquet");
        var temp = archive + ".tmp";
        var expected = WriteParquetStreaming(temp, File.ReadLines(source.FullName)).GetAwaiter().GetResult();
        // On a mismatch the temporary file is removed and the JSON-lines source stays in place;
        // the exception also ends Maintain, so TTL and cap enforcement do not run in that pass.
        if (CountRows(temp).GetAwaiter().GetResult() != expected)
        {
            File.Delete(temp);
            throw new InvalidDataException("Parquet row-count verification failed");
        }
        // An existing archive for the same month is overwritten, and the source is deleted only
        // after the move succeeds.
        File.Move(temp, archive, true);
        source.Delete();
    }

    /// <summary>
    /// Returns the number of rows written, which counts every non-blank line, including ones that
    /// fail to parse.
    /// </summary>
    private static async Task<int> WriteParquetStreaming(string path, IEnumerable<string> lines)
    {
        var timestampField = new DataField<string>("timestamp");
        var nameField = new DataField<string>("event_name");
        var dataField = new DataField<string>("data_json");
        var rawField = new DataField<string>("raw_json");
        var schema = new ParquetSchema(timestampField, nameField, dataField, rawField);
        await using var stream = File.Create(path);
        var options = new ParquetOptions { CompressionMethod = CompressionMethod.Zstd };
        await using var writer = await ParquetWriter.CreateAsync(schema, stream, options);
        var timestamps = new List<string>(RowGroupSize);
        var names = new List<string>(RowGroupSize);
        var data = new List<string>(RowGroupSize);
        var raw = new List<string>(RowGroupSize);
        var count = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var payload = line.TrimStart('\uFEFF');
            // A line that is not valid JSON, such as one cut short by a crash mid-write, is kept
            // whole in raw_json with empty fields, so it neither stops compaction nor is lost.
            using var doc = ParseOrEmpty(payload);
            // A missing timestamp or eventName, or a JSON null, gives an empty string; a missing
            // data property is stored as the text null, otherwise data keeps its raw JSON text.
            timestamps.Add(doc.RootElement.TryGetProperty("timestamp", out var ts) ? ts.GetString() ?? "" : "");
            names.Add(doc.RootElement.TryGetProperty("eventName", out var name) ? name.GetString() ?? "" : "");
            data.Add(doc.RootElement.TryGetProperty("data", out var payloadData) ? payloadData.GetRawText() : "null");
            raw.Add(payload);
            count++;
            if (raw.Count == RowGroupSize) await FlushRowGroup();
        }
        // Writes the final partial group; with no non-blank lines no row group is written and 0 is
        // returned.
        if (raw.Count > 0) await FlushRowGroup();
        return count;

        async Task FlushRowGroup()
        {
            // Columns are written in schema order, and the lists are cleared afterwards so the
            // next group starts empty.
            using var group = writer.CreateRowGroup();
            await group.WriteAsync(timestampField, timestamps.ToArray());
            await group.WriteAsync(nameField, names.ToArray());
            await group.WriteAsync(dataField, data.ToArray());
            await group.WriteAsync(rawField, raw.ToArray());
            timestamps.Clear(); names.Clear(); data.Clear(); raw.Clear();
        }

        static JsonDocument ParseOrEmpty(string payload)
        {
            try { return JsonDocument.Parse(payload); }
            catch (JsonException) { return JsonDocument.Parse("{}"); }
        }
    }

    private static async Task<int> CountRows(string path)
    {
        await using var stream = File.OpenRead(path);
        await using var reader = await ParquetReader.CreateAsync(stream);
        var rows = 0;
        for (var i = 0; i < reader.RowGroupCount; i++)
        {
            using var group = reader.OpenRowGroupReader(i);
            // The checked cast throws OverflowException rather than wrapping if a group reports
            // more rows than int can hold.
            rows += checked((int)group.RowCount);
        }
        return rows;
    }

    private void EnforceCap()
    {
        // Names sort by yyyy-MM, so this list runs oldest month first.
        var archives = new DirectoryInfo(_archiveDir).GetFiles("events-*.parquet").OrderBy(x => x.Name).ToList();
        // JSON-lines files count toward the total but are never deleted here. Example: with a 100
        // MB cap, 10 MB of JSON lines and archives of 50, 40 and 30 MB, the total is 130, the 50
        // MB archive is deleted and the loop stops at 80.
        var total = new DirectoryInfo(_currentDir).GetFiles("events-*.jsonl").Sum(x => x.Length) + archives.Sum(x => x.Length);
        foreach (var archive in archives)
        {
            if (total <= _capBytes) return;
            total -= archive.Length;
            archive.Delete();
        }
    }

    private void EnforceTtl(DateTimeOffset now)
    {
        // The cutoff is midnight of the UTC date retentionDays days before now.
        var cutoff = now.UtcDateTime.Date.AddDays(-_retentionDays);
        foreach (var archive in new DirectoryInfo(_archiveDir).GetFiles("events-*.parquet"))
        {
            // An archive is deleted only once the first day of the following month is at or before
            // the cutoff, so a month stays until all its days are older than the window; names
            // that do not parse as a month are left alone.
            if (DateTime.TryParseExact(
                    archive.Name[7..14] + "-01",
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var month) &&
                month.AddMonths(1) <= cutoff)
                archive.Delete();
        }
    }
}
