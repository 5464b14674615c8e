using System.Globalization;
using System.Management;
using System.Runtime;
using System.Runtime.Versioning;

namespace InternetFailover.Monitor;

/// <summary>
/// Reads machine details through WMI once, in the constructor, and reads live load figures on each
/// Capture call. Every WMI query sits in its own try/catch that swallows errors, so a failed query
/// leaves its fields at null or 0 and the other fields are still filled.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class EndpointHealthCollector {
    /// <summary>
    /// Captured once and reused by every Capture, so memory and disk percentages are always
    /// measured against the totals read at construction.
    /// </summary>
    private readonly Hardware _hardware;

    public EndpointHealthCollector() {
        _hardware = CaptureHardware();
    }

    public Hardware HardwareInfo => _hardware;

    /// <summary>
    /// Gets fresh pressure readings against the cached hardware, then passes them to
    /// EndpointPressureClassifier.Assess. The schema version is the fixed value 1 and the timestamp
    /// is UTC.
    /// </summary>
    public Snapshot Capture() {
        var pressure = CapturePressure(_hardware);
        return new Snapshot(1, DateTimeOffset.UtcNow, _hardware, pressure,
            EndpointPressureClassifier.Assess(pressure));
    }

    /// <summary>
    /// The queries run in a fixed order because later ones depend on earlier results: the OS query
    /// supplies systemDrive for the disk queries, and the partition walk supplies diskModel for the
    /// storage-namespace match.
    /// </summary>
    private static Hardware CaptureHardware() {
        string? computerManufacturer = null, computerModel = null, cpuManufacturer = null, cpuModel = null;
        string? osCaption = null, osVersion = null, osBuild = null, systemDrive = null, filesystem = null;
        string? diskModel = null, mediaType = null;
        int physicalCores = 0, logicalProcessors = 0, maxClock = 0;
        var memoryBytes = 0UL;
        var capacityBytes = 0UL;

        try {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem");
            // Only the first Win32_ComputerSystem row is used; the loop breaks after it.
            foreach (ManagementObject item in searcher.Get()) {
                computerManufacturer = S(item, "Manufacturer");
                computerModel = S(item, "Model");
                memoryBytes = U(item, "TotalPhysicalMemory");
                break;
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer,Name,MaxClockSpeed,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");
            foreach (ManagementObject item in searcher.Get()) {
                // On multi-socket machines ??= keeps the first processor's names, cores and
                // logical processors are summed across all rows, and clock speed takes the
                // maximum. For example, two 8-core sockets give 16 physical cores.
                cpuManufacturer ??= S(item, "Manufacturer");
                cpuModel ??= S(item, "Name");
                maxClock = Math.Max(maxClock, I(item, "MaxClockSpeed"));
                physicalCores += I(item, "NumberOfCores");
                logicalProcessors += I(item, "NumberOfLogicalProcessors");
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher("SELECT Caption,Version,BuildNumber,SystemDrive FROM Win32_OperatingSystem");
            foreach (ManagementObject item in searcher.Get()) {
                osCaption = S(item, "Caption");
                osVersion = S(item, "Version");
                osBuild = S(item, "BuildNumber");
                systemDrive = S(item, "SystemDrive");
                break;
            }
        } catch {
        }

        try {
            // Falls back to "C:" when the OS query gave no drive, and doubles single quotes so the
            // drive string stays a valid WQL literal.
            using var searcher = new ManagementObjectSearcher(
                $"SELECT Size,FileSystem FROM Win32_LogicalDisk WHERE DeviceID='{(systemDrive ?? "C:").Replace("'", "''")}'");
            foreach (ManagementObject item in searcher.Get()) {
                capacityBytes = U(item, "Size");
                filesystem = S(item, "FileSystem");
                break;
            }
        } catch {
        }

        try {
            using var disk = new ManagementObject($"Win32_LogicalDisk.DeviceID='{systemDrive ?? "C:"}'");
            // The inner loop breaks after the first drive of a partition, but the outer loop keeps
            // going, so the drive found for the last partition sets diskModel and mediaType.
            foreach (ManagementBaseObject partition in disk.GetRelated("Win32_DiskPartition")) {
                foreach (ManagementObject drive in ((ManagementObject)partition).GetRelated("Win32_DiskDrive")) {
                    diskModel = S(drive, "Model");
                    // FriendlyMedia replaces the raw WMI media string when the model name already
                    // says NVMe or SSD.
                    mediaType = FriendlyMedia(diskModel, S(drive, "MediaType"));
                    break;
                }
            }
        } catch {
        }

        // This query refines mediaType and overrides the earlier value when it finds a match. It
        // needs the storage namespace, and if connecting fails the earlier value stays.
        try {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FriendlyName,MediaType,BusType FROM MSFT_PhysicalDisk"));
            foreach (ManagementObject item in searcher.Get()) {
                var disk = S(item, "FriendlyName") ?? "";
                // A disk matches when no model is known yet or when either name contains the
                // other, ignoring case. A null FriendlyName becomes "", which any non-empty model
                // contains, so such a disk also matches. Only the first matching disk is used.
                if (string.IsNullOrWhiteSpace(diskModel) ||
                    disk.Contains(diskModel, StringComparison.OrdinalIgnoreCase) ||
                    diskModel.Contains(disk, StringComparison.OrdinalIgnoreCase)) {
                    var media = I(item, "MediaType");
                    var bus = I(item, "BusType");
                    // MediaType 4 or 3 is checked before BusType 17. When none of these apply, the
                    // value from the partition walk is kept.
                    mediaType = media == 4 ? "Solid-state drive (SSD)" :
                        media == 3 ? "Hard disk drive (HDD)" :
                        bus == 17 ? "NVMe solid-state drive (SSD)" :
                        mediaType;
                    break;
                }
            }
        } catch {
        }

        // Sizes are converted to GiB and rounded to 2 places. The OS fields fall back to
        // Environment.OSVersion when WMI gave nothing, and the architecture always comes from
        // RuntimeInformation.
        return new Hardware(
            computerManufacturer,
            computerModel,
            cpuManufacturer,
            cpuModel,
            physicalCores,
            logicalProcessors,
            maxClock,
            Math.Round(Gb(memoryBytes), 2),
            systemDrive,
            filesystem,
            Math.Round(Gb(capacityBytes), 2),
            diskModel,
            mediaType,
            osCaption ?? Environment.OSVersion.VersionString,
            osVersion ?? Environment.OSVersion.Version.ToString(),
            osBuild ?? Environment.OSVersion.Version.Build.ToString(),
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
    }

    /// <summary>
    /// Follows the same pattern as CaptureHardware: every reading starts at 0 and stays 0 if its
    /// query fails, and unit conversion and rounding happen together at the end.
    /// </summary>
    private static Pressure CapturePressure(Hardware h) {
        double cpu = 0, availableMb = 0, commit = 0, pages = 0, pageSize = 0, pageUsed = 0, pagePeak = 0,
            free = 0, latency = 0, queue = 0;
        int processes = 0;
        double uptime = 0;

        try {
            // The _Total instance gives one CPU percentage for all processors.
            using var searcher = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
            foreach (ManagementObject item in searcher.Get()) {
                cpu = D(item, "PercentProcessorTime");
                break;
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher("SELECT AvailableMBytes,PercentCommittedBytesInUse,PagesPerSec FROM Win32_PerfFormattedData_PerfOS_Memory");
            foreach (ManagementObject item in searcher.Get()) {
                availableMb = D(item, "AvailableMBytes");
                commit = D(item, "PercentCommittedBytesInUse");
                pages = D(item, "PagesPerSec");
                break;
            }
        } catch {
        }

        try {
            // Values are summed across every page file and divided by 1024 below when the record
            // is built.
            using var searcher = new ManagementObjectSearcher("SELECT AllocatedBaseSize,CurrentUsage,PeakUsage FROM Win32_PageFileUsage");
            foreach (ManagementObject item in searcher.Get()) {
                pageSize += D(item, "AllocatedBaseSize");
                pageUsed += D(item, "CurrentUsage");
                pagePeak += D(item, "PeakUsage");
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='{(h.SystemDrive ?? "C:").Replace("'", "''")}'");
            foreach (ManagementObject item in searcher.Get()) {
                // Free space is converted with Gb, so it shares units with SystemDriveCapacityGb
                // for the percentage below.
                free = Gb(U(item, "FreeSpace"));
                break;
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher("SELECT AvgDisksecPerTransfer,CurrentDiskQueueLength FROM Win32_PerfFormattedData_PerfDisk_LogicalDisk WHERE Name='_Total'");
            foreach (ManagementObject item in searcher.Get()) {
                // The counter is in seconds, so 0.004 s becomes 4 ms.
                latency = D(item, "AvgDisksecPerTransfer") * 1000;
                queue = D(item, "CurrentDiskQueueLength");
                break;
            }
        } catch {
        }

        try {
            using var searcher = new ManagementObjectSearcher("SELECT Processes,SystemUpTime FROM Win32_PerfFormattedData_PerfOS_System");
            foreach (ManagementObject item in searcher.Get()) {
                processes = I(item, "Processes");
                // Seconds are converted to hours, so 7200 becomes 2.0.
                uptime = D(item, "SystemUpTime") / 3600;
                break;
            }
        } catch {
        }

        // Megabytes to gigabytes, so 4096 MB becomes 4.0.
        var availableGb = availableMb / 1024.0;
        // The 0.01 floor keeps the division defined when the memory query returned 0.
        var totalGb = Math.Max(0.01, h.TotalMemoryGb);
        // Reported as 0 when capacity is unknown. For example, 50 GB free of 200 GB gives 25.0.
        var freePercent = h.SystemDriveCapacityGb > 0 ? 100.0 * free / h.SystemDriveCapacityGb : 0;

        return new Pressure(
            Math.Round(cpu, 1),
            Math.Round(availableGb, 2),
            Math.Round(100.0 * availableGb / totalGb, 1),
            Math.Round(commit, 1),
            Math.Round(pages, 1),
            Math.Round(pageSize / 1024.0, 2),
            Math.Round(pageUsed / 1024.0, 2),
            Math.Round(pagePeak / 1024.0, 2),
            Math.Round(free, 2),
            Math.Round(freePercent, 1),
            Math.Round(latency, 1),
            Math.Round(queue, 1),
            processes,
            Math.Round(uptime, 1));
    }

    /// <summary>
    /// Returns null when the property is missing or null; otherwise returns the trimmed text.
    /// </summary>
    private static string? S(ManagementBaseObject x, string n) => x[n]?.ToString()?.Trim();
    private static ulong U(ManagementBaseObject x, string n) => ulong.TryParse(x[n]?.ToString(), out var v) ? v : 0;
    private static int I(ManagementBaseObject x, string n) => int.TryParse(x[n]?.ToString(), out var v) ? v : 0;
    /// <summary>
    /// Invariant culture and float styles make parsing independent of the machine's decimal
    /// separator.
    /// </summary>
    private static double D(ManagementBaseObject x, string n) =>
        double.TryParse(x[n]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// Divides by 2^30, so 17179869184 bytes becomes 16.0.
    /// </summary>
    private static double Gb(ulong bytes) => bytes / 1073741824.0;

    /// <summary>
    /// A null model is treated as "". The upper-cased name is checked for NVME or SSD, and any
    /// other model passes the WMI media string through unchanged.
    /// </summary>
    private static string? FriendlyMedia(string? model, string? media) {
        var name = (model ?? "").ToUpperInvariant();
        return name.Contains("NVME") || name.Contains("SSD") ? "Solid-state drive (SSD)" : media;
    }

    /// <summary>
    /// Sizes are in GiB and the clock speed in MHz. String fields are null when their query failed,
    /// except the OS fields, which have fallbacks, and Architecture, which is always set.
    /// </summary>
    internal sealed record Hardware(
        string? ComputerManufacturer,
        string? ComputerModel,
        string? CpuManufacturer,
        string? CpuModel,
        int PhysicalCores,
        int LogicalProcessors,
        int MaxClockMhz,
        double TotalMemoryGb,
        string? SystemDrive,
        string? SystemDriveFileSystem,
        double SystemDriveCapacityGb,
        string? PrimaryDiskModel,
        string? PrimaryDiskMediaType,
        string? OsCaption,
        string? OsVersion,
        string? OsBuild,
        string Architecture);

    /// <summary>
    /// One sample of load readings, each rounded when built. A reading is 0 when its query failed,
    /// so 0 cannot be told apart from a real zero.
    /// </summary>
    internal sealed record Pressure(
        double CpuPercent,
        double AvailableMemoryGb,
        double AvailableMemoryPercent,
        double CommitUsedPercent,
        double PagingPagesPerSecond,
        double PageFileSizeGb,
        double PageFileUsedGb,
        double PageFilePeakGb,
        double SystemDriveFreeGb,
        double SystemDriveFreePercent,
        double DiskLatencyMs,
        double DiskQueueLength,
        int ProcessCount,
        double UptimeHours);

    /// <summary>
    /// The classifier's verdict that Capture puts into each snapshot.
    /// </summary>
    internal sealed record Assessment(
        string State,
        string Summary,
        string[] Contributors,
        bool ComputerPressureLikely);

    /// <summary>
    /// What Capture returns: the cached hardware, one pressure sample, its assessment, the UTC time
    /// it was taken, and schema version 1.
    /// </summary>
    internal sealed record Snapshot(
        int SchemaVersion,
        DateTimeOffset ObservedAtUtc,
        Hardware Hardware,
        Pressure Pressure,
        Assessment Assessment);
}
