using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace InternetFailover.Status;

/// <summary>
/// Reads rate-observability's instantaneous VDL Mode 2 capture rate. The file
/// carries its own port, update time and active flag so a stale file from a
/// restarted or handed-over instance can never be attributed to the wrong port
/// (a regex over the log would).
/// </summary>
internal static class Vdl2LiveRate
{
    /// <summary>
    /// Linear total of validated live ports. Any invalid/missing port makes the
    /// synthesized clone-ports total Unknown rather than pulling the displayed
    /// rate back to a single-port reading.
    /// </summary>
    internal static double? Total(
        IEnumerable<int> ports,
        Func<int, double?> read)
    {
        // Duplicate ports are counted once, so listing a port twice cannot double its rate.
        int[] values = ports.Distinct().ToArray();
        // An empty port list yields Unknown rather than a zero rate.
        if (values.Length == 0)
            return null;
        double total = 0;
        foreach (int port in values)
        {
            if (port < 1 || port > 65535)
                return null;
            double? rate = read(port);
            // A single null, non-finite or negative reading discards the whole total; for example
            // 3.5 plus a missing port is null, not 3.5.
            if (rate is not { } value ||
                !double.IsFinite(value) ||
                value < 0)
                return null;
            total += value;
        }
        // Summing very large finite rates can overflow to infinity, which is reported as Unknown.
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>Returns null for an invalid port, a missing or oversized file,
    /// or content that is unreadable, inactive or older than a few seconds.</summary>
    internal static double? Read(int port, DateTimeOffset now)
    {
        if (port < 1 || port > 65535)
            return null;

        string path = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            "WelmeRen",
            $"vdl2-live-{port}.json");
        try
        {
            FileInfo file = new(path);
            // Files over 8 KiB are refused before reading.
            if (!file.Exists || file.Length > 8 * 1024)
                return null;
            return Parse(File.ReadAllText(path), port, now);
        }
        catch
        {
            return null;
        }
    }

    internal static double? Parse(
        string json,
        int expectedPort,
        DateTimeOffset now)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // A file whose port field differs from the requested port, or whose active flag is
            // false, is ignored.
            if (root.GetProperty("localPort").GetInt32() != expectedPort ||
                !root.GetProperty("active").GetBoolean())
                return null;

            DateTimeOffset updated =
                root.GetProperty("updatedAt").GetDateTimeOffset();
            double age = (now - updated).TotalSeconds;
            // Readings more than five seconds old, or stamped more than five seconds ahead of now,
            // are rejected as stale.
            if (age is > 5 or < -5)
                return null;

            double value = root.GetProperty("messagesPerSecond").GetDouble();
            return double.IsFinite(value) && value >= 0 ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
