using System.Text.Json.Serialization;

namespace InternetFailover.Core;

/// <summary>
/// Layers of the connection from this computer outward; status.json carries the names.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TopologyRole { Endpoint, LanInterface, AccessPoint, RouterFirewall, Vpn, AccessEquipment, IspNetwork, InternetDestination }

/// <summary>
/// Declared weakest first, so <c>&gt;=</c> compares strength.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EvidenceConfidence { Unknown, Low, Moderate, High }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EvidenceSource { WindowsApi, NeighborOui, SafeHttpMetadata, TlsCertificate, SiteSeed, PathTrace, PublicAttribution }

public sealed record TopologySnapshot(int SchemaVersion, DateTimeOffset ObservedAtUtc, IReadOnlyList<TopologyNode> Nodes, string Privacy, string? LocalObservationFingerprint);
