using System.Net;
using System.Net.Sockets;

namespace InternetFailover.Core;

public sealed record GatewayFingerprint(string? Manufacturer, string? Model, string DisplayName, EvidenceConfidence Confidence, IReadOnlyList<TopologyEvidence> Evidence);

/// <summary>
/// Names the local gateway from what it shows without credentials. The observation's OuiPrefix
/// here holds the vendor registered for the gateway's hardware address, not the raw prefix.
/// </summary>
public static class GatewayFingerprintResolver
{
    static readonly (string Token, string Manufacturer)[] Vendors =
    [
        ("Fortinet", "Fortinet"), ("FortiGate", "Fortinet"), ("ARRIS", "ARRIS"), ("SURFboard", "ARRIS"), ("CommScope", "CommScope"),
        ("Ubiquiti", "Ubiquiti"), ("UniFi", "Ubiquiti"), ("MikroTik", "MikroTik"), ("RouterOS", "MikroTik"), ("NETGEAR", "NETGEAR"),
        ("TP-Link", "TP-Link"), ("ASUS", "ASUS"), ("Zyxel", "Zyxel"), ("Technicolor", "Technicolor"), ("Nokia", "Nokia"),
    ];

    /// <summary>
    /// Only gateways on the local network (private or link-local addresses) are probed; public,
    /// loopback and other addresses are never contacted.
    /// </summary>
    public static bool IsSafeGatewayAddress(IPAddress address) => AddressScopeClassifier.Classify(address) is NetworkAddressScope.Private or NetworkAddressScope.LinkLocal;

    /// <summary>
    /// Each kind of evidence that names a known vendor counts once: two or more give High, one
    /// gives Moderate, none leaves the gateway unidentified.
    /// </summary>
    public static GatewayFingerprint Resolve(HardwareFingerprintObservation observation)
    {
        var evidence = new List<TopologyEvidence>();
        string? manufacturer = null;
        if (!string.IsNullOrWhiteSpace(observation.OuiPrefix))
        {
            manufacturer = Vendor(observation.OuiPrefix) ?? observation.OuiPrefix!.Trim();
            evidence.Add(new TopologyEvidence(EvidenceSource.NeighborOui, "Default-gateway hardware address is registered to " + manufacturer));
        }
        var http = Vendor(observation.Server) ?? Vendor(observation.Title);
        if (http is not null) evidence.Add(new TopologyEvidence(EvidenceSource.SafeHttpMetadata, "Gateway management page identifies " + http));
        var tls = Vendor(observation.CertificateSubject) ?? Vendor(observation.CertificateIssuer);
        if (tls is not null) evidence.Add(new TopologyEvidence(EvidenceSource.TlsCertificate, "Gateway certificate identifies " + tls));
        manufacturer = http ?? tls ?? manufacturer;
        if (manufacturer is null) return new(null, null, "Local gateway/router", EvidenceConfidence.Unknown, evidence);
        return new(manufacturer, null, manufacturer + " gateway/router", evidence.Count >= 2 ? EvidenceConfidence.High : EvidenceConfidence.Moderate, evidence);
    }

    static string? Vendor(string? text) => string.IsNullOrWhiteSpace(text) ? null
        : Vendors.Where(v => System.Text.RegularExpressions.Regex.IsMatch(text, @"(?<![A-Za-z0-9])" + System.Text.RegularExpressions.Regex.Escape(v.Token) + @"(?![A-Za-z0-9])", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Select(v => v.Manufacturer).FirstOrDefault();
}

public enum NetworkAddressScope { Unspecified, Loopback, LinkLocal, Private, CarrierGradeNat, Multicast, Reserved, Public }

public static class AddressScopeClassifier
{
    public static NetworkAddressScope Classify(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return b[0] switch
            {
                0 => NetworkAddressScope.Unspecified,
                127 => NetworkAddressScope.Loopback,
                10 => NetworkAddressScope.Private,
                172 when b[1] is >= 16 and <= 31 => NetworkAddressScope.Private,
                192 when b[1] == 168 => NetworkAddressScope.Private,
                169 when b[1] == 254 => NetworkAddressScope.LinkLocal,
                100 when b[1] is >= 64 and <= 127 => NetworkAddressScope.CarrierGradeNat,
                >= 224 and <= 239 => NetworkAddressScope.Multicast,
                >= 240 => NetworkAddressScope.Reserved,
                // Documentation and benchmarking ranges never route on the internet.
                192 when b[1] == 0 && b[2] is 0 or 2 => NetworkAddressScope.Reserved,
                198 when b[1] is 18 or 19 || (b[1] == 51 && b[2] == 100) => NetworkAddressScope.Reserved,
                203 when b[1] == 0 && b[2] == 113 => NetworkAddressScope.Reserved,
                _ => NetworkAddressScope.Public
            };
        if (address.Equals(IPAddress.IPv6None)) return NetworkAddressScope.Unspecified;
        if (address.Equals(IPAddress.IPv6Loopback)) return NetworkAddressScope.Loopback;
        if (address.IsIPv6LinkLocal) return NetworkAddressScope.LinkLocal;
        if (address.IsIPv6Multicast) return NetworkAddressScope.Multicast;
        if ((b[0] & 0xFE) == 0xFC) return NetworkAddressScope.Private;
        if ((b[0] & 0xE0) == 0x20 && !(b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8)) return NetworkAddressScope.Public;
        return NetworkAddressScope.Reserved;
    }
}

public sealed record TopologyPathStructure(int PrivateHopsAfterGateway, int CarrierNatHops, bool DoubleNatLikely, string Summary);

/// <summary>
/// Reads a path trace for the layers between the gateway and the first public hop. The first
/// responding hop is the local gateway; private hops after it point to another NAT or ISP
/// equipment, and 100.64.0.0/10 hops to carrier-grade NAT.
/// </summary>
public static class TopologyPathInterpreter
{
    public static TopologyPathStructure Analyze(IEnumerable<(int Ttl, string Address, bool Responded)> hops)
    {
        var scopes = hops.Where(h => h.Responded).OrderBy(h => h.Ttl)
            .Select(h => IPAddress.TryParse(h.Address, out var ip) ? AddressScopeClassifier.Classify(ip) : NetworkAddressScope.Unspecified)
            .Where(s => s != NetworkAddressScope.Unspecified).ToArray();
        // Only the stretch before the first public hop belongs to the local and access layers.
        var local = scopes.Skip(1).TakeWhile(s => s != NetworkAddressScope.Public).ToArray();
        int privateHops = local.Count(s => s == NetworkAddressScope.Private);
        int carrierHops = local.Count(s => s == NetworkAddressScope.CarrierGradeNat);
        string summary = scopes.Length == 0 ? "No responding hops were observed."
            : $"{privateHops} private hop(s) after the gateway and {carrierHops} carrier-grade NAT hop(s) before the first public hop.";
        return new(privateHops, carrierHops, privateHops > 0, summary);
    }
}
