/*
 * Reduces a hardware fingerprint observation to a few coarse traits plus a hash over them, and
 * limits how often such records are sent. The factory trims the raw fields, keeps only matched
 * product names, prefix and ASN, and hashes the JSON of those traits. The throttle keeps the last
 * key it allowed and the time it allowed it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Core;

public sealed record EquipmentObservation(
    int SchemaVersion,
    int DefinitionVersion,
    string Fingerprint,
    string? OuiPrefix,
    string[] ProductTokens,
    bool HttpMetadataPresent,
    bool TlsMetadataPresent,
    string? IspAsn,
    string GatewayConfidence,
    bool DefinitionMatched);

public static class EquipmentObservationFactory
{
    static readonly string[] Products = ["Fortinet", "FortiGate", "ARRIS", "SURFboard", "CommScope", "Ubiquiti", "UniFi", "MikroTik", "RouterOS", "NETGEAR", "TP-Link", "ASUS", "Zyxel", "Technicolor", "Nokia"];
    public static EquipmentObservation Create(HardwareFingerprintObservation observation, int definitionVersion, string? asn, EvidenceConfidence confidence, bool matched)
    {
        // Keeps at most six hex digits and uppercases them, so "00:1a:2b" becomes "001A2B". A
        // shorter result is stored as null.
        string prefix = new string((observation.OuiPrefix ?? "").Where(Uri.IsHexDigit).Take(6).ToArray()).ToUpperInvariant();
        string[] bounded = new[] { observation.Server, observation.Title, observation.CertificateSubject, observation.CertificateIssuer }
            .Select(x => x is null ? "" : x[..Math.Min(x.Length, 256)]).ToArray();
        string metadata = string.Join(" ", bounded);
        // A product name counts only as a whole word, so "ASUS" inside "ASUSTeK" does not match.
        // Each regex gets a 50 ms limit.
        string[] products = Products.Where(p => System.Text.RegularExpressions.Regex.IsMatch(metadata, @"(?<![A-Za-z0-9])" + System.Text.RegularExpressions.Regex.Escape(p) + @"(?![A-Za-z0-9])", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50))).ToArray();
        // Accepts "AS64500" or "64500" and returns "AS64500". Zero or an unparsable value gives
        // null.
        string? normalizedAsn = uint.TryParse(asn?.Replace("AS", "", StringComparison.OrdinalIgnoreCase), out uint parsedAsn) && parsedAsn > 0 ? "AS" + parsedAsn : null;
        var stable = new {
            OuiPrefix = prefix.Length == 6 ? prefix : null,
            ProductTokens = products,
            HttpMetadataPresent = !string.IsNullOrWhiteSpace(observation.Server) || !string.IsNullOrWhiteSpace(observation.Title),
            TlsMetadataPresent = !string.IsNullOrWhiteSpace(observation.CertificateIssuer) || !string.IsNullOrWhiteSpace(observation.CertificateSubject),
            IspAsn = normalizedAsn
        };
        // The fingerprint covers only these traits. Definition version, confidence and the match
        // flag are left out of it.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stable)))).Substring(0, 32).ToLowerInvariant();
        return new EquipmentObservation(1, definitionVersion, fingerprint, stable.OuiPrefix, products, stable.HttpMetadataPresent, stable.TlsMetadataPresent, normalizedAsn, confidence.ToString(), matched);
    }
}

public sealed class EquipmentObservationThrottle
{
    string? _last; DateTimeOffset _at;
    public bool ShouldSend(EquipmentObservation observation, DateTimeOffset now)
    {
        string key = observation.Fingerprint + ":" + observation.DefinitionVersion + ":" + observation.DefinitionMatched + ":" + observation.GatewayConfidence;
        if (_last == key && now - _at < TimeSpan.FromHours(24)) return false;
        // Any new key is held back for 30 minutes after the last send, and the same key is held
        // back for 24 hours.
        if (_last is not null && now - _at < TimeSpan.FromMinutes(30)) return false;
        _last = key; _at = now; return true;
    }
}
