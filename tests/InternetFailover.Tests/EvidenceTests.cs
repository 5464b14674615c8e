/*
 * Exercises the evidence and hardware-fingerprint code of the core library through its public
 * entry points. It covers hash-chained event lines and the validator that screens hardware
 * definition JSON. It also covers the catalog, which matches observations against definitions and
 * loads an installed generation from disk, and the factory and throttle that reduce an observation
 * to normalized fields and limit resending. Each test builds its own inputs, mostly from the
 * shared Definitions string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Tests;

public class EvidenceTests
{
    /// <summary>
    /// Two entries: one with both an OUI prefix and a Server-header pattern, so a device can earn
    /// one or two pieces of evidence, and one with no match criteria that none of the observations
    /// below matches.
    /// </summary>
    const string Definitions = """{"schemaVersion":1,"kind":"hardware","entries":[{"displayName":"Fortinet FortiGate","manufacturer":"Fortinet","model":"60F","ouiPrefixes":["78:18:EC"],"serverContains":["FortiGate"]},{"displayName":"Nothing to match"}]}""";

    [Fact]
    public void Evidence_chain_links_lines_and_detects_tampering()
    {
        var chain = new EvidenceChain("session");
        var first = chain.Create("primary-outage-start", new { adapter = "Ethernet" }, DateTimeOffset.UtcNow, 1);
        var second = chain.Create("primary-outage-end", new { seconds = 5 }, DateTimeOffset.UtcNow, 2);
        using var document = JsonDocument.Parse(first);
        Assert.Equal("primary-outage-start", document.RootElement.GetProperty("eventName").GetString());
        var firstHash = document.RootElement.GetProperty("hash").GetString();
        Assert.True(EvidenceChain.Verify(first));
        // The second line verifies only against the first line's hash, which is what links the
        // chain; the next assertion shows that any other previous hash fails.
        Assert.True(EvidenceChain.Verify(second, firstHash));
        Assert.False(EvidenceChain.Verify(second, new string('0', 64)));
        // Editing payload text after creation breaks the stored hash, and a line lacking the hash
        // fields is reported as unverified instead of throwing.
        Assert.False(EvidenceChain.Verify(first.Replace("Ethernet", "Wi-Fi")));
        Assert.False(EvidenceChain.Verify("""{"eventName":"x"}"""));
    }

    /// <summary>
    /// Each row pairs definition JSON with text expected in the error message, or null where
    /// validation must pass: GET, a 100 ms timeout and a three-octet prefix pass, while an entries
    /// object instead of an array, a headers field, POST, a path starting with two slashes, a zero
    /// response limit, a 5001 ms timeout, a two-octet prefix or an empty pattern are refused.
    /// </summary>
    [Theory]
    [InlineData("""{"entries":[{"ouiPrefixes":["00:1A:2B"],"method":"GET","timeoutMilliseconds":100}]}""", null)]
    [InlineData("""{"entries":{}}""", "bounded entries")]
    [InlineData("""{"entries":[{"probe":{"headers":{}}}]}""", "Unsafe hardware definition field: headers")]
    [InlineData("""{"entries":[{"method":"POST"}]}""", "GET or HEAD")]
    [InlineData("""{"entries":[{"path":"//evil.example/x"}]}""", "local relative")]
    [InlineData("""{"entries":[{"maximumResponseBytes":0}]}""", "response limit")]
    [InlineData("""{"entries":[{"timeoutMilliseconds":5001}]}""", "timeout")]
    [InlineData("""{"entries":[{"ouiPrefixes":["00:1A"]}]}""", "MA-L")]
    [InlineData("""{"entries":[{"titleContains":[""]}]}""", "invalid pattern")]
    public void Definition_validator_refuses_unsafe_entries(string json, string? error)
    {
        using var document = JsonDocument.Parse(json);
        // Record.Exception lets passing and failing rows share one test; a failure must be exactly
        // InvalidDataException.
        var exception = Record.Exception(() => HardwareDefinitionValidator.Validate(document.RootElement));
        if (error is null) Assert.Null(exception);
        else Assert.Contains(error, Assert.IsType<InvalidDataException>(exception).Message);
    }

    [Fact]
    public void Catalog_matches_by_evidence_count()
    {
        var catalog = HardwareFingerprintCatalog.Parse(Encoding.UTF8.GetBytes(Definitions));
        // A bare-hex OUI plus a Server text containing FortiGate hit the first entry twice, giving
        // High confidence with two evidence items; the prefix alone, written with dashes and a
        // fourth octet, gives Moderate; unrelated values give null.
        var both = catalog.Match(new("7818EC", "FortiGate-60F", null, null, null))!;
        Assert.Equal(("Fortinet FortiGate", EvidenceConfidence.High, 2), (both.DisplayName, both.Confidence, both.Evidence.Count));
        Assert.Equal(EvidenceConfidence.Moderate, catalog.Match(new("78-18-EC-01", null, null, null, null))!.Confidence);
        Assert.Null(catalog.Match(new("001122", "nginx", null, null, null)));
        // The privacy fingerprint is built from normalized input, so separators, letter case and
        // surrounding spaces do not change it.
        Assert.Equal(HardwareFingerprintCatalog.CreatePrivacyFingerprint(new("78:18:ec", "FortiGate", null, null, null)),
            HardwareFingerprintCatalog.CreatePrivacyFingerprint(new("7818EC", " fortigate ", null, null, null)));
    }

    [Fact]
    public void Catalog_loads_only_a_verified_generation_inside_the_root()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var generation = Path.Combine(root, "v1-abc");
        Directory.CreateDirectory(generation);
        var bytes = Encoding.UTF8.GetBytes(Definitions);
        File.WriteAllBytes(Path.Combine(generation, "hardware.json"), bytes);
        void Current(string directory, string hash) => File.WriteAllText(Path.Combine(root, "current.json"),
            JsonSerializer.Serialize(new { version = 1, directory, hashes = new Dictionary<string, string> { ["hardware"] = hash } }));
        // Uppercase hex SHA-256 of exactly the bytes written to hardware.json, as current.json is
        // expected to record it.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var observation = new HardwareFingerprintObservation("7818EC", null, null, null, null);

        Current(generation, hash);
        Assert.NotNull(HardwareFingerprintCatalog.LoadInstalled(root).Match(observation));
        Current(generation, new string('0', 64));
        // A hash mismatch still returns a catalog, but one that matches nothing.
        Assert.Null(HardwareFingerprintCatalog.LoadInstalled(root).Match(observation));
        Current(Path.GetTempPath(), hash);
        // A directory outside the root is refused and the shared Empty instance comes back.
        Assert.Same(HardwareFingerprintCatalog.Empty, HardwareFingerprintCatalog.LoadInstalled(root));
    }

    [Fact]
    public void Equipment_observation_keeps_only_normalized_fields()
    {
        // The five-character prefix is incomplete and dropped; tokens come from the Server value
        // and the certificate CN, not the ASUSTeK text, and the ASN is uppercased.
        var observation = EquipmentObservationFactory.Create(new("78:18:E", "FortiGate", "ASUSTeK login", null, "CN=Fortinet CA"), 3, "as7922", EvidenceConfidence.Moderate, true);
        Assert.Null(observation.OuiPrefix);
        Assert.Equal(["Fortinet", "FortiGate"], observation.ProductTokens);
        Assert.Equal(("AS7922", "Moderate", true, true), (observation.IspAsn, observation.GatewayConfidence, observation.HttpMetadataPresent, observation.TlsMetadataPresent));
        Assert.Matches("^[0-9a-f]{32}$", observation.Fingerprint);
        Assert.Null(EquipmentObservationFactory.Create(new(null, null, null, null, null), 0, "AS0", EvidenceConfidence.Unknown, false).IspAsn);

        var throttle = new EquipmentObservationThrottle();
        var now = DateTimeOffset.UtcNow;
        // The same observation is held back 23 hours later, and one differing only in
        // DefinitionMatched is held at 10 minutes but sent at 31.
        Assert.True(throttle.ShouldSend(observation, now));
        Assert.False(throttle.ShouldSend(observation, now.AddHours(23)));
        Assert.False(throttle.ShouldSend(observation with { DefinitionMatched = false }, now.AddMinutes(10)));
        Assert.True(throttle.ShouldSend(observation with { DefinitionMatched = false }, now.AddMinutes(31)));
    }
}
