/*
 * Records describing what a hardware probe saw on a device and the identification derived from
 * that evidence.
 */
namespace InternetFailover.Core;

public sealed record HardwareFingerprintObservation(string? OuiPrefix, string? Server, string? Title, string? CertificateSubject, string? CertificateIssuer);
public sealed record HardwareFingerprintMatch(string Category, string DisplayName, string? Manufacturer, string? Model, EvidenceConfidence Confidence, IReadOnlyList<TopologyEvidence> Evidence);
