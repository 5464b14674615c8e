/*
 * Loads hardware-definition rules from JSON and matches observed default-gateway traits against
 * them. LoadInstalled finds the active package through current.json, checks its location and
 * SHA-256 hash, then passes the bytes to Parse, which turns each entry into a Rule. Match scores
 * each rule by how many kinds of evidence agree. CreatePrivacyFingerprint hashes the same
 * observation into a short identifier. A failed load yields the shared Empty catalog, which
 * matches nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InternetFailover.Core;

/// <summary>Signed in-process hardware matcher.</summary>
public sealed class HardwareFingerprintCatalog
{
    public static HardwareFingerprintCatalog Empty { get; } = new([]);
    private readonly Rule[] _rules;

    private HardwareFingerprintCatalog(Rule[] rules) => _rules = rules;

    public static HardwareFingerprintCatalog Parse(ReadOnlyMemory<byte> json)
    {
        using var document = JsonDocument.Parse(json);
        HardwareDefinitionValidator.Validate(document.RootElement);
        var rules = new List<Rule>();
        foreach (var item in document.RootElement.GetProperty("entries").EnumerateArray())
        {
            // OUI patterns keep only hex digits, uppercased, and survive only at 6, 7 or 9 digits,
            // so "00:1a:2B" becomes "001A2B" and is kept while a 4-digit prefix is dropped.
            var ouis = Strings(item, "ouiPrefixes").Select(NormalizeOui).Where(x => x.Length is 6 or 7 or 9).ToArray();
            var titles = Strings(item, "titleContains");
            var servers = Strings(item, "serverContains");
            var certificates = Strings(item, "certificateContains");
            // An entry with no pattern of any kind could never produce evidence, so it is skipped.
            if (ouis.Length + titles.Length + servers.Length + certificates.Length == 0) continue;
            var category = Text(item, "category") ?? "gateway";
            var manufacturer = Text(item, "manufacturer");
            var model = Text(item, "model");
            // Without displayName, manufacturer "Acme" and no category give "Acme gateway"; with
            // neither, "Unknown gateway".
            rules.Add(new Rule(category, Text(item, "displayName") ?? $"{manufacturer ?? "Unknown"} {category}", manufacturer, model, ouis, titles, servers, certificates));
        }
        return new(rules.ToArray());
    }

    public static HardwareFingerprintCatalog LoadInstalled(string rootDirectory)
    {
        try
        {
            using var current = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(rootDirectory, "current.json")));
            var directory = current.RootElement.GetProperty("directory").GetString() ?? "";
            // Both paths end in a separator before the prefix check, so a sibling such as "defs2"
            // does not pass as inside "defs".
            var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var packageDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!packageDirectory.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return Empty;
            if (!current.RootElement.TryGetProperty("hashes", out var hashes) || !hashes.TryGetProperty("hardware", out var expected)) return Empty;
            var path = Path.Combine(packageDirectory, "hardware.json");
            if (new FileInfo(path).Length > DefinitionUpdater.MaxPackageBytes) return Empty;
            var bytes = File.ReadAllBytes(path);
            // The digest of hardware.json must equal hashes.hardware, ignoring case; a mismatch, a
            // missing field or any exception in the block returns Empty.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(expected.GetString() ?? "", StringComparison.OrdinalIgnoreCase)) return Empty;
            return Parse(bytes);
        }
        catch { return Empty; }
    }

    public HardwareFingerprintMatch? Match(HardwareFingerprintObservation observation)
    {
        Rule? best = null; List<TopologyEvidence>? bestEvidence = null;
        foreach (var rule in _rules)
        {
            var evidence = new List<TopologyEvidence>();
            var oui = NormalizeOui(observation.OuiPrefix ?? "");
            // Rule prefixes have at least six digits, so an absent OUI, normalized to "", never
            // matches.
            if (rule.Ouis.Any(x => oui.StartsWith(x, StringComparison.OrdinalIgnoreCase))) evidence.Add(new TopologyEvidence(EvidenceSource.NeighborOui, "Default-gateway OUI matched a signed hardware definition"));
            if (AnyContains(observation.Title, rule.Titles) || AnyContains(observation.Server, rule.Servers)) evidence.Add(new TopologyEvidence(EvidenceSource.SafeHttpMetadata, "Bounded gateway metadata matched a signed hardware definition"));
            if (AnyContains(observation.CertificateSubject, rule.Certificates) || AnyContains(observation.CertificateIssuer, rule.Certificates)) evidence.Add(new TopologyEvidence(EvidenceSource.TlsCertificate, "Gateway certificate metadata matched a signed hardware definition"));
            // Only a strictly higher evidence count replaces the leader, so on a tie the earlier
            // rule wins and a rule with no evidence never becomes best.
            if (evidence.Count <= (bestEvidence?.Count ?? 0)) continue;
            best = rule; bestEvidence = evidence;
        }
        // Two or three evidence kinds give High and one gives Moderate; OUI plus title beats an
        // OUI-only rule and reports High.
        return best is null || bestEvidence is null || bestEvidence.Count == 0 ? null : new(best.Category, best.DisplayName, best.Manufacturer, best.Model,
            bestEvidence.Count >= 2 ? EvidenceConfidence.High : EvidenceConfidence.Moderate, bestEvidence);
    }

    public static string CreatePrivacyFingerprint(HardwareFingerprintObservation observation)
    {
        // Normalize drops '|', so the separator cannot occur inside a field and shift the
        // boundaries between fields.
        var material = string.Join('|', [Normalize(NormalizeOui(observation.OuiPrefix ?? "")), Normalize(observation.Server), Normalize(observation.Title), Normalize(observation.CertificateSubject), Normalize(observation.CertificateIssuer)]);
        // Keeps the first 32 hex digits, 128 bits of the digest, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..32].ToLowerInvariant();
    }
    private static bool AnyContains(string value, string[] patterns) => !string.IsNullOrWhiteSpace(value) && patterns.Any(x => value.Contains(x, StringComparison.OrdinalIgnoreCase));
    private static string? Text(JsonElement item, string name) => item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A lone string counts as a one-item list; arrays drop non-strings and empty strings and keep
    /// at most 32 patterns.
    /// </summary>
    private static string[] Strings(JsonElement item, string name) => !item.TryGetProperty(name, out var v) ? [] : v.ValueKind == JsonValueKind.String ? [v.GetString() ?? ""] : v.ValueKind != JsonValueKind.Array ? [] : v.EnumerateArray().Where(y => y.ValueKind == JsonValueKind.String).Select(y => y.GetString() ?? "").Where(y => y.Length > 0).Take(32).ToArray();
    private static string NormalizeOui(string value) => new string(value.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
    /// <summary>
    /// Uppercases, keeps letters, digits, space and - . / : _, and caps the result at 256
    /// characters.
    /// </summary>
    internal static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? "" : new string(value.Trim().ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '/' or ':' or '_').Take(256).ToArray());
    private sealed record Rule(string Category, string DisplayName, string? Manufacturer, string? Model, string[] Ouis, string[] Titles, string[] Servers, string[] Certificates);
}
