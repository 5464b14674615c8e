/*
 * Defines the records that carry path observations, policy settings and decisions, and chooses
 * which usable adapters to monitor as primary and backup. The backup is chosen from the remaining
 * adapters once the primary is fixed, so both choices follow the same ranking.
 */
namespace InternetFailover.Core;

public sealed record PathObservation(
    string AdapterAlias,
    System.Net.IPAddress LocalAddress,
    PathHealth Health,
    IReadOnlyList<ProbeResult> Probes);

public sealed record PolicyOptions(
    int FailureWindow = 5,
    int FailuresRequired = 3,
    int RecoverySuccessesRequired = 12,
    TimeSpan? MinimumHoldDown = null)
{
    /// <summary>
    /// A null MinimumHoldDown falls back to 60 seconds.
    /// </summary>
    public TimeSpan HoldDown => MinimumHoldDown ?? TimeSpan.FromSeconds(60);
}

public sealed record PolicyDecision(ActivePath SelectedPath, bool Changed, string Reason);

public static class MonitoringAdapterSelection
{
    public static (string Primary, string Backup) Select(
        string primary,
        string backup,
        IEnumerable<MonitoringAdapter> adapters)
    {
        var usable = adapters.Where(x => x.Usable).ToArray();
        // Ranking puts physical adapters first, then the name matching the configured primary
        // (ignoring case), then alphabetical order; a usable virtual configured primary loses to
        // any usable physical adapter.
        var selectedPrimary = usable
            .OrderByDescending(x => x.Physical)
            .ThenByDescending(x => x.Name.Equals(primary, StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (selectedPrimary is null)
        {
            // With no usable adapters the configured names come back unchanged.
            return (primary, backup);
        }

        var selectedBackup = usable
            .Where(x => !x.Name.Equals(selectedPrimary.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Physical)
            .ThenByDescending(x => x.Name.Equals(backup, StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // With no other usable adapter, the configured backup name is kept unless it equals the
        // chosen primary, in which case the configured primary name is returned as backup instead.
        return (selectedPrimary.Name, selectedBackup?.Name ??
            (backup.Equals(selectedPrimary.Name, StringComparison.OrdinalIgnoreCase) ? primary : backup));
    }
}

public sealed record MonitoringAdapter(string Name, bool Usable, bool Physical);
