/*
 * Holds the monitor's settings as settable properties, each with a default that applies whenever a
 * value is not assigned. The defaults cover adapter names and metrics, probe timing and failure
 * counting, data and upload locations, and the intervals and limits of the optional telemetry,
 * path-trace, topology and capacity features.
 */
namespace InternetFailover.Monitor;

public sealed class FailoverConfig
{
    public string SiteId { get; set; } = "home-office-1";
    public string PrimaryAdapter { get; set; } = "Ethernet";
    public string BackupAdapter { get; set; } = "Wi-Fi";
    public string BackupSsid { get; set; } = "BackupHotspot";
    /// <summary>
    /// The defaults order the metrics so that backup standby (50) is above primary (25), which is
    /// above backup active (10).
    /// </summary>
    public int PrimaryMetric { get; set; } = 25;
    public int BackupStandbyMetric { get; set; } = 50;
    public int BackupActiveMetric { get; set; } = 10;
    public int ProbeIntervalSeconds { get; set; } = 5;
    /// <summary>
    /// The default timeout of 4 seconds is shorter than the 5-second probe interval, so one probe
    /// can end before the next is due.
    /// </summary>
    public int ProbeTimeoutSeconds { get; set; } = 4;
    public int FailureWindow { get; set; } = 5;
    /// <summary>
    /// By default, 3 failures are counted against a window of 5. Recovery asks for 12 successes,
    /// which is many more than the 3 failures.
    /// </summary>
    public int FailuresRequired { get; set; } = 3;
    public int RecoverySuccessesRequired { get; set; } = 12;
    public int HoldDownSeconds { get; set; } = 60;
    /// <summary>
    /// DryRun starts as true, so it must be set to false explicitly.
    /// </summary>
    public bool DryRun { get; set; } = true;
    public bool AutoDetectMonitoringAdapters { get; set; } = true;
    /// <summary>
    /// MonitoringOnly is false by default. MaxIterations and LogRetentionDays, just below, are 0
    /// unless assigned.
    /// </summary>
    public bool MonitoringOnly { get; set; }
    public int MaxIterations { get; set; }
    /// <summary>
    /// These path defaults are read from Core.AppPaths each time a config is constructed.
    /// </summary>
    public string DataDirectory { get; set; } = Core.AppPaths.Root;
    public int MaxLogMegabytes { get; set; } = 256;
    public int ArchiveRetentionDays { get; set; } = 30;
    public int LogRetentionDays { get; set; }
    public string? UploadEndpoint { get; set; }
    public string UploadTokenPath { get; set; } = Core.AppPaths.UploadToken;
    public int UploadTimeoutSeconds { get; set; } = 15;
    public int UploadQueueMaxMegabytes { get; set; } = 64;
    public bool DocsisTelemetryEnabled { get; set; } = true;
    public int DocsisHealthyIntervalSeconds { get; set; } = 300;
    public int DocsisIncidentIntervalSeconds { get; set; } = 15;
    public bool PathTraceEnabled { get; set; }  = true;
    public int PathTraceHealthyIntervalSeconds { get; set; } = 600;
    public int PathTraceMaximumHops { get; set; } = 12;
    public string PathTraceTarget { get; set; } = "1.1.1.1";
    public bool PathTraceIpv6Enabled { get; set; } = true;
    public string PathTraceIpv6Target { get; set; } = "2606:4700:4700::1111";
    public bool TopologyDiscoveryEnabled { get; set; } = true;
    public int TopologyDiscoveryIntervalSeconds { get; set; } = 3600;
    /// <summary>
    /// The default jitter of 900 seconds is a quarter of the 3600-second discovery interval.
    /// </summary>
    public int TopologyDiscoveryJitterSeconds { get; set; } = 900;
    public int TopologyProbeTimeoutSeconds { get; set; } = 2;
    public bool CapacityTestEnabled { get; set; } = true;
    public int CapacityTestIntervalHours { get; set; } = 24;
    public bool CapacityTestRunOnStartup { get; set; }
    public int CapacityDownloadMegabytes { get; set; } = 25;
    public int CapacityUploadMegabytes { get; set; } = 5;
    public string VpnAdapterNameFragment { get; set; } = "Nord";
    public string ExpectedVpnPublicIpv4 { get; set; } = "203.0.113.10";
    public string? ReportedGatewayManufacturer { get; set; }
    public string? ReportedGatewayModel { get; set; }
    public string? ReportedIspName { get; set; }
    /// <summary>
    /// Assigning this property replaces both default URLs rather than adding to them.
    /// </summary>
    public string[] ProbeUrls { get; set; } = ["https://1.1.1.1/cdn-cgi/trace", "https://www.google.com/generate_204"];
}
