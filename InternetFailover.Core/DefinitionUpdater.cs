using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace InternetFailover.Core;

/// <summary>
/// Updates are applied only after the manifest signature, expiry, version order, package count,
/// kind, host, size, SHA-256 and payload schema all pass; any failure leaves the installed
/// generation untouched.
/// </summary>
public static class DefinitionUpdater
{
    public const string ManifestUrl = "https://updates.example/definitions/v1/manifest.json";
    const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEObUGKKEgmo8kSd+idUg9jIr9J9yR35xvzWfEcTl7rLLw9X3D9VTdxusTi05TZVbywgpCPVNzPaX3quDyGcFjBA==";
    static readonly HttpClient Http = CreateClient();
    static readonly SemaphoreSlim Gate = new(1, 1);
    static readonly HashSet<string> AllowedKinds = new(["hardware", "modems", "isp", "adsb", "language"]);
    const int MaxManifestBytes = 64 * 1024;
    internal const int MaxPackageBytes = 2 * 1024 * 1024;
    public static string RootDirectory { get; } = AppPaths.Definitions;
    public static string StatusPath => Path.Combine(RootDirectory, "status.json");
    public static DefinitionUpdateStatus ReadStatus()
    {
        try { return JsonSerializer.Deserialize<DefinitionUpdateStatus>(System.Text.Encoding.UTF8.GetString(AtomicJsonFile.Read(StatusPath, MaxManifestBytes))) ?? Empty(); }
        catch { return Empty(); }
    }
    public static async Task<DefinitionUpdateStatus> CheckAndApplyAsync(CancellationToken token)
    {
        // Serializes checks so two runs never stage or swap generations at the same time.
        await Gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(RootDirectory);
            byte[] manifest = await GetBoundedAsync(ManifestUrl, MaxManifestBytes, token);
            // The signature file is base64 text of a DER-encoded ECDSA signature, capped at 1024
            // bytes before decoding.
            byte[] signature = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(await GetBoundedAsync(ManifestUrl + ".sig", 1024, token)).Trim());
            // The signature covers the exact manifest bytes, so verification must happen before
            // parsing and nothing parsed is trusted earlier.
#if NETFRAMEWORK
            throw new PlatformNotSupportedException("Definition signatures are verified by the monitoring service.");
#else
            using (var key = ECDsa.Create()) { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpkiBase64), out _); if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new CryptographicException("Definition signature verification failed."); }
