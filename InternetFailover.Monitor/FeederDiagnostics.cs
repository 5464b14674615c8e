/*
 * Reports local evidence about an optional feeder: the installed agent binary's presence, SHA-256
 * hash and file version, and one receiver's live-rate sidecar file, checked for ownership,
 * freshness and a usable rate. Expected I/O and parse failures come back as a short state string
 * in the returned record rather than as an exception.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace InternetFailover.Monitor;

/// <summary>Reads bounded local evidence about the optional feeder agent.</summary>
internal static class FeederDiagnostics
{
    internal static BinaryInfo Agent(string? path = null)
    {
        // Callers that pass no path get the agent's default install location under Program Files.
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelmeRen", "welmeren-feed-agent.exe");
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return new(false, null, null, "missing");
            // A file over 64 MiB is reported as present but is not hashed, which bounds the read.
            if (info.Length > 64 * 1024 * 1024)
                return new(true, null, null, "oversized");
            // Sharing read, write and delete lets the hash run while another process holds the
            // file open or replaces it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            string sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unversioned";
            return new(true, version, sha256, "readable");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Reaching here means the file existed at the check, so Present stays true.
            return new(true, null, null, "unreadable");
        }
    }

    /// <summary>
    /// Reads the feeder's live-rate sidecar for one receiver: ADS-B and UAT receivers by id under
    /// ADSBiq, VDL2 receivers by local port under WelmeRen, as the status app reads them. "fresh"
    /// needs an active file for this receiver, stamped within 5 seconds of now, with a valid rate.
    /// </summary>
    internal static LiveInfo Live(string role, string receiverId, int vdl2Port, DateTimeOffset now, string? path)
    {
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (role is "adsb" or "uat")
        {
            // The id becomes part of a file name, so only 1 to 64 hex digits or hyphens are
            // accepted; this check runs even when an explicit path is given.
            if (receiverId.Length is < 1 or > 64 || receiverId.Any(c => !char.IsAsciiHexDigit(c) && c != '-')) return new("unsupported");
            path ??= Path.Combine(data, "ADSBiq", $"{role}-live-{receiverId}.json");
        }
        else if (role == "vdl2" && vdl2Port is >= 1 and <= 65535) path ??= Path.Combine(data, "WelmeRen", $"vdl2-live-{vdl2Port}.json");
        else return new("unsupported");
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new("missing");
            if (info.Length > 8 * 1024) return new("oversized");
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // A missing property, a wrong JSON kind or an unparsable date below ends in the
            // invalid state through the second catch.
            var root = document.RootElement;
            // A file written for another receiver or port fails this ownership check and is
            // reported invalid.
            var owner = role == "vdl2" ? root.GetProperty("localPort").GetInt32() == vdl2Port : root.GetProperty("role").GetString() == role && root.GetProperty("receiverId").GetString() == receiverId;
            // Age is rounded to a tenth of a second: a stamp 5.04 s old gives 5.0 and stays fresh,
            // while 5.06 s gives 5.1 and is stale; stamps up to 5 s in the future also count as
            // fresh.
            var age = Math.Round((now - root.GetProperty("updatedAt").GetDateTimeOffset()).TotalSeconds, 1);
            var rate = root.GetProperty("messagesPerSecond").GetDouble();
            if (!owner || !double.IsFinite(rate) || rate < 0) return new("invalid", age);
            // Ownership and rate faults outrank inactive, which outranks stale, so exactly one
            // state is reported.
            if (!root.GetProperty("active").GetBoolean()) return new("inactive", age);
            return age is > 5 or < -5 ? new("stale", age) : new("fresh", age, rate);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new("unreadable"); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return new("invalid"); }
    }

    internal sealed record BinaryInfo(bool Present, string? Version, string? Sha256, string State);
    internal sealed record LiveInfo(string State, double? AgeSeconds = null, double? MessagesPerSecond = null);
}
