/*
 * Immutable records pairing a topology node's role, identity and confidence with the evidence
 * behind it.
 */
namespace InternetFailover.Core;
public sealed record TopologyEvidence(EvidenceSource Source,string Summary);
public sealed record TopologyNode(TopologyRole Role,string DisplayName,string Manufacturer,string Model,EvidenceConfidence Confidence,IReadOnlyList<TopologyEvidence> Evidence,string? VisibilityLimitation=null,bool? Healthy=null);
