using System.Diagnostics;
using System.Security.Cryptography;

namespace InternetFailover.Monitor;

/// <summary>Reads bounded local evidence about the optional feeder agent.</summary>
internal static class FeederDiagnostics
{
    /// <summary>
    /// Returns a presence flag, version, lowercase SHA-256 hex and a state of missing, oversized,
    /// readable or unreadable; I/O and access errors become state rather than exceptions.
    /// </summary>
    internal static BinaryInfo Agent(string? path = null)
    {
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelmeRen", "welmeren-feed-agent.exe");
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return new(false, null, null, "missing");
            // Files over 64 MiB are reported present but not hashed, which caps the read cost of
            // one diagnostic pass.
            if (info.Length > 64 * 1024 * 1024)
                return new(true, null, null, "oversized");
            // Sharing read, write and delete lets the hash run while another process holds or
            // replaces the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            string sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unversioned";
            return new(true, version, sha256, "readable");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(true, null, null, "unreadable");
        }
    }

    internal sealed record BinaryInfo(bool Present, string? Version, string? Sha256, string State);
    internal sealed record LiveInfo(string State, double? AgeSeconds = null, double? MessagesPerSecond = null);
}
