/*
 * Decides, one observation at a time, whether traffic should use the primary or the backup path.
 * Each Observe call passes both paths' health and a monotonic timestamp. A rolling window of
 * recent primary results drives failover, a consecutive-success counter drives failback, and a
 * hold-down period after each switch freezes the choice. Switch clears both counters, so each
 * decision after a switch rests only on fresh evidence.
 */
namespace InternetFailover.Core;

public sealed class FailoverPolicy {
    private readonly PolicyOptions _options;
    private readonly Queue<bool> _primaryWindow = new();
    private int _primaryRecoverySuccesses;
    private TimeSpan? _lastSwitchAt;

    public FailoverPolicy(PolicyOptions options, ActivePath initialPath = ActivePath.Primary) {
        // Rejects settings that could never fire, such as needing more failures than the window
        // can hold.
        if (options.FailureWindow < 1 || options.FailuresRequired < 1 || options.FailuresRequired > options.FailureWindow || options.RecoverySuccessesRequired < 1 || options.HoldDown < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        _options = options;
        SelectedPath = initialPath;
    }

    public ActivePath SelectedPath { get; private set; }

    public PolicyDecision Observe(bool primaryHealthy, bool backupHealthy, TimeSpan monotonicNow) {
        _primaryWindow.Enqueue(primaryHealthy);
        while (_primaryWindow.Count > _options.FailureWindow) _primaryWindow.Dequeue();
        _primaryRecoverySuccesses = primaryHealthy ? _primaryRecoverySuccesses + 1 : 0;
        // Results are still recorded during hold-down, so the window and the counter keep filling
        // while no switch can happen.
        if (_lastSwitchAt is { } last && monotonicNow - last < _options.HoldDown) return new PolicyDecision(SelectedPath, false, "hold-down active");
        if (SelectedPath == ActivePath.Primary) {
            var failures = _primaryWindow.Count(x => !x);
            // A full window is required, so no failover comes before FailureWindow observations
            // since startup or the last switch. With a window of 5 and 3 failures required,
            // [T,F,F,T,F] fails over if the backup is healthy.
            if (_primaryWindow.Count == _options.FailureWindow && failures >= _options.FailuresRequired && backupHealthy) return Switch(ActivePath.Backup, monotonicNow, $"primary failed {failures}/{_options.FailureWindow}; backup healthy");
            return new PolicyDecision(SelectedPath, false, backupHealthy ? "primary retained" : "backup unavailable");
        }
        // Failback ignores backup health, and any single unhealthy primary result restarts the
        // count at zero.
        if (_primaryRecoverySuccesses >= _options.RecoverySuccessesRequired) return Switch(ActivePath.Primary, monotonicNow, $"primary healthy for {_primaryRecoverySuccesses} consecutive observations");
        return new PolicyDecision(SelectedPath, false, "awaiting stable primary recovery");
    }

    private PolicyDecision Switch(ActivePath path, TimeSpan now, string reason) {
        SelectedPath = path;
        _lastSwitchAt = now;
        _primaryWindow.Clear();
        _primaryRecoverySuccesses = 0;
        return new PolicyDecision(path, true, reason);
    }
}
