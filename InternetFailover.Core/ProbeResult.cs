namespace InternetFailover.Core;

/// <summary>Result of a reachability probe.</summary>
public sealed record ProbeResult(string Name, bool Success, TimeSpan Elapsed, string? Detail = null, double? TcpConnectMs = null, double? TimeToFirstByteMs = null, double? TlsAndServerMs = null);
