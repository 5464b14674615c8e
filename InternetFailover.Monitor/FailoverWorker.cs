/*
 * Runs a Windows background monitor that, once per probe interval, probes a primary and a backup
 * network adapter plus DNS, feeds the two path health results into a failover policy and, unless
 * monitoring-only mode is set, moves the preferred route by rewriting IPv4 interface metrics
 * through netsh and then checks that traffic flows. Around that core loop, many collectors run on
 * their own schedules, each gated by a last-run or next-run timestamp field, and their latest
 * results are cached in fields so the status file and the periodic beacon can report them. Every
 * event passes through Log, which appends a line built by the evidence chain to the current
 * monthly log and queues the same data for upload. Startup must load and validate failover.json
 * before the policy, log store and uploader are built. On stop or on a fatal error, any metric
 * change is undone by re-enabling automatic metrics.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using InternetFailover.Core;

namespace InternetFailover.Monitor;

/// <summary>
/// Hosted service whose single long-running ExecuteAsync loop reads and writes the state below.
/// Most fields are per-collector caches paired with last-run or next-run timestamps. The injected
/// lifetime is used only to stop the host once a configured iteration limit is reached.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FailoverWorker(IHostApplicationLifetime lifetime) : BackgroundService
{
    /// <summary>
    /// Folder that failover.json is read from, next to the running executable.
    /// </summary>
    private readonly string _baseDir = AppContext.BaseDirectory;
    /// <summary>
    /// Replaced by LoadConfig at startup; its data directory and token path may then be remapped,
    /// and its adapter names may be overwritten each cycle by ResolveMonitoringAdapters.
    /// </summary>
    private FailoverConfig _config = new();
    /// <summary>
    /// Assigned in ExecuteAsync only after Validate succeeds, and used only after that point.
    /// </summary>
    private FailoverPolicy _policy = default!;
    /// <summary>
    /// Monotonic elapsed time handed to the policy and stamped on each evidence line, so wall-clock
    /// changes or a resumed sleep do not distort policy timing.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Set once both metrics have been written and cleared only by a successful
    /// RestoreAutomaticMetrics; it decides whether the stop and fatal paths roll metrics back.
    /// </summary>
    private bool _metricsChanged;
    /// <summary>
    /// Starts true; it becomes false right after a metric change and returns to true once a request
    /// over the default route succeeds. While it is false, each cycle retries verification.
    /// </summary>
    private bool _routeVerified = true;
    /// <summary>
    /// Last logged health flags; null before the first cycle, so the first observation is always
    /// logged.
    /// </summary>
    private bool? _lastPrimary, _lastBackup, _lastDns;
    /// <summary>
    /// MinValue makes the first heartbeat due at once; afterwards an observation is logged at least
    /// every five minutes.
    /// </summary>
    private DateTimeOffset _lastHeartbeat = DateTimeOffset.MinValue;
    /// <summary>
    /// Limits repeated observation logs during an ongoing failure to one every 15 seconds.
    /// </summary>
    private DateTimeOffset _lastFailureDetail = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDocsisAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Null until the first cycle ends; the next cycle start is compared against it to detect
    /// suspend or stall gaps.
    /// </summary>
    private DateTimeOffset? _lastCycleCompletedAt;
    /// <summary>
    /// True after a status-write failure has been logged, so later failures stay silent until a
    /// write succeeds again.
    /// </summary>
    private bool _statusWriteWarningLogged;
    /// <summary>
    /// Start time of an ongoing primary outage or both-paths outage; null while no such outage is
    /// open.
    /// </summary>
    private DateTimeOffset? _primaryOutageStarted, _bothDownStarted;
    private ArrisDocsisCollector.Snapshot? _docsis;
    private PathTraceCollector.Result? _pathTrace, _pathTraceIpv6;
    private WindowsNetworkEventCollector? _windowsEvents;
    private DateTimeOffset _lastQualitySummary = DateTimeOffset.MinValue;
    /// <summary>
    /// Rolling probe windows keyed as "adapter/endpoint-n", compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, QualityWindow> _quality = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, QualitySummary> _qualitySummary = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last serialized network configuration per adapter name, used to log only on change.
    /// </summary>
    private readonly Dictionary<string, string> _lastNetworkFingerprint = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastPathTraceAt = DateTimeOffset.MinValue;
    private CapacityCollector.Result? _capacity;
    private readonly EvidenceChain _evidence = new();
    /// <summary>
    /// MaxValue keeps capacity tests off until startup sets the real first due time.
    /// </summary>
    private DateTimeOffset _nextCapacityTest = DateTimeOffset.MaxValue;
    private DateTimeOffset _lastManifestAt = DateTimeOffset.MinValue;
    private ClockStatusCollector.Result? _clockStatus;
    private DateTimeOffset _lastClockStatusAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastVantageBeacon = DateTimeOffset.MinValue;
    private RouteAttributionCollector.Result? _routeAttribution;
    private string? _routeAttributionFingerprint;
    private DateTimeOffset _lastRouteAttributionAt = DateTimeOffset.MinValue;
    private TopologyDiscoveryCollector.Result? _topology;
    private string? _topologyFingerprint;
    /// <summary>
    /// Topology discovery runs in the background across cycles; the loop polls this task rather
    /// than awaiting it.
    /// </summary>
    private Task<TopologyDiscoveryCollector.Result>? _topologyTask;
    /// <summary>
    /// Replaced at startup by a site-based jittered delay before the first discovery.
    /// </summary>
    private DateTimeOffset _nextTopologyAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDnsProtocolAt = DateTimeOffset.MinValue;
    private IReadOnlyList<DnsProtocolCollector.Probe> _dnsProtocol = [];
    private readonly IcmpQualityCollector _icmpCollector = new();
    private IReadOnlyDictionary<string, QualitySummary> _icmpQuality = new Dictionary<string, QualitySummary>();
    private DateTimeOffset _lastIcmpAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastInterfaceCountersAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Previous raw counters per adapter, so the next sample can be turned into per-second rates
    /// and deltas.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, long Received, long Sent, long RxErrors, long TxErrors, long RxDiscarded, long TxDiscarded)> _counterBaseline = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, object?> _interfaceCounters = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastTransportCountersAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Previous global TCP/UDP counters; null before the first successful sample, in which case no
    /// rates are reported.
    /// </summary>
    private TransportSample? _transportBaseline;
    private object? _transportCounters;
    /// <summary>
    /// The default date never equals today, so the first Log call runs retention, and afterwards
    /// retention runs once per local calendar day.
    /// </summary>
    private DateOnly _lastArchiveCheck;
    private MonthlyLogStore? _logStore;
    private SummaryUploader? _uploader;
    private EndpointHealthCollector? _endpointCollector;
    private EndpointHealthCollector.Snapshot? _endpointHealth;
    /// <summary>
    /// Endpoint health capture running on the thread pool; polled each cycle and cleared once
    /// harvested.
    /// </summary>
    private Task<EndpointHealthCollector.Snapshot>? _endpointHealthTask;
    private DateTimeOffset _nextEndpointHealthAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastEndpointHealthSummary = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDiagnosticBackfill = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReceiverHealth = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReceiverHealthReported = DateTimeOffset.MinValue;
    /// <summary>
    /// Ordered receiver state string and live flag from the last capture, compared to detect
    /// changes.
    /// </summary>
    private string? _lastReceiverMetricStates;
    private bool? _lastReceiverLive;
    /// <summary>
    /// Adapter names as written in the configuration, kept because auto-detection overwrites the
    /// names in _config and selection must start from the configured ones.
    /// </summary>
    private string _configuredPrimary = "";
    private string _configuredBackup = "";
    private readonly EquipmentObservationThrottle _equipmentObservationThrottle = new();

    /// <summary>
    /// Startup builds every collaborator from the validated configuration, then each iteration runs
    /// in a fixed order: probes, policy decision, collectors, logging, status and upload, route
    /// changes, then a delay. Cancellation of the stopping token ends quietly; any other exception
    /// is logged as fatal, metrics are restored if they were changed, and the process exits with
    /// code 1.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Data migration runs before the configuration is read, so the paths used below
            // already exist in their current layout.
            AppDataMigration.EnsureAndMigrate();
            _config = LoadConfig();
            // The configured adapter names are captured before ResolveMonitoringAdapters can
            // overwrite them.
            _configuredPrimary = _config.PrimaryAdapter;
            _configuredBackup = _config.BackupAdapter;
            // The service account can legitimately resolve profile folders to a
            // different path than the interactive status UI. Keep its queue and
            // evidence under a machine-wide data root when running as a service.
            if (_config.DataDirectory.Equals(@"C:\InternetFailover", StringComparison.OrdinalIgnoreCase))
                _config.DataDirectory = AppPaths.Root;
            // The upload token path is remapped in the same way as the data directory when it
            // still points at the fixed default folder.
            if (_config.UploadTokenPath.Equals(Path.Combine(@"C:\InternetFailover", "upload.token"), StringComparison.OrdinalIgnoreCase))
                _config.UploadTokenPath = AppPaths.UploadToken;
            // Validation runs before anything is built from the configuration; a failure throws
            // into the fatal handler, which logs the message and exits with code 1.
            Validate(_config);
            // Policy thresholds come straight from the configuration; for example, a window of 5
            // with 3 failures required means the policy sees five recent observations and needs
            // three failed ones, as Validate guarantees FailuresRequired never exceeds
            // FailureWindow.
            _policy = new FailoverPolicy(
                new PolicyOptions(_config.FailureWindow, _config.FailuresRequired, _config.RecoverySuccessesRequired, TimeSpan.FromSeconds(_config.HoldDownSeconds)));
            _logStore = new MonthlyLogStore(
                _config.DataDirectory,
                _config.MaxLogMegabytes,
                _config.ArchiveRetentionDays);
            _uploader = new SummaryUploader(_config);
            // Backfill needs the uploader, so it runs only after the uploader exists; with its
            // timestamp at MinValue, it runs immediately.
            BackfillClientDiagnostics(DateTimeOffset.UtcNow);
            LogInstallationHealthWhenChanged();
            ApplyLogRetention();
            Log("startup", new
            {
                dryRun = _config.DryRun,
                monitoringOnly = _config.MonitoringOnly,
                primary = _config.PrimaryAdapter,
                backup = _config.BackupAdapter,
                version = typeof(FailoverWorker).Assembly.GetName().Version?.ToString(3) ?? "unknown"
            });
            // The first discovery is delayed by an amount derived from the site ID and the
            // configured jitter, instead of running at once.
            _nextTopologyAt = DateTimeOffset.Now.AddSeconds(DiscoverySchedule.InitialDelaySeconds(
                _config.SiteId,
                _config.TopologyDiscoveryJitterSeconds));
            _endpointCollector = new EndpointHealthCollector();
            // The inventory uses the hardware info held by the endpoint collector, so that
            // collector is created first.
            var inventory = EnvironmentInventoryCollector.Capture(_endpointCollector.HardwareInfo);
            LogInventoryWhenChanged(inventory);
            // When the startup run is off, the first capacity test waits one full configured
            // interval; for example, 24 hours after start.
            _nextCapacityTest = _config.CapacityTestRunOnStartup
                ? DateTimeOffset.Now
                : DateTimeOffset.Now.AddHours(_config.CapacityTestIntervalHours);
            _windowsEvents = new WindowsNetworkEventCollector();
            // Start returns an error text or null; the result is logged either way, and the loop
            // continues without Windows events if it failed.
            var eventError = _windowsEvents.Start();
            Log("windows-event-collector", new { available = eventError is null, error = eventError });

            // MaxIterations 0 means run until cancelled; a value of 3 runs iterations 0, 1 and 2
            // and then leaves through the shutdown path.
            for (int iteration = 0; !stoppingToken.IsCancellationRequested &&
                 (_config.MaxIterations == 0 || iteration < _config.MaxIterations); iteration++)
            {
                var cycleStarted = DateTimeOffset.Now;
                // A normal gap between cycles is about one probe interval of delay; more than
                // three intervals is logged. With a 10-second interval, a gap of 31 seconds or
                // more is reported.
                if (_lastCycleCompletedAt is { } completedAt &&
                    cycleStarted - completedAt > TimeSpan.FromSeconds(_config.ProbeIntervalSeconds * 3))
                {
                    Log("monitor-gap", new
                    {
                        previousCompletedAt = completedAt,
                        resumedAt = cycleStarted,
                        gapSeconds = Math.Round((cycleStarted - completedAt).TotalSeconds, 1),
                        suspendedOrStalled = true
                    });
                }

                // Windows events are drained before probing, and adapters are resolved next, so
                // the probes below use the current adapter names.
                DrainWindowsEvents();
                ResolveMonitoringAdapters();
                // Reconnecting the backup Wi-Fi is an active change, so it is skipped in
                // monitoring-only mode.
                if (!_config.MonitoringOnly) await EnsureBackupConnected(stoppingToken);
                // Both path probes and the DNS probe are started before any is awaited, so they
                // run concurrently and the cycle takes about as long as the slowest one.
                var primaryProbeTask = ProbeAdapter(_config.PrimaryAdapter, stoppingToken);
                var backupProbeTask = ProbeAdapter(_config.BackupAdapter, stoppingToken);
                var dnsProbeTask = ProbeDns(stoppingToken);
                var pathChecks = await Task.WhenAll(primaryProbeTask, backupProbeTask);
                var dns = await dnsProbeTask;
                var primary = pathChecks[0];
                var backup = pathChecks[1];
                // Each adapter's configuration is checked for change on every cycle, before the
                // quality windows and the policy consume the results.
                TrackNetworkState(primary, DateTimeOffset.Now);
                TrackNetworkState(backup, DateTimeOffset.Now);
                RecordQuality(primary); RecordQuality(backup);
                // The policy sees only the two health flags and monotonic elapsed time; its
                // decision carries the selected path, whether that selection changed and a reason.
                var decision = _policy.Observe(primary.Healthy, backup.Healthy, _clock.Elapsed);
                var now = DateTimeOffset.Now;
                TrackOutages(primary.Healthy, backup.Healthy, now);
                // Collectors run after the decision because several of them depend on the primary
                // result or on a path change. Those awaited here run in sequence, while topology
                // discovery and endpoint health only start or harvest background tasks.
                await CollectDocsisWhenDue(primary, now, stoppingToken);
                SummarizeQualityWhenDue(now);
                await CollectPathTraceWhenDue(primary, decision, now, stoppingToken);
                CollectTopologyWhenDue(primary, now, stoppingToken);
                await CollectRouteAttributionWhenDue(now, decision.Changed, stoppingToken);
                await CollectDnsProtocolWhenDue(primary, now, stoppingToken);
                await CollectIcmpWhenDue(primary, now, stoppingToken);
                CollectInterfaceCountersWhenDue(now);
                CollectTransportCountersWhenDue(now);
                CollectEndpointHealthWhenDue(now, stoppingToken);
                await CollectReceiverHealthWhenDue(now, stoppingToken);
                await CollectCapacityWhenDue(primary, decision, now, stoppingToken);
                await CollectClockStatusWhenDue(now, stoppingToken);
                // A failure counts as observed when the primary is down, DNS is down, or the
                // backup is the selected path and is also down.
                var observedFailure = !primary.Healthy || !dns.Healthy ||
                    (decision.SelectedPath == ActivePath.Backup && !backup.Healthy);
                // Only observed failures at least 15 seconds after the last detailed failure log
                // count as urgent, which bounds logging during a long outage to about four lines a
                // minute.
                var urgentFailure = observedFailure && now - _lastFailureDetail >= TimeSpan.FromSeconds(15);
                // An observation is logged on any change in the three health flags, on a policy
                // change, on an urgent failure, or when five minutes have passed since the last
                // one.
                if (_lastPrimary != primary.Healthy || _lastBackup != backup.Healthy ||
                    _lastDns != dns.Healthy || decision.Changed ||
                    urgentFailure ||
                    now - _lastHeartbeat >= TimeSpan.FromMinutes(5))
                {
                    Log("observation", new
                    {
                        primary,
                        backup,
                        dns,
                        elapsedMs = Math.Round((DateTimeOffset.Now - cycleStarted).TotalMilliseconds),
                        selectedPath = decision.SelectedPath.ToString(),
                        decision.Reason
                    });
                    _lastHeartbeat = now;
                    if (urgentFailure) _lastFailureDetail = now;
                    // The last-logged flags change only when a line is actually written, so a flip
                    // that is not logged is still compared against the last logged values.
                    _lastPrimary = primary.Healthy; _lastBackup = backup.Healthy; _lastDns = dns.Healthy;
                }
                // The status file is rewritten every cycle, regardless of whether an observation
                // was logged.
                WriteStatus(primary, backup, dns, decision);
                WriteVantageBeaconWhenDue(primary, backup, dns, decision, now);
                WriteManifestWhenDue(now);
                DrainClientDiagnostics();
                BackfillClientDiagnostics(now);
                // Queued events, including those enqueued by Log during this cycle, are pushed to
                // the upload endpoint before any route change.
                await _uploader.PumpAsync(stoppingToken);

                // A policy change applies new metrics; without a change, a previous metric change
                // whose route is still unverified gets one more check per cycle.
                if (decision.Changed && !_config.MonitoringOnly)
                    await ApplyAndVerify(decision.SelectedPath, stoppingToken);
                else if (!_config.MonitoringOnly && _metricsChanged && !_routeVerified)
                    await RetryRouteVerification(decision.SelectedPath, stoppingToken);
                // Stamped before the delay, so the next cycle's gap check measures the delay plus
                // any time the process was suspended.
                _lastCycleCompletedAt = DateTimeOffset.Now;
                // Cancellation during the delay throws OperationCanceledException, which the
                // filtered catch below swallows.
                await Task.Delay(TimeSpan.FromSeconds(_config.ProbeIntervalSeconds), stoppingToken);
            }
            // The reason text depends only on whether an iteration limit is configured.
            Log("shutdown", new { reason = _config.MaxIterations > 0 ? "iteration limit" : "cancellation" });
            // Only a run bounded by an iteration limit stops the host itself; cancellation is
            // already a host shutdown.
            if (_config.MaxIterations > 0) lifetime.StopApplication();
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Metrics are restored with no cancellation token so the rollback cannot be cut short,
            // and the process then exits with code 1.
            Log("fatal", new { ex.Message, error = ex.GetType().Name });
            if (_metricsChanged) await RestoreAutomaticMetrics(CancellationToken.None);
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Logs the environment inventory only when its fingerprint differs from the one saved in the
    /// data directory, so a restart on unchanged hardware and software logs nothing. The
    /// fingerprint is written to a temporary file and then moved over the marker, so a reader never
    /// sees a half-written marker. Any failure is logged as a warning rather than thrown.
    /// </summary>
    private void LogInventoryWhenChanged(EnvironmentInventoryCollector.Snapshot inventory)
    {
        var marker = Path.Combine(_config.DataDirectory, "inventory-fingerprint.txt");
        try
        {
            if (File.Exists(marker) && string.Equals(File.ReadAllText(marker).Trim(), inventory.Fingerprint, StringComparison.Ordinal))
                return;
            Log("environment-inventory", new { fingerprint = inventory.Fingerprint, inventory = inventory.Inventory });
            Directory.CreateDirectory(_config.DataDirectory);
            var temp = marker + ".tmp";
            File.WriteAllText(temp, inventory.Fingerprint);
            File.Move(temp, marker, overwrite: true);
        }
        catch (Exception ex) { Log("inventory-persistence-warning", new { ex.Message }); }
    }

    /// <summary>
    /// Captures installation health once per assembly version: the marker holds the last reported
    /// version, so the capture is logged again only after a version change. A failure logs the same
    /// event name with the version and error type instead of throwing.
    /// </summary>
    private void LogInstallationHealthWhenChanged()
    {
        var version = typeof(FailoverWorker).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        var marker = Path.Combine(_config.DataDirectory, "identity", "installation-health-version.txt");
        try
        {
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == version) return;
            Log("installation-diagnostic", InstallationHealthCollector.Capture());
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, version);
        }
        catch (Exception ex) { Log("installation-diagnostic", new { version, errorType = ex.GetType().Name }); }
    }

    /// <summary>
    /// Every five minutes, logs a compact summary of the current paths, DNS, selected path and
    /// cached collector results; for example, only the modem's validity, model, connection state,
    /// power and SNR are included, not the whole snapshot.
    /// </summary>
    private void WriteVantageBeaconWhenDue(PathDiagnostic primary, PathDiagnostic backup,
        DnsDiagnostic dns, PolicyDecision decision, DateTimeOffset now)
    {
        if (now - _lastVantageBeacon < TimeSpan.FromMinutes(5)) return;
        Log("vantage-beacon", new
        {
            siteId = _config.SiteId,
            observedAtUtc = now.UtcDateTime,
            version = typeof(FailoverWorker).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            primary = new { primary.LinkUp, primary.GatewayReachable, primary.Healthy },
            backup = new { backup.LinkUp, backup.Healthy },
            dnsHealthy = dns.Healthy,
            selectedPath = decision.SelectedPath.ToString(),
            docsis = _docsis is null ? null : new
            {
                _docsis.Valid,
                _docsis.Model,
                _docsis.InternetConnection,
                _docsis.DownstreamPowerDbmv,
                _docsis.DownstreamSnrDb
            },
            topology = _topology?.Snapshot,
            quality = _qualitySummary,
            clockSynchronized = _clockStatus?.Synchronized,
            endpointHealth = _endpointHealth is null ? null : new
            {
                _endpointHealth.Pressure,
                _endpointHealth.Assessment
            }
        });
        _lastVantageBeacon = now;
    }

    /// <summary>
    /// Captures receiver health every two minutes, and logs it when the any-live flag changes, when
    /// the joined receiver state string changes, or when ten minutes have passed since the last
    /// report. The parts of the string are sorted, so two receivers reported in a different order
    /// build the same string and do not count as a change.
    /// </summary>
    private async Task CollectReceiverHealthWhenDue(DateTimeOffset now, CancellationToken token)
    {
        if (now - _lastReceiverHealth < TimeSpan.FromMinutes(2)) return;
        var health = await ReceiverHealthCollector.CaptureAsync(token);
        var metricStates = string.Join("|", health.Receivers
            .Select(x => $"{x.ReceiverId}:{x.Role}:{x.LiveMetric.State}")
            .Order());
        if (_lastReceiverLive != health.AnyReceiverLive ||
            _lastReceiverMetricStates != metricStates ||
            now - _lastReceiverHealthReported >= TimeSpan.FromMinutes(10))
        {
            Log("receiver-health", health);
            _lastReceiverHealthReported = now;
            _lastReceiverMetricStates = metricStates;
        }
        // The live flag and capture time are updated on every capture, while the state string is
        // updated only when a report is logged.
        _lastReceiverLive = health.AnyReceiverLive;
        _lastReceiverHealth = now;
    }

    /// <summary>
    /// Writes the evidence manifest for the active monthly log at most once an hour, and only once
    /// the log store exists.
    /// </summary>
    private void WriteManifestWhenDue(DateTimeOffset now)
    {
        if (now - _lastManifestAt < TimeSpan.FromHours(1) || _logStore is null) return;
        EvidenceManifest.Write(_config.DataDirectory, _logStore.ActivePath(now), now);
        _lastManifestAt = now;
    }

    /// <summary>
    /// Moves pending client diagnostic JSON files into the upload queue, at most 20 per cycle in
    /// file-name order. Files smaller than 2 bytes or larger than 16 KiB are deleted unread, and
    /// files that fail to parse as JSON are deleted too. Files that are locked or not accessible
    /// are left in place for a later cycle.
    /// </summary>
    private void DrainClientDiagnostics()
    {
        if (_uploader is null) return;
        var directory = Path.Combine(_config.DataDirectory, "queue", "diagnostics-pending");
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.json")
                                      .OrderBy(x => x)
                                      .Take(20))
        {
            try
            {
                var info = new FileInfo(file);
                // For example, an 8-byte file is processed, while a 20,000-byte file (over 16,384)
                // is deleted.
                if (info.Length is < 2 or > 16 * 1024)
                {
                    File.Delete(file);
                    continue;
                }
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                // A missing or unparsable timestampUtc falls back to the current time instead of
                // dropping the entry.
                var at = root.TryGetProperty("timestampUtc", out var value) && value.TryGetDateTimeOffset(out var parsed) ? parsed : DateTimeOffset.UtcNow;
                // The payload is deserialized again from its raw text, so the queued value does
                // not depend on the JsonDocument, which is disposed at the end of the iteration.
                _uploader.Enqueue("client-diagnostic", JsonSerializer.Deserialize<object>(root.GetRawText()), at);
                // The file is deleted only after it has been queued, so a failure before this
                // point keeps it for a later attempt.
                File.Delete(file);
            }
            catch (JsonException)
            {
                try { File.Delete(file); }
                catch { }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Once an hour, scans UI log files modified in the last 30 days, in both the configured and
    /// the fixed diagnostics folders, for lines whose event name mentions fail, exception or error,
    /// and queues each such line for upload. Each line's SHA-256 hex hash is remembered in a marker
    /// file, so a line is queued at most once across runs. At most 100 lines are queued per run,
    /// and the marker keeps only the newest 2000 hashes.
    /// </summary>
    private void BackfillClientDiagnostics(DateTimeOffset now)
    {
        if (_uploader is null || now - _lastDiagnosticBackfill < TimeSpan.FromHours(1)) return;
        _lastDiagnosticBackfill = now;
        // When the configured data directory already is the fixed folder, Distinct removes the
        // duplicate so those files are not scanned twice.
        var directories = new[] { Path.Combine(_config.DataDirectory, "diagnostics"), Path.Combine(@"C:\InternetFailover", "diagnostics") }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists).ToArray();
        if (directories.Length == 0) return;
        var markerPath = Path.Combine(_config.DataDirectory, "queue", "diagnostic-backfill-seen.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        // Only 64-character lines, the length of a SHA-256 hex string, are loaded as hashes.
        var seen = File.Exists(markerPath)
            ? File.ReadLines(markerPath).Where(x => x.Length == 64)
                  .TakeLast(2000).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var additions = new List<string>();
        var cutoff = now.UtcDateTime.AddDays(-30);
        var files = directories.SelectMany(x => new DirectoryInfo(x)
            .GetFiles("ui-*.jsonl")).Where(x => x.LastWriteTimeUtc >= cutoff)
            .OrderBy(x => x.Name);
        foreach (var info in files)
        {
            foreach (var line in File.ReadLines(info.FullName))
            {
                // Lines shorter than 2 characters or longer than 64 KiB are skipped without being
                // parsed.
                if (line.Length < 2 || line.Length > 64 * 1024) continue;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var eventName = root.TryGetProperty("eventName", out var nameElement)
                        ? nameElement.GetString() ?? "" : "";
                    if (!eventName.Contains("fail", StringComparison.OrdinalIgnoreCase) &&
                        !eventName.Contains("exception", StringComparison.OrdinalIgnoreCase) &&
                        !eventName.Contains("error", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The hash covers the whole raw line, so two identical lines count as one
                    // diagnostic, while a change of a single character makes a new one.
                    var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
                    if (!seen.Add(hash)) continue;
                    // A missing or unparsable timestamp falls back to the time of this backfill
                    // run.
                    var at = root.TryGetProperty("timestampUtc", out var atElement) &&
                        atElement.TryGetDateTimeOffset(out var parsed) ? parsed : now;
                    var detail = root.TryGetProperty("detail", out var detailElement)
                        ? detailElement.GetRawText() : "";
                    // Only sanitized fields are queued: the event name is filtered to safe
                    // characters and the detail is redacted and cut to 1000 characters.
                    _uploader.Enqueue("client-diagnostic", new
                    {
                        atUtc = at,
                        eventName = SafeDiagnosticText(eventName, 64),
                        componentHash = "status-ui-backfill",
                        detailJson = RedactDiagnosticText(detail, 1000),
                        recovered = true,
                        appVersion = typeof(FailoverWorker).Assembly.GetName().Version?.ToString(3) ?? "unknown"
                    }, at);
                    additions.Add(hash);
                    // Reaching 100 additions stops the current file here, and the check after the
                    // inner loop stops the remaining files.
                    if (additions.Count >= 100) break;
                }
                catch (JsonException) { }
            }
            if (additions.Count >= 100) break;
        }
        // New hashes are appended and the file is then rewritten with its newest 2000 lines,
        // keeping it bounded.
        if (additions.Count > 0)
        {
            File.AppendAllLines(markerPath, additions, new UTF8Encoding(false));
            var retained = File.ReadLines(markerPath).TakeLast(2000).ToArray();
            File.WriteAllLines(markerPath, retained, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Keeps only letters, digits, hyphens, dots and underscores, up to the limit; for example,
    /// "Save failed!" becomes "Savefailed".
    /// </summary>
    private static string SafeDiagnosticText(string value, int limit) =>
        new(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').Take(limit).ToArray());

    private static string RedactDiagnosticText(string value, int limit)
    {
        value = Regex.Replace(value, @"[A-Za-z]:\\[^\r\n\t]+", "[path]");
        value = Regex.Replace(value, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[ip]");
        value = Regex.Replace(value, @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", "[email]", RegexOptions.IgnoreCase);
        return value.Length <= limit ? value : value[..limit];
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The monitor loop is cancelled and awaited first, so it no longer uses what is disposed
        // below nor reapplies metrics after they are restored.
        await base.StopAsync(cancellationToken);
        _windowsEvents?.Dispose();
        _uploader?.Dispose();
        // A background topology discovery may still be running; it is awaited here so it finishes
        // before metrics are restored, and its cancellation is ignored.
        if (_topologyTask is not null)
        {
            try { await _topologyTask; }
            catch (OperationCanceledException) { }
        }
        // The rollback uses no cancellation token, so the host's stop deadline cannot cut it
        // short.
        if (_metricsChanged) await RestoreAutomaticMetrics(CancellationToken.None);
    }

    /// <summary>
    /// Logs at most 100 buffered Windows network events per cycle as one entry; nothing is logged
    /// when none are waiting.
    /// </summary>
    private void DrainWindowsEvents()
    {
        if (_windowsEvents is null) return;
        var events = _windowsEvents.Drain(100);
        if (events.Count > 0)
            Log("windows-network-events", new { count = events.Count, events });
    }

    /// <summary>
    /// Reads failover.json from the executable's folder with case-insensitive property names. A
    /// missing file throws FileNotFoundException, and a file holding JSON null throws
    /// InvalidDataException; both reach the fatal handler.
    /// </summary>
    private FailoverConfig LoadConfig()
    {
        var path = Path.Combine(_baseDir, "failover.json");
        if (!File.Exists(path)) throw new FileNotFoundException("Missing failover.json", path);
        return JsonSerializer.Deserialize<FailoverConfig>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Invalid empty configuration");
    }

    /// <summary>
    /// Rejects configurations that are unsafe to run, throwing InvalidDataException with a message
    /// for each group of checks. For example, FailuresRequired 3 with FailureWindow 2 is rejected
    /// because the policy could never reach three failures.
    /// </summary>
    internal static void Validate(FailoverConfig c)
    {
        if (!Regex.IsMatch(c.SiteId, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))
            throw new InvalidDataException("Site ID must be a safe 1-64 character identifier");
        // At least two probe URLs are required because ProbeDefaultRoute uses the second one. The
        // backup's active metric must be lower than the primary metric, since Windows prefers the
        // route with the lower metric, and only then does selecting the backup actually move
        // traffic.
        if (c.ProbeIntervalSeconds < 2 || c.ProbeTimeoutSeconds < 1 ||
            c.ProbeUrls.Length < 2 || c.FailuresRequired < 1 ||
            c.FailuresRequired > c.FailureWindow || c.RecoverySuccessesRequired < 1 ||
            c.BackupActiveMetric >= c.PrimaryMetric)
            throw new InvalidDataException("Unsafe or invalid failover configuration");
        // Ranges for storage, telemetry intervals, trace hop limits, topology timing, capacity
        // sizes, archive retention and upload limits. The trace targets must parse as an IPv4 and
        // an IPv6 address respectively.
        if (string.IsNullOrWhiteSpace(c.DataDirectory) || !Path.IsPathFullyQualified(c.DataDirectory) ||
            c.LogRetentionDays < 0 || c.MaxLogMegabytes < 1 ||
            c.DocsisHealthyIntervalSeconds < 15 || c.DocsisIncidentIntervalSeconds < 5 ||
            c.PathTraceHealthyIntervalSeconds < 60 || c.PathTraceMaximumHops is < 2 or > 32 ||
            !IPAddress.TryParse(c.PathTraceTarget, out var traceIpv4) ||
            traceIpv4.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !IPAddress.TryParse(c.PathTraceIpv6Target, out var traceIpv6) ||
            traceIpv6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 ||
            c.TopologyDiscoveryIntervalSeconds < 300 ||
            c.TopologyProbeTimeoutSeconds is < 1 or > 5 ||
            c.TopologyDiscoveryJitterSeconds is < 0 or > 3600 ||
            c.CapacityTestIntervalHours < 1 ||
            c.CapacityDownloadMegabytes is < 1 or > 250 ||
            c.CapacityUploadMegabytes is < 1 or > 100 ||
            c.ArchiveRetentionDays < 30 ||
            c.UploadTimeoutSeconds is < 2 or > 120 ||
            c.UploadQueueMaxMegabytes is < 1 or > 1024)
            throw new InvalidDataException("Log storage configuration is invalid");
        // An empty upload endpoint is accepted, while any other value must be an absolute HTTPS
        // URI.
        if (!string.IsNullOrWhiteSpace(c.UploadEndpoint) &&
            (!Uri.TryCreate(c.UploadEndpoint, UriKind.Absolute, out var endpoint) ||
             endpoint.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("Upload endpoint must use HTTPS");
        foreach (var url in c.ProbeUrls)
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Invalid HTTPS probe URL: " + url);
    }

    /// <summary>
    /// In monitoring-only mode with auto-detection on, rebuilds the primary and backup adapter
    /// names on each cycle from the live interfaces. An adapter counts as usable when it is up, not
    /// loopback, has an IPv4 address outside 169.254.x.x and has a non-zero IPv4 gateway. It counts
    /// as physical when it is Ethernet or Wi-Fi and its description matches none of the virtual,
    /// VPN or tunnel words. The choice itself is made by MonitoringAdapterSelection, starting from
    /// the configured names.
    /// </summary>
    private void ResolveMonitoringAdapters()
    {
        if (!_config.MonitoringOnly || !_config.AutoDetectMonitoringAdapters) return;
        var candidates = NetworkInterface.GetAllNetworkInterfaces().Select(n =>
        {
            var p = n.GetIPProperties();
            bool hasIpv4 = n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                p.UnicastAddresses.Any(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(a.Address) && !a.Address.ToString().StartsWith("169.254."));
            bool hasGateway = p.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !g.Address.Equals(IPAddress.Any));
            var isPhysical = n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 &&
                !Regex.IsMatch(n.Description, "virtual|hyper-v|vpn|tap-|tun |wireguard", RegexOptions.IgnoreCase);
            return new MonitoringAdapter(n.Name, hasIpv4 && hasGateway, isPhysical);
        }).ToArray();
        var selected = MonitoringAdapterSelection.Select(_configuredPrimary, _configuredBackup, candidates);
        // The discovery is logged only when the selection differs from the current names, so a
        // stable selection logs nothing each cycle.
        if (_config.PrimaryAdapter != selected.Primary || _config.BackupAdapter != selected.Backup)
            Log("monitor-adapters-discovered", new
            {
                primary = selected.Primary,
                backup = selected.Backup
            });
        _config.PrimaryAdapter = selected.Primary;
        _config.BackupAdapter = selected.Backup;
    }

    /// <summary>
    /// Probes one adapter by name. A missing adapter, a link that is not up, or the lack of a
    /// usable IPv4 address returns an unhealthy result without network traffic. Otherwise it runs a
    /// gateway ping, one HTTPS probe per configured URL bound to the adapter's address, and, for
    /// the primary only, a modem page probe, all concurrently. The path is healthy when at least
    /// one HTTPS probe succeeds; gateway and modem results are only recorded. For example, with
    /// three URLs of which one answers, the path is healthy.
    /// </summary>
    private async Task<PathDiagnostic> ProbeAdapter(string alias, CancellationToken token)
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n =>
            n.Name.Equals(alias, StringComparison.OrdinalIgnoreCase));
        // The first IPv4 address outside 169.254.x.x is used, so an address self-assigned without
        // DHCP is treated as having no address.
        var address = nic?.GetIPProperties().UnicastAddresses.Select(x => x.Address)
            .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
             !x.ToString().StartsWith("169.254."));
        var gateway = nic?.GetIPProperties().GatewayAddresses.Select(x => x.Address)
            .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        var linkUp = nic?.OperationalStatus == OperationalStatus.Up;
        var dnsServers = nic?.GetIPProperties().DnsAddresses
            .Select(x => x.ToString()).ToArray() ?? [];
        if (!linkUp || address is null)
            return new PathDiagnostic(alias, linkUp, nic?.Speed / 1_000_000 ?? 0,
                nic?.GetIPProperties().GetIPv4Properties()?.Index,
                address?.ToString(), gateway?.ToString(), false, null, dnsServers, null, false, []);
        var gatewayTask = ProbeGateway(gateway);
        // Probes are named endpoint-1, endpoint-2 and so on in configuration order, and these
        // names become part of the quality window keys.
        var httpTargets = _config.ProbeUrls
            .Select((url, i) => new HttpProbeTarget($"endpoint-{i + 1}", new Uri(url)))
            .ToArray();
        var probeTasks = httpTargets
            .Select(target => BoundHttpProbe.RunAsync(
                address, target, TimeSpan.FromSeconds(_config.ProbeTimeoutSeconds), token))
            .ToArray();
        // The modem page is probed only when this alias is the primary adapter; other paths get a
        // completed null result.
        var modemTask = alias.Equals(_config.PrimaryAdapter, StringComparison.OrdinalIgnoreCase)
            ? ProbeModem(address, token) : Task.FromResult<ProbeResult?>(null);
        var results = await Task.WhenAll(probeTasks);
        var modem = await modemTask;
        var (gatewayReachable, gatewayLatency) = await gatewayTask;
        return new PathDiagnostic(alias, linkUp, nic?.Speed / 1_000_000 ?? 0,
            nic?.GetIPProperties().GetIPv4Properties()?.Index,
            address.ToString(), gateway?.ToString(), gatewayReachable, gatewayLatency,
            dnsServers, modem, results.Count(x => x.Success) >= 1, results);
    }
    /// <summary>
    /// Requests the fixed modem page from the given source address with a two-second limit. A
    /// result whose detail begins with "HTTP " is marked successful, so any HTTP answer counts as
    /// reachable whatever its status.
    /// </summary>
    private static async Task<ProbeResult?> ProbeModem(IPAddress address, CancellationToken token)
    {
        var result = await BoundHttpProbe.RunAsync(
            address, new HttpProbeTarget("arris-diagnostics", new Uri("http://192.168.100.1/")),
            TimeSpan.FromSeconds(2), token);
        // Diagnostic reachability is recorded, but a modem page never decides path health.
        return result.Detail?.StartsWith("HTTP ", StringComparison.Ordinal) == true
            ? result with { Success = true } : result;
    }
    /// <summary>
    /// Pings the gateway with the probe timeout converted to milliseconds, for example 3 seconds
    /// becoming 3000. A missing gateway, a non-success reply or a PingException yields unreachable
    /// with no latency.
    /// </summary>
    private async Task<(bool Reachable, double? Latency)> ProbeGateway(IPAddress? gateway)
    {
        if (gateway is null) return (false, null);
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(gateway, _config.ProbeTimeoutSeconds * 1000);
            return reply.Status == IPStatus.Success ? (true, reply.RoundtripTime) : (false, null);
        }
        catch (PingException) { return (false, null); }
    }

    /// <summary>
    /// Resolves one fixed host name through the system resolver, limited by the probe timeout. It
    /// is healthy when at least one address comes back, and the elapsed time is rounded to whole
    /// milliseconds. Any cancellation, including cancellation by the stopping token, is reported as
    /// "timeout"; a socket error is reported by its type name.
    /// </summary>
    private async Task<DnsDiagnostic> ProbeDns(CancellationToken token)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(_config.ProbeTimeoutSeconds));
            var sw = Stopwatch.StartNew();
            var addresses = await Dns.GetHostAddressesAsync("www.google.com", cts.Token);
            return new DnsDiagnostic(addresses.Length > 0, Math.Round(sw.Elapsed.TotalMilliseconds), addresses.Length, null);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return new DnsDiagnostic(false, 0, 0, ex is OperationCanceledException ? "timeout" : ex.GetType().Name);
        }
    }

    /// <summary>
    /// Does nothing while the backup adapter is up; otherwise it asks netsh to join the configured
    /// Wi-Fi network on that adapter. Double quotes are stripped from both values so they cannot
    /// end the quoted arguments early, and the command's failure is ignored because requireSuccess
    /// is false.
    /// </summary>
    private async Task EnsureBackupConnected(CancellationToken token)
    {
        if (NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n =>
            n.Name.Equals(_config.BackupAdapter, StringComparison.OrdinalIgnoreCase))?.OperationalStatus ==
            OperationalStatus.Up) return;
        var ssid = _config.BackupSsid.Replace("\"", "");
        var adapter = _config.BackupAdapter.Replace("\"", "");
        await RunHidden("netsh.exe", $"wlan connect name=\"{ssid}\" interface=\"{adapter}\"", token, false);
    }

    /// <summary>
    /// Applies a path change by setting the primary metric and a backup metric chosen by the
    /// selected path, then reads both back. It then checks traffic over the default route up to six
    /// times, three seconds apart, roughly 18 seconds plus probe time. In dry-run mode only the
    /// request is logged. A failed metric set or read-back throws, which reaches the fatal handler.
    /// </summary>
    private async Task ApplyAndVerify(ActivePath path, CancellationToken token)
    {
        var backupMetric = path == ActivePath.Backup ? _config.BackupActiveMetric : _config.BackupStandbyMetric;
        Log("route-change-request", new { path, backupMetric, dryRun = _config.DryRun });
        if (_config.DryRun) return;
        await SetMetric(_config.PrimaryAdapter, _config.PrimaryMetric, token);
        await SetMetric(_config.BackupAdapter, backupMetric, token);
        // The flags are set before the read-back, so a read-back failure still leads the fatal
        // handler to restore automatic metrics.
        _metricsChanged = true;
        _routeVerified = false;
        await VerifyMetric(_config.PrimaryAdapter, _config.PrimaryMetric, token);
        await VerifyMetric(_config.BackupAdapter, backupMetric, token);
        var routeUsable = false;
        for (int attempt = 0; attempt < 6 && !routeUsable; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            routeUsable = await ProbeDefaultRoute(token);
        }
        // When no check succeeds, the route is left pending and the main loop retries it through
        // RetryRouteVerification on later cycles.
        if (routeUsable)
        {
            _routeVerified = true;
            var wan = await GetPublicIpv4(token);
            Log("route-change-verified", new { path, backupMetric, wan });
        }
        else Log("route-change-pending", new { path, backupMetric, reason = "default route not yet usable; continuing to monitor" });
    }

    /// <summary>
    /// One default-route check per call; on success, marks the route verified and logs the public
    /// IPv4 address it now sees.
    /// </summary>
    private async Task RetryRouteVerification(ActivePath path, CancellationToken token)
    {
        if (!await ProbeDefaultRoute(token)) return;
        _routeVerified = true;
        var wan = await GetPublicIpv4(token);
        Log("route-change-verified", new
        {
            path,
            wan,
            reason = "default route became usable after delayed VPN/network recovery"
        });
    }

    /// <summary>
    /// Sets an adapter's IPv4 metric through netsh with store=active, so the change lasts only
    /// until restart and does not persist in the saved configuration.
    /// </summary>
    private static async Task SetMetric(string alias, int metric, CancellationToken token)
    {
        var index = GetIpv4Index(alias);
        await RunHidden("netsh.exe", $"interface ipv4 set interface interface={index} metric={metric} store=active", token);
    }

    /// <summary>
    /// Reads back the netsh interface table and finds the row whose first column is the adapter's
    /// index, then requires the second column to equal the expected metric. For example, with index
    /// 12 and expected 25, a row "  12  25  1500  connected  Wi-Fi" matches. A missing or different
    /// row throws IOException.
    /// </summary>
    private static async Task VerifyMetric(string alias, int expected, CancellationToken token)
    {
        var index = GetIpv4Index(alias);
        var result = await RunHidden("netsh.exe", "interface ipv4 show interfaces", token);
        var line = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(x => x.TrimStart().StartsWith(index + " ", StringComparison.Ordinal));
        if (line is null || !Regex.IsMatch(line, $@"^\s*{index}\s+{expected}\s+"))
            throw new IOException($"Metric verification failed for {alias}; expected {expected}");
    }

    /// <summary>
    /// Sends a request without binding to any adapter, so Windows routes it by the current metrics;
    /// that is what verifies the new path. It uses the second probe URL and reads only headers. Any
    /// 2xx or 3xx status counts as usable. The HttpClient timeout is infinite, so the linked
    /// token's probe timeout is the only limit.
    /// </summary>
    private async Task<bool> ProbeDefaultRoute(CancellationToken token)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(_config.ProbeTimeoutSeconds));
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var response = await client.GetAsync(_config.ProbeUrls[1], HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var code = (int)response.StatusCode;
            return code is >= 200 and < 400;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Fetches the public address text from a public echo service and returns it only when it
    /// parses as IPv4; errors, timeouts and any other text give null. Route attribution also
    /// receives this method as a delegate.
    /// </summary>
    private async Task<string?> GetPublicIpv4(CancellationToken token)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(_config.ProbeTimeoutSeconds));
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var value = (await client.GetStringAsync("https://api.ipify.org", cts.Token)).Trim();
            return IPAddress.TryParse(value, out var parsed) &&
                parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? value : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Looks up an adapter's IPv4 interface index by name, throwing InvalidOperationException when
    /// the adapter or its IPv4 properties are missing.
    /// </summary>
    private static int GetIpv4Index(string alias) =>
        NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n => n.Name.Equals(alias, StringComparison.OrdinalIgnoreCase))
            ?.GetIPProperties().GetIPv4Properties()?.Index ?? throw new InvalidOperationException("IPv4 adapter not found: " + alias);

    /// <summary>
    /// Re-enables automatic IPv4 metrics on both adapters through one PowerShell call. Single
    /// quotes in adapter names are doubled to stay valid inside PowerShell quoted strings, and the
    /// script is passed as Base64 of UTF-16LE text, the form -EncodedCommand expects. The flags are
    /// reset only when the command succeeds; a failure is logged and not thrown.
    /// </summary>
    private async Task RestoreAutomaticMetrics(CancellationToken token)
    {
        try
        {
            var script = $"Set-NetIPInterface -AddressFamily IPv4 -InterfaceAlias '{_config.PrimaryAdapter.Replace("'", "''")}' -AutomaticMetric Enabled; " +
                         $"Set-NetIPInterface -AddressFamily IPv4 -InterfaceAlias '{_config.BackupAdapter.Replace("'", "''")}' -AutomaticMetric Enabled";
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            await RunHidden("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded, token);
            _metricsChanged = false; _routeVerified = true;
            Log("baseline-restored", new { type = "automatic metrics" });
        }
        catch (Exception ex) { Log("rollback-failed", new { ex.Message }); }
    }

    /// <summary>
    /// Starts a process without a window and with both streams redirected, then returns its output,
    /// error text and exit code. By default a non-zero exit code throws InvalidOperationException
    /// with both streams in the message; callers pass false to accept failure.
    /// </summary>
    private static async Task<CommandResult> RunHidden(string file, string arguments, CancellationToken token, bool requireSuccess = true)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WindowStyle = ProcessWindowStyle.Hidden
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start " + file);
        // Output and error streams are read together before waiting for exit so a full pipe buffer
        // cannot block the child process.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var stderr = await process.StandardError.ReadToEndAsync(token);
        var stdout = await output;
        await process.WaitForExitAsync(token);
        if (requireSuccess && process.ExitCode != 0) throw new InvalidOperationException($"{file} failed ({process.ExitCode}): {stderr.Trim()} {stdout.Trim()}");
        return new CommandResult(stdout, stderr, process.ExitCode);
    }

    /// <summary>
    /// Creates the log store lazily, so events logged before startup has built it, such as a fatal
    /// configuration error, still have somewhere to go. It runs retention once per local day,
    /// appends the evidence line to the active monthly file, and queues the same event for upload
    /// once the uploader exists. ApplyLogRetention updates the check date before returning, so this
    /// method does not re-enter it.
    /// </summary>
    private void Log(string eventName, object data)
    {
        _logStore ??= new MonthlyLogStore(_config.DataDirectory, _config.MaxLogMegabytes, _config.ArchiveRetentionDays);
        if (_lastArchiveCheck != DateOnly.FromDateTime(DateTime.Now)) ApplyLogRetention();
        // The active file is chosen from the current time, so the first event of a new month goes
        // to a new file.
        var path = _logStore.ActivePath(DateTimeOffset.Now);
        var observedAt = DateTimeOffset.Now;
        // The evidence line also carries the monotonic milliseconds since startup, in addition to
        // the wall-clock time.
        var line = _evidence.Create(
            eventName, data, observedAt,
            (long)_clock.Elapsed.TotalMilliseconds);
        File.AppendAllText(path, line + Environment.NewLine);
        _uploader?.Enqueue(eventName, data, observedAt);
    }

    /// <summary>
    /// Writes a snapshot of the current cycle and every cached collector result to status.json,
    /// using AtomicJsonFile for the write. Only the first failure in a row is logged; a later
    /// success resets the flag, so the next failure is logged again.
    /// </summary>
    private void WriteStatus(PathDiagnostic primary, PathDiagnostic backup,
        DnsDiagnostic dns, PolicyDecision decision)
    {
        var status = new
        {
            timestamp = DateTimeOffset.Now,
            primaryHealthy = primary.Healthy,
            backupHealthy = backup.Healthy,
            selectedPath = decision.SelectedPath.ToString(),
            decision.Reason,
            dryRun = _config.DryRun,
            primary,
            backup,
            dns,
            docsis = _docsis,
            quality = _qualitySummary,
            pathTrace = _pathTrace,
            pathTraceIpv6 = _pathTraceIpv6,
            capacity = _capacity,
            clockStatus = _clockStatus,
            routeAttribution = _routeAttribution,
            topology = _topology,
            dnsProtocol = _dnsProtocol,
            icmpQuality = _icmpQuality,
            interfaceCounters = _interfaceCounters,
            transportCounters = _transportCounters,
            endpointHealth = _endpointHealth,
            primaryOutageStartedAt = _primaryOutageStarted,
            bothPathsDownStartedAt = _bothDownStarted,
            routeVerified = _routeVerified
        };
        try
        {
            Directory.CreateDirectory(_config.DataDirectory);
            AtomicJsonFile.Write(Path.Combine(_config.DataDirectory, "status.json"),
                JsonSerializer.Serialize(status));
            _statusWriteWarningLogged = false;
        }
        catch (IOException ex)
        {
            LogStatusWarningOnce(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogStatusWarningOnce(ex);
        }
    }
    /// <summary>
    /// Harvests a finished endpoint health capture and starts the next one, which runs on the
    /// thread pool so it never blocks the cycle. The next run is scheduled one minute after the
    /// harvest, not after the start, so a slow capture never overlaps itself. A summary is logged
    /// at most every five minutes, and a failed capture is logged by error type only.
    /// </summary>
    private void CollectEndpointHealthWhenDue(DateTimeOffset now, CancellationToken token)
    {
        if (_endpointHealthTask?.IsCompleted == true)
        {
            try
            {
                _endpointHealth = _endpointHealthTask.GetAwaiter().GetResult();
                if (now - _lastEndpointHealthSummary >= TimeSpan.FromMinutes(5))
                {
                    Log("endpoint-health-summary", new
                    {
                        pressure = _endpointHealth.Pressure,
                        assessment = _endpointHealth.Assessment
                    });
                    _lastEndpointHealthSummary = now;
                }
            }
            catch (Exception ex) { Log("endpoint-health-warning", new { errorType = ex.GetType().Name }); }
            _endpointHealthTask = null;
            _nextEndpointHealthAt = now.AddMinutes(1);
        }
        if (_endpointHealthTask is null && _endpointCollector is not null && now >= _nextEndpointHealthAt)
            _endpointHealthTask = Task.Run(_endpointCollector.Capture, token);
    }

    /// <summary>
    /// Once a minute, samples ICMP quality toward the gateway, the modem address and two public
    /// resolvers. When the primary has no gateway, the gateway target is an empty string. The log
    /// line also names the effective path from the last route attribution, or "Unknown" before the
    /// first one.
    /// </summary>
    private async Task CollectIcmpWhenDue(PathDiagnostic primary, DateTimeOffset now, CancellationToken token)
    {
        if (now - _lastIcmpAt < TimeSpan.FromMinutes(1)) return;
        var targets = new[]
        {
            ("gateway", primary.Gateway ?? ""),
            ("modem", "192.168.100.1"),
            ("cloudflare", "1.1.1.1"),
            ("google", "8.8.8.8")
        };
        var result = await _icmpCollector.SampleAsync(targets, token);
        _icmpQuality = result;
        _lastIcmpAt = now;
        Log("icmp-quality-summary", new { effectivePath = _routeAttribution?.EffectivePath ?? "Unknown", windows = result });
    }

    /// <summary>
    /// Once a minute, samples IPv4 counters on the primary and backup adapters and on any adapter
    /// whose name contains the VPN fragment. Rates come from the difference to the previous sample;
    /// for example, 75,000,000 more received bytes over 60 seconds gives 75,000,000 × 8 / 60 /
    /// 1,000,000 = 10 Mbps. The first sample of an adapter has null rates, and negative
    /// differences, as after a counter reset, are clamped to zero.
    /// </summary>
    private void CollectInterfaceCountersWhenDue(DateTimeOffset now)
    {
        if (now - _lastInterfaceCountersAt < TimeSpan.FromMinutes(1)) return;
        var data = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.Name.Equals(_config.PrimaryAdapter, StringComparison.OrdinalIgnoreCase) ||
            n.Name.Equals(_config.BackupAdapter, StringComparison.OrdinalIgnoreCase) ||
            n.Name.Contains(_config.VpnAdapterNameFragment, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var stats = nic.GetIPv4Statistics();
                var sample = (now, stats.BytesReceived, stats.BytesSent, stats.IncomingPacketsWithErrors,
                    stats.OutgoingPacketsWithErrors, stats.IncomingPacketsDiscarded, stats.OutgoingPacketsDiscarded);
                var elapsedSeconds = _counterBaseline.TryGetValue(nic.Name, out var previous)
                    ? Math.Max(1, (now - previous.At).TotalSeconds) : 0;
                data[nic.Name] = new
                {
                    operationalStatus = nic.OperationalStatus.ToString(), linkSpeedMbps = nic.Speed / 1_000_000,
                    totals = new
                    {
                        bytesReceived = sample.BytesReceived, bytesSent = sample.BytesSent,
                        receiveErrors = sample.IncomingPacketsWithErrors, sendErrors = sample.OutgoingPacketsWithErrors,
                        inboundDiscards = sample.IncomingPacketsDiscarded, outboundDiscards = sample.OutgoingPacketsDiscarded
                    },
                    rates = elapsedSeconds == 0 ? null : new
                    {
                        receiveMegabitsPerSecond = Math.Round(Math.Max(0, sample.BytesReceived - previous.Received) * 8 / elapsedSeconds / 1_000_000, 3),
                        sendMegabitsPerSecond = Math.Round(Math.Max(0, sample.BytesSent - previous.Sent) * 8 / elapsedSeconds / 1_000_000, 3),
                        receiveErrors = Math.Max(0, sample.IncomingPacketsWithErrors - previous.RxErrors),
                        sendErrors = Math.Max(0, sample.OutgoingPacketsWithErrors - previous.TxErrors),
                        inboundDiscards = Math.Max(0, sample.IncomingPacketsDiscarded - previous.RxDiscarded),
                        outboundDiscards = Math.Max(0, sample.OutgoingPacketsDiscarded - previous.TxDiscarded)
                    }
                };
                _counterBaseline[nic.Name] = sample;
            }
            catch (NetworkInformationException) { }
        }
        _interfaceCounters = data;
        _lastInterfaceCountersAt = now;
        Log("interface-counters", new { adapters = data });
    }

    /// <summary>
    /// Once a minute, samples global IPv4 TCP and UDP counters, reports per-interval differences
    /// clamped at zero, and caches the result for the status file. The first successful sample has
    /// null rates. On failure the timestamp and baseline are not advanced, so the read is attempted
    /// again on the next cycle.
    /// </summary>
    private void CollectTransportCountersWhenDue(DateTimeOffset now)
    {
        if (now - _lastTransportCountersAt < TimeSpan.FromMinutes(1)) return;
        try
        {
            var global = IPGlobalProperties.GetIPGlobalProperties();
            var tcp = global.GetTcpIPv4Statistics();
            var udp = global.GetUdpIPv4Statistics();
            var sample = new TransportSample(now, tcp.FailedConnectionAttempts, tcp.ResetConnections,
                tcp.ResetsSent, tcp.SegmentsResent, tcp.ErrorsReceived, udp.IncomingDatagramsDiscarded,
                udp.IncomingDatagramsWithErrors, udp.DatagramsReceived, udp.DatagramsSent);
            var previous = _transportBaseline;
            object? rates = previous is null ? null : new
            {
                elapsedSeconds = Math.Round(Math.Max(1, (now - previous.At).TotalSeconds), 1),
                tcpFailedConnectionAttempts = Math.Max(0, sample.TcpFailed - previous.TcpFailed),
                tcpResetsReceived = Math.Max(0, sample.TcpResetsReceived - previous.TcpResetsReceived),
                tcpResetsSent = Math.Max(0, sample.TcpResetsSent - previous.TcpResetsSent),
                tcpResegmented = Math.Max(0, sample.TcpSegmentsResent - previous.TcpSegmentsResent),
                tcpErrors = Math.Max(0, sample.TcpErrors - previous.TcpErrors),
                udpDiscarded = Math.Max(0, sample.UdpDiscarded - previous.UdpDiscarded),
                udpErrors = Math.Max(0, sample.UdpErrors - previous.UdpErrors),
                udpReceived = Math.Max(0, sample.UdpReceived - previous.UdpReceived),
                udpSent = Math.Max(0, sample.UdpSent - previous.UdpSent)
            };
            _transportCounters = new
            {
                sample,
                rates,
                privacy = "aggregate-counters-only-no-payloads-or-destinations"
            };
            _transportBaseline = sample;
            _lastTransportCountersAt = now;
            Log("transport-counters", _transportCounters);
        }
        // Some counters (resets sent, UDP discards) are unavailable outside Windows.
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            Log("transport-counters", new { ex.Message });
        }
    }

    /// <summary>
    /// Runs DNS protocol probes from the primary's address against its DNS servers. When the
    /// primary has no parseable address, nothing runs and the previous probes stay cached.
    /// </summary>
    private async Task CollectDnsProtocolWhenDue(PathDiagnostic primary, DateTimeOffset now, CancellationToken token)
    {
        // Unhealthy paths are checked frequently; healthy checks provide five-minute
        // drift evidence without loading DNS servers during every ordinary cycle.
        var interval = primary.Healthy ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(15);
        if (now - _lastDnsProtocolAt < interval || !IPAddress.TryParse(primary.Address, out var sourceAddress)) return;
        _dnsProtocol = await DnsProtocolCollector.RunAsync(sourceAddress, primary.DnsServers, token);
        _lastDnsProtocolAt = now;
        Log("dns-protocol-summary", new { probes = _dnsProtocol });
    }

    /// <summary>
    /// Reads route attribution after every path change and otherwise every five minutes. The result
    /// is serialized to JSON and logged only when that text differs from the last one or a
    /// transition occurred; the cache is updated on every read.
    /// </summary>
    private async Task CollectRouteAttributionWhenDue(DateTimeOffset now, bool transition, CancellationToken token)
    {
        if (!transition && now - _lastRouteAttributionAt < TimeSpan.FromMinutes(5)) return;
        var result = await RouteAttributionCollector.ReadAsync(
            _config.VpnAdapterNameFragment, _config.ExpectedVpnPublicIpv4, _pathTrace, GetPublicIpv4, token);
        var fingerprint = JsonSerializer.Serialize(result);
        if (_routeAttributionFingerprint != fingerprint || transition)
            Log("route-attribution", result);
        _routeAttributionFingerprint = fingerprint;
        _routeAttribution = result;
        _lastRouteAttributionAt = now;
    }

    /// <summary>
    /// Harvests a finished discovery and then, when due, starts the next one without awaiting it. A
    /// snapshot is logged when the serialized node list changes or the run reported an error, and
    /// an equipment observation is logged only when its throttle allows. The finally block clears
    /// the task slot even when the result throws; exceptions other than cancellation then propagate
    /// to the main loop. The next run is scheduled from the start time, so the interval is counted
    /// from launch.
    /// </summary>
    private void CollectTopologyWhenDue(PathDiagnostic primary, DateTimeOffset now, CancellationToken token)
    {
        if (_topologyTask?.IsCompleted == true)
        {
            try
            {
                var result = _topologyTask.GetAwaiter().GetResult();
                var fingerprint = JsonSerializer.Serialize(result.Snapshot.Nodes);
                if (_topologyFingerprint != fingerprint || result.Error is not null)
                    Log("topology-snapshot", new
                    {
                        snapshot = result.Snapshot,
                        elapsedMs = result.ElapsedMs,
                        error = result.Error
                    });
                _topologyFingerprint = fingerprint;
                _topology = result;
                var observation = result.Observation;
                if (observation is not null &&
                    _equipmentObservationThrottle.ShouldSend(observation, now))
                    Log("equipment-observation", observation);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            finally { _topologyTask = null; }
        }
        // While a discovery is still running, no new one starts, even if its interval has passed.
        if (_topologyTask is not null) return;
        if (!_config.TopologyDiscoveryEnabled || now < _nextTopologyAt) return;
        _nextTopologyAt = now.AddSeconds(_config.TopologyDiscoveryIntervalSeconds);
        _topologyTask = TopologyDiscoveryCollector.DiscoverAsync(
            primary.Adapter, primary.Gateway, primary.GatewayReachable, _pathTrace, _pathTraceIpv6,
            TimeSpan.FromSeconds(_config.TopologyProbeTimeoutSeconds), token,
            _config.ReportedGatewayManufacturer, _config.ReportedGatewayModel, _config.ReportedIspName);
    }

    private async Task CollectClockStatusWhenDue(DateTimeOffset now, CancellationToken token)
    {
        // Windows Time status is local and quick, but changes slowly enough
        // that six-hour diagnostics provide the evidence without constant I/O.
        if (now - _lastClockStatusAt < TimeSpan.FromHours(6)) return;
        // The timestamp is set only after a successful read, so a read that throws is attempted
        // again on the next cycle.
        _clockStatus = await ClockStatusCollector.ReadAsync(token);
        _lastClockStatusAt = now;
        Log("clock-status", _clockStatus);
    }

    /// <summary>
    /// Runs a download and upload capacity test only when enabled and due, with the primary
    /// healthy, selected and holding a parseable address. Megabyte settings become bytes, so 100
    /// becomes 104,857,600. Each run is limited to two minutes.
    /// </summary>
    private async Task CollectCapacityWhenDue(
        PathDiagnostic primary, PolicyDecision decision, DateTimeOffset now, CancellationToken token)
    {
        if (!_config.CapacityTestEnabled || now < _nextCapacityTest || !primary.Healthy ||
            decision.SelectedPath != ActivePath.Primary ||
            !IPAddress.TryParse(primary.Address, out var source)) return;
        // The next due time is advanced before the test starts, so a test that fails or is
        // cancelled is not retried before the next interval.
        _nextCapacityTest = now.AddHours(_config.CapacityTestIntervalHours);
        _capacity = await CapacityCollector.RunAsync(
            source,
            _config.CapacityDownloadMegabytes * 1024L * 1024L,
            _config.CapacityUploadMegabytes * 1024L * 1024L,
            TimeSpan.FromMinutes(2),
            token);
        Log("capacity-test", new
        {
            approximateBytes = (_config.CapacityDownloadMegabytes + _config.CapacityUploadMegabytes) * 1024L * 1024L,
            result = _capacity
        });
    }

    /// <summary>
    /// Logs an adapter's link, speed, index, address, gateway and DNS servers whenever their
    /// serialized form differs from the last one seen for that adapter; the first sight is always
    /// logged. DNS servers are sorted first, so a change in their order alone does not count as a
    /// change.
    /// </summary>
    private void TrackNetworkState(PathDiagnostic path, DateTimeOffset now)
    {
        var fingerprint = JsonSerializer.Serialize(new
        {
            path.LinkUp,
            path.LinkSpeedMbps,
            path.InterfaceIndex,
            path.Address,
            path.Gateway,
            DnsServers = path.DnsServers.Order(StringComparer.OrdinalIgnoreCase).ToArray()
        });
        if (_lastNetworkFingerprint.TryGetValue(path.Adapter, out var previous) &&
            previous == fingerprint)
            return;

        _lastNetworkFingerprint[path.Adapter] = fingerprint;
        // This is change-triggered configuration evidence, not a bounded log.
        // A busy VPN, adapter or DNS configuration is exactly what we need to
        // preserve; trimming oldest lines would erase the causal history.
        Log("network-state-change", new
        {
            observedAt = now,
            path.Adapter,
            state = JsonSerializer.Deserialize<JsonElement>(fingerprint)
        });
    }

    /// <summary>
    /// Traces the route after a path change, every 15 seconds while the primary is unhealthy, and
    /// otherwise at the configured healthy interval. The IPv4 trace always runs; the IPv6 trace
    /// runs alongside it only when enabled and the primary has a non-link-local IPv6 address.
    /// Otherwise the IPv6 result becomes null.
    /// </summary>
    private async Task CollectPathTraceWhenDue(
        PathDiagnostic primary, PolicyDecision decision, DateTimeOffset now, CancellationToken token)
    {
        if (!_config.PathTraceEnabled) return;
        var age = now - _lastPathTraceAt;
        // A lost internet path may later become reachable again after Windows
        // restores routing, yet remain locked to cellular. Repair hops at a
        // bounded interval instead of waiting for primary to transition again.
        var shouldTrace = decision.Changed ||
            (!primary.Healthy && age >= TimeSpan.FromSeconds(15)) ||
            age >= TimeSpan.FromSeconds(_config.PathTraceHealthyIntervalSeconds);
        if (!shouldTrace) return;

        // Keep both independent samples. A changed or failing path otherwise
        // remains tied to the stale route from yesterday's successful sample.
        bool primaryIpv6 = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
            x.Name.Equals(primary.Adapter, StringComparison.OrdinalIgnoreCase))
            ?.GetIPProperties().UnicastAddresses.Any(x => x.Address.AddressFamily ==
                System.Net.Sockets.AddressFamily.InterNetworkV6 &&
                !x.Address.IsIPv6LinkLocal) == true;
        var traceV4 = PathTraceCollector.TraceAsync(
            _config.PathTraceTarget, _config.PathTraceMaximumHops, 700, token,
            System.Net.Sockets.AddressFamily.InterNetwork);
        // Only wait for family-specific tasks that actually started. Unassigned
        // local variables/fields would otherwise be awaited as null references.
        var traceV6 = _config.PathTraceIpv6Enabled && primaryIpv6
            ? PathTraceCollector.TraceAsync(
                _config.PathTraceIpv6Target, _config.PathTraceMaximumHops, 700, token,
                System.Net.Sockets.AddressFamily.InterNetworkV6)
            : null;
        if (traceV6 is null) await traceV4;
        else await Task.WhenAll(traceV4, traceV6);
        // Both tasks have completed by this point, so these awaits only read their results.
        _pathTrace = await traceV4;
        _pathTraceIpv6 = traceV6 is null ? null : await traceV6;
        _lastPathTraceAt = now;
        Log("path-trace", new
        {
            selectedPath = decision.SelectedPath.ToString(),
            ipv4 = _pathTrace,
            ipv6 = _pathTraceIpv6
        });
    }

    /// <summary>
    /// Adds each HTTPS probe's outcome and time to a rolling window of 720 samples per adapter and
    /// endpoint, for example the key "Ethernet/endpoint-1". A path that returned early has no
    /// probes, so nothing is added for it.
    /// </summary>
    private void RecordQuality(PathDiagnostic path)
    {
        foreach (var probe in path.Probes)
        {
            var key = $"{path.Adapter}/{probe.Name}";
            if (!_quality.TryGetValue(key, out var window))
                _quality[key] = window = new QualityWindow(720);
            window.Add(probe.Success, probe.Elapsed);
        }
    }

    /// <summary>
    /// Once a minute, rebuilds the summary dictionary from every window and logs it; the status
    /// file and beacon use this cached copy between summaries.
    /// </summary>
    private void SummarizeQualityWhenDue(DateTimeOffset now)
    {
        if (now - _lastQualitySummary < TimeSpan.FromMinutes(1)) return;
        _qualitySummary = _quality.ToDictionary(x => x.Key, x => x.Value.Summarize(),
            StringComparer.OrdinalIgnoreCase);
        Log("quality-summary", new { windowSize = 720, quality = _qualitySummary });
        _lastQualitySummary = now;
    }

    /// <summary>
    /// Reads the modem's public status page from the primary's address, more often while the
    /// primary is unhealthy; for example, every 15 seconds instead of every 60 when those are the
    /// configured values. A snapshot is logged on each read during an incident, and otherwise only
    /// when validity, connection state, downstream frequency, power or SNR changed. Nothing runs
    /// while the primary has no parseable address.
    /// </summary>
    private async Task CollectDocsisWhenDue(PathDiagnostic primary, DateTimeOffset now, CancellationToken token)
    {
        if (!_config.DocsisTelemetryEnabled || !IPAddress.TryParse(primary.Address, out var sourceAddress))
            return;
        var interval = primary.Healthy ? _config.DocsisHealthyIntervalSeconds : _config.DocsisIncidentIntervalSeconds;
        if (now - _lastDocsisAt < TimeSpan.FromSeconds(interval)) return;
        var prior = _docsis;
        _docsis = await ArrisDocsisCollector.ReadPublicStatusAsync(sourceAddress, TimeSpan.FromSeconds(3), token);
        _lastDocsisAt = now;
        bool changed = prior is null || prior.Valid != _docsis.Valid ||
            prior.InternetConnection != _docsis.InternetConnection ||
            prior.DownstreamFrequencyHz != _docsis.DownstreamFrequencyHz ||
            prior.DownstreamPowerDbmv != _docsis.DownstreamPowerDbmv ||
            prior.DownstreamSnrDb != _docsis.DownstreamSnrDb;
        if (!primary.Healthy || changed) Log("docsis-snapshot", _docsis);
    }

    /// <summary>
    /// Logs only the first status-write failure in a row; WriteStatus clears the flag after a
    /// successful write.
    /// </summary>
    private void LogStatusWarningOnce(Exception ex)
    {
        if (_statusWriteWarningLogged) return;
        _statusWriteWarningLogged = true;
        Log("status-write-warning", new { ex.Message });
    }

    /// <summary>
    /// Logs the start and end of primary outages and of times when both paths are down, each only
    /// on the transition. The end entry carries the rounded duration; for example, an outage from
    /// 10:00:00 to 10:02:30 reports 150.0 seconds.
    /// </summary>
    private void TrackOutages(bool primary, bool backup, DateTimeOffset now)
    {
        if (!primary && _primaryOutageStarted is null)
        {
            _primaryOutageStarted = now;
            Log("primary-outage-start", new { startedAt = now });
        }
        else if (primary && _primaryOutageStarted is { } started)
        {
            Log("primary-outage-end", new { startedAt = started, endedAt = now, durationSeconds = Math.Round((now - started).TotalSeconds, 1) });
            _primaryOutageStarted = null;
        }
        var bothDown = !primary && !backup;
        if (bothDown && _bothDownStarted is null)
        {
            _bothDownStarted = now;
            Log("both-paths-down-start", new { startedAt = now });
        }
        else if (!bothDown && _bothDownStarted is { } bothStarted)
        {
            Log("both-paths-down-end", new { startedAt = bothStarted, endedAt = now, durationSeconds = Math.Round((now - bothStarted).TotalSeconds, 1) });
            _bothDownStarted = null;
        }
    }

    /// <summary>
    /// Creates the log store if needed, runs its maintenance for the current time and records
    /// today's date, which Log compares to run this at most once per local day.
    /// </summary>
    private void ApplyLogRetention()
    {
        _logStore ??= new MonthlyLogStore(_config.DataDirectory, _config.MaxLogMegabytes, _config.ArchiveRetentionDays);
        _logStore.Maintain(DateTimeOffset.Now);
        _lastArchiveCheck = DateOnly.FromDateTime(DateTime.Now);
    }

    /// <summary>
    /// One adapter's probe result, serialized into logs and status.json; Healthy is true only when
    /// at least one HTTPS probe succeeded.
    /// </summary>
    private sealed record PathDiagnostic(
        string Adapter, bool LinkUp, long LinkSpeedMbps, int? InterfaceIndex,
        string? Address, string? Gateway, bool GatewayReachable, double? GatewayLatencyMs,
        string[] DnsServers, ProbeResult? ModemDiagnostics, bool Healthy, IReadOnlyList<ProbeResult> Probes);
    /// <summary>
    /// DNS probe result; ElapsedMs and AddressCount are zero when the lookup failed, and Error
    /// holds "timeout" or an exception type name.
    /// </summary>
    private sealed record DnsDiagnostic(
        bool Healthy, double ElapsedMs, int AddressCount, string? Error);
    /// <summary>
    /// Raw global TCP and UDP counters with their sample time, kept as the baseline for the next
    /// interval's differences.
    /// </summary>
    private sealed record TransportSample(
        DateTimeOffset At, long TcpFailed, long TcpResetsReceived, long TcpResetsSent,
        long TcpSegmentsResent, long TcpErrors, long UdpDiscarded, long UdpErrors,
        long UdpReceived, long UdpSent);
    /// <summary>
    /// Captured output, error text and exit code of a RunHidden process.
    /// </summary>
    private sealed record CommandResult(string Output, string Error, int ExitCode);
}
