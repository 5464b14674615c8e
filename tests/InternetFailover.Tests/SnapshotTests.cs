/*
 * Checks StatusSnapshotReader and AtomicJsonFile against status files in fresh temporary
 * directories: how far a snapshot's timestamp may sit from the reader's clock, how a last good
 * copy covers a broken file, and that atomic writes leave one whole file.
 */
using System.Text.Json;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

public class SnapshotTests
{
    static string Status(DateTimeOffset at) => JsonSerializer.Serialize(new { timestamp = at, primaryHealthy = true, backupHealthy = false, selectedPath = "Primary" });

    [Fact]
    public void Snapshot_reader_refuses_stale_or_incomplete_status()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "status.json");
        var now = DateTimeOffset.UtcNow;
        var reader = new StatusSnapshotReader();
        AtomicJsonFile.Write(path, Status(now));
        using (var document = reader.Read(path, now.AddSeconds(30)))
            Assert.Equal("Primary", document.RootElement.GetProperty("selectedPath").GetString());
        // Thirty seconds after the timestamp is still accepted and thirty-one is not; a clock 61
        // seconds behind the timestamp is refused too.
        Assert.Throws<InvalidDataException>(() => reader.Read(path, now.AddSeconds(31)));
        Assert.Throws<InvalidDataException>(() => reader.Read(path, now.AddSeconds(-61)));
        // A fresh timestamp with fields missing is refused as incomplete.
        AtomicJsonFile.Write(path, """{"timestamp":"2026-01-01T00:00:00Z","primaryHealthy":true}""");
        Assert.Throws<InvalidDataException>(() => reader.Read(path, DateTimeOffset.Parse("2026-01-01T00:00:01Z")));
    }

    [Fact]
    public void Snapshot_reader_bridges_a_short_gap_with_the_last_good_copy()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "status.json");
        var now = DateTimeOffset.UtcNow;
        var reader = new StatusSnapshotReader();
        AtomicJsonFile.Write(path, Status(now));
        reader.Read(path, now).Dispose();
        Assert.False(reader.UsingCached);
        // Written directly rather than atomically, so the reader sees malformed JSON.
        File.WriteAllText(path, "{broken");
        // Six seconds after the last good read the cached copy is served; at seven the parse error
        // surfaces instead.
        reader.Read(path, now.AddSeconds(6)).Dispose();
        Assert.True(reader.UsingCached);
        Assert.ThrowsAny<JsonException>(() => reader.Read(path, now.AddSeconds(7)));
        File.Delete(path);
        // A new reader has no cached copy, so a missing file fails outright.
        Assert.ThrowsAny<IOException>(() => new StatusSnapshotReader().Read(path, now));
    }

    [Fact]
    public void Atomic_file_replaces_whole_and_bounds_reads()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.json");
        AtomicJsonFile.Write(path, "{\"a\":1}");
        AtomicJsonFile.Write(path, "{\"a\":2}");
        Assert.Equal("{\"a\":2}", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
        // A three-byte limit is smaller than the seven-byte file, so the read is refused.
        Assert.Throws<InvalidDataException>(() => AtomicJsonFile.Read(path, 3));
    }
}
