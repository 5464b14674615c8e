namespace InternetFailover.Core;

/// <summary>
/// Primary is the wired connection; Backup is the cellular hotspot.
/// </summary>
public enum ActivePath { Primary, Backup }

public enum PathHealth { Unknown, Healthy, Unhealthy }

/// <summary>
/// The layers FaultClassifier can blame, from the local link outward.
/// </summary>
public enum FaultDomain { NoFault, LocalLink, LocalGateway, ModemAccess, DocsisRfOrAccess, Dns, IspUpstream, Indeterminate }
