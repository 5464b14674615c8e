using System.Security.Cryptography;
using System.Text.Json;

namespace InternetFailover.Monitor;

static class EvidenceManifest
{
    public static void Write(string dataDirectory, string logPath, DateTimeOffset now)
    {
        string dir = Path.Combine(dataDirectory, "manifests");
        Directory.CreateDirectory(dir);
        // OpenOrCreate creates an empty log if none exists, and ReadWrite sharing lets the logger
        // keep appending while it is hashed.
        using var stream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);
        string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // The position after hashing is the count of bytes the hash covered, even when the logger
        // appended more meanwhile.
        long bytes = stream.Position;
        string? last = LastEventHash(logPath);
        // One manifest per month: each write replaces that month's file, so only the latest
        // summary for the month is kept.
        string path = Path.Combine(dir, $"manifest-{now:yyyy-MM}.json");
        string temp = path + ".tmp";
        var record = new
        {
            schemaVersion = 1,
            writtenAt = now,
            writtenAtUtc = now.UtcDateTime,
            logFile = Path.GetFileName(logPath),
            logBytes = bytes,
            logSha256 = hash,
            lastLogEventHash = last,
            signature = (string?)null,
            trustAnchor = "unsigned-local; external anchoring pending"
        };
        // Writing to a temporary file and moving it over the target means readers see either the
        // old or the new manifest in full.
        File.WriteAllText(temp, JsonSerializer.Serialize(record));
        File.Move(temp, path, true);
    }

    private static string? LastEventHash(string path)
    {
        string? last = null;
        // ReadWrite sharing again, so this read does not clash with the logger's open handle.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                last = line;
            }
        }

        if (last is null)
        {
            return null;
        }

        // A partly written final line is not valid JSON and gives no last hash.
        try
        {
            using var doc = JsonDocument.Parse(last);
            return doc.RootElement.TryGetProperty("hash", out var hash) ? hash.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
