/*
 * Builds a hash-linked log of JSON event lines and checks single lines against their hash. Each
 * Create call numbers the event, embeds the previous line's hash, hashes the serialized envelope
 * and appends that hash as the final property. Verify strips the appended hash and recomputes it.
 * It can also check the link to an expected previous hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Core;

public sealed class EvidenceChain
{
    readonly string _sessionId;
    long _sequence;
    string? _previousHash;
    public EvidenceChain(string? sessionId = null) => _sessionId = sessionId ?? Guid.NewGuid().ToString("N");
    public string Create(string eventName, object data, DateTimeOffset timestamp, long monotonicMilliseconds)
    {
        long sequence = ++_sequence;
        var envelope = new { schemaVersion = 2, timestamp, timestampUtc = timestamp.UtcDateTime, monotonicMilliseconds, sessionId = _sessionId, sequence, previousHash = _previousHash, eventName, data };
        string material = JsonSerializer.Serialize(envelope);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        _previousHash = hash;
        // Drops the closing brace so that the hash becomes the last property. Verify relies on
        // this to rebuild the text that was hashed.
        return material[..^1] + ",\"hash\":" + JsonSerializer.Serialize(hash) + "}";
    }

    public static bool Verify(string line, string? expectedPreviousHash = null)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        if (!root.TryGetProperty("hash", out var claimedElement)) return false;
        if (expectedPreviousHash is not null && (!root.TryGetProperty("previousHash", out var previous) || previous.GetString() != expectedPreviousHash)) return false;
        // The text before the last hash marker, plus a closing brace, must equal what Create
        // hashed.
        int marker = line.LastIndexOf(",\"hash\":", StringComparison.Ordinal);
        if (marker < 0) return false;
        string material = line[..marker] + "}";
        string actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        string claimed = claimedElement.GetString() ?? "";
        return actual.Length == claimed.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(claimed));
    }
}
