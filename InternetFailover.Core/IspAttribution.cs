using System.Text.Json;

namespace InternetFailover.Core;

public sealed record IspAttribution(int? Asn, string? Organization, string? CountryCode);

public static class IspAttributionParser
{
    /// <summary>Parses ipinfo.io's inexpensive organization/country response. ASN text is user controlled, so it is validated separately.</summary>
    public static IspAttribution ParseIpInfo(ReadOnlyMemory<byte> payload)
    {
        using var document = JsonDocument.Parse(payload);
        var org = document.RootElement.TryGetProperty("org", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // The country is trimmed, stripped of control characters and capped at two characters.
        string? country = document.RootElement.TryGetProperty("country", out var c) && c.ValueKind == JsonValueKind.String ? Normalize(c.GetString(), 2) : null;
        var parts = org.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // A field that does not start with an ASN token ("AS" and a number) is all organization.
        if (parts.Length > 0 && !(parts[0].StartsWith("AS", StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[0].AsSpan(2), out _))) parts = new[] { "", org };
        // "AS15169 Example" gives ASN 15169; zero, negative or non-numeric ASN text yields null.
        int? asn = parts.Length > 0 && parts[0].StartsWith("AS", StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[0].AsSpan(2), out var parsed) && parsed > 0 ? parsed : null;
        // The organization name is what follows the ASN token; it is trimmed and capped at 128
        // characters.
        string? organization = parts.Length == 2 ? Normalize(parts[1], 128) : null;
        return new(asn, organization, country);
    }

    /// <summary>
    /// Blank input yields null rather than an empty string.
    /// </summary>
    private static string? Normalize(string? value, int maximum) => string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).Take(maximum).ToArray());
}
