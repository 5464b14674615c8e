/*
 * Checks the rules behind the status window without opening it. Covers the health report text
 * built from status JSON, validation of manual update metadata and downloaded installers, the live
 * message rates read from sidecar JSON, and the redaction and daily cap of diagnostics. These are
 * plain Facts that run outside the field too. The class joins the window collection because the
 * diagnostics test writes under the shared data root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Status.Tests;

[Collection("window")]
public class RuleTests
{
    static string Report(string json)
    {
        // The document is disposed when this method returns, so Format must have built the whole
        // report string by then.
        using var document = JsonDocument.Parse(json);
        return HealthReportFormatter.Format(document.RootElement);
    }

    [Fact]
    public void Report_falls_back_when_measurements_are_missing()
    {
        // Both paths are down, the timestamp does not parse and the DOCSIS data is invalid. The
        // report must still render, using fallback wording instead of dropping sections.
        var report = Report("""{"primaryHealthy":false,"backupHealthy":false,"timestamp":"not a date","docsis":{"Valid":false}}""");
        Assert.Contains("Overall: No working internet path was detected.", report);
        Assert.Contains("Active path: Unknown", report);
        Assert.DoesNotContain("Observed:", report);
        Assert.DoesNotContain("THIS COMPUTER AND LOCAL NETWORK", report);
        Assert.Contains("Local gateway / firewall: Equipment identification is not available yet", report);
        Assert.Contains("Provider observed at public exit: Attribution is not available yet.", report);
        Assert.Contains("Upstream modem / ONT: Not directly identified", report);
        Assert.Contains("CONNECTION QUALITY", report);
        Assert.EndsWith("You may remove them before sharing publicly.", report);

        // With the backup up and a modem model given, a named modem line replaces the generic
        // upstream modem line.
        var backup = Report("""{"primaryHealthy":false,"backupHealthy":true,"docsis":{"Valid":true,"Model":"s33","DownstreamPowerDbmv":11,"DownstreamSnrDb":40}}""");
        Assert.Contains("The primary connection is down; the backup is carrying traffic.", backup);
        Assert.Contains("Cable modem: ARRIS SURFboard S33 DOCSIS 3.1 Cable Modem (s33)", backup);
        Assert.Contains("Signal interpretation: Signal levels deserve review", backup);
        Assert.DoesNotContain("Upstream modem / ONT", backup);
        // Valid DOCSIS data with only downstream power set counts as incomplete rather than as a
        // fault.
        Assert.Contains("incomplete data is not a signal fault", Report("""{"docsis":{"Valid":true,"DownstreamPowerDbmv":1}}"""));
    }

    [Fact]
    public void Report_lists_path_hops_with_their_scope()
    {
        // Hop 2 has no address and did not respond. The 192.168 private, 100.64 shared
        // carrier-grade NAT and public addresses each get their own scope label, or none.
        var report = Report("""{"pathTrace":{"Target":"1.1.1.1","Hops":[{"Ttl":1,"Address":"192.168.100.1","BestMs":1,"Responded":true},{"Ttl":2,"Responded":false},{"Ttl":3,"Address":"100.64.1.1","BestMs":9,"Responded":true},{"Ttl":4,"Address":"1.1.1.1","BestMs":12,"Responded":true}]}}""");
        Assert.Contains("  Hop 1: 192.168.100.1 (private network) — 1 ms", report);
        Assert.Contains("  Hop 2: did not answer", report);
        Assert.Contains("  Hop 3: 100.64.1.1 (carrier-grade NAT, shared ISP address) — 9 ms", report);
        Assert.Contains("  Hop 4: 1.1.1.1 — 12 ms", report);
    }

    /// <summary>
    /// Defaults build metadata that passes: version 2.0.0, a URL on the update host, 64 'a'
    /// characters as the hash and 10 bytes. An empty sha selects that hash, so each test varies one
    /// field from a valid baseline.
    /// </summary>
    static string Manual(string version = "2.0.0", string? url = null, string sha = "", long bytes = 10, bool unsigned = true, string notes = "n") =>
        JsonSerializer.Serialize(new { version, url = url ?? $"https://updates.example/download/InternetHealthIQ-Setup-{version}.exe", sha256 = sha.Length == 0 ? new string('a', 64) : sha, bytes, unsigned, notes });

    [Fact]
    public void Manual_update_metadata_must_name_the_update_host_and_a_sane_payload()
    {
        var installed = new Version(1, 0, 0);
        // With 1.0.0 installed and 2.0.0 offered, Parse returns an offer with the version, the
        // unsigned flag and the expected size.
        var offer = ManualUpdatePolicy.Parse(Manual(), installed)!;
        Assert.Equal((new Version(2, 0, 0), true, 10L), (offer.Version, offer.Unsigned, offer.ExpectedBytes));
        // An offer no newer than the installed version is not an error: Parse returns null.
        Assert.Null(ManualUpdatePolicy.Parse(Manual("1.0.0"), installed));
        // The same file name on a different host is rejected.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.Parse(Manual(url: "https://service.example/download/InternetHealthIQ-Setup-2.0.0.exe"), installed));
        // 'z' is not a hex digit, so this 64-character hash is malformed.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.Parse(Manual(sha: new string('z', 64)), installed));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.Parse(Manual(bytes: 0), installed));
        // 2001 characters of notes exceed the limit.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.Parse(Manual(notes: new string('x', 2001)), installed));
        // 16,385 characters are rejected on size even though they are only whitespace.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.Parse(new string(' ', 16_385), installed));
        // An unsigned offer throws unless the unsigned install was approved; with approval the
        // call returns normally.
        Assert.Throws<InvalidOperationException>(() => ManualUpdatePolicy.RequireConsent(offer, unsignedApproved: false));
        ManualUpdatePolicy.RequireConsent(offer, unsignedApproved: true);
        // Prerelease and build suffixes are dropped, and a string with no version gives 0.0.0.0.
        Assert.Equal(new Version(1, 2, 3), UpdateChecker.InstalledVersion("1.2.3-beta+abc"));
        Assert.Equal(new Version(0, 0, 0, 0), UpdateChecker.InstalledVersion("dev"));
    }

    [Fact]
    public async Task Downloaded_installer_must_match_the_offered_size_and_hash()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "installer");
        // Lowercase hex SHA-256 of the nine bytes of "installer", so the offer's size of 9 and its
        // hash both match the file.
        var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        var offer = new UpdateOffer(new Version(2, 0), "https://updates.example/x", hash, "", true, 9);
        await ManualUpdatePolicy.VerifyPayloadAsync(path, offer, CancellationToken.None);
        // A wrong size alone or a wrong hash alone is enough to fail verification.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManualUpdatePolicy.VerifyPayloadAsync(path, offer with { ExpectedBytes = 8 }, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManualUpdatePolicy.VerifyPayloadAsync(path, offer with { Sha256 = new string('0', 64) }, CancellationToken.None));
    }

    [Fact]
    public void Live_rates_count_only_fresh_active_sidecars_of_their_receiver()
    {
        var now = DateTimeOffset.UtcNow;
        string Band(string role, string id, bool active, DateTimeOffset at, double rate) => JsonSerializer.Serialize(new { role, receiverId = id, active, updatedAt = at, messagesPerSecond = rate });
        // A 4-second-old sidecar counts and a 6-second-old one does not, so the freshness cut-off
        // lies between those ages.
        Assert.Equal(12.5, BandLiveRate.Parse(Band("adsb", "a1", true, now.AddSeconds(-4), 12.5), "adsb", "a1", now));
        Assert.Null(BandLiveRate.Parse(Band("adsb", "a1", true, now.AddSeconds(-6), 12.5), "adsb", "a1", now));
        // A sidecar counts only if it is active and matches both the role and the receiver id.
        Assert.Null(BandLiveRate.Parse(Band("adsb", "a1", false, now, 12.5), "adsb", "a1", now));
        Assert.Null(BandLiveRate.Parse(Band("uat", "a1", true, now, 12.5), "adsb", "a1", now));
        // A receiver id holding a path segment gives null.
        Assert.Null(BandLiveRate.Read("adsb", "../a1", now));
        // Rates are summed, so 12.5 + 3.25 shows as 15.75. One unknown rate makes the total
        // Unavailable, and an empty list reads No receiver.
        Assert.Equal("15.75", BandLiveRate.Format([12.5, 3.25]));
        Assert.Equal("Unavailable", BandLiveRate.Format([12.5, null]));
        Assert.Equal("No receiver", BandLiveRate.Format([]));

        string Vdl2(int port, bool active, DateTimeOffset at, double rate) => JsonSerializer.Serialize(new { localPort = port, active, updatedAt = at, messagesPerSecond = rate });
        Assert.Equal(3.5, Vdl2LiveRate.Parse(Vdl2(5555, true, now, 3.5), 5555, now));
        Assert.Null(Vdl2LiveRate.Parse(Vdl2(5556, true, now, 3.5), 5555, now));
        // An update stamped 6 seconds in the future is rejected as well as a stale one.
        Assert.Null(Vdl2LiveRate.Parse(Vdl2(5555, true, now.AddSeconds(6), 3.5), 5555, now));
        // Duplicate ports count once: 5555 and 5556 give 3.5 + 1.5 = 5.0.
        Assert.Equal(5.0, Vdl2LiveRate.Total([5555, 5555, 5556], port => port == 5555 ? 3.5 : 1.5));
        // Any port without a rate makes the total null, and so does an empty port list.
        Assert.Null(Vdl2LiveRate.Total([5555, 5556], port => port == 5555 ? 3.5 : null));
        Assert.Null(Vdl2LiveRate.Total([], _ => 1));
    }

    [Fact]
    public void Diagnostics_are_redacted_when_queued_and_capped_per_day()
    {
        var queue = Path.Combine(AppPaths.Queue, "diagnostics-pending");
        // The existing queue files are recorded so Single can find the one file this call adds.
        var before = Directory.Exists(queue) ? Directory.GetFiles(queue, "*.json").ToHashSet() : [];
        // The message holds an email address, an IP address and a Windows path, and each must come
        // out as a placeholder. The event name loses its spaces and punctuation.
        UiDiagnosticLog.WriteRemoteIssue("update check failed!", new InvalidOperationException(@"mail me@example.com from 10.1.2.3 about C:\Users\me\setup.exe"), "updates");
        var queued = Directory.GetFiles(queue, "*.json").Single(f => !before.Contains(f));
        var item = JsonDocument.Parse(File.ReadAllText(queued)).RootElement;
        // Deleted before the asserts so the queued item is removed even when an assert fails.
        File.Delete(queued);
        Assert.Equal("updatecheckfailed", item.GetProperty("event").GetString());
        Assert.Equal("mail [email] from [ip] about [path]", item.GetProperty("message").GetString());

        var today = Path.Combine(AppPaths.Diagnostics, $"ui-{DateTime.UtcNow:yyyy-MM-dd}.jsonl");
        // Today's UI log is saved here and restored in finally, so the file is left as it was
        // found.
        var original = File.Exists(today) ? File.ReadAllBytes(today) : null;
        try
        {
            // 10 bytes under the 5 MiB cap: the next write is still accepted and crosses it.
            File.WriteAllText(today, new string('x', 5 * 1024 * 1024 - 10));
            UiDiagnosticLog.Write("first-over-the-cap");
            var capped = new FileInfo(today).Length;
            Assert.True(capped >= 5 * 1024 * 1024);
            // Once the file is at or over the cap, further writes that day are dropped, so its
            // length stays the same.
            UiDiagnosticLog.Write("dropped");
            Assert.Equal(capped, new FileInfo(today).Length);
        }
        finally
        {
            if (original is null) File.Delete(today); else File.WriteAllBytes(today, original);
        }
    }
}
