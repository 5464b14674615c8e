/*
 * Builds an ordered list of topology nodes describing the path from this Windows machine to the
 * internet, using only local interface data, an ARP lookup, plain HTTP and TLS requests to the
 * gateway, path-trace results and public ISP attribution. DiscoverAsync adds the nodes in a fixed
 * order: endpoint, LAN interface, an optional Wi-Fi access point, router/firewall, an optional
 * tunnel layer, access equipment, ISP network and internet destination. The gateway node's
 * identity comes from ProbeGatewayAsync and ReadGatewayOuiAsync, is matched against an installed
 * hardware catalog and a resolver, and can be overridden by owner-supplied values. Any failure
 * other than caller cancellation yields an empty snapshot with an error text instead of an
 * exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using InternetFailover.Core;

namespace InternetFailover.Monitor;

/// <summary>
/// Builds an evidence-bounded physical topology from read-only Windows and TCP/TLS measurements.
/// No credentials, routes, adapter configurations, or privileged device commands are used.
/// </summary>
internal static partial class TopologyDiscoveryCollector
{
    public static async Task<Result> DiscoverAsync(
        string adapterName,
        string gatewayText,
        bool gatewayHealthy,
        PathTraceCollector.Result trace,
        PathTraceCollector.Result traceIpv6,
        TimeSpan timeout,
        CancellationToken token,
        string? reportedGatewayManufacturer = null,
        string? reportedGatewayModel = null,
        string? reportedIspName = null)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Looks the adapter up by name, ignoring case. When no adapter matches, nic stays null
            // and the LAN node below gets a generic label, Unknown confidence and a not-healthy
            // flag.
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
            // The endpoint node is always first and always marked healthy, because it describes
            // the machine running this code.
            var nodes = new List<TopologyNode>
            {
                new(TopologyRole.Endpoint, "Windows endpoint", null, null, EvidenceConfidence.High, new[]{new TopologyEvidence(EvidenceSource.WindowsApi, "Collected from local Windows networking APIs")}, null, true)
            };
            nodes.Add(new(TopologyRole.LanInterface, nic == null ? "LAN interface" : FriendlyInterface(nic), null, null,
                nic == null ? EvidenceConfidence.Unknown : EvidenceConfidence.High,
                nic is null ? Array.Empty<TopologyEvidence>() : new[]{new TopologyEvidence(EvidenceSource.WindowsApi, $"Active {nic.NetworkInterfaceType} interface; link state {nic.OperationalStatus}")}, null, nic?.OperationalStatus == OperationalStatus.Up));
            // An access point node is added only for a Wi-Fi adapter. A wired adapter goes
            // straight from the LAN node to the router node.
            if (nic?.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) nodes.Add(new(TopologyRole.AccessPoint, "Wi-Fi access point", null, null, EvidenceConfidence.High, new[]{new TopologyEvidence(EvidenceSource.WindowsApi, "The active LAN interface uses Wi-Fi")}, "The access point may be integrated with the router or may be a separate mesh/access-point layer."));

            // These defaults survive when the gateway text does not parse or fails the address
            // check, so the router node then shows a generic name with Unknown confidence and no
            // evidence.
            GatewayFingerprint localFingerprint = new(null, null, "Local gateway/router", EvidenceConfidence.Unknown, Array.Empty<TopologyEvidence>());
            string? localObservationFingerprint = null;
            var localObservationBase = new HardwareFingerprintObservation(null, null, null, null, null);
            bool hardwareFingerprintMatched = false;
            if (IPAddress.TryParse(gatewayText, out var gateway) && GatewayFingerprintResolver.IsSafeGatewayAddress(gateway))
            {
                // The HTTP/TLS probe and the ARP lookup run one after another, and each has its
                // own timeout, so this block can take several timeouts in total.
                var identity = await ProbeGatewayAsync(gateway, timeout, token);
                var oui = await ReadGatewayOuiAsync(gateway, timeout, token);
                // Only one hard-coded prefix is turned into a vendor name. Any other prefix, or
                // none, gives the resolver a null vendor.
                var vendorOui = oui is "7818EC" ? "Fortinet, Inc." : null;
                var installedCatalog = HardwareFingerprintCatalog.LoadInstalled(DefinitionUpdater.RootDirectory);
                localObservationBase = new(oui, identity.Server, identity.Title,
                    identity.CertificateSubject, identity.CertificateIssuer);
                // The catalog is matched on the raw prefix, while the resolver below only sees the
                // mapped vendor name.
                var matchedHardware = installedCatalog.Match(localObservationBase);
                localFingerprint = GatewayFingerprintResolver.Resolve(new(
                    vendorOui, identity.Server, identity.Title,
                    identity.CertificateSubject, identity.CertificateIssuer));
                hardwareFingerprintMatched = matchedHardware is not null;
                // A catalog match replaces the resolver's result only when its confidence is at
                // least as high, using the enum's ordering. Otherwise, if anything at all was
                // observed, a fingerprint of the unmatched observation is kept for the snapshot.
                if (matchedHardware is not null && matchedHardware.Confidence >= localFingerprint.Confidence)
                    localFingerprint = new(matchedHardware.Manufacturer, matchedHardware.Model,
                        matchedHardware.DisplayName, matchedHardware.Confidence, matchedHardware.Evidence);
                else if (new[] { oui, identity.Server, identity.Title, identity.CertificateSubject, identity.CertificateIssuer }.Any(x => !string.IsNullOrWhiteSpace(x)))
                    localObservationFingerprint = EquipmentObservationFactory.Create(localObservationBase, 0, null,
                        localFingerprint.Confidence, false).Fingerprint;
            }
            // Owner-supplied identity overrides whatever was probed and is marked High confidence.
            // The probed evidence is kept, with the owner's statement appended.
            if (!string.IsNullOrWhiteSpace(reportedGatewayManufacturer) || !string.IsNullOrWhiteSpace(reportedGatewayModel))
            {
                var evidence = localFingerprint.Evidence.Concat(new[] { new TopologyEvidence(EvidenceSource.SiteSeed, "Gateway identity supplied by the site owner") }).ToArray();
                // A blank manufacturer falls back to the probed manufacturer, then to "Reported";
                // a blank model counts as none.
                var mfg = string.IsNullOrWhiteSpace(reportedGatewayManufacturer) ? localFingerprint.Manufacturer ?? "Reported" : reportedGatewayManufacturer.Trim();
                var model = string.IsNullOrWhiteSpace(reportedGatewayModel) ? null : reportedGatewayModel.Trim();
                // With manufacturer "Acme" and model "X1" this gives "Acme X1". With no model it
                // gives "Acme gateway/firewall". A series word is inserted before the model only
                // for one vendor name.
                var name = model is null ? mfg + " gateway/firewall" : mfg + " " + (mfg.Contains("Fortinet", StringComparison.OrdinalIgnoreCase) ? "FortiGate " : "") + model;
                localFingerprint = new GatewayFingerprint(mfg, model, name, EvidenceConfidence.High, evidence);
            }
            nodes.Add(new(TopologyRole.RouterFirewall, localFingerprint.DisplayName, localFingerprint.Manufacturer, localFingerprint.Model, localFingerprint.Confidence, localFingerprint.Evidence, null, gatewayHealthy));

            // Counts any IPv6 unicast address that is not link-local as global. A missing adapter
            // gives false.
            bool hasGlobalIpv6 = nic?.GetIPProperties().UnicastAddresses.Any(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !x.Address.IsIPv6LinkLocal) == true;
            bool routedIpv6 = traceIpv6?.Hops.Any(x => x.Responded) == true;
            // The tunnel search covers all interfaces, not just the named adapter: it takes the
            // first one that is up and has at least one unicast address.
            var vpn = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType == NetworkInterfaceType.Tunnel && x.GetIPProperties().UnicastAddresses.Any());
            if (vpn is not null) nodes.Add(new(TopologyRole.Vpn, "Active tunnel/VPN layer", null, null, EvidenceConfidence.Low, new[]{new TopologyEvidence(EvidenceSource.WindowsApi, "An active Windows tunnel interface is present")}, "Tunnel presence does not prove that the measured default route uses it."));

            // A null trace is analysed as an empty hop list.
            var structure = TopologyPathInterpreter.Analyze(trace?.Hops.Select(x => (x.Ttl, x.Address, x.Responded)) ?? Array.Empty<(int, string, bool)>());
            // The label prefers carrier NAT, then likely double NAT, then a generic upstream
            // label. The confidence rises to Low only when the trace showed private hops after the
            // gateway or carrier NAT hops.
            nodes.Add(new(TopologyRole.AccessEquipment,
                structure.CarrierNatHops > 0 ? "Carrier-grade NAT / ISP access layer" :
                structure.DoubleNatLikely ? "Additional private gateway/NAT or ISP access equipment" : "Upstream ISP access equipment",
                null, null,
                structure.PrivateHopsAfterGateway + structure.CarrierNatHops > 0 ? EvidenceConfidence.Low : EvidenceConfidence.Unknown,
                structure.PrivateHopsAfterGateway + structure.CarrierNatHops > 0 ? new[]{new TopologyEvidence(EvidenceSource.PathTrace, structure.Summary)} : Array.Empty<TopologyEvidence>(),
                "Exact upstream equipment cannot be identified reliably without credentials; it may be bridged, bypassed, integrated, or part of carrier NAT."));

            // Picks the responding hop with the lowest TTL whose address parses and is classified
            // as public.
            var firstPublic = trace?.Hops.OrderBy(x => x.Ttl).FirstOrDefault(x => x.Responded && IPAddress.TryParse(x.Address, out var ip) && AddressScopeClassifier.Classify(ip) == NetworkAddressScope.Public);
            var attributionEvidence = new List<TopologyEvidence>();
            if (firstPublic is not null) attributionEvidence.Add(new TopologyEvidence(EvidenceSource.PathTrace, "A public routed hop was observed after the local visibility boundary"));
            if (!string.IsNullOrWhiteSpace(reportedIspName)) attributionEvidence.Add(new TopologyEvidence(EvidenceSource.SiteSeed, "ISP identity supplied by the site owner"));
            // Attribution is queried even when an ISP name was supplied, so the ASN and
            // organisation still reach the node and the observation.
            var attribution = await IspAttributionCollector.ReadAsync(timeout, token);
            if (attribution.Asn is not null || attribution.Organization is not null)
                attributionEvidence.Add(new TopologyEvidence(EvidenceSource.PublicAttribution, $"Public exit attributed to AS{attribution.Asn}: {attribution.Organization}"));
            // An owner-supplied ISP name takes precedence over public attribution, and the
            // confidence chain below mirrors that order: High, then Moderate with an ASN, Low with
            // only a public hop, otherwise Unknown.
            var isp = string.IsNullOrWhiteSpace(reportedIspName) ? attribution.Organization ?? "ISP access/edge network" : reportedIspName.Trim();
            // The node's manufacturer slot carries the attributed organisation and its model slot
            // carries "AS" plus the ASN, even when the display name comes from the owner.
            nodes.Add(new(TopologyRole.IspNetwork, isp, attribution.Organization, attribution.Asn is null ? null : $"AS{attribution.Asn}", string.IsNullOrWhiteSpace(reportedIspName) ? attribution.Asn is not null ? EvidenceConfidence.Moderate : firstPublic is null ? EvidenceConfidence.Unknown : EvidenceConfidence.Low : EvidenceConfidence.High, attributionEvidence, firstPublic is null ? "No responding public hop was available for credential-free attribution." : null));

            // The destination node's confidence depends only on the IPv4 trace. The IPv6 results
            // only choose its note.
            nodes.Add(new(TopologyRole.InternetDestination, "Internet measurement destination",
                null, null,
                trace?.Hops.Any(x => x.Responded) == true ? EvidenceConfidence.Moderate : EvidenceConfidence.Unknown,
                trace?.Hops.Any(x => x.Responded) == true ? new[]{new TopologyEvidence(EvidenceSource.PathTrace, "Bounded path trace produced responding hops")} : Array.Empty<TopologyEvidence>(),
                routedIpv6 ? "Both IPv4 and IPv6 routed paths produced responding hops." : hasGlobalIpv6 ? "The LAN has global IPv6 capability, but no responding IPv6 routed path was confirmed." : null));

            // A null attribution error, or the exact text "attribution unavailable", is not
            // reported. Any other attribution error is prefixed and returned alongside a
            // successful snapshot.
            var error = attribution.Error is null or "attribution unavailable" ? null : "ISP attribution: " + attribution.Error;
            var snapshot = new TopologySnapshot(2, DateTimeOffset.UtcNow, nodes, "No credentials, full MAC addresses, serial numbers, or local/public IP addresses", localObservationFingerprint);
            // The observation is built even when the gateway was never probed. In that case it
            // carries all-null hardware fields, plus the definitions version and the ASN text.
            var observation = EquipmentObservationFactory.Create(localObservationBase,
                DefinitionUpdater.ReadStatus().Version, attribution.Asn?.ToString(), localFingerprint.Confidence,
                hardwareFingerprintMatched);
            // Elapsed time is rounded to one decimal place of milliseconds, so 12.34 ms becomes
            // 12.3.
            return new Result(snapshot, Math.Round(stopwatch.Elapsed.TotalMilliseconds, 1), error, observation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // The catch clause rethrows cancellation only when the caller's own token was
            // cancelled. Cancellation from anything else, and every other exception, ends up here
            // as an empty snapshot with no observation.
            return new Result(new TopologySnapshot(1, DateTimeOffset.UtcNow, Array.Empty<TopologyNode>(),
                "No credentials, full MAC addresses, serial numbers, or local/public IP addresses", null),
                Math.Round(stopwatch.Elapsed.TotalMilliseconds, 1),
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Every Ethernet variant collapses to "Ethernet LAN". Any other type uses its enum name, such
    /// as "Tunnel LAN".
    /// </summary>
    private static string FriendlyInterface(NetworkInterface nic) => nic.NetworkInterfaceType switch
    {
        NetworkInterfaceType.Wireless80211 => "Wi-Fi LAN",
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "Ethernet LAN",
        _ => nic.NetworkInterfaceType + " LAN"
    };

    private static async Task<Metadata> ProbeGatewayAsync(IPAddress gateway, TimeSpan timeout, CancellationToken token)
    {
        // Runs the plain HTTP probe first and then the TLS probe. Server and title prefer the TLS
        // values, while certificate fields can only come from TLS.
        var http = await ProbeAsync(gateway, false, timeout, token);
        var tls = await ProbeAsync(gateway, true, timeout, token);
        return new Metadata(First(tls.Server, http.Server), First(tls.Title, http.Title), tls.CertificateSubject, tls.CertificateIssuer);
    }

    private static async Task<string?> ReadGatewayOuiAsync(IPAddress gateway, TimeSpan timeout, CancellationToken token)
    {
        // Runs arp.exe for the gateway address with output redirected, so the MAC address is read
        // from its text rather than from a native API.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("arp.exe", $"-a {gateway}")
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true
        });
        // Process.Start can return null, and that is treated as no vendor prefix.
        if (process is null) return null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(timeout);
        // The linked source bounds both the output read and the exit wait by the timeout as well
        // as the caller's token. A lookup cut short ends the child and, past the timeout alone,
        // gives no vendor prefix rather than failing the whole discovery.
        string output;
        try
        {
            output = await process.StandardOutput.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree so that arp.exe does not keep running after the wait is
            // abandoned.
            process.Kill(true);
            if (token.IsCancellationRequested) throw;
            return null;
        }
        var match = MacRegex().Match(output);
        // Takes the first MAC-shaped match, removes the separators, upper-cases it and keeps six
        // hex digits, so "aa-bb-cc-dd-ee-ff" becomes "AABBCC".
        return match.Success ? Regex.Replace(match.Value, "[:-]", "").ToUpperInvariant()[..6] : null;
    }

    private static async Task<Metadata> ProbeAsync(IPAddress gateway, bool tls, TimeSpan timeout, CancellationToken token)
    {
        // The linked source caps this whole request at the timeout while still honouring the
        // caller's token. The HttpClient timeout is set to infinite so that only this source
        // governs.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(timeout);
        X509Certificate2? certificate = null;
        // Redirects are not followed, so the title comes from the root response itself. A zero
        // connection lifetime stops connections from being reused between probes.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = timeout,
            PooledConnectionLifetime = TimeSpan.Zero,
            SslOptions = new SslClientAuthenticationOptions
            {
                // This read-only management reachability probe reports certificate metadata and
                // deliberately does not send credentials or authenticate the device.
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // The certificate is copied into a local the method owns, and it is disposed
                    // in the finally block after its subject and issuer are read.
                    if (cert is not null)
                        certificate = new X509Certificate2(cert);
                    return true;
                }
            }
        };
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            // Only headers are awaited here, so the body can be read in bounded chunks below.
            using var response = await client.GetAsync(new Uri($"{(tls?"https":"http")}://{gateway}/"), HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var server = response.Headers.Server.ToString();
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            var buffer = new byte[4096];
            using var body = new MemoryStream();
            while (body.Length < MaximumBodyBytes)
            {
                // Each read asks for no more than the space left under the cap. After 14,336 bytes
                // only 2,048 more are requested, so at most 16,384 bytes are ever read.
                int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, MaximumBodyBytes - body.Length)), cts.Token);
                if (read == 0) break;
                body.Write(buffer, 0, read);
            }
            // The body is decoded as UTF-8 no matter what charset is declared.
            var text = Encoding.UTF8.GetString(body.ToArray());
            var match = TitleRegex().Match(text);
            // The title is HTML-decoded before whitespace is collapsed and it is trimmed to 128
            // characters. Certificate names are kept to 256.
            return new Metadata(Trim(server, 128), match.Success ? Trim(WebUtility.HtmlDecode(match.Groups[1].Value), 128) : null,
                Trim(certificate?.Subject, 256), Trim(certificate?.Issuer, 256));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { return new Metadata(null, null, Trim(certificate?.Subject, 256), Trim(certificate?.Issuer, 256)); }
        finally { certificate?.Dispose(); }
    }

    /// <summary>
    /// A whitespace-only first value counts as absent.
    /// </summary>
    private static string? First(string? a, string? b) => string.IsNullOrWhiteSpace(a) ? b : a;
    /// <summary>
    /// Collapses each whitespace run to one space and then truncates, so "  a\n\n b " becomes "a
    /// b". Null or blank input gives null.
    /// </summary>
    private static string? Trim(string? value, int max) => string.IsNullOrWhiteSpace(value) ? null : Regex.Replace(value.Trim(), "\\s+", " ")[..Math.Min(max, Regex.Replace(value.Trim(), "\\s+", " ").Length)];

    /// <summary>
    /// Takes the first title element lazily across lines. Both patterns give up after 100 ms.
    /// </summary>
    [GeneratedRegex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline, 100)] private static partial Regex TitleRegex();
    [GeneratedRegex("\\b[0-9a-f]{2}(?:[:-][0-9a-f]{2}){5}\\b", RegexOptions.IgnoreCase, 100)] private static partial Regex MacRegex();
    /// <summary>
    /// Observation stays null on the failure path and is set only by a completed discovery.
    /// </summary>
    internal sealed record Result(TopologySnapshot Snapshot, double ElapsedMs, string? Error, EquipmentObservation? Observation = null);
    private sealed record Metadata(string? Server, string? Title, string? CertificateSubject, string? CertificateIssuer);
    /// <summary>
    /// Caps the gateway page body that is read for a title.
    /// </summary>
    private const int MaximumBodyBytes = 16_384;
}
