/*
 * Checks the pure topology helpers with fixed inputs: address scope classification, reading a hop
 * list for NAT layers, deciding which gateway addresses may be probed, naming a gateway's maker
 * from fingerprint evidence, and parsing ISP attribution from JSON with org and country fields.
 */
using System.Net;
using System.Text;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

public class TopologyTests
{
    [Theory]
    [InlineData("192.168.100.1", NetworkAddressScope.Private)]
    [InlineData("172.31.0.1", NetworkAddressScope.Private)]
    [InlineData("172.32.0.1", NetworkAddressScope.Public)]
    [InlineData("100.64.0.1", NetworkAddressScope.CarrierGradeNat)]
    [InlineData("169.254.1.1", NetworkAddressScope.LinkLocal)]
    [InlineData("127.0.0.1", NetworkAddressScope.Loopback)]
    [InlineData("224.0.0.1", NetworkAddressScope.Multicast)]
    [InlineData("203.0.113.5", NetworkAddressScope.Reserved)]
    [InlineData("::ffff:10.0.0.1", NetworkAddressScope.Private)]
    [InlineData("fd00::1", NetworkAddressScope.Private)]
    [InlineData("fe80::1", NetworkAddressScope.LinkLocal)]
    [InlineData("2001:db8::1", NetworkAddressScope.Reserved)]
    [InlineData("2606:4700::1111", NetworkAddressScope.Public)]
    [InlineData("8.8.8.8", NetworkAddressScope.Public)]
    public void Address_scope_is_classified(string address, NetworkAddressScope scope)
        => Assert.Equal(scope, AddressScopeClassifier.Classify(IPAddress.Parse(address)));

    [Fact]
    public void Path_interpreter_counts_layers_between_gateway_and_first_public_hop()
    {
        var structure = TopologyPathInterpreter.Analyze([(1, "192.168.1.1", true), (2, "*", false), (3, "10.0.0.1", true), (4, "100.64.0.1", true), (5, "8.8.4.4", true), (6, "10.9.9.9", true)]);
        Assert.Equal((1, 1, true), (structure.PrivateHopsAfterGateway, structure.CarrierNatHops, structure.DoubleNatLikely));
        // A gateway followed straight by a public hop yields no extra layers.
        var plain = TopologyPathInterpreter.Analyze([(1, "192.168.1.1", true), (2, "8.8.4.4", true)]);
        Assert.Equal((0, 0, false), (plain.PrivateHopsAfterGateway, plain.CarrierNatHops, plain.DoubleNatLikely));
        Assert.Equal("No responding hops were observed.", TopologyPathInterpreter.Analyze([]).Summary);
    }

    [Fact]
    public void Gateway_resolver_probes_only_local_gateways_and_counts_evidence()
    {
        // Private and link-local gateways may be probed; public and loopback addresses may not.
        Assert.True(GatewayFingerprintResolver.IsSafeGatewayAddress(IPAddress.Parse("192.168.100.1")));
        Assert.True(GatewayFingerprintResolver.IsSafeGatewayAddress(IPAddress.Parse("fe80::1")));
        Assert.False(GatewayFingerprintResolver.IsSafeGatewayAddress(IPAddress.Parse("8.8.8.8")));
        Assert.False(GatewayFingerprintResolver.IsSafeGatewayAddress(IPAddress.Loopback));

        // Two pieces of evidence naming the same maker give High confidence.
        var fortinet = GatewayFingerprintResolver.Resolve(new("Fortinet, Inc.", null, "FortiGate - Login", null, null));
        Assert.Equal(("Fortinet", EvidenceConfidence.High, 2), (fortinet.Manufacturer, fortinet.Confidence, fortinet.Evidence.Count));
        // A certificate subject alone maps to ARRIS with only Moderate confidence.
        var tlsOnly = GatewayFingerprintResolver.Resolve(new(null, "lighttpd", null, "CN=SURFboard", null));
        Assert.Equal(("ARRIS", EvidenceConfidence.Moderate), (tlsOnly.Manufacturer, tlsOnly.Confidence));
        // Generic server and title text name no maker, so the generic display name and Unknown
        // confidence result.
        var unknown = GatewayFingerprintResolver.Resolve(new(null, "nginx", "Login", null, null));
        Assert.Equal(("Local gateway/router", EvidenceConfidence.Unknown), (unknown.DisplayName, unknown.Confidence));
    }

    /// <summary>
    /// The ASN is read from the AS prefix and the rest becomes the organization. Country text is
    /// trimmed. AS0 is rejected while its organization is kept, and a bare ASN or an empty country
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"org":"AS64500 Field Cable Co","country":" us\n"}""", 64500, "Field Cable Co", "us")]
    [InlineData("""{"org":"AS0 Nobody"}""", null, "Nobody", null)]
    [InlineData("""{"org":"AS64500","country":""}""", 64500, null, null)]
    public void Isp_attribution_validates_asn_and_bounds_text(string json, int? asn, string? organization, string? country)
        => Assert.Equal(new IspAttribution(asn, organization, country), IspAttributionParser.ParseIpInfo(Encoding.UTF8.GetBytes(json)));
}