#endif
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != 1) throw new InvalidDataException("Unsupported definition schema.");
            int version = root.GetProperty("version").GetInt32();
            // A signed but stale manifest is refused, so an old valid manifest cannot be replayed
            // forever.
            if (root.GetProperty("expiresUtc").GetDateTimeOffset() < DateTimeOffset.UtcNow) throw new InvalidDataException("Definition manifest has expired.");
            int installed = ReadStatus().Version;
            // Equal versions pass here; same-version content changes are caught further down
            // against current.json.
            if (version < installed) throw new InvalidDataException("Definition downgrade was rejected.");
            var packages = root.GetProperty("packages").EnumerateArray().ToArray();
            if (packages.Length is < 1 or > 5) throw new InvalidDataException("Invalid package count.");
            // A unique staging folder keeps a half-written download from ever looking like an
            // installed generation.
            string stage = Path.Combine(RootDirectory, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                var installedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var package in packages)
                {
                    // Kinds are checked for duplicates first, so each file name in the stage maps
                    // to exactly one package.
                    string kind = package.GetProperty("kind").GetString() ?? ""; if (installedHashes.ContainsKey(kind)) throw new InvalidDataException("Duplicate package kind."); if (!AllowedKinds.Contains(kind)) throw new InvalidDataException("Unknown definition kind.");
                    // Package URLs must be HTTPS on the same host as the manifest, e.g. host
                    // "updates.example".
                    string url = package.GetProperty("url").GetString() ?? ""; Uri uri = new(url); if (uri.Scheme != "https" || uri.Host != ManifestUrl.Split('/')[2]) throw new InvalidDataException("Untrusted definition URL.");
                    int size = package.GetProperty("size").GetInt32(); if (size is < 2 or > MaxPackageBytes) throw new InvalidDataException("Definition size is invalid.");
                    // The declared size and the downloaded length must match exactly, on top of
                    // the 2 MiB cap.
                    byte[] bytes = await GetBoundedAsync(url, MaxPackageBytes, token); if (bytes.Length != size) throw new InvalidDataException("Definition size mismatch.");
                    string actual = Convert.ToHexString(SHA256.HashData(bytes));
                    string expected = package.GetProperty("sha256").GetString() ?? ""; if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Definition checksum verification failed.");
                    // The payload must restate the kind it was listed under, so a valid file
                    // cannot be installed under another kind.
                    using (var payloadDoc = JsonDocument.Parse(bytes)) { if (payloadDoc.RootElement.GetProperty("schemaVersion").GetInt32() != 1 || payloadDoc.RootElement.GetProperty("kind").GetString() != kind) throw new InvalidDataException("Definition package schema mismatch."); if (kind == "hardware") HardwareDefinitionValidator.Validate(payloadDoc.RootElement); }
                    await File.WriteAllBytesAsync(Path.Combine(stage, kind + ".json"), bytes, token);
                    installedHashes[kind] = actual;
                }
                // Naming the folder by manifest hash means a different manifest with the same
                // version gets its own directory.
                string generationId = Convert.ToHexString(SHA256.HashData(manifest));
                string target = Path.Combine(RootDirectory, $"v{version}-{generationId}");
                // Reissuing a version must reproduce the same hash set; otherwise clients on that
                // version would hold different content.
                if (version == installed && File.Exists(Path.Combine(RootDirectory, "current.json")))
                {
                    using var installedManifest = JsonDocument.Parse(AtomicJsonFile.Read(Path.Combine(RootDirectory, "current.json"), MaxManifestBytes));
                    if (installedManifest.RootElement.TryGetProperty("hashes", out var priorHashes))
                    {
                        var oldHashes = priorHashes.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? "");
                        if (oldHashes.Count != installedHashes.Count || installedHashes.Any(x => !oldHashes.TryGetValue(x.Key, out string? expected) || !expected.Equals(x.Value, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException("Same-version content change rejected; publish a higher definition version.");
                    }
                }
                // Directory.Move is the commit step; if the folder already exists its files are
                // re-hashed instead of overwritten.
                if (!Directory.Exists(target)) Directory.Move(stage, target);
                else
                {
                    foreach (var item in installedHashes)
                    {
                        string file = Path.Combine(target, item.Key + ".json");
                        if (!File.Exists(file) || new FileInfo(file).Length > MaxPackageBytes || !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).Equals(item.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Existing definition generation failed integrity check.");
                    }
                }
                // current.json is written only after the target folder holds verified files, so it
                // never points at an incomplete generation.
                AtomicJsonFile.Write(Path.Combine(RootDirectory, "current.json"), JsonSerializer.Serialize(new { version, directory = target, hashes = installedHashes }));
                // LastUpdatedUtc advances only when the version rises; a recheck of the same
                // version keeps the earlier time.
                return Save(new("current", version, DateTimeOffset.UtcNow, version > installed ? DateTimeOffset.UtcNow : ReadStatus().LastUpdatedUtc, version > installed ? "Hardware knowledge updated." : "Hardware knowledge is current."));
            }
            finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        catch (Exception ex) { return Save(ReadStatus() with { State = "error", LastCheckedUtc = DateTimeOffset.UtcNow, Message = ex.Message }); }
        finally { Gate.Release(); }
    }
    public static string RequestPath => Path.Combine(RootDirectory, "check-request.json");

    /// <summary>
    /// Asks the monitoring service to check by touching a request file, then polls status for up to
    /// about 40 seconds.
    /// </summary>
    public static async Task<DefinitionUpdateStatus> RequestCheckAsync(CancellationToken token)
    {
        var before = ReadStatus();
        var requested = DateTimeOffset.UtcNow;
        try
        {
            Directory.CreateDirectory(RootDirectory);
            // Truncating rather than writing content is enough; the file's presence and timestamp
            // act as the signal.
            using var stream = new FileStream(RequestPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            stream.SetLength(0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return before with { State = "error", Message = "Could not request a hardware knowledge check from the monitoring service." };
        }
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(1000, token);
            var now = ReadStatus();
            // Any status with a check time at or after the request, whether success or error, ends
            // the wait.
            if (now.LastCheckedUtc >= requested) return now;
        }
        return before with { State = "pending", Message = "Hardware knowledge check requested; waiting for the monitoring service. Installed knowledge remains available." };
    }
    static DefinitionUpdateStatus Save(DefinitionUpdateStatus value) { Directory.CreateDirectory(RootDirectory); AtomicJsonFile.Write(StatusPath, JsonSerializer.Serialize(value)); return value; }
    static DefinitionUpdateStatus Empty() => new("never", 0, null, null, "Definitions have not been checked yet.");
    /// <summary>
    /// Enforces the cap twice: the declared Content-Length, then the running byte count, since the
    /// header may be absent or wrong.
    /// </summary>
    static async Task<byte[]> GetBoundedAsync(string url, int maximum, CancellationToken token)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > maximum) throw new InvalidDataException("Definition response is too large.");
        using var input = await response.Content.ReadAsStreamAsync(token); using var output = new MemoryStream(); var buffer = new byte[16 * 1024]; int total = 0; int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0) { total += read; if (total > maximum) throw new InvalidDataException("Definition response is too large."); output.Write(buffer, 0, read); }
        return output.ToArray();
    }
    static HttpClient CreateClient() { var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; client.DefaultRequestHeaders.UserAgent.ParseAdd("NorleZo-Definitions/1.0"); return client; }
}
public sealed record DefinitionUpdateStatus(string State, int Version, DateTimeOffset? LastCheckedUtc, DateTimeOffset? LastUpdatedUtc, string Message);
