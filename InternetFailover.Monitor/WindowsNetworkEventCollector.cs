using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;

namespace InternetFailover.Monitor;

[SupportedOSPlatform("windows")]
internal sealed class WindowsNetworkEventCollector : IDisposable
{
    /// <summary>
    /// Filled from the watcher's callback and emptied by Drain on the caller's thread; it is
    /// unbounded and grows until drained.
    /// </summary>
    private readonly ConcurrentQueue<NetworkEvent> _events = new();
    private EventLogWatcher? _watcher;

    /// <summary>
    /// Returns null on success, or the exception's type name and message if setup throws.
    /// </summary>
    public string? Start()
    {
        try
        {
            // XPath filter on the System log that keeps records from five named providers only.
            var query = new EventLogQuery("System", PathType.LogName, "*[System[Provider[@Name='Microsoft-Windows-Dhcp-Client' or @Name='Microsoft-Windows-NDIS' or @Name='Microsoft-Windows-TCPIP' or @Name='Microsoft-Windows-NetworkProfile' or @Name='Microsoft-Windows-Kernel-Power']]]");
            _watcher = new EventLogWatcher(query);
            _watcher.EventRecordWritten += OnEvent;
            // Events reach OnEvent only once Enabled is set, so the handler is attached first.
            _watcher.Enabled = true;
            return null;
        }
        catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
    }

    /// <summary>
    /// Dequeues in arrival order up to maximum; the rest stay queued for later calls, and zero or
    /// less returns an empty list.
    /// </summary>
    public IReadOnlyList<NetworkEvent> Drain(int maximum = 100)
    {
        var result = new List<NetworkEvent>();
        while (result.Count < maximum && _events.TryDequeue(out var item)) result.Add(item);
        return result;
    }

    private void OnEvent(object? sender, EventRecordWrittenEventArgs args)
    {
        try
        {
            var record = args.EventRecord;
            // Only plain fields are copied, so the record can be disposed in finally; a null
            // provider becomes "unknown".
            if (record is not null) _events.Enqueue(new NetworkEvent(record.TimeCreated, record.ProviderName ?? "unknown", record.Id, record.Level, record.RecordId));
        }
        catch { }
        finally { args.EventRecord?.Dispose(); }
    }

    public void Dispose()
    {
        // Returns early when Start never created a watcher.
        if (_watcher is null) return;
        _watcher.Enabled = false;
        _watcher.EventRecordWritten -= OnEvent;
        _watcher.Dispose();
    }

    internal sealed record NetworkEvent(DateTime? TimeCreated, string Provider, int Id, byte? Level, long? RecordId);
}
