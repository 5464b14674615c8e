/*
 * Maps one set of layered connectivity measurements to a likely fault domain. It tests from the
 * local link outward and returns the first rule that matches, with a confidence label and a
 * reason.
 */
namespace InternetFailover.Core;

public sealed record FaultEvidence(bool LinkUp, bool GatewayReachable, bool ModemReachable, bool ExternalHttpsHealthy, bool DnsHealthy, string ModemInternetConnection);
public sealed record FaultAssessment(FaultDomain Domain, string Confidence, string Basis);

public static class FaultClassifier {
    public static FaultAssessment Assess(FaultEvidence e) {
        // Working end-to-end HTTPS and DNS win before any lower-layer check, so a down-link flag
        // is ignored when both succeed.
        if (e.ExternalHttpsHealthy && e.DnsHealthy) return new(FaultDomain.NoFault, "high", "HTTPS and DNS are healthy");
        if (!e.LinkUp) return new(FaultDomain.LocalLink, "high", "physical/interface link is down");
        if (!e.GatewayReachable) return new(FaultDomain.LocalGateway, "high", "link is up but the configured gateway is unreachable");
        if (!e.ModemReachable) return new(FaultDomain.ModemAccess, "medium", "gateway responds but cable-modem management does not");
        // An empty or whitespace modem status counts as unknown and is skipped. Any other value
        // but Connected, compared case-insensitively, blames the cable access.
        if (!string.IsNullOrWhiteSpace(e.ModemInternetConnection) && !e.ModemInternetConnection.Equals("Connected", StringComparison.OrdinalIgnoreCase)) return new(FaultDomain.DocsisRfOrAccess, "high", $"modem reports {e.ModemInternetConnection} while LAN layers respond");
        if (e.ExternalHttpsHealthy && !e.DnsHealthy) return new(FaultDomain.Dns, "high", "independent HTTPS succeeds while DNS fails");
        // Confidence rises to high when DNS is also failing, since neither end-to-end probe works.
        if (!e.ExternalHttpsHealthy && e.ModemReachable && e.GatewayReachable) return new(FaultDomain.IspUpstream, e.DnsHealthy ? "medium" : "high", "link, gateway, and modem management respond while independent Internet HTTPS fails");
        return new(FaultDomain.Indeterminate, "low", "available measurements do not isolate one fault domain");
    }
}
